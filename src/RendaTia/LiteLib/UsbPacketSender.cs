/*
 * Builds 49-byte packets for a firmware download: a start packet, and data packets that each carry
 * up to 32 bytes of binFileArray with their address. Call SetFileStartAddr and then
 * ResetDowloadFileAddress before the first DowloadPacket, which advances only when asked for the
 * next packet, so a repeat resends the same slice.
 */
using System;

namespace RendaTia.LiteLib
{
    public class UsbPacketSender
    {
        private const int PacketLength = 49;
        private const int PacketDataLength = 32;

        public byte[] binFileArray;
        private int fileStartAddr;
        private int dowloadFileAddress;
        private byte[] currentPacket = new byte[PacketLength];

        public void SetFileStartAddr(int startAddr)
        {
            fileStartAddr = startAddr;
        }

        public void ResetDowloadFileAddress()
        {
            dowloadFileAddress = fileStartAddr;
        }

        public byte[] StartUpdatePacket()
        {
            byte[] packet = new byte[PacketLength];
            packet[0] = 6;
            packet[1] = 0xB0;
            return packet;
        }

        //next为true时下载下一个文件包，否则重发当前文件包
        public byte[] DowloadPacket(bool next)
        {
            if (next)
            {
                dowloadFileAddress += PacketDataLength;
            }
            // The last slice is shorter: for a 100-byte file at address 96, dataLength is 4 and
            // byte 2 becomes 0xC1 instead of 0xC0.
            int dataLength = Math.Min(PacketDataLength, binFileArray.Length - dowloadFileAddress);
            currentPacket = new byte[PacketLength];
            currentPacket[0] = 6;
            currentPacket[1] = 0xB1;
            currentPacket[2] = (byte)(dowloadFileAddress + dataLength >= binFileArray.Length ? 0xC1 : 0xC0);
            currentPacket[3] = (byte)dataLength;
            // The address goes big-endian into bytes 5 to 8, and data starts at byte 17, so 32
            // bytes end exactly at 49.
            currentPacket[5] = (byte)(dowloadFileAddress >> 24);
            currentPacket[6] = (byte)(dowloadFileAddress >> 16);
            currentPacket[7] = (byte)(dowloadFileAddress >> 8);
            currentPacket[8] = (byte)dowloadFileAddress;
            Array.Copy(binFileArray, dowloadFileAddress, currentPacket, 17, dataLength);
            return currentPacket;
        }

        public byte[] GetCurrentDowloadFilePacket()
        {
            return currentPacket;
        }

        public float GetDownloadPercent()
        {
            // Counts from the start address, e.g. start 0 and address 64 in a 128-byte file give
            // 50.
            return (dowloadFileAddress - fileStartAddr) * 100f / (binFileArray.Length - fileStartAddr);
        }
    }
}
