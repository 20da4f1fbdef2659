using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// Defines the WVL transfer complete event arguments
	/// </summary>
	public class TransferCompletedEventArgs : EventArgs
	{
		private UsbPipe wvlUsbPipe;

		public TransferCompletedEventArgs(UsbPipe usbPipe)
		{
			// Stores the pipe as given, without rejecting null.
			wvlUsbPipe = usbPipe;
		}

		/// <summary>
		/// The USB Pipe implementation
		/// </summary>
		public UsbPipe UsbPipe
		{
			get
			{
				return wvlUsbPipe;
			}
		}
	}
}
