/*
 * Write puts a test's devices at one fixed temp path and points UPDATELITE_USB_DEVICES there for
 * the whole process. Scan adds Filter and waits for the first change. Because that file and
 * variable are shared, tests run one at a time.
 */
using System;
using System.IO;
using System.Threading;
using RendaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateLite.Tests
{
    // A devices file of the test's own for the stand-ins in stubs/, and a first scan through USBDeviceSet.
    static class TestDevices
    {
        public static readonly HIDEndPointFilter Filter =
            new HIDEndPointFilter(new string[] { "vid_1234&pid_5678&mi_01&col02" });

        public static string Write(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "updatelite-test-devices.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("UPDATELITE_USB_DEVICES", path);
            return path;
        }

        public static AutoResetEvent Scan(USBDeviceSet usbDeviceSet)
        {
            AutoResetEvent changed = new AutoResetEvent(false);
            usbDeviceSet.onUsbDeviceChanged = delegate { changed.Set(); };
            usbDeviceSet.AddDeviceFilter(Filter);
            usbDeviceSet.ThreadUpdateAllUsbDevices(true);
            // The returned event has been reset by this wait, so a caller can wait on it for the
            // next rescan.
            Assert.True(changed.WaitOne(10000));
            return changed;
        }
    }
}
