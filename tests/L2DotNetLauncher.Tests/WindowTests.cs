/*
 * Drives the running launcher's window handling: hiding and showing screens, tidying them left or
 * bottom-left and putting them back, saving and applying a named layout, reopening a closed screen
 * where it was, focus lookups and instance limits, attached charts following their screen's
 * symbol, plugin options, venue mapping and version details. Form state is read through OnUi.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using L2.Business;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.Launcher;
using L2.Stubs;
using Xunit;

namespace L2DotNetLauncher.Tests
{
	[Collection("launcher")]
	public class WindowTests
	{
		private readonly LauncherFixture _app;

		public WindowTests(LauncherFixture app)
		{
			_app = app;
		}

		/// <summary>
		/// Every executing component's handle is cast to a Form in the order the component database
		/// returns them; the index 1 checks below rely on that order.
		/// </summary>
		private static Form[] Forms => ComponentEntryDB.Instance.GetAllExecutingComponents().Select(e => (Form)e.Handle).ToArray();

		/// <summary>
		/// Runs the tidy action first, then reads every form's location, so the array shows the
		/// positions after the action.
		/// </summary>
		private Point[] Tidy(Action tidy)
		{
			tidy();
			return _app.OnUi(() => Forms.Select(f => f.Location).ToArray());
		}

		[Fact]
		public void HideAllAndShowAll()
		{
			_app.Run("hideall", null);
			Assert.All(_app.OnUi(() => Forms), f => Assert.False(f.Visible));
			_app.Run("showall", null);
			Assert.All(_app.OnUi(() => Forms), f => Assert.True(f.Visible));
		}

		[Fact]
		public void TidiedScreensAreMovedAndPutBack()
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			Point[] before = Tidy(() => { });
			Point[] left = Tidy(_app.Launcher.MoveAllFormsToLeft);
			// Moving left puts the second form at the working area's left edge, just below the
			// space kept at the top for the container, and leaves the first form where it was.
			Assert.Equal(new Point(area.Left, area.Top + DotNetLauncherWindowDictionary.TopSpaceForContainer), left[1]);
			Assert.Equal(before[0], left[0]);
			// Restoring gives back exactly the locations read before the move, here and again
			// after the bottom-left move.
			Assert.Equal(before, Tidy(_app.Launcher.RestorePositionsOfAllForms));
			Tidy(_app.Launcher.MoveAllFormsToBottomLeft);
			Assert.Equal(area.Bottom, _app.OnUi(() => Forms[1].Bottom));
			Assert.Equal(before, Tidy(_app.Launcher.RestorePositionsOfAllForms));
		}

		[Fact]
		public void AppliedLayoutBringsBackItsScreensClosesTheOthersAndTheToolbarLoadsItsOwn()
		{
			ComponentScreen equities = _app.Opens("EquitiesForm", "L2Screen", "BARC.L");
			var bounds = new Rectangle(40, 300, 350, 210);
			_app.OnUi(() => equities.Bounds = bounds);
			// The layout is saved while the equities screen holds BARC.L at the new bounds, and
			// the history is captured at the same point.
			_app.OnUi(() => { _app.Launcher.SaveLayout("mine"); return true; });
			string history = String.Join(",", _app.Toolbar.GetHistoryList("Level2").Select(h => h.Symbol));
			_app.Opens("FX_NEW", "L2Screen", "GBPUSD");
			_app.OnUi(() => { equities.Close(); return true; });
			_app.OnUi(() => { _app.Launcher.ApplyLayout("mine"); return true; });
			// Applying "mine" closes FX_NEW, which the layout lacks, reopens the equities screen
			// with its symbol and bounds, leaves the Level2 history as it was when saved, and
			// keeps a single trade book.
			Assert.Empty(LauncherFixture.Screens("FX_NEW"));
			ComponentScreen restored = LauncherFixture.Screens("EquitiesForm").Single();
			Assert.Equal("BARC.L", restored.DataID);
			Assert.Equal(bounds, _app.OnUi(() => restored.Bounds));
			Assert.Equal(history, String.Join(",", _app.Toolbar.GetHistoryList("Level2").Select(h => h.Symbol)));
			Assert.Single(LauncherFixture.Screens("TRADEBOOK"));
		}

		[Fact]
		public void ScreenClosedByItsUserLeavesTheBooksAndTheNextOpensWhereItWas()
		{
			ComponentScreen first = _app.Opens("TradeHistory", "TradeHistory", "a");
			_app.OnUi(() => first.Location = new Point(333, 222));
			_app.OnUi(() => { first.Close(); return true; });
			Assert.Empty(LauncherFixture.Screens("TradeHistory"));
			_app.Run("TradeHistory", "b");
			_app.Run("TradeHistory", "c");
			// The user-closed screen leaves no entry behind; the next opens at its last place
			// (333, 222) and the one after is offset by 20 each way to (353, 242).
			Assert.Equal(new[] { new Point(333, 222), new Point(353, 242) },
				_app.OnUi(() => LauncherFixture.Screens("TradeHistory").Select(s => s.Location).ToArray()));
		}

		[Fact]
		public void FocusExecutingPluginsAndInstanceLimits()
		{
			Assert.True(_app.Launcher.SetFocusToExistingComponent("DICTIONARY_VIEWER", ""));
			// Focus is found only for an existing alias under its exact instance key, here the
			// empty one.
			Assert.False(_app.Launcher.SetFocusToExistingComponent("DICTIONARY_VIEWER", "other"));
			Assert.False(_app.Launcher.SetFocusToExistingComponent("NOSUCH", ""));
			Assert.Single(_app.Launcher.GetExecutingPlugins("POSITIONS"));
			Assert.Null(_app.Launcher.GetExecutingPlugins("NOSUCH"));
			_app.Opens("AUTO_TRADE_CLIENT", "AutoTradeClient", null);
			// Running AutoTradeClient again still leaves one screen.
			_app.Run("AutoTradeClient", null);
			Assert.Single(LauncherFixture.Screens("AUTO_TRADE_CLIENT"));
			_app.Opens("REUTERSFUNDA", "REUTERSFUNDA", "a");
			_app.Launcher.UpdateMaxInstances(1, "REUTERSFUNDA");
			// With the limit at 1 and one instance open, running with "b" opens nothing new.
			_app.Run("REUTERSFUNDA", "b");
			Assert.Single(LauncherFixture.Screens("REUTERSFUNDA"));
			// The test expects int.MinValue to lift the limit, so the same run then opens a second
			// screen.
			_app.Launcher.UpdateMaxInstances(int.MinValue, "REUTERSFUNDA");
			_app.Run("REUTERSFUNDA", "b");
			Assert.Equal(2, LauncherFixture.Screens("REUTERSFUNDA").Count);
		}

		[Fact]
		public void AttachedTickChartFollowsItsScreensNewSymbol()
		{
			_app.Opens("EquitiesForm", "L2Screen", "VOD.L");
			InstrumentDefinitionClass vod;
			InstrumentDefinitionService.Instance.GetInstrument("VOD.L", out vod);
			ComponentScreen chart = _app.Opens("CHROMIUM_CTRL", "TickChartAttached", new object[] { vod, Point.Empty, "", Size.Empty });
			// Moving the equities screen from VOD.L to BARC.L rewrites the attached chart's data
			// ID with the new symbol without its suffix and updates the stored instance details.
			_app.Launcher.UpdateComponentLaunchDetails("EquitiesForm", "VOD.L", "BARC.L");
			Assert.Contains("<SYMBOL>BARC</SYMBOL>", chart.DataID);
			Assert.Equal("BARC.L", ComponentEntryDB.Instance["EquitiesForm"].Instances.Single().LaunchDetails);

			// Relinking the chart by its data ID, while its old symbol also has news, links the chart.
			string news = "<DOC><TYPE>ReutersNews</TYPE><SYMBOL>BARC.L</SYMBOL></DOC>";
			_app.OnUi(() => _app.Launcher.CreateComponent("CHROMIUM_CTRL", new object[] { news, "BARC.L", Point.Empty, "", Size.Empty }));
			_app.OnUi(() => _app.Launcher.CreateComponent("CHROMIUM_CTRL", new object[] { chart.DataID, "VOD.L", Point.Empty, "BARC.L", Size.Empty }));
			_app.Launcher.UpdateComponentLaunchDetails("EquitiesForm", "VOD.L", "VOD.L");
			// Closing the equities screen takes the attached chart with it, leaving only the news
			// screen.
			LauncherFixture.CloseAll("EquitiesForm");
			Assert.Equal(news, LauncherFixture.Screens("CHROMIUM_CTRL").Single().DataID);
		}

		/// <summary>
		/// A minimal plugin whose option callback stores the name and value it was given in Told.
		/// </summary>
		private class Options : IL2PluginConfig
		{
			public string Told;
			public IL2LocalConfigRepositoryPluginHandle ConfigurationOptions { get; } = new PluginConfigOptions();
		}

		[Fact]
		public void PluginOptionsVenuesAndVersion()
		{
			var plugin = new Options();
			plugin.ConfigurationOptions.AddConfigOption("COLOUR", "blue", (name, value) => plugin.Told = name + "=" + value);
			_app.Launcher.RegisterPluginDirect(plugin);
			// Registering hands the option's name and value to its callback and puts the option
			// into the central repository; unregistering takes it out.
			Assert.Equal("COLOUR=blue", plugin.Told);
			Assert.Equal("blue", CentralConfigOptionRepository.Instance.GetOption("COLOUR"));
			_app.Launcher.UnRegisterPluginDirect(plugin);
			Assert.Null(CentralConfigOptionRepository.Instance.GetOption("COLOUR"));
			var other = new Options();
			other.ConfigurationOptions.AddConfigOption("COLOUR", "red", null);
			_app.Launcher.RegisterPluginDirect(plugin);
			_app.Launcher.RegisterPluginDirect(other);
			_app.Launcher.UnRegisterPluginDirect(plugin);
			// With two plugins holding the same name, removing the first keeps the option, still
			// at the first value blue rather than red.
			Assert.Equal("blue", CentralConfigOptionRepository.Instance.GetOption("COLOUR"));
			_app.Launcher.UnRegisterPluginDirect(other);
			// With every test plugin gone, the launcher's own options hold just LastSelectedVenue.
			Assert.Equal("LastSelectedVenue", _app.Launcher.ConfigurationOptions.Options.Single().Name);

			// Looks up a definition by symbol and returns the symbol the launcher maps it to for
			// the given venue override.
			Func<string, string, string> venue = (symbol, over) =>
			{
				InstrumentDefinitionClass def;
				InstrumentDefinitionService.Instance.GetInstrument(symbol, out def);
				return ((InstrumentDefinitionClass)_app.Launcher.GetVenueifiedInstrument(def, over)).Symbol;
			};
			// With no override a venue node maps to its parent; Hybrid picks the SOR node, CHIX
			// the .CHI node, an unknown venue leaves the symbol, and a symbol without venue nodes
			// stays as it is.
			Assert.Equal("VOD.L", venue("VOD.CHI", null));
			Assert.Equal("VOD.SOR", venue("VOD.L", "Hybrid"));
			Assert.Equal("VOD.CHI", venue("VOD.L", "CHIX"));
			Assert.Equal("VOD.L", venue("VOD.L", "NOWHERE"));
			Assert.Equal("GBPUSD", venue("GBPUSD", "Hybrid"));
			Assert.Null(_app.Launcher.GetVenueifiedInstrument("VOD.L", null));

			Assert.Matches(@"^\d+\.\d+", _app.Launcher.VersionNumber);
			// The patcher is expected in the application base directory.
			Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2Patcher.exe"), _app.Launcher.PatcherLocation);
		}
	}
}
