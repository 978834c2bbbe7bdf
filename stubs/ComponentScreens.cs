// Stand-in for the maker's component screens, which are other products: one generic screen that shows
// its component id and the parameters it was given, the browser control (CHROMIUM_CTRL) built on it,
// and the main toolbar (MAIN_WINDOW) that sends the launcher's commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using L2.Business;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.ComponentInterfaces;
using L2.GeneralFunctionLibrary.ConfigDatabase;
using L2.GeneralFunctionLibrary.Interfaces;
using L2.GeneralFunctionLibrary.Launcher;
using L2.GeneralFunctionLibrary.Layout;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.Stubs
{
	public class ComponentScreen : Form, IL2DotNetLauncherPlugin2, IL2DynamicUpdateSubscriber, IL2ComponentType
	{
		// A label, as Mono's X11 driver keeps one caret for all GUI threads and the trade book's screens run on their own.
		private readonly Label _view = new Label { Dock = DockStyle.Fill };
		private PluginParameters _pluginParam;
		private string _componentType;

		public ComponentScreen()
		{
			Size = new Size(420, 220);
			Controls.Add(_view);
		}

		public event EventHandler PluginClosed;

		public object Parameter { get; private set; }
		public int NewerVersionsSeen { get; private set; }
		public string ComponentType
		{
			get { return _componentType; }
			set
			{
				_componentType = Text = value;
				ShowParameters();
			}
		}
		public string DataID => Key(Parameter);
		public string PersistantObjectData => DataID;
		public virtual bool RepositionAllowed => true;
		public bool RestoreLocationAfterShutdown => true;
		public bool RestoreSizeAfterShutdown => true;

		public PluginParameters PluginParam
		{
			get { return _pluginParam; }
			set
			{
				_pluginParam = value;
				Parameter = Parameter ?? value?.Parameters;
				ShowParameters();
			}
		}

		public PluginParameters CreatePluginParams(object o, string additional)
		{
			Parameter = o;
			return new PluginParameters(Describe(o, " ") + additional);
		}

		public void UpdateParams(object o)
		{
			Parameter = o;
			ShowParameters();
		}

		public void OnInstrumentVersionChanged()
		{
			NewerVersionsSeen++;
			_view.Text += Environment.NewLine + "A newer version of the instrument has arrived.";
		}

		// A definition by its symbol, an order by symbol and direction, a list element by element.
		public static string Describe(object o, string separator)
		{
			var defEx = o as InstrumentDefinitionEx;
			var list = o as IEnumerable;
			if (o == null || o is string)
				return (string)o ?? String.Empty;
			if (defEx != null)
				return Describe(defEx.Instrument, separator);
			if (list != null)
			{
				var items = new List<string>();
				foreach (object item in list)
					items.Add(Describe(item, separator));
				return String.Join(separator, items);
			}
			var symbol = o.GetType().GetProperty("Symbol");
			if (symbol == null || o.GetType().GetMethod("ToString").DeclaringType != typeof(object))
				return o.ToString();
			var direction = o.GetType().GetProperty("Direction");
			return symbol.GetValue(o, null) + (direction != null ? " " + direction.GetValue(o, null) : String.Empty);
		}

		// The instrument's symbol when launched with one, else the text parameter.
		private static string Key(object o)
		{
			if (o is IEnumerable && !(o is string))
			{
				foreach (object item in (IEnumerable)o)
					return Key(item);
				return String.Empty;
			}
			return Describe(o, " ");
		}

		private void ShowParameters()
		{
			_view.Text = ComponentType + Environment.NewLine + Describe(Parameter, Environment.NewLine);
		}

		// Win32 hands a change of a window to the thread that owns it; Mono's X11 driver does not, so the screen does.
		private void OnOwnThread(MethodInvoker change)
		{
			if (InvokeRequired)
				Invoke(change);
			else
				change();
		}

		protected override void SetVisibleCore(bool value)
		{
			OnOwnThread(() => base.SetVisibleCore(value));
		}

		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
		{
			OnOwnThread(() => base.SetBoundsCore(x, y, width, height, specified));
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			PluginClosed?.Invoke(this, EventArgs.Empty);
		}
	}

	public class AttachedBrowserScreen : ComponentScreen, IL2AttachedIEControl
	{
	}

	public class ToolbarScreen : ComponentScreen, IHistoryListManager, IL2DotNetLauncherPlugin3
	{
		private readonly Dictionary<string, HistoryList> _histories = new Dictionary<string, HistoryList>();
		private readonly TextBox _command = new TextBox { Width = 160 };
		private readonly TextBox _parameter = new TextBox { Width = 160 };
		private readonly ComboBox _history = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly Label _result = new Label { AutoSize = true };

		public ToolbarScreen()
		{
			var run = new Button { Text = "Run" };
			var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
			bar.Controls.AddRange(new Control[] { new Label { Text = "Command", AutoSize = true }, _command,
				new Label { Text = "Parameter", AutoSize = true }, _parameter, run, _history, _result });
			Controls.Add(bar);
			Size = new Size(1000, 140);
			AcceptButton = run;
			run.Click += (s, e) => _result.Text = L2Application.GetCommands().Action(_command.Text.Trim(),
				_parameter.Text.Length == 0 ? null : _parameter.Text) ? "Done" : "Refused";
			_history.DropDown += (s, e) => ShowHistory();
			LoadToolbarLayout(LayoutNode.LAST_USED_LAYOUT_NAME);
		}

		public override bool RepositionAllowed => false;

		public HistoryList GetHistoryList(string name)
		{
			HistoryList list;
			lock (_histories)
			{
				if (!_histories.TryGetValue(name, out list))
					_histories[name] = list = new HistoryList();
			}
			return list;
		}

		private void ShowHistory()
		{
			_history.Items.Clear();
			lock (_histories)
			{
				foreach (KeyValuePair<string, HistoryList> list in _histories)
					lock (list.Value.SyncRoot)
						foreach (HistoryItem item in list.Value)
							_history.Items.Add(list.Key + ": " + item.Symbol + " " + item.SymbolSfx);
			}
		}

		private static string LayoutFile(string name)
		{
			return Path.Combine(ConfigDatabaseLegacy.UserFolder, "Toolbar." + name + ".txt");
		}

		// The toolbar's own layout is its history lists.
		public void SaveToolbarLayout(string name)
		{
			var lines = new List<string>();
			lock (_histories)
				foreach (KeyValuePair<string, HistoryList> list in _histories)
					foreach (HistoryItem item in list.Value)
						lines.Add(String.Join("\t", list.Key, item.Symbol, item.SymbolSfx, item.ShortName));
			File.WriteAllLines(LayoutFile(name), lines);
		}

		public void LoadToolbarLayout(string name)
		{
			if (!File.Exists(LayoutFile(name)))
				return;
			lock (_histories)
				_histories.Clear();
			string[] lines = File.ReadAllLines(LayoutFile(name));
			Array.Reverse(lines);
			foreach (string line in lines)
			{
				string[] f = line.Split('\t');
				GetHistoryList(f[0]).Add(new HistoryItem(f[1], f[2], f[3].Length == 0 ? null : f[3]));
			}
		}

		public void OnApplicationShutdown()
		{
			Logger.Log(LogLevel.INFO, "Toolbar told of the application's shutdown");
		}

		// Closing the toolbar while it is on the launcher's books (not closed by the launcher) shuts the application down.
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (ComponentEntryDB.Instance.FindExecutingComponent(this) != null)
				L2Application.GetCommands().Action("Shutdown", null);
			base.OnFormClosed(e);
		}
	}
}
