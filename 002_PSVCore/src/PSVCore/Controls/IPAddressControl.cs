using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace PSVCore.Controls
{
	/// <summary>
	/// A Windows user control that allows entry of IP address(es)
	/// </summary>
	public class IPAddressControl : UserControl
	{
		#region Member Variables

		private bool _InvalidKeyPressed		= false;
		private bool _LeftKeyPressed		= false;
		private bool _RightKeyPressed		= false;
		private bool _ForwardKeyPressed		= false;
		private bool _BackKeyPressed		= false;
		private bool _BackspaceKeyPressed	= false;
		private bool _ControlKeyPressed		= false;

		#endregion
			
		#region Windows Designer Specific

		private System.Windows.Forms.TextBox Byte0TextBox;
		private System.Windows.Forms.TextBox Byte1TextBox;
		private System.Windows.Forms.TextBox Byte2TextBox;
		private System.Windows.Forms.TextBox Byte3TextBox;

		private System.Windows.Forms.Label D2Label;
		private System.Windows.Forms.Label D1Label;
		private System.Windows.Forms.Label D0Label;

		/// <summary>
		/// This read-only box sits behind the four octet boxes and spans the full width, so the
		/// control shows a single border. It is not a tab stop.
		/// </summary>
		private System.Windows.Forms.TextBox BackgroundTextBox;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		#endregion
		
		#region Construction / Destruction

		/// <summary>
		/// Constructor
		/// </summary>
		public IPAddressControl()
		{
			InitializeComponent();
		}
		#endregion
		
		#region Methods

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null)
					components.Dispose();
			base.Dispose( disposing );
		}

		#region Windows Designer Generated Code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Byte0TextBox = new System.Windows.Forms.TextBox();
			this.Byte1TextBox = new System.Windows.Forms.TextBox();
			this.Byte2TextBox = new System.Windows.Forms.TextBox();
			this.Byte3TextBox = new System.Windows.Forms.TextBox();
			this.D2Label = new System.Windows.Forms.Label();
			this.D1Label = new System.Windows.Forms.Label();
			this.D0Label = new System.Windows.Forms.Label();
			this.BackgroundTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// Byte0TextBox
			// 
			this.Byte0TextBox.Location = new System.Drawing.Point(0, 0);
			this.Byte0TextBox.MaxLength = 3;
			this.Byte0TextBox.Name = "Byte0TextBox";
			this.Byte0TextBox.Size = new System.Drawing.Size(37, 20);
			this.Byte0TextBox.TabIndex = 0;
			this.Byte0TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.Byte0TextBox.TextChanged += new System.EventHandler(this.Byte0TextBox_TextChanged);
			this.Byte0TextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Byte0TextBox_KeyPress);
			this.Byte0TextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Byte0TextBox_KeyDown);
			// 
			// Byte1TextBox
			// 
			this.Byte1TextBox.Location = new System.Drawing.Point(42, 0);
			this.Byte1TextBox.MaxLength = 3;
			this.Byte1TextBox.Name = "Byte1TextBox";
			this.Byte1TextBox.Size = new System.Drawing.Size(37, 20);
			this.Byte1TextBox.TabIndex = 1;
			this.Byte1TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.Byte1TextBox.TextChanged += new System.EventHandler(this.Byte1TextBox_TextChanged);
			this.Byte1TextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Byte1TextBox_KeyPress);
			this.Byte1TextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Byte1TextBox_KeyDown);
			// 
			// Byte2TextBox
			// 
			this.Byte2TextBox.Location = new System.Drawing.Point(84, 0);
			this.Byte2TextBox.MaxLength = 3;
			this.Byte2TextBox.Name = "Byte2TextBox";
			this.Byte2TextBox.Size = new System.Drawing.Size(37, 20);
			this.Byte2TextBox.TabIndex = 2;
			this.Byte2TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.Byte2TextBox.TextChanged += new System.EventHandler(this.Byte2TextBox_TextChanged);
			this.Byte2TextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Byte2TextBox_KeyPress);
			this.Byte2TextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Byte2TextBox_KeyDown);
			// 
			// Byte3TextBox
			// 
			this.Byte3TextBox.Location = new System.Drawing.Point(125, 0);
			this.Byte3TextBox.MaxLength = 3;
			this.Byte3TextBox.Name = "Byte3TextBox";
			this.Byte3TextBox.Size = new System.Drawing.Size(37, 20);
			this.Byte3TextBox.TabIndex = 3;
			this.Byte3TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.Byte3TextBox.TextChanged += new System.EventHandler(this.Byte3TextBox_TextChanged);
			this.Byte3TextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Byte3TextBox_KeyPress);
			this.Byte3TextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Byte3TextBox_KeyDown);
			// 
			// D2Label
			// 
			this.D2Label.BackColor = System.Drawing.Color.Transparent;
			this.D2Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.D2Label.Location = new System.Drawing.Point(119, 1);
			this.D2Label.Name = "D2Label";
			this.D2Label.Size = new System.Drawing.Size(8, 18);
			this.D2Label.TabIndex = 4;
			this.D2Label.Text = ".";
			this.D2Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// D1Label
			// 
			this.D1Label.BackColor = System.Drawing.Color.Transparent;
			this.D1Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.D1Label.Location = new System.Drawing.Point(78, 1);
			this.D1Label.Name = "D1Label";
			this.D1Label.Size = new System.Drawing.Size(8, 18);
			this.D1Label.TabIndex = 5;
			this.D1Label.Text = ".";
			this.D1Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// D0Label
			// 
			this.D0Label.BackColor = System.Drawing.Color.Transparent;
			this.D0Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.D0Label.Location = new System.Drawing.Point(36, 1);
			this.D0Label.Name = "D0Label";
			this.D0Label.Size = new System.Drawing.Size(8, 18);
			this.D0Label.TabIndex = 6;
			this.D0Label.Text = ".";
			this.D0Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// BackgroundTextBox
			// 
			this.BackgroundTextBox.Location = new System.Drawing.Point(0, 0);
			this.BackgroundTextBox.Name = "BackgroundTextBox";
			this.BackgroundTextBox.ReadOnly = true;
			this.BackgroundTextBox.Size = new System.Drawing.Size(162, 20);
			this.BackgroundTextBox.TabIndex = 7;
			this.BackgroundTextBox.TabStop = false;
			// 
			// IPAddressControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.D0Label);
			this.Controls.Add(this.D1Label);
			this.Controls.Add(this.D2Label);
			this.Controls.Add(this.Byte3TextBox);
			this.Controls.Add(this.Byte2TextBox);
			this.Controls.Add(this.Byte1TextBox);
			this.Controls.Add(this.Byte0TextBox);
			this.Controls.Add(this.BackgroundTextBox);
			this.Name = "IPAddressControl";
			this.Size = new System.Drawing.Size(162, 20);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		#region Manage KeyPresses

		/// <summary>
		/// Detects certain special key presses and flags member variables
		/// and also determines if the key has caused an invalid character
		/// to be entered.
		/// </summary>
		/// <param name="textBox">Reference to the textbox being checked</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void CheckKeyPressed(TextBox textBox, KeyEventArgs e)
		{
			// Keys.Left is 37 and Keys.Right is 39. Arrow keys raise no KeyPress, so the KeyDown
			// handlers act on these two flags directly.
			_LeftKeyPressed = (e.KeyValue == 37);
			_RightKeyPressed= (e.KeyValue == 39);
			
			_ForwardKeyPressed = (e.KeyCode == Keys.Decimal || e.KeyCode == Keys.OemPeriod || 
				e.KeyCode == Keys.Space);

			// Backspace only counts as a jump back when the caret is at the start of the box.
			// Anywhere else it is treated as a control key and deletes inside the box as usual.
			_BackspaceKeyPressed = (textBox.SelectionStart == 0 && textBox.SelectionLength == 0 && e.KeyCode == Keys.Back);
			_ControlKeyPressed = (e.KeyCode == Keys.Tab || (!_BackspaceKeyPressed && 
				e.KeyCode == Keys.Back));

			// Navigation and control keys return before the digit check. The KeyPress handlers
			// decide what to do with them from the flags above.
			if (_LeftKeyPressed || _RightKeyPressed || _ForwardKeyPressed || 
				_BackspaceKeyPressed || _ControlKeyPressed)
			{
				return;
			}

			// A key is invalid if Shift is held, or if it is neither a keypad digit (96 to 105,
			// NumPad0 to NumPad9) nor a top-row digit (48 to 57, D0 to D9).
			_InvalidKeyPressed = (e.Modifiers == Keys.Shift || ((((int)e.KeyCode)<96) || 
				(((int)e.KeyCode)>105)) && ((((int)e.KeyCode)<48) || (((int)e.KeyCode)>57)));
		}

		#endregion

		#region Focus methods

		/// <summary>
		/// Removes the last character from a specified textbox - generally used to back up
		/// when the user has pressed the backspace key
		/// </summary>
		/// <param name="textBox">Reference to the textbox being edited</param>
		private void TrimLastChar(TextBox textBox)
		{
			// An empty box is left as it is, but it still takes focus.
			if (textBox.Text.Length>0)
				textBox.Text = textBox.Text.Substring(0,textBox.Text.Length-1);
			textBox.Focus();
			// The caret goes to the end so that repeated backspaces keep deleting from the right.
			textBox.Select(textBox.Text.Length, 0);
		}
		

		/// <summary>
		/// Moves to the next entity in the given control
		/// </summary>
		/// <param name="currentTextBox">Reference to the currently selected textbox</param>
		/// <param name="nextTextBox">Reference to the textbox after the currently selected one</param>
		/// <param name="jump">Whether or not to jump without checking for string end reached</param>
		private void MoveForward(TextBox currentTextBox, TextBox nextTextBox, bool jump)
		{
			if (jump || currentTextBox.SelectionStart == currentTextBox.Text.Length)
			{
				// The whole next box is selected, so typing replaces its old value.
				nextTextBox.Focus();
				nextTextBox.Select(0, nextTextBox.Text.Length);
			}
		}
		
		
		/// <summary>
		/// Moves to the previous entity in the given control
		/// </summary>
		/// <param name="currentTextBox">Reference to the currently selected textbox</param>
		/// <param name="previousTextBox">Reference to the textbox before the currently selected one</param>
		/// <param name="jump">Whether or not to jump without checking for string end reached</param>
		private void MoveBack(TextBox currentTextBox, TextBox previousTextBox, bool jump)
		{
			if (jump || currentTextBox.SelectionStart == 0)
			{
				previousTextBox.Focus();
				previousTextBox.Select(0, previousTextBox.Text.Length);
			}
		}
		#endregion

		#region Byte0TextBox Events

		/// <summary>
		/// See <see cref="CheckKeyPressed"/> for additional details
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void Byte0TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyDown fires before KeyPress for the same key, so the flags set here are read by
			// the KeyPress handler that follows.
			CheckKeyPressed(sender as TextBox, e);
			
			// The first box has no left neighbour, so only the right arrow moves focus.
			if (_RightKeyPressed)
				MoveForward(Byte0TextBox, Byte1TextBox, false);
		}

		/// <summary>
		/// Allows early detection of keys-to-be-pressed, inturn allowing the handling
		/// of such keys prior to their validation
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyPressEventArgs"/> instance containing the event data.</param>
		private void Byte0TextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Tab and ordinary backspace return before Handled is set, so the TextBox processes
			// them normally.
			if (_ControlKeyPressed)
				return;

			// Setting Handled swallows the character, so a typed '.' or space never lands in the
			// box.
			e.Handled = ( _InvalidKeyPressed || _ForwardKeyPressed ||
				_BackKeyPressed || _BackspaceKeyPressed);

			// A '.' or space jumps to the next box wherever the caret is.
			if (_ForwardKeyPressed)
				MoveForward(Byte0TextBox, Byte1TextBox, true);
		}
		#endregion

		#region Byte1TextBox Events

		/// <summary>
		/// See <see cref="CheckKeyPressed"/> for additional details
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void Byte1TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			CheckKeyPressed(sender as TextBox, e);
			
			if (_RightKeyPressed)
				MoveForward(Byte1TextBox, Byte2TextBox, false);
			else if(_LeftKeyPressed)
				MoveBack(Byte1TextBox, Byte0TextBox, false);
		}
		
		/// <summary>
		/// Allows early detection of keys-to-be-pressed, inturn allowing the handling
		/// of such keys prior to their validation
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyPressEventArgs"/> instance containing the event data.</param>
		private void Byte1TextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (_ControlKeyPressed)
				return;

			e.Handled = (  _InvalidKeyPressed || _ForwardKeyPressed ||
				_BackKeyPressed || _BackspaceKeyPressed);

			// Backspace at the start of this box deletes the last digit of the previous box and
			// moves there.
			if (_ForwardKeyPressed)
				MoveForward(Byte1TextBox, Byte2TextBox, true);
			else if (_BackspaceKeyPressed)
				TrimLastChar(Byte0TextBox);
		}
		#endregion

		#region Byte2TextBox Events

		/// <summary>
		/// See <see cref="CheckKeyPressed"/> for additional details
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data</param>
		private void Byte2TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			CheckKeyPressed(sender as TextBox, e);
			
			if (_RightKeyPressed)
				MoveForward(Byte2TextBox, Byte3TextBox, false);
			else if(_LeftKeyPressed)
				MoveBack(Byte2TextBox, Byte1TextBox, false);
		}
		
		/// <summary>
		/// Allows early detection of keys-to-be-pressed, inturn allowing the handling
		/// of such keys prior to their validation
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyPressEventArgs"/> instance containing the event data</param>
		private void Byte2TextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (_ControlKeyPressed)
				return;

			e.Handled = (  _InvalidKeyPressed || _ForwardKeyPressed ||
				_BackKeyPressed || _BackspaceKeyPressed);

			if (_ForwardKeyPressed)
				MoveForward(Byte2TextBox, Byte3TextBox, true);
			else if (_BackspaceKeyPressed)
				TrimLastChar(Byte1TextBox);
		}
		#endregion

		#region Byte3TextBox Events

		/// <summary>
		/// See <see cref="CheckKeyPressed"/> for additional details
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data</param>
		private void Byte3TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			CheckKeyPressed(sender as TextBox, e);
			
			// The last box has no right neighbour, so only the left arrow moves focus.
			if(_LeftKeyPressed)
				MoveBack(Byte3TextBox, Byte2TextBox, false);
		}
		
		/// <summary>
		/// Allows early detection of keys-to-be-pressed, inturn allowing the handling
		/// of such keys prior to their validation
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">The <see cref="KeyPressEventArgs"/> instance containing the event data</param>
		private void Byte3TextBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (_ControlKeyPressed)
				return;

			// The last box has no next box, so a '.' or space is swallowed without moving.
			e.Handled = (  _InvalidKeyPressed || _ForwardKeyPressed ||
				_BackKeyPressed || _BackspaceKeyPressed);
			
			if (_BackspaceKeyPressed)
				TrimLastChar(Byte2TextBox);
		}
		#endregion

		#region TextChanged Events

		/// <summary>
		/// Moves on once the octet is full and validates its value
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void Byte0TextBox_TextChanged(object sender, System.EventArgs e)
		{
			// Three characters fill an octet, so focus moves on before the value is capped. If
			// capping rewrites the text, TextChanged runs again with a value of at most 255.
			if (Byte0TextBox.Text.Length == 3)
				MoveForward(Byte0TextBox, Byte1TextBox, true);
			ValidateOctet(Byte0TextBox);
		}


		/// <summary>
		/// Moves on once the octet is full and validates its value
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void Byte1TextBox_TextChanged(object sender, System.EventArgs e)
		{
			if (Byte1TextBox.Text.Length == 3)
				MoveForward(Byte1TextBox, Byte2TextBox, true);
			ValidateOctet(Byte1TextBox);
		}
		
		/// <summary>
		/// Moves on once the octet is full and validates its value
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void Byte2TextBox_TextChanged(object sender, System.EventArgs e)
		{
			if (Byte2TextBox.Text.Length == 3)
				MoveForward(Byte2TextBox, Byte3TextBox, true);
			ValidateOctet(Byte2TextBox);
		}
		
		/// <summary>
		/// Validates the octet value
		/// </summary>
		/// <param name="sender">Object raising the event</param>
		/// <param name="e">Arguments supporting the event</param>
		private void Byte3TextBox_TextChanged(object sender, System.EventArgs e)
		{
			// The last box has nowhere to advance to, so it only caps its value.
			ValidateOctet(Byte3TextBox);
		}
		#endregion

		/// <summary>
		/// Converts non-numeric values to zero and caps values that do not fit
		/// in a byte/octet at 255
		/// </summary>
		/// <param name="textBox">Reference to textbox being validated</param>
		private void ValidateOctet(TextBox textBox)
		{
			// An empty box stays empty rather than becoming "0". The Text getter uses this to tell
			// an unset address apart from 0.0.0.0.
			if (textBox.Text.Length == 0)
				return;

			UInt16 value;
			// UInt16 holds any three-digit entry, so "999" parses and is capped to "255". Text
			// that is not a number, for example "-1", becomes "0".
			if (!UInt16.TryParse(textBox.Text, out value))
				textBox.Text = "0";
			else if (value > 255)
				textBox.Text = "255";
		}


		#region Public Properties

		/// <summary>
		/// Returns an array containing the address portion of the control
		/// </summary>
		[Browsable(false)]
		public Byte[] AddressBytes
		{
			get
			{
				// An empty box reads as 0, for example "192", "168", "", "5" gives {192, 168, 0,
				// 5]. Byte.Parse relies on ValidateOctet having already capped each box at 255.
				return new Byte[] {
					(Byte0TextBox.Text.Length > 0)?( Byte.Parse(Byte0TextBox.Text)):((Byte) 0),
					(Byte1TextBox.Text.Length > 0)?( Byte.Parse(Byte1TextBox.Text)):((Byte) 0),
					(Byte2TextBox.Text.Length > 0)?( Byte.Parse(Byte2TextBox.Text)):((Byte) 0),
					(Byte3TextBox.Text.Length > 0)?( Byte.Parse(Byte3TextBox.Text)):((Byte) 0)
								  };
			}
			set
			{
				// A null array throws NullReferenceException here, before the length check.
				if (value.Length != 4)
					throw new ArgumentOutOfRangeException("value", "The address byte array must have a length of 4.");
				
				// Each assignment raises TextChanged, so three-digit values move focus just as
				// typing does.
				Byte0TextBox.Text = value[0].ToString();
				Byte1TextBox.Text = value[1].ToString();
				Byte2TextBox.Text = value[2].ToString();
				Byte3TextBox.Text = value[3].ToString();
			}
		}

		/// <summary>
		/// Overrides the default implementation
		/// </summary>
		public override string Text
		{
			get
			{
				if (Byte0TextBox.Text.Length == 0 && Byte1TextBox.Text.Length == 0 && Byte2TextBox.Text.Length == 0 && Byte3TextBox.Text.Length == 0)
					return "";
			
				Byte[] bytes = this.AddressBytes;
				return bytes[0] + "." + bytes[1] + "." + bytes[2] + "." + bytes[3];
			}
			set
			{
				// Null or empty clears all four boxes instead of throwing.
				if (String.IsNullOrEmpty(value))
				{
					Byte0TextBox.Text = Byte1TextBox.Text = Byte2TextBox.Text = Byte3TextBox.Text = "";
					return;
				}

				IPAddress address;
				if (IPAddress.TryParse(value, out address))
				{
					Byte[] bytes = address.GetAddressBytes();
					Byte0TextBox.Text = bytes[0].ToString();
					Byte1TextBox.Text = bytes[1].ToString();
					Byte2TextBox.Text = bytes[2].ToString();
					Byte3TextBox.Text = bytes[3].ToString();
				}
				else
				{
					// Text that IPAddress cannot parse throws, and the boxes keep their previous
					// contents.
					throw new ArgumentOutOfRangeException("value", "Address value must be a valid IP address.");
				}
			}
		}
		#endregion

		#region Overriden Events

		/// <summary>
		/// Overriden to update the appearance of the control so that
		/// it is consistent whether it is enabled or disabled.
		/// </summary>
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			// The dot labels sit between the boxes, so their colour follows the boxes: Window when
			// enabled, Control when disabled.
			D0Label.BackColor = D1Label.BackColor = D2Label.BackColor = 
				(this.Enabled)?(SystemColors.Window):(SystemColors.Control);

			//Call base method
			base.OnPaint (e);
		}
		#endregion

		#endregion
	}
}
