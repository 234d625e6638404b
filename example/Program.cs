using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDock.ShellUtils;

namespace Example
{
    /// <summary>
    /// Plays the host's part first, as the shell and the native hook do on Windows: this program is
    /// pinned and has a bin, one of its windows carries its pin, and an unpinned program of another
    /// process has a command receiver. Then it asks AppIntegrationInterface about them.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string ExePath = typeof(Program).Assembly.Location;
            int OtherPID = Process.GetCurrentProcess().Id + 1;

            //Pin this program and put a shortcut into its bin
            string BinFolder = Path.Combine(Constants.Directories.BinnedItems, "Example");
            Directory.CreateDirectory(Constants.Directories.PinnedItems);
            Directory.CreateDirectory(BinFolder);
            ShellLinks.CreateLinkBasic(Path.Combine(Constants.Directories.PinnedItems, "Example.lnk"), ExePath,
                Path.GetDirectoryName(ExePath), "", "", "TaskbarDock.Example");
            ShellLinks.CreateLinkBasic(Path.Combine(BinFolder, "Notes.lnk"), ExePath, "", "--notes", "", "");

            //A window of this program, which the hook tags with its pinned name
            IntPtr PinnedWindow = Win32.CreateWindow("ExampleWindow", "Example", true, Process.GetCurrentProcess().Id, null);
            Win32.SetProp(PinnedWindow, "Pin:Example", (IntPtr)1);

            //An unpinned program whose command receiver reports its launch command
            int SaveRelaunchInfo = Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::SaveRelaunchInfo");
            Win32.CreateWindow("EditorWindow", "Untitled - Editor", true, OtherPID, null);
            Win32.CreateWindow("BinsAppIntegration", "TaskbarDock::CommandReceiver::[" + OtherPID + "]", false, OtherPID,
                (hwnd, Msg, wParam, lParam) =>
                {
                    if (Msg != SaveRelaunchInfo)
                        return IntPtr.Zero;

                    using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(Constants.Registry.AppIntegrationData))
                        Key.SetValue(wParam + "_LaunchCommand", ExePath);
                    return (IntPtr)1;
                });

            AppIntegrationInterface.Start(false);
            Console.WriteLine("GetPinnedLinkNames: " + string.Join(", ", AppIntegrationInterface.GetPinnedLinkNames()));
            Console.WriteLine("IsAppPinned(\"example\"): " + AppIntegrationInterface.IsAppPinned("example"));
            Console.WriteLine("GetPinnedLink: " + AppIntegrationInterface.GetPinnedLink("Example"));
            Console.WriteLine("GetPinnedLinkID: " + AppIntegrationInterface.GetPinnedLinkID("Example"));
            Console.WriteLine("GetBinnedLinks: " + string.Join(", ", AppIntegrationInterface.GetBinnedLinks("Example")));
            foreach (AppIntegrationInterface.PinnedWindowData Data in AppIntegrationInterface.GetRunningWindowsInfo("Example"))
                Console.WriteLine("GetRunningWindowsInfo: window " + Data.Handle + ", " + Data.AssociatedPinnedID + ", " + Data.AssociatedLink);
            Console.WriteLine("CreateRelaunchLink: " + AppIntegrationInterface.CreateRelaunchLink("Editor", new List<string> { "Untitled - Editor" }));
            AppIntegrationInterface.Stop();
        }
    }
}
