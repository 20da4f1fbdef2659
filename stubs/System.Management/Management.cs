// Stand-in for WMI's System.Management, written for this project: there is no WMI on Linux and Mono's own
// System.Management throws NotImplementedException. It answers from this machine's real network interfaces
// (see LocalAdapters.cs) and has only the members Dorvodor.WVL2.Hardware's NetworkAdapterManager uses.

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
	/// <summary>A WMI object: its class and its named properties.</summary>
	public class ManagementBaseObject
	{
		private readonly Dictionary<string, object> properties;

		internal ManagementBaseObject(string className, Dictionary<string, object> properties)
		{
			ClassPath = new ManagementPath { ClassName = className };
			this.properties = properties;
		}

		/// <summary>Gets a property's value, null where WMI has none.</summary>
		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}

		/// <summary>Gets the path of the object's class.</summary>
		public ManagementPath ClassPath { get; }
	}

	/// <summary>An instance of a WMI class.</summary>
	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(string className, Dictionary<string, object> properties)
			: base(className, properties)
		{
		}
	}

	/// <summary>The objects a query or an enumeration returned.</summary>
	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		/// <summary>Enumerates the objects.</summary>
		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	/// <summary>A WMI path. Its parts are kept as given: this stand-in tells classes apart by name alone.</summary>
	public class ManagementPath
	{
		/// <summary>Gets the path a scope uses by default: \\.\root\cimv2.</summary>
		public static ManagementPath DefaultPath
		{
			get { return new ManagementPath { Path = "\\\\.\\root\\cimv2" }; }
		}

		/// <summary>Gets or sets the whole path.</summary>
		public string Path { get; set; }

		/// <summary>Gets or sets the namespace part.</summary>
		public string NamespacePath { get; set; }

		/// <summary>Gets or sets the class part.</summary>
		public string ClassName { get; set; }
	}

	/// <summary>The WMI namespace that operations work in.</summary>
	public class ManagementScope
	{
		/// <summary>Makes a scope on a namespace path such as "ROOT\CIMV2".</summary>
		public ManagementScope(string path)
			: this(new ManagementPath { Path = path })
		{
		}

		/// <summary>Makes a scope on the given path.</summary>
		public ManagementScope(ManagementPath path)
		{
			Path = path;
		}

		/// <summary>Gets the scope's path.</summary>
		public ManagementPath Path { get; }
	}

	/// <summary>A data query: "SELECT ... FROM class [WHERE property=literal]".</summary>
	public class ObjectQuery
	{
		/// <summary>Makes a query from its text.</summary>
		public ObjectQuery(string query)
		{
			QueryString = query;
		}

		/// <summary>Gets the query text.</summary>
		public string QueryString { get; }
	}

	/// <summary>Options for an enumeration; kept as given (the classes here have no subclasses).</summary>
	public class EnumerationOptions
	{
		/// <summary>Gets or sets whether subclasses are enumerated at every depth.</summary>
		public bool EnumerateDeep { get; set; }
	}

	/// <summary>Options for getting a class; nothing to set here.</summary>
	public class ObjectGetOptions
	{
	}

	/// <summary>A WMI class, whose instances can be listed.</summary>
	public class ManagementClass
	{
		private readonly string className;

		/// <summary>Binds to the class named in path.</summary>
		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			className = path.ClassName;
		}

		/// <summary>Lists the class's instances as they are now.</summary>
		public ManagementObjectCollection GetInstances(EnumerationOptions options)
		{
			return new ManagementObjectCollection(LocalAdapters.Query("SELECT * FROM " + className));
		}
	}

	/// <summary>Runs a data query.</summary>
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly ObjectQuery query;

		/// <summary>Makes a searcher for query in scope.</summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.query = query;
		}

		/// <summary>Runs the query now; a class other than the two adapter classes throws ManagementException.</summary>
		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection(LocalAdapters.Query(query.QueryString));
		}

		/// <summary>Does nothing: nothing is held.</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>An error reported by WMI.</summary>
	public class ManagementException : SystemException
	{
		/// <summary>Makes an exception with a message.</summary>
		public ManagementException(string message)
			: base(message)
		{
		}
	}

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
		public ManagementBaseObject NewEvent { get; }
	}

	/// <summary>An event query: "SELECT ... FROM event class WITHIN seconds ...".</summary>
	public class EventQuery
	{
		/// <summary>Gets or sets the query text.</summary>
		public string QueryString { get; set; }
	}

	/// <summary>Options of a ManagementEventWatcher; kept as given (events come one at a time here).</summary>
	public class EventWatcherOptions
	{
		/// <summary>Gets or sets how many events are handed over at a time.</summary>
		public int BlockSize { get; set; }
	}

	/// <summary>
	/// Watches the network adapters: Start takes a first look, then a background thread looks again every
	/// WITHIN seconds of the query and raises EventArrived once for each adapter that appeared, changed (any
	/// Win32_NetworkAdapter or Win32_NetworkAdapterConfiguration value) or vanished. A vanished adapter's
	/// TargetInstance carries its Index alone, its other properties null.
	/// </summary>
	public class ManagementEventWatcher
	{
		private ManualResetEvent stopped;

		/// <summary>Raised on the watcher's thread for each event.</summary>
		public event EventArrivedEventHandler EventArrived;

		/// <summary>Gets the options, ready to set.</summary>
		public EventWatcherOptions Options { get; } = new EventWatcherOptions();

		/// <summary>Gets the event query; it must have a WITHIN clause.</summary>
		public EventQuery Query { get; } = new EventQuery();

		/// <summary>Gets the scope, ready to set.</summary>
		public ManagementScope Scope { get; } = new ManagementScope(ManagementPath.DefaultPath);

		/// <summary>Starts watching; does nothing while already started.</summary>
		public void Start()
		{
			if (stopped != null)
			{
				return;
			}
			string within = Regex.Match(Query.QueryString, @"WITHIN\s+([\d.]+)", RegexOptions.IgnoreCase).Groups[1].Value;
			TimeSpan interval = TimeSpan.FromSeconds(double.Parse(within, CultureInfo.InvariantCulture));
			ManualResetEvent stop = stopped = new ManualResetEvent(false);
			Dictionary<uint, LocalAdapters.Adapter> known = LocalAdapters.Snapshot();
			var thread = new Thread(delegate() { Poll(stop, interval, known); });
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>Stops watching without waiting for the thread: no event is raised after it. Does nothing when not started.</summary>
		public void Stop()
		{
			ManualResetEvent stop = Interlocked.Exchange(ref stopped, null);
			if (stop != null)
			{
				stop.Set();
			}
		}

		private void Poll(ManualResetEvent stop, TimeSpan interval, Dictionary<uint, LocalAdapters.Adapter> known)
		{
			while (stop.WaitOne(interval) == false)
			{
				Dictionary<uint, LocalAdapters.Adapter> now = LocalAdapters.Snapshot();
				var targets = new List<ManagementObject>();
				foreach (uint index in known.Keys)
				{
					if (now.ContainsKey(index) == false)
					{
						targets.Add(LocalAdapters.NewAdapter(index, null, null, null));
					}
				}
				foreach (KeyValuePair<uint, LocalAdapters.Adapter> adapter in now)
				{
					LocalAdapters.Adapter before;
					if (known.TryGetValue(adapter.Key, out before) == false || before.Signature != adapter.Value.Signature)
					{
						targets.Add(adapter.Value.Instance);
					}
				}
				known = now;
				foreach (ManagementObject target in targets)
				{
					EventArrivedEventHandler handler = EventArrived;
					if (handler != null && stop.WaitOne(0) == false)
					{
						handler(this, new EventArrivedEventArgs(new ManagementBaseObject("__InstanceModificationEvent",
							new Dictionary<string, object> { { "TargetInstance", target } })));
					}
				}
			}
		}
	}
}
