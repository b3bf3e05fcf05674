/*
 * Lets a user edit a proxy setting through three checkboxes and two text boxes, and raises
 * ProxyConfigChanged when any of them changes. ProxyConfig reads the boxes into a new config.
 * Writing a config sends it through InitializeProxyFields, which swaps in the Internet Explorer
 * settings when that box is ticked and disables fields that do not apply. _IsInitializing is
 * raised around writes from code, so the change handlers stay quiet until the setter raises a
 * single event itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Net;
using PSVCore.Web;

namespace PSVCore.Controls
{
	public class ProxyConfigControl : UserControl
	{
		/// <summary>
		/// _InvalidCharEntered carries the KeyDown verdict to the KeyPress that follows it.
		/// _IsInitializing mutes the change handlers while fields are set from code.
		/// </summary>
		private bool _InvalidCharEntered, _IsInitializing;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.CheckBox UseIEProxyConfigCheckbox;
		private System.Windows.Forms.CheckBox AutoDetectCheckbox;
		private System.Windows.Forms.CheckBox EnabledCheckbox;
		private System.Windows.Forms.Label AddressLabel;
		private System.Windows.Forms.TextBox PortTextBox;
		private System.Windows.Forms.Label PortLabel;
		private System.Windows.Forms.TextBox AddressTextBox;

		public ProxyConfigControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		[Category("Appearance"), DefaultValue(false), Browsable(true)]
		public bool UseIEProxyConfig {
			get { return UseIEProxyConfigCheckbox.Checked; }
			set { UseIEProxyConfigCheckbox.Checked = value;	}
		}

		[Category("Appearance"),
		TypeConverter(typeof(HttpProxyConfigTypeConverter)), Browsable(true)]
		public HttpProxyConfig ProxyConfig {
			get {
				UInt16 portNumber;
				// Unparsable text falls back to port 80. This covers an empty box, or 70000, which
				// is too large for UInt16.
				if( !UInt16.TryParse( PortTextBox.Text, out portNumber ) ) {
					portNumber = 80;
				}
				return new HttpProxyConfig( 
					AutoDetectCheckbox.Checked, EnabledCheckbox.Checked,
					AddressTextBox.Text.Trim(), portNumber );
			}

			set {
				_IsInitializing = true;

				// This box is unticked while _IsInitializing is set, so its handler does not
				// reload the fields before the given config is applied.
				UseIEProxyConfigCheckbox.Checked = false;
				InitializeProxyFields( value );

				_IsInitializing = false;

				if( ProxyConfigChanged != null ) {
					ProxyConfigChanged(this, new EventArgs());				
				}
			}
		}


		[Browsable(true), Category("Behavior"), DefaultValue(true)]
		public bool AutoDetectVisible {
			get { return AutoDetectCheckbox.Visible; }
			set { AutoDetectCheckbox.Visible = value; }
		}


		private void InitializeProxyFields( HttpProxyConfig proxyConfig )
		{
			TraceUtil.TryLog( delegate {
				
				
				// Initialize fields from IE proxy config if selected...
				if( this.UseIEProxyConfig ) {
					// With the IE box ticked, the config passed in is discarded and the IE
					// settings are used instead.
					proxyConfig = HttpProxyConfig.LoadFromIE();
				}
			
				AutoDetectCheckbox.Checked = proxyConfig.AutoDetect;
				EnabledCheckbox.Checked = proxyConfig.Enabled;
			
				AddressTextBox.Text = proxyConfig.Address;
				PortTextBox.Text = proxyConfig.Port.ToString();
			
				// Enable/disable based on UseIE & Enabled checkbox.
				AutoDetectCheckbox.Enabled = (EnabledCheckbox.Enabled = !UseIEProxyConfig);
				// Address and port are editable only when a proxy is enabled and IE settings are
				// off. With IE on, every field except the IE box is disabled.
				AddressTextBox.Enabled = (PortTextBox.Enabled = EnabledCheckbox.Checked && !UseIEProxyConfig);
			} );
		}

		#region Event Handling Code

		private void UseIEProxyConfigCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			if( _IsInitializing == false ) {

				// Passing the current field values means that unticking the IE box keeps what is
				// shown and only re-enables the fields. Text set here is not muted, so TextChanged
				// can raise extra ProxyConfigChanged events.
				InitializeProxyFields( this.ProxyConfig );
				
				if( ProxyConfigChanged != null ) {
					ProxyConfigChanged(this, new EventArgs());				
				}
			}
		}

		private void EnabledCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			if( _IsInitializing == false ) {
				// Enable Address/Port only if enabled is checked.
				AddressTextBox.Enabled = (PortTextBox.Enabled = EnabledCheckbox.Checked);

				if( ProxyConfigChanged != null ) {
					ProxyConfigChanged(this, new EventArgs());				
				}
			}
		}

		private void AddressTextBox_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			IPAddress IPAddr;

			// Only text that parses as an IP address is rewritten to its normalised form. Host
			// names stay as typed.
			if( IPAddress.TryParse( AddressTextBox.Text, out IPAddr ) ) {
				AddressTextBox.Text = IPAddr.ToString();
			}
		}

		/// <summary>
		/// Backspace, top-row digits and numpad digits pass. Any other key marks the character it
		/// produces for rejection in the KeyPress handler.
		/// </summary>
		private void PortTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Check if invalid char was entered.
			_InvalidCharEntered = ( (e.KeyCode != Keys.Back) && 
				!( (((int)e.KeyCode >= (int)Keys.NumPad0) && ((int)e.KeyCode <= (int)Keys.NumPad9) ) ||
				( ((int)e.KeyCode >= (int)Keys.D0) && ((int)e.KeyCode <= (int)Keys.D9) ) ) );
		}

		private void PortTextBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Look at KeyDown event above to see how _InvalidCharEntered is being used.
			e.Handled = _InvalidCharEntered;
		}

		private void PortTextBox_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			UInt16 portNumber;

			// Zero or unparsable text, for example "0" or "99999", is reset to 80 when focus
			// leaves, matching the getter's fallback.
			if( !UInt16.TryParse( PortTextBox.Text, out portNumber ) || (portNumber == 0) ) {
				PortTextBox.Text = "80";
			}
		}

		private void AutoDetectCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			if( ( !_IsInitializing ) && ( ProxyConfigChanged != null ) )
				ProxyConfigChanged( this, new EventArgs() );
		}

		private void AddressTextBox_TextChanged(object sender, System.EventArgs e)
		{
			if( ( !_IsInitializing ) && ( ProxyConfigChanged != null ) )
				ProxyConfigChanged( this, new EventArgs() );
		}

		private void PortTextBox_TextChanged(object sender, System.EventArgs e)
		{
			if( ( !_IsInitializing ) && ( ProxyConfigChanged != null ) )
				ProxyConfigChanged( this, new EventArgs() );
		}

		#endregion

		#region Public Events


		/// <summary>
		/// Raised after the setter applies a config and after user edits to any box. Handlers read
		/// ProxyConfig to get the new value.
		/// </summary>
		[Category("Property Changed")]
		[Browsable(true)]
		public event EventHandler ProxyConfigChanged;

		#endregion

		#region Component Designer generated code

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.UseIEProxyConfigCheckbox = new System.Windows.Forms.CheckBox();
			this.AutoDetectCheckbox = new System.Windows.Forms.CheckBox();
			this.EnabledCheckbox = new System.Windows.Forms.CheckBox();
			this.AddressLabel = new System.Windows.Forms.Label();
			this.PortTextBox = new System.Windows.Forms.TextBox();
			this.PortLabel = new System.Windows.Forms.Label();
			this.AddressTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// UseIEProxyConfigCheckbox
			// 
			this.UseIEProxyConfigCheckbox.AutoSize = true;
			this.UseIEProxyConfigCheckbox.Location = new System.Drawing.Point(3, 2);
			this.UseIEProxyConfigCheckbox.Name = "UseIEProxyConfigCheckbox";
			this.UseIEProxyConfigCheckbox.Size = new System.Drawing.Size(220, 17);
			this.UseIEProxyConfigCheckbox.TabIndex = 0;
			this.UseIEProxyConfigCheckbox.Text = "Use Internet Explorer connection settings";
			this.UseIEProxyConfigCheckbox.UseVisualStyleBackColor = true;
			this.UseIEProxyConfigCheckbox.CheckedChanged += new System.EventHandler(this.UseIEProxyConfigCheckbox_CheckedChanged);
			// 
			// AutoDetectCheckbox
			// 
			this.AutoDetectCheckbox.AutoSize = true;
			this.AutoDetectCheckbox.Location = new System.Drawing.Point(3, 25);
			this.AutoDetectCheckbox.Name = "AutoDetectCheckbox";
			this.AutoDetectCheckbox.Size = new System.Drawing.Size(181, 17);
			this.AutoDetectCheckbox.TabIndex = 1;
			this.AutoDetectCheckbox.Text = "Automatically detect proxy server";
			this.AutoDetectCheckbox.UseVisualStyleBackColor = true;
			this.AutoDetectCheckbox.CheckedChanged += new System.EventHandler(this.AutoDetectCheckbox_CheckedChanged);
			// 
			// EnabledCheckbox
			// 
			this.EnabledCheckbox.AutoSize = true;
			this.EnabledCheckbox.Location = new System.Drawing.Point(3, 48);
			this.EnabledCheckbox.Name = "EnabledCheckbox";
			this.EnabledCheckbox.Size = new System.Drawing.Size(117, 17);
			this.EnabledCheckbox.TabIndex = 2;
			this.EnabledCheckbox.Text = "Use a proxy server:";
			this.EnabledCheckbox.UseVisualStyleBackColor = true;
			this.EnabledCheckbox.CheckedChanged += new System.EventHandler(this.EnabledCheckbox_CheckedChanged);
			// 
			// AddressLabel
			// 
			this.AddressLabel.Location = new System.Drawing.Point(126, 49);
			this.AddressLabel.Name = "AddressLabel";
			this.AddressLabel.Size = new System.Drawing.Size(70, 13);
			this.AddressLabel.TabIndex = 4;
			this.AddressLabel.Text = "Address:";
			this.AddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// PortTextBox
			// 
			this.PortTextBox.Location = new System.Drawing.Point(419, 45);
			this.PortTextBox.MaxLength = 5;
			this.PortTextBox.Name = "PortTextBox";
			this.PortTextBox.Size = new System.Drawing.Size(67, 20);
			this.PortTextBox.TabIndex = 4;
			this.PortTextBox.TextChanged += new System.EventHandler(this.PortTextBox_TextChanged);
			this.PortTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PortTextBox_KeyDown);
			this.PortTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.PortTextBox_KeyPress);
			this.PortTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.PortTextBox_Validating);
			// 
			// PortLabel
			// 
			this.PortLabel.Location = new System.Drawing.Point(366, 49);
			this.PortLabel.Name = "PortLabel";
			this.PortLabel.Size = new System.Drawing.Size(47, 13);
			this.PortLabel.TabIndex = 6;
			this.PortLabel.Text = "Port:";
			this.PortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// AddressTextBox
			// 
			this.AddressTextBox.Location = new System.Drawing.Point(202, 46);
			this.AddressTextBox.Name = "AddressTextBox";
			this.AddressTextBox.Size = new System.Drawing.Size(158, 20);
			this.AddressTextBox.TabIndex = 3;
			this.AddressTextBox.TextChanged += new System.EventHandler(this.AddressTextBox_TextChanged);
			this.AddressTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.AddressTextBox_Validating);
			// 
			// ProxyConfigControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.AddressTextBox);
			this.Controls.Add(this.PortLabel);
			this.Controls.Add(this.PortTextBox);
			this.Controls.Add(this.AddressLabel);
			this.Controls.Add(this.EnabledCheckbox);
			this.Controls.Add(this.AutoDetectCheckbox);
			this.Controls.Add(this.UseIEProxyConfigCheckbox);
			this.Name = "ProxyConfigControl";
			this.Size = new System.Drawing.Size(491, 69);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion


	}
}
