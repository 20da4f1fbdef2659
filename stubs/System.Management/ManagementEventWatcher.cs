// Stand-in for WMI's System.Management, written for this project: there is no WMI on Linux and Mono's own
// System.Management throws NotImplementedException. The watcher here polls this machine's real network
// interfaces (see LocalAdapters.cs) every WITHIN seconds of its query.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
	/// <summary>Handles ManagementEventWatcher.EventArrived.</summary>
	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	/// <summary>Data of ManagementEventWatcher.EventArrived.</summary>
	public class EventArrivedEventArgs : EventArgs
	{
		internal EventArrivedEventArgs(ManagementBaseObject newEvent)
		{
			NewEvent = newEvent;
		}

		/// <summary>Gets the event object; its "TargetInstance" is the Win32_NetworkAdapter instance concerned.</summary>
		public ManagementBaseObject NewEvent { get; private set; }
	}

	/// <summary>An event query: "SELECT ... FROM event class WITHIN seconds ...".</summary>
	public class EventQuery : ManagementQuery
	{
		/// <summary>Makes an empty query.</summary>
		public EventQuery()
		{
		}

		/// <summary>Makes a query from its text.</summary>
		public EventQuery(string query)
		{
			QueryString = query;
		}
	}

	/// <summary>Options of a ManagementEventWatcher; kept as given (events come one at a time here).</summary>
	public class EventWatcherOptions
	{
		/// <summary>Makes the default options.</summary>
		public EventWatcherOptions()
		{
			BlockSize = 1;
		}

		/// <summary>Gets or sets how many events are handed over at a time.</summary>
		public int BlockSize { get; set; }
	}

	/// <summary>
	/// Watches the network adapters: Start takes a first look at once, then a background thread looks again
	/// every WITHIN seconds of the query and raises EventArrived once for each adapter that appeared, changed
	/// (any Win32_NetworkAdapter or Win32_NetworkAdapterConfiguration value) or vanished. A vanished adapter's
	/// TargetInstance carries its Index alone, its other properties null.
	/// </summary>
	public class ManagementEventWatcher : IDisposable
	{
		private static readonly Regex Within = new Regex(@"\bWITHIN\s+(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
		private static readonly Regex From = new Regex(@"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);

		private readonly object gate = new object();
		private ManualResetEvent running;

		/// <summary>Makes a watcher whose Options, Query and Scope (on ManagementPath.DefaultPath) are ready to set.</summary>
		public ManagementEventWatcher()
		{
			Options = new EventWatcherOptions();
			Query = new EventQuery();
			Scope = new ManagementScope();
		}

		/// <summary>Raised on the watcher's thread for each event; an exception from a handler is dropped, as .NET does.</summary>
		public event EventArrivedEventHandler EventArrived;

		/// <summary>Gets or sets the options.</summary>
		public EventWatcherOptions Options { get; set; }

		/// <summary>Gets or sets the event query; it must have a WITHIN clause.</summary>
		public EventQuery Query { get; set; }

		/// <summary>Gets or sets the scope.</summary>
		public ManagementScope Scope { get; set; }

		/// <summary>Starts watching (nothing more while already started). A query without WITHIN throws ManagementException.</summary>
		public void Start()
		{
			string query = Query != null ? Query.QueryString ?? string.Empty : string.Empty;
			Match within = Within.Match(query);
			double seconds = within.Success ? double.Parse(within.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
			if (seconds <= 0)
			{
				throw new ManagementException("Invalid query: polling needs WITHIN seconds");
			}
			Match from = From.Match(query);
			string eventClass = from.Success ? from.Groups[1].Value : "__InstanceModificationEvent";

			lock (gate)
			{
				if (running != null)
				{
					return;
				}
				var stopped = new ManualResetEvent(false);
				List<LocalAdapters.Adapter> first = LocalAdapters.Snapshot();
				var thread = new Thread(delegate() { Poll(stopped, TimeSpan.FromSeconds(seconds), eventClass, first); });
				thread.IsBackground = true;
				thread.Name = "ManagementEventWatcher";
				thread.Start();
				running = stopped;
			}
		}

		/// <summary>
		/// Stops watching and returns at once, without waiting for the thread: no new event is raised after it,
		/// though a handler already running finishes. Does nothing when not started.
		/// </summary>
		public void Stop()
		{
			lock (gate)
			{
				if (running != null)
				{
					running.Set();
					running = null;
				}
			}
		}

		/// <summary>Stops watching.</summary>
		public void Dispose()
		{
			Stop();
		}

		private void Poll(ManualResetEvent stopped, TimeSpan interval, string eventClass, List<LocalAdapters.Adapter> known)
		{
			while (stopped.WaitOne(interval) == false)
			{
				List<LocalAdapters.Adapter> now;
				try
				{
					now = LocalAdapters.Snapshot();
				}
				catch (NetworkInformationException)
				{
					// The interfaces could not be read this time; the next look tries again.
					continue;
				}

				var nowByIndex = new Dictionary<uint, LocalAdapters.Adapter>();
				foreach (LocalAdapters.Adapter adapter in now)
				{
					nowByIndex[adapter.Index] = adapter;
				}
				var knownByIndex = new Dictionary<uint, LocalAdapters.Adapter>();
				foreach (LocalAdapters.Adapter adapter in known)
				{
					knownByIndex[adapter.Index] = adapter;
					if (nowByIndex.ContainsKey(adapter.Index) == false)
					{
						Raise(stopped, eventClass, LocalAdapters.Vanished(adapter.Index));
					}
				}
				foreach (LocalAdapters.Adapter adapter in now)
				{
					LocalAdapters.Adapter before;
					if (knownByIndex.TryGetValue(adapter.Index, out before) == false || before.Signature != adapter.Signature)
					{
						Raise(stopped, eventClass, adapter.Instance);
					}
				}
				known = now;
			}
			stopped.Close();
		}

		private void Raise(ManualResetEvent stopped, string eventClass, ManagementBaseObject targetInstance)
		{
			EventArrivedEventHandler handlers = EventArrived;
			if (handlers == null || stopped.WaitOne(0))
			{
				return;
			}
			var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			properties.Add("TargetInstance", targetInstance);
			var e = new EventArrivedEventArgs(new ManagementBaseObject(LocalAdapters.Cimv2, eventClass, properties));
			foreach (EventArrivedEventHandler handler in handlers.GetInvocationList())
			{
				try
				{
					handler(this, e);
				}
				catch (Exception)
				{
					// .NET's watcher drops a handler's exception too, and the next handler still runs.
				}
			}
		}
	}
}
