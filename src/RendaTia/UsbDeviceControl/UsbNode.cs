/*
 * Builds an in-memory tree of this host's USB topology and searches it for devices by vendor and
 * product ID. GetAllUsbDevices takes every host controller from the USB helper, resolves each
 * controller's root hub path and fills its node list through AddHubNode, which calls AddPortNode
 * to read the ports and recurse into connected external hubs. UpdateUsbDevices stores the result
 * in HostControllersCollection. The VID/PID search reads only that stored tree, so it shows
 * devices as of the last UpdateUsbDevices call, flattening the tree into connected non-hub ports
 * before filtering.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Splash.IO.PORTS;
using System.Management;

namespace RendaTia.UsbDeviceControl
{
    public class UsbNode
    {
        /// <summary>
        /// Replaced as a whole on each refresh; while it is null, the VID/PID search returns an
        /// empty list.
        /// </summary>
        public HostControllerInfo[] HostControllersCollection;
        public void UpdateUsbDevices()
        {
            HostControllersCollection = GetAllUsbDevices();
        }

        // Finds all the devices based on their PID and VID.
        public List<UsbNodeConnectionInformation> FindUsbDeviceDescriptor(UInt16 vid, UInt16 pid)
        {
            List<UsbNodeConnectionInformation> devices = new List<UsbNodeConnectionInformation>();
            // Do a depth first search of all controllers
            if (HostControllersCollection != null)
            {
                for (int j = 0; j < HostControllersCollection.Length; j++)
                {
                    // Depth first search of all UsbNodes that have subnodes
                    if (HostControllersCollection[j].NodeInfoCollection != null)
                    {
                        // Only hub nodes had their port array filled by AddHubNode; for other
                        // nodes a null array is passed, and the overload turns it into an empty
                        // list.
                        for (int k = 0; k < HostControllersCollection[j].NodeInfoCollection.Length; k++)
                        {
                            List<UsbNodeConnectionInformation> result = FindUsbDeviceDescriptor(HostControllersCollection[j].NodeInfoCollection[k].SubNodeConnectionInfoCollection);
                            if (result != null)
                            {
                                devices.AddRange(result);
                            }
                        }
                    }
                }
            }
            List<UsbNodeConnectionInformation> matchedDevices = new List<UsbNodeConnectionInformation>();
            // Filters the flattened leaves. For example, with vid 0x1234 and pid 0x0001, a device
            // reporting 0x1234/0x0002 is dropped and one reporting 0x1234/0x0001 is kept; every
            // match is returned, so two identical devices give two entries.
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].DeviceDescriptor.idVendor == vid && devices[i].DeviceDescriptor.idProduct == pid)
                {
                    matchedDevices.Add(devices[i]);
                }
            }
            return matchedDevices;
        }

        // Recursively adds all UsbNodes connection information to a list
        public List<UsbNodeConnectionInformation> FindUsbDeviceDescriptor(UsbNodeConnectionInformation[] usbNodeConnectionInformation)
        {
            List<UsbNodeConnectionInformation> usbNodeConnectionInformationList = new List<UsbNodeConnectionInformation>();
            if (usbNodeConnectionInformation != null)
            {
                for (int j = 0; j < usbNodeConnectionInformation.Length; j++)
                {
                    // Only add ports that have devices connected to them
                    if (usbNodeConnectionInformation[j].ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected)
                    {
                        // A hub's own entry is never added; only the devices found below it are,
                        // so the result holds leaf devices only.
                        if (usbNodeConnectionInformation[j].DeviceIsHub)
                        {
                            // Recursion depth follows the nesting of external hubs, and each call
                            // returns a fresh list, never null.
                            List<UsbNodeConnectionInformation> subresult = FindUsbDeviceDescriptor(usbNodeConnectionInformation[j].SubNodeConnectionInfoCollection);
                            if (subresult != null && subresult.Count > 0)
                            {
                                usbNodeConnectionInformationList.AddRange(subresult);
                            }
                        }
                        else
                        {
                            //this is where the leaves on the tree are
                            usbNodeConnectionInformationList.Add(usbNodeConnectionInformation[j]);
                        }
                    }
                }
            }
            return usbNodeConnectionInformationList;
        }

        // Obtains all the USB Controllers (root hubs) of this host, and all the underlying nodes - the nodes below it.
        public HostControllerInfo[] GetAllUsbDevices()
        {
            //Get all USB host controller info
            HostControllerInfo[] HostControllersCollection = USB.AllHostControllers;
            if (HostControllersCollection != null)
            {
                for (int i = 0; i < HostControllersCollection.Length; i++)
                {
                    // The root hub path is derived from the controller's PNP device ID, and it is
                    // the starting point for every port query below that controller.
                    string usbRootHub = USB.GetUsbRootHubPath(HostControllersCollection[i].PNPDeviceID);
                    HostControllersCollection[i].NodeInfoCollection = AddHubNode(usbRootHub, "RootHub");
                }
            }
            return HostControllersCollection;
        }

        /// <summary>
        /// Reads the node information for a hub path and, for entries of hub type, attaches their
        /// port array. Other entries are returned unchanged, and a null result from the helper is
        /// passed on as null.
        /// </summary>
        private UsbNodeInformation[] AddHubNode(string HubPath, string HubNodeName)
        {
            UsbNodeInformation[] UsbNodeInformationCollection = USB.GetUsbNodeInformation(HubPath);
            if (UsbNodeInformationCollection != null)
            {
                for (int i = 0; i < UsbNodeInformationCollection.Length; i++)
                {
                    if (UsbNodeInformationCollection[i].NodeType == USB_HUB_NODE.UsbHub)
                    {
                        // Ports are queried on the same path the node information came from, using
                        // the port count that hub reports.
                        UsbNodeInformationCollection[i].SubNodeConnectionInfoCollection = AddPortNode(HubPath, UsbNodeInformationCollection[i].NumberOfPorts);
                    }
                }
            }
            return UsbNodeInformationCollection;
        }

        private UsbNodeConnectionInformation[] AddPortNode(string HubPath, int NumberOfPorts)
        {
            // Returns one entry per port, and a connected external hub gets its own port array
            // filled in place by recursion.
            UsbNodeConnectionInformation[] usbnci = USB.GetUsbNodeConnectionInformation(HubPath, NumberOfPorts);
            if (usbnci != null)
            {
                for (int i = 0; i < usbnci.Length; i++)
                {
                    if (usbnci[i].ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected)
                    {
                        if (usbnci[i].DeviceIsHub)
                        {
                            // An external hub's path is built from the parent port's device path
                            // and connection index. Its own node information is then read to learn
                            // its port count before its ports are walked.
                            string ExternalHubPath = USB.GetExternalHubPath(usbnci[i].DevicePath, usbnci[i].ConnectionIndex);
                            UsbNodeInformation[] UsbNodeInformationCollection = USB.GetUsbNodeInformation(ExternalHubPath);
                            if (UsbNodeInformationCollection != null)
                            {
                                for (int j = 0; j < UsbNodeInformationCollection.Length; j++)
                                {
                                    if (UsbNodeInformationCollection[j].NodeType == USB_HUB_NODE.UsbHub)
                                    {
                                        usbnci[i].SubNodeConnectionInfoCollection = AddPortNode(ExternalHubPath, UsbNodeInformationCollection[j].NumberOfPorts);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return usbnci;
        }


    }


}
