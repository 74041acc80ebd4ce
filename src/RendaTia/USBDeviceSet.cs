/*
 * Keeps a list of connected USB devices that match registered HID endpoint filters, and calls
 * onUsbDeviceChanged when that list changes. A device-change window message starts a 600 ms
 * one-shot timer, which starts a background pass. Each pass walks every host controller's hub tree
 * through the USB helper, keeping connected non-hub ports whose VID/PID match a filter. Two WMI
 * queries pair HID and USB PnP entities that share a registry ContainerID and build HID device
 * paths. A tree node is kept only if its PNPDeviceID matches a USB entity that has at least one
 * such path. The filter list, the device list and the flags are shared between the caller's thread
 * and the update thread.
 */
namespace RendaTia
{
    using Splash.IO.PORTS;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using WindUSB;

    /// <summary>
    /// One WMI PnP entity together with its ContainerID read from the registry. For USB entities,
    /// hidEnumtor collects the HID device paths of sibling HID entities in the same container.
    /// </summary>
    public class UsbEnumInstance
    {
        public string PNPDeviceID = "";
        public Guid ContainerID = Guid.Empty;
        public List<string> hidEnumtor = new List<string>();
        public UsbEnumInstance()
        {
        }
    }

    /// <summary>
    /// Describes one device by endpoint keys. The first key yields the WQL LIKE pattern and the
    /// VID/PID. Every key is tried when building HID paths. Callers must pass at least one key,
    /// because epKey[0] is read here.
    /// </summary>
    public class HIDEndPointFilter
    {
        public string[] EndPointKey;
        public UInt16 VendorID;
        public UInt16 ProductID;
        public string SQLKey;

        public HIDEndPointFilter(string[] epKey)
        {
            EndPointKey = epKey;
            Init(epKey[0]);
        }

        void Init(string sqlKey)
        {
            // Uppercases the key, drops its last character, escapes quotes and wraps it as a LIKE
            // prefix. For example, "vid_1234&pid_abcd&" becomes 'HID\\VID_1234&PID_ABCD%'. That
            // yields VendorID 0x1234 (4660) and ProductID 0xABCD (43981). If "VID_" or "PID_" is
            // absent, the ID stays 0.
            SQLKey = "'HID\\\\" + sqlKey.ToUpper().Substring(0, sqlKey.Length - 1).Replace("'", "\\'") + "%' ";
            int index = SQLKey.IndexOf("VID_");
            if (index >= 0)
                VendorID = Convert.ToUInt16(SQLKey.Substring(index + 4, 4), 16);

            index = SQLKey.IndexOf("PID_");
            if (index >= 0)
                ProductID = Convert.ToUInt16(SQLKey.Substring(index + 4, 4), 16);
        }
    }

    public class USBDeviceSet
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        public delegate void UsbDeviceChanged();
        public UsbDeviceChanged        onUsbDeviceChanged;
        /// <summary>
        /// True while an update thread runs. A second request then only sets
        /// hidEndPointFilterChanged, so the running loop does one more pass instead of a new thread
        /// starting.
        /// </summary>
        private bool threadLocker = false;
        private List<HIDEndPointFilter> hidEndPointFilters = new List<HIDEndPointFilter>();
        private List<UsbNodeConnectionInformation> UsbDevices = new List<UsbNodeConnectionInformation>();
        private bool hidEndPointFilterChanged = false;
        private HostControllerInfo[] HostControllersCollection;
        /// <summary>
        /// One-shot timer. About 600 ms after it is started it runs
        /// ThreadUpdateAllUsbDevices(false), so a device-change notification leads to one delayed
        /// scan.
        /// </summary>
        private System.Timers.Timer usbDelayTimer = new System.Timers.Timer();
        private Thread UpdateThread;
        /// <summary>
        /// Forces the next completed pass to raise DevicesChanged even if the list looks the same.
        /// It is cleared at the end of each UpdateUsbDevices.
        /// </summary>
        private bool alwaysUpdate = false;
        public USBDeviceSet()
        {
            usbDelayTimer.Elapsed +=
                 new ElapsedEventHandler(UsbDelayTimerHandler);
            usbDelayTimer.AutoReset = false;
            usbDelayTimer.Interval = 600;
            usbDelayTimer.Enabled = false;
        }

