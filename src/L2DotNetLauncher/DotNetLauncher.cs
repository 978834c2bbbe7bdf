/*
 * Hosts the trading desktop's application services. The constructor starts a second STA thread
 * that owns a hidden form and its own message loop, and it waits until that thread is ready.
 * SetupInterestListeners creates the user manager, and its first update event runs startup on the
 * parent form's thread: config registration, singletons, the instrument handler and LaunchToolbar,
 * which starts the trade book, loads the layout and ensures a main window exists. Action maps
 * command strings to handlers that resolve instruments and call CreateComponent, which marshals
 * onto the right GUI thread before the window dictionary builds the form. Shutdown and reset save
 * the layout and close windows, and shutdown also disposes shared services and exits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml;
using System.Windows.Forms;
using System.Globalization;

using L2.GeneralFunctionLibrary;
using L2.GeneralFunctionLibrary.Utilities;

using L2.Business;
using L2.Business.TradeBook;
using L2.Business.TradeBook.DataModel;
using L2.Business.InstrumentProviderService;
using L2.Business.Hedging;
using L2.Business.OrderManager;

using DevExpress.UserSkins;

using System.Threading;

using L2.GeneralFunctionLibrary.Fix;
using L2.Business.Positions;
using L2.Business.AccountManagement.Coordination;
using L2.CommonControls.BetInput.AccountManagement.Persistance;
using L2.Business.Positions.Updates;
using L2.Business.AccountManagement;

using L2.Messaging;

using L2.GeneralFunctionLibrary.Layout;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.Launcher;
using L2.GeneralFunctionLibrary.VersionHandler;
using L2.CommonControls;
using L2.Business.BusinessServiceManager;

using L2.GeneralFunctionLibrary.Delegates;
using L2.GeneralFunctionLibrary.ComponentInterfaces;
using L2.Business.InstrumentDefinition.InstrumentTypes;

namespace L2DotNetLauncher
{
	public partial class DotNetLauncher : IL2ApplicationServicesProvider, IDisposable, IL2PluginConfig, IL2ApplicationCommands
	{
		public const string COMPONENT_TYPE_ID = "024759C9-D262-4a50-AF8E-08844AE9AAA8";
		public const string FAMILY_NAME = "DotNetLauncher";
		public const string SETTINGS_FILE_NAME = "L2DotNetLauncherSettingsFile.xml";

		/// <summary>
		/// Guards Dispose(bool) so the teardown body runs at most once, whether reached from
		/// Dispose() or the finalizer.
		/// </summary>
		private bool _disposed;
		/// <summary>
		/// Set under _doneInitLock by the first user-manager update, so any later update returns
		/// before repeating startup.
		/// </summary>
		private bool _doneInit;
		private InstrumentDefinitionService _instrumentService;
		/// <summary>
		/// Set by ApplicationReset and read by ApplicationShutdown, which then skips saving the
		/// last-used layout. The reset has already saved it before closing all forms.
		/// </summary>
		private bool _isInReset;
		/// <summary>
		/// Set on entry to ApplicationShutdown so a second shutdown request does nothing; also
		/// exposed through IsInShutdown.
		/// </summary>
		private bool _isInShutdown;
		/// <summary>
		/// The main GUI form. Its InvokeRequired and Invoke/BeginInvoke are used to run window work
		/// on its thread.
		/// </summary>
		private readonly Form _parentForm;
		private UserManager _userManager;
		/// <summary>
		/// Holds the LastSelectedVenue config value, written by SelectedVenueUpdated. It is null
		/// until that callback has run, and GetVenueifiedInstrument then does no venue mapping.
		/// </summary>
		private string _venueType;
		/// <summary>
		/// Created on the trade-book thread before the constructor returns, so VersionNumber and
		/// PatcherLocation can be read afterwards.
		/// </summary>
		private VersionNumberHandler _versionNumberHandler;
		/// <summary>
		/// Hidden form owned by the trade-book thread. Invoking on it is how work reaches that
		/// thread's message loop.
		/// </summary>
		private TBThreadForm _tbThreadForm;
		private Thread _tbThread;
		/// <summary>
		/// Created during startup. Callers pair AddInstrument with RemoveInstrument so they get a
		/// definition for a symbol without leaving it added to the handler.
		/// </summary>
		private InstrumentDefinition_Handler _instruments;

		/// <summary>
		/// Returns only after the trade-book thread has created its form, its version handler and
		/// its threading context. It polls a shared flag every 100 ms.
		/// </summary>
		public DotNetLauncher(Form parentForm)
		{
			// Registers the extra skins before any form is created on either thread.
			DevExpress.UserSkins.BonusSkins.Register();
			_parentForm = parentForm;
			// Shared between this thread and the new one. It is only read or written inside
			// formMadeLock.
			bool formMade = false;
			object formMadeLock = new object();
			_tbThread = new Thread(delegate ()
			{
				// The TradeBook should run in its own thread as it consumes a lot of CPU.
				// Starting its own GUI thread at least passes all its processing out of
				// the main GUI thread.
				CultureInfo cultInfo = new CultureInfo("en-GB");
			    // Fixes number and date formatting on the trade-book thread to en-GB whatever the
			    // machine's regional settings are.
			    Thread.CurrentThread.CurrentCulture = cultInfo;
			    Thread.CurrentThread.CurrentUICulture = cultInfo;
				// Created on this thread, so forms and controls made through Invoke on it belong
				// to this thread's message loop.
				_tbThreadForm = new TBThreadForm();
				_tbThreadForm.Visible = false;
				_tbThreadForm.Hide();
				_versionNumberHandler = new VersionNumberHandler();
				// Keep the TBThreadForm that was just initialised
				// so that we are able to invoke calls over to its thread from
				// the main GUI thread. (A requirement for us using its own thread...).
				DotNetLauncherWindowDictionary.Instance
					.SetTradebookThreadingContext(_tbThreadForm);
				// Raised only after the form, version handler and threading context are all set,
				// so the waiting constructor never sees them half-built.
				lock (formMadeLock)
				{
					formMade = true;
				}
				// Runs a message loop with no main form. It keeps the thread alive to service
				// Invoke calls until the application's message loops are told to exit.
				Application.Run();
			});
			// WinForms controls need a single-threaded apartment, so this must be set before
			// Start.
			_tbThread.SetApartmentState(ApartmentState.STA);
			// A background thread does not keep the process alive once the foreground threads end.
			_tbThread.IsBackground = true;
			_tbThread.Name = "GUI TB";
			_tbThread.Start();
			// Checks the flag and then sleeps, so the constructor always sleeps at least once more
			// after seeing it. For example, if the flag is set during the first sleep, the loop
			// exits after roughly 200 ms.
			bool fm = false;
			while (!fm)
			{
				lock (formMadeLock)
				{
					if (formMade)
						fm = true;
				}
				Thread.Sleep(100);
			}
		}

		public string VersionNumber => _versionNumberHandler.GetVersion();
        
		public string PatcherLocation => _versionNumberHandler.GetPatcherLocation();

		/// <summary>
		/// The same option set that startup fills with LastSelectedVenue and registers through
		/// CentralConfigOptionRepository.
		/// </summary>
		public IL2LocalConfigRepositoryPluginHandle ConfigurationOptions => _pluginConfigOptions;

		/// <summary>
		/// Replaces any existing user manager with a new one whose update event triggers startup.
		/// It also subscribes to instrument version changes, which are forwarded to open windows.
		/// </summary>
		public void SetupInterestListeners()
		{
			if (L2.GeneralFunctionLibrary.Logger.Logger.IsDebugEnabled())
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.DEBUG, "SetupInterestListeners in DotNetLauncher");
			if (_userManager != null)
			{
				_userManager.Dispose();
				_userManager = null;
			}
			_userManager = new UserManager(UserManagerUpdateEvent);
			_userManager.UpdateEvent += UserManagerUpdateEvent;
			InstrumentDefinitionService.Instance.InstrumentVersionChanged
				+= Instance_InstrumentVersionChanged;
		}

		/// <summary>
		/// Re-invokes itself synchronously on the parent form's thread, then tells the window
		/// dictionary about each changed symbol in turn.
		/// </summary>
		private void Instance_InstrumentVersionChanged(object sender, InstrumentVersionChangedEventArgs e)
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(new EventHandler<InstrumentVersionChangedEventArgs>(Instance_InstrumentVersionChanged), sender, e);
			}
			else
			{
				foreach (string changedSym in e.ChangedSymbols)
				{
					DotNetLauncherWindowDictionary.Instance.InformTargetOfNewerVersion(changedSym);
				}
			}
		}

		/// <summary>
		/// Handles a single symbol. Off the GUI thread it uses BeginInvoke, so the raising thread
		/// does not wait for windows to be informed.
		/// </summary>
		private void InstrumentServiceInstrumentVersionChanged(object sender, string e)
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new SingleParamDelegate<string>(DotNetLauncherWindowDictionary.Instance.InformTargetOfNewerVersion), e);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.InformTargetOfNewerVersion(e);
			}
		}

		// Startup code is performed in here
		private void UserManagerUpdateEvent(IUpdate param)
		{
			// The lock plus _doneInit make the startup body run once, even if updates arrive on
			// several threads at once. Both Invoke calls run while the lock is held, so the
			// raising thread waits until the GUI thread has finished startup.
			lock (_doneInitLock)
			{
				if (_doneInit)
					return;
				_doneInit = true;

				// Used accounts are loaded on the GUI thread, and only for users with the BetInput
				// feature. ApplicationShutdown saves them under the same condition.
				AccountPersistance accountPersistance = new AccountPersistance(BetInputIdentityCoordinator.Instance);
				_parentForm.Invoke(new MethodInvoker(() =>
				{
					if (_userManager.HasFeature("BetInput"))
						accountPersistance.LoadUsedAccounts();
				}));
                // Order matters here. The config system is activated before the venue option is
                // added. Singletons exist before this object registers as a plugin. _instruments
                // is created before LaunchToolbar, because the windows it opens can issue Action
                // commands that use it.
                _parentForm.Invoke(new MethodInvoker(() =>
				{
					L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.INFO, "UserManager_UpdateEvent in DotNetLauncher");
					DotNetLauncherWindowDictionary.Instance
						.ActivateConfigSystem(_parentForm);
					// Registers the venue option with default "[PRIMARY]"; changes arrive in
					// SelectedVenueUpdated and are stored in _venueType.
					_pluginConfigOptions.AddConfigOption("LastSelectedVenue", "[PRIMARY]",
						SelectedVenueUpdated);
					InitialiseSingletons();
					CentralConfigOptionRepository.Instance.RegisterPlugin(this);
					_instruments = new InstrumentDefinition_Handler(
						InstrumentDefinitionService.Instance);
					LaunchToolbar();
				}));
			}
		}

		/// <summary>
		/// Logs the user manager's status only when it is not null.
		/// </summary>
		private void LogUserStatus()
		{
			string strDetail = _userManager.Status;
			if (strDetail != null)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.INFO, "User Manager Status: " + strDetail);
			}
		}

		private const string GeneralFunctionLibrary = "GeneralFunctionLibrary.dll";
		private const string L2AutoTradeExcelClient = "L2AutoTradeExcelClient.dll";
		private const double AugustClientReleaseVersion = 120823143904;
		private const int AugustGFLVersion = 7969;
		private const int AugustATCVersion = 7943;
		/// <summary>
		/// Prefix that ConstructVersionConflictLogMsg puts once at the start of a non-empty
		/// conflict message.
		/// </summary>
		private const string ServerLogMsgTemplate = "WARNING: Inconsistent File Versions -";

		/// <summary>
		/// Compares the fourth part of the file's product version with versionRequired and appends
		/// a note only when it is lower. For example, two outdated DLLs added in turn to an empty
		/// string give the prefix, then " A.dll (Version: …) B.dll (Version: …)". The version shown
		/// is FileVersion, not the product version that was compared.
		/// </summary>
		private void ConstructVersionConflictLogMsg(string filePath, int versionRequired, ref string serverString)
		{
			FileVersionInfo file = FileVersionInfo.GetVersionInfo(filePath);
			int fileActualVersion = file.ProductPrivatePart;
			if (fileActualVersion < versionRequired)
			{
				string dllLogMessage = String.Format(" {0} (Version: {1})", Path.GetFileName(filePath), file.FileVersion);
				if (String.IsNullOrEmpty(serverString))
					serverString += ServerLogMsgTemplate;
				serverString += dllLogMessage;
				if (L2.GeneralFunctionLibrary.Logger.Logger.IsDebugEnabled())
					L2.GeneralFunctionLibrary.Logger.Logger.LogDebug(dllLogMessage);
			}
		}
		
		/// <summary>
		/// Starts the trade book, layout and main window only on a change from logged out to logged
		/// in. If _logon is already true, nothing is relaunched. When logon status is false, _logon
		/// is reset so a later logon starts things again.
		/// </summary>
		private void LaunchToolbar()
		{
			L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.INFO
				, "LaunchToolbar() - Old State:" + (_logon ? "Logged In" : "Logged Out")
				+ " New State:" + (_userManager.LogonStatus ? "Logged In" : "Logged Out")
				);
			bool logonIsChanged = false;
			// _padlock makes the read and update of _logon atomic, so two concurrent calls cannot
			// both see a change.
			lock (_padlock)
			{
				if (_userManager.LogonStatus)
				{
					if (!_logon)
					{
						_logon = true;
						logonIsChanged = true;
					}
				}
				else
				{
					_logon = false;
				}
			}
			if (logonIsChanged)
			{
				// A failure to start the trade book is logged and not rethrown, so the code
				// carries on to the wait below.
				try
				{
					if (_parentForm.InvokeRequired)
					{
						_parentForm.Invoke(new MethodInvoker(StartTradeBook));
					}
					else
					{
						StartTradeBook();
					}
				}
				catch (Exception ex)
				{
					L2.GeneralFunctionLibrary.Logger.Logger.LogError("tradebook startup", ex);
				}
				// Waits in 100 ms steps with no timeout. The layout is loaded only after
				// TradeBook.Instance reports Started.
				while (!TradeBook.Instance.Started)
					System.Threading.Thread.Sleep(100);
				LoadLayout();

				// The main window is created only if the restored layout contained no instance of
				// it.
				if (ComponentEntryDB.Instance["MAIN_WINDOW"].Instances.Count == 0)
				{
					CreateComponent("MAIN_WINDOW", "");
				}
				// Sets the sender ID used by IndicesManager to the logged-in user's name.
				IndicesManager.SenderCompID = _userManager.UserName;
			}
			LogUserStatus();
		}

		/// <summary>
		/// Reading each Instance forces those singletons to be created at this point in startup, on
		/// the parent form's thread. The local variables are not used afterwards.
		/// </summary>
		private void InitialiseSingletons()
		{
			_instrumentService = InstrumentDefinitionService.Instance;
			PositionsController pm = L2.Business.Positions.PositionsController.Instance;
			CrashCheck cc = CrashCheck.Instance;
		}

		#region IDisposable Members

		/// <summary>
		/// Runs the full teardown once and removes the object from the finalization queue.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Take yourself off of the Finalization queue
			// to prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Runs the same teardown if Dispose() was never called.
		/// </summary>
		~DotNetLauncher()
		{
			Dispose(false);
		}

		/// <summary>
		/// Cleans up the business services and disposes the positions controller.
		/// </summary>
		private void DisposeSingletons()
		{
			BusinessServiceInstanceManager.CleanUpBusinessServices();
			L2.Business.Positions.PositionsController.Instance.Dispose();
		}

		// Dispose (bool disposing) executes in two distinct scenarios.
		// If disposing equals true, the method has been called directly
		// or indirectly by a user's code. Managed and unmanaged resources
		// can be disposed.
		// If disposing equals false, the method has been called by the 
		// runtime from inside the finalizer and you should not reference 
		// other objects. Only unmanaged resources can be disposed.
		protected void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!_disposed)
			{
				// Teardown order: unsubscribe from version changes, dispose the indices instance,
				// stop the trade book, dispose singletons, then release the user manager. Each
				// risky step has its own try, so one failure does not skip the others.
				// DisposeSingletons is covered only by the outer catch, so a failure there skips
				// the user-manager release.
				try
				{
					InstrumentDefinitionService.Instance.InstrumentVersionChanged -= Instance_InstrumentVersionChanged;

					try
					{
						//No rethrow required
						L2.Business.IndicesManager.DisposeInstance();
					}
					catch (Exception ex)
					{
						L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.ERROR, "Serious problem in DotNetLauncher Dispose()", ex);
					}

					try
					{
						//No rethrow required
						StopTradeBook();
					}
					catch (Exception ex)
					{
						L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.ERROR, "Serious problem in DotNetLauncher Dispose()", ex);
					}

					DisposeSingletons();

					try
					{
						if (_userManager != null)
						{
							_userManager.UpdateEvent -= UserManagerUpdateEvent;
							_userManager.Dispose();
							_userManager = null;
						}
					}
					catch (Exception ex)
					{
						L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.ERROR, "Serious problem in DotNetLauncher Dispose()", ex);
					}
				}
				catch (Exception ex)
				{
					L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.ERROR, "Serious problem in DotNetLauncher Dispose()", ex);
				}
				// Set even when steps failed, so teardown is never retried.
				_disposed = true;
			}
		}
		#region IL2ApplicationServicesProvider Members

		private string VenueType
		{
			get
			{
				return _venueType;
			}
		}

		/// <summary>
		/// Routes through DoCreate, which chooses the thread the component is created on.
		/// </summary>
		public IL2DotNetLauncherPlugin CreateComponent(string componentID, string pluginParams)
		{
			return DoCreate(componentID, pluginParams);
		}

		/// <summary>
		/// Lets DoCreate marshal CreateComponent(string, string) through Invoke.
		/// </summary>
		private delegate IL2DotNetLauncherPlugin CreateControlWithCaptionDelegate(string formType, string formParams);

        /// <summary>
        /// Creates and shows the trade correction control on the parent form's thread, waiting
        /// until it has been shown.
        /// </summary>
        public void CreateTradeCorrectionForm()
        {
            if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(new MethodInvoker(CreateTradeCorrectionForm));
			}
			else
			{
                L2.IECtrl.TradeCorrectionWebControl tradeCorrectionWebControl = new L2.IECtrl.TradeCorrectionWebControl();
                tradeCorrectionWebControl.Show();
			}
        }

		/// <summary>
		/// This method and the four window commands after it use BeginInvoke, so a caller on
		/// another thread returns at once without waiting for the windows to change.
		/// </summary>
		public void HideAllWindows() 
		{
			if(_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new MethodInvoker(HideAllWindows), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.HideAllWindows();
			}
		}

		public void ShowAllWindows()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new MethodInvoker(ShowAllWindows), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.ShowAllWindows();
			}
		}

		public void MoveAllFormsToBottomLeft()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new MethodInvoker(MoveAllFormsToBottomLeft), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.MoveAllContainersToBottomLeft();
			}
		}

		public void MoveAllFormsToLeft()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new MethodInvoker(MoveAllFormsToLeft), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.MoveAllContainersToLeft();
			}
		}

		public void RestorePositionsOfAllForms()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.BeginInvoke(new MethodInvoker(RestorePositionsOfAllForms), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.RestorePositionsOfWindows();
			}
		}

		/// <summary>
		/// Uses a synchronous Invoke because a value has to be returned. The "as" cast yields null
		/// if the marshalled result is not a plugin array.
		/// </summary>
		public IL2DotNetLauncherPlugin[] GetExecutingPlugins(string componentID)
        {
			if(_parentForm.InvokeRequired)
			{
				return _parentForm.Invoke(
					new ReturnSingleParamDelegate<string, IL2DotNetLauncherPlugin[]>(GetExecutingPlugins)
					, componentID
					) as IL2DotNetLauncherPlugin[];
			}
			else
				return DotNetLauncherWindowDictionary.Instance.GetExecutingPlugins(componentID);
        }

		/// <summary>
		/// Registers another plugin's config options with the central repository without going
		/// through this launcher's own option set.
		/// </summary>
		public void RegisterPluginDirect(IL2PluginConfig pluginDeets)
        {
			CentralConfigOptionRepository.Instance.RegisterPlugin(pluginDeets);
        }

		public void UnRegisterPluginDirect(IL2PluginConfig pluginDeets)
        {
			CentralConfigOptionRepository.Instance.UnRegisterPlugin(pluginDeets);
		}

		/// <summary>
		/// Returns null for anything that is not an InstrumentDefinitionClass; otherwise it applies
		/// venue mapping with the given override.
		/// </summary>
		public object GetVenueifiedInstrument(object instDef, string venueOverride)
		{
			InstrumentDefinitionClass instDefC = instDef as InstrumentDefinitionClass;
			if (instDefC == null)
				return null;
			return GetVenueifiedInstrument(instDefC, venueOverride);
		}

		/// <summary>
		/// Unlike the window commands, the two layout calls run on the caller's thread with no
		/// marshalling.
		/// </summary>
		public void SaveLayout(string name)
        {
			DotNetLauncherWindowDictionary.Instance.SaveLayout(name);
        }

		public void ApplyLayout(string name)
		{
			DotNetLauncherWindowDictionary.Instance.ApplyLayout(name);
		}

		public bool IsInShutdown => _isInShutdown;

		/// <summary>
		/// The marshalled result is converted with Convert.ToBoolean, so a null result becomes
		/// false.
		/// </summary>
		public bool SetFocusToExistingComponent(string componentID, string dataID)
        {
			if (_parentForm.InvokeRequired)
			{
				object result = _parentForm.Invoke(
					new ReturnTwoParamsDelegate<string, string, bool>(SetFocusToExistingComponent)
					, componentID
					, dataID
					);
				return Convert.ToBoolean(result);
			}
			else
				return DotNetLauncherWindowDictionary.Instance.SetFocusToExistingComponent(componentID, dataID);
		}

		public void UpdateComponentLaunchDetails(string existingComponentID, string existingDataID, string newLaunchDetails)
		{
			if (_parentForm.InvokeRequired)
			{
				 _parentForm.Invoke(
					new ThreeParamsDelegate<string, string, string>(UpdateComponentLaunchDetails)
					, existingComponentID
					, existingDataID
					, newLaunchDetails
					);
			}
			else
				DotNetLauncherWindowDictionary
					.Instance.UpdateComponentLaunchDetails(
					existingComponentID, existingDataID, newLaunchDetails);
		}

		public void UpdateMaxInstances(int num, string componentID)
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(
				   new TwoParamsDelegate<int, string>(UpdateMaxInstances)
				   , num
				   , componentID
				   );
			}
			else
			{
				DotNetLauncherWindowDictionary
				   .Instance.UpdateMaxInstances(num, componentID);
			}
		}

		/// <summary>
		/// A TRADEBOOK request goes to the hidden trade-book thread when _tradeBookOwnThread is
		/// set; every other component goes to the parent form's thread. The Invoke re-enters
		/// CreateComponent on the target thread, where InvokeRequired is false. For example,
		/// CreateComponent("TRADEBOOK", "") from the GUI thread arrives back in DoCreate on the
		/// trade-book thread and calls CreateFormAndShow there.
		/// </summary>
		private IL2DotNetLauncherPlugin DoCreate(string componentID, string pluginParams)
        {
			if (_tradeBookOwnThread && componentID == "TRADEBOOK")
			{
				if (_tbThreadForm.InvokeRequired)
				{
					return _tbThreadForm.Invoke(
						new CreateControlWithCaptionDelegate(CreateComponent)
						, componentID
						, pluginParams
						) as IL2DotNetLauncherPlugin;
				}
				else
					return DotNetLauncherWindowDictionary.Instance.CreateFormAndShow(
						componentID
						, pluginParams
						);
			}
			else
			{
				if (_parentForm.InvokeRequired)
				{
					return _parentForm.Invoke(
						new CreateControlWithCaptionDelegate(CreateComponent)
						, componentID
						, pluginParams
						) as IL2DotNetLauncherPlugin;
				}
				else
					return DotNetLauncherWindowDictionary
						.Instance.CreateFormAndShow(componentID, pluginParams);
			}
			
        }

		private delegate IL2DotNetLauncherPlugin CreateControlWithObjectDelegate(string formType, object formParams);

		/// <summary>
		/// This overload always creates the component on the parent form's thread, whatever
		/// componentID is, including TRADEBOOK.
		/// </summary>
		public IL2DotNetLauncherPlugin CreateComponent(string componentID, object obj)
		{
			if (_parentForm.InvokeRequired)
			{
				return _parentForm.Invoke(
					new CreateControlWithObjectDelegate(CreateComponent)
					, componentID
					, obj
					) as IL2DotNetLauncherPlugin;
			}
			else
				return DotNetLauncherWindowDictionary
					.Instance.CreateFormAndShow(componentID, obj);
		}

		/// <summary>
		/// Synchronous Invoke, so LaunchToolbar only checks for a main window after the layout has
		/// been applied.
		/// </summary>
		private void LoadLayout()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(new MethodInvoker(LoadLayout));
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.LoadLayout();
			}
		}

		/// <summary>
		/// Synchronous, so shutdown and reset steps after it run only once every window has been
		/// closed and the dictionary cleared.
		/// </summary>
		private void CloseAllForms()
		{
			if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(new MethodInvoker(CloseAllForms), null);
			}
			else
			{
				DotNetLauncherWindowDictionary.Instance.CloseAllWindowsAndClear();
			}
		}

		// This is for backwards-compatible shutdown of "old-style" plugins
		private void OnPluginsShutdown()
		{
			// For plugins that implement IL2DotNetLauncherPlugin3. Give them a chance to
			// run code before the Instances Dictionary is disposed.
			List<ExecutingComponentEntry> pluginInstances = new List<ExecutingComponentEntry>(ComponentEntryDB.Instance.GetAllExecutingComponents());
			// Loops over a list copied from the executing components, so OnApplicationShutdown
			// handlers cannot change the collection being iterated. Only handles that implement
			// IL2DotNetLauncherPlugin3 are called.
			foreach(ExecutingComponentEntry instanceEntry in pluginInstances)
			{
				IL2DotNetLauncherPlugin3 ilpp3 = instanceEntry.Handle as IL2DotNetLauncherPlugin3;
				if(ilpp3 != null)
				{
					ilpp3.OnApplicationShutdown();
				}
			}
		}

		/// <summary>
		/// The flag is set first, so a repeated request does nothing. Plugins are notified before
		/// the layout is saved and windows are closed, messaging is stopped, and then the object is
		/// disposed. Any exception is logged as a warning. Application.Exit in finally always runs,
		/// ending the message loops, including the trade-book thread's.
		/// </summary>
		private void ApplicationShutdown()
		{
			if (!_isInShutdown)
			{
				try
				{
					_isInShutdown = true;
					CrashCheck.Instance.ShutDown();
					L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.INFO, "Shutdown message received");
					AccountPersistance accountPersistance = new AccountPersistance(BetInputIdentityCoordinator.Instance);
					// Saving used accounts mirrors the load at startup and applies only to users
					// with the BetInput feature.
					if (_userManager.HasFeature("BetInput"))
						accountPersistance.SaveUsedAccounts();
					OnPluginsShutdown();
					// After a reset the layout was saved before all forms were closed, so it is
					// not saved again here.
					if (!_isInReset)
					{
						L2Application.SaveLayout(LayoutNode.LAST_USED_LAYOUT_NAME);
					}
					CloseAllForms();
					SecomConnection.Instance.StopAllMessages();
					Dispose();
				}
				catch (Exception ex)
				{
					L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.WARN, "Error during shutdown", ex);
				}
				finally
				{
					System.Windows.Forms.Application.Exit();
				}
			}
		}

		/// <summary>
		/// Stops messages, saves the last-used layout and closes all windows, but disposes nothing
		/// and keeps the process running. _isInReset is never cleared here, so a later shutdown
		/// will not overwrite the saved layout.
		/// </summary>
		protected void ApplicationReset()
		{
			// Increases reset functionality without shutting down the whole app
			try
			{
				_isInReset = true;
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.INFO, "App reset message received");
				SecomConnection.Instance.StopAllMessages();
				L2Application.SaveLayout(LayoutNode.LAST_USED_LAYOUT_NAME);
				CloseAllForms();
			}
			catch (Exception ex)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.WARN, "Error during shutdown", ex);
			}
		}

		#endregion

		/// <summary>
		/// Config callback for LastSelectedVenue; the value becomes the default venue for
		/// GetVenueifiedInstrument.
		/// </summary>
		private void SelectedVenueUpdated(string optionName, string newValue)
		{
			_venueType = newValue;
		}

		//Given an Instrument Definition return the correct def
		//override any venueType with supplied venueOverride
		private InstrumentDefinitionClass GetVenueifiedInstrument(
			InstrumentDefinitionClass instrument)
		{
			// A null override means the configured VenueType is used.
			return GetVenueifiedInstrument(instrument, null);
		}

		/// <summary>
		/// Maps an instrument with an SOR_Value to the definition for the chosen venue. "Hybrid"
		/// gives the smart definition for SOR_Value. "[PRIMARY]" looks up SOR_Value only when it
		/// differs from Symbol. Any other venue is used as the suffix in a node lookup. With no
		/// SOR_Value, no venue, or a null lookup result, the input instrument is returned.
		/// </summary>
		private InstrumentDefinitionClass GetVenueifiedInstrument(InstrumentDefinitionClass instrument, string venueOverride)
		{
			if (instrument == null)
				return null;

			InstrumentDefinitionClass venueInstrument = instrument;

			// Only null falls back to VenueType. An empty override is kept, and then no mapping is
			// done: for example, override "" returns the input even when _venueType is "Hybrid".
			string venue = venueOverride ?? VenueType;

			if (!String.IsNullOrEmpty(instrument.SOR_Value) && !String.IsNullOrEmpty(venue))
			{
				if (venue == "Hybrid")
				{
					venueInstrument = L2.Business.SORLookupService.SORLookup.Instance.GetSmartInstrumentDefinition(instrument.SOR_Value);
				}
				else if (venue == "[PRIMARY]")
				{
					if (instrument.Symbol != instrument.SOR_Value)
					{
						InstrumentDefinitionService.Instance.GetInstrument(
							instrument.SOR_Value,
							instrument.Identifier.Type,
							out venueInstrument);
					}
				}
				else
				{
					venueInstrument = L2.Business.SORLookupService
					  .SORLookup.Instance.GetInstrumentDefinitionForNodeWithSymbolSfx(instrument.SOR_Value,
					  venue);
				}
			}

			return venueInstrument ?? instrument;
		}

		//Instanciate the trade book and then start it by passing it the screen
		private void StartTradeBook()
		{
			// With its own thread, the trade book is started on the hidden form's thread and given
			// that form. When called from the parent thread, the Invoke waits until Start returns.
			if(!_tradeBookOwnThread)
				TradeBook.Instance.Start(_parentForm);
			else
			{
				if (_tbThreadForm.InvokeRequired)
				{
					_tbThreadForm.Invoke(new MethodInvoker(delegate ()
					{
						TradeBook.Instance.Start(_tbThreadForm);
					}));
				}
				else
				{
					_tbThreadForm.Hide();
					TradeBook.Instance.Start(_tbThreadForm);
				}
			}
		}

		private void UpdateHideHFTOption(string configOptionName, string configOptionValue)
		{
			bool value = Convert.ToBoolean(configOptionValue);
		}

		private void StopTradeBook()
		{
			TradeBook.Instance.Stop();
		}

		#region IApplicationCommands Members

		/// <summary>
		/// Each recognised command returns its handler's result directly; "neworder" returns false
		/// without logging. Only an unknown command, or a handler that throws, reaches the final
		/// log line and returns false. That line includes o's text, not the command name.
		/// "LoginDisconnect" logs an error and then shuts down like "Shutdown".
		/// </summary>
		public bool Action(string strAction, object o)
		{
			try
			{
				switch (strAction)
				{
					case "hideall":
						HideAllWindows();
						return true;
					case "showall":
						ShowAllWindows();
						return true;
					case "LoginDisconnect":
						L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.ERROR, "LogonDisconnect message received - Application terminating");
						ApplicationShutdown();
						return true;
					case "Shutdown":
						ApplicationShutdown();
						return true;
					case "ResetApplication":
						ApplicationReset();
						return true;
					case "L2Screen":
						return DotNet_NewL2Screen(o);
					case "ParentOrderTicket":
						return DotNet_ParentOrderTicket(o);

					case "WaveDealTicket":
						return DotNet_WaveDealTicket(o);

					case "DotNetDealTicket":
						return DotNet_DealTicket(o);

					case "TickChart":
						return DotNet_LaunchTickChart(o);
					case "TickChartAttached":
						return DotNet_LaunchTickChartAttached(o);
					case "amendorder":
						return DotNetAmendOrder(o);
					case "closeorder":
						return DotNet_CloseOrder(o);
					case "deleteorder":
						return DotNet_DeleteOrder(o);
					case "CHROMIUM_CTRL":
						return DotNet_IEWindow(o);
					case "Dictionary":
						return DotNet_Dictionary(o);
					case "Ticker":
						return DotNet_Ticker(o);
					case "Trigger":
						return DotNet_Trigger(o);
					case "Positions":
						return DotNet_Positions(o);
					case "WatchlistPro":
						return DotNet_WatchListPro(o);
					case "TradeBook":
						return DotNet_TradeBook(o);
					case "AutoTradeClient":
						return DotNet_AutoTradeClient(o);
					case "Alert":
						return DotNet_Alert(o);
					case "TimeAndSales":
						return DotNet_TimeAndSales(o);
					case "TradeReport":
						return DotNet_TradeReport(o);
					case "TradeCorrection":
						return DotNet_TradeCorrection(o);
					case "neworder":
						return DotNet_OpenOrder(o);
					case "Audit":
						return DotNet_Audit(o);
					case "TestApp":
						return LaunchTestApp(o);
					case "L2History":
						return AddToL2HistoryList(o);
					case "Profiles":
						return LaunchProfiles(o);
					case "BetInput":
						return BetInput(o);
					case "ReutersNews":
						return DotNet_ReutersNews(o);
					case "MUNKEH":
						return DotNet_MonkeySheet(o);
					case "HedgeFromExposureL2Screen":
						return LaunchHedgingFromExposureL2Screen(o);
					case "ExposureHedge":
						return LaunchMainExposureHedge();
					case "TradeHistory":
						return TradeHistory(o);
					case "ReleaseNotes":
						return ReleaseNotes(o);
					case "ManualOrders":
						return DotNet_ManualOrders(o);
					case "REUTERSFUNDA":
						return DotNet_REUTFUNDA(o);
					case "init_done":
						return DotNet_InitDone();
					case "TradebookHistory":
						return DotNet_TradeBookHistory(o);
					default:
						break;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
			_logger.Error("Unknown screen request " + (o != null ? o.ToString() : null));
			return false;
		}

		/// <summary>
		/// Marks initialisation complete through the shared InitEvent.
		/// </summary>
		private bool DotNet_InitDone()
		{
			InitEvent.Instance.FlagInitComplete();
			return true;
		}
		/// <summary>
		/// The launcher itself serves as the command handler.
		/// </summary>
		public IL2ApplicationCommands GetCommands() { return this; }

		#endregion

		private bool LaunchProfiles(object o)
		{
			CreateComponent("PROFILES", o);
			return true;
		}

		/// <summary>
		/// Loads the assembly at the TestHarness path and creates the type named in Form, ignoring
		/// case. Only a Form instance is shown. It always returns true; failures are logged at
		/// debug level only.
		/// </summary>
		private bool LaunchTestApp(object o)
		{
			try
			{
				TestHarness th = o as TestHarness;
				if (th != null)
				{
					Assembly thisExe = System.Reflection.Assembly.LoadFile(th.Path);
					Form f = thisExe.CreateInstance(th.Form, true) as Form;
					if (f != null)
					{
						f.Show();
						f.BringToFront();
					}
				}
			}
			catch (Exception ex)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.LogDebug("Error launching test app", ex);
			}

			return true;
		}

		/// <summary>
		/// Builds a FIX message whose only field is the client order ID, taken from a string or a
		/// BaseOrder. Its text form becomes the AUDIT window's parameters. Other inputs return
		/// false.
		/// </summary>
		private bool DotNet_Audit(object o)
		{
			if (o is string)
			{
				FixMessage fix = new FixMessage();
				fix.Set(FixTag.ClientOrderId, o as string);
				CreateComponent("AUDIT", fix.ToString());
				return true;
			}
			else
			{
				BaseOrder bo = o as BaseOrder;
				if (bo != null)
				{
					FixMessage fix = new FixMessage();
					fix.Set(FixTag.ClientOrderId, bo.ClientOrderId);
					CreateComponent("AUDIT", fix.ToString());
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Casting to object selects the CreateComponent overload that always uses the parent
		/// form's thread.
		/// </summary>
		private bool DotNet_IEWindow(object o)
		{
			string url = o as string;
			if (url != null)
			{
				CreateComponent("CHROMIUM_CTRL", (object)url);
				return true;
			}
			return false;
		}

		private bool DotNet_REUTFUNDA(object o)
		{
			string url = o as string;
			if (url != null)
			{
				CreateComponent("REUTERSFUNDA", (object)url);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Class-wide logger used by Action and several handlers for errors.
		/// </summary>
		private static readonly L2.GeneralFunctionLibrary.Logger.Logger _logger = new L2.GeneralFunctionLibrary.Logger.Logger(typeof(DotNetLauncher));

		private bool DotNet_OpenOrder(object o)
		{
			return false;
		}

		/// <summary>
		/// Position inputs open the OTC close-position window; a BaseOrder has its closing order
		/// placed directly, without a window. Anything else returns false.
		/// </summary>
		private bool DotNet_CloseOrder(object o)
		{
			if (o is OpenPositionDefinition || o is List<PositionDefinition>)
			{
				CreateComponent("OTC_CLOSE_POSITION", o);
				return true;
			}
			else if (o is BaseOrder)
			{
				L2OrderManager.GetInstance().CloseOrder(o).PlaceOrderWithOptionalOrderId();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Position inputs open the OTC delete-position window.
		/// </summary>
		private bool DotNet_DeleteOrder(object o)
		{
			if (o is OpenPositionDefinition || o is List<PositionDefinition>)
			{
				CreateComponent("OTC_DELETE_POSITION", o);
				return true;
			}
			else if(o is BaseOrder)
			{
				L2OrderManager.GetInstance().CloseOrder(o).PlaceOrderWithOptionalOrderId();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks input types in a fixed order. A book cost update opens AMEND_BOOK_COST. OTC
		/// positions or AccountAndPosObj open OTC_EDIT_LEVELS. Orders are routed by instrument.
		/// Share or contract positions and working or multiple orders go to
		/// SelectWOAmendTicketToOpen. Other inputs return false.
		/// </summary>
		private bool DotNetAmendOrder(object o)
		{
			if (o is BookCostUpdate)
			{
				CreateComponent("AMEND_BOOK_COST", o);
				return true;
			}
			else if (o is OpenPositionDefinition || o is List<OpenPositionDefinition> || o is AccountAndPosObj)
			{
				CreateComponent("OTC_EDIT_LEVELS", o);
				return true;
			}
            else if (o is BaseOrder)
			{
				//Calculate whether the instrument is open, then correct the order type.
				BaseOrder order = o as BaseOrder;
				InstrumentDefinitionClass inst = null;
                string symbol = order.Symbol;
                if (symbol != null)
                {
                    // Adds and then removes the symbol, so a definition is returned without the
                    // symbol staying added to the handler.
                    inst = _instruments.AddInstrument(symbol);
                    _instruments.RemoveInstrument(symbol);
                }
                // An unresolved or non-viewable instrument counts as handled, so Action returns
                // true without opening anything.
                if (inst == null)
                    return true;
                if (!inst.CanView)
                    return true;

                // Trade reports and off-book orders are checked first, so they open the amend
                // window even when they are parent or child orders.
                if (order.IsClientTradeReport || order.IsOffBook)
				{
					CreateComponent("TRADEREPORTAMEND",
	                    new object[] { L2OrderManager.GetInstance().NewOrder(o) });
					return true;
				}

				// We are not managing parent orders for the moment. All WO's go by child order.
				// We've got to have the child order in the underlying systems.
				if (order.IsParentOrder || order is ChildOrder)
				{
					CreateComponent("DMADealTicket", new object[] { L2OrderManager.GetInstance().NewOrder(o) });
					return true;
				}

				// FX and HS bond orders are passed raw. Futures receive the NewOrder result
				// itself. Equities receive it wrapped in a one-element array. Any other instrument
				// type returns false.
				switch (inst.Type)
				{
					case InstrumentDefinitionType.FX:
					case InstrumentDefinitionType.HSBond:
						CreateComponent("HS_NEW", o);
						return true;
					case InstrumentDefinitionType.Future:
						CreateComponent("DMAFuturesAmend", L2OrderManager.GetInstance().NewOrder(o));
						return true;
					case InstrumentDefinitionType.EQ:
						CreateComponent("DMADealTicket", new object[] { L2OrderManager.GetInstance().NewOrder(o) });
						return true;
					default:
						return false;
				}
			}
			else if((o is PositionDefinition && (o as PositionDefinition).IsShare) || (o is PositionDefinition && (o as PositionDefinition).IsContract) || (o is List<PositionDefinition>))
			{
				// A position list is accepted only when it holds exactly one entry, which then
				// replaces o. For example, a list of two returns false.
				List<PositionDefinition> posDefList = o as List<PositionDefinition>;
				if (posDefList != null)
				{
					if (posDefList.Count == 1)
					{
						o = posDefList[0];
					}
					else
						return false;
				}

				SelectWOAmendTicketToOpen(o);
				return true;
			}
			else if (o is WorkingOrderDefinition || o is L2.Business.OrderManager.Orders.MultipleOrder)
			{
				SelectWOAmendTicketToOpen(o);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Non-order inputs return true without action. Orders that are not parent orders return
		/// false. Only equity parent orders open a ticket, built from a WaveOrderRequest.
		/// </summary>
		private bool DotNet_WaveDealTicket(object o)
		{
			if (o is BaseOrder)
			{
				BaseOrder bo = o as BaseOrder;

				if (!bo.IsParentOrder)
					return false; // Only good for parent orders / Wave orders

				InstrumentDefinitionClass inst = null;
                string symbol = bo.Symbol;
                if (symbol != null)
                {
                    inst = _instruments.AddInstrument(symbol);
                    _instruments.RemoveInstrument(symbol);
                }
                if (inst == null)	
					return true;

				if (!inst.CanView)
					return true;
				switch (inst.Type)
				{
					case InstrumentDefinitionType.EQ:
						{
						CreateComponent("DMADealTicket", new object[] { L2OrderManager.GetInstance().NewOrder(new WaveOrderRequest(bo)) });
						return true;
						}
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Accepts a definition or a symbol. An unviewable OTC instrument is swapped for its
		/// alternative by GetAssociatedInstrument. The result is always true, even when nothing was
		/// opened.
		/// </summary>
		private bool DotNet_ParentOrderTicket(object o)
		{
			// This function resolves the order ticket to launch based on the
			// symbol given. All VenueSOR symbols should be mapped through SOR
			// given in to the actual instrument.
			InstrumentDefinitionClass instDef = o as InstrumentDefinitionClass;
			if (instDef == null)
			{
				string symbol = o as string;
				if (symbol != null)
				{
					// Try to find an instrument definition from any services - market data, entitled solutions, etc.
					instDef = _instruments.AddInstrument(symbol);
					_instruments.RemoveInstrument(symbol);
				}
			}
			instDef = GetAssociatedInstrument(instDef);
			if (instDef != null)
			{
				if (!instDef.CanView)
					return true;
				CreateComponent("DMADealTicket",
					new object[] { L2OrderManager.GetInstance().NewOrder(instDef) });
				return true;
			}

			return true;
		}

		/// <summary>
		/// o is split on spaces. With more than one token, the second is the symbol and any third
		/// to fifth tokens are passed on; with one token, the whole string is the symbol. Only
		/// equities open a ticket.
		/// </summary>
		private bool DotNet_DealTicket(object o)
		{
			// Launch a deal ticket from a symbol
			string[] formAndSymbol = (o as string).Split(' ');
			string symbol;
			if (formAndSymbol.Length > 1)
			{
				symbol = formAndSymbol[1];
			}
			else
			{
				symbol = o as string;
			}

			if (symbol == null)
				return false;
			InstrumentDefinitionClass instDef = _instruments.AddInstrument(symbol);
			_instruments.RemoveInstrument(symbol);

			instDef = GetAssociatedInstrument(instDef);

			if (instDef == null || !instDef.CanView)
				return true;

			if (formAndSymbol.Length > 1)
			{
				switch (instDef.Type)
				{
					case InstrumentDefinitionType.EQ:
						{
							// The array is as long as the token list, so tokens three to five keep
							// their positions. For example, "T SYM x y" gives [definition,
							// supported order types, "x", "y"]. Positions past the fifth stay
							// null.
							object[] details = new object[formAndSymbol.Length];
							details[0] = instDef;
							details[1] = L2OrderManager.GetInstance().SupportedOrderTypes(instDef);
							if (details.Length >= 3)
								details[2] = formAndSymbol[2];
							if (details.Length >= 4)
								details[3] = formAndSymbol[3];
							if (details.Length >= 5)
								details[4] = formAndSymbol[4];
							CreateComponent("DMADealTicket", details);
							return true;
						}
				}
				return false;
			}
			else
			{
				switch (instDef.Type)
				{
					case InstrumentDefinitionType.EQ:
						{
							CreateComponent("DMADealTicket", new object[] { instDef,
								L2OrderManager.GetInstance().SupportedOrderTypes(instDef) });
							return true;
						}
				}
			}
			return false;
		}

		/// <summary>
		/// Opens BETINPUT even when no definition could be found, passing null in that case, and
		/// always returns true.
		/// </summary>
		private bool BetInput(object o)
		{
			InstrumentDefinitionClass instDef = o as InstrumentDefinitionClass;
			if (instDef == null)
			{
				string symbol = o as string;
				if (symbol != null)
				{
					// Try to find an instrument definition from any services - market data, entitled solutions, etc.
					instDef = _instruments.AddInstrument(symbol);
					_instruments.RemoveInstrument(symbol);
				}

			}
			CreateComponent("BETINPUT", instDef);

			return true;
		}

		/// <summary>
		/// Looks up a symbol without keeping it added to the handler; a null symbol gives null.
		/// </summary>
		private InstrumentDefinitionClass GetInstrument(string strSymbol)
		{
			if (strSymbol != null)
			{
				// Try to find an instrument definition from any services - market data, entitled solutions, etc.
				var instDef = _instruments.AddInstrument(strSymbol);
				_instruments.RemoveInstrument(strSymbol);
				return instDef;
			}

			return null;
		}

		/// <summary>
		/// Accepts a definition, an extended definition, a symbol or a position, and resolves each
		/// to a definition. It then opens the window for its type and records history and a version
		/// request. An unresolved instrument returns true; an unhandled type returns false.
		/// </summary>
		private bool DotNet_NewL2Screen(object o)
		{
			//extract all the information from the respective types
			InstrumentDefinitionEx instDefEx = null;
			InstrumentDefinitionClass instDef = null;
			PositionDefinition posDef = null;
			if (o is InstrumentDefinitionClass)
			{
				instDef = o as InstrumentDefinitionClass;
			}
			else if (o is InstrumentDefinitionEx)
			{
				instDefEx = o as InstrumentDefinitionEx;
				instDef = instDefEx.Instrument;
			}
			else if (o is string)
			{
				string symbol = o as string;
				instDef = GetInstrument(symbol);
			}
			else if (o is PositionDefinition)
			{
				posDef = o as PositionDefinition;
				instDef = GetInstrument(posDef.Symbol);
			}

			instDef = GetAssociatedInstrument(instDef);
			if (instDef != null)
			{
				if (!instDef.CanView)
					return true;
				switch (instDef.Type)
				{
					case InstrumentDefinitionType.OTC:
						// Ctrl alone held bypasses the BETINPUT window; the equality test means
						// Ctrl with Shift does not count.
						if (_userManager.IsBetInputUser && !(Control.ModifierKeys == Keys.Control))
						{
							CreateComponent("BETINPUT", GetBetInputArgument(instDefEx, posDef, instDef));
						}
						else if (_userManager.IsBrightpoolUser)
						{
							CreateComponent("BRIGHTPOOL", GetBetInputArgument(instDefEx, posDef, instDef));
						}
						else
						{
							CreateComponent("OTC_NEW", instDefEx ?? (object)instDef);
						}
						
						AddToL2HistoryList(instDef);
						RequestInstrumentVersionUpdate(instDef);
						return true;
					case InstrumentDefinitionType.HSBond:
						CreateComponent("HS_NEW", instDef);
						AddToL2HistoryList(instDef);
						RequestInstrumentVersionUpdate(instDef);
						return true;
					case InstrumentDefinitionType.FX:
						// The Shift test masks the bit, so Shift with other modifiers still opens
						// the older FX window, which receives only the symbol.
						if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
							CreateComponent("FX_OLD", instDef.Symbol);
						else
						{
							CreateComponent("FX_NEW", instDef);
						}
						AddToL2HistoryList(instDef);
						RequestInstrumentVersionUpdate(instDef);
						return true;
					case InstrumentDefinitionType.Future:
						CreateComponent("FUTURES_NEW", instDef);
						AddToL2HistoryList(instDef);
						RequestInstrumentVersionUpdate(instDef);
						return true;
					case InstrumentDefinitionType.EQ:
						// History records the venue instrument, while the version request uses the
						// original definition.
						var venuifiedInstrument = GetVenueifiedInstrument(instDef);
						CreateComponent(
						   "EquitiesForm",
						   venuifiedInstrument ?? instDef); //default to instrument SOR if nothing came back

						AddToL2HistoryList(venuifiedInstrument ?? instDef);
						RequestInstrumentVersionUpdate(instDef);

						return true;
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Prefers the richest original input: the extended definition, then the position, then the
		/// plain definition.
		/// </summary>
		private static object GetBetInputArgument(InstrumentDefinitionEx defEx, PositionDefinition posDef, InstrumentDefinitionClass def)
		{
			object argument;
			if (defEx != null)
			{
				argument = defEx;
			}
			else if (posDef != null)
			{
				argument = posDef;
			}
			else
			{
				argument = def;
			}

			return argument;
		}

		/// <summary>
		/// Sets the resolved definition on the hedge before choosing the window. Equities overwrite
		/// it with the venue instrument. Types other than FX, futures and equities return false
		/// with nothing opened, though the definition has already been assigned.
		/// </summary>
		private bool LaunchHedgingFromExposureL2Screen(object o)
		{
			var hedgeDefinition = o as ExposureHedgeDefinition;
			if (hedgeDefinition != null)
			{
				//extract all the information from the respective types
				InstrumentDefinitionClass instDef = null;

				var symbol = hedgeDefinition.Symbol;
				if (!string.IsNullOrEmpty(symbol))
				{
					instDef = _instruments.AddInstrument(symbol);
					_instruments.RemoveInstrument(symbol);
				}


				instDef = GetAssociatedInstrument(instDef);
				if (instDef != null)
				{
					if (!instDef.CanView)
					{
						_logger.Error("Cannot view the instrument {0}", symbol);
						return true;
					}


					hedgeDefinition.InstrumentDefinition = instDef;
					switch (instDef.Type)
					{
						case InstrumentDefinitionType.FX:
							CreateComponent("FX_NEW", hedgeDefinition);
							AddToL2HistoryList(instDef);
							RequestInstrumentVersionUpdate(instDef);
							return true;
						case InstrumentDefinitionType.Future:
							CreateComponent("FUTURES_NEW", hedgeDefinition);
							AddToL2HistoryList(instDef);
							RequestInstrumentVersionUpdate(instDef);
							return true;
						case InstrumentDefinitionType.EQ:
							var venuifiedInstrument = GetVenueifiedInstrument(instDef);

							var instrumentToUse = venuifiedInstrument ?? instDef;

							hedgeDefinition.InstrumentDefinition = instrumentToUse;
							//default to instrument SOR if nothing came back
							CreateComponent("EquitiesForm",
								hedgeDefinition);

							AddToL2HistoryList(instrumentToUse);
							RequestInstrumentVersionUpdate(instDef);

							return true;
					}
				}
				else
				{
					_logger.Error("No instrument definition for symbol {0}", symbol);
					return false;
				}
			}
			else
			{
				_logger.Error("Hedge definition is null");
			}
			return false;
		}

		/// <summary>
		/// Remembers when each symbol was last asked for a version update, to decide whether
		/// another request is due.
		/// </summary>
		private readonly InstrumentRequestTimeDB _theTimeDb = new InstrumentRequestTimeDB();

		/// <summary>
		/// Sends a version request carrying the symbol, suffix and current version number as text,
		/// but only when the time record says one is due. It then records the request time for the
		/// symbol.
		/// </summary>
		private void RequestInstrumentVersionUpdate(InstrumentDefinitionClass instrumentDefinition)
		{
			var isRequestRequired = _theTimeDb.IsRequestRequiredForInstrument(instrumentDefinition.Symbol);
			if (isRequestRequired)
			{
				if (instrumentDefinition != null)
				{
					var requester = InstrumentDefinitionVersion_Requester.CreateInstance(
						new InstrumentVersionRequest(instrumentDefinition.Symbol,
							instrumentDefinition.SymbolSfx,
							instrumentDefinition.nVersion.ToString())
							);
					requester.RequestData();
					_theTimeDb.UpdateRequestTimeForInstrument(instrumentDefinition.Symbol);
				}
			}
		}

		/// <summary>
		/// Expects an array with at least four elements. Element 0 must be an instrument definition
		/// or null and is used for the chart message. Elements 1 to 3 are passed through to
		/// CHROMIUM_CTRL unchanged.
		/// </summary>
		private bool DotNet_LaunchTickChartAttached(object o)
		{
			if (o is object[])
			{
				string strMessage = null;
				ConstructTickChartURL((o as object[])[0], ref strMessage);

				InstrumentDefinitionClass instDef = (InstrumentDefinitionClass)((o as object[])[0]);

				if (instDef == null)
					return false;
				CreateComponent("CHROMIUM_CTRL", new Object[] { strMessage, instDef.Symbol, ((object[])o)[1], ((object[])o)[2], ((object[])o)[3] });

				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Writes a TickChart XML request into message. Positions use their parent RIC, escaped
		/// name and period. HS bonds and futures use the ISIN with an empty period. Other
		/// instruments use their OTC definition, or the alternative instrument for non-OTC ones. If
		/// no OTC definition is found, message is left as it was; on any exception it is set to
		/// null.
		/// </summary>
		private void ConstructTickChartURL(object o, ref string message)
		{
			try
			{
				PositionDefinition posDef = o as PositionDefinition;
				if (posDef != null)
				{
					string strSymbol = L2.Business.SORLookupService.SORLookup.Instance.SymbolObjectToParentRIC(posDef.Symbol, false);
					message = String.Format("<DOC><TYPE>TickChart</TYPE><SYMBOL>{0}</SYMBOL><GROUP>{1}</GROUP><PERIOD>{2}</PERIOD><LOCALE>en_GB</LOCALE></DOC>",
						strSymbol,
						System.Security.SecurityElement.Escape(posDef.Name),
						posDef.Period);
				}
				else
				{
					InstrumentDefinitionClass instDef = L2.Business.SORLookupService.SORLookup.Instance.SymbolObjectToParentInstrument(o);

					if (instDef != null)
					{
						InstrumentDefinitionOTC instOTC = null;

						// Because this may come in via a Def. with symbol as just a number
						// We have to use a special method that will convert to IDN or ISIN
						// If we launch from WatchCopy - we don't get the def. -
						// we always start with RIC.
						if (instDef is InstrumentDefinitionHS || instDef is InstrumentDefinitionFuture)
						{
							message = String.Format("<DOC><TYPE>TickChart</TYPE><SYMBOL>{0}</SYMBOL><GROUP>{1}</GROUP><PERIOD>{2}</PERIOD><LOCALE>en_GB</LOCALE></DOC>",
								instDef.Isin,
								System.Security.SecurityElement.Escape(instDef.Name),
								"");
						}
						else if (instDef.Type != InstrumentDefinitionType.OTC)
						{
							// If this is an LSE (say) instrument that has an associated instrument (i.e. OTC symbol)
							// We won't be able to find the RetailDB info for this symbol (RIC).
							// So, we must use the OTC code which should be the cached 'parent' row for this instrument.
							if (instDef.AltInstrument != null)
							{
								instOTC = instDef.AltInstrument as InstrumentDefinitionOTC;
							}
							else
							{
								L2.GeneralFunctionLibrary.Logger.Logger.LogError("ConstructTickChartURL error: could not obtain AltEpic for symbol " + (o as InstrumentDefinitionClass).Symbol);
							}
						}
						else
						{
							instOTC = instDef as InstrumentDefinitionOTC;
						}

						if (instOTC != null)
						{
							message = String.Format("<DOC><TYPE>TickChart</TYPE><SYMBOL>{0}</SYMBOL><GROUP>{1}</GROUP><PERIOD>{2}</PERIOD><LOCALE>en_GB</LOCALE></DOC>",
							instOTC.Symbol,
							System.Security.SecurityElement.Escape(instOTC.Name),
							instOTC.DisplayPeriod);
						}
					}
				}
			}
			catch (Exception ex)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.LogError("ConstructTickChartURL error: could not create URL for tickchart, ex: " + ex.Message);
				if (o is InstrumentDefinitionClass)
					L2.GeneralFunctionLibrary.Logger.Logger.LogError("ConstructTickChartURL: error symbol: " + (o as InstrumentDefinitionClass).Symbol);
				message = null;
			}
		}

		/// <summary>
		/// Appends the current UTC timestamp to the account and returns the RSA-encrypted result as
		/// hex.
		/// </summary>
		private static string MakeToken(string accountIn)
		{
			string account = accountIn;
			GetRTRAccount(ref account);
			return RsaEncrypt(account);
		}

		private static string RsaEncrypt(string message)
		{
			string result = "";
			try
			{
				RSA rsa = RSA.Create();
				// Only a modulus and an exponent are loaded, so this object holds a public key and
				// can encrypt but not decrypt.
				rsa.FromXmlString(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?><RSAKeyValue><Modulus>nf14N5IrYlMU/i8MzvcPY6A2NJ+MR8FYf+6U7EgOAifTOwsYjnbhIH6kyGpffg/mn7KgzBHe/OuCQtBGidPybM7x4/PMe7Ys063vM1StNxAzW8HF6IEfqk/vMkB9EDa4gIYzkcCa25IX18Fvjdd/P1Z5ZkAWyG6dgcoE4jcTP10=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

				RSAPKCS1KeyExchangeFormatter keyFormatter = new RSAPKCS1KeyExchangeFormatter(rsa);
				// ASCII encoding turns any non-ASCII character into '?' before encryption.
				byte[] messageInBytes = System.Text.Encoding.ASCII.GetBytes(message);
				byte[] encryptedMessage = keyFormatter.CreateKeyExchange(messageInBytes);
				// Each byte becomes two uppercase hex digits, for example 0x0A becomes "0A", so
				// the result is twice as long as the encrypted bytes.
				for (Int32 i = 0; i < encryptedMessage.Length; i++)
				{
					string hexValue = encryptedMessage[i].ToString("X2");
					result += hexValue;
				}
			}
			catch { }
			return result;
		}

		private static void GetRTRAccount(ref string account)
		{
			account = account + GetCurTime(true);
		}

		private static string GetCurTime(bool bUTC)
		{
			DateTime now = bUTC ? DateTime.UtcNow : DateTime.Now;
			// Gives 14 digits: two-digit day, two-digit month, four-digit year, then 24-hour
			// hours, minutes and seconds, with no separators.
			return String.Format("{0:dd}{0:MM}{0:yyyy}{0:HH}{0:mm}{0:ss}", now);
		}

		/// <summary>
		/// "EmptyChart" gives a request with no symbol. Otherwise a message is built, and if none
		/// could be built the command returns false.
		/// </summary>
		private bool DotNet_LaunchTickChart(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			string strMessage = null;
			if (o.ToString() != "EmptyChart")
			{
				ConstructTickChartURL(o, ref strMessage);
			}
			else
			{
				strMessage = "<DOC><TYPE>TickChart</TYPE></DOC>";
			}

			if (strMessage != null)
			{
				CreateComponent("CHROMIUM_CTRL", (object)strMessage);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Exactly Shift held returns false with no window opened.
		/// </summary>
		private bool DotNet_TradeReport(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			if (Control.ModifierKeys == Keys.Shift)
				return false; // Deprecated as top-level functionality - WatchCopy uses it as a function call.

			L2Application.CreateComponent("TRADEREPORT", string.Empty);
			return true;
		}

		private bool DotNet_TradeCorrection(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			if (Control.ModifierKeys == Keys.Shift)
				return false; // Deprecated as top-level functionality - WatchCopy uses it as a function call.

            L2Application.CreateTradeCorrectionForm();
            return true;
		}

		/// <summary>
		/// For an OTC symbol that has an LSE alternative with a symbol, the alternative's symbol is
		/// used instead. A non-string input opens the window with an empty argument.
		/// </summary>
		private bool DotNet_TimeAndSales(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			string symbol = o as string;
			InstrumentDefinitionLSE instDefLSE = null;
			InstrumentDefinitionClass instDef;
			if (symbol != null)
			{
				InstrumentDefinitionService idService = InstrumentDefinitionService.Instance;
				idService.GetInstrument(symbol, out instDef);
				if (instDef != null && instDef.AltInstrument != null && instDef is InstrumentDefinitionOTC)
				{
					instDefLSE = instDef.AltInstrument as InstrumentDefinitionLSE;
					if (instDefLSE != null && !String.IsNullOrEmpty(instDefLSE.Symbol))
						symbol = instDefLSE.Symbol;
				}
			}
			string argument = "";
			if (symbol != null)
			{
				argument = "<PARAMS><SYMBOL>" + symbol + "</SYMBOL><SYMBOLSFX></SYMBOLSFX></PARAMS>";
			}

			L2Application.CreateComponent("TIMESALES", argument);
			return true;
		}

		private bool DotNet_Alert(object o)
		{
			if(_userManager.IsBrightpoolUser)
				return false;

			if (o is BaseOrder)
			{
				BaseOrder order = o as BaseOrder;
				// The price is formatted with the current thread's culture, and the direction is
				// written as its enum member name.
				L2Application.CreateComponent("ALERT_EDITNEW", "<OrderAlert>" +
						"<Symbol>" + order.Symbol + "</Symbol>" +
						"<Price>" + order.Price.ToString() + "</Price>" +
						"<Direction>" + Enum.GetName(typeof(EnumTypes.TradeDirection), order.Direction) + "</Direction>" +
					"</OrderAlert>"
				);
			}
			else
			{
				// Other inputs resolve to a parent instrument first, then fall back to the raw
				// string. With neither, the plain ALERT window opens.
				InstrumentDefinitionClass instDef = L2.Business.SORLookupService.SORLookup.Instance.SymbolObjectToParentInstrument(o);
				string symbol = o as string;
				if (instDef != null)
				{
					var instDefOTC = instDef as InstrumentDefinitionOTC;
					L2Application.CreateComponent("ALERT_EDITNEW", "<Symbol>" + (instDefOTC != null ? instDefOTC.Symbol : instDef.Symbol) + "</Symbol>");
				}
				else if (symbol != null)
				{
					L2Application.CreateComponent("ALERT_EDITNEW", "<Symbol>" + symbol + "</Symbol>");
				}
				else
				{
					L2Application.CreateComponent("ALERT", string.Empty);
				}
			}
			
			return true;
		}

		private bool DotNet_AutoTradeClient(object o)
		{
			if(_userManager.IsBrightpoolUser)
				return false;

			L2Application.CreateComponent("AUTO_TRADE_CLIENT", string.Empty);
			return true;
		}

		/// <summary>
		/// Missing or non-string column widths become an empty string.
		/// </summary>
		private bool DotNet_TradeBook(object o)
		{
			string colWidths = o as string;
			if (colWidths == null)
				colWidths = string.Empty;

			L2Application.CreateComponent("TRADEBOOK", colWidths);
			return true;
		}

		private bool DotNet_WatchListPro(object o)
		{
			if(_userManager.IsBrightpoolUser)
				return false;

			CreateComponent("TRADEBASKET", string.Empty);
			return true;
		}

		private bool DotNet_Positions(object o)
		{
			CreateComponent("POSITIONS", string.Empty);
			return true;
		}

		/// <summary>
		/// A string is wrapped as an Index element and an XmlDocument is passed as its outer XML;
		/// any other input returns false.
		/// </summary>
		private bool DotNet_Trigger(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			string command = "TRIGGER";
			string strIndex = o as string;

			if (strIndex != null)
			{
				CreateComponent(command, @"<Index>" + strIndex + @"</Index>");
				return true;
			}

			XmlDocument xmlDoc = o as XmlDocument;
			if (xmlDoc != null)
			{
				try
				{
					CreateComponent(command, xmlDoc.OuterXml);
					return true;

				}
				catch (Exception ex)
				{
					L2.GeneralFunctionLibrary.Logger.Logger.LogError("Error launching trigger page", ex);
				}
			}

			return false;
		}

		private bool DotNet_Ticker(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			string command = "TICKER";

			string strIndex = o as string;
			if (strIndex != null)
			{
				// A new GUID is written into every ticker request, so no two launches share the
				// same XML.
				CreateComponent(command, @"<ticker guid=""" + System.Guid.NewGuid().ToString() +
					@""" index=""" + strIndex + @""" />");
				return true;
			}

			XmlDocument xmlDoc = o as XmlDocument;
			if (xmlDoc != null)
			{
				try
				{
					CreateComponent(command, xmlDoc.OuterXml);
					return true;
				}
				catch (Exception ex)
				{
					L2.GeneralFunctionLibrary.Logger.Logger.LogError("Error launching ticker ", ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Resolves a RIC and prefers the LSE definition's RICCode, using the OTC definition's
		/// alternative when needed. It records the LSE instrument in news history and opens NEWS
		/// with or without a symbol.
		/// </summary>
		private bool DotNet_ReutersNews(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			string ric = L2.Business.SORLookupService.SORLookup.Instance.SymbolObjectToParentRIC(o, true);

			InstrumentDefinitionClass instDef = o as InstrumentDefinitionClass;

			InstrumentDefinitionLSE instDefLSE = null;
			if (instDef == null && ric != null)
			{
				InstrumentDefinitionService idService = InstrumentDefinitionService.Instance;
				idService.GetInstrument(ric, out instDef);
			}
			if (instDef != null)
			{
				if (instDef is InstrumentDefinitionOTC)
				{
					instDefLSE = instDef.AltInstrument as InstrumentDefinitionLSE;
				}
				else
				{
					instDefLSE = instDef as InstrumentDefinitionLSE;
				}

				ric = (instDefLSE != null && !String.IsNullOrEmpty(instDefLSE.RICCode)) ? instDefLSE.RICCode : instDef.Symbol;
				if (instDefLSE != null)
				{
					AddToNewsHistoryList(instDefLSE);
				}
			}

			

			string strMessage;
			if (ric != null)
			{
				strMessage = string.Format("<DOC><TYPE>ReutersNews</TYPE><SYMBOL>{0}</SYMBOL></DOC>", ric);
			}
			else
			{
				strMessage = "<DOC><TYPE>ReutersNews</TYPE></DOC>";
			}
			CreateComponent("NEWS", (object)strMessage);
			return true;
		}

		private bool DotNet_Dictionary(object o)
		{
			CreateComponent("DICTIONARY_VIEWER", string.Empty);
			return true;
		}

		private bool DotNet_MonkeySheet(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			CreateComponent("MUNKEH2", string.Empty);
			return true;
		}

		/// <summary>
		/// Entry point for the L2History command: ignores anything that is not a definition and
		/// always returns true.
		/// </summary>
		private bool AddToL2HistoryList(object o)
		{
			InstrumentDefinitionClass instDef = o as InstrumentDefinitionClass;
			if (instDef != null)
			{
				AddToL2HistoryList(instDef);
			}
			return true;
		}

		/// <summary>
		/// Uses the first MAIN_WINDOW plugin's "Level2" history list. OTC items keep their own
		/// symbol and short name. Other instruments are replaced by their SOR parent when one
		/// resolves. The search service is updated with the same definition, and the item is added
		/// under the list's SyncRoot. Errors are logged as warnings and swallowed.
		/// </summary>
		public void AddToL2HistoryList(InstrumentDefinitionClass def)
		{
			try
			{
				IL2DotNetLauncherPlugin[] plugins = GetExecutingPlugins("MAIN_WINDOW");
				if (plugins == null || plugins.Length == 0)
					return;

				IHistoryListManager histUpdate = plugins[0] as IHistoryListManager;
				HistoryList lvHist = histUpdate.GetHistoryList("Level2");

				// Convert to HistoryItem class
				HistoryItem hist;
				InstrumentDefinitionClass tempDef = def;
				if (def is InstrumentDefinitionOTC)
				{
					hist = new HistoryItem(def.Symbol, def.SymbolSfx, def.ShortName);
				}
				else
				{
					InstrumentDefinitionService idService = InstrumentDefinitionService.Instance;
					string parent = L2.Business.SORLookupService.SORLookup.Instance.GetParent(def.Symbol);
					InstrumentDefinitionClass parentDef;
					if (!String.IsNullOrEmpty(parent))
					{
						if (idService.GetInstrument(parent, out parentDef))
						{
							tempDef = parentDef;
						}
					}
					hist = new HistoryItem(tempDef.Symbol, tempDef.SymbolSfx);
				}

				SearchService.Instance.AddOrUpdateHistoryItem(tempDef);

				lock (lvHist.SyncRoot)
				{
					lvHist.Add(hist);
				}
			}
			catch (Exception ex)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.WARN, "Error retreiving last used stock", ex);
			}

			//Problem: This code will add any instrument that can be retrieved from the L2 system (e.g. as "sor" for tradeholder)
			//This could be either an existing instrument or a hypothetical one. You should therefore be careful about what levels of instHistory you add
			//as this could pollute history list.
		}
		/// <summary>
		/// Like the Level2 history, but it skips OTC definitions, uses the "News" list and does not
		/// update the search service.
		/// </summary>
		public void AddToNewsHistoryList(InstrumentDefinitionClass def)
		{
			try
			{
				IL2DotNetLauncherPlugin[] plugins = GetExecutingPlugins("MAIN_WINDOW");
				if (plugins == null || plugins.Length == 0 || def is InstrumentDefinitionOTC)
					return;

				IHistoryListManager histUpdate = plugins[0] as IHistoryListManager;
				HistoryList lvHist = histUpdate.GetHistoryList("News");
				// Convert to HistoryItem class
				HistoryItem hist;
				InstrumentDefinitionClass tempDef = def;
				InstrumentDefinitionService idService = InstrumentDefinitionService.Instance;
				string parent = L2.Business.SORLookupService.SORLookup.Instance.GetParent(def.Symbol);
				InstrumentDefinitionClass parentDef;
				if (!String.IsNullOrEmpty(parent))
				{
					if (idService.GetInstrument(parent, out parentDef))
					{
						tempDef = parentDef;
					}
				}
				hist = new HistoryItem(tempDef.Symbol, tempDef.SymbolSfx);
				lock (lvHist.SyncRoot)
				{
					lvHist.Add(hist);
				}
			}
			catch (Exception ex)
			{
				L2.GeneralFunctionLibrary.Logger.Logger.Log(L2.GeneralFunctionLibrary.Logger.LogLevel.WARN, "Error retreiving last used news instrument", ex);
			}
		}
		public bool LaunchMainExposureHedge()
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			CreateComponent("EXPOSURE_HEDGE_CLIENT", string.Empty);

			return true;
		}

		private bool TradeHistory(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			CreateComponent("TradeHistory", o);
			return true;
		}

		private bool ReleaseNotes(object o)
		{
			CreateComponent("ReleaseNotes", o);
			return true;
		}

		private bool DotNet_ManualOrders(object o)
		{
			if (_userManager.IsBrightpoolUser)
				return false;

			CreateComponent("ManualOrders", o);
			return true;
		}

		private bool DotNet_TradeBookHistory(object o)
		{
			CreateComponent("TradeBookHistory", string.Empty);

			return true;
		}

		/// <summary>
		/// Only an unviewable OTC definition with an AltSymbol is replaced, by the lookup for that
		/// alternative, which may be null. Viewable or non-OTC definitions are returned unchanged.
		/// </summary>
		private InstrumentDefinitionClass GetAssociatedInstrument(InstrumentDefinitionClass def)
		{
			if (def != null)
			{
				if (def.CanView == false && (def.Type == InstrumentDefinitionType.OTC))
				{
					var otcInstrumentDefinition = def as InstrumentDefinitionOTC;

					if ((otcInstrumentDefinition != null) && !String.IsNullOrEmpty(otcInstrumentDefinition.AltSymbol))
					{
						def = _instruments.AddInstrument(otcInstrumentDefinition.AltSymbol);
						_instruments.RemoveInstrument(otcInstrumentDefinition.AltSymbol);
					}
				}
			}
			return def;
		}

		/// <summary>
		/// Guards reads and writes of _logon in LaunchToolbar.
		/// </summary>
		private readonly object _padlock = new object();

		/// <summary>
		/// Serialises startup in UserManagerUpdateEvent with _doneInit.
		/// </summary>
		private readonly object _doneInitLock = new object();
		
		private readonly IL2LocalConfigRepositoryPluginHandle _pluginConfigOptions = new PluginConfigOptions();

		/// <summary>
		/// When true, trade-book start and TRADEBOOK windows go to the hidden thread; when false,
		/// to the parent form's thread.
		/// </summary>
		bool _tradeBookOwnThread = true;
		/// <summary>
		/// Last logon state LaunchToolbar acted on; a false-to-true change triggers startup.
		/// </summary>
		private bool _logon;
	}
}
