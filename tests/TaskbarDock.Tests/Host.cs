using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RenvaVex.Common;
using TaskbarDock.ShellUtils;

namespace TaskbarDock.Tests
{
    /// <summary>
    /// Plays the host's part for one test, as the shell and the native hook do on Windows: shortcuts
    /// in the pinned and binned folders, windows carrying "Pin:" properties, and command receivers.
    /// Dispose removes them and syncs the data service again.
    /// </summary>
    public abstract class Host : IDisposable
    {
        private readonly List<string> Paths = new List<string>();
        private readonly List<IntPtr> Windows = new List<IntPtr>();

        protected string Pin(string Name, string ModelID)
        {
            Directory.CreateDirectory(Constants.Directories.PinnedItems);
            return Link(Path.Combine(Constants.Directories.PinnedItems, Name + ".lnk"), ModelID);
        }

        protected string Bin(string Title, string Name)
        {
            string Folder = Path.Combine(Constants.Directories.BinnedItems, Title);
            Directory.CreateDirectory(Folder);
            Paths.Add(Folder);
            return Link(Path.Combine(Folder, Name + ".lnk"), "");
        }

        protected string Link(string LinkPath, string ModelID)
        {
            ShellLinks.CreateLinkBasic(LinkPath, "/usr/bin/" + Path.GetFileNameWithoutExtension(LinkPath), "", "", "", ModelID);
            Paths.Add(LinkPath);
            return LinkPath;
        }

        protected IntPtr Window(string Title, bool Visible, int PID, params string[] PinNames)
        {
            IntPtr Handle = Win32.CreateWindow("DockTestWindow", Title, Visible, PID, null);
            foreach (string Name in PinNames)
                Win32.SetProp(Handle, "Pin:" + Name, (IntPtr)1);
            Windows.Add(Handle);
            return Handle;
        }

        /// <summary>
        /// A command receiver of process PID that, asked to save its relaunch info, writes each
        /// suffix and value pair under the process id and answers Answer.
        /// </summary>
        protected void Receiver(int PID, int Answer, params string[] SuffixesAndValues)
        {
            int SaveRelaunchInfo = Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::SaveRelaunchInfo");
            Windows.Add(Win32.CreateWindow("BinsAppIntegration", "TaskbarDock::CommandReceiver::[" + PID + "]", false, PID,
                (hwnd, Msg, wParam, lParam) =>
                {
                    if (Msg != SaveRelaunchInfo)
                        return IntPtr.Zero;

                    using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(Constants.Registry.AppIntegrationData))
                    {
                        for (int i = 0; i < SuffixesAndValues.Length; i += 2)
                            Key.SetValue(wParam + SuffixesAndValues[i], SuffixesAndValues[i + 1]);
                    }
                    return (IntPtr)Answer;
                }));
        }

        /// <summary>
        /// True once Condition holds, polled for up to five seconds.
        /// </summary>
        protected static bool Wait(Func<bool> Condition)
        {
            for (int i = 0; i < 100 && !Condition(); i++)
                Thread.Sleep(50);
            return Condition();
        }

        public void Dispose()
        {
            Paths.Reverse();
            foreach (string Created in Paths)
            {
                if (Directory.Exists(Created))
                    Directory.Delete(Created, true);
                else
                    File.Delete(Created);
            }
            foreach (IntPtr Handle in Windows)
                Win32.DestroyWindow(Handle);
            AppIntegration.DataService.PerformSync();
        }
    }
}
