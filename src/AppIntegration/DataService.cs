using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaskbarDock.ShellUtils;

namespace TaskbarDock.AppIntegration
{
    /// <summary>
    /// Holds the pinned shortcuts and the bins as read from their folders; watchers on both folders
    /// mark the data as needing a sync when anything there changes.
    /// </summary>
    internal static class DataService
    {
        private const int RecentSyncMilliseconds = 2000;
        private const int DelayedSyncMilliseconds = 500;

        private static readonly object SyncLock = new object();
        private static FileSystemWatcher PinnedWatcher;
        private static FileSystemWatcher BinnedWatcher;
        private static System.Threading.Timer DelayedSyncTimer;
        private static volatile bool NeedsSync = true;
        private static DateTime LastSyncTime = DateTime.MinValue;

        public class BinnedItemID
        {
            public string PinnedItemTitle = "";
            public string FullName = "";
        }

        public static class PinnedItems
        {
            public static event System.Windows.Forms.MethodInvoker PinnedItemsChanged;

            public static List<string> Names = new List<string>();
            public static Dictionary<string, string> NamesToLinks = new Dictionary<string, string>();
            public static Dictionary<string, string> NamesToIDs = new Dictionary<string, string>();

            /// <summary>
            /// Each shortcut's name without .lnk maps to its path and its model ID ("" when it has none).
            /// </summary>
            internal static void Read()
            {
                Dictionary<string, string> NewNamesToLinks = new Dictionary<string, string>();
                Dictionary<string, string> NewNamesToIDs = new Dictionary<string, string>();
                foreach (string Link in GetLinks(Constants.Directories.PinnedItems))
                {
                    string Name = Path.GetFileNameWithoutExtension(Link);
                    NewNamesToLinks[Name] = Link;
                    NewNamesToIDs[Name] = ShellLinks.GetLinkModelID(Link);
                }

                bool Changed = !SameEntries(NamesToLinks, NewNamesToLinks, string.Equals) || !SameEntries(NamesToIDs, NewNamesToIDs, string.Equals);
                Names = NewNamesToLinks.Keys.ToList();
                NamesToLinks = NewNamesToLinks;
                NamesToIDs = NewNamesToIDs;

                if (Changed && PinnedItemsChanged != null)
                    PinnedItemsChanged();
            }
        }

        public static class BinnedItems
        {
            public static event System.Windows.Forms.MethodInvoker BinnedItemsChanged;

            public static List<BinnedItemID> Names = new List<BinnedItemID>();
            public static Dictionary<string, string> NamesToLinks = new Dictionary<string, string>();
            public static Dictionary<string, List<string>> BinnedLinks = new Dictionary<string, List<string>>();

            private static readonly HashSet<string> SuspendedLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The shortcut is left out of its bin until it is resumed.
            /// </summary>
            public static void SuspendShortcutBinning(string BinnedShortcutPath)
            {
                lock (SyncLock)
                    SuspendedLinks.Add(BinnedShortcutPath);
                PerformSync();
            }

            public static void ResumeShortcutBinning(string BinnedShortcutPath)
            {
                lock (SyncLock)
                    SuspendedLinks.Remove(BinnedShortcutPath);
                PerformSync();
            }

            /// <summary>
            /// Each bin subfolder is named with its pinned item title; each shortcut in it that is not
            /// suspended is known as title + "\" + its name without .lnk.
            /// </summary>
            internal static void Read()
            {
                List<BinnedItemID> NewNames = new List<BinnedItemID>();
                Dictionary<string, string> NewNamesToLinks = new Dictionary<string, string>();
                Dictionary<string, List<string>> NewBinnedLinks = new Dictionary<string, List<string>>();
                string[] Bins = Directory.Exists(Constants.Directories.BinnedItems) ? Directory.GetDirectories(Constants.Directories.BinnedItems) : new string[0];
                foreach (string Bin in Bins.OrderBy(B => B, StringComparer.OrdinalIgnoreCase))
                {
                    string Title = Path.GetFileName(Bin);
                    NewBinnedLinks[Title] = new List<string>();
                    foreach (string Link in GetLinks(Bin))
                    {
                        if (SuspendedLinks.Contains(Link))
                            continue;

                        BinnedItemID ID = new BinnedItemID();
                        ID.PinnedItemTitle = Title;
                        ID.FullName = Title + "\\" + Path.GetFileNameWithoutExtension(Link);
                        NewNames.Add(ID);
                        NewNamesToLinks[ID.FullName] = Link;
                        NewBinnedLinks[Title].Add(Link);
                    }
                }

                bool Changed = !SameEntries(NamesToLinks, NewNamesToLinks, string.Equals) || !SameEntries(BinnedLinks, NewBinnedLinks, Enumerable.SequenceEqual);
                Names = NewNames;
                NamesToLinks = NewNamesToLinks;
                BinnedLinks = NewBinnedLinks;

                if (Changed && BinnedItemsChanged != null)
                    BinnedItemsChanged();
            }
        }

