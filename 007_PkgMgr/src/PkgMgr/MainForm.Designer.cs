using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace PkgMgr
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof (MainForm));
            IIS7Progress = new System.Windows.Forms.ProgressBar();
            DisplayMsg = new System.Windows.Forms.Label();
            btnConfigure = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            ProgressTimer = new System.Windows.Forms.Timer(components);
            btnOk = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // IIS7Progress
            // 
            IIS7Progress.Location = new System.Drawing.Point(37, 121);
            IIS7Progress.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            IIS7Progress.Name = "IIS7Progress";
            IIS7Progress.Size = new System.Drawing.Size(323, 28);
            IIS7Progress.TabIndex = 0;
            IIS7Progress.Visible = false;
            // 
            // DisplayMsg
            // 
            DisplayMsg.AutoSize = true;
            DisplayMsg.Location = new System.Drawing.Point(34, 12);
            DisplayMsg.Name = "DisplayMsg";
            DisplayMsg.Size = new System.Drawing.Size(0, 13);
            DisplayMsg.TabIndex = 1;
            // 
            // btnConfigure
            // 
            btnConfigure.BackColor = System.Drawing.SystemColors.Control;
            btnConfigure.Location = new System.Drawing.Point(86, 121);
            btnConfigure.Margin = new System.Windows.Forms.Padding(2);
            btnConfigure.Name = "btnConfigure";
            btnConfigure.Size = new System.Drawing.Size(78, 22);
            btnConfigure.TabIndex = 2;
            btnConfigure.Text = "Configure";
            btnConfigure.UseVisualStyleBackColor = true;
            btnConfigure.Click += btnConfigure_Click;
            // 
            // btnCancel
            // 
            btnCancel.BackColor = System.Drawing.SystemColors.Control;
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(234, 121);
            btnCancel.Margin = new System.Windows.Forms.Padding(2);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(64, 22);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // label1
            // 
            label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label1.Location = new System.Drawing.Point(25, 12);
            label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(350, 95);
            label1.TabIndex = 4;
            label1.Text = resources.GetString("label1.Text");
            // 
            // ProgressTimer
            // 
            ProgressTimer.Interval = 250;
            ProgressTimer.Tick += ProgressTimer_Tick;
            // 
            // btnOk
            // 
            btnOk.BackColor = System.Drawing.SystemColors.Control;
            btnOk.Location = new System.Drawing.Point(168, 121);
            btnOk.Margin = new System.Windows.Forms.Padding(2);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(62, 22);
            btnOk.TabIndex = 5;
            btnOk.Text = "O&k";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Visible = false;
            btnOk.Click += btnOk_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.White;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(395, 181);
            ControlBox = false;
            Controls.Add(btnOk);
            Controls.Add(label1);
            Controls.Add(btnCancel);
            Controls.Add(btnConfigure);
            Controls.Add(DisplayMsg);
            Controls.Add(IIS7Progress);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Configure Internet Information Services";
            TopMost = true;
            Load += MainForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ProgressBar IIS7Progress;
        private System.Windows.Forms.Label DisplayMsg;
        private System.Windows.Forms.Button btnConfigure;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer ProgressTimer;
        private System.Windows.Forms.Button btnOk;
    }
}