        private void UsbDelayTimerHandler(object sender, ElapsedEventArgs e)
        {
            ThreadUpdateAllUsbDevices(false);
        }
        /// <summary>
        /// Takes a window message. Only WM_DEVICECHANGE with wParam DBT_DEVNODES_CHANGED starts the
        /// delayed scan; every other message is ignored.
        /// </summary>
        public void FindUsb(Message message)
        {
            if (message.Msg == WM_DEVICECHANGE)
            {
                if (message.WParam.ToInt32() == DBT_DEVNODES_CHANGED)
                {
                    StartScaner();
                }
            }
        }

        private void StartScaner()
        {
            usbDelayTimer.Enabled = true;
            usbDelayTimer.Start();
        }

        /// <summary>
        /// A true argument sets alwaysUpdate; a false one never clears it, so a pending forced
        /// update survives. With no thread running, this starts one. Otherwise it sets the changed
        /// flag so the running thread repeats its pass.
        /// </summary>
        public void ThreadUpdateAllUsbDevices(bool _alwaysUpdate)
        {
            if (_alwaysUpdate)
                alwaysUpdate = _alwaysUpdate;
            if (!threadLocker)
            {
                threadLocker = true;
                        UpdateThread = new Thread(delegate()
                        {
                            // Setting the flag before the loop makes at least one pass run. Any
                            // filter change or scan request during a pass sets it again and causes
                            // another pass.
                            hidEndPointFilterChanged = true;
                            while (hidEndPointFilterChanged)
                            {
                                hidEndPointFilterChanged = false;
                                // The pass works on a copy of the filter list, so AddDeviceFilter
                                // or RemoveDeviceFilter during the pass do not alter the list
                                // being iterated.
                                UpdateUsbDevices(new List<HIDEndPointFilter>(hidEndPointFilters));
                            }
                            threadLocker = false;
                        });
                        UpdateThread.Start();
            }
            else
            {
                hidEndPointFilterChanged = true;
            }
        }

        /// <summary>
        /// Aborts the update thread and clears the lock, so a later ThreadUpdateAllUsbDevices can
        /// start a fresh thread.
        /// </summary>
        public void ThreadAbort()
        {
            if (UpdateThread != null)
            {
                UpdateThread.Abort();
                threadLocker = false;
            }
        }

        /// <summary>
        /// Runs only on the update thread. With no filters, both lists stay empty, so outDevices is
        /// empty. Any previously known devices then make the counts differ, the list is cleared and
        /// the callback is raised.
        /// </summary>
        void UpdateUsbDevices(List<HIDEndPointFilter> threadHidEndPointFilter)
        {
            List<UsbEnumInstance> enumtorList = new List<UsbEnumInstance>();
            List<UsbNodeConnectionInformation> tmpDevices = new List<UsbNodeConnectionInformation>();
            if (threadHidEndPointFilter.Count > 0)
            {
                HostControllersCollection = GetAllUsbDevices(threadHidEndPointFilter);
                foreach (HIDEndPointFilter hidEndPointFilter in threadHidEndPointFilter)
                {
                    enumtorList.AddRange(
                        GetUsbEnumInstances(hidEndPointFilter));
                    tmpDevices.AddRange(FindDevice(hidEndPointFilter));
                }
            }
            List<UsbNodeConnectionInformation> outDevices = new List<UsbNodeConnectionInformation>();
            // Joins tree nodes with WMI USB entities by case-insensitive PNPDeviceID. Only
            // entities with at least one HID path count, so every stored device has
            // hidDeviceEnum[0]. A node matching several entities is added once per match.
            foreach (UsbNodeConnectionInformation dst in tmpDevices)
            {
                foreach (UsbEnumInstance src in enumtorList)
                {
                    if (dst.PNPDeviceID != null && src.PNPDeviceID != null && src.hidEnumtor.Count > 0 &&
                        dst.PNPDeviceID.ToLower().Equals(src.PNPDeviceID.ToLower()))
                    {
                        UsbNodeConnectionInformation tmpUsbNode = dst;
                        tmpUsbNode.hidDeviceEnum = src.hidEnumtor.ToArray();
                        outDevices.Add(tmpUsbNode);
                    }
                }
            }

            // A change is a different count, a forced update, or an old device whose first HID
            // path appears in no new device. Equal counts with all old paths present mean no
            // callback.
            if (UsbDevices.Count() != outDevices.Count() || alwaysUpdate)
            {
                DevicesChanged(outDevices);
            }
            else
            {
                foreach (UsbNodeConnectionInformation usb1 in UsbDevices)
                {
                    if (!SameOfUsbNode(usb1, outDevices))
                    {
                        DevicesChanged(outDevices);
                        break;
                    }
                }
            }
            alwaysUpdate = false;
        }

