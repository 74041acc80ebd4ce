// Stand-in for the WindUSB HID library and the device behind it. HIDDevice is the bootloader of a
// device of the devices file: it answers WriteFeature as the protocol of DESIGN.md says, raising
// its replies in order on its own thread. RegistryStorage gives a PnP id's ContainerID.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Splash.IO.PORTS;

namespace WindUSB
{
    public class RegistryStorage
    {
        public static string GetEnumUsbValue(string pnpDeviceID, string valueName)
        {
            StubUsbDevice device = StubUsbDevice.Find(pnpDeviceID);
            return valueName == "ContainerID" && device != null ? device.ContainerID : null;
        }
    }

    public class HidReport : EventArgs
    {
        public byte reportID;
        public byte[] reportBuff;
    }

    public class HIDDevice
    {
        public UsbNodeConnectionInformation usbEnumerator;
        public event EventHandler DataReceived;
        // The device's main section once an update is done: the firmware from its start address on.
        public byte[] MainSection = new byte[0];

        private List<byte> backupSection = new List<byte>();
        private int backupStartAddress;
        private BlockingCollection<HidReport> replies = new BlockingCollection<HidReport>();
        private Thread replyThread;

        public HIDDevice(UsbNodeConnectionInformation usbEnumerator)
        {
            this.usbEnumerator = usbEnumerator;
        }

        public void WriteFeature(byte[] data)
        {
            if (data[1] == 0xB0)
            {
                StubUsbDevice device = StubUsbDevice.Find(usbEnumerator.PNPDeviceID);
                byte[] started = new byte[48];
                started[0] = 0xB0;
                if (device.Mark)
                {
                    started[20] = 0xAB;
                    started[21] = 0xCD;
                }
                Reply(started);
                backupSection.Clear();
                Reply(0x5B, 0xB5, 0x01, (byte)(device.RefuseErase ? 0x00 : 0x01));
            }
            else if (data[1] == 0xB1)
            {
                int address = data[5] << 24 | data[6] << 16 | data[7] << 8 | data[8];
                if (backupSection.Count == 0)
                    backupStartAddress = address;
                if (address != backupStartAddress + backupSection.Count)
                {
                    Reply(0x5A, 0xA5);
                    return;
                }
                for (int i = 0; i < data[3]; i++)
                    backupSection.Add(data[17 + i]);
                byte[] echo = new byte[48];
                Array.Copy(data, 1, echo, 0, 48);
                Reply(echo);
                if (data[2] == 0xC1)
                {
                    Reply(0x5B, 0xB5, 0x04);
                    Reply(0x5B, 0xB5, 0x02, 0x01);
                    for (byte percent = 25; percent <= 100; percent += 25)
                        Reply(0x5B, 0xB5, 0x03, percent);
                    MainSection = backupSection.ToArray();
                    Reply(0x5B, 0xB5, 0x05);
                    Reply(0x5B, 0xB5, 0x88);
                }
            }
            else
            {
                Reply(0x5A, 0xA5);
            }
        }

        private void Reply(params byte[] head)
        {
            HidReport report = new HidReport();
            report.reportID = 7;
            report.reportBuff = new byte[48];
            Array.Copy(head, report.reportBuff, head.Length);
            replies.Add(report);
            if (replyThread == null)
            {
                replyThread = new Thread(RaiseReplies);
                replyThread.IsBackground = true;
                replyThread.Start();
            }
        }

        private void RaiseReplies()
        {
            foreach (HidReport report in replies.GetConsumingEnumerable())
            {
                if (DataReceived != null)
                    DataReceived(this, report);
            }
        }
    }
}
