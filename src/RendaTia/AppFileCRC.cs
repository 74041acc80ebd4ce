/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) over a byte array. It uses a
 * 256-entry table built once in the constructor and feeds the data in 256-byte pages.
 */
using System.Windows.Forms;

namespace RendaTia
{  
    public class AppFileCRC
    {
        private uint[] crc32_table = new uint[256];
        
             
        public AppFileCRC()
        {
            CreateCRCTable();
        }

   
        private void CreateCRCTable()
        {
            for (uint i = 0; i < 256; i++)
            {
                uint dwCrcTmp = i;
                for (uint j = 0; j < 8; j++)
                {
                    if ((dwCrcTmp & 1)>0)
                    {
                        dwCrcTmp = (dwCrcTmp >> 1) ^ 0xEDB88320;
                    }
                    else
                    {
                        dwCrcTmp >>= 1;
                    }
                }
                crc32_table[i] = dwCrcTmp;
            }
        }

        /// <summary>
        /// Table-driven update: each byte is XORed into the low 8 bits of the running value to pick
        /// a table entry. Only the first size bytes of value are read.
        /// </summary>
        private uint CalcCRC32(uint crc, byte[] value, uint size)
        {
            for (int i = 0; i < size; i++)
            {
                crc = ((crc >> 8) ^ crc32_table[(crc ^ value[i])&0xff]);
            }
            return crc;
        }

        /// <summary>
        /// Starts from 0xFFFFFFFF and applies no final XOR, so the result is the bitwise complement
        /// of the common CRC-32. An empty array returns 0xFFFFFFFF.
        /// </summary>
        public uint GetCRC(byte[] fileByteStream)
        {
            uint crc = 0xffffffff;
            int pageCount =  fileByteStream.Length / 256;

            byte[] valueArray = new byte[256];
            for (int i = 0; i < pageCount; i++)
            {
                for (int j = 0; j < valueArray.Length;j++ )
                {
                    valueArray[j] = fileByteStream[i*256 + j];
                }
                crc =  CalcCRC32(crc, valueArray, 256);
            }
            // Example: 600 bytes give two full pages and an 88-byte tail. Paging gives the same
            // result as a single pass over the data.
            uint restDataLen = (uint)(fileByteStream.Length % 256);
            if (restDataLen > 0)
            {
                for(int j = 0;j < restDataLen;j ++)
                {
                    valueArray[j] = fileByteStream[pageCount * 256 + j];
                }
                crc = CalcCRC32(crc, valueArray, restDataLen);
            }
            return crc;
        }
    }
}
