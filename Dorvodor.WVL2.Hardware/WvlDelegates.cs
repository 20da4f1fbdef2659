/*
 * Declares the event handler signatures of the hardware layer, each taking the sender and one
 * EventArgs subclass, such as NetworkAdapterEventArgs or WvlBeaconReceivedEventArgs.
 */
using System;

namespace Dorvodor.WVL2.Hardware
{
	public delegate void WvlEventHandler(object sender, WvlEventArgs e);

	public delegate void SelectedWvlChangedEventHandler(object sender, SelectedWvlChangedEventArgs e);

	public delegate void WvlBeaconReceivedEventHandler(object sender, WvlBeaconReceivedEventArgs e);

	public delegate void DeviceAttachedEventHandler(object sender, DeviceAttachedEventArgs e);

	public delegate void FileTransferredEventHandler(object sender, FileTransferredEventArgs e);

	public delegate void NetworkAdapterEventHandler(object sender, NetworkAdapterEventArgs e);
}
