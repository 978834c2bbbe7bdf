/*
 * Exercises the shared library singletons without opening screens: component entry lookups, layout
 * storage in the legacy config database, clamping window positions to the working area, the
 * history list, SORLookup parent and venue lookups, and the instrument version event with its
 * request-time throttle. These objects are process-wide, so the tests share their state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using L2.Business;
using L2.Business.InstrumentProviderService;
using L2.Business.SORLookupService;
using L2.GeneralFunctionLibrary;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.ComponentInterfaces;
using L2.GeneralFunctionLibrary.ConfigDatabase;
using L2.GeneralFunctionLibrary.Layout;
using Xunit;

namespace L2DotNetLauncher.Tests
{
	/// <summary>
	/// Joining the launcher collection makes xUnit run these tests one at a time with the other
	/// launcher classes, which all use the same singletons.
	/// </summary>
	[Collection("launcher")]
	public class LibraryTests
	{
		[Fact]
		public void ComponentLookUps()
		{
			Assert.Null(ComponentEntryDB.Instance["NOSUCH"]);
			ComponentEntry entry = ComponentEntryDB.Instance["POSITIONS"];
			// The instance indexer gives null for a null or unknown key; only the empty key finds
			// the single default instance.
			Assert.Null(entry.Instances[null]);
			Assert.Null(entry.Instances["other"]);
			Assert.NotNull(entry.Instances[""]);
			Assert.False(entry.CanAddInstance);
			Assert.True(ComponentEntryDB.Instance["NEWS"].CanAddInstance);
		}

		[Fact]
		public void LayoutsAreKeptByNameAndReplacedWhenUpdated()
		{
			var node = new LayoutNode("EquitiesForm", true, "<a b=\"c\">&</a>", new Rectangle(1, 2, 3, 4));
			// The test expects the second call to replace this whole list, duplicate included, so
			// Single finds one node.
			ConfigDatabaseLegacy.Instance.UpdateLayout("lib", new List<LayoutNode> { node, node });
			ConfigDatabaseLegacy.Instance.UpdateLayout("lib", new List<LayoutNode> { node });
			LayoutNode read = ConfigDatabaseLegacy.Instance.GetLayoutNodes("lib").Single();
			Assert.Equal(new object[] { node.WindowName, node.OnTop, node.Parameters, node.Bounds },
				new object[] { read.WindowName, read.OnTop, read.Parameters, read.Bounds });
			Assert.Empty(ConfigDatabaseLegacy.Instance.GetLayoutNodes("nosuch"));
			ConfigDatabaseLegacy.Instance.UpdateLayout("Bob's", new List<LayoutNode> { node });
			Assert.Single(ConfigDatabaseLegacy.Instance.GetLayoutNodes("Bob's"));
		}

		[Fact]
		public void LocationsAreKeptInsideTheWorkingArea()
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			// For a 300x200 window at (-500, 5000), x is pulled in to the left edge and y up to
			// Bottom - 200, so the whole window fits.
			Assert.Equal(new Point(area.Left, area.Bottom - 200), LocationValidator.GetVisiblePoint(300, 200, new Point(-500, 5000)));
			// Only the off-screen parts move: x = Right - 10 becomes Right - 300 so all 300 pixels
			// fit, and y = -40 is brought to Top.
			Assert.Equal(new Point(area.Right - 300, area.Top), LocationValidator.GetVisiblePointRetainValid(300, 200, new Point(area.Right - 10, -40)));
			Assert.Equal(new Point(20, 30), LocationValidator.GetVisiblePointRetainValid(300, 200, new Point(20, 30)));
		}

		[Fact]
		public void HistoryListHoldsMostRecentFirstAndOneItemASymbol()
		{
			var list = new HistoryList();
			list.Add(new HistoryItem("A", "X"));
			list.Add(new HistoryItem("B", "X"));
			list.Add(new HistoryItem("A", "Y"));
			// A/Y replaces the older A/X rather than adding a second A, and as the newest entry it
			// comes before B/X.
			Assert.Equal("AY,BX", String.Join(",", list.Select(h => h.Symbol + h.SymbolSfx)));
		}

		[Fact]
		public void SorLookUps()
		{
			SORLookup sor = SORLookup.Instance;
			// A venue node maps to its parent, while a parent or an unknown symbol gives an empty
			// string, not null.
			Assert.Equal(new[] { "VOD.L", "", "" }, new[] { sor.GetParent("VOD.CHI"), sor.GetParent("VOD.L"), sor.GetParent("NOSUCH") });
			Assert.Equal(new[] { "VOD.L", "VOD.CHI", "VOD.BS", "VOD.SOR" }, sor.GetNodes("VOD.L"));
			Assert.Equal("VOD.BS", sor.GetInstrumentDefinitionForNodeWithSymbolSfx("VOD.L", "BATE").Symbol);
			Assert.Null(sor.GetInstrumentDefinitionForNodeWithSymbolSfx("VOD.L", "NOWHERE"));
			Assert.Equal("VOD.SOR", sor.GetSmartInstrumentDefinition("VOD.L").Symbol);
			Assert.Equal("VOD.L", sor.SymbolObjectToParentInstrument("VOD.CHI").Symbol);
			Assert.Equal("VOD", sor.SymbolObjectToParentInstrument("VOD").Symbol);
			Assert.Null(sor.SymbolObjectToParentInstrument("NOSUCH"));
			// The flag decides whether a bare symbol is mapped to its parent RIC; a non-string
			// argument such as 42 gives null.
			Assert.Equal(new[] { "VOD.L", "VOD", "VOD.L", null },
				new[] { sor.SymbolObjectToParentRIC("VOD", true), sor.SymbolObjectToParentRIC("VOD", false), sor.SymbolObjectToParentRIC("VOD.CHI", false), sor.SymbolObjectToParentRIC(42, true) });
		}

		[Fact]
		public void VersionRequestRaisesTheEventOnlyForANewerVersionAndIsThrottled()
		{
			var changed = new List<string>();
			EventHandler<InstrumentVersionChangedEventArgs> handler = (s, e) => changed.AddRange(e.ChangedSymbols);
			InstrumentDefinitionService.Instance.InstrumentVersionChanged += handler;
			try
			{
				InstrumentDefinitionVersion_Requester.CreateInstance(new InstrumentVersionRequest("GBPUSD", "", "1")).RequestData();
				InstrumentDefinitionVersion_Requester.CreateInstance(new InstrumentVersionRequest("NOSUCH", "", "1")).RequestData();
				// Asking with version "1" raises nothing, nor does an unknown symbol; only the
				// request with "0" reports GBPUSD as changed.
				Assert.Empty(changed);
				InstrumentDefinitionVersion_Requester.CreateInstance(new InstrumentVersionRequest("GBPUSD", "", "0")).RequestData();
				Assert.Equal(new[] { "GBPUSD" }, changed);
			}
			finally
			{
				// Removing the handler in finally stops the shared service writing into this list
				// after the test, even when an assertion fails.
				InstrumentDefinitionService.Instance.InstrumentVersionChanged -= handler;
			}
			var times = new InstrumentRequestTimeDB();
			// A fresh request-time store wants a request for every symbol; recording one stops
			// further requests for that symbol only.
			Assert.True(times.IsRequestRequiredForInstrument("GBPUSD"));
			times.UpdateRequestTimeForInstrument("GBPUSD");
			Assert.False(times.IsRequestRequiredForInstrument("GBPUSD"));
			Assert.True(times.IsRequestRequiredForInstrument("FFIZ6"));
		}
	}
}
