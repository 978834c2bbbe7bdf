/*
 * Declares the contracts between the launcher and its plug-in screens, and the shared store of
 * their settings. A plug-in that offers options lists them on a PluginConfigOptions through
 * AddConfigOption. CentralConfigOptionRepository.RegisterPlugin then reads that list, settles one
 * value per option name across all registered plug-ins and hands each value to the option's
 * callback. UnRegisterPlugin drops the values that no remaining plug-in names. L2Application
 * forwards each of its calls to the one Provider, which has to be set before any of them is made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace L2.GeneralFunctionLibrary.Launcher
{
	public interface IL2DotNetLauncherPlugin
	{
		string DataID { get; }
		bool RepositionAllowed { get; }
		bool RestoreLocationAfterShutdown { get; }
		bool RestoreSizeAfterShutdown { get; }
		PluginParameters PluginParam { get; set; }
		event EventHandler PluginClosed;
		Point Location { get; }
	}

	public interface IL2DotNetLauncherPlugin2 : IL2DotNetLauncherPlugin
	{
		void UpdateParams(object o);
		string PersistantObjectData { get; }
		PluginParameters CreatePluginParams(object o, string additional);
	}

	public interface IL2DotNetLauncherPlugin3
	{
		void OnApplicationShutdown();
		void SaveToolbarLayout(string name);
		void LoadToolbarLayout(string name);
	}

	public interface IL2DotNetLauncherPlugin4
	{
		void SaveLayout();
	}

	public interface IL2ApplicationCommands
	{
		bool Action(string strAction, object o);
	}

	public interface IL2ApplicationServicesProvider
	{
		IL2DotNetLauncherPlugin CreateComponent(string componentID, string pluginParams);
		void CreateTradeCorrectionForm();
		void SaveLayout(string name);
		IL2ApplicationCommands GetCommands();
	}

	public interface IL2PluginConfig
	{
		IL2LocalConfigRepositoryPluginHandle ConfigurationOptions { get; }
	}

	public delegate void ConfigOptionCallback(string optionName, string newValue);

	public class ConfigOption
	{
		public string Name;
		public string DefaultValue;
		public ConfigOptionCallback Callback;
	}

	public interface IL2LocalConfigRepositoryPluginHandle
	{
		void AddConfigOption(string name, string defaultValue, ConfigOptionCallback callback);
		List<ConfigOption> Options { get; }
	}

	public class PluginConfigOptions : IL2LocalConfigRepositoryPluginHandle
	{
		public List<ConfigOption> Options { get; } = new List<ConfigOption>();

		public void AddConfigOption(string name, string defaultValue, ConfigOptionCallback callback)
		{
			Options.Add(new ConfigOption { Name = name, DefaultValue = defaultValue, Callback = callback });
		}
	}

	// Holds the value of every option that a registered plug-in offers, and tells the plug-in each value.
	public class CentralConfigOptionRepository
	{
		/// <summary>
		/// Values are kept by option name alone, so plug-ins that offer the same name share one
		/// value; this dictionary is also the lock that guards _plugins.
		/// </summary>
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
		private readonly Dictionary<IL2PluginConfig, List<string>> _plugins = new Dictionary<IL2PluginConfig, List<string>>();

		public static CentralConfigOptionRepository Instance { get; } = new CentralConfigOptionRepository();

		public void RegisterPlugin(IL2PluginConfig plugin)
		{
			var names = new List<string>();
			foreach (ConfigOption option in plugin.ConfigurationOptions.Options)
			{
				string value;
				lock (_values)
				{
					// A name already held keeps its value, and the plug-in's default is used only
					// for a new name: if one plug-in registered "Theme" with default "Dark" and a
					// second offers "Theme" with "Light", the second's callback gets "Dark".
					if (!_values.TryGetValue(option.Name, out value))
						_values[option.Name] = value = option.DefaultValue;
					names.Add(option.Name);
				}
				// The callback runs outside the lock, so other threads wait only for the
				// dictionary work and not for the plug-in's handling of the value.
				option.Callback?.Invoke(option.Name, value);
			}
			// Registering the same plug-in again replaces its list of names rather than adding to
			// it.
			lock (_values)
				_plugins[plugin] = names;
		}

		public void UnRegisterPlugin(IL2PluginConfig plugin)
		{
			lock (_values)
			{
				List<string> names;
				if (!_plugins.TryGetValue(plugin, out names))
					return;
				// The plug-in is removed before the check below, so its own list does not keep its
				// names alive; a value goes only when no other registered plug-in lists that name.
				_plugins.Remove(plugin);
				foreach (string name in names)
					if (!_plugins.Values.Any(other => other.Contains(name)))
						_values.Remove(name);
			}
		}

		public string GetOption(string name)
		{
			string value;
			lock (_values)
				return _values.TryGetValue(name, out value) ? value : null;
		}
	}

	public class PluginParameters
	{
		public PluginParameters(string parameters)
		{
			Parameters = parameters;
		}

		public string Parameters { get; }
		public int Level1Throttle { get; set; }
		public int Level2Throttle { get; set; }
	}

	// Forwards to the one services provider that the program's start hands it.
	public static class L2Application
	{
		/// <summary>
		/// Each method below calls through this without a check, so each throws
		/// NullReferenceException until it is set.
		/// </summary>
		public static IL2ApplicationServicesProvider Provider { get; set; }

		public static IL2ApplicationCommands GetCommands()
		{
			return Provider.GetCommands();
		}

		public static void SaveLayout(string name)
		{
			Provider.SaveLayout(name);
		}

		public static IL2DotNetLauncherPlugin CreateComponent(string componentID, string pluginParams)
		{
			return Provider.CreateComponent(componentID, pluginParams);
		}

		public static void CreateTradeCorrectionForm()
		{
			Provider.CreateTradeCorrectionForm();
		}
	}
}
