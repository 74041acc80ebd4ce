namespace UpdateLite
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.comboBoxFileType = new System.Windows.Forms.ComboBox();
            this.buttonOpen = new System.Windows.Forms.Button();
            this.labelFile = new System.Windows.Forms.Label();
            this.comboBoxDevice = new System.Windows.Forms.ComboBox();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonBuild = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.labelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // comboBoxFileType
            // 
            this.comboBoxFileType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFileType.Location = new System.Drawing.Point(12, 12);
            this.comboBoxFileType.Name = "comboBoxFileType";
            this.comboBoxFileType.Size = new System.Drawing.Size(150, 21);
            this.comboBoxFileType.TabIndex = 0;
            this.comboBoxFileType.SelectedIndexChanged += new System.EventHandler(this.comboBoxFileType_SelectedIndexChanged);
            // 
            // buttonOpen
            // 
            this.buttonOpen.Location = new System.Drawing.Point(172, 11);
            this.buttonOpen.Name = "buttonOpen";
            this.buttonOpen.Size = new System.Drawing.Size(100, 23);
            this.buttonOpen.TabIndex = 1;
            this.buttonOpen.Text = "打开文件";
            this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
            // 
            // labelFile
            // 
            this.labelFile.Location = new System.Drawing.Point(12, 42);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(400, 20);
            this.labelFile.TabIndex = 2;
            this.labelFile.Text = "未打开升级文件";
            // 
            // comboBoxDevice
            // 
            this.comboBoxDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevice.Location = new System.Drawing.Point(12, 70);
            this.comboBoxDevice.Name = "comboBoxDevice";
            this.comboBoxDevice.Size = new System.Drawing.Size(400, 21);
            this.comboBoxDevice.TabIndex = 3;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(12, 102);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(100, 23);
            this.buttonUpdate.TabIndex = 4;
            this.buttonUpdate.Text = "升级";
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonBuild
            // 
            this.buttonBuild.Location = new System.Drawing.Point(122, 102);
            this.buttonBuild.Name = "buttonBuild";
            this.buttonBuild.Size = new System.Drawing.Size(100, 23);
            this.buttonBuild.TabIndex = 5;
            this.buttonBuild.Text = "生成升级程序";
            this.buttonBuild.Click += new System.EventHandler(this.buttonBuild_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 136);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(400, 23);
            this.progressBar.TabIndex = 6;
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new System.Drawing.Point(12, 168);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(400, 20);
            this.labelStatus.TabIndex = 7;
            // 
            // FormMain
            // 
            this.ClientSize = new System.Drawing.Size(424, 200);
            this.Controls.Add(this.comboBoxFileType);
            this.Controls.Add(this.buttonOpen);
            this.Controls.Add(this.labelFile);
            this.Controls.Add(this.comboBoxDevice);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonBuild);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.labelStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.Text = "固件升级";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ComboBox comboBoxFileType;
        private System.Windows.Forms.Button buttonOpen;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.ComboBox comboBoxDevice;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Button buttonBuild;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label labelStatus;
    }
}
