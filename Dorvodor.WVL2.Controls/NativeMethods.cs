#region Imports

using System;
using System.Runtime.InteropServices;

#endregion

namespace Dorvodor.WVL2.Controls
{
	/// <summary>
	/// Platform invoke declarations, structures and Windows SDK values used by the controls of this library.
	/// </summary>
	internal static class NativeMethods
	{
		#region Constants

		/// <summary>
		/// Base value of private window messages (WM_USER).
		/// </summary>
		private const int WM_USER = 0x0400;

		/// <summary>
		/// First IP address control notification code (IPN_FIRST, 0U - 860U).
		/// </summary>
		private const int IPN_FIRST = -860;

		/// <summary>
		/// Places the window above all non-topmost windows (HWND_TOPMOST).
		/// </summary>
		internal static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

		/// <summary>
		/// SetWindowPos flag: does not activate the window.
		/// </summary>
		internal const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// Sent when a command is chosen or a control sends a notification to its parent.
		/// </summary>
		internal const int WM_COMMAND = 0x0111;

		/// <summary>
		/// Sent to ask a control which input it wants to handle itself.
		/// </summary>
		internal const int WM_GETDLGCODE = 0x0087;

		/// <summary>
		/// Edit control notification: the control has received the keyboard focus.
		/// </summary>
		internal const int EN_SETFOCUS = 0x0100;

		/// <summary>
		/// Edit control notification: the control has lost the keyboard focus.
		/// </summary>
		internal const int EN_KILLFOCUS = 0x0200;

		/// <summary>
		/// WM_GETDLGCODE result: the control wants the direction keys.
		/// </summary>
		internal const int DLGC_WANTARROWS = 0x0001;

		/// <summary>
		/// WM_GETDLGCODE result: the control wants WM_CHAR messages.
		/// </summary>
		internal const int DLGC_WANTCHARS = 0x0080;

		/// <summary>
		/// IP address control message: clears the contents of the control.
		/// </summary>
		internal const int IPM_CLEARADDRESS = WM_USER + 100;

		/// <summary>
		/// IP address control message: sets the valid range of a field.
		/// </summary>
		internal const int IPM_SETRANGE = WM_USER + 103;

		/// <summary>
		/// IP address control message: determines whether all fields are blank.
		/// </summary>
		internal const int IPM_ISBLANK = WM_USER + 105;

		/// <summary>
		/// IP address control notification: a field has changed or the user moved to another field.
		/// </summary>
		internal const int IPN_FIELDCHANGED = IPN_FIRST - 0;

		#endregion

		#region Enumerations

		/// <summary>
		/// Common control classes to register with <see cref="InitCommonControlsEx"/>.
		/// </summary>
		[Flags]
		internal enum ICC : int
		{
			/// <summary>
			/// The IP address control class.
			/// </summary>
			ICC_INTERNET_CLASSES = 0x00000800
		}

		/// <summary>
		/// Window class styles.
		/// </summary>
		[Flags]
		internal enum CS : uint
		{
			/// <summary>
			/// Sends double-click messages to the window.
			/// </summary>
			CS_DBLCLKS = 0x0008,

			/// <summary>
			/// Redraws the whole window when its height changes.
			/// </summary>
			CS_VREDRAW = 0x0001,

			/// <summary>
			/// Redraws the whole window when its width changes.
			/// </summary>
			CS_HREDRAW = 0x0002,

			/// <summary>
			/// The class is an application global class.
			/// </summary>
			CS_GLOBALCLASS = 0x4000
		}

		/// <summary>
		/// Window styles.
		/// </summary>
		[Flags]
		internal enum WS : uint
		{
			/// <summary>
			/// The window is initially visible.
			/// </summary>
			WS_VISIBLE = 0x10000000,

			/// <summary>
			/// The window is a child window.
			/// </summary>
			WS_CHILD = 0x40000000,

			/// <summary>
			/// The window can receive the keyboard focus with the TAB key.
			/// </summary>
			WS_TABSTOP = 0x00010000
		}

		/// <summary>
		/// Extended window styles.
		/// </summary>
		[Flags]
		internal enum WS_EX : uint
		{
			/// <summary>
			/// The window has a border with a sunken edge.
			/// </summary>
			WS_EX_CLIENTEDGE = 0x00000200,

			/// <summary>
			/// Paints all descendants of the window in bottom-to-top order using double-buffering.
			/// </summary>
			WS_EX_COMPOSITED = 0x02000000,

