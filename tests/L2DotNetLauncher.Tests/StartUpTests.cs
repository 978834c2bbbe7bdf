using System;
using System.Linq;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.ComponentDatabase;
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
			Assert.True(_app.OnUi(() => tradeBook.InvokeRequired));
		}
	}
}
