/*
 * Checks device lookup and firmware updates against the devices file that TestDevices writes. Two
 * tests count filter, file-type and VID/PID matches, including after the file grows. The third
 * drives whole updates through Update and checks the notifications and the main section that was
 * received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RendaTia;
using RendaTia.LiteLib;
using RendaTia.UsbDeviceControl;
using WindUSB;
using Xunit;

namespace UpdateLite.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Three lines match Filter's key: DG0001, DM0002 and RF0004, while OT0005 has VID 4321.
        /// DG0001 differs from DM0002 only in bMaxPower, 0x31 against 0xF8, so the dongle and
        /// double-mode splits below rest on that field.
        /// </summary>
        private static readonly string[] Devices =
        {
            "# VID PID bMaxPower serial keys bootloader",
            "1234 5678 31 DG0001 vid_1234&pid_5678&mi_01&col02 -",
            "1234 5678 F8 DM0002 vid_1234&pid_5678&mi_01&col02 -",
            "1234 5678 F8 RF0004 vid_1234&pid_5678&mi_01&col02 refuse",
            "4321 5678 F8 OT0005 vid_4321&pid_5678&mi_01&col02 -",
        };
        /// <summary>
        /// This line is appended only for the rescan check. It differs from DM0002 in its bMaxPower
        /// of F7 and in the abcd flag.
        /// </summary>
        private const string ThreeModeDevice = "1234 5678 F7 TM0003 vid_1234&pid_5678&mi_01&col02 abcd";

        [Fact]
        public void USBDeviceSet_FindsDevicesByFilterAndType_AndRescansOnDeviceChange()
        {
            string devicesFile = TestDevices.Write(Devices);
            AppUSB appUSB = new AppUSB();
            AutoResetEvent changed = TestDevices.Scan(appUSB.UsbDeviceSet);

            Assert.Equal(3, appUSB.UsbDeviceSet.FindDevices(TestDevices.Filter).Count);
            List<HIDDevice> dongles = appUSB.GetFileCorrespondedDevice(TestDevices.Filter, APP_Enum.BinFileType.USB_DONGLE);
            Assert.Equal(new[] { @"USB\VID_1234&PID_5678\DG0001" }, dongles.Select(d => d.usbEnumerator.PNPDeviceID));
            Assert.Equal(2, appUSB.GetFileCorrespondedDevice(TestDevices.Filter, APP_Enum.BinFileType.DOUBLE_MODE).Count);
            Assert.Empty(appUSB.GetFileCorrespondedDevice(TestDevices.Filter, APP_Enum.BinFileType.THREE_MODE));

            // NH0006's key ends in mi_00, which Filter's mi_01&col02 key doesn't match, so TM0003
            // is the one new three-mode device.
            File.AppendAllText(devicesFile, ThreeModeDevice + "\n" + "1234 5678 F8 NH0006 vid_1234&pid_5678&mi_00 -\n");
            // 0x0219 with wParam 7 is WM_DEVICECHANGE with DBT_DEVNODES_CHANGED. Scan's
            // AutoResetEvent was reset by its first wait, so WaitOne passes only on a new scan.
            appUSB.UsbDeviceSet.FindUsb(Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x0007), IntPtr.Zero));
            Assert.True(changed.WaitOne(10000));
            Assert.Single(appUSB.GetFileCorrespondedDevice(TestDevices.Filter, APP_Enum.BinFileType.THREE_MODE));
        }

        [Fact]
        public void UsbNode_FindsDevicesByVidAndPid()
        {
            TestDevices.Write(Devices);
            UsbNode usbNode = new UsbNode();
            usbNode.UpdateUsbDevices();

            Assert.Equal(3, usbNode.FindUsbDeviceDescriptor(0x1234, 0x5678).Count);
            Assert.Equal(@"USB\VID_4321&PID_5678\OT0005", usbNode.FindUsbDeviceDescriptor(0x4321, 0x5678).Single().PNPDeviceID);
        }

        private static List<KeyValuePair<APP_Enum.Notify_Event, int>> Update(HIDDevice hidDevice,
            APP_Enum.BinFileType fileType, byte[] firmware, int timeout)
        {
            List<KeyValuePair<APP_Enum.Notify_Event, int>> events = new List<KeyValuePair<APP_Enum.Notify_Event, int>>();
            ManualResetEvent done = new ManualResetEvent(false);
            AppUSB appUSB = new AppUSB();
            // Notifications come from the device's reply thread, so the list is locked and the
            // test thread blocks on done rather than polling.
            appUSB.UpdateNotify = delegate(APP_Enum.Notify_Event eventId, int result, string text)
            {
                lock (events)
                    events.Add(new KeyValuePair<APP_Enum.Notify_Event, int>(eventId, result));
                if (eventId == APP_Enum.Notify_Event.Update_Result)
                    done.Set();
            };
            // FileType is static and selects the start address for every AppUSB, which is why
            // tests must not run in parallel.
            LiteResourcesManager.FileType = fileType;
            appUSB.usbPacketSender.binFileArray = firmware;
            hidDevice.DataReceived += appUSB.BootUpdate_DataReceived;
            appUSB.SetCurrentHidDevice(hidDevice);
            appUSB.StartUpdate();
            Assert.True(done.WaitOne(timeout));
            return events;
        }

        [Fact]
        public void AppUSB_UpdatesTheDeviceFromTheFilesStartAddress_OrFailsOnARefusedErase()
        {
            TestDevices.Write(Devices.Concat(new[] { ThreeModeDevice }).ToArray());
            AppUSB scanner = new AppUSB();
            TestDevices.Scan(scanner.UsbDeviceSet);
            List<HIDDevice> devices = scanner.UsbDeviceSet.FindDevices(TestDevices.Filter);
            Func<string, HIDDevice> device = serial => devices.Single(d => d.usbEnumerator.PNPDeviceID.EndsWith(serial));
            // These are 29672 random bytes. Double mode should deliver bytes from 28672 onward
            // (1000 bytes), and three mode bytes from 20480 onward (9192 bytes).
            byte[] firmware = new byte[28672 + 1000];
            new Random(1).NextBytes(firmware);

            HIDDevice doubleMode = device("DM0002");
            var events = Update(doubleMode, APP_Enum.BinFileType.DOUBLE_MODE, firmware, 10000);
            Assert.Equal(new KeyValuePair<APP_Enum.Notify_Event, int>(APP_Enum.Notify_Event.Update_Result, 1), events.Last());
            Assert.Contains(new KeyValuePair<APP_Enum.Notify_Event, int>(APP_Enum.Notify_Event.Updating_Main, 100), events);
            Assert.Equal(firmware.Skip(28672), doubleMode.MainSection);

            HIDDevice threeMode = device("TM0003");
            events = Update(threeMode, APP_Enum.BinFileType.THREE_MODE, firmware, 10000);
            Assert.Equal(1, events.Last().Value);
            Assert.Equal(firmware.Skip(20480), threeMode.MainSection);

            // RF0004 answers the erase with result 0. The update must therefore stop there, with
            // exactly a failed erase followed by a failed result.
            events = Update(device("RF0004"), APP_Enum.BinFileType.DOUBLE_MODE, firmware, 15000);
            Assert.Equal(new[]
            {
                new KeyValuePair<APP_Enum.Notify_Event, int>(APP_Enum.Notify_Event.Earse_Backup_Section, 0),
                new KeyValuePair<APP_Enum.Notify_Event, int>(APP_Enum.Notify_Event.Update_Result, 0)
            }, events);
        }
    }
}
