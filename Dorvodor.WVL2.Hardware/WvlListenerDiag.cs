using System;
using System.Diagnostics;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// Bridges named kernel events in the Global namespace to .NET events. Callbacks run on
	/// thread-pool threads, so handlers must marshal to a UI thread themselves.
	/// </summary>
	public class WvlListenerDiag: IDisposable
	{

		/// <summary>
		/// Attach, detach and USB-active are manual-reset events: they stay signaled until reset
		/// elsewhere, and this class never resets them.
		/// </summary>
		private EventWaitHandle diagDeviceAttachedEvent;
		private EventWaitHandle diagDeviceDetachedEvent;
		private EventWaitHandle diagOwnsWinDriverEvent;
		/// <summary>
		/// These three are auto-reset events: each Set releases one wait and then clears, so one
		/// signal raises one callback. Start watches the first two with repeating waits.
		/// </summary>
		private EventWaitHandle diagReleaseWinDriverEvent;
		private EventWaitHandle diagWinDriverReleasedEvent;
		private EventWaitHandle utilReleasedWinDriverEvent;

		private WaitOrTimerCallback diagDeviceAttachedCallback;
		private WaitOrTimerCallback diagDeviceDetachedCallback;
		private WaitOrTimerCallback diagReleaseWinDriverCallback;
		private WaitOrTimerCallback diagWinDriverReleasedCallback;

		private RegisteredWaitHandle diagDeviceAttachedWaitHandle;
		private RegisteredWaitHandle diagDeviceDetachedWaitHandle;
		private RegisteredWaitHandle diagReleaseWinDriverWaitHandle;
		private RegisteredWaitHandle diagWinDriverReleasedWaitHandle;

		public event EventHandler DeviceAttached;
		public event EventHandler DeviceDetached;
		public event EventHandler ReleaseWinDriver;
		public event EventHandler WinDriverReleased;

		public WvlListenerDiag ()
		{
			bool bOwnershipCreated;


			// Set up security to allow full control to everybody. As users will be using the diag
			// and Windows, it will be under different accounts. The privileges between two accounts is limited
			// to left and right (left-to-right) therefore, we need to allow full control.
			SecurityIdentifier objSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			// Grants full control to everyone so a process under another account can open, wait on
			// and set these events.
			EventWaitHandleSecurity accessRules = new EventWaitHandleSecurity();
			EventWaitHandleAccessRule accessRule = new EventWaitHandleAccessRule(objSid,
				EventWaitHandleRights.FullControl,
				AccessControlType.Allow);
			accessRules.AddAccessRule(accessRule);

			// named events that the diag will wait for by the WVL driver
			diagDeviceAttachedEvent = new EventWaitHandle(false, EventResetMode.ManualReset,
				@"Global\DiagAttach", out bOwnershipCreated, accessRules);
			// If another process already created an event with this name, the existing one is
			// opened and the initial state and reset mode given here are ignored.
			diagDeviceDetachedEvent = new EventWaitHandle(false, EventResetMode.ManualReset,
				@"Global\DiagDetach", out bOwnershipCreated, accessRules);
			diagOwnsWinDriverEvent = new EventWaitHandle(false, EventResetMode.ManualReset,
				@"Global\DiagUSBActive", out bOwnershipCreated, accessRules);

			// named events that the explorer or SCEWiN will wait for
			diagReleaseWinDriverEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
				@"Global\DiagRequestUSB", out bOwnershipCreated, accessRules);
			diagWinDriverReleasedEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
				@"Global\ExplorerUSB", out bOwnershipCreated, accessRules);
			utilReleasedWinDriverEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
				@"Global\DiagUSB", out bOwnershipCreated, accessRules);

			// callback delegates to be used when signaled
			diagDeviceAttachedCallback = new WaitOrTimerCallback(DeviceAttachedCallback);
			diagDeviceDetachedCallback = new WaitOrTimerCallback(DeviceDetachedCallback);
			diagReleaseWinDriverCallback = new WaitOrTimerCallback(ReleaseWinDriverCallback);
			diagWinDriverReleasedCallback = new WaitOrTimerCallback(WinDriverReleasedCallback);
		}

		/// <summary>
		/// Returns true if a device has been attached.
		/// </summary>
		public bool WvlAttached
		{
			get
			{
				// Blocks the caller for up to 100 ms. The wait does not clear a manual-reset
				// event, so repeated reads return the same answer.
				bool result = diagDeviceAttachedEvent.WaitOne(100, false);
				Trace.WriteLine("WvlListenerDiag.Get_WvlAttached = " + result.ToString());
				return result;
			}
		}

		/// <summary>
		/// Returns true if the device has been dettached.
		/// </summary>
		public bool WvlDetached
		{
			get
			{
				bool result = diagDeviceDetachedEvent.WaitOne(100, false);
				Trace.WriteLine("WvlListnerDiag.Get_WvlDetached = " + result.ToString());
				return result;
			}
		}
		public bool OwnsWinDriver
		{
			get
			{
				bool result = diagOwnsWinDriverEvent.WaitOne(100, false);
				Trace.WriteLine("WvlListenerDiag.Get_OwnsWinDriver = " + result.ToString());
				return result;
			}
		}
		/// <summary>
		/// Attach and detach waits are one-shot. Each callback registers the opposite wait, so
		/// after each change only the other direction is watched.
		/// </summary>
		private void DeviceAttachedCallback(object state, bool timedOut) 
		{
			if(!timedOut)
			{
				Trace.WriteLine("WvlListenerDiag.DeviceAttachedCallback");
				OnDeviceAttached(EventArgs.Empty);
				// Register a new waithandle to listen for detached
				diagDeviceDetachedWaitHandle = ThreadPool.RegisterWaitForSingleObject(
					diagDeviceDetachedEvent,
					diagDeviceDetachedCallback,
					null,
					Timeout.Infinite,
					true);
			}
		}
		private void DeviceDetachedCallback(object state, bool timedOut) 
		{
			if(!timedOut)
			{
				Trace.WriteLine("WvlListenerDiag.DeviceDetachedCallback");
				OnDeviceDetached(EventArgs.Empty);
				// Register a new waithandle to listen for attached
				diagDeviceAttachedWaitHandle = ThreadPool.RegisterWaitForSingleObject(
					diagDeviceAttachedEvent,
					diagDeviceAttachedCallback,
					null,
					Timeout.Infinite,
					true);
			}
		}
		private void ReleaseWinDriverCallback(object state, bool timedOut) 
		{
			// The explorer wants the win driver. That means the diag will have to release it. Signal the diag
	
			if(!timedOut)
			{
				Trace.WriteLine("WvlListenerDiag.ReleaseWinDriverCallback");
				OnReleaseWinDriver(EventArgs.Empty);
			}
		}

		private void WinDriverReleasedCallback(object state, bool timedOut) 
		{
			// This is called when the explorer is done with the win driver and we may continue our business.
			if(!timedOut)
			{
				Trace.WriteLine("WvlListenerDiag.WinDriverReleasedCallback");
				OnWinDriverReleased(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Starts the diag listener
		/// </summary>
		public void Start()
		{
			// Start blocks here for up to 100 ms. An adapter that is already present raises
			// DeviceAttached synchronously on the caller's thread, before Start returns.
			if(WvlAttached)
			{
				// Let the listeners know that the device has already been attached.
				OnDeviceAttached(EventArgs.Empty);
				// Then register wait for detached, see DeviceAttached
				diagDeviceDetachedWaitHandle = ThreadPool.RegisterWaitForSingleObject(
					diagDeviceDetachedEvent,
					diagDeviceDetachedCallback,
					null,
					Timeout.Infinite,
					true);
			}
			else
			{
				// Register wait for attaches
				diagDeviceAttachedWaitHandle = ThreadPool.RegisterWaitForSingleObject(
					diagDeviceAttachedEvent,
					diagDeviceAttachedCallback,
					null,
					Timeout.Infinite,
					true);
			}
			// Start the win driver handshake listener
			diagReleaseWinDriverWaitHandle = ThreadPool.RegisterWaitForSingleObject(
				diagReleaseWinDriverEvent,
				diagReleaseWinDriverCallback,
				null,
				Timeout.Infinite,
				false);

			// Start the waith handle to listen when the explorer releases the driver.
			diagWinDriverReleasedWaitHandle = ThreadPool.RegisterWaitForSingleObject(
				diagWinDriverReleasedEvent,
				diagWinDriverReleasedCallback,
				null,
				Timeout.Infinite,
				false);
		}

		/// <summary>
		/// Stops listening for device attachments
		/// </summary>
		public void Stop()
		{
			// The null checks cover Stop being called before Start. Unregister(null) does not wait
			// for a callback that is already running, so a handler may still fire after Stop
			// returns.
			if(diagDeviceAttachedWaitHandle != null) 
			{
				diagDeviceAttachedWaitHandle.Unregister(null);
			}
			if(diagDeviceDetachedWaitHandle != null)
			{
				diagDeviceDetachedWaitHandle.Unregister(null);
			}
			if(diagReleaseWinDriverWaitHandle != null)
			{
				diagReleaseWinDriverWaitHandle.Unregister(null);
			}
			if(diagWinDriverReleasedWaitHandle != null)
			{
				diagWinDriverReleasedWaitHandle.Unregister(null);
			}
		}

		/// <summary>
		/// The device has been attached
		/// </summary>
		protected virtual void OnDeviceAttached(EventArgs e)
		{
			if(DeviceAttached != null)
			{
				DeviceAttached(this, e);
			}
		}

		/// <summary>
		/// The device has been detached
		/// </summary>
		protected virtual void OnDeviceDetached(EventArgs e)
		{
			if(DeviceDetached != null)
			{
				DeviceDetached(this, e);
			}
		}

		/// <summary>
		/// The windows driver need to be released
		/// </summary>
		protected virtual void OnReleaseWinDriver(EventArgs e)
		{
			if(ReleaseWinDriver != null)
			{
				ReleaseWinDriver(this, e);
			}
		}

		/// <summary>
		/// The windows driver has been released.
		/// </summary>
		protected virtual void OnWinDriverReleased(EventArgs e)
		{
			if(WinDriverReleased != null)
			{
				WinDriverReleased(this, e);
			}
		}

		// Signal that the windows driver can be taken.
		public void SignalWinDriverReleased()
		{
			Trace.WriteLine("WvlListenerDiag.SignalWinDriverReleased");
			// Stays signaled until one waiter consumes it, so setting it again before then has no
			// extra effect.
			utilReleasedWinDriverEvent.Set();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The finalizer passes false, so the waits are only unregistered by an explicit
			// Dispose.
			if(disposing)
			{
				// Dispose managed objects
				Stop();
			}
		}
		~WvlListenerDiag()
		{
			// Do not re-create Dispose clean-up code here.
			// Calling Dispose(false) is optimal in terms of
			// readability and maintainability.
			Dispose(false);
		}

	}
}
