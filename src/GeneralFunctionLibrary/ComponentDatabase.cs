/*
 * Reads the launchable components from an XML list in the program's folder, loads each named
 * assembly, resolves its class, and keeps the results keyed by component ID in one shared
 * instance. Each ComponentEntry creates plugin objects by reflection. It tracks the running
 * plugins in an ExecutingComponentList, which notes when a form has begun closing so that Remove
 * does not close it a second time. loadAllAssemblies must run before the indexer can find
 * anything. GetAllExecutingComponents builds a snapshot across all components, and the clear and
 * find methods work on that snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using L2.GeneralFunctionLibrary.Launcher;

namespace L2.GeneralFunctionLibrary.ComponentDatabase
{
	// The components that the program can launch, read from the component database in the program's folder.
	public class ComponentEntryDB
	{
		public const string FILE_NAME = "ComponentDatabase.xml";
		private readonly Dictionary<string, ComponentEntry> _entries = new Dictionary<string, ComponentEntry>();

		public static ComponentEntryDB Instance { get; } = new ComponentEntryDB();

		public ComponentEntry this[string id]
		{
			get
			{
				ComponentEntry entry;
				// Returns null both for a null id and for an id that was never loaded.
				lock (_entries)
					return id != null && _entries.TryGetValue(id, out entry) ? entry : null;
			}
		}

		public void loadAllAssemblies()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			var doc = new XmlDocument();
			doc.Load(Path.Combine(folder, FILE_NAME));
			foreach (XmlElement node in doc.SelectNodes("/Components/Component"))
			{
				// The assembly path is relative to the program folder. A missing assembly or class
				// throws, because GetType is called with throwOnError true, and that stops the
				// loop; entries added before the failure stay.
				Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, node.GetAttribute("Assembly")));
				int max;
				// A missing or non-numeric MaxInstances becomes int.MaxValue, which in effect
				// means no limit.
				var entry = new ComponentEntry(node.GetAttribute("ID"), assembly.GetType(node.GetAttribute("Class"), true),
					int.TryParse(node.GetAttribute("MaxInstances"), out max) ? max : int.MaxValue)
				{
					// The flags are set only by the exact lower-case text "true". A missing
					// attribute reads as an empty string, so ToUpperInvariant does not throw, and
					// callers can compare PassParamsToExisting against upper-case values.
					IsSingleton = node.GetAttribute("IsSingleton") == "true",
					PassParamsToExisting = node.GetAttribute("PassParamsToExisting").ToUpperInvariant(),
					AdditionalParameters = node.GetAttribute("AdditionalParameters"),
					HasInstrumentAsParameters = node.GetAttribute("HasInstrumentAsParameters") == "true"
				};
				// The key is the ID, held as Instances.Type. A duplicate ID replaces the earlier
				// entry.
				lock (_entries)
					_entries[entry.Instances.Type] = entry;
			}
		}

		public List<ExecutingComponentEntry> GetAllExecutingComponents()
		{
			var all = new List<ExecutingComponentEntry>();
			lock (_entries)
				foreach (ComponentEntry entry in _entries.Values)
					all.AddRange(entry.Instances);
			return all;
		}

		public void ClearAllExecutingComponents()
		{
			// Iterates a snapshot, so Remove can change the live lists during the loop; each
			// entry's Type is its component ID, which finds its owning component again.
			foreach (ExecutingComponentEntry executing in GetAllExecutingComponents())
				this[executing.Type].Instances.Remove(executing);
		}

		public ExecutingComponentEntry FindExecutingComponent(IL2DotNetLauncherPlugin plugin)
		{
			// Matches by plugin reference and returns null when no running entry holds that
			// plugin.
			return GetAllExecutingComponents().Find(e => e.Handle == plugin);
		}
	}

	public class ComponentEntry
	{
		private readonly Type _type;

		public ComponentEntry(string id, Type type, int maxInstances)
		{
			Instances = new ExecutingComponentList(id);
			_type = type;
			// OriginalMaxInstances keeps the configured limit, while MaxInstances can be changed
			// later.
			MaxInstances = OriginalMaxInstances = maxInstances;
		}

		public ExecutingComponentList Instances { get; }
		public int MaxInstances { get; set; }
		public int OriginalMaxInstances { get; }
		/// <summary>
		/// For example, with MaxInstances 1 and one running instance, 1 &lt; 1 is false, so no
		/// further instance is allowed.
		/// </summary>
		public bool CanAddInstance => Instances.Count < MaxInstances;
		public bool IsSingleton { get; set; }
		public string PassParamsToExisting { get; set; }
		public string AdditionalParameters { get; set; }
		public bool HasInstrumentAsParameters { get; set; }

		public IL2DotNetLauncherPlugin createPlugin()
		{
			return (IL2DotNetLauncherPlugin)Activator.CreateInstance(_type);
		}

		public IL2DotNetLauncherPlugin createPlugin(UserControl control)
		{
			// The type needs a constructor that takes the control; otherwise Activator throws
			// MissingMethodException.
			return (IL2DotNetLauncherPlugin)Activator.CreateInstance(_type, control);
		}
	}

	public class ExecutingComponentList : IEnumerable<ExecutingComponentEntry>
	{
		private readonly List<ExecutingComponentEntry> _list = new List<ExecutingComponentEntry>();

		internal ExecutingComponentList(string type)
		{
			Type = type;
		}

		internal string Type { get; }

		public int Count
		{
			get { lock (_list) return _list.Count; }
		}

		public ExecutingComponentEntry this[string dataID]
		{
			get
			{
				if (dataID == null)
					return null;
				lock (_list)
					return _list.Find(e => e.Handle.DataID == dataID);
			}
		}

		public void Add(string launchDetails, IL2DotNetLauncherPlugin plugin)
		{
			var entry = new ExecutingComponentEntry(plugin, Type) { LaunchDetails = launchDetails };
			var form = plugin as Form;
			if (form != null)
				form.FormClosing += (sender, e) => entry.Closing = !e.Cancel;
			lock (_list)
				_list.Add(entry);
		}

		// Takes the entry off the books and closes its window when that is still open.
		public void Remove(ExecutingComponentEntry entry)
		{
			lock (_list)
				_list.Remove(entry);
			var form = entry.Handle as Form;
			if (form != null && !form.IsDisposed && !entry.Closing)
			{
				// Close is marshalled to the form's own thread when Remove is called from another
				// thread.
				if (form.InvokeRequired)
					form.Invoke(new MethodInvoker(form.Close));
				else
					form.Close();
			}
		}

		public IEnumerator<ExecutingComponentEntry> GetEnumerator()
		{
			lock (_list)
				return new List<ExecutingComponentEntry>(_list).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ExecutingComponentEntry
	{
		public ExecutingComponentEntry(IL2DotNetLauncherPlugin handle, string type)
		{
			Handle = handle;
			Type = type;
		}

		public IL2DotNetLauncherPlugin Handle { get; }
		public string Type { get; }
		public string LaunchDetails { get; set; }
		internal bool Closing { get; set; }
	}
}
