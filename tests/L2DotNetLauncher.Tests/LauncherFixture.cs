using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using L2.Business;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.ConfigDatabase;
using L2.GeneralFunctionLibrary.Launcher;
using L2.GeneralFunctionLibrary.Layout;
using L2.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2DotNetLauncher.Tests
{
	// Starts the program as its start does, on a GUI thread of its own, with the user's files in a new folder.
	public class LauncherFixture : MarshalByRefObject
	{
		private Thread _main;

		public LauncherFixture() : this(NewFolder())
		{
		}

		/// <summary>
		/// Internal, so NextStart reaches it only through BindingFlags.NonPublic.
		/// </summary>
		internal LauncherFixture(string userFolder)
		{
			Start(userFolder);
		}

		public DotNetLauncher Launcher => (DotNetLauncher)L2Application.Provider;
		public ToolbarScreen Toolbar => (ToolbarScreen)Screens("MAIN_WINDOW").Single();

		private void Start(string userFolder)
		{
			// Mono takes the user's configuration folder from XDG_CONFIG_HOME, so each fixture
			// starts with no files from earlier runs.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userFolder);
			_main = new Thread(Program.Main);
			// Windows Forms needs a single-threaded apartment on its GUI thread.
			_main.SetApartmentState(ApartmentState.STA);
			_main.Start();
			// The start counts as finished once the indices download event has been raised.
			WaitFor(() => IndicesManager.IndicesDownloadedEventRaised);
			// Mono's X11 driver keeps one mouse-hover timer for all GUI threads, so the pointer waits in a corner that no screen covers.
			OnUi(() => Cursor.Position = new Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Bottom - 1));
		}

		// A start in an application domain of its own starts the program afresh, as the next start would.
		public static LauncherFixture NextStart(string userFolder)
		{
			// The same setup information keeps the same base directory, so User.xml and the
			// instrument database are found.
			AppDomain domain = AppDomain.CreateDomain("start " + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
			return (LauncherFixture)domain.CreateInstanceAndUnwrap(typeof(LauncherFixture).Assembly.FullName,
				typeof(LauncherFixture).FullName, false, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { userFolder }, null, null);
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "l2-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static List<ComponentScreen> Screens(string id)
		{
			var entry = ComponentEntryDB.Instance[id];
			// An unknown id gives an empty list. The cast throws for a component whose handle is
			// not a ComponentScreen.
			return entry == null ? new List<ComponentScreen>() : entry.Instances.Select(e => (ComponentScreen)e.Handle).ToList();
		}

		public string Windows()
		{
			// Sorted, so a comparison does not depend on the order of launch.
			return String.Join(";", ComponentEntryDB.Instance.GetAllExecutingComponents()
				.Select(e => e.Type + ":" + e.LaunchDetails).OrderBy(s => s));
		}

		public string Layout(string name)
		{
			return String.Join(";", ConfigDatabaseLegacy.Instance.GetLayoutNodes(name)
				.Select(n => n.WindowName + ":" + n.Parameters).OrderBy(s => s));
		}

		/// <summary>
		/// False if the program's main thread is still running after 10 seconds.
		/// </summary>
		public bool Ended => _main.Join(10000);
		public bool TradeBookStarted => L2.Business.TradeBook.TradeBook.Instance.Started;
		/// <summary>
		/// It returns "no " plus the name, so a failed assertion shows which file is missing.
		/// </summary>
		public string UserFile(string name) => File.Exists(Path.Combine(ConfigDatabaseLegacy.UserFolder, name)) ? name : "no " + name;

		public void CloseToolbar()
		{
			// Closing the toolbar while the launcher runs it shuts the application down.
			Toolbar.Invoke(new MethodInvoker(Toolbar.Close));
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

		// Closes the screens of that component, as their user would.
		public static void CloseAll(string id)
		{
			// Each screen is closed on its own thread, since the trade book's screens have their
			// own. Screens returns a copy, so closing does not change the list being walked.
			foreach (ComponentScreen screen in Screens(id))
				screen.Invoke(new MethodInvoker(screen.Close));
		}

		// Closes the screens of that component, runs the command and gives the screen it opened.
		public ComponentScreen Opens(string id, string command, object parameter)
		{
			CloseAll(id);
			Assert.True(Run(command, parameter));
			// Single fails if the command opened no screen or more than one.
			return Screens(id).Single();
		}

		public static void WaitFor(Func<bool> condition)
		{
			// The wait is up to 300 × 50 ms, that is 15 seconds. The final check fails the test if
			// the condition is still false.
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}
	}

	/// <summary>
	/// All tests in the collection share one launcher, and test parallelization is off for the
	/// assembly.
	/// </summary>
	[CollectionDefinition("launcher")]
	public class LauncherCollection : ICollectionFixture<LauncherFixture>
	{
	}
}
