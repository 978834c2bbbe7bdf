/*
 * Creates, tracks, positions and closes the launcher's plugin windows, which are registered as
 * running instances in ComponentEntryDB, and saves and restores named window layouts. A request
 * goes CreateFormAndShow → CreateForm; CreateForm either reuses a running instance with the same
 * DataID (raising it, passing it the new parameters and disposing the new plugin) or registers the
 * new plugin and hooks its PluginClosed event to CloseWindowAndRemoveEntry. _linkedIEList ties
 * instrument symbols to attached news and tick chart browser controls, so closing a symbol's
 * window also closes its linked controls. LoadLayout postpones TRIGGER2 windows until indices
 * download and instrument windows until the instrument database answers. ActivateConfigSystem and
 * SetTradebookThreadingContext must be called first, because the postponed and TRADEBOOK creations
 * run through those forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;
using L2.Business;
using L2.Business.Hedging;
using L2.Business.SORLookupService;
using L2.GeneralFunctionLibrary;
using L2.GeneralFunctionLibrary.ComponentDatabase;
using L2.GeneralFunctionLibrary.Interfaces;
using L2.GeneralFunctionLibrary.Launcher;
using L2.GeneralFunctionLibrary.Layout;
using L2.GeneralFunctionLibrary.Logger;
using L2.GeneralFunctionLibrary.ConfigDatabase;

namespace L2DotNetLauncher
{
    /// <summary>
    /// Implements IDisposable only to dispose the shared UniversalLauncher; the finalizer reaches
    /// the same code path.
    /// </summary>
    internal class DotNetLauncherWindowDictionary : IDisposable
    {
        /// <summary>
        /// Lock object for the lazy creation of _instance in Instance.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly ILogger Logger = new Logger(typeof (DotNetLauncherWindowDictionary));
        /// <summary>
        /// Pre-tidy positions keyed by form, written by both tidy methods just before they move a
        /// window. RestorePositionsOfWindows replays and clears them. A second tidy with no restore
        /// in between overwrites each entry with the already-tidied position.
        /// </summary>
        private readonly Dictionary<Form, Point> _positionsOfControlsPriorToTidy;
        /// <summary>
        /// Keyed by component type: where the last window of that type closed, with negative
        /// coordinates stored as (0,0). CreateFormAndShow(string, object) opens the next window of
        /// that type there and then advances the stored point by (20,20), so repeated opens
        /// cascade.
        /// </summary>
        private readonly Dictionary<string, Point> _positionsOfLastControlClosed;
        /// <summary>
        /// Maps symbol plus NEWS_KEY or TICKCHART_KEY to the DataID of the attached control for
        /// that symbol. For symbol "ABC", a news control is stored under "ABCReutersNews". Each
        /// symbol therefore has at most one news link and one tick chart link. The 5 is only the
        /// initial capacity.
        /// </summary>
        private readonly Dictionary<string, string> _linkedIEList = new Dictionary<string, string>(5);

        /// <summary>
        /// These two keys serve as substrings searched for inside DataIDs and as suffixes of the
        /// _linkedIEList keys.
        /// </summary>
        private readonly string NEWS_KEY = "ReutersNews";
        private readonly string TICKCHART_KEY = "TickChart";
        /// <summary>
        /// Used to relaunch attached tick charts in UpdateComponentLaunchDetails; disposed by
        /// Dispose.
        /// </summary>
        private readonly UniversalLauncher _launcher = new UniversalLauncher();
        /// <summary>
        /// Parallel queues of parameters and bounds for TRIGGER2 windows that are waiting for the
        /// indices download. They must be enqueued in pairs so that
        /// IndicesManager_IndicesDownloaded can dequeue matching elements together.
        /// </summary>
        private readonly Queue<string> _triggerRequests = new Queue<string>();
        private readonly Queue<Rectangle> _triggerRecs = new Queue<Rectangle>();
        private bool _disposed;
        /// <summary>
        /// Appended to the Personal folder path. If this gzip-compressed XML file exists,
        /// LoadLayout migrates it instead of reading the config database.
        /// </summary>
        private const string LayoutFileName = @"\My L2Dealer\Config Files\layout.data";
        /// <summary>
        /// Pixel gap below the top of the working area where MoveAllContainersToLeft starts each
        /// column.
        /// </summary>
        public static readonly int TopSpaceForContainer = 110;
        /// <summary>
        /// Null until ActivateConfigSystem runs. It is the BeginInvoke target that moves postponed
        /// creations onto its UI thread, so a postponed callback that fires before it is set
        /// throws.
        /// </summary>
        private Form _parentForm;
        /// <summary>
        /// TRADEBOOK windows are created and have their state changed through Invoke on this form,
        /// so they live on its thread. It must be set before LoadLayout, SaveLayout or ApplyLayout
        /// meets a TRADEBOOK entry.
        /// </summary>
        private TBThreadForm _tbThreadForm = null;
        /// <summary>
        /// Makes LoadLayout run at most once. It is set after either the migration path or a normal
        /// load.
        /// </summary>
        private bool _layoutLoaded;
        private static DotNetLauncherWindowDictionary _instance;

        /// <summary>
        /// The suffix is chosen by the key the dataID contains, with news tested first; a dataID
        /// containing neither key adds nothing. Dictionary.Add throws ArgumentException if the key
        /// already exists.
        /// </summary>
        private void AddSymbolToLinkedIEList(string symbol, string dataID)
        {
            if(dataID.Contains(NEWS_KEY))
                _linkedIEList.Add(symbol + NEWS_KEY, dataID);
            else if(dataID.Contains(TICKCHART_KEY))
                _linkedIEList.Add(symbol + TICKCHART_KEY, dataID);
        }
        /// <summary>
        /// A news dataID only ever removes the news link. Any other dataID removes the tick chart
        /// link, even when it does not contain TICKCHART_KEY.
        /// </summary>
        private void RemoveSymbolFromLinkedIEList(string symbol, string dataID)
        {
            if (dataID.Contains(NEWS_KEY))
            {
                if (_linkedIEList.ContainsKey(symbol + NEWS_KEY))
                    _linkedIEList.Remove(symbol + NEWS_KEY);
            }
            else if (_linkedIEList.ContainsKey(symbol + TICKCHART_KEY))
            {
                _linkedIEList.Remove(symbol + TICKCHART_KEY);
            }
        }
        /// <summary>
        /// Drops both links for a symbol; used when the symbol's main window closes.
        /// </summary>
        private void RemoveAllSymbolsFromLinkedIEList(string symbol)
        {
            if (_linkedIEList.ContainsKey(symbol + NEWS_KEY))
                _linkedIEList.Remove(symbol + NEWS_KEY);
            if (_linkedIEList.ContainsKey(symbol + TICKCHART_KEY))
                _linkedIEList.Remove(symbol + TICKCHART_KEY);
        }

        /// <summary>
        /// True if the symbol has either kind of link; a null symbol gives false before any lookup.
        /// </summary>
        private bool LinkedIEListContainsSymbol(string symbol)
        {
            return symbol == null ? false :
                _linkedIEList.ContainsKey(symbol + NEWS_KEY) || _linkedIEList.ContainsKey(symbol + TICKCHART_KEY);
        }
        /// <summary>
        /// Null-safe test for a news link only.
        /// </summary>
        private bool SymbolHasAttachedNews(string symbol)
        {
            return symbol == null ? false : _linkedIEList.ContainsKey(symbol + NEWS_KEY);
        }
        /// <summary>
        /// Null-safe test for a tick chart link only.
        /// </summary>
        private bool SymbolHasAttachedTickChart(string symbol)
        {
            return symbol == null ? false : _linkedIEList.ContainsKey(symbol + TICKCHART_KEY);
        }
        /// <summary>
        /// Treats both null and empty symbols as not linked. The link kind comes from dataID: news
        /// if it contains NEWS_KEY, otherwise tick chart.
        /// </summary>
        private bool LinkedIEListContainsSymbol(string symbol, string dataID)
        {
            return (symbol == null || symbol == string.Empty) ? false :
                dataID.Contains(NEWS_KEY) ? _linkedIEList.ContainsKey(symbol + NEWS_KEY) :
                _linkedIEList.ContainsKey(symbol + TICKCHART_KEY);
        }
        /// <summary>
        /// Returns a fixed two-slot array: [0] holds the news DataID and [1] the tick chart DataID.
        /// A missing link leaves its slot null, so callers skip nulls.
        /// </summary>
        private string[] GetDataIDsOfLinkedIEControlsFromSymbol(string symbol)
        {
            string[] strs = new string[2];
            if (_linkedIEList.ContainsKey(symbol + NEWS_KEY))
            {
                strs[0] = _linkedIEList[symbol + NEWS_KEY];
            }
            if (_linkedIEList.ContainsKey(symbol + TICKCHART_KEY))
            {
                strs[1] = _linkedIEList[symbol + TICKCHART_KEY];
            }

            return strs;
        }
        /// <summary>
        /// Returns the linked DataID of the kind implied by dataID, with a non-news dataID meaning
        /// tick chart, or string.Empty when there is no such link.
        /// </summary>
        private string GetDataIDOfLinkedIEControlFromSymbol(string symbol, string dataID)
        {
            if (dataID.Contains(NEWS_KEY) && _linkedIEList.ContainsKey(symbol + NEWS_KEY))
            {
                return _linkedIEList[symbol + NEWS_KEY];
            }
            else if (!dataID.Contains(NEWS_KEY) && _linkedIEList.ContainsKey(symbol + TICKCHART_KEY))
            {
                return _linkedIEList[symbol + TICKCHART_KEY];
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// obj as object[] carries the dataId at index 0, the new symbol at index 1 and the old
        /// symbol at index 3. A true result tells CreateForm to register the new plugin. A false
        /// result means the plugin was handed to an existing control or discarded, and CreateForm
        /// then returns null without adding it.
        /// </summary>
        private bool ProcessAttachedIEControl(object obj, IL2DotNetLauncherPlugin plugin, ComponentEntry componentEntry, L2.GeneralFunctionLibrary.Launcher.IL2DotNetLauncherPlugin2 type2Plugin)
        {
            // This method determines whether or not this is a new IE control or one that is already running in the list.
            // Returns false if it is an internet explorer control that needs to be disposed (further processed).
            IL2AttachedIEControl attachedIEControl = plugin as IL2AttachedIEControl;
            if (attachedIEControl != null && obj is object[])
            {
                string dataId = (string)((object[])obj)[0];
                string symbol = (string)((object[])obj)[1];
                string oldSymbol = (string)((object[])obj)[3];

                // Fetched before the containment check so the loop below can walk both link slots
                // of the old symbol.
                string[] dataIDsOfControlsForSymbol = GetDataIDsOfLinkedIEControlsFromSymbol(oldSymbol);

                // The old symbol is already linked, so the existing attached control is moved to
                // the new symbol rather than keeping the new plugin.
                if (LinkedIEListContainsSymbol(oldSymbol))
                {
                    foreach (string dataIDOfControlForSymbol in dataIDsOfControlsForSymbol)
                    {
                        if (dataIDOfControlForSymbol == null)
                            continue;
                        // Matches a link of the same kind as the new plugin. The third case
                        // handles a plugin with an empty DataID and no dataId in obj: it is
                        // treated as a tick chart relink.
                        if ((dataIDOfControlForSymbol.Contains(NEWS_KEY) && plugin.DataID.Contains(NEWS_KEY))
                            || (dataIDOfControlForSymbol.Contains(TICKCHART_KEY) && plugin.DataID.Contains(TICKCHART_KEY))
                            || (plugin.DataID == string.Empty && dataId == null && dataIDOfControlForSymbol.Contains(TICKCHART_KEY)))
                        {
                            // The old key is removed before the new one is added, so a remaining
                            // link under the old symbol cannot match again later in this loop.
                            RemoveSymbolFromLinkedIEList(oldSymbol, dataIDOfControlForSymbol);
                            // With no dataId the existing control keeps its own DataID under the
                            // new symbol; otherwise the new plugin's DataID is recorded.
                            if(dataId == null)
                                AddSymbolToLinkedIEList(symbol, dataIDOfControlForSymbol);
                            else
                                AddSymbolToLinkedIEList(symbol, plugin.DataID);
                            // componentEntry is the entry for the new plugin's own component type,
                            // so the linked control is looked up among instances of that same type
                            // by its DataID.
                            ExecutingComponentEntry linkedExecutingComponentEntry = componentEntry.Instances[dataIDOfControlForSymbol];
                            if (linkedExecutingComponentEntry != null)
                            {
                                // Assigning to the parameter only changes this method's copy;
                                // CreateForm's plugin2 variable keeps its value.
                                type2Plugin = linkedExecutingComponentEntry.Handle as L2.GeneralFunctionLibrary.Launcher.IL2DotNetLauncherPlugin2;
                                if (type2Plugin != null)
                                {
                                    // Parameters reach the existing control only when obj carried
                                    // a dataId; the new plugin is disposed in either case.
                                    if (dataId != null)
                                        type2Plugin.UpdateParams(obj);
                                    IDisposable disposablePlugin = plugin as IDisposable;
                                    if (disposablePlugin != null)
                                        disposablePlugin.Dispose();
                                }
                            }
                        }
                    }
                    // Returned whether or not any link matched, so the new plugin is never
                    // registered on this branch.
                    return false;
                }
                else
                {
                    // No dataId and no existing link means there is nothing for the new plugin to
                    // attach to, so it is disposed and dropped.
                    if (dataId == null)
                    {
                        IDisposable disposablePlugin = plugin as IDisposable;
                        if (disposablePlugin != null)
                            disposablePlugin.Dispose();
                        return false;
                    }                    
                    else if (!LinkedIEListContainsSymbol(symbol, plugin.DataID))
                    {
                        AddSymbolToLinkedIEList(symbol, plugin.DataID);
                    }
                }
            }
            else if (attachedIEControl != null && obj is string && (obj as string).Contains("Attached:"))
            {
                // "Attached:ABC" splits into ["Attached", "ABC"] and links symbol "ABC". A string
                // with more colons gives more parts and links nothing, but the method still
                // returns true.
                string[] symbolAndSize = (obj as string).Split(new char[] { ':' });
                if (symbolAndSize.Length == 2)
                {
                    if (!LinkedIEListContainsSymbol(symbolAndSize[1], plugin.DataID))
                    {
                        AddSymbolToLinkedIEList(symbolAndSize[1], plugin.DataID);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Dispose(bool) disposes _launcher whichever flag it is given, so finalization and
        /// explicit disposal do the same work.
        /// </summary>
        ~DotNetLauncherWindowDictionary()
        {
            Dispose(false);
        }

        /// <summary>
        /// Loads all component assemblies into ComponentEntryDB, so the first access to Instance
        /// pays that cost.
        /// </summary>
        private DotNetLauncherWindowDictionary()
        {
            ComponentEntryDB.Instance.loadAllAssemblies();
            _positionsOfLastControlClosed = new Dictionary<string, Point>();
            _positionsOfControlsPriorToTidy = new Dictionary<Form, Point>();
        }

        /// <summary>
        /// The check and the creation both happen under SyncRoot, so concurrent first calls still
        /// produce a single instance.
        /// </summary>
        public static DotNetLauncherWindowDictionary Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new DotNetLauncherWindowDictionary();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Must be called before any layout operation that touches a TRADEBOOK window.
        /// </summary>
        internal void SetTradebookThreadingContext(TBThreadForm tbThreadForm)
        {
            _tbThreadForm = tbThreadForm;
        }

        /// <summary>
        /// Builds a plugin's inner control without registering an instance or hooking PluginClosed.
        /// Only groupable plugins yield a control; anything else returns null. The control is
        /// stamped with its component type so CreateFormHost can later find its entry.
        /// </summary>
        internal UserControl CreateControlWithNoHarness(string theComponent, string p)
        {
            var plugin = ComponentEntryDB.Instance[theComponent].createPlugin();
            plugin.PluginParam = new PluginParameters(p);
            var groupablePlugin = plugin as IL2GroupablePlugin;
            if (groupablePlugin != null)
            {
                var control = groupablePlugin.GetControl() as IL2GroupablePluginCtrl;
                if (control != null)
                {
                    control.ComponentType = theComponent;
                }
                return control as UserControl;
            }
            return null;
        }

        /// <summary>
        /// Stores the form whose thread runs the postponed window creations.
        /// </summary>
        public void ActivateConfigSystem(Form parentForm)
        {
            _parentForm = parentForm;
        }

        /// <summary>
        /// Returns null for an unknown componentID but an empty array for a known component with no
        /// running instances.
        /// </summary>
        public IL2DotNetLauncherPlugin[] GetExecutingPlugins(string componentID)
        {
            var entry = ComponentEntryDB.Instance[componentID];
            if (entry == null)
            {
                return null;
            }

            var returnVal = new List<IL2DotNetLauncherPlugin>();
            foreach (ExecutingComponentEntry e in entry.Instances)
            {
                returnVal.Add(e.Handle);
            }
            return returnVal.ToArray();
        }

        /// <summary>
        /// Tiles repositionable forms in columns on the primary screen, using coordinates relative
        /// to its working area. Example: a 1920x1040 working area with 400x500 forms. The first
        /// goes at (0,110) and y becomes 610. For the second, 610+500 exceeds 1040, so it starts a
        /// new column at x=400, y=110. A column that would cross the right edge wraps x back to 0.
        /// </summary>
        public void MoveAllContainersToLeft()
        {
            // Holds the column position, X, and the next free Y, keyed by working area; only the
            // primary screen is used, so there is a single key.
            var heights = new Dictionary<Rectangle, Point>();
            Screen activeScreen = Screen.PrimaryScreen;

            heights[activeScreen.WorkingArea] = new Point(0, TopSpaceForContainer);

            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                if (entry.Handle == null || !entry.Handle.RepositionAllowed)
                {
                    continue;
                }
                var form = entry.Handle as Form;
                if (form == null)
                {
                    continue;
                }

                Rectangle workingArea = activeScreen.WorkingArea;
                int x = heights[workingArea].X;
                int y = heights[workingArea].Y;

                if (y + form.Height > workingArea.Height)
                {
                    y = TopSpaceForContainer;
                    // The next column is offset by the width of the form being placed, not by the
                    // widest form already in the column.
                    x += form.Width;
                }
                if (x + form.Width > workingArea.Width)
                {
                    x = 0;
                }

                // Recorded before moving, so RestorePositionsOfWindows can undo this tidy.
                _positionsOfControlsPriorToTidy[form] = new Point(form.Left, form.Top);

                form.Left = x + workingArea.Left;
                form.Top = y + workingArea.Top;

                y += form.Height;

                heights[workingArea] = new Point(x, y);
            }
        }

        /// <summary>
        /// Expands the symbol to the list SORLookup gives for its parent, or to the symbol alone
        /// when it has no parent. It then scans running forms that implement
        /// IL2DotNetLauncherPlugin2, comparing their PersistantObjectData with each candidate. The
        /// first match that subscribes to dynamic updates is notified and the method returns at
        /// once, so at most one component is notified per call.
        /// </summary>
        public void InformTargetOfNewerVersion(string symbol)
        {
            List<string> acceptableSymbols;
            string parent = SORLookup.Instance.GetParent(symbol);
            if (!string.IsNullOrEmpty(parent))
                acceptableSymbols = SORLookup.Instance.GetNodes(parent);
            else
            {
                acceptableSymbols = new List<string>();
                acceptableSymbols.Add(symbol);
            }

            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                if (entry.Handle == null)
                {
                    continue;
                }
                var form = entry.Handle as Form;
                if (form == null)
                {
                    continue;
                }

                var plugin2 = form as IL2DotNetLauncherPlugin2;
                if (plugin2 == null)
                {
                    continue;
                }

                foreach (string update in acceptableSymbols)
                {
                    if (IsDynUpdateThisRunningComponent(entry.Handle, plugin2.PersistantObjectData, update))
                        return;
                }
            }
        }

        /// <summary>
        /// Returns true only when the symbols match and the handle is an update subscriber, sending
        /// the notification along the way. A matching non-subscriber returns false, so the search
        /// goes on.
        /// </summary>
        private bool IsDynUpdateThisRunningComponent(IL2DotNetLauncherPlugin existingHandle, string existingSymbol, string update)
        {
            if (existingSymbol == update)
            {
                IL2DynamicUpdateSubscriber updateSubscriber = existingHandle as IL2DynamicUpdateSubscriber;
                if (updateSubscriber == null)
                {
                    return false;
                }
                updateSubscriber.OnInstrumentVersionChanged();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Moves every repositionable form to the left edge with its bottom on the working area's
        /// bottom, so the tidied forms overlap at one spot.
        /// </summary>
        public void MoveAllContainersToBottomLeft()
        {
            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                if (entry.Handle == null || !entry.Handle.RepositionAllowed)
                {
                    continue;
                }
                var form = entry.Handle as Form;
                if (form == null)
                {
                    continue;
                }

                Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;

                _positionsOfControlsPriorToTidy[form] = new Point(form.Left, form.Top);

                form.Left = workingArea.Left;
                form.Top = workingArea.Bottom - form.Height;
            }
        }

        /// <summary>
        /// Replays every saved pre-tidy position and then forgets them all, so a second restore
        /// does nothing.
        /// </summary>
        public void RestorePositionsOfWindows()
        {
            foreach (KeyValuePair<Form, Point> kvp in _positionsOfControlsPriorToTidy)
            {
                kvp.Key.Left = kvp.Value.X;
                kvp.Key.Top = kvp.Value.Y;
            }
            _positionsOfControlsPriorToTidy.Clear();
        }

        /// <summary>
        /// Passing a string selects this overload. It also returns null, after logging, when
        /// creation fails or when CreateForm reuses an existing instance. A plugin that is not a
        /// Form is returned without being shown.
        /// </summary>
        public IL2DotNetLauncherPlugin CreateFormAndShow(string formType, string formParams)
        {
            try
            {
                IL2DotNetLauncherPlugin thePlugin = CreateForm(formType, formParams);
                if (thePlugin is Form)
                {
                    ShowWindow(thePlugin as Form);
                }

                return thePlugin;
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error creating {0} form with following parameters:\r\n{1}\r\n",
                    formType, formParams);
                L2.GeneralFunctionLibrary.Logger.Logger.Log(LogLevel.ERROR, errorMessage, ex);
            }

            return null;
        }

        /// <summary>
        /// True if any running instance of the component has the given DataID and is a Form;
        /// minimized forms are restored first. Every exception is swallowed, including the one from
        /// iterating the null array that an unknown componentId gives, which leaves the result
        /// false.
        /// </summary>
        public bool SetFocusToExistingComponent(string componentId, string dataId)
        {
            bool focusToExisting = false;
            try
            {
                IL2DotNetLauncherPlugin[] el = GetExecutingPlugins(componentId);
                foreach (IL2DotNetLauncherPlugin e in el)
                {
                    if (e.DataID == dataId)
                    {
                        var frm = e as Form;
                        if (frm != null)
                        {
                            if (frm.WindowState == FormWindowState.Minimized)
                            {
                                frm.WindowState = FormWindowState.Normal;
                            }

                            frm.BringToFront();
                            focusToExisting = true;
                        }
                    }
                }
            }
            catch
            {
                
            }

            return focusToExisting;
        }

        /// <summary>
        /// Only the first instance with the DataID is updated. If its current launch details, used
        /// as a symbol, have an attached tick chart, the launcher relaunches that chart for the new
        /// details with no position or size given. The launch details are then overwritten.
        /// </summary>
        public void UpdateComponentLaunchDetails(string existingComponentID, string existingDataID, string newLaunchDetails)
        {
            ComponentEntry entry = ComponentEntryDB.Instance[existingComponentID];
            if (entry == null)
                return;
            foreach (ExecutingComponentEntry existingEntry in entry.Instances)
            {
                if (existingEntry.Handle.DataID == existingDataID)
                {
                    if (_launcher != null)
                    {
                        if (SymbolHasAttachedTickChart(existingEntry.LaunchDetails))
                            _launcher.LaunchTickChartAttachedMode(existingEntry.LaunchDetails, newLaunchDetails, Point.Empty, Size.Empty);
                    }
                    existingEntry.LaunchDetails = newLaunchDetails;
                    break;
                }
            }
        }

        /// <summary>
        /// int.MinValue acts as a reset marker: UpdateMaxInstances(int.MinValue, "X") restores X's
        /// OriginalMaxInstances, while any other value replaces the limit.
        /// </summary>
        public void UpdateMaxInstances(int num, string existingComponentID)
        {
            var entry = ComponentEntryDB.Instance[existingComponentID];
            if (entry != null)
            {
                entry.MaxInstances = num == int.MinValue ? entry.OriginalMaxInstances : num;
            }
        }

        /// <summary>
        /// Positions the new form by hand. After an earlier close of this type: if that close was
        /// at (100,100), this form opens at (100,100) and the stored point moves to (120,120) for
        /// the next one. With no stored point, the form opens at the mouse cursor. BETINPUT
        /// additionally passes the point through LocationValidator so the form stays visible.
        /// </summary>
        public IL2DotNetLauncherPlugin CreateFormAndShow(string formType, object obj)
        {
            try
            {
                IL2DotNetLauncherPlugin theForm = CreateForm(formType, obj);
                if (theForm is Form)
                {
                    Form fm = theForm as Form;

                    bool isBetinput = formType == "BETINPUT";

                    fm.StartPosition = FormStartPosition.Manual;
                    if (_positionsOfLastControlClosed.ContainsKey(formType))
                    {
                        if (isBetinput)
                        {
                            Point point = LocationValidator.GetVisiblePoint(fm.Width, fm.Height, _positionsOfLastControlClosed[formType]);

                            fm.Location = point;
                            // For BETINPUT the cascade continues from the adjusted visible point,
                            // not from the raw stored one.
                            _positionsOfLastControlClosed[formType] = new Point(point.X + 20, point.Y + 20);
                        }
                        else
                        {
                            fm.Location = _positionsOfLastControlClosed[formType];
                            _positionsOfLastControlClosed[formType] = new Point(_positionsOfLastControlClosed[formType].X + 20,
                                                                                _positionsOfLastControlClosed[formType].Y + 20);
                        }
                    }
                    else
                    {
                        if (isBetinput)
                        {
                            fm.Location = LocationValidator.GetVisiblePointRetainValid(fm.Width, fm.Height, Control.MousePosition);
                        }
                        else
                        {
                            fm.Location = Control.MousePosition;
                        }
                    }
                    ShowWindow(fm);
                }

                return theForm;
            }
            catch (Exception ex)
            {
                // Failures are logged and null is returned, the same result as a reused or refused
                // instance.
                Logger.Error("Error creating {0} form with parameter {1}\n{2}", formType, obj, ex);
            }

            return null;
        }

        /// <summary>
        /// Wraps an inner control from CreateControlWithNoHarness in a host plugin. innerControl
        /// must implement both IL2GroupablePluginCtrl and IL2DotNetLauncherPlugin, or the casts
        /// throw. Returns null for an unknown type, a component at its instance limit, a DataID
        /// that is already running (that window is raised instead) or a failed creation.
        /// </summary>
        public IL2DotNetLauncherPlugin CreateFormHost(UserControl innerControl, Point thePos)
        {
            var ce = ComponentEntryDB.Instance[((IL2GroupablePluginCtrl)innerControl).ComponentType];
            if (ce == null)
            {
                return null;
            }

            if (!ce.CanAddInstance)
            {
                return null;
            }

            ExecutingComponentEntry existingEntry = ce.Instances[((IL2DotNetLauncherPlugin)innerControl).DataID];
            if (existingEntry != null)
            {
                ((Form)existingEntry.Handle).BringToFront();
                return null;
            }

            var plugin = ce.createPlugin(innerControl);
            if (plugin == null)
            {
                return null;
            }

            plugin.PluginClosed += OnPluginClosed;
            // Any config AdditionalParameters text is stripped from the persisted parameters, so
            // the instance key is the plain launch parameters, matching how CreateForm keys
            // instances.
            string persistentObjData = ((IL2GroupablePluginCtrl)innerControl).PParams.Parameters;
            if (!string.IsNullOrEmpty(ce.AdditionalParameters))
            {
                persistentObjData = persistentObjData.Replace(ce.AdditionalParameters, string.Empty);
            }
            ce.Instances.Add(persistentObjData, plugin);
            var form = plugin as Form;
            if (form != null)
            {
                form.StartPosition = FormStartPosition.Manual;
                form.SetDesktopLocation(thePos.X, thePos.Y);
                form.Visible = true;
            }


            return plugin;
        }

        /// <summary>
        /// The "HFT" parameter bypasses the instance limit. When a running instance already has the
        /// new plugin's DataID, the new plugin is disposed. The existing instance gets the
        /// parameters only if PassParamsToExisting is exactly "TRUE"; it is restored and raised,
        /// except for ALERT_POPUP; and null is returned.
        /// </summary>
        private IL2DotNetLauncherPlugin CreateForm(string componentTypeId, string formParams)
        {
            var entry = ComponentEntryDB.Instance[componentTypeId];
            if (entry == null)
            {
                return null;
            }

            if (!entry.CanAddInstance && formParams != "HFT")
            {
                return null;
            }

            var plugin = entry.createPlugin();
            if (plugin == null)
            {
                return null;
            }

            var plugin1 = plugin as IL2ComponentType;
            if (plugin1 != null)
            {
                plugin1.ComponentType = componentTypeId;
            }
            // The parameters are the form parameters followed by the component's configured extra
            // parameters, with the default throttles applied.
            plugin.PluginParam = CreatePluginParameters(formParams, entry.AdditionalParameters);
            plugin.PluginClosed += OnPluginClosed;

            // Looks up a running instance by the new plugin's DataID; null means none is running.
            ExecutingComponentEntry existingEntry = entry.Instances[plugin.DataID];
            if (existingEntry != null)
            {
                var disposablePlugin = plugin as IDisposable;
                if (disposablePlugin != null)
                {
                    disposablePlugin.Dispose();
                }
                if (entry.PassParamsToExisting == "TRUE")
                {
                    var updatable = existingEntry.Handle as IUpdateParams;
                    if (updatable != null)
                    {
                        updatable.UpdateParams =
                            CreatePluginParameters(formParams, entry.AdditionalParameters);
                    }
                }
                var form = existingEntry.Handle as Form;
                if (form != null)
                {
                    if (form.WindowState == FormWindowState.Minimized)
                    {
                        form.WindowState = FormWindowState.Normal;
                    }

                    // Setting the form to TopMost is a semi ok way to do this.
                    if (componentTypeId != "ALERT_POPUP")
                    {
                        form.BringToFront();
                        // Turning TopMost on and straight off pulls the window above other
                        // top-level windows without leaving it pinned there.
                        form.TopMost = true;
                        form.TopMost = false;
                    }
                }

                return null;
            }

            var configurablePlugin = plugin as IL2PluginConfig;
            if (configurablePlugin != null)
            {
                CentralConfigOptionRepository.Instance.RegisterPlugin(configurablePlugin);
            }

            // Keyed by the raw form parameters, without the config parameters appended to
            // PluginParam.
            entry.Instances.Add(formParams, plugin);

            return plugin;
        }

        /// <summary>
        /// The result depends only on the runtime type of pluginParams. When it is true, CreateForm
        /// drops the running instance with the same DataID and keeps the new window.
        /// </summary>
        private bool IsExposureHedgeForm(string componentTypeId, object pluginParams)
        {
            // If HedgedBook, always close new windows, never update. Otherwise behaviour undefined!
            return pluginParams is ExposureHedgeDefinition;
        }

        /// <summary>
        /// The object-based path. At the instance limit, only the first running instance can
        /// receive the parameters, and null is returned. When a DataID is already running, a
        /// singleton or exposure-hedge request replaces the old instance; any other request reuses
        /// the old instance and discards the new plugin. New plugins may still be vetoed by
        /// ProcessAttachedIEControl before registration.
        /// </summary>
        private IL2DotNetLauncherPlugin CreateForm(string componentTypeId, object obj)
        {
            var entry = ComponentEntryDB.Instance[componentTypeId];
            if (entry == null)
            {
                return null;
            }

            if (!entry.CanAddInstance)
            {
                if (entry.PassParamsToExisting == "TRUE")
                {
                    foreach (ExecutingComponentEntry existingEntry in entry.Instances)
                    {
                        if (existingEntry.Handle is IL2DotNetLauncherPlugin2)
                        {
                            ((IL2DotNetLauncherPlugin2)existingEntry.Handle).UpdateParams(obj);
                        }
                        // The break runs unconditionally, so only the first instance is ever
                        // offered the parameters.
                        break;
                    }
                }
                return null;
            }

            var plugin = entry.createPlugin();
            if (plugin == null)
            {
                return null;
            }

            var plugin1 = plugin as IL2ComponentType;
            if (plugin1 != null)
            {
                plugin1.ComponentType = componentTypeId;
            }

            var plugin2 = plugin as IL2DotNetLauncherPlugin2;
            if (plugin2 != null)
            {
                // IL2DotNetLauncherPlugin2 plugins build their own parameters from obj; the
                // throttle defaults are then applied the same way as in CreatePluginParameters.
                PluginParameters pp = plugin2.CreatePluginParams(obj, entry.AdditionalParameters);
                AddDefaultParams(pp);
                plugin2.PluginParam = pp;
            }
            else
            {
                // A non-string obj gives null here, leaving only the config parameters in the
                // concatenation.
                var str = obj as string;
                plugin.PluginParam = CreatePluginParameters(str, entry.AdditionalParameters);
            }
            plugin.PluginClosed += OnPluginClosed;
            ExecutingComponentEntry existingEntry2 = entry.Instances[plugin.DataID];
            // Singletons and exposure-hedge requests replace the running instance: its
            // registration is removed, and the new plugin continues to registration below.
            if (existingEntry2 != null && (entry.IsSingleton || IsExposureHedgeForm(componentTypeId, obj)))
            {
                CloseWindowAndRemoveEntry(existingEntry2.Handle, componentTypeId);
            }
            else if (existingEntry2 != null)
            {
                if(plugin is IL2AttachedIEControl && obj is object[])
                {
                    string symbol = (string)((object[])obj)[1];
                    string oldSymbol = (string)((object[])obj)[3];
                    if(LinkedIEListContainsSymbol(oldSymbol, existingEntry2.Handle.DataID))
                    {
                        // The link is added under the new symbol before the old key is removed,
                        // because the DataID is read from the old key.
                        AddSymbolToLinkedIEList(symbol, GetDataIDOfLinkedIEControlFromSymbol(oldSymbol, existingEntry2.Handle.DataID));
                        RemoveSymbolFromLinkedIEList(oldSymbol, existingEntry2.Handle.DataID);
                    }
                }

                // Reuse path: the existing instance receives the parameters, either as the raw
                // object or rebuilt from a string, then it is raised and the new plugin is
                // disposed.
                if (entry.PassParamsToExisting == "TRUE")
                {
                    plugin2 = existingEntry2.Handle as IL2DotNetLauncherPlugin2;
                    if (plugin2 != null)
                    {
                        plugin2.UpdateParams(obj);
                    }
                    else
                    {
                        var updatable = existingEntry2.Handle as IUpdateParams;
                        if (updatable != null)
                        {
                            updatable.UpdateParams = CreatePluginParameters(obj as string,
                                                                            entry.AdditionalParameters);
                        }
                    }
                }

                var form = existingEntry2.Handle as Form;
                if (form != null)
                {
                    if (form.WindowState == FormWindowState.Minimized)
                    {
                        form.WindowState = FormWindowState.Normal;
                    }
                    
                    form.BringToFront();
                    form.TopMost = true;
                    form.TopMost = false;
                }

                var disposablePlugin = plugin as IDisposable;
                if (disposablePlugin != null)
                {
                    disposablePlugin.Dispose();
                }
                return null;
            }

            var configurablePlugin = plugin as IL2PluginConfig;
            if (configurablePlugin != null)
            {
                CentralConfigOptionRepository.Instance.RegisterPlugin(configurablePlugin);
            }
            // Runs after config registration; a false result leaves the new plugin unregistered in
            // Instances.
            if(!ProcessAttachedIEControl(obj, plugin, entry, plugin2))
            {
                return null;
            }

            if (plugin2 != null)
            {
                // IL2DotNetLauncherPlugin2 instances are keyed by their PersistantObjectData;
                // other plugins are keyed by the raw string parameter.
                entry.Instances.Add(plugin2.PersistantObjectData, plugin);
            }
            else
            {
                entry.Instances.Add(obj as string, plugin);
            }

            return plugin;
        }

        /// <summary>
        /// Plain string concatenation: "A" and "B" give "AB", and a null formParams gives just the
        /// config parameters. Both throttles are then set to their defaults.
        /// </summary>
        public PluginParameters CreatePluginParameters(string formParams, string configParams)
        {
            string fullPluginParams = formParams;
            fullPluginParams += configParams;

            var p = new PluginParameters(fullPluginParams);

            AddDefaultParams(p);

            return p;
        }

        /// <summary>
        /// Both throttles are fixed at 200; a null parameter object is left alone.
        /// </summary>
        private void AddDefaultParams(PluginParameters p)
        {
            if (p != null)
            {
                p.Level1Throttle = 200;
                p.Level2Throttle = 200;
            }
        }

        /// <summary>
        /// False for unknown component names.
        /// </summary>
        private bool ControlHasInstrumentAsParameter(string name)
        {
            var component = ComponentEntryDB.Instance[name];
            return component != null && component.HasInstrumentAsParameters;
        }

        /// <summary>
        /// Returns true when creation is postponed. That happens when the component takes an
        /// instrument parameter and AddInstrument returns null, meaning the instrument is not
        /// cached. The request is stored and interest is registered, with InstrumentAddedToDB as
        /// the callback. A false result tells LoadLayout to create the window immediately.
        /// </summary>
        private bool QueueContainerIfRequired(Rectangle rect, string formType, string formParams, bool onTop)
        {
            if (ControlHasInstrumentAsParameter(formType))
            {
                // Add instrument so 'interest' with DB can be updated
                if (instrumentHandler == null)
                {
                    instrumentHandler = new InstrumentDefinition_Handler(InstrumentDefinitionService.Instance);
                }
                InstrumentDefinitionClass instrument = instrumentHandler.AddInstrument(formParams);
                // This will return instrument if it's in the cache
                if (instrument != null)
                {
                    return false;
                }

                // Cache the data because we have to wait to give the DB time to update
                lock (instrumentCacheLock)
                {
                    instrumentCache.Add(new ContainerParams(rect, formType, formParams, onTop));
                }

                // Give the database a click
                InstrumentDefinitionService.Instance.AddInterestInInstrument(formParams, InstrumentAddedToDB);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Created lazily on the first instrument check.
        /// </summary>
        private InstrumentDefinition_Handler instrumentHandler;

        /// <summary>
        /// Postponed creation requests waiting for the instrument database. They are read from the
        /// database callback, so every access holds instrumentCacheLock.
        /// </summary>
        private List<ContainerParams> instrumentCache = new List<ContainerParams>();
        private object instrumentCacheLock = new object();

        /// <summary>
        /// Collects every request whose parameters equal the stored symbol under the lock, then
        /// posts each creation and removes it from the cache. All windows waiting for the same
        /// symbol are created. The lock is released while creations are posted.
        /// </summary>
        private void InstrumentAddedToDB(StoredInstrument storedInstrument)
        {
            List<ContainerParams> toCreate = new List<ContainerParams>();
            lock (instrumentCacheLock)
            {
                foreach (ContainerParams x in instrumentCache)
                {
                    if (x.FormParams == storedInstrument.Symbol)
                    {
                        toCreate.Add(x);
                    }
                }
            }
            if (toCreate.Count == 0)
                return;
            foreach (ContainerParams x in toCreate)
            {
                // Let's show it!
                CreateContainer(storedInstrument.Symbol, x);
                lock (instrumentCacheLock)
                {
                    instrumentCache.Remove(x);
                }
            }
        }

        /// <summary>
        /// BeginInvoke queues the creation on _parentForm's thread and returns without waiting. The
        /// symbol passed here equals x.FormParams, because that is how the request matched.
        /// </summary>
        private void CreateContainer(string symbol, ContainerParams x)
        {
            _parentForm.BeginInvoke((MethodInvoker)(
                () =>
                {
                    Form form = CreateContainerAtRectangle(x.Rect, x.FormType, symbol) as Form;
                    if (form != null) form.TopMost = x.OnTop;
                }));
        }

        /// <summary>
        /// Casting to object selects the object-based CreateForm. Point.Empty and Size.Empty mean
        /// not specified, so a window saved exactly at (0,0) keeps the position Show gives it. The
        /// location is set both before and after Show, because showing can move the form.
        /// </summary>
        private IL2DotNetLauncherPlugin CreateContainerAtRectangle(Rectangle rect, string formType, string formParams)
        {
            try
            {
                IL2DotNetLauncherPlugin theForm = CreateForm(formType, (object)formParams);

                var form = theForm as Form;

                if (form == null)
                {
                    return theForm;
                }

                if (rect.Location != Point.Empty)
                {
                    form.Location = rect.Location;
                }
                ShowWindow(form);
                // If still failed
                if (rect.Location != Point.Empty)
                {
                    form.Location = rect.Location;
                }
                if (rect.Size != Size.Empty)
                {
                    form.Size = rect.Size;
                }
                // Pulls the form back onto a visible screen if the saved bounds fall outside all
                // screens.
                LocationValidator.EnsureIsOnScreen(form);

                // Processes pending window messages, such as the new form's painting, before the
                // caller creates the next window.
                Application.DoEvents();
                return theForm;
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format(
                    "Error creating {0} form at bounds {1}", formType, rect);
                L2.GeneralFunctionLibrary.Logger.Logger.Log(LogLevel.ERROR, errorMessage, ex);
            }

            return null;
        }

        /// <summary>
        /// Each window is made visible separately; a failure on one is swallowed so the rest are
        /// still shown.
        /// </summary>
        public void ShowAllWindows()
        {
            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                try
                {
                    var form = entry.Handle as Form;
                    if (form != null)
                    {
                        form.Visible = true;
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Same per-window pattern as ShowAllWindows, hiding instead.
        /// </summary>
        public void HideAllWindows()
        {
            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                try
                {
                    var form = entry.Handle as Form;
                    if (form != null)
                    {
                        form.Visible = false;
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Unhooks the close handler and config registration of each running plugin before the
        /// database is cleared, so later close events do not come back here. Per-plugin failures
        /// are logged and the loop continues.
        /// </summary>
        public void CloseAllWindowsAndClear()
        {
            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                try
                {
                    IL2DotNetLauncherPlugin plugin = entry.Handle;
                    plugin.PluginClosed -= OnPluginClosed;

                    var configurablePlugin = plugin as IL2PluginConfig;

                    if (configurablePlugin != null)
                    {
                        CentralConfigOptionRepository.Instance.UnRegisterPlugin(configurablePlugin);
                    }
                }
                catch (Exception e)
                {
                    L2.GeneralFunctionLibrary.Logger.Logger.Log(LogLevel.ERROR, "Error closing all Windows", e);
                }
            }

            ComponentEntryDB.Instance.ClearAllExecutingComponents();
        }

        /// <summary>
        /// Unhooks and unregisters first, then records where the window closed for the cascade in
        /// CreateFormAndShow. If the window's launch details are a symbol with linked controls,
        /// those CHROMIUM_CTRL instances are closed recursively and the links dropped before the
        /// entry itself is removed. Every exception is logged rather than thrown.
        /// </summary>
        public void CloseWindowAndRemoveEntry(IL2DotNetLauncherPlugin thePlugin, string componentTypeId)
        {
            try
            {
                thePlugin.PluginClosed -= OnPluginClosed;
                var configurablePlugin = thePlugin as IL2PluginConfig;

                if (configurablePlugin != null)
                {
                    CentralConfigOptionRepository.Instance.UnRegisterPlugin(configurablePlugin);
                }

                ExecutingComponentEntry exEntry = ComponentEntryDB.Instance.FindExecutingComponent(thePlugin);
                // An unknown plugin stops here, but its handler and config registration have
                // already been removed.
                if (exEntry == null)
                    return;

                // Any negative coordinate, such as a window partly off the left or top edge, is
                // stored as the origin.
                if(thePlugin.Location.X<0 || thePlugin.Location.Y<0)
                {
                    _positionsOfLastControlClosed[exEntry.Type] = new Point(0, 0);
                }
                else
                    _positionsOfLastControlClosed[exEntry.Type] = thePlugin.Location;

                if (exEntry.LaunchDetails != null && LinkedIEListContainsSymbol(exEntry.LaunchDetails))
                {
                    string[] dataIDsOfControlsForSymbol = GetDataIDsOfLinkedIEControlsFromSymbol(exEntry.LaunchDetails);
                    foreach(string dataIDOfControlForSymbol in dataIDsOfControlsForSymbol)
                    {
                        ExecutingComponentEntry linkedExecutingComponentEntry = ComponentEntryDB.Instance["CHROMIUM_CTRL"].Instances[dataIDOfControlForSymbol];
                        if (linkedExecutingComponentEntry != null)
                            CloseWindowAndRemoveEntry(linkedExecutingComponentEntry.Handle, string.Empty);
                    }

                    RemoveAllSymbolsFromLinkedIEList(exEntry.LaunchDetails);
                }

                ComponentEntryDB.Instance[exEntry.Type].Instances.Remove(exEntry);
            }
            catch (Exception e)
            {
                L2.GeneralFunctionLibrary.Logger.Logger.Log(LogLevel.ERROR, "Error closing window", e);
            }
        }

        /// <summary>
        /// Shows the form with layout suspended, then raises and activates it.
        /// </summary>
        private void ShowWindow(Form theForm)
        {
            theForm.SuspendLayout();
            theForm.Show();
            theForm.ResumeLayout();
            theForm.BringToFront();
            theForm.Activate();
        }

        /// <summary>
        /// Runs on _parentForm's thread and drains the postponed TRIGGER2 requests in pairs while
        /// the two queues have equal, non-zero lengths, creating each at its saved bounds.
        /// </summary>
        private void IndicesManager_IndicesDownloaded()
        {
            _parentForm.BeginInvoke((MethodInvoker) delegate
                {
                    while (_triggerRecs.Count == _triggerRequests.Count
                           && _triggerRecs.Count > 0)
                    {
                        CreateContainerAtRectangle(_triggerRecs.Dequeue(), "TRIGGER2",
                                                   _triggerRequests.Dequeue());
                    }
                });
        }

        /// <summary>
        /// Any failure while building or checking the path reports that no old file exists.
        /// </summary>
        private bool oldFileExists()
        {
            try
            {
                return File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + LayoutFileName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads /windows/window nodes, each with an alias attribute, a parameters child, and
        /// bounds attributes x, y, width and height, plus an on_top attribute. The finally deletes
        /// the old file even if parsing throws, so migration is attempted at most once; an
        /// exception skips the save below. On success the migrated windows are saved as the default
        /// layout.
        /// </summary>
        private void MigrateLayoutSettings()
        {
            string oldFileName = string.Empty;
            try
            {
                oldFileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + LayoutFileName;
                var xmlDoc = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external resources while
                // loading.
                xmlDoc.XmlResolver = null;
                using (var fileReader = new GZipStream(new FileStream(oldFileName, FileMode.Open), CompressionMode.Decompress))
                {
                    xmlDoc.Load(fileReader);
                }
                IndicesManager.IndicesDownloaded += IndicesManager_IndicesDownloaded;
                XmlNodeList nl = xmlDoc.SelectNodes("/windows/window");
                foreach (XmlNode node in nl)
                {
                    string alias = node.Attributes["alias"].Value;
                    string p = node.SelectSingleNode("parameters").InnerText;
                    XmlAttributeCollection r = node.SelectSingleNode("bounds").Attributes;

                    // int.Parse throws on a missing or malformed value, which ends the migration
                    // with the file already deleted.
                    var rect = new Rectangle(int.Parse(r["x"].Value), int.Parse(r["y"].Value),
                                             int.Parse(r["width"].Value), int.Parse(r["height"].Value));

                    // If it's a trigger page
                    if (alias == "TRIGGER2")
                    {
                        // TRIGGER2 windows wait for the indices download; the queues are drained
                        // by IndicesManager_IndicesDownloaded.
                        if (IndicesManager.IndicesDownloadedEventRaised == false)
                        {
                            _triggerRequests.Enqueue(p);
                            _triggerRecs.Enqueue(rect);
                            continue;
                        }
                    }

                    Form theForm = CreateContainerAtRectangle(rect, alias, p) as Form;

                    if (theForm != null)
                    {
                        theForm.TopMost = bool.Parse(node.Attributes["on_top"].Value);
                    }
                }
            }
            finally
            {
                File.Delete(oldFileName);
            }

            SaveLayout(LayoutNode.DEFAULT_LAYOUT_NAME);
            _layoutLoaded = true;
        }

        /// <summary>
        /// Loads the last-used layout; if it is empty, the built-in default is written and read
        /// back. The legacy names MUNKEH and TRIGGER are mapped to their newer types. Tick chart
        /// browser nodes are skipped when the light-theme option parses as true. The remaining
        /// nodes are postponed or created immediately, as below.
        /// </summary>
        public void LoadLayout()
        {
            if (_layoutLoaded)
            {
                return;
            }
            if (oldFileExists())
            {
                MigrateLayoutSettings();
                return;
            }
            List<LayoutNode> layoutNodes = ConfigDatabaseLegacy.Instance.GetLayoutNodes(LayoutNode.LAST_USED_LAYOUT_NAME);
            if (layoutNodes.Count == 0)
            {
                SaveDefaultWindowsLayout();
                layoutNodes = ConfigDatabaseLegacy.Instance.GetLayoutNodes(LayoutNode.DEFAULT_LAYOUT_NAME);
            }

            IndicesManager.IndicesDownloaded += IndicesManager_IndicesDownloaded;
            foreach (LayoutNode node in layoutNodes)
            {
                string windowName = node.WindowName;
                if (node.WindowName == "MUNKEH")
                    windowName = "MUNKEH2";

                if (node.WindowName == "TRIGGER")
                    windowName = "TRIGGER2";

                if (windowName == "CHROMIUM_CTRL")
                {
                    if (node.Parameters.Contains("<TYPE>TickChart</TYPE>"))
                    {
                        bool tickChartUseLightTheme = false;
                        // An option value that is not a valid bool leaves the tick chart node in
                        // place.
                        if(bool.TryParse(CentralConfigOptionRepository.Instance.GetOption("GENERAL_TICKCHART_USE_LIGHT_THEME"), out tickChartUseLightTheme))
                        {
                            if(tickChartUseLightTheme)
                            {
                                continue;
                            }
                        }
                    }
                    
                }


                if (windowName == "TRIGGER2")
                {
                    // Parameters that are already queued are not queued again, so two identical
                    // trigger nodes give one window.
                    if (IndicesManager.IndicesDownloadedEventRaised == false && !_triggerRequests.Contains(node.Parameters))
                    {
                        _triggerRequests.Enqueue(node.Parameters);
                        _triggerRecs.Enqueue(node.Bounds);
                        continue;
                    }
                }
                if (windowName == "BETINPUT" && node.Parameters == string.Empty)
                {
                    // A BETINPUT node with no parameters is created directly with null parameters,
                    // skipping the instrument check.
                    Form f = CreateContainerAtRectangle(node.Bounds, windowName, null) as Form;
                    if (f != null)
                    {
                        f.TopMost = node.OnTop;
                    }
                }
                else if (!QueueContainerIfRequired(node.Bounds, windowName, node.Parameters, node.OnTop))
                {
                    if (windowName == "TRADEBOOK")
                    {
                        // Invoke waits for the TRADEBOOK creation to finish on the trade book
                        // thread before the loop continues.
                        _tbThreadForm.Invoke((MethodInvoker)(()=>
                        {
                            Form form = CreateContainerAtRectangle(node.Bounds, windowName, node.Parameters) as Form;

                            if (form != null)
                                form.TopMost = node.OnTop;
                        }));
                    }
                    else
                    {
                        Form form = CreateContainerAtRectangle(node.Bounds, windowName, node.Parameters) as Form;
                        if (form != null)
                        {
                            form.TopMost = node.OnTop;
                        }
                    }
                }
            }
            _layoutLoaded = true;
        }

        /// <summary>
        /// Entries that restore neither location nor size are left out. Minimized forms are
        /// restored first, so the saved bounds are those of the normal window. When only the
        /// location is kept, the size is saved as zero. Plugins that manage their own toolbars or
        /// layouts are asked to save them. The named layout is then replaced as a whole.
        /// </summary>
        public void SaveLayout(string name)
        {
            var layoutNodes = new List<LayoutNode>();
            foreach (ExecutingComponentEntry entry in ComponentEntryDB.Instance.GetAllExecutingComponents())
            {
                bool saveLocation = entry.Handle.RestoreLocationAfterShutdown;
                bool saveSize = entry.Handle.RestoreSizeAfterShutdown;

                if (!saveLocation && !saveSize)
                {
                    continue;
                }

                var node = new LayoutNode
                {
                    WindowName = entry.Type,
                    Parameters = entry.LaunchDetails
                };

                Form theForm = entry.Handle as Form;

                if (theForm != null)
                {
                    if (node.WindowName == "TRADEBOOK")
                    {
                        _tbThreadForm.Invoke((MethodInvoker) (()=>{
                                if (theForm.WindowState == FormWindowState.Minimized)
                                {
                                    theForm.WindowState = FormWindowState.Normal;
                                }
                            }));
                    }
                    else
                    {
                        if (theForm.WindowState == FormWindowState.Minimized)
                            theForm.WindowState = FormWindowState.Normal;
                    }
                    node.OnTop = theForm.TopMost;
                    if (!saveSize)
                    {
                        // Size(0,0) equals Size.Empty, which CreateContainerAtRectangle treats as
                        // no size given, so the window keeps its default size.
                        node.Bounds = new Rectangle(theForm.Bounds.Location, new Size(0, 0));
                    }
                    else
                    {
                        node.Bounds = theForm.Bounds;
                    }
                }
                
                if (entry.Handle is IL2DotNetLauncherPlugin3)
                {
                    ((IL2DotNetLauncherPlugin3) entry.Handle).SaveToolbarLayout(name);
                }
                if (entry.Handle is IL2DotNetLauncherPlugin4)
                {
                    ((IL2DotNetLauncherPlugin4)entry.Handle).SaveLayout();
                }

                layoutNodes.Add(node);
            }

            ConfigDatabaseLegacy.Instance.UpdateLayout(name, layoutNodes);
        }

        /// <summary>
        /// Closes every Form instance except MAIN_WINDOW, then recreates the windows in the named
        /// layout. For a MAIN_WINDOW node, the running main window loads its toolbar layout instead
        /// of being recreated. Running instances that are not Forms are kept.
        /// </summary>
        public void ApplyLayout(string name)
        {
            // A snapshot is taken because closing removes entries from the instance lists during
            // the loop.
            var handles = new List<ExecutingComponentEntry>(ComponentEntryDB.Instance.GetAllExecutingComponents());

            ExecutingComponentEntry mainEntry = handles.Find(e => e.Type == "MAIN_WINDOW");
            List<ExecutingComponentEntry> entriesToClose =
                handles.FindAll(e => e.Type != "MAIN_WINDOW" && e.Handle is Form);

            foreach (ExecutingComponentEntry existingEntry in entriesToClose)
            {
                CloseWindowAndRemoveEntry(existingEntry.Handle, String.Empty);
            }
            List<LayoutNode> layoutNodes = ConfigDatabaseLegacy.Instance.GetLayoutNodes(name);
            foreach (LayoutNode node in layoutNodes)
            {
                if (node.WindowName != "MAIN_WINDOW")
                {
                    if (node.WindowName == "TRADEBOOK")
                    {
                        _tbThreadForm.Invoke((MethodInvoker) (() =>
                                                                  {
                                                                      Form form =
                                                                          CreateContainerAtRectangle(
                                                                              node.Bounds,
                                                                              node.WindowName,
                                                                              node.Parameters)
                                                                          as Form;

                                                                      if (form != null)
                                                                      {
                                                                          form.TopMost = node.OnTop;
                                                                      }
                                                                  }));
                    }
                    else
                    {
                        Form form = CreateContainerAtRectangle(node.Bounds, node.WindowName, node.Parameters) as Form;

                        if (form != null)
                        {
                            form.TopMost = node.OnTop;
                        }
                    }
                }
                else
                {
                    if (mainEntry != null)
                    {
                        var plugin = mainEntry.Handle as IL2DotNetLauncherPlugin3;
                        if (plugin != null)
                        {
                            plugin.LoadToolbarLayout(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the built-in four-window default, for example TRADEBOOK at (800,0) sized 800x600,
        /// under the default layout name.
        /// </summary>
        private void SaveDefaultWindowsLayout()
        {
            var layoutNodes = new List<LayoutNode>(4);
            layoutNodes.Add(new LayoutNode("MAIN_WINDOW", false, String.Empty,
                                           new Rectangle(new Point(0, 0), new Size(1198, 104))));
            layoutNodes.Add(new LayoutNode("TRADEBOOK", false, String.Empty,
                                           new Rectangle(new Point(800, 0), new Size(800, 600))));
            layoutNodes.Add(new LayoutNode("DICTIONARY_VIEWER", false, String.Empty,
                                           new Rectangle(new Point(473, 480), new Size(1127, 549))));
            layoutNodes.Add(new LayoutNode("POSITIONS", false, String.Empty,
                                           new Rectangle(new Point(0, 473), new Size(1100, 369))));
            ConfigDatabaseLegacy.Instance.UpdateLayout(LayoutNode.DEFAULT_LAYOUT_NAME, layoutNodes);
        }

        /// <summary>
        /// A sender that is not a plugin becomes null, and the resulting failure is logged inside
        /// CloseWindowAndRemoveEntry.
        /// </summary>
        private void OnPluginClosed(object sender, EventArgs e)
        {
            CloseWindowAndRemoveEntry(sender as IL2DotNetLauncherPlugin, String.Empty);
        }

        /// <summary>
        /// The flag makes repeated calls harmless: only the first disposes _launcher.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                _launcher.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Immutable record of one postponed window creation, kept until the instrument database
        /// reports its symbol.
        /// </summary>
        private class ContainerParams
        {
	        private readonly Rectangle rect;
	        private readonly string formType;
	        private readonly string formParams;
	        private readonly bool onTop;

	        public ContainerParams(Rectangle rec, string formType, string formParams, bool onTop)
            {
                rect = rec;
                this.formType = formType;
                this.formParams = formParams;
                this.onTop = onTop;
            }

	        public Rectangle Rect
	        {
		        get { return rect; }
	        }

	        public string FormType
	        {
		        get { return formType; }
	        }

	        public string FormParams
	        {
		        get { return formParams; }
	        }

	        public bool OnTop
	        {
		        get { return onTop; }
	        }
        }
    }
}
