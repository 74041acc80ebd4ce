/*
 * Windows Forms front end that sends an update file to a HID bootloader device and can package
 * that file into a standalone updater. On load it wires the USB and progress callbacks and opens
 * any file embedded in the running exe; each callback is marshalled to the UI thread with
 * BeginInvoke. The chosen file type filters the device list. buttonUpdate_Click attaches the
 * receive handler and starts the update, after which UpdateNotify drives the progress bar and
 * status text through the erase, download and main-section steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DynamicCompileExe;
using RendaTia;
using RendaTia.LiteLib;
using WindUSB;

namespace UpdateLite
{
    public partial class FormMain : Form
    {
        private AppUSB appUSB = new AppUSB();
        private RendaTia.FileDialog fileDialog = new RendaTia.FileDialog();
        private CalcProgressValue calcProgressValue = new CalcProgressValue();
        private AppFileCRC appFileCRC = new AppFileCRC();
        private DynamicCompiler dynamicCompiler = new DynamicCompiler();
        //Bootloader的HID端点
        private HIDEndPointFilter hidEndPointFilter =
            new HIDEndPointFilter(new string[] { "vid_1234&pid_5678&mi_01&col02" });
        private List<HIDDevice> hidDevices = new List<HIDDevice>();

        public FormMain()
        {
            InitializeComponent();
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            fileDialog.ConfigChinese();
            appUSB.UpdateNotify = UpdateNotify;
            // Marshalled with BeginInvoke so that AddProgress runs on the UI thread, whichever
            // thread raises the notification.
            calcProgressValue.CalcNotify = delegate(int notifyId, int value)
            {
                BeginInvoke(new MethodInvoker(delegate { AddProgress(value); }));
            };
            appUSB.UsbDeviceSet.AddDeviceFilter(hidEndPointFilter);
            appUSB.UsbDeviceSet.onUsbDeviceChanged = delegate
            {
                BeginInvoke(new MethodInvoker(RefreshDevices));
            };
            comboBoxFileType.DataSource = Enum.GetValues(typeof(APP_Enum.BinFileType));
            appUSB.UsbDeviceSet.ThreadUpdateAllUsbDevices(true);

            string liteFileName;
            byte[] liteFile = LiteResourcesManager.GetLiteFile(out liteFileName);
            // When an embedded file is present, it is opened at startup, so no file has to be
            // chosen by hand.
            if (liteFile != null)
            {
                OpenFile(liteFileName, liteFile);
            }
        }

        protected override void WndProc(ref Message m)
        {
            appUSB.UsbDeviceSet.FindUsb(m);
            base.WndProc(ref m);
        }

        private void RefreshDevices()
        {
            // Only devices that match the bootloader filter and the current FileType are listed.
            // hidDevices keeps the same order as the combo items, so SelectedIndex can index it in
            // buttonUpdate_Click.
            hidDevices = appUSB.GetFileCorrespondedDevice(hidEndPointFilter, LiteResourcesManager.FileType);
            comboBoxDevice.Items.Clear();
            foreach (HIDDevice hidDevice in hidDevices)
            {
                comboBoxDevice.Items.Add(hidDevice.usbEnumerator.PNPDeviceID);
            }
            if (comboBoxDevice.Items.Count > 0)
            {
                comboBoxDevice.SelectedIndex = 0;
            }
        }

        private void OpenFile(string fileName, byte[] fileBytes)
        {
            // The bytes are stored on the sender, which is both the update source and the null
            // check used by the Update and Build buttons.
            appUSB.usbPacketSender.binFileArray = fileBytes;
            labelFile.Text = fileName + "    CRC32: " + appFileCRC.GetCRC(fileBytes).ToString("X8");
        }

        private void AddProgress(int value)
        {
            // Clamped because setting Value above Maximum throws, and the summed deltas could
            // overshoot.
            progressBar.Value = Math.Min(progressBar.Maximum, progressBar.Value + value);
        }

        private void comboBoxFileType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changing the type changes which devices count as matching, so the list is rebuilt at
            // once.
            LiteResourcesManager.FileType = (APP_Enum.BinFileType)comboBoxFileType.SelectedItem;
            RefreshDevices();
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            if (fileDialog.Open.ShowDialog() == DialogResult.OK)
            {
                OpenFile(Path.GetFileName(fileDialog.Open.FileName), File.ReadAllBytes(fileDialog.Open.FileName));
            }
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            if (appUSB.usbPacketSender.binFileArray == null)
            {
                labelStatus.Text = "请先打开升级文件";
                return;
            }
            if (comboBoxDevice.SelectedIndex < 0)
            {
                labelStatus.Text = "未找到设备";
                return;
            }
            HIDDevice hidDevice = hidDevices[comboBoxDevice.SelectedIndex];
            // Removing before adding keeps exactly one subscription when the same device is
            // updated again.
            hidDevice.DataReceived -= appUSB.BootUpdate_DataReceived;
            hidDevice.DataReceived += appUSB.BootUpdate_DataReceived;
            appUSB.SetCurrentHidDevice(hidDevice);
            progressBar.Value = 0;
            labelStatus.Text = "擦除中";
            // Until the first erase event arrives, progress comes from calcProgressValue's
            // CalcNotify callback.
            calcProgressValue.Start(CalcProgressValue.Calc_Step_Earse_BackUp_Section, true);
            appUSB.StartUpdate();
        }

        private void UpdateNotify(APP_Enum.Notify_Event eventId, int result, string text)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                switch (eventId)
                {
                    // Erase events end the estimated progress started for that erase step.
                    case APP_Enum.Notify_Event.Earse_Backup_Section:
                    case APP_Enum.Notify_Event.Earse_Main_Section:
                        calcProgressValue.Stop();
                        break;
                    case APP_Enum.Notify_Event.Download_File:
                        // Download results arrive as a percentage, which GetPercentDelta turns
                        // into an amount to add to the bar. At 100 the estimate for erasing the
                        // main section begins.
                        AddProgress(calcProgressValue.GetPercentDelta(true, progressBar.Value, result));
                        if (result == 100)
                        {
                            calcProgressValue.Start(CalcProgressValue.Calc_Step_Earse_Main_Section, true);
                        }
                        break;
                    case APP_Enum.Notify_Event.Updating_Main:
                        AddProgress(calcProgressValue.GetPercentDelta(false, progressBar.Value, result));
                        break;
                    case APP_Enum.Notify_Event.Update_Result:
                        calcProgressValue.Stop();
                        // A result of 1 fills the bar and puts the elapsed seconds into the text;
                        // any other result shows the text as given.
                        if (result == 1)
                        {
                            progressBar.Value = progressBar.Maximum;
                            text = "升级成功，用时 " + text + " 秒";
                        }
                        break;
                }
                // Every event, whatever its case, ends with its text shown in the status label.
                labelStatus.Text = text;
            }));
        }

        private void buttonBuild_Click(object sender, EventArgs e)
        {
            if (appUSB.usbPacketSender.binFileArray == null)
            {
                labelStatus.Text = "请先打开升级文件";
                return;
            }
            if (fileDialog.Save.ShowDialog() == DialogResult.OK)
            {
                // The packaged exe gets the current file type, the last path chosen in the Open
                // dialog and the save path.
                dynamicCompiler.BulidExe(LiteResourcesManager.FileType, fileDialog.Open.FileName, fileDialog.Save.FileName);
            }
        }
    }
}
