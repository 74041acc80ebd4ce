/*
 * Drives a HID firmware update. StartUpdate sends the start packet, and BootUpdate_DataReceived
 * handles each feature report the device sends back. It answers with download packets from
 * UsbPacketSender and raises progress and result events through UpdateNotify. A 10-second timer
 * acts as a watchdog that reports failure when no valid report arrives in time, and a stopwatch
 * measures the update for the final success event. GetFileCorrespondedDevice selects connected
 * devices whose configuration MaxPower matches the chosen image type.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Diagnostics;
using WindUSB;
using RendaTia.LiteLib;
using Splash.IO.PORTS;

namespace RendaTia
{
    public class AppUSB
    {
        Stopwatch stopwatch = new Stopwatch();
        private System.Timers.Timer UpdatTimer = new System.Timers.Timer();

        public delegate void UpdateNotifyDelegate(APP_Enum.Notify_Event eventId, int result, string text);
        public UpdateNotifyDelegate UpdateNotify;

        public byte[] receivedFileByteArrary;

        public UsbPacketSender usbPacketSender = new UsbPacketSender();
        public USBDeviceSet UsbDeviceSet = new USBDeviceSet();
        private HIDDevice hidDevice = new HIDDevice(new UsbNodeConnectionInformation());

        public AppUSB()
        {
            InitTimer();
        }

        /// <summary>
        /// The Elapsed handler runs on a thread-pool thread, so UpdateNotify subscribers must
        /// marshal to the UI thread themselves.
        /// </summary>
        private void InitTimer()
        {
            UpdatTimer.Interval = 10000;
            UpdatTimer.Elapsed += delegate(object o, ElapsedEventArgs args)
            {
                UpdatTimer.Stop();
                UpdateEventNotify(APP_Enum.Notify_Event.Update_Result, 0, "    升级失败！");
            };
        }

        public void SetCurrentHidDevice(HIDDevice _hidDevice)
        {
            hidDevice = _hidDevice;
        }

        /// <summary>
        /// Writes to whichever device SetCurrentHidDevice last stored; before that call it is the
        /// default-constructed HIDDevice.
        /// </summary>
        public void StartUpdate()
        {
            hidDevice.WriteFeature(usbPacketSender.StartUpdatePacket());
        }

        /// <summary>
        /// Image types 0 to 2 map to the code at the same index, and any other value leaves the
        /// list empty. Example: DOUBLE_MODE (1) keeps devices whose MaxPower is 0xF8.
        /// </summary>
        public List<HIDDevice> GetFileCorrespondedDevice(HIDEndPointFilter usbEndPointKey, APP_Enum.BinFileType fileType)
        {
            byte[] configurationCodeArray = { 0x31, 0xF8, 0xF7 };
            List<HIDDevice> correspondingDev = new List<HIDDevice>();
            if ((int)fileType < configurationCodeArray.Length)
            {
                List<HIDDevice> availableDevices = UsbDeviceSet.FindDevices(usbEndPointKey);
                for (int i = 0; i < availableDevices.Count; i++)
                {
                    if (availableDevices[i].usbEnumerator.ConfigurationDescriptor.MaxPower
                        == configurationCodeArray[(int)fileType])
                    {
                        correspondingDev.Add(availableDevices[i]);
                    }
                }
            }
            return correspondingDev;
        }

        /// <summary>
        /// Compares lengths first, so arrays of different size are unequal without scanning.
        /// </summary>
        private bool byteArraryEquals(byte[] arr1,byte[] arr2)
        {
            if (arr1.Length != arr2.Length)
            {
                return false;
            }
            for (int i = 0; i < arr1.Length;i ++)
            {
                if (arr1[i] != arr2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Raising is skipped when no handler is attached.
        /// </summary>
        private void UpdateEventNotify(APP_Enum.Notify_Event eventId, int result, string text)
        {
            if(UpdateNotify != null)
            {
                UpdateNotify(eventId,result, text);
            }
        }

        /// <summary>
        /// The report is rebuilt with 6 prepended so it can be compared byte for byte with the
        /// packet last sent. Only report id 7 with a 48-byte body is handled, and each such report
        /// restarts the watchdog.
        /// </summary>
        public void BootUpdate_DataReceived(object sender, EventArgs e)
        {
            HidReport recvReport = e as HidReport;
            byte[] buff = new byte[1 + recvReport.reportBuff.Length];
            buff[0] = 6;
            Array.Copy(recvReport.reportBuff, 0, buff, 1, recvReport.reportBuff.Length);

            if (recvReport.reportID == 7 && recvReport.reportBuff.Length == 48)
            {
                UpdatTimer.Stop();
                UpdatTimer.Start();

                // When bytes 20 and 21 are 0xAB 0xCD, only a THREE_MODE image moves the start
                // address to 20480. Otherwise, only non-THREE_MODE images move it to 28672. These
                // match the regions CreateTempFile blanks.
                if (recvReport.reportBuff[0] == 0xB0)
                {
                    if (recvReport.reportBuff[20] == 0xAB && recvReport.reportBuff[21] == 0xCD)
                    {
                        if (LiteResourcesManager.FileType == APP_Enum.BinFileType.THREE_MODE)
                        {
                            usbPacketSender.SetFileStartAddr(20480);
                        }
                    }
                    else
                    {
                        if (LiteResourcesManager.FileType != APP_Enum.BinFileType.THREE_MODE)
                        {
                            usbPacketSender.SetFileStartAddr(28672);
                        }
                    }
                    stopwatch.Restart();
                }
                else if (recvReport.reportBuff[0] == 0xB1)
                {
                    // A mismatch with the expected echo resends the same packet through
                    // DowloadPacket(false). A match stores the payload and advances through
                    // DowloadPacket(true).
                    if (byteArraryEquals(buff, usbPacketSender.GetCurrentDowloadFilePacket()))
                    {
                        // The address is read big-endian from buff[5..8], so 00 00 50 00 gives
                        // 0x5000 = 20480. buff[3] bytes are copied from buff[17] onward, so
                        // receivedFileByteArrary must already be allocated by the 0x01 case.
                        int fileAddr = buff[5] << 24;
                        fileAddr += buff[6] << 16;
                        fileAddr += buff[7] << 8;
                        fileAddr += buff[8];
                        Array.Copy(buff, 17, receivedFileByteArrary, fileAddr,buff[3]);

                        // On 0xC1 no further packet is requested. The reassembled copy is compared
                        // with binFileArray, and only a mismatch is reported here.
                        if (buff[2] == 0xc1)
                        {
                            if (!byteArraryEquals(receivedFileByteArrary, usbPacketSender.binFileArray))
                            {
                                UpdateEventNotify(APP_Enum.Notify_Event.Update_Result, 0 , "    升级失败！");
                            }
                        }
                        else
                        {
                            hidDevice.WriteFeature(usbPacketSender.DowloadPacket(true));

                            int percentValue = (int)usbPacketSender.GetDownloadPercent();
                            UpdateEventNotify(APP_Enum.Notify_Event.Download_File, percentValue, "下载中");
                        }
                    }
                    else
                    {
                        hidDevice.WriteFeature(usbPacketSender.DowloadPacket(false));
                    }
                }
                else if (recvReport.reportBuff[0] == 0x5B && recvReport.reportBuff[1] == 0xB5)
                {
                    switch (recvReport.reportBuff[2])
                    {
                        case 0x01:
                            if (recvReport.reportBuff[3] == 0x01)
                            {
                                //重置下载地址为0
                                usbPacketSender.ResetDowloadFileAddress();
                                //下载第一个文件包
                                hidDevice.WriteFeature(usbPacketSender.DowloadPacket(false));
                                // The receive buffer starts as a copy of the image, so bytes never
                                // echoed back already match in the final comparison.
                                receivedFileByteArrary = new byte[usbPacketSender.binFileArray.Length];
                                Array.Copy(usbPacketSender.binFileArray, 0, receivedFileByteArrary, 0, usbPacketSender.binFileArray.Length);
                                UpdateEventNotify(APP_Enum.Notify_Event.Earse_Backup_Section, 1, "成功");
                            }
                            else
                            {
                                UpdateEventNotify(APP_Enum.Notify_Event.Earse_Backup_Section, 0, "");
                            }
                            break;
                        case 0x04:
                            UpdateEventNotify(APP_Enum.Notify_Event.Download_File, 100, "校验成功");
                            break;
                        case 0x02:
                            // For cases 0x02 and 0x03, byte 3 of the report is passed through as
                            // the result value.
                            UpdateEventNotify(APP_Enum.Notify_Event.Earse_Main_Section, recvReport.reportBuff[3], "成功");
                            break;
                        case 0x03:
                            UpdateEventNotify(APP_Enum.Notify_Event.Updating_Main, recvReport.reportBuff[3], "升级中");
                            break;
                        case 0x05:
                            UpdateEventNotify(APP_Enum.Notify_Event.Updating_Main, 100, "校验成功");
                            break;
                        case 0x88:
                            UpdatTimer.Stop();
                            // Gives the milliseconds since the 0xB0 report as seconds with one
                            // decimal, so 12345 ms gives 12.3.
                            string elapsed_time = (stopwatch.ElapsedMilliseconds / 1000f).ToString("F1");
                            UpdateEventNotify(APP_Enum.Notify_Event.Update_Result,1, elapsed_time );
                            break;
                    }
                }
                else if (recvReport.reportBuff[0] == 0x5A && recvReport.reportBuff[1] == 0xA5)
                {
                    UpdateEventNotify(APP_Enum.Notify_Event.Update_Result, 0, "    升级失败！");
                }
            }
        }
   
    }
}
