/*
 * Small contracts that plugins and controls implement: handing out a control for grouping,
 * carrying plugin parameters or a component type, and being told that instrument versions changed.
 */
using L2.GeneralFunctionLibrary.Launcher;

namespace L2.GeneralFunctionLibrary.Interfaces
{
	/// <summary>
	/// Has no members; it only marks a type.
	/// </summary>
	public interface IL2AttachedIEControl
	{
	}

	public interface IL2GroupablePlugin
	{
		object GetControl();
	}

	public interface IL2GroupablePluginCtrl
	{
		string ComponentType { get; set; }
		PluginParameters PParams { get; }
	}

	public interface IL2ComponentType
	{
		string ComponentType { set; }
	}

	public interface IL2DynamicUpdateSubscriber
	{
		void OnInstrumentVersionChanged();
	}

	public interface IUpdateParams
	{
		PluginParameters UpdateParams { set; }
	}
}
