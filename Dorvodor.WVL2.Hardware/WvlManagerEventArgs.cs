/*
 * Event arguments that carry the device entry for added, removed and changed events, and the
 * previous and new entries when the selection changes.
 */
using System;

namespace Dorvodor.WVL2.Hardware
{
	public class WvlEventArgs : EventArgs
	{
		private WvlInfo wvlInfo = null;

		public WvlEventArgs(WvlInfo wvlInfo)
		{
			this.wvlInfo = wvlInfo;
		}

		public WvlInfo WvlInfo
		{
			get { return this.wvlInfo; }
		}
	}

	public class SelectedWvlChangedEventArgs : EventArgs
	{
		private WvlInfo previousWvl = null;
		private WvlInfo newWvl = null;

		public SelectedWvlChangedEventArgs(WvlInfo previousWvl, WvlInfo newWvl)
		{
			this.previousWvl = previousWvl;
			this.newWvl = newWvl;
		}

		public WvlInfo PreviousWvl
		{
			get { return this.previousWvl; }
		}

		public WvlInfo NewWvl
		{
			get { return this.newWvl; }
		}
	}
}
