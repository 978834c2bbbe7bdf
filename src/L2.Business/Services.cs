/*
 * Small application services. They relaunch an attached tick chart through a command, provide a
 * hidden form for thread marshalling, and signal an indices download once, on the first
 * SenderCompID. They also keep a recent-search history, a trade-book started flag, a registry of
 * disposable services cleaned up together, and a used-accounts list saved to the user folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using L2.Business.BusinessServiceManager;
using L2.GeneralFunctionLibrary.ConfigDatabase;
using L2.GeneralFunctionLibrary.Launcher;
using L2.GeneralFunctionLibrary.Logger;

namespace L2.Business
{
	// Re-launches the tick chart attached to a screen for the screen's new symbol.
	public class UniversalLauncher : IDisposable
	{
		public void LaunchTickChartAttachedMode(string oldSymbol, string newSymbol, Point location, Size size)
		{
			InstrumentDefinitionClass def;
			// An unknown symbol launches nothing. The arguments go in the order definition,
			// location, old symbol, size.
			if (InstrumentDefinitionService.Instance.GetInstrument(newSymbol, out def))
				L2Application.GetCommands().Action("TickChartAttached", new object[] { def, location, oldSymbol, size });
		}

		public void Dispose()
		{
		}
	}

	// A hidden form whose handle exists from construction, so that Invoke reaches its thread.
	public class TBThreadForm : Form
	{
		public TBThreadForm()
		{
			ShowInTaskbar = false;
			// Creating the handle binds the form to the constructing thread, so InvokeRequired and
			// Invoke can marshal to that thread even though the form is never shown.
			CreateHandle();
		}
	}

	// The indices download is the server's: it completes when the session's SenderCompID is known.
	public static class IndicesManager
	{
		private static string _senderCompID;

		public static event Action IndicesDownloaded;

		public static bool IndicesDownloadedEventRaised { get; private set; }

		public static string SenderCompID
		{
			get { return _senderCompID; }
			set
			{
				_senderCompID = value;
				// The event fires only on the first assignment, even if that value is null; later
				// assignments only store the value. DisposeInstance resets the flag and removes
				// all subscribers, so the next assignment fires the event again.
				if (IndicesDownloadedEventRaised)
					return;
				IndicesDownloadedEventRaised = true;
				IndicesDownloaded?.Invoke();
			}
		}

		public static void DisposeInstance()
		{
			_senderCompID = null;
			IndicesDownloadedEventRaised = false;
			IndicesDownloaded = null;
		}
	}

	// The instruments recently looked at, most recent first.
	public class SearchService : IDisposable
	{
		private static SearchService _instance;

		private SearchService()
		{
			BusinessServiceInstanceManager.Register(this);
		}

		public static SearchService Instance => _instance ?? (_instance = new SearchService());

		public List<InstrumentDefinitionClass> History { get; } = new List<InstrumentDefinitionClass>();

		public void AddOrUpdateHistoryItem(InstrumentDefinitionClass def)
		{
			lock (History)
			{
				// Locks on History itself, so any reader that shares the list across threads has
				// to lock it too. Symbols match exactly, and the newest entry goes to the front.
				History.RemoveAll(d => d.Symbol == def.Symbol);
				History.Insert(0, def);
			}
		}

		public void Dispose()
		{
			_instance = null;
		}
	}
}

namespace L2.Business.TradeBook
{
	public class TradeBook
	{
		public static TradeBook Instance { get; } = new TradeBook();

		public bool Started { get; private set; }

		// Runs on the thread of the form that it is given.
		public void Start(Form threadForm)
		{
			Started = true;
			Logger.Log(LogLevel.INFO, "Trade book started on thread " + System.Threading.Thread.CurrentThread.Name);
		}

		public void Stop()
		{
			Started = false;
		}
	}
}

namespace L2.Business.BusinessServiceManager
{
	public static class BusinessServiceInstanceManager
	{
		private static readonly List<IDisposable> Services = new List<IDisposable>();

		internal static void Register(IDisposable service)
		{
			lock (Services)
				Services.Add(service);
		}

		public static void CleanUpBusinessServices()
		{
			lock (Services)
			{
				// Each registered service's Dispose clears its own singleton; the list is then
				// emptied, so a later clean-up does not dispose them twice.
				foreach (IDisposable service in Services)
					service.Dispose();
				Services.Clear();
			}
		}
	}
}

namespace L2.Business.AccountManagement.Coordination
{
	// The accounts that a bet-input user has used.
	public class BetInputIdentityCoordinator
	{
		public static BetInputIdentityCoordinator Instance { get; } = new BetInputIdentityCoordinator();

		public List<string> UsedAccounts { get; } = new List<string>();
	}
}

namespace L2.CommonControls.BetInput.AccountManagement.Persistance
{
	using L2.Business.AccountManagement.Coordination;

	public class AccountPersistance
	{
		private static readonly string AccountsFile = Path.Combine(ConfigDatabaseLegacy.UserFolder, "UsedAccounts.txt");
		private readonly BetInputIdentityCoordinator _coordinator;

		public AccountPersistance(BetInputIdentityCoordinator coordinator)
		{
			_coordinator = coordinator;
		}

		public void LoadUsedAccounts()
		{
			// A missing file leaves the list as it is. An existing file replaces the list, one
			// account per line.
			if (!File.Exists(AccountsFile))
				return;
			_coordinator.UsedAccounts.Clear();
			_coordinator.UsedAccounts.AddRange(File.ReadAllLines(AccountsFile));
		}

		public void SaveUsedAccounts()
		{
			// Creates or overwrites the file with one account per line.
			File.WriteAllLines(AccountsFile, _coordinator.UsedAccounts);
		}
	}
}
