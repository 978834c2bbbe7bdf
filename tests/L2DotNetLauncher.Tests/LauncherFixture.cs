using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.Launcher;
using L2.Stubs;
using L2DotNetLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2DotNetLauncher.Tests
{
	// Starts the program as its start does, on its own GUI thread, with the user's files in a new folder.
	public class LauncherFixture
	{
		public LauncherFixture()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
			MainThread = new Thread(Program.Main);
			MainThread.SetApartmentState(ApartmentState.STA);
			MainThread.Start();
			WaitFor(() => Screens("POSITIONS").Any());
		}

		public Thread MainThread { get; }
		public DotNetLauncher Launcher => (DotNetLauncher)L2Application.Provider;
		public ToolbarScreen Toolbar => (ToolbarScreen)Screens("MAIN_WINDOW").Single();

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "l2-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static List<ComponentScreen> Screens(string id)
		{
			var entry = ComponentEntryDB.Instance[id];
			return entry == null ? new List<ComponentScreen>() : entry.Instances.Select(e => (ComponentScreen)e.Handle).ToList();
		}

		// Runs on the toolbar's thread, as the toolbar's Run button does.
		public T OnUi<T>(Func<T> f)
		{
			return (T)Toolbar.Invoke(f);
		}

		public bool Run(string command, object parameter)
		{
			return OnUi(() => Launcher.Action(command, parameter));
		}

		public static void WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}
	}

	[CollectionDefinition("launcher")]
	public class LauncherCollection : ICollectionFixture<LauncherFixture>
	{
	}
}