			/// <summary>
			/// The window sends no WM_PARENTNOTIFY to its parent when created or destroyed.
			/// </summary>
			WS_EX_NOPARENTNOTIFY = 0x00000004,

			/// <summary>
			/// The window has generic right-aligned properties.
			/// </summary>
			WS_EX_RIGHT = 0x00001000,

			/// <summary>
			/// Text is displayed using right-to-left reading-order properties.
			/// </summary>
			WS_EX_RTLREADING = 0x00002000,

			/// <summary>
			/// The vertical scroll bar, if present, is to the left of the client area.
			/// </summary>
			WS_EX_LEFTSCROLLBAR = 0x00004000
		}

		/// <summary>
		/// Edit control styles.
		/// </summary>
		[Flags]
		internal enum ES : int
		{
			/// <summary>
			/// Scrolls text to the right when the user types at the end of the line.
			/// </summary>
			ES_AUTOHSCROLL = 0x0080
		}

		/// <summary>
		/// ShowWindow commands.
		/// </summary>
		internal enum SW : int
		{
			/// <summary>
			/// Displays the window in its most recent size and position without activating it.
			/// </summary>
			SW_SHOWNOACTIVATE = 4
		}

		#endregion

		#region Structures

		/// <summary>
		/// Carries the common control classes to register (INITCOMMONCONTROLSEX).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct InitCommonControlsEX
		{
			/// <summary>
			/// The size of the structure in bytes.
			/// </summary>
			public int Size;

			/// <summary>
			/// The classes to register.
			/// </summary>
			public ICC Icc;
		}

		/// <summary>
		/// Information about a notification message (NMHDR).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct NmHdr
		{
			/// <summary>
			/// The window handle of the control sending the message.
			/// </summary>
			public IntPtr HwndFrom;

			/// <summary>
			/// The identifier of the control sending the message.
			/// </summary>
			public IntPtr IdFrom;

			/// <summary>
			/// The notification code.
			/// </summary>
			public int Code;
		}

		/// <summary>
		/// Information about an IPN_FIELDCHANGED notification (NMIPADDRESS).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct NmIPAddress
		{
			/// <summary>
			/// The notification header.
			/// </summary>
			public NmHdr Hdr;

			/// <summary>
			/// The zero-based number of the field that changed.
			/// </summary>
			public int Field;

			/// <summary>
			/// The new value of the field.
			/// </summary>
			public int Value;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Sets the specified window's show state.
		/// </summary>
		/// <param name="hWnd">A handle to the window.</param>
		/// <param name="nCmdShow">A <see cref="SW"/> value controlling how the window is shown.</param>
		/// <returns><see langword="true"/> if the window was previously visible; otherwise, <see langword="false"/>.</returns>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		/// <summary>
		/// Changes the size, position, and Z order of a window.
		/// </summary>
		/// <param name="hWnd">A handle to the window.</param>
		/// <param name="hWndInsertAfter">A handle to the window to precede the positioned window in the Z order.</param>
		/// <param name="x">The new position of the left side of the window.</param>
		/// <param name="y">The new position of the top of the window.</param>
		/// <param name="cx">The new width of the window.</param>
		/// <param name="cy">The new height of the window.</param>
		/// <param name="uFlags">The window sizing and positioning flags.</param>
		/// <returns><see langword="true"/> if the function succeeds; otherwise, <see langword="false"/>.</returns>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy,
			uint uFlags);

		/// <summary>
		/// Determines whether the specified window is enabled for mouse and keyboard input.
		/// </summary>
		/// <param name="hWnd">A handle to the window.</param>
		/// <returns><see langword="true"/> if the window is enabled; otherwise, <see langword="false"/>.</returns>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool IsWindowEnabled(IntPtr hWnd);

		/// <summary>
		/// Enables or disables mouse and keyboard input to the specified window.
		/// </summary>
		/// <param name="hWnd">A handle to the window.</param>
		/// <param name="bEnable"><see langword="true"/> to enable the window; <see langword="false"/> to disable it.</param>
		/// <returns><see langword="true"/> if the window was previously disabled; otherwise, <see langword="false"/>.</returns>
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);

		/// <summary>
		/// Registers specific common control classes from the common control DLL.
		/// </summary>
		/// <param name="init">An <see cref="InitCommonControlsEX"/> naming the classes to register.</param>
		/// <returns><see langword="true"/> if successful; otherwise, <see langword="false"/>.</returns>
		[DllImport("comctl32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool InitCommonControlsEx(ref InitCommonControlsEX init);

		#endregion
	}
}
