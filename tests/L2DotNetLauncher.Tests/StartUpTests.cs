/*
 * Drives whole launcher start-ups through the shared fixture: the first start's toolbar and
 * default layout, running a command from the toolbar, shutting down by closing the toolbar and
 * restoring the saved layout on the next start from the same folder, resetting without ending, and
 * taking over an older gzip layout file. Window lists and layouts are compared as
 * "ALIAS:parameters" entries joined by semicolons.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace L2DotNetLauncher.Tests
{
	[Collection("launcher")]
	public class StartUpTests
	{
		private readonly LauncherFixture _app;

		public StartUpTests(LauncherFixture app)
		{
			_app = app;
		}

		[Fact]
		public void FirstStartShowsToolbarAndDefaultLayoutWithTradeBookOnItsOwnThread()
		{
			foreach (string id in new[] { "MAIN_WINDOW", "TRADEBOOK", "DICTIONARY_VIEWER", "POSITIONS" })
				Assert.True(LauncherFixture.Screens(id).Single().Visible, id);
			Form tradeBook = LauncherFixture.Screens("TRADEBOOK").Single();
			// InvokeRequired being true when read inside OnUi shows the trade book's handle
			// belongs to a thread other than the one OnUi runs the check on.
			Assert.True(_app.OnUi(() => tradeBook.InvokeRequired));
			Assert.Equal("DICTIONARY_VIEWER:;MAIN_WINDOW:;POSITIONS:;TRADEBOOK:", _app.Layout("Default"));
		}

		[Fact]
		public void ToolbarRunButtonSendsItsCommand()
		{
			// The second toolbar control holds the text boxes, the first taking the command and
			// the second the symbol, plus the one Run button.
			var boxes = _app.Toolbar.Controls[1].Controls.OfType<TextBox>().ToList();
			var run = _app.Toolbar.Controls[1].Controls.OfType<Button>().Single();
			// Closing any earlier FX_NEW screens first lets Single see only the one this click
			// opens.
			LauncherFixture.CloseAll("FX_NEW");
			_app.OnUi(() =>
			{
				boxes[0].Text = "L2Screen";
				boxes[1].Text = "GBPUSD";
				run.PerformClick();
				return true;
			});
			Assert.Equal("GBPUSD", LauncherFixture.Screens("FX_NEW").Single().DataID);
		}

		[Fact]
		public void ClosingTheToolbarShutsDownSavingTheLayoutThatTheNextStartRestores()
		{
			string home = LauncherFixture.NewFolder();
			LauncherFixture first = LauncherFixture.NextStart(home);
			// Running the .CHI symbol opens the equities screen on its parent VOD.L, as the next
			// assertion checks.
			Assert.True(first.Run("L2Screen", "VOD.CHI"));
			string open = first.Windows();
			Assert.Contains("EquitiesForm:VOD.L", open);
			first.CloseToolbar();
			Assert.True(first.Ended);
			// Read as one string, the expected value says the trade book never started,
			// UsedAccounts.txt is there and running.marker is gone after shutdown.
			Assert.Equal("|False|UsedAccounts.txt|no running.marker", "|" + first.TradeBookStarted + "|" + first.UserFile("UsedAccounts.txt") + "|" + first.UserFile("running.marker"));
			Assert.Equal(open, first.Layout("LastUsed"));
			Assert.Equal("", first.Windows());
			LauncherFixture next = LauncherFixture.NextStart(home);
			Assert.Equal(open, next.Windows());
			next.CloseToolbar();
			Assert.True(next.Ended);
		}

		[Fact]
		public void ResetApplicationSavesTheLayoutAndClosesTheScreensWithoutEnding()
		{
			LauncherFixture app = LauncherFixture.NextStart(LauncherFixture.NewFolder());
			string open = app.Windows();
			app.Run("ResetApplication", null);
			Assert.Equal("", app.Windows());
			Assert.Equal(open, app.Layout("LastUsed"));
			Assert.False(app.Ended);
		}

		[Fact]
		public void OldLayoutFileIsTakenOverOnce()
		{
			string oldFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\My L2Dealer\Config Files\layout.data";
			string xml = "<windows><window alias=\"MAIN_WINDOW\" on_top=\"false\"><parameters /><bounds x=\"0\" y=\"0\" width=\"900\" height=\"100\" /></window>"
				+ "<window alias=\"EquitiesForm\" on_top=\"true\"><parameters>BARC.L</parameters><bounds x=\"30\" y=\"200\" width=\"400\" height=\"300\" /></window></windows>";
			try
			{
				using (var zip = new GZipStream(File.Create(oldFile), CompressionMode.Compress))
					zip.Write(Encoding.UTF8.GetBytes(xml), 0, xml.Length);
				LauncherFixture app = LauncherFixture.NextStart(LauncherFixture.NewFolder());
				Assert.Equal("EquitiesForm:BARC.L;MAIN_WINDOW:", app.Windows());
				Assert.Equal("EquitiesForm:BARC.L;MAIN_WINDOW:", app.Layout("Default"));
				// The old file ends up in the Default layout and is deleted, so later starts do
				// not take it over again.
				Assert.False(File.Exists(oldFile));
				app.CloseToolbar();
			}
			finally
			{
				// Deleting again in finally removes the file if an assertion failed before the
				// launcher consumed it; File.Delete does not throw when the file is already gone.
				File.Delete(oldFile);
			}
		}
	}
}
