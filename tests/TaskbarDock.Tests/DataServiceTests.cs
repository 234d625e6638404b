/*
 * Tests the static AppIntegrationInterface and DataService against shortcuts and windows made with
 * the Host helpers Pin, Bin and Window. Most tests call DataService.PerformSync before querying,
 * so the answers reflect the shortcuts just made. They cover syncing after Start, the skipped
 * SyncData and delayed SyncDataAsync, change events, case-insensitive title lookups, suspending a
 * binned shortcut and listing running windows. Because the interface is static and shared between
 * tests, Start is paired with Stop and event handlers are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using TaskbarDock.AppIntegration;
using Xunit;

namespace TaskbarDock.Tests
{
    public class DataServiceTests : Host
    {
        [Fact]
        public void StartSyncsAndWatchesTheFolders()
        {
            Pin("DockTest Before", "");
            AppIntegrationInterface.Start(false, false);
            try
            {
                // A shortcut pinned before Start is listed straight away, so Start syncs once
                // before returning.
                Assert.Contains("DockTest Before", AppIntegrationInterface.GetPinnedLinkNames());
                Pin("DockTest After", "");
                // This shortcut is added after Start with no explicit sync, so it can only appear
                // through the folder watch, and Wait polls until it does.
                Assert.True(Wait(() => AppIntegrationInterface.IsAppPinned("DockTest After")));
            }
            finally
            {
                // Stop runs even when an assert fails, so the watch is not left running for later
                // tests.
                AppIntegrationInterface.Stop();
            }
        }

        [Fact]
        public void SyncDataSkipsARecentSyncAndSyncDataAsyncFollowsShortly()
        {
            // Syncing right before SyncData puts that call inside the recent-sync window, so it
            // skips, and the new pin stays absent.
            DataService.PerformSync();
            Pin("DockTest Sync", "");
            AppIntegrationInterface.SyncData();
            Assert.DoesNotContain("DockTest Sync", AppIntegrationInterface.GetPinnedLinkNames());

            // Waiting 2.1 seconds lets that window pass before the asynchronous call.
            Thread.Sleep(2100);
            AppIntegrationInterface.SyncDataAsync();
            // The name is still missing right after SyncDataAsync returns, so the sync happens
            // later and Wait must poll for it.
            Assert.DoesNotContain("DockTest Sync", AppIntegrationInterface.GetPinnedLinkNames());
            Assert.True(Wait(() => AppIntegrationInterface.GetPinnedLinkNames().Contains("DockTest Sync")));
        }

        [Fact]
        public void ChangeEventsFireOnlyForTheSideThatChanged()
        {
            // Syncing first absorbs changes left by earlier tests, so both counters start from a
            // settled state.
            DataService.PerformSync();
            int PinnedChanges = 0;
            int BinnedChanges = 0;
            MethodInvoker OnPinnedChanged = () => PinnedChanges++;
            MethodInvoker OnBinnedChanged = () => BinnedChanges++;
            AppIntegrationInterface.PinnedItemsChanged += OnPinnedChanged;
            AppIntegrationInterface.BinnedItemsChanged += OnBinnedChanged;
            try
            {
                Pin("DockTest Events", "");
                DataService.PerformSync();
                Assert.Equal(new[] { 1, 0 }, new[] { PinnedChanges, BinnedChanges });
                Bin("DockTest Events", "Notes");
                DataService.PerformSync();
                // The second sync finds nothing new and raises no event, so each counter stays at
                // 1.
                DataService.PerformSync();
                Assert.Equal(new[] { 1, 1 }, new[] { PinnedChanges, BinnedChanges });
            }
            finally
            {
                AppIntegrationInterface.PinnedItemsChanged -= OnPinnedChanged;
                AppIntegrationInterface.BinnedItemsChanged -= OnBinnedChanged;
            }
        }

        [Fact]
        public void PinnedItemQueriesMatchTitlesIgnoringCase()
        {
            // Pin returns the link path, and its second argument comes back from GetPinnedLinkID.
            string Link = Pin("DockTest Pinned", "DockTest.Model");
            DataService.PerformSync();

            Assert.Contains("DockTest Pinned", AppIntegrationInterface.GetPinnedLinkNames());
            Assert.True(AppIntegrationInterface.IsAppPinned("docktest PINNED"));
            Assert.Equal(Link, AppIntegrationInterface.GetPinnedLink("DOCKTEST pinned"));
            Assert.Equal("DockTest.Model", AppIntegrationInterface.GetPinnedLinkID("docktest pinned"));
            Assert.False(AppIntegrationInterface.IsAppPinned("DockTest Unknown"));
            // Unknown titles give empty strings, not null.
            Assert.Equal("", AppIntegrationInterface.GetPinnedLink("DockTest Unknown"));
            Assert.Equal("", AppIntegrationInterface.GetPinnedLinkID("DockTest Unknown"));
        }

        [Fact]
        public void BinnedLinksComeFromTheBinFolder()
        {
            string First = Bin("DockTest Bin", "A");
            string Second = Bin("DockTest Bin", "B");
            DataService.PerformSync();

            // Links of one title come back in creation order, A before B, and the title is matched
            // ignoring case.
            Assert.Equal(new[] { First, Second }, AppIntegrationInterface.GetBinnedLinks("docktest bin"));
            Assert.Empty(AppIntegrationInterface.GetBinnedLinks("DockTest Unknown"));
        }

        [Fact]
        public void SuspendedShortcutLeavesItsBinUntilResumed()
        {
            string Link = Bin("DockTest Suspend", "Notes");
            // The window is tied to the binned shortcut by its "DockTest Suspend\Notes" name.
            IntPtr Notes = Window("Notes", true, 6001, "DockTest Suspend\\Notes");
            DataService.PerformSync();

            // While suspended, the link leaves the bin and its window stops counting as running
            // for the title.
            AppIntegrationInterface.SuspendShortcutBinning(Link);
            Assert.Empty(AppIntegrationInterface.GetBinnedLinks("DockTest Suspend"));
            Assert.Empty(AppIntegrationInterface.GetPinnedItemRunningWindows("DockTest Suspend"));

            AppIntegrationInterface.ResumeShortcutBinning(Link);
            Assert.Equal(new[] { Link }, AppIntegrationInterface.GetBinnedLinks("DockTest Suspend"));
            Assert.Equal(new[] { Notes }, AppIntegrationInterface.GetPinnedItemRunningWindows("DockTest Suspend"));
        }

        [Fact]
        public void RunningWindowsOfAPinnedTitle()
        {
            string Pinned = Pin("DockTest App", "");
            string Binned = Bin("DockTest App", "Doc");
            IntPtr First = Window("First", true, 6002, "DockTest App");
            IntPtr Second = Window("Second", true, 6002, "DockTest App\\Doc");
            IntPtr Hidden = Window("Hidden", false, 6002, "DockTest App");
            // A blank title and the unrelated "Other" window must never be listed.
            Window(" ", true, 6002, "DockTest App");
            IntPtr Third = Window("Third", true, 6002, "DockTest App");
            Window("Other", true, 6003);
            DataService.PerformSync();

            // Without a filter: visible, titled windows, top of the Z order first.
            List<IntPtr> Handles;
            // Third, Second, First is the reverse of the order they were made, and Hidden is left
            // out.
            Assert.Equal(new[] { Third, Second, First }, AppIntegrationInterface.GetPinnedItemRunningWindows("docktest app"));
            Assert.Equal(new[] { "Third", "Second", "First" }, AppIntegrationInterface.GetPinnedItemRunningWindowTitles("DockTest App"));
            // Names are listed once each, while Handles holds one entry per matched window, three
            // here.
            Assert.Equal(new[] { "DockTest App", "DockTest App\\Doc" }, AppIntegrationInterface.GetPinnedItemRunningNames("DockTest App", null, out Handles));
            Assert.Equal(3, Handles.Count);
            Assert.Equal(new[] { Pinned, Binned }, AppIntegrationInterface.GetPinnedItemRunningLinks("DockTest App"));
            List<AppIntegrationInterface.PinnedWindowData> Info = AppIntegrationInterface.GetRunningWindowsInfo("DockTest App");
            // Info[1] is the Second window, which is credited to the binned link rather than the
            // pinned one.
            Assert.Equal(new[] { "DockTest App\\Doc", Binned }, new[] { Info[1].AssociatedPinnedID, Info[1].AssociatedLink });

            // With a filter: the filter's order, hidden windows included.
            Assert.Equal(new[] { First, Hidden, Second }, AppIntegrationInterface.GetPinnedItemRunningWindows("DockTest App", new List<string> { "first", "Hidden", "Second" }));
            // An empty filter matches nothing instead of acting as no filter.
            Assert.Empty(AppIntegrationInterface.GetPinnedItemRunningWindows("DockTest App", new List<string>()));
            List<string> Names;
            // A whitespace-only title finds nothing and returns false.
            Assert.False(AppIntegrationInterface.GetPinnedItemRunningWindowsAndNames(" ", out Handles, out Names));
        }

        [Fact]
        public void OneWindowsBinPrefersThePinnedName()
        {
            Pin("DockTest Tool", "");
            string Binned = Bin("DockTest Tool", "Doc");
            // This window carries both the binned and the pinned name, and the pinned one is
            // returned.
            IntPtr Both = Window("Both", true, 6004, "DockTest Tool\\Doc", "DockTest Tool");
            IntPtr Doc = Window("Doc", true, 6004, "DockTest Tool\\Doc");
            IntPtr Other = Window("Other", true, 6004);
            DataService.PerformSync();

            Assert.Equal("DockTest Tool", AppIntegrationInterface.GetBinnedWindowPinnedNames("DockTest Tool", Both));
            Assert.Equal(Binned, AppIntegrationInterface.GetBinnedWindowLinkPath("docktest tool", Doc));
            // A window with no associated name gives empty strings from both lookups.
            Assert.Equal("", AppIntegrationInterface.GetBinnedWindowPinnedNames("DockTest Tool", Other));
            Assert.Equal("", AppIntegrationInterface.GetBinnedWindowLinkPath("DockTest Tool", Other));
        }
    }
}
