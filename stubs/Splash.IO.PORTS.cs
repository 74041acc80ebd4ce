// Stand-in for the Splash.IO.PORTS USB library (the Windows hub/IOCTL enumeration): one host controller,
// one root hub and a port for each device of the devices file, with its descriptors and USB PnP id.
using System;
using System.Collections.Generic;
using System.IO;
using RendaTia;

namespace Splash.IO.PORTS
{
    public enum USB_HUB_NODE
    {
        UsbHub,
        UsbMIParent
    }

    public enum USB_CONNECTION_STATUS
    {
        NoDeviceConnected,
        DeviceConnected
    }

    public struct UsbDeviceDescriptor
    {
        public UInt16 idVendor;
        public UInt16 idProduct;
    }

    public struct UsbConfigurationDescriptor
    {
        public byte MaxPower;
    }

    public struct HostControllerInfo
    {
        public string PNPDeviceID;
        public UsbNodeInformation[] NodeInfoCollection;
    }

    public struct UsbNodeInformation
    {
        public USB_HUB_NODE NodeType;
        public int NumberOfPorts;
        public UsbNodeConnectionInformation[] SubNodeConnectionInfoCollection;
    }

    public struct UsbNodeConnectionInformation
    {
        public string DevicePath;
        public int ConnectionIndex;
        public USB_CONNECTION_STATUS ConnectionStatus;
        public bool DeviceIsHub;
        public UsbDeviceDescriptor DeviceDescriptor;
        public UsbConfigurationDescriptor ConfigurationDescriptor;
        public string PNPDeviceID;
        public string[] hidDeviceEnum;
        public UsbNodeConnectionInformation[] SubNodeConnectionInfoCollection;
    }

    public class USB
    {
        public static HostControllerInfo[] AllHostControllers
        {
            get
            {
                HostControllerInfo controller = new HostControllerInfo();
                controller.PNPDeviceID = @"PCI\VEN_0000&DEV_0000\0";
                return new HostControllerInfo[] { controller };
            }
        }

        public static string GetUsbRootHubPath(string pnpDeviceID)
        {
            return @"\\?\" + pnpDeviceID + "#RootHub";
        }

        public static string GetExternalHubPath(string devicePath, int connectionIndex)
        {
            return devicePath + "#" + connectionIndex;
        }

        public static UsbNodeInformation[] GetUsbNodeInformation(string hubPath)
        {
            UsbNodeInformation hub = new UsbNodeInformation();
            hub.NodeType = USB_HUB_NODE.UsbHub;
            hub.NumberOfPorts = StubUsbDevice.Load().Count;
            return new UsbNodeInformation[] { hub };
        }

        // The filters only narrow what Windows is asked; the stand-in reads every port.
        public static UsbNodeConnectionInformation[] GetUsbNodeConnectionInformation(string hubPath, int numberOfPorts,
            List<HIDEndPointFilter> hidEndPointFilters = null)
        {
            List<StubUsbDevice> devices = StubUsbDevice.Load();
            UsbNodeConnectionInformation[] ports = new UsbNodeConnectionInformation[numberOfPorts];
            for (int i = 0; i < numberOfPorts; i++)
            {
                ports[i].DevicePath = hubPath;
                ports[i].ConnectionIndex = i + 1;
                if (i < devices.Count)
                {
                    ports[i].ConnectionStatus = USB_CONNECTION_STATUS.DeviceConnected;
                    ports[i].DeviceDescriptor.idVendor = devices[i].Vid;
                    ports[i].DeviceDescriptor.idProduct = devices[i].Pid;
                    ports[i].ConfigurationDescriptor.MaxPower = devices[i].MaxPower;
                    ports[i].PNPDeviceID = devices[i].UsbPnpId;
                }
            }
            return ports;
        }
    }

    // One line of the devices file: stubs/usb-devices.txt beside the exe, or the file UPDATELITE_USB_DEVICES names.
    internal class StubUsbDevice
    {
        public UInt16 Vid;
        public UInt16 Pid;
        public byte MaxPower;
        public string UsbPnpId;
        public List<string> HidPnpIds = new List<string>();
        public string ContainerID;
        public bool Mark;
        public bool RefuseErase;

        public static List<StubUsbDevice> Load()
        {
            string path = Environment.GetEnvironmentVariable("UPDATELITE_USB_DEVICES")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usb-devices.txt");
            List<StubUsbDevice> devices = new List<StubUsbDevice>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 6 || fields[0].StartsWith("#"))
                    continue;
                StubUsbDevice device = new StubUsbDevice();
                device.Vid = Convert.ToUInt16(fields[0], 16);
                device.Pid = Convert.ToUInt16(fields[1], 16);
                device.MaxPower = Convert.ToByte(fields[2], 16);
                device.UsbPnpId = "USB\\VID_" + fields[0].ToUpper() + "&PID_" + fields[1].ToUpper() + "\\" + fields[3];
                string[] keys = fields[4].Split(',');
                for (int i = 0; i < keys.Length; i++)
                    device.HidPnpIds.Add("HID\\" + keys[i].ToUpper() + "\\7&" + fields[3] + "&0&000" + i);
                device.ContainerID = new Guid(devices.Count + 1, 0, 0, new byte[8]).ToString("B");
                device.Mark = fields[5].Contains("abcd");
                device.RefuseErase = fields[5].Contains("refuse");
                devices.Add(device);
            }
            return devices;
        }

        public static StubUsbDevice Find(string pnpDeviceID)
        {
            foreach (StubUsbDevice device in Load())
            {
                if (device.UsbPnpId == pnpDeviceID || device.HidPnpIds.Contains(pnpDeviceID))
                    return device;
            }
            return null;
        }
    }
}
