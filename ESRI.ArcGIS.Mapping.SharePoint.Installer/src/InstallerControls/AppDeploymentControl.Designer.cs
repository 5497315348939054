namespace ESRI.ArcGIS.Mapping.SharePoint.Installer.InstallerControls
{
    partial class AppDeploymentControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AppDeploymentControl));
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.noInstallOption = new System.Windows.Forms.RadioButton();
            this.wabLocationLabel = new System.Windows.Forms.Label();
            this.portTextbox = new System.Windows.Forms.TextBox();
            this.button3 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.chooseWabLocationBtn = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.wabRemoteUrlTextbox = new System.Windows.Forms.TextBox();
            this.remoteOption = new System.Windows.Forms.RadioButton();
            this.localOption = new System.Windows.Forms.RadioButton();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // errorProvider1
            // 
            this.errorProvider1.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider1.ContainerControl = this;
            resources.ApplyResources(this.errorProvider1, "errorProvider1");
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.noInstallOption);
            this.groupBox1.Controls.Add(this.wabLocationLabel);
            this.groupBox1.Controls.Add(this.portTextbox);
            this.groupBox1.Controls.Add(this.button3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.chooseWabLocationBtn);
            this.groupBox1.Controls.Add(this.button1);
            this.groupBox1.Controls.Add(this.wabRemoteUrlTextbox);
            this.groupBox1.Controls.Add(this.remoteOption);
            this.groupBox1.Controls.Add(this.localOption);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // noInstallOption
            // 
            resources.ApplyResources(this.noInstallOption, "noInstallOption");
            this.noInstallOption.Name = "noInstallOption";
            this.noInstallOption.TabStop = true;
            this.noInstallOption.UseVisualStyleBackColor = true;
            this.noInstallOption.CheckedChanged += new System.EventHandler(this.noInstallOption_CheckedChanged);
            // 
            // wabLocationLabel
            // 
            resources.ApplyResources(this.wabLocationLabel, "wabLocationLabel");
            this.wabLocationLabel.Name = "wabLocationLabel";
            // 
            // portTextbox
            // 
            resources.ApplyResources(this.portTextbox, "portTextbox");
            this.portTextbox.Name = "portTextbox";
            this.portTextbox.TextChanged += new System.EventHandler(this.portTextbox_TextChanged);
            // 
            // button3
            // 
            resources.ApplyResources(this.button3, "button3");
            this.button3.Name = "button3";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // chooseWabLocationBtn
            // 
            resources.ApplyResources(this.chooseWabLocationBtn, "chooseWabLocationBtn");
            this.chooseWabLocationBtn.Name = "chooseWabLocationBtn";
            this.chooseWabLocationBtn.UseVisualStyleBackColor = true;
            this.chooseWabLocationBtn.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // wabRemoteUrlTextbox
            // 
            resources.ApplyResources(this.wabRemoteUrlTextbox, "wabRemoteUrlTextbox");
            this.wabRemoteUrlTextbox.Name = "wabRemoteUrlTextbox";
            // 
            // remoteOption
            // 
            resources.ApplyResources(this.remoteOption, "remoteOption");
            this.remoteOption.Name = "remoteOption";
            this.remoteOption.UseVisualStyleBackColor = true;
            // 
            // localOption
            // 
            resources.ApplyResources(this.localOption, "localOption");
            this.localOption.Checked = true;
            this.localOption.Name = "localOption";
            this.localOption.TabStop = true;
            this.localOption.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.groupBox1);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // AppDeploymentControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Name = "AppDeploymentControl";
            this.Load += new System.EventHandler(this.AppDeploymentControl_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label wabLocationLabel;
        private System.Windows.Forms.TextBox portTextbox;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button chooseWabLocationBtn;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox wabRemoteUrlTextbox;
        private System.Windows.Forms.RadioButton remoteOption;
        private System.Windows.Forms.RadioButton localOption;
        private System.Windows.Forms.RadioButton noInstallOption;
    }
}
