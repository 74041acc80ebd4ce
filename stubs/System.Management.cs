// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException: the
// "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '...'" queries, matched over the USB and HID
// PnP ids of the devices file (WQL's backslash escapes, % and _ wildcards, case-insensitive).
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Splash.IO.PORTS;

namespace System.Management
{
    public class ManagementObject
    {
        private string pnpDeviceID;

        public ManagementObject(string pnpDeviceID)
        {
            this.pnpDeviceID = pnpDeviceID;
        }

        public object this[string propertyName]
        {
            // Any other property gives null in this stub, whereas the real ManagementObject throws
            // a ManagementException for a property it lacks.
            get { return propertyName == "PNPDeviceID" || propertyName == "DeviceID" ? pnpDeviceID : null; }
        }
    }

    public class ManagementObjectSearcher
    {
        private string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public List<ManagementObject> Get()
        {
            StringBuilder pattern = new StringBuilder("^");
            // Only the LIKE pattern is read here, while real WMI also applies the FROM class and
            // any other conditions.
            int i = queryString.IndexOf('\'', queryString.IndexOf(" LIKE ", StringComparison.OrdinalIgnoreCase)) + 1;
            for (; i < queryString.Length && queryString[i] != '\''; i++)
            {
                char c = queryString[i];
                if (c == '\\')
                    pattern.Append(Regex.Escape(queryString[++i].ToString()));
                else if (c == '%')
                    pattern.Append(".*");
                else if (c == '_')
                    pattern.Append('.');
                else
                    pattern.Append(Regex.Escape(c.ToString()));
            }
            pattern.Append('$');

            List<ManagementObject> found = new List<ManagementObject>();
            foreach (StubUsbDevice device in StubUsbDevice.Load())
            {
                List<string> ids = new List<string>(device.HidPnpIds);
                ids.Add(device.UsbPnpId);
                foreach (string id in ids)
                {
                    if (Regex.IsMatch(id, pattern.ToString(), RegexOptions.IgnoreCase))
                        found.Add(new ManagementObject(id));
                }
            }
            return found;
        }
    }
}
