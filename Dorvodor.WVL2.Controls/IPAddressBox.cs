#region Imports

using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

#endregion

namespace Dorvodor.WVL2.Controls
{
	/// <summary>
	/// Represents a user interface control that implements an IP Address control.
	/// </summary>
	public class IPAddressBox : TextBox
	{
		#region Events

		/// <summary>
		/// Occurs when the value of a field has changed.
		/// </summary>
		public event FieldChangedEventHandler FieldChanged;

		#endregion

		#region Members

		private IContainer components;
		private bool initialized;
		/// <summary>
		/// Holds the last known value of each of the four fields, indexed by the field number in
		/// change notifications. FieldChanged is raised only when a value differs from this copy.
		/// All start at 0, so a field first set to 0 raises nothing.
		/// </summary>
		private int[] fields = new int[4];

		#endregion

		#region Implementation/Overrides

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">True if managed resources should be disposed; false otherwise.</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}


		// Required by the layout manager.
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// Gets the required creation parameters when the control handle
		/// is created.
		/// </summary>
		protected override CreateParams CreateParams
		{
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
				 Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
			get
			{
				// The common controls class is registered lazily on the first CreateParams read,
				// before the window is created. If registration fails, initialized stays false,
				// the control is created as a plain TextBox, and the members below return their
				// defaults.
				if( !initialized )
				{
					//Perform a late initialization of the IP address control.
					NativeMethods.InitCommonControlsEX init = new NativeMethods.InitCommonControlsEX();
					init.Icc = NativeMethods.ICC.ICC_INTERNET_CLASSES;
					// The structure must carry its own marshalled size.
					init.Size = Marshal.SizeOf(typeof(NativeMethods.InitCommonControlsEX));
					this.initialized = NativeMethods.InitCommonControlsEx(ref init);
				}

				if( initialized )
				{
					CreateParams cp = base.CreateParams;
					cp.ClassName = "SysIPAddress32";
					cp.Height = 23;				//Required to display control, since it doesn't support autosize.
					cp.ClassStyle = unchecked((int)(NativeMethods.CS.CS_DBLCLKS | NativeMethods.CS.CS_VREDRAW |
						NativeMethods.CS.CS_HREDRAW | NativeMethods.CS.CS_GLOBALCLASS));
					cp.Style = unchecked((int)(NativeMethods.WS.WS_VISIBLE | NativeMethods.WS.WS_CHILD |
						NativeMethods.WS.WS_TABSTOP)) | (int)NativeMethods.ES.ES_AUTOHSCROLL;
					cp.ExStyle = (int)(NativeMethods.WS_EX.WS_EX_CLIENTEDGE | NativeMethods.WS_EX.WS_EX_NOPARENTNOTIFY);

					// create the reverse layout if RTL property is set to True.
					if ( ( RightToLeft == RightToLeft.No ) ||
						(RightToLeft == RightToLeft.Inherit && Parent.RightToLeft == RightToLeft.No ) )
					{
						cp.ExStyle = cp.ExStyle;
					}
					else
					{
                        cp.ExStyle |= (int)(NativeMethods.WS_EX.WS_EX_RIGHT |
                       NativeMethods.WS_EX.WS_EX_RTLREADING |
                       NativeMethods.WS_EX.WS_EX_LEFTSCROLLBAR);
					}

					return cp;
				}
				
				return base.CreateParams;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this control is enabled.
		/// </summary>
		/// <value><see langword="true"/> if this control is enabled; otherwise, <see langword="false"/>. The default is <see langword="true"/>.</value>
		public new bool Enabled
		{
			get
			{
				// Reads the native window state. Reading Handle creates the window if it does not
				// exist yet.
				return NativeMethods.IsWindowEnabled(this.Handle);
			}
			set
			{
				NativeMethods.EnableWindow(this.Handle, value);
				base.Enabled = value;
			}
		}

		/// <summary>
		/// Gets an <see cref="IPAddress"/> object with the value of the control.
		/// </summary>
		/// <returns>An <see cref="IPAddress"/> object with the value of the control.</returns>
		public IPAddress IPAddress
		{
			get
			{
				if (this.initialized)
				{
					// Parse throws FormatException if Text is not a valid address. Without
					// registration, IPAddress.None is returned.
					return IPAddress.Parse(this.Text);
				}
				else
				{
					return IPAddress.None;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the fields in the control are blank.
		/// </summary>
		/// <returns><see langword="true"/> if all fields are blank; otherwise, <see langword="false"/>.</returns>
		public bool IsBlank
		{
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
				 Flags=System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
			get
			{
				if( initialized )
				{
					// Control messages go through this.WndProc, whose default case passes them on
					// to the native control, and the answer comes back in m.Result. A nonzero
					// result means every field is blank.
					Message m_result = Message.Create(this.Handle,NativeMethods.IPM_ISBLANK,
						IntPtr.Zero, IntPtr.Zero);
					this.WndProc(ref m_result);
					return  m_result.Result.ToInt32() > 0;
				}
				// An unregistered control holds no fields, so it counts as blank.
				return true;
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="IPAddressBox"/> class.
		/// </summary>
		public IPAddressBox()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Blanks all fields of the <see cref="IPAddressBox"/>.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
			 Flags=System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
		public void ClearIPAddress()
		{
			if( initialized )
			{
				Message m_result = Message.Create(this.Handle,NativeMethods.IPM_CLEARADDRESS,
					IntPtr.Zero, IntPtr.Zero);
				this.WndProc(ref m_result);
			}
		}

		/// <summary>
		/// Assigns a range of numeric values to a specified field of the <see cref="IPAddressBox"/>.
		/// </summary>
		/// <param name="field">A valid <see cref="IPField"/> value with which to perform the operation.</param>
		/// <param name="lowValue">A valid byte integer specifying the minimum value of the range.</param>
		/// <param name="highValue">A valid byte integer specifying the maximum value of the range.</param>
		/// <returns><see langword="true"/> if the operation completed successfully; otherwise, <see langword="false"/>.</returns>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
			 Flags=System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
		public bool SetIPRange(IPField field, byte lowValue, byte highValue)
		{
			if( initialized )
			{
				// wParam selects the field, and lParam carries the range packed by MakeRange.
				Message m_result = Message.Create(this.Handle,NativeMethods.IPM_SETRANGE,
					(IntPtr)(int)field, MakeRange(lowValue, highValue));
				this.WndProc(ref m_result);
				return m_result.Result.ToInt32() > 0; 
			}
			return false;
		}

		private static IntPtr MakeRange(byte low, byte high)
		{
			// The high value goes in bits 8 to 15 and the low value in bits 0 to 7: low 10 and
			// high 200 give (200 << 8) + 10 = 51210.
			return ((IntPtr)((high<<8)+low));
		}

		private void WmGetDlgCode(ref Message m)
		{
			// Claims arrow keys and characters so the dialog manager leaves them to the control
			// for typing and moving between fields.
			m.Result = new IntPtr(NativeMethods.DLGC_WANTARROWS | NativeMethods.DLGC_WANTCHARS);
		}

		private void WmNotify(ref Message m)
		{
			// LParam points at the notification structure sent by the native control.
			NativeMethods.NmIPAddress ipData =
				(NativeMethods.NmIPAddress)Marshal.PtrToStructure(m.LParam, typeof(NativeMethods.NmIPAddress));

			// Other notification codes are consumed here and never reach base.WndProc.
			if( ipData.Hdr.Code == NativeMethods.IPN_FIELDCHANGED && fields[ipData.Field] != ipData.Value)
			{
				fields[ipData.Field] = ipData.Value;
				OnFieldChanged(new FieldChangedEventArgs(ipData.Field, ipData.Value)); 
			}
		}

		private void WmKillFocus(ref Message m)
		{
			// Bypasses the TextBox handling and hands the message straight to the native window.
			DefWndProc (ref m); 
		}

		private void WmSetFocus(ref Message m)
		{
			// Makes this the container's active control before default processing. If
			// ActivateControl refuses, the message is dropped and focus handling stops there.
			IContainerControl cc = GetContainerControl();
			if( cc != null )
			{
				bool activated = true;
				ContainerControl c = cc as ContainerControl;
				if( c != null  )
				{
					c.ActiveControl = this;
					activated = true; 
				} 
				else 
				{
					activated = cc.ActivateControl(this);
				}
				if (!activated) 
					return;
			}
			DefWndProc(ref m); 
		}
		/// <summary>
		/// This method overrides the base WndProc method.
		/// This method also handles significant events and forwards
		/// standard events to their respective handlers.
		/// </summary>
		/// <param name="m">The window message that was received.</param>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
			 Flags=System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref Message m)
		{
			switch( m.Msg )
			{
				case NativeMethods.WM_COMMAND:
					int command = m.WParam.ToInt32();
					// The high word of WParam is the notification code: 0x00020007 gives 2.
					short code = (short)(command >> 16);
					switch (code) 
					{
						case NativeMethods.EN_KILLFOCUS:
						{
							WmKillFocus(ref m);
							break;
						}
						case NativeMethods.EN_SETFOCUS:
						{
							WmSetFocus(ref m);
							break;
						}
						default:
						{
							base.WndProc (ref m);
							break;
						}
					}
					break;

				case 0x204E:	// Reflected notification.
					WmNotify(ref m);
					break;

				case NativeMethods.WM_GETDLGCODE:
					WmGetDlgCode(ref m);
					break;
				default:
					base.WndProc(ref m);
					break;
			}
		}

		/// <summary>
		/// Raises the <see cref="FieldChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="FieldChangedEventArgs"/> that contains the event data.</param>
		protected virtual void OnFieldChanged (FieldChangedEventArgs e) 
		{
			if( FieldChanged != null ) 
			{
				FieldChanged(this, e); 
			}
		}

		#endregion
	}
}
