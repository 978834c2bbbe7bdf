/*
 * Tests the launcher's commands end to end against one running program, shared through the
 * "launcher" collection fixture. Each test runs a command with a parameter through
 * LauncherFixture.Run or Opens on the toolbar's GUI thread. It then checks which component screen
 * opened, its DataID or how ComponentScreen.Describe renders the parameter the screen received,
 * and sometimes the toolbar's history lists. Opens first closes the screens of the expected id, so
 * a check sees only the screen just opened, while history lists, placed orders and other screens
 * carry over between tests. Tests that rewrite User.xml or the instrument database file restore it
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using L2.Business;
using L2.Business.Hedging;
using L2.Business.OrderManager;
using L2.Business.Positions;
using L2.Business.Positions.Updates;
using L2.Business.TradeBook.DataModel;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.Utilities;
using L2.Stubs;
using Xunit;

namespace L2DotNetLauncher.Tests
{
	[Collection("launcher")]
	public class CommandTests
	{
		private readonly LauncherFixture _app;

		public CommandTests(LauncherFixture app)
		{
			_app = app;
		}

		/// <summary>
		/// The result of GetInstrument is ignored; the helper hands back whatever definition the
		/// service put in the out parameter.
		/// </summary>
		private static InstrumentDefinitionClass Def(string symbol)
		{
			InstrumentDefinitionClass def;
			InstrumentDefinitionService.Instance.GetInstrument(symbol, out def);
			return def;
		}

		/// <summary>
		/// A list parameter is joined with "|", so a screen given several parts is checked in one
		/// string, e.g. "VOD.L|Limit|Market|AtBest|FillOrKill".
		/// </summary>
		private string Shows(string id, string command, object parameter)
		{
			return ComponentScreen.Describe(_app.Opens(id, command, parameter).Parameter, "|");
		}

		/// <summary>
		/// GetHistoryList creates an empty list for a new name, so asking for a name never used
		/// gives an empty string rather than failing.
		/// </summary>
		private string History(string name)
		{
			return String.Join(",", _app.Toolbar.GetHistoryList(name).Select(h => h.Symbol));
		}

		// Runs with the sign-in service reporting other flags for the user.
		private void AsUser(string flag, Action test)
		{
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User.xml");
			string user = File.ReadAllText(file);
			try
			{
				// Replace only changes the exact text flag="false"; if the file already holds
				// true, or spaces the attribute otherwise, the file stays as it was.
				File.WriteAllText(file, user.Replace(flag + "=\"false\"", flag + "=\"true\""));
				// Setting the listeners up again makes the launcher take a fresh answer from the
				// sign-in service, which reads User.xml anew; the finally block does the same
				// after restoring the file, so a failing test leaves the normal user behind.
				_app.Launcher.SetupInterestListeners();
				test();
			}
			finally
			{
				File.WriteAllText(file, user);
				_app.Launcher.SetupInterestListeners();
			}
		}

		[Fact]
		public void L2ScreenOpensTheScreenOfEachInstrumentTypeAndAddsToHistory()
		{
			// DataID is the key of the parameter the screen received, so "VOD.CHI" expecting
			// "VOD.L" checks that the launcher handed the screen a different instrument from the
			// one it was given.
			Assert.Equal("VOD.L", _app.Opens("EquitiesForm", "L2Screen", "VOD.CHI").DataID);
			Assert.Equal("UKT4Q60", _app.Opens("HS_NEW", "L2Screen", "UKT4Q60").DataID);
			Assert.Equal("FFIZ6", _app.Opens("FUTURES_NEW", "L2Screen", Def("FFIZ6")).DataID);
			Assert.Equal("VOD", _app.Opens("OTC_NEW", "L2Screen", "VODX").DataID);
			Assert.Equal("VOD", _app.Opens("OTC_NEW", "L2Screen", new PositionDefinition { Symbol = "VOD" }).DataID);
			var defEx = new InstrumentDefinitionEx { Instrument = Def("VOD") };
			Assert.Same(defEx, _app.Opens("OTC_NEW", "L2Screen", defEx).Parameter);
			// The expected order is the opens above in reverse, newest first, and the VOD opened
			// three times stands once at the front.
			Assert.StartsWith("VOD,FFIZ6,UKT4Q60,VOD.L", History("Level2"));
			Assert.Contains("VOD.L", History("Level2"));
			// Unknown and empty symbols are accepted (Run gives true), yet the count of executing
			// components must stay the same, so no screen was opened for them.
			int open = ComponentEntryDB.Instance.GetAllExecutingComponents().Count;
			Assert.True(_app.Run("L2Screen", "NOSUCH"));
			Assert.True(_app.Run("L2Screen", ""));
			Assert.Equal(open, ComponentEntryDB.Instance.GetAllExecutingComponents().Count);
		}

		[Fact]
		public void HistoryBetInputAndHedgingScreens()
		{
			Assert.True(_app.Run("L2History", Def("VOD.BS")));
			// The BATS definition of VOD must put the VOD.L line, not VOD.BS, at the head of the
			// Level2 history.
			Assert.StartsWith("VOD.L,", History("Level2"));
			Assert.Equal("BARC.L", Shows("BETINPUT", "BetInput", "BARC.L"));
			var hedge = new ExposureHedgeDefinition { Symbol = "VOD.CHI" };
			Assert.Same(hedge, _app.Opens("EquitiesForm", "HedgeFromExposureL2Screen", hedge).Parameter);
			// The hedge definition passed in is itself given an instrument definition, resolved
			// from VOD.CHI to VOD.L.
			Assert.Equal("VOD.L", hedge.InstrumentDefinition.Symbol);
			Assert.False(_app.Run("HedgeFromExposureL2Screen", new ExposureHedgeDefinition { Symbol = "NOSUCH" }));
			// A null parameter is rendered by Describe as an empty string, so this checks the
			// screen opened with no parameter.
			Assert.Equal("", Shows("EXPOSURE_HEDGE_CLIENT", "ExposureHedge", null));
		}

		[Fact]
		public void BetInputAndBrightpoolUsersGetTheirOwnScreensAndBrightpoolIsRefused()
		{
			AsUser("BetInputUser", () => Assert.Equal("VOD", Shows("BETINPUT", "L2Screen", "VOD")));
			// While the Brightpool flag is set, L2Screen opens the BRIGHTPOOL screen, and each
			// command listed below must be refused.
			AsUser("BrightpoolUser", () =>
			{
				Assert.Equal("VOD", Shows("BRIGHTPOOL", "L2Screen", "VOD"));
				foreach (string command in new[] { "TickChart", "TradeReport", "TradeCorrection", "TimeAndSales", "Alert", "AutoTradeClient",
					"WatchlistPro", "Trigger", "Ticker", "ReutersNews", "MUNKEH", "ExposureHedge", "TradeHistory", "ManualOrders" })
					Assert.False(_app.Run(command, "VOD"), command);
			});
		}

		[Fact]
		public void TicketsOpenWithTheOrderForTheirInstrument()
		{
			// These orders are rendered by their own ToString, which the expected strings show as
			// type, direction, quantity, symbol, "@" and price; a bare symbol gets a zero-quantity
			// Limit Buy.
			Assert.Equal("Limit Buy 0 VOD.L @ 0", Shows("DMADealTicket", "ParentOrderTicket", "VOD.L"));
			var parent = new BaseOrder { Symbol = "VOD.L", IsParentOrder = true, Quantity = 500, Direction = EnumTypes.TradeDirection.Sell };
			Assert.Equal("Wave Sell 500 VOD.L @ 0", Shows("DMADealTicket", "WaveDealTicket", parent));
			// An order that is not marked as a parent order is refused for the wave ticket.
			Assert.False(_app.Run("WaveDealTicket", new BaseOrder { Symbol = "VOD.L" }));
			Assert.Equal("VOD.L|Limit|Market|AtBest|FillOrKill", Shows("DMADealTicket", "DotNetDealTicket", "VOD.L"));
			Assert.Equal("VOD.L|Limit|Market|AtBest|FillOrKill|100|Buy|Limit",
				Shows("DMADealTicket", "DotNetDealTicket", "DMADealTicket VOD.L 100 Buy Limit"));
			Assert.False(_app.Run("DotNetDealTicket", "GBPUSD"));
			Assert.False(_app.Run("neworder", "VOD.L"));
		}

		[Fact]
		public void AmendOrderOpensTheAmendTicketForWhatItIsGiven()
		{
			// amendorder picks the screen by the kind of object given: a book-cost update, an open
			// position, orders by instrument, off-book orders and child orders each expect their
			// own ticket.
			Assert.Equal("BARC.L", Shows("AMEND_BOOK_COST", "amendorder", new BookCostUpdate { Symbol = "BARC.L" }));
			Assert.Equal("VOD", Shows("OTC_EDIT_LEVELS", "amendorder", new OpenPositionDefinition { Symbol = "VOD" }));
			Assert.Equal("Limit Buy 10 VOD.L @ 120", Shows("DMADealTicket", "amendorder", new BaseOrder { Symbol = "VOD.L", Quantity = 10, Price = 120 }));
			Assert.Equal("Limit Buy 1 FFIZ6 @ 0", Shows("DMAFuturesAmend", "amendorder", new BaseOrder { Symbol = "FFIZ6", Quantity = 1 }));
			Assert.Equal("GBPUSD Buy", Shows("HS_NEW", "amendorder", new BaseOrder { Symbol = "GBPUSD" }));
			Assert.Equal("Limit Buy 5 VOD.L @ 0", Shows("TRADEREPORTAMEND", "amendorder", new BaseOrder { Symbol = "VOD.L", Quantity = 5, IsOffBook = true }));
			Assert.Equal("Limit Sell 7 BARC.L @ 0", Shows("DMADealTicket", "amendorder", new ChildOrder { Symbol = "BARC.L", Quantity = 7, Direction = EnumTypes.TradeDirection.Sell }));
			Assert.False(_app.Run("amendorder", new BaseOrder { Symbol = "VOD" }));
			// A share position of 300 opens the equity ticket with a Sell of 300, the opposite
			// side of the position.
			Assert.Equal("Limit Sell 300 BARC.L @ 0", Shows("DMADealTicket", "amendorder", new PositionDefinition { Symbol = "BARC.L", Quantity = 300, IsShare = true }));
			// A one-element list of contract positions is handled like its element, and the short
			// quantity of -2 gives a Buy of 2 on the futures amend ticket.
			Assert.Equal("Limit Buy 2 FFIZ6 @ 0", Shows("DMAFuturesAmend", "amendorder", new List<PositionDefinition> { new PositionDefinition { Symbol = "FFIZ6", Quantity = -2, IsContract = true } }));
			// A list of two positions is refused.
			Assert.False(_app.Run("amendorder", new List<PositionDefinition> { new PositionDefinition(), new PositionDefinition() }));
			Assert.Equal("VOD", Shows("OTC_EDIT_LEVELS", "amendorder", new WorkingOrderDefinition { Symbol = "VOD" }));
		}

		[Fact]
		public void CloseDeleteAndAuditOrders()
		{
			Assert.Equal("VOD", Shows("OTC_CLOSE_POSITION", "closeorder", new OpenPositionDefinition { Symbol = "VOD" }));
			Assert.Equal("VOD", Shows("OTC_DELETE_POSITION", "deleteorder", new List<PositionDefinition> { new PositionDefinition { Symbol = "VOD" } }));
			// Closing a Buy of 40 places a Market Sell of 40 straight away, with no ticket; the
			// last placed order is checked together with its client order id.
			Assert.True(_app.Run("closeorder", new BaseOrder { Symbol = "BARC.L", Quantity = 40, Direction = EnumTypes.TradeDirection.Buy }));
			OrderRequest placed = L2OrderManager.GetInstance().PlacedOrders.Last();
			Assert.Equal("Market Sell 40 BARC.L @ 0", placed.ToString());
			Assert.False(String.IsNullOrEmpty(placed.ClientOrderId));
			Assert.False(_app.Run("deleteorder", "BARC.L"));
			Assert.Equal("11=ORD-1\u0001", Shows("AUDIT", "Audit", "ORD-1"));
			Assert.Equal("11=ORD-2\u0001", Shows("AUDIT", "Audit", new BaseOrder { ClientOrderId = "ORD-2" }));
			Assert.False(_app.Run("Audit", 42));
		}

		[Fact]
		public void ChartsNewsAndPages()
		{
			const string vodChart = "<DOC><TYPE>TickChart</TYPE><SYMBOL>VOD</SYMBOL><GROUP>Vodafone Group DFB</GROUP><PERIOD>DFB</PERIOD><LOCALE>en_GB</LOCALE></DOC>";
			// A VOD.CHI tick chart expects the VOD chart with its group, period and locale, so the
			// request is built from the resolved instrument and not from the symbol as given.
			Assert.Equal(vodChart, Shows("CHROMIUM_CTRL", "TickChart", "VOD.CHI"));
			Assert.Contains("<SYMBOL>GB00B54QLM75</SYMBOL>", Shows("CHROMIUM_CTRL", "TickChart", "UKT4Q60"));
			Assert.Contains("<SYMBOL>VOD</SYMBOL><GROUP>Mine</GROUP><PERIOD>DFB</PERIOD>",
				Shows("CHROMIUM_CTRL", "TickChart", new PositionDefinition { Symbol = "VOD", Name = "Mine", Period = "DFB" }));
			Assert.Equal("<DOC><TYPE>TickChart</TYPE></DOC>", Shows("CHROMIUM_CTRL", "TickChart", "EmptyChart"));
			// Only the first element of the array becomes the chart document; the others follow as
			// Describe renders them, a Point as "{X=1,Y=2}".
			Assert.StartsWith(vodChart + "|VOD.L|{X=1,Y=2}|OLD|",
				Shows("CHROMIUM_CTRL", "TickChartAttached", new object[] { Def("VOD.L"), new System.Drawing.Point(1, 2), "OLD", System.Drawing.Size.Empty }));
			Assert.Equal("http://page", Shows("CHROMIUM_CTRL", "CHROMIUM_CTRL", "http://page"));
			Assert.Equal("http://funda", Shows("REUTERSFUNDA", "REUTERSFUNDA", "http://funda"));
			Assert.Equal("<DOC><TYPE>ReutersNews</TYPE><SYMBOL>VOD.L</SYMBOL></DOC>", Shows("NEWS", "ReutersNews", "VOD"));
			Assert.StartsWith("VOD.L", History("News"));
			// Time and sales for "VOD" expects VOD.L, with an empty suffix element.
			Assert.Equal("<PARAMS><SYMBOL>VOD.L</SYMBOL><SYMBOLSFX></SYMBOLSFX></PARAMS>", Shows("TIMESALES", "TimeAndSales", "VOD"));
		}

		[Fact]
		public void PlainScreens()
		{
			var order = new BaseOrder { Symbol = "VOD.L", Price = 101.5m, Direction = EnumTypes.TradeDirection.Sell };
			var trigger = new XmlDocument();
			trigger.LoadXml("<Index>FTSE</Index>");
			// Each tuple holds the expected component id, the command, its parameter and the
			// expected description; the loop below checks every row with Shows.
			var expected = new List<Tuple<string, string, object, string>>
			{
				Tuple.Create("TRIGGER", "Trigger", (object)"UKX", "<Index>UKX</Index>"),
				Tuple.Create("TRIGGER", "Trigger", (object)trigger, "<Index>FTSE</Index>"),
				Tuple.Create("TRADEBASKET", "WatchlistPro", (object)null, ""),
				Tuple.Create("AUTO_TRADE_CLIENT", "AutoTradeClient", (object)null, ""),
				Tuple.Create("ALERT_EDITNEW", "Alert", (object)order, "<OrderAlert><Symbol>VOD.L</Symbol><Price>101.5</Price><Direction>Sell</Direction></OrderAlert>"),
				Tuple.Create("ALERT_EDITNEW", "Alert", (object)"VOD.CHI", "<Symbol>VOD.L</Symbol>"),
				Tuple.Create("ALERT_EDITNEW", "Alert", (object)"NOSUCH", "<Symbol>NOSUCH</Symbol>"),
				Tuple.Create("ALERT", "Alert", (object)null, ""),
				Tuple.Create("TRADEREPORT", "TradeReport", (object)null, ""),
				Tuple.Create("PROFILES", "Profiles", (object)"mine", "mine"),
				Tuple.Create("MUNKEH2", "MUNKEH", (object)null, ""),
				Tuple.Create("TradeHistory", "TradeHistory", (object)"acc", "acc"),
				Tuple.Create("ReleaseNotes", "ReleaseNotes", (object)"notes", "notes"),
				Tuple.Create("ManualOrders", "ManualOrders", (object)"m", "m"),
				Tuple.Create("TradeBookHistory", "TradebookHistory", (object)null, ""),
				Tuple.Create("POSITIONS", "Positions", (object)null, ""),
				Tuple.Create("DICTIONARY_VIEWER", "Dictionary", (object)null, "")
			};
			foreach (var e in expected)
				Assert.Equal(e.Item4, Shows(e.Item1, e.Item2, e.Item3));
			Assert.Contains("index=\"UKX\"", Shows("TICKER", "Ticker", "UKX"));
			Assert.False(_app.Run("Ticker", 1));
			// The trade book takes its parameter as text, and its DataID is that text unchanged.
			ComponentScreen tradeBook = _app.Opens("TRADEBOOK", "TradeBook", "120,80");
			Assert.Equal("120,80", tradeBook.DataID);
			// InvokeRequired being true on the toolbar's thread shows the trade book's screen was
			// made on a GUI thread of its own.
			Assert.True(_app.OnUi(() => tradeBook.InvokeRequired));
			Assert.True(_app.Run("TradeCorrection", null));
			// The trade-correction form is not a component screen, so it is found among the
			// application's open forms by its title.
			Assert.Contains(Application.OpenForms.Cast<Form>().ToList(), f => f.Text == "Trade Correction");
			// TestApp loads the form type named in the harness from the assembly at Path and shows
			// it, which TestForm records.
			Assert.True(_app.Run("TestApp", new TestHarness { Path = typeof(TestForm).Assembly.Location, Form = typeof(TestForm).FullName }));
			Assert.True(TestForm.WasShown);
			Assert.True(_app.Run("init_done", null));
			Assert.True(InitEvent.Instance.IsInitComplete);
			Assert.False(_app.Run("NoSuchCommand", "x"));
		}

		[Fact]
		public void ScreenForTheSameDataIsBroughtForwardAndToldOfANewerVersion()
		{
			// The first running screen for the instrument is told: leave only the one that the test opens.
			LauncherFixture.CloseAll("DMADealTicket");
			_app.Opens("EquitiesForm", "L2Screen", "VOD.L");
			// Running L2Screen again for an instrument already open brings the running screen
			// forward; the single EquitiesForm shows that no second one was opened.
			Assert.True(_app.Run("L2Screen", "VOD.L"));
			Assert.Single(LauncherFixture.Screens("EquitiesForm"));
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstrumentDefinitionService.DATABASE_FILE);
			string data = File.ReadAllText(file);
			try
			{
				// The VOD.BS entry is cut down to version 9, and L2Screen is run for VOD.BS while
				// the file holds that change; the finally block restores the file.
				File.WriteAllText(file, data.Replace("Ric=\"VOD.BS\" Isin=\"GB00BH4HKS39\" Name=\"Vodafone Group (BATS)\" ShortName=\"VOD\" Version=\"2\"", "Ric=\"VOD.BS\" Version=\"9\""));
				Assert.True(_app.Run("L2Screen", "VOD.BS"));
			}
			finally
			{
				File.WriteAllText(file, data);
			}
			ComponentScreen screen = LauncherFixture.Screens("EquitiesForm").Single();
			// The running screen for VOD must have been told of the newer version, and the service
			// must keep version 9 even after the file is restored.
			Assert.NotEqual(0, screen.NewerVersionsSeen);
			Assert.Equal(9, Def("VOD.BS").nVersion);
		}
	}

	public class TestForm : Form
	{
		/// <summary>
		/// Static and never reset, so it stays true for every later check once any TestForm has
		/// been shown.
		/// </summary>
		public static bool WasShown;

		protected override void OnShown(EventArgs e)
		{
			WasShown = true;
			base.OnShown(e);
		}
	}
}
