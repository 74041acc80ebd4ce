/*
 * Groups the enums and constants shared by the updater: device state, progress events passed to
 * AppUSB's notify delegate, firmware image types and default endpoint ids.
 */
using System.Timers;
using WindUSB;
using UpdateLite;
using Splash.IO.PORTS;

namespace RendaTia
{
    public class APP_Enum
    {
        public enum USB_State
        {
            NULL,
            BOOT,
            NORMAL
        }

        public enum Notify_Event
        {
            Usb_Cmd_Error,
            Earse_Backup_Section,
            Download_File,
            Earse_Main_Section,
            Updating_Main,
            Update_Result,
            Update_UI
        }

        /// <summary>
        /// The numeric values index configurationCodeArray in AppUSB, so reordering them changes
        /// which devices match a type.
        /// </summary>
        public enum BinFileType
        {
            USB_DONGLE = 0,
            DOUBLE_MODE = 1,
            THREE_MODE = 2,
        }

        public const int DefaultGetFeatureEPID = 0;
        public const int DefaultWriteFeatureEPID = 1;
    }
}
