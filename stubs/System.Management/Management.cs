// Stand-in for WMI's System.Management, written for this project: there is no WMI on Linux and Mono's own
// System.Management throws NotImplementedException. It answers from this machine's real network interfaces
// (see LocalAdapters.cs) and has only the members Dorvodor.WVL2.Hardware's NetworkAdapterManager uses.

using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	/// <summary>A WMI object: its class and its named properties.</summary>
	public class ManagementBaseObject
	{
		private readonly string namespacePath;
		private readonly string className;
		private readonly Dictionary<string, object> properties;

		internal ManagementBaseObject(string namespacePath, string className, Dictionary<string, object> properties)
		{
			this.namespacePath = namespacePath;
			this.className = className;
			this.properties = properties;
		}

		/// <summary>Gets a property's value (null where WMI has none); an unknown name throws "Not found".</summary>
		public object this[string propertyName]
		{
			get
			{
				object value;
				if (propertyName == null || properties.TryGetValue(propertyName, out value) == false)
				{
					throw new ManagementException("Not found");
				}
				return value;
			}
		}

		/// <summary>Gets the path of the object's class; ClassName is spelt as WMI spells it.</summary>
		public ManagementPath ClassPath
		{
			get { return new ManagementPath("\\\\" + Environment.MachineName + "\\" + namespacePath + ":" + className); }
		}

		internal bool HasProperty(string propertyName)
		{
			return properties.ContainsKey(propertyName);
		}
	}

	/// <summary>An instance of a WMI class.</summary>
	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(string namespacePath, string className, Dictionary<string, object> properties)
			: base(namespacePath, className, properties)
		{
		}
	}

	/// <summary>The objects a query or an enumeration returned.</summary>
	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementBaseObject> objects;

		internal ManagementObjectCollection(List<ManagementBaseObject> objects)
		{
			this.objects = objects;
		}

		/// <summary>Gets the number of objects.</summary>
		public int Count
		{
			get { return objects.Count; }
		}

		/// <summary>Enumerates the objects.</summary>
		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		/// <summary>Does nothing: nothing is held.</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>A WMI path: namespace and class, written "namespace:class" (e.g. "\\.\root\cimv2:Win32_NetworkAdapter").</summary>
	public class ManagementPath
	{
		private static ManagementPath defaultPath = new ManagementPath("\\\\.\\root\\cimv2");

		/// <summary>Makes an empty path.</summary>
		public ManagementPath()
		{
			NamespacePath = string.Empty;
			ClassName = string.Empty;
		}

		/// <summary>Makes a path from its text.</summary>
		public ManagementPath(string path)
		{
			Path = path;
		}

		/// <summary>Gets or sets the path a scope uses when none is given: \\.\root\cimv2.</summary>
		public static ManagementPath DefaultPath
		{
			get { return defaultPath; }
			set { defaultPath = value; }
		}

		/// <summary>Gets or sets the namespace part (e.g. "root\cimv2", maybe with a "\\server\" before it).</summary>
		public string NamespacePath { get; set; }

		/// <summary>Gets or sets the class part.</summary>
		public string ClassName { get; set; }

		/// <summary>Gets or sets the whole path. Text without ':' is a namespace if it has a backslash, else a class.</summary>
		public string Path
		{
			get
			{
				if (string.IsNullOrEmpty(ClassName))
				{
					return NamespacePath ?? string.Empty;
				}
				return string.IsNullOrEmpty(NamespacePath) ? ClassName : NamespacePath + ":" + ClassName;
			}
			set
			{
				string path = value ?? string.Empty;
				int colon = path.IndexOf(':');
				if (colon >= 0)
				{
					NamespacePath = path.Substring(0, colon);
					ClassName = path.Substring(colon + 1);
				}
				else if (path.IndexOf('\\') >= 0 || path.IndexOf('/') >= 0)
				{
					NamespacePath = path;
					ClassName = string.Empty;
				}
				else
				{
					NamespacePath = string.Empty;
					ClassName = path;
				}
			}
		}

		/// <summary>Returns Path.</summary>
		public override string ToString()
		{
			return Path;
		}
	}

	/// <summary>The WMI namespace that operations work in.</summary>
	public class ManagementScope
	{
		private ManagementPath path;

		/// <summary>Makes a scope on ManagementPath.DefaultPath.</summary>
		public ManagementScope()
			: this((ManagementPath)null)
		{
		}

		/// <summary>Makes a scope on a namespace path such as "ROOT\CIMV2".</summary>
		public ManagementScope(string path)
			: this(new ManagementPath(path))
		{
		}

		/// <summary>Makes a scope on a copy of the given path.</summary>
		public ManagementScope(ManagementPath path)
		{
			Path = path;
		}

		/// <summary>Gets or sets the scope's path (a copy of ManagementPath.DefaultPath when set to null).</summary>
		public ManagementPath Path
		{
			get { return path; }
			set { path = new ManagementPath((value ?? ManagementPath.DefaultPath).Path); }
		}
	}

	/// <summary>A query in WQL.</summary>
	public abstract class ManagementQuery
	{
		/// <summary>Gets or sets the query text.</summary>
		public string QueryString { get; set; }
	}

	/// <summary>A data query: "SELECT ... FROM class [WHERE property=value]".</summary>
	public class ObjectQuery : ManagementQuery
	{
		/// <summary>Makes an empty query.</summary>
		public ObjectQuery()
		{
		}

		/// <summary>Makes a query from its text.</summary>
		public ObjectQuery(string query)
		{
			QueryString = query;
		}
	}

	/// <summary>Options for an enumeration; kept as given (the classes here have no subclasses).</summary>
	public class EnumerationOptions
	{
		/// <summary>Makes the default options.</summary>
		public EnumerationOptions()
		{
			BlockSize = 1;
		}

		/// <summary>Gets or sets whether subclasses are enumerated at every depth.</summary>
		public bool EnumerateDeep { get; set; }

		/// <summary>Gets or sets how many objects come back at a time.</summary>
		public int BlockSize { get; set; }
	}

	/// <summary>Options for getting a class; nothing to set here.</summary>
	public class ObjectGetOptions
	{
	}

	/// <summary>A WMI class, whose instances can be listed.</summary>
	public class ManagementClass
	{
		private readonly ManagementScope scope;
		private readonly ManagementPath path;

		/// <summary>Binds to the class in path, in path's namespace or else in scope's.</summary>
		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			this.scope = scope ?? new ManagementScope();
			this.path = path ?? new ManagementPath();
		}

		/// <summary>Lists the class's instances as they are now.</summary>
		public ManagementObjectCollection GetInstances(EnumerationOptions options)
		{
			string namespacePath = string.IsNullOrEmpty(path.NamespacePath) ? scope.Path.NamespacePath : path.NamespacePath;
			return new ManagementObjectCollection(LocalAdapters.Instances(namespacePath, path.ClassName));
		}
	}

	/// <summary>Runs a data query in a scope.</summary>
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly ManagementScope scope;
		private readonly ObjectQuery query;

		/// <summary>Makes a searcher for query in scope.</summary>
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope ?? new ManagementScope();
			this.query = query ?? new ObjectQuery();
		}

		/// <summary>Runs the query now; an unknown class, namespace or query form throws ManagementException.</summary>
		public ManagementObjectCollection Get()
		{
			return new ManagementObjectCollection(LocalAdapters.Query(scope.Path.NamespacePath, query.QueryString));
		}

		/// <summary>Does nothing: nothing is held. May be called any number of times.</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>An error reported by WMI; Message is WMI's text, such as "Not supported" or "Invalid class".</summary>
	public class ManagementException : SystemException
	{
		/// <summary>Makes an exception with a message.</summary>
		public ManagementException(string message)
			: base(message)
		{
		}
	}
}