        /// <summary>
        /// Replaces the shared list, then invokes the callback on the update thread, not on the
        /// thread that called FindUsb.
        /// </summary>
        void DevicesChanged(List<UsbNodeConnectionInformation> newUsbDevices)
        {
            UsbDevices.Clear();
            UsbDevices.AddRange(newUsbDevices.ToArray());
            if (onUsbDeviceChanged != null)
                onUsbDeviceChanged.Invoke();
        }

        /// <summary>
        /// Compares only dstUsb's first HID path against every path of every node in srcUsb. An
        /// empty srcUsb gives false.
        /// </summary>
        bool SameOfUsbNode(UsbNodeConnectionInformation dstUsb,
            List<UsbNodeConnectionInformation> srcUsb)
                {
            if (srcUsb.Count == 0) return false;

            foreach (UsbNodeConnectionInformation src in srcUsb)
                    {
                foreach (string hidEnumtor in src.hidDeviceEnum)
                    {
                    if (dstUsb.hidDeviceEnum[0].Equals(hidEnumtor))
                    {
                            return true;
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Filters are unique by their first key, compared with ordinal Equals. Adding marks the
        /// filter set changed but does not start a scan by itself.
        /// </summary>
        public bool AddDeviceFilter(HIDEndPointFilter usbEndPointFilter)
        {
            foreach (HIDEndPointFilter data in hidEndPointFilters)
            {
                if (data.EndPointKey[0].Equals(usbEndPointFilter.EndPointKey[0]))
                    return false;
            }
            hidEndPointFilters.Add(usbEndPointFilter);
            hidEndPointFilterChanged = true;
            return true;
        }

        /// <summary>
        /// Removes only the first filter whose first key matches. It returns false when none
        /// matches.
        /// </summary>
        public bool RemoveDeviceFilter(HIDEndPointFilter usbEndPointFilter)
        {
            for (int i = 0; i < hidEndPointFilters.Count; ++i)
            {
                if (hidEndPointFilters[i].EndPointKey[0].Equals(usbEndPointFilter.EndPointKey[0]))
                {
                    hidEndPointFilters.RemoveAt(i);
                    hidEndPointFilterChanged = true;
                    return true;
                }
            }
            return false;
        }

        public void RemoveAllDeviceFilter()
        {
            hidEndPointFilters.Clear();
            hidEndPointFilterChanged = true;
        }

        /// <summary>
        /// Returns a new HIDDevice for each stored device whose first HID path contains the
        /// filter's first key. The comparison is case-sensitive and paths are built lowercase, so
        /// the key must be lowercase to match. A null filter or empty key gives an empty list.
        /// </summary>
        public List<HIDDevice> FindDevices(HIDEndPointFilter usbEndPointFilter)
        {
            List<HIDDevice> hidDevices = new List<HIDDevice>();
            if (usbEndPointFilter != null && usbEndPointFilter.EndPointKey[0] != "")
            {
                for (int i = 0; i < UsbDevices.Count; ++i)
                {
                    if (UsbDevices[i].hidDeviceEnum[0].Contains(usbEndPointFilter.EndPointKey[0]))
                    hidDevices.Add(new HIDDevice(UsbDevices[i]));
                }
            }
            return hidDevices;
        }

        /// <summary>
        /// Flattens every connected non-hub port under every root hub of the last scanned tree. It
        /// then keeps those with the filter's VID and PID and a DeviceConnected status. The whole
        /// tree is flattened again for each filter.
        /// </summary>
        private List<UsbNodeConnectionInformation> FindDevice(HIDEndPointFilter usbEndPointFilter)
        {
            List<UsbNodeConnectionInformation> conInfoList = new List<UsbNodeConnectionInformation>();
            if (HostControllersCollection != null)
            {
                for (int i = 0; i < HostControllersCollection.Length; i++)
                {
                    if (HostControllersCollection[i].NodeInfoCollection != null)
                    {
                        for (int j = 0; j < HostControllersCollection[i].NodeInfoCollection.Length; ++j)
                        {
                            List<UsbNodeConnectionInformation> info =
                                FindDevice(HostControllersCollection[i].NodeInfoCollection[j].SubNodeConnectionInfoCollection);
                            if (info != null)
                                conInfoList.AddRange(info);
                        }
                    }
                }
            }

            List<UsbNodeConnectionInformation> tmp = new List<UsbNodeConnectionInformation>();
            for (int i = 0; i < conInfoList.Count; i++)
            {
                if (conInfoList[i].DeviceDescriptor.idVendor == usbEndPointFilter.VendorID
                    && conInfoList[i].DeviceDescriptor.idProduct == usbEndPointFilter.ProductID
                    && conInfoList[i].ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected)
                {
                    tmp.Add(conInfoList[i]);
                }
            }
            return tmp;
            
        }

        /// <summary>
        /// Recursive walk: ports that are not connected are skipped, and hubs are descended into
        /// but not returned themselves. A null array gives an empty list.
        /// </summary>
        private List<UsbNodeConnectionInformation> FindDevice(
            UsbNodeConnectionInformation[] usbNodeConnectionInformation)
        {
            List<UsbNodeConnectionInformation> conInfoList = new List<UsbNodeConnectionInformation>();
            if (usbNodeConnectionInformation != null)
            {
                for (int i = 0; i < usbNodeConnectionInformation.Length; i++)
                {
                    if (usbNodeConnectionInformation[i].ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected)
                    {
                        if (usbNodeConnectionInformation[i].DeviceIsHub)
                        {
                            List<UsbNodeConnectionInformation> info =
                                FindDevice(usbNodeConnectionInformation[i].SubNodeConnectionInfoCollection);
                            if (info != null && info.Count > 0)
                                conInfoList.AddRange(info);
                        }
                        else
                        {
                            conInfoList.Add(usbNodeConnectionInformation[i]);
                        }
                    }
                }
            }
            return conInfoList;
        }

        /// <summary>
        /// Takes the controller list from USB.AllHostControllers and fills each entry's
        /// NodeInfoCollection in place with its root hub tree. The filters are passed down to the
        /// port queries. A null list is returned as is.
        /// </summary>
        public HostControllerInfo[] GetAllUsbDevices(List<HIDEndPointFilter> UsbEndPointFilters)
        {
            HostControllerInfo[] controllerInfos = USB.AllHostControllers;
            if (controllerInfos != null)
            {
                for (int i = 0; i < controllerInfos.Length; ++i)
                {
                    string RootHubPath = USB.GetUsbRootHubPath(controllerInfos[i].PNPDeviceID);
                    {
                        //主节点创立
                        controllerInfos[i].NodeInfoCollection = AddHubNode(
                            RootHubPath, "RootHub", i, UsbEndPointFilters );
                    }
                }
            }
            return controllerInfos;
        }

        /// <summary>
        /// Reads the node information for a hub path and attaches port information to each entry of
        /// type UsbHub. A null result is returned unchanged.
        /// </summary>
        private UsbNodeInformation[] AddHubNode(
           string HubPath, string HubNodeName, int hubId,
           List<HIDEndPointFilter> UsbEndPointFilters)
        {
            //创建hub节点
            UsbNodeInformation[] NodeInfo = USB.GetUsbNodeInformation(HubPath);
            if (NodeInfo != null)
            {
                for (int i = 0; i < NodeInfo.Length; i++)
                {

                    if (NodeInfo[i].NodeType == USB_HUB_NODE.UsbHub)
                    {
                        NodeInfo[i].SubNodeConnectionInfoCollection =
                            AddPortNode(HubPath, NodeInfo[i].NumberOfPorts, UsbEndPointFilters);
                    }
                }
            }
            return NodeInfo;
        }


        /// <summary>
        /// 给port节点添加下位节点
        /// </summary>
        private UsbNodeConnectionInformation[] AddPortNode(
            string HubPath, int NumberOfPorts, List<HIDEndPointFilter> hidEndPointFilters)
        {
            // For each connected port that is itself a hub, resolves the external hub path from
            // the port's DevicePath and ConnectionIndex. It then recurses into that hub's ports,
            // so the tree mirrors the physical hub chain to any depth.
            UsbNodeConnectionInformation[] ConnectInfo_PortsList =
                USB.GetUsbNodeConnectionInformation(HubPath, NumberOfPorts, hidEndPointFilters);
            if (ConnectInfo_PortsList != null)
            {
                for (int i = 0; i < ConnectInfo_PortsList.Length; i++)
                {
                    if (ConnectInfo_PortsList[i].ConnectionStatus == USB_CONNECTION_STATUS.DeviceConnected
                        && ConnectInfo_PortsList[i].DeviceIsHub)
                    {
                        string nHubPath = USB.GetExternalHubPath(ConnectInfo_PortsList[i].DevicePath,
                                                     ConnectInfo_PortsList[i].ConnectionIndex);
                        UsbNodeInformation[] NodeInfo = USB.GetUsbNodeInformation(nHubPath);
                        if (NodeInfo != null)
                        {
                            for (int j = 0; j < NodeInfo.Length; j++)
                            {
                                if (NodeInfo[j].NodeType == USB_HUB_NODE.UsbHub)
                                {
                                    ConnectInfo_PortsList[i].SubNodeConnectionInfoCollection =
                                        AddPortNode(nHubPath, NodeInfo[j].NumberOfPorts,
                                                                        hidEndPointFilters);
                                }
                            }
                        }
                    }
                }
            }
            return ConnectInfo_PortsList;
        }

        /// <summary>
        /// Returns one entry per USB PnP entity with the filter's VID and PID, including entities
        /// that end up with no HID paths. UpdateUsbDevices drops those later.
        /// </summary>
        private UsbEnumInstance[] GetUsbEnumInstances(HIDEndPointFilter hidEndPointFilter)
        {
            List<UsbEnumInstance> hidDevices = new List<UsbEnumInstance>();
            List<UsbEnumInstance> usbDevices = new List<UsbEnumInstance>();

            string sqlString =
            "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE ";

            ManagementObjectSearcher hidSearcher =
                        new ManagementObjectSearcher(sqlString + hidEndPointFilter.SQLKey);

            foreach (ManagementObject managementObject in hidSearcher.Get())
            {
                UsbEnumInstance hidDevice = new UsbEnumInstance();
                hidDevice.PNPDeviceID = managementObject["PNPDeviceID"] as string;
                // Guid.Parse needs the registry ContainerID value to be a GUID string; otherwise
                // it throws.
                hidDevice.ContainerID = Guid.Parse(
                    RegistryStorage.GetEnumUsbValue(hidDevice.PNPDeviceID, "ContainerID"));
                hidDevices.Add(hidDevice);
            }

            // X4 gives four uppercase hex digits. For example, VendorID 0x1234 and ProductID
            // 0xABCD give 'USB\\VID_1234&PID_ABCD\\%'. The doubled backslashes are WQL LIKE
            // escapes for one backslash.
            string usbSQLKey = @"'USB\\VID_" +
                hidEndPointFilter.VendorID.ToString("X4") +
                "&PID_" + hidEndPointFilter.ProductID.ToString("X4") +
                @"\\%' ";
            ManagementObjectSearcher usbSearcher=
                        new ManagementObjectSearcher(sqlString + usbSQLKey);
                    foreach (ManagementObject managementObject in usbSearcher.Get())
                    {
                        UsbEnumInstance usbDevice = new UsbEnumInstance();
                        usbDevice.PNPDeviceID = managementObject["PNPDeviceID"] as string;
                        usbDevice.ContainerID = Guid.Parse(RegistryStorage.GetEnumUsbValue(usbDevice.PNPDeviceID, "ContainerID"));
                foreach (string EndPoint in hidEndPointFilter.EndPointKey)
                {
                    foreach (UsbEnumInstance hidDevice in hidDevices)
                    {
                        if (usbDevice.ContainerID.Equals(hidDevice.ContainerID))
                        {
                        // A HID entity counts only if its ID splits into exactly three parts, such
                        // as HID\<hardware id>\<instance>. It must share the USB entity's
                        // container and contain the endpoint key case-insensitively. The path is
                        // then "\\?\hid#" + key + "#" + instance + "#" + a fixed interface GUID,
                        // all lowercase.
                        string[] tmpStrings = hidDevice.PNPDeviceID.Split('\\');
                            if (tmpStrings != null && tmpStrings.Length == 3)
                            {
                                if (hidDevice.PNPDeviceID.ToLower().Contains(EndPoint.ToLower()))
                                {
                                    usbDevice.hidEnumtor.Add(@"\\?\hid#" +
                                        EndPoint.ToLower() +
                                        @"#" +
                                        tmpStrings[2].ToLower() +
                                        @"#{4d1e55b2-f16f-11cf-88cb-001111000030}");
                                }
                            }
                        }
                    }
                }
            usbDevices.Add(usbDevice);
                    }
        return usbDevices.ToArray();
        }
    }
}
