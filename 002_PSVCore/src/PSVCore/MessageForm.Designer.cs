using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace PSVCore
{
	/// <summary>
	/// A simple message display
	/// </summary>
	public class MessageForm : Form
	{
		#region Members

		private delegate void DisplayDelegate();
		private static MessageForm _MessageForm = new MessageForm();
		private static string _Message = "";
		
		#region Windows Designer Specific

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.RichTextBox rtbMsg;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Label DateTimeLabel;

		#endregion

		#endregion
		
		#region Contructor
		
		private MessageForm()
		{
			InitializeComponent();
		}
		#endregion
		
		#region Methods

		#region Static Methods

		/// <summary>
		/// Displays the message form
		/// </summary>
		/// <param name="message">Message to display</param>
		public static void Display(string message)
		{
			if (!string.IsNullOrEmpty(message) && message.Trim() != _Message.Trim())
			{
				_Message = message;
				(new Thread(new ThreadStart(_MessageForm.Display))).Start();
			}
		}
		
		/// <summary>
		/// Resets the message form
		/// </summary>
		public static void Reset()
		{
			_Message = "";
		}
		#endregion

		/// <summary>
		/// Delegates display into the form's thread
		/// </summary>
		private void Display()
		{
			if (this.InvokeRequired)
				this.Invoke(new DisplayDelegate(Display));
			else
			{
				DateTimeLabel.Text = DateTime.Now.ToString();
				rtbMsg.Text = _Message;
				rtbMsg.Select(rtbMsg.Text.Length, 0);
				rtbMsg.ScrollToCaret();

				if (!this.Visible)
				{
					this.ShowDialog();
					this.DestroyHandle();
				}
			}
		}
		#endregion
		
		#region Windows Forms Designer Code
		
		#region Events
		
		/// <summary>
		/// Closes the window
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void btnClose_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	
		/// <summary>
		/// Handles any link clicks in the message
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void rtbMsg_LinkClicked(object sender, LinkClickedEventArgs e)
		{
			Thread thread = new Thread(new ParameterizedThreadStart(OpenLink));
			thread.Start(e.LinkText);
		}
		
		/// <summary>
		/// Opens a link
		/// </summary>
		/// <param name="url">The URL of the link</param>
		private void OpenLink(object url)
		{
			Process.Start((string) url);
		}
		#endregion
		#endregion
		
		#region Windows Forms Designer
		
		#region Dispose
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}
		#endregion

		#region Designer Generated Code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageForm));
			this.rtbMsg = new System.Windows.Forms.RichTextBox();
			this.btnClose = new System.Windows.Forms.Button();
			this.DateTimeLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// rtbMsg
			// 
			this.rtbMsg.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.rtbMsg.BackColor = System.Drawing.Color.White;
			this.rtbMsg.Location = new System.Drawing.Point(9, 10);
			this.rtbMsg.Margin = new System.Windows.Forms.Padding(2);
			this.rtbMsg.Name = "rtbMsg";
			this.rtbMsg.ReadOnly = true;
			this.rtbMsg.Size = new System.Drawing.Size(380, 169);
			this.rtbMsg.TabIndex = 0;
			this.rtbMsg.Text = "";
			this.rtbMsg.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.rtbMsg_LinkClicked);
			// 
			// btnClose
			// 
			this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClose.Location = new System.Drawing.Point(322, 191);
			this.btnClose.Margin = new System.Windows.Forms.Padding(2);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(67, 24);
			this.btnClose.TabIndex = 1;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// DateTimeLabel
			// 
			this.DateTimeLabel.AutoSize = true;
			this.DateTimeLabel.Location = new System.Drawing.Point(13, 191);
			this.DateTimeLabel.Name = "DateTimeLabel";
			this.DateTimeLabel.Size = new System.Drawing.Size(79, 13);
			this.DateTimeLabel.TabIndex = 2;
			this.DateTimeLabel.Text = "DateTimeLabel";
			// 
			// MessageForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(398, 224);
			this.Controls.Add(this.DateTimeLabel);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.rtbMsg);
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "MessageForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PrintSuperVision Message";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
		#endregion
	}
}
