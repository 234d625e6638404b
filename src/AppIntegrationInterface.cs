/*
 * Gives the rest of the program one static entry point for app integration: starting and stopping
 * the data service and the native hook, and finding which running top-level windows belong to a
 * pinned or binned item. A window is tied to an item by a window property named "Pin:" plus the
 * item name. Most queries gather candidate names from PinnedItems and BinnedItems, enumerate
 * windows, keep those carrying a matching property, then map names to links with the binned map
 * checked first. CreateRelaunchLink asks a process's command receiver window to write launch
 * details to the registry, then builds a shortcut from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvaVex.Common;
using TaskbarDock.ShellUtils;
using Microsoft.Win32;

namespace TaskbarDock
{
    public static class AppIntegrationInterface
    {
        /// <summary>
        /// The data service is started and synced before the hook starts, so the pinned and binned
        /// data is loaded first.
        /// </summary>
        public static void Start(bool IsElevated)
        {
            AppIntegration.DataService.Start();
            AppIntegration.DataService.PerformSync();
            AppIntegration.HookInterface.Start(IsElevated);
        }

        /// <summary>
        /// Runs the same sequence as Start(bool), but starts the hook only when StartHook is true,
        /// so the data service can run without it.
        /// </summary>
        public static void Start(bool IsElevated, bool StartHook)
        {
            AppIntegration.DataService.Start();
            AppIntegration.DataService.PerformSync();

            if(StartHook)
                AppIntegration.HookInterface.Start(IsElevated);
        }

        public static void StartHooks(bool IsElevated)
        {
            AppIntegration.HookInterface.Start(IsElevated);
        }

        public static void StopHooks()
        {
            AppIntegration.HookInterface.Stop();
        }

        /// <summary>
        /// Hooks are stopped before the data service, the reverse of the start order.
        /// </summary>
        public static void Stop()
        {
            AppIntegration.HookInterface.Stop();
            AppIntegration.DataService.Stop();
        }

        public static void SyncData()
        {
            AppIntegration.DataService.PerformSyncIfNotRecent();
        }

        public static void SyncDataAsync()
        {
            AppIntegration.DataService.PerformDelayedSyncIfNotRecent();
        }

        public static event System.Windows.Forms.MethodInvoker PinnedItemsChanged;
        public static event System.Windows.Forms.MethodInvoker BinnedItemsChanged;
        
        /// <summary>
        /// A static constructor runs before any other static member of this class is used, so these
        /// subscriptions exist before Start is called; the forwarding handlers below let callers
        /// subscribe here without referring to DataService.
        /// </summary>
        static AppIntegrationInterface()
        {
            AppIntegration.DataService.PinnedItems.PinnedItemsChanged += new System.Windows.Forms.MethodInvoker(PinnedItems_PinnedItemsChanged);
            AppIntegration.DataService.BinnedItems.BinnedItemsChanged += new System.Windows.Forms.MethodInvoker(BinnedItems_BinnedItemsChanged);
        }

        /// <summary>
        /// Re-raises only when there is a subscriber; the null check avoids invoking an event that
        /// has no handlers.
        /// </summary>
        private static void PinnedItems_PinnedItemsChanged()
        {
            if (PinnedItemsChanged != null)
                PinnedItemsChanged();
        }

        private static void BinnedItems_BinnedItemsChanged()
        {
            if (BinnedItemsChanged != null)
                BinnedItemsChanged();
        }

        public static void GetNBins()
        {
        }

        public static void SuspendShortcutBinning(string BinnedShortcutPath)
        {
            AppIntegration.DataService.BinnedItems.SuspendShortcutBinning(BinnedShortcutPath);
        }

        public static void ResumeShortcutBinning(string BinnedShortcutPath)
        {
            AppIntegration.DataService.BinnedItems.ResumeShortcutBinning(BinnedShortcutPath);
        }

        public static void SuspendShortcutBinning(List<IntPtr> BinSuspendedWindows)
        {
        }

        public static void ResumeShortcutBinning(List<IntPtr> BinSuspendedWindows)
        {
        }
 
        /// <summary>
        /// Returns a new list built from the pinned names, so a caller adding or removing entries
        /// does not alter the collection it was built from.
        /// </summary>
        public static List<string> GetPinnedLinkNames()
        {
            return new List<string>(AppIntegration.DataService.PinnedItems.Names);
        }

        /// <summary>
        /// One running window, the item name whose Pin property it carries, and that name's link,
        /// which stays empty when neither name map has the name.
        /// </summary>
        public class PinnedWindowData
        {
            public IntPtr Handle = IntPtr.Zero;
            public string AssociatedLink = "";
            public string AssociatedPinnedID = "";
        }

        public static List<PinnedWindowData> GetRunningWindowsInfo(string AppTitle)
        {
            return GetRunningWindowsInfo(AppTitle, null);
        }

        /// <summary>
        /// Builds one entry per matching window in the order GetPinnedItemRunningWindowsAndNames
        /// returns them. The handle and name lists are paired index by index, so a length mismatch
        /// yields an empty list rather than misaligned pairs.
        /// </summary>
        public static List<PinnedWindowData> GetRunningWindowsInfo(string AppTitle, List<string> WindowTitlesFilter)
        {
            List<string> Names;
            List<IntPtr> Handles;
            GetPinnedItemRunningWindowsAndNames(AppTitle, WindowTitlesFilter, out Handles, out Names);

            if (Names.Count != Handles.Count)
                return new List<PinnedWindowData>();

            List<PinnedWindowData> ResultsData = new List<PinnedWindowData>();
            Dictionary<string, string> BinnedNamesToLinks = AppIntegration.DataService.BinnedItems.NamesToLinks;
            Dictionary<string, string> PinnedNamesToLinks = AppIntegration.DataService.PinnedItems.NamesToLinks;
            for (int i = 0; i < Names.Count; i++)
            {
                PinnedWindowData NextData = new PinnedWindowData();
                NextData.Handle = Handles[i];
                NextData.AssociatedPinnedID = Names[i];
                NextData.AssociatedLink = "";

                // The binned map is checked first, so a name present in both maps takes its binned
                // link.
                if (BinnedNamesToLinks.ContainsKey(Names[i]))
                    NextData.AssociatedLink = BinnedNamesToLinks[Names[i]];
                else if (PinnedNamesToLinks.ContainsKey(Names[i]))
                    NextData.AssociatedLink = PinnedNamesToLinks[Names[i]];

                ResultsData.Add(NextData);
            }

            return ResultsData;
        }
        
        /// <summary>
        /// Matches AppTitle against the keys ignoring case and returns the value of the first
        /// match; with no match it returns a new empty list.
        /// </summary>
        public static List<string> GetBinnedLinks(string AppTitle)
        {
            Dictionary<string, List<string>> BinnedLinks = AppIntegration.DataService.BinnedItems.BinnedLinks;

            foreach (KeyValuePair<string, List<string>> Pair in BinnedLinks)
            {
                if (Pair.Key.ToLower() != AppTitle.ToLower())
                    continue;

                return Pair.Value;
            }

            return new List<string>();
        }

        /// <summary>
        /// Resolves the link for a single window: it takes the item name found by
        /// GetBinnedWindowPinnedNames, then looks it up in the binned map and then the pinned map.
        /// Returns "" when the window carries no matching property or the name has no link.
        /// </summary>
        public static string GetBinnedWindowLinkPath(string AppTitle, IntPtr hwnd)
        {
            string Name = GetBinnedWindowPinnedNames(AppTitle, hwnd);
            if(Name == "")
                return "";

            if (AppIntegration.DataService.BinnedItems.NamesToLinks.ContainsKey(Name))
                return AppIntegration.DataService.BinnedItems.NamesToLinks[Name];
            if(AppIntegration.DataService.PinnedItems.NamesToLinks.ContainsKey(Name))
                return AppIntegration.DataService.PinnedItems.NamesToLinks[Name];
            return "";
        }

        /// <summary>
        /// Despite the plural name, returns one name: the first candidate whose Pin property is set
        /// on hwnd, or "" when there is none.
        /// </summary>
        public static string GetBinnedWindowPinnedNames(string AppTitle, IntPtr hwnd)
        {
            List<string> BinnedNames = new List<string>();
            
            //Use current items in the pinned items folder:
            foreach (string Name in AppIntegration.DataService.PinnedItems.Names)
            {
                // Pinned names equal to AppTitle are added before binned ones, so a window
                // carrying both properties resolves to the pinned name.
                if (Name.ToLower() != AppTitle.ToLower())
                    continue;

                BinnedNames.Add(Name);
            }

            //Add current items in the binned items folder:
            foreach (AppIntegration.DataService.BinnedItemID ID in AppIntegration.DataService.BinnedItems.Names)
            {
                // Binned entries are selected by the pinned item title they belong to, but the
                // window property is looked up under the entry's FullName.
                if (ID.PinnedItemTitle.ToLower() != AppTitle.ToLower())
                    continue;

                BinnedNames.Add(ID.FullName);
            }

            string ResultName = "";
            foreach (string Name in BinnedNames)
            {
                if (RenvaVex.Common.Win32.GetProp(hwnd, "Pin:" + Name) == IntPtr.Zero)
                    continue;

                ResultName = Name;
                break;
            }

            return ResultName;
        }

        public static List<IntPtr> GetPinnedItemRunningWindows(string AppTitle)
        {
            return GetPinnedItemRunningWindows(AppTitle, null);
        }

        public static List<IntPtr> GetPinnedItemRunningWindows(string AppTitle, List<string> WindowTitlesFilter)
        {
            List<IntPtr> PinnedWindows;
            List<string> PinnedWindowLinkNames;
            GetPinnedItemRunningWindowsAndNames(AppTitle, WindowTitlesFilter, out PinnedWindows, out PinnedWindowLinkNames);
            return PinnedWindows;
        }

        public static List<string> GetPinnedItemRunningWindowTitles(string AppTitle)
        {
            return GetPinnedItemRunningWindowTitles(AppTitle, null);
        }

        /// <summary>
        /// Titles are read again from each window after matching, so a title that changed in the
        /// meantime is returned as it now reads.
        /// </summary>
        public static List<string> GetPinnedItemRunningWindowTitles(string AppTitle, List<string> WindowTitlesFilter)
        {
            List<IntPtr> PinnedWindows;
            List<string> PinnedWindowLinkNames;
            GetPinnedItemRunningWindowsAndNames(AppTitle, WindowTitlesFilter, out PinnedWindows, out PinnedWindowLinkNames);
            List<string> Titles = new List<string>();
            foreach (IntPtr PinnedWindow in PinnedWindows)
                Titles.Add(RenvaVex.Common.Win32.GetWindowText(PinnedWindow));
            return Titles;
        }

        public static List<string> GetPinnedItemRunningNames(string AppTitle)
        {
            return GetPinnedItemRunningNames(AppTitle, null);
        }

        public static List<string> GetPinnedItemRunningNames(string AppTitle, List<string> WindowTitlesFilter)
        {
            List<IntPtr> Dummy;
            return GetPinnedItemRunningNames(AppTitle, WindowTitlesFilter, out Dummy);
        }

        /// <summary>
        /// Drops duplicate names while keeping first-seen order, but RunningWindowHandles keeps
        /// every handle. Two windows tagged with the same name give one name and two handles, so
        /// these two lists cannot be paired by index.
        /// </summary>
        public static List<string> GetPinnedItemRunningNames(string AppTitle, List<string> WindowTitlesFilter, out List<IntPtr> RunningWindowHandles)
        {
            List<string> AllNames;
            GetPinnedItemRunningWindowsAndNames(AppTitle, WindowTitlesFilter, out RunningWindowHandles, out AllNames);

            List<string> Names = new List<string>();
            foreach (string Name in AllNames)
            {
                if (Names.Contains(Name))
                    continue;
                Names.Add(Name);
            }
            return Names;
        }

        
        public static List<string> GetPinnedItemRunningLinks(string AppTitle)
        {
            return GetPinnedItemRunningLinks(AppTitle, null);
        }

        public static List<string> GetPinnedItemRunningLinks(string AppTitle, List<string> WindowTitlesFilter)
        {
            List<IntPtr> Dummy;
            return GetPinnedItemRunningLinks(AppTitle, WindowTitlesFilter, out Dummy);
        }

        /// <summary>
        /// Each name maps to its binned link, else its pinned link, else "". Each link appears
        /// once, "" included, so several unlinked names add a single empty entry.
        /// </summary>
        public static List<string> GetPinnedItemRunningLinks(string AppTitle, List<string> WindowTitlesFilter, out List<IntPtr> RunningWindowHandles)
        {
            List<string> Names = GetPinnedItemRunningNames(AppTitle, WindowTitlesFilter, out RunningWindowHandles);
            List<string> Links = new List<string>();
            Dictionary<string, string> NamesToLinks_Binned = AppIntegration.DataService.BinnedItems.NamesToLinks;
            Dictionary<string, string> NamesToLinks_Pinned = AppIntegration.DataService.PinnedItems.NamesToLinks;
            foreach (string Name in Names)
            {
                string LinkToAdd = "";

                if (NamesToLinks_Binned.ContainsKey(Name))
                    LinkToAdd = NamesToLinks_Binned[Name];
                else if (NamesToLinks_Pinned.ContainsKey(Name))
                    LinkToAdd = NamesToLinks_Pinned[Name];

                if (Links.Contains(LinkToAdd))
                    continue;
                Links.Add(LinkToAdd);
            }
            return Links;
        }


        /// <summary>
        /// Public form without a title filter, so only visible windows are counted.
        /// </summary>
        public static bool GetPinnedItemRunningWindowsAndNames(string AppTitle, out List<IntPtr> PinnedWindows, out List<string> PinnedWindowLinkNames)
        {
            return GetPinnedItemRunningWindowsAndNames(AppTitle, null, out PinnedWindows, out PinnedWindowLinkNames);
        }

        /// <summary>
        /// Collects the windows that carry a Pin property for any item name tied to AppTitle, with
        /// the matched name at the same index in the second list. Returns false with empty lists
        /// for a blank title, a non-null empty filter, or no candidate names. Otherwise returns
        /// true when at least one window matched.
        /// </summary>
        private static bool GetPinnedItemRunningWindowsAndNames(string AppTitle, List<string> WindowTitlesFilter, out List<IntPtr> PinnedWindows, out List<string> PinnedWindowLinkNames)
        {
            // Syncs before reading names so the candidate list reflects current data.
            AppIntegration.DataService.PerformSyncIfNeeded();
            if (AppTitle.Trim() == "")
            {
                PinnedWindows = new List<IntPtr>();
                PinnedWindowLinkNames = new List<string>();
                return false;
            }
   
            if(WindowTitlesFilter != null && WindowTitlesFilter.Count == 0)
            {
                PinnedWindows = new List<IntPtr>();
                PinnedWindowLinkNames = new List<string>();
                return false;
            }
            
            List<IntPtr> ResultPinnedWindows = new List<IntPtr>();
            List<string> ResultPinnedWindowLinkNames = new List<string>();

            // Holds one bucket per filter entry, so the results can be regrouped by filter
            // position after enumeration.
            List<List<IntPtr>> ResultPinnedWindows_ByWindowTitleFilter =
                new List<List<IntPtr>>();
            List<List<string>> ResultPinnedWindowLinkNames_ByWindowTitleFilter =
                 new List<List<string>>();

            if (WindowTitlesFilter != null)
            {
                
                foreach (string NextOne in WindowTitlesFilter)
                {
                    ResultPinnedWindows_ByWindowTitleFilter.Add(new List<IntPtr>());
                    ResultPinnedWindowLinkNames_ByWindowTitleFilter.Add(new List<string>());
                }
            }

            List<string> ItemsInBin = new List<string>();

            //Use current items in the pinned items folder:
            foreach (string Name in AppIntegration.DataService.PinnedItems.Names)
            {
                if (Name.ToLower() != AppTitle.ToLower())
                    continue;

                ItemsInBin.Add(Name);
            }

            //Add current items in the binned items folder:
            foreach (AppIntegration.DataService.BinnedItemID ID in AppIntegration.DataService.BinnedItems.Names)
            {
                if (ID.PinnedItemTitle.ToLower() != AppTitle.ToLower())
                    continue;

                ItemsInBin.Add(ID.FullName);
            }

            if (ItemsInBin.Count == 0)
            {
                PinnedWindows = new List<IntPtr>();
                PinnedWindowLinkNames = new List<string>();
                return false;
            }

            // EnumWindows calls the local function for each top-level window before it returns, so
            // the lists the local function writes into are complete when execution reaches the
            // next line.
            RenvaVex.Common.Win32.EnumWindows(PinnedWindowsEnumProc, IntPtr.Zero);

            // With a filter, the results are rebuilt bucket by bucket, which orders them by filter
            // position instead of enumeration order. For example, with filter ["B", "A"] and
            // window A enumerated before window B, the result is B's window, then A's window.
            if (WindowTitlesFilter != null)
            {
                ResultPinnedWindows.Clear();
                ResultPinnedWindowLinkNames.Clear();

                foreach(List<IntPtr> HandlesGroup in ResultPinnedWindows_ByWindowTitleFilter)
                    foreach (IntPtr PinnedWindow in HandlesGroup)
                        ResultPinnedWindows.Add(PinnedWindow);

                foreach (List<string> NamesGroup in ResultPinnedWindowLinkNames_ByWindowTitleFilter)
                    foreach (string Name in NamesGroup)
                        ResultPinnedWindowLinkNames.Add(Name);
            }

            PinnedWindows = ResultPinnedWindows;
            PinnedWindowLinkNames = ResultPinnedWindowLinkNames;

            return (PinnedWindows.Count > 0);

            // Returns true on every path so enumeration never stops early; returning true only
            // skips the current window.
            bool PinnedWindowsEnumProc(IntPtr hwnd, IntPtr lParam)
            {
                bool IsCurrentlyBinned = false;
                string MatchedBinGroupName = "";
                // The first name whose Pin property is set on the window is used, with pinned
                // names ahead of binned ones.
                foreach (string Name in ItemsInBin)
                {
                    if (RenvaVex.Common.Win32.GetProp(hwnd, "Pin:" + Name) == IntPtr.Zero)
                        continue;

                    IsCurrentlyBinned = true;
                    MatchedBinGroupName = Name;
                    break;
                }

                if (!IsCurrentlyBinned)
                    return true;

                string CurTitle = Win32.GetWindowText(hwnd);
                int MatchedFilterGroupIndex = -1;
                // Windows with blank titles are skipped whether or not a filter is given.
                if (CurTitle.Trim() == "")
                    return true;

                // Titles are compared ignoring case on at most their first 100 characters, so two
                // titles that agree for 100 characters and differ afterwards still match. With
                // duplicate filter entries, the first index takes the window and the later
                // duplicates' buckets stay empty.
                if (WindowTitlesFilter != null)
                {
                    //Compare first 100 characters

                    string TruncCurTitle = CurTitle;
                    if (TruncCurTitle.Length > 100)
                        TruncCurTitle = TruncCurTitle.Substring(0, 100);


                    bool CurTitleMatch = false;
                    for (int i = 0; i < WindowTitlesFilter.Count; i++)
                    {
                        string NextTitle = WindowTitlesFilter[i];
                        string TruncNextTitle = NextTitle;
                        if (TruncNextTitle.Length > 100)
                            TruncNextTitle = TruncNextTitle.Substring(0, 100);

                        if (TruncCurTitle.ToLower() != TruncNextTitle.ToLower())
                            continue;

                        CurTitleMatch = true;
                        MatchedFilterGroupIndex = i;
                        break;
                    }

                    if (!CurTitleMatch)
                        return true;
                }
                else
                {
                    // Without a filter, only visible windows are kept; with a filter, visibility
                    // is not checked.
                    if (!Win32.IsWindowVisible(hwnd))
                        return true;
                }

                ResultPinnedWindows.Add(hwnd);
                ResultPinnedWindowLinkNames.Add(MatchedBinGroupName);

                if (MatchedFilterGroupIndex >= 0)
                {
                    ResultPinnedWindows_ByWindowTitleFilter[MatchedFilterGroupIndex].Add(hwnd);
                    ResultPinnedWindowLinkNames_ByWindowTitleFilter[MatchedFilterGroupIndex].Add(MatchedBinGroupName);
                }
                return true;
            }
        }
      

        /// <summary>
        /// Checks pinned names only, ignoring case; a binned item alone does not make the app count
        /// as pinned.
        /// </summary>
        public static bool IsAppPinned(string AppTitle)
        {
            AppIntegration.DataService.PerformSyncIfNeeded();

            foreach (string Name in AppIntegration.DataService.PinnedItems.Names)
            {
                if (Name.ToLower() == AppTitle.ToLower())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the link of the first pinned name that equals AppTitle ignoring case, or "" when
        /// none matches.
        /// </summary>
        public static string GetPinnedLink(string AppTitle)
        {
            AppIntegration.DataService.PerformSyncIfNeeded();
            Dictionary<string, string> NamesToLinks = AppIntegration.DataService.PinnedItems.NamesToLinks;

            foreach (KeyValuePair<string, string> Pair in NamesToLinks)
            {
                if (Pair.Key.ToLower() == AppTitle.ToLower())
                    return Pair.Value;
            }

            return "";
        }

        /// <summary>
        /// Does the same case-insensitive lookup as GetPinnedLink, but against the name-to-ID map.
        /// </summary>
        public static string GetPinnedLinkID(string AppTitle)
        {
            AppIntegration.DataService.PerformSyncIfNeeded();
            Dictionary<string, string> NamesToIDs = AppIntegration.DataService.PinnedItems.NamesToIDs;

            foreach (KeyValuePair<string, string> Pair in NamesToIDs)
            {
                if (Pair.Key.ToLower() == AppTitle.ToLower())
                    return Pair.Value;
            }

            return "";
        }

        /// <summary>
        /// Makes a shortcut only for an unpinned app with at least one title to match; otherwise
        /// returns "". Candidates are collected in enumeration order and tried one by one, and the
        /// first that yields a path wins.
        /// </summary>
        public static string CreateRelaunchLink(string AppTitle, List<string> WindowTitles)
        {
            AppIntegration.DataService.PerformSyncIfNeeded();

            if (IsAppPinned(AppTitle) || WindowTitles == null || WindowTitles.Count == 0)
                return "";

            List<IntPtr> PotentialMatches = new List<IntPtr>();

            RenvaVex.Common.Win32.EnumWindows(RelaunchCandidatesEnumProc, IntPtr.Zero);

            string Result = "";
            foreach (IntPtr Handle in PotentialMatches)
            {
                Result = TryCreateRelaunchLink(AppTitle, Handle);
                if (Result != "")
                    break;
            }

            return Result;

            bool RelaunchCandidatesEnumProc(IntPtr hwnd, IntPtr lParam)
            {
                // Candidates must be visible, must lack the TaskbarDock.IsPinned property, and
                // must have a non-blank title that matches one of WindowTitles on its first 100
                // characters, ignoring case.
                if (!RenvaVex.Common.Win32.IsWindowVisible(hwnd))
                                return true;

                            if (Win32.GetProp(hwnd, "TaskbarDock.IsPinned") != IntPtr.Zero)
                                return true;

                            string CurTitle = RenvaVex.Common.Win32.GetWindowText(hwnd);
                            if (CurTitle.Trim() == "")
                                return true;

                            string TruncCurTitle = CurTitle;
                            if (TruncCurTitle.Length > 100)
                                TruncCurTitle = TruncCurTitle.Substring(0, 100);


                            bool CurTitleMatch = false;
                            foreach (string NextTitle in WindowTitles)
                            {
                                string TruncNextTitle = NextTitle;
                                if (TruncNextTitle.Length > 100)
                                    TruncNextTitle = TruncNextTitle.Substring(0, 100);

                                if (TruncCurTitle.ToLower() != TruncNextTitle.ToLower())
                                    continue;

                                CurTitleMatch = true;
                                break;
                            }

                            if (!CurTitleMatch)
                                return true;

                            PotentialMatches.Add(hwnd);

                            return true;
            }
        }

        /// <summary>
        /// Builds a shortcut for the process that owns hwnd. It messages that process's command
        /// receiver window, then reads back the PID-prefixed registry values and removes them.
        /// Returns the shortcut path, or "" when any step fails.
        /// </summary>
        private static string TryCreateRelaunchLink(string DefaultName, IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return "";

            //Get process id
            int PID = 0;
            Win32.GetWindowThreadProcessId(hwnd, ref PID);

            // A PID still at 0 means no process id was obtained for the window.
            if (PID == 0)
                return "";

            //Find command receiver window 
            IntPtr CommandReceiverHandle = Win32.FindWindow("BinsAppIntegration",
                "TaskbarDock::CommandReceiver::[" + PID + "]");

            // The receiver is found by class name and by a title that embeds the PID, for example
            // TaskbarDock::CommandReceiver::[1234] for PID 1234; without a receiver there is
            // nothing to ask.
            if (CommandReceiverHandle == IntPtr.Zero)
                return "";

            //Clear relaunch info
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchDisplayNameResource");

            // These deletions clear values left by an earlier request for the same PID, so
            // whatever is read afterwards was written in answer to this message.
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchCommand");

            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchIconResource");

            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_LaunchCommand");

            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_LaunchLink");

            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_ModelID");

            //Trigger save of relaunch info
            int Msg = Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::SaveRelaunchInfo");

            // A zero return from SendMessageTimeout is treated as no reply, and nothing is read;
            // the PID is sent as wParam and the window handle as lParam.
            if (Win32.SendMessageTimeout(CommandReceiverHandle, Msg,
                (IntPtr)PID, hwnd) == IntPtr.Zero)
            {
                return "";
            }

            //Load relaunch info
            string RelaunchDisplayName = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchDisplayNameResource");
            string RelaunchCommand = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchCommand");
            string RelaunchIcon = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchIconResource");
            string LaunchCommand = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_LaunchCommand");
            string LaunchLink = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_LaunchLink");
            string ModelID = RegistryUtils.LoadCU(Constants.Registry.AppIntegrationData, PID + "_ModelID");

            //Clear relaunch info from registry
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchDisplayNameResource");
            // The values are removed again after reading, so the next request for this PID starts
            // with none present.
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchCommand");
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_RelaunchIconResource");
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_LaunchCommand");
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_LaunchLink");
            RegistryUtils.DeleteValueCU(Constants.Registry.AppIntegrationData, PID + "_ModelID");

            // At least one way to start the program is required; a display name, icon or model ID
            // alone cannot produce a shortcut.
            if (RelaunchCommand == "" && LaunchCommand == "" && LaunchLink == "")
                return "";

            //Determine friendly name for the shortcut
            string FriendlyName = DefaultName;

            // Only a non-blank display name replaces the default. A value starting with @ is
            // resolved as an indirect resource string through SHLoadIndirectString, and a blank
            // result keeps the default.
            if (RelaunchDisplayName.Trim() != "")
            {
                string ResolvedRelaunchName = RelaunchDisplayName;

                if (RelaunchDisplayName.StartsWith("@"))   //Indirect string
                    ResolvedRelaunchName = Win32.SHLoadIndirectString(RelaunchDisplayName);

                if (ResolvedRelaunchName.Trim() != "")
                    FriendlyName = ResolvedRelaunchName.Trim();
            }

            //Ensure valid filename
            FriendlyName = FriendlyName.Replace(@"\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("?", "").Replace("\"", "")
                .Replace("<", "").Replace(">", "").Replace("|", "");
            // The replacements above strip characters that file names cannot contain, and this
            // drops control characters too; for example "Foo: Bar?" becomes "Foo Bar".
            FriendlyName = new string(FriendlyName.Where(C => !char.IsControl(C)).ToArray());

            //Create relaunch link
            string LinkPath = Path.Combine(Constants.Directories.AutoGeneratedLinks, FriendlyName + ".lnk");

            // Errors while creating the folder are swallowed; the existence check that follows
            // decides whether to go on.
            try
            {
                if (!Directory.Exists(Constants.Directories.AutoGeneratedLinks))
                    Directory.CreateDirectory(Constants.Directories.AutoGeneratedLinks);
            }
            catch { }

            if (!Directory.Exists(Constants.Directories.AutoGeneratedLinks))
                return "";

            // An existing shortcut with the same name is replaced; if it cannot be deleted, the
            // method returns "" instead of reusing it.
            try
            {
                if (File.Exists(LinkPath))
                    File.Delete(LinkPath);
            }
            catch { }

            if (File.Exists(LinkPath))
                return "";

            // Source priority: a RelaunchCommand builds a new shortcut with the relaunch icon;
            // otherwise an existing LaunchLink file is copied; otherwise LaunchCommand is used
            // when it names an existing file, with that file's folder as the working directory.
            if (RelaunchCommand != "")
            {
                try
                {
                    ShellLinks.CreateLinkBasic(LinkPath, RelaunchCommand, "", "", RelaunchIcon,
                        ModelID);
                }
                catch (Exception Ex)
                {
                    TraceLog.WriteLine("BINNY/UI: Failure creating relaunch link - " + Ex.Message + " / " + RelaunchCommand);
                }
            }
            else if (LaunchLink != "" && File.Exists(LaunchLink))
            {
                //Copy link
                try
                {
                    File.Copy(LaunchLink, LinkPath, true);
                }
                catch (Exception Ex)
                {
                    TraceLog.WriteLine("Could not create file in RelaunchLinkCache: " + Ex.Message);
                }

                // The copied shortcut is saved again with the model ID, since the file was copied
                // as it was.
                if (ModelID != "" && File.Exists(LinkPath))
                    ShellLinks.ResaveLinkWithModelID(LinkPath, ModelID);
            }
            else if (LaunchCommand != "" && File.Exists(LaunchCommand))
            {
                string CommandDirectory = "";

                try
                {
                    CommandDirectory = new FileInfo(LaunchCommand).DirectoryName;
                }
                catch { }

                try
                {
                    ShellLinks.CreateLinkBasic(LinkPath, LaunchCommand, CommandDirectory, "", "", ModelID);
                }
                catch (Exception Ex)
                {
                    TraceLog.WriteLine("BINNY/UI: Failure creating launch link - " + Ex.Message + " / " + LaunchCommand);
                }
            }

            // Each creation failure above is only logged, so the existence of the file is the test
            // for success.
            if (!File.Exists(LinkPath))
                return "";

            // The model ID is applied once more to whichever shortcut was produced.
            if (ModelID != "")
                ShellLinks.SetLinkModelID(LinkPath, ModelID);

            //Return result
            return LinkPath;
        }
    }
}