        /// <summary>
        /// Creates the pinned and binned folders when missing and starts watching them.
        /// </summary>
        public static void Start()
        {
            Directory.CreateDirectory(Constants.Directories.PinnedItems);
            Directory.CreateDirectory(Constants.Directories.BinnedItems);
            PinnedWatcher = StartWatcher(Constants.Directories.PinnedItems, false);
            BinnedWatcher = StartWatcher(Constants.Directories.BinnedItems, true);
        }

        public static void Stop()
        {
            lock (SyncLock)
            {
                foreach (IDisposable Disposable in new IDisposable[] { PinnedWatcher, BinnedWatcher, DelayedSyncTimer })
                {
                    if (Disposable != null)
                        Disposable.Dispose();
                }
                PinnedWatcher = null;
                BinnedWatcher = null;
                DelayedSyncTimer = null;
            }
        }

        /// <summary>
        /// Reads both folders now and replaces the data; each side raises its changed event only
        /// when its data differ from what it held before.
        /// </summary>
        public static void PerformSync()
        {
            lock (SyncLock)
            {
                // Cleared before reading, so a change made during the read is synced next time.
                NeedsSync = false;
                PinnedItems.Read();
                BinnedItems.Read();
                LastSyncTime = DateTime.UtcNow;
            }
        }

        public static void PerformSyncIfNotRecent()
        {
            if ((DateTime.UtcNow - LastSyncTime).TotalMilliseconds < RecentSyncMilliseconds)
                return;

            PerformSync();
        }

        /// <summary>
        /// Returns at once; PerformSyncIfNotRecent runs on a timer shortly after.
        /// </summary>
        public static void PerformDelayedSyncIfNotRecent()
        {
            lock (SyncLock)
            {
                if (DelayedSyncTimer != null)
                    DelayedSyncTimer.Dispose();
                DelayedSyncTimer = new System.Threading.Timer(State => PerformSyncIfNotRecent(), null, DelayedSyncMilliseconds, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Syncs when none has run yet or a watcher saw a change since the last one.
        /// </summary>
        public static void PerformSyncIfNeeded()
        {
            if (NeedsSync)
                PerformSync();
        }

        private static FileSystemWatcher StartWatcher(string Folder, bool IncludeSubdirectories)
        {
            FileSystemWatcher Watcher = new FileSystemWatcher(Folder);
            Watcher.IncludeSubdirectories = IncludeSubdirectories;
            Watcher.Created += Watcher_Changed;
            Watcher.Changed += Watcher_Changed;
            Watcher.Deleted += Watcher_Changed;
            Watcher.Renamed += Watcher_Changed;
            Watcher.EnableRaisingEvents = true;
            return Watcher;
        }

        private static void Watcher_Changed(object Sender, FileSystemEventArgs E)
        {
            NeedsSync = true;
        }

        private static IEnumerable<string> GetLinks(string Folder)
        {
            if (!Directory.Exists(Folder))
                return new string[0];

            return Directory.GetFiles(Folder, "*.lnk").OrderBy(L => L, StringComparer.OrdinalIgnoreCase);
        }

        private static bool SameEntries<T>(Dictionary<string, T> Old, Dictionary<string, T> New, Func<T, T, bool> Equal)
        {
            T OldValue;
            return Old.Count == New.Count && New.All(Pair => Old.TryGetValue(Pair.Key, out OldValue) && Equal(OldValue, Pair.Value));
        }
    }
}
