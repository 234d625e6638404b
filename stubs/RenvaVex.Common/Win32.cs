// Plain stand-in for the Windows desktop (user32 and shell32), which this host lacks. Top-level
// windows live in a table here; whoever plays the host (the example, the tests) creates them and
// sets their properties, as other programs and the native hook do on Windows.
using System;
using System.Collections.Generic;

namespace RenvaVex.Common
{
    public static class Win32
    {
        public delegate IntPtr WndProc(IntPtr hwnd, int Msg, IntPtr wParam, IntPtr lParam);

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        private class Window
        {
            public IntPtr Handle;
            public string ClassName;
            public string Title;
            public bool Visible;
            public int ProcessID;
            public WndProc Proc;
            public Dictionary<string, IntPtr> Properties = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly object TableLock = new object();

        /// <summary>
        /// Top of the Z order first.
        /// </summary>
        private static readonly List<Window> Windows = new List<Window>();

        private static readonly List<string> MessageNames = new List<string>();

        private static int LastHandle = 0;

        /// <summary>
        /// The host's side: a new window on top of the Z order.
        /// </summary>
        public static IntPtr CreateWindow(string ClassName, string WindowName, bool Visible, int ProcessID, WndProc Proc)
        {
            lock (TableLock)
            {
                LastHandle += 4;
                Windows.Insert(0, new Window { Handle = (IntPtr)LastHandle, ClassName = ClassName, Title = WindowName,
                    Visible = Visible, ProcessID = ProcessID, Proc = Proc });
                return (IntPtr)LastHandle;
            }
        }

        public static bool DestroyWindow(IntPtr hwnd)
        {
            lock (TableLock)
                return Windows.RemoveAll(W => W.Handle == hwnd) > 0;
        }

        public static bool SetProp(IntPtr hwnd, string Name, IntPtr Data)
        {
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                if (Found == null)
                    return false;
                Found.Properties[Name] = Data;
                return true;
            }
        }

        public static IntPtr GetProp(IntPtr hwnd, string Name)
        {
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                IntPtr Data;
                if (Found == null || !Found.Properties.TryGetValue(Name, out Data))
                    return IntPtr.Zero;
                return Data;
            }
        }

        /// <summary>
        /// Top of the Z order first; stops when Proc returns false.
        /// </summary>
        public static bool EnumWindows(EnumWindowsProc Proc, IntPtr lParam)
        {
            List<IntPtr> Handles;
            lock (TableLock)
                Handles = Windows.ConvertAll(W => W.Handle);

            foreach (IntPtr Handle in Handles)
            {
                if (!Proc(Handle, lParam))
                    break;
            }
            return true;
        }

        public static string GetWindowText(IntPtr hwnd)
        {
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                return (Found == null) ? "" : Found.Title;
            }
        }

        public static bool IsWindowVisible(IntPtr hwnd)
        {
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                return Found != null && Found.Visible;
            }
        }

        /// <summary>
        /// Sets the window's process id and returns a non-zero thread id, or 0 for an unknown window.
        /// </summary>
        public static int GetWindowThreadProcessId(IntPtr hwnd, ref int ProcessID)
        {
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                if (Found == null)
                    return 0;
                ProcessID = Found.ProcessID;
                return (int)Found.Handle;
            }
        }

        /// <summary>
        /// A null class name or window name matches any; names compare ignoring case.
        /// </summary>
        public static IntPtr FindWindow(string ClassName, string WindowName)
        {
            lock (TableLock)
            {
                Window Found = Windows.Find(W => (ClassName == null || string.Equals(W.ClassName, ClassName, StringComparison.OrdinalIgnoreCase))
                    && (WindowName == null || string.Equals(W.Title, WindowName, StringComparison.OrdinalIgnoreCase)));
                return (Found == null) ? IntPtr.Zero : Found.Handle;
            }
        }

        /// <summary>
        /// The same number, from 0xC000 up, for the same name ignoring case.
        /// </summary>
        public static int RegisterWindowMessage(string Name)
        {
            lock (TableLock)
            {
                int Index = MessageNames.FindIndex(M => string.Equals(M, Name, StringComparison.OrdinalIgnoreCase));
                if (Index < 0)
                {
                    MessageNames.Add(Name);
                    Index = MessageNames.Count - 1;
                }
                return 0xC000 + Index;
            }
        }

        /// <summary>
        /// Calls the window's procedure and returns its result; IntPtr.Zero when the window is
        /// unknown or has none.
        /// </summary>
        public static IntPtr SendMessageTimeout(IntPtr hwnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            WndProc Proc;
            lock (TableLock)
            {
                Window Found = Find(hwnd);
                Proc = (Found == null) ? null : Found.Proc;
            }
            return (Proc == null) ? IntPtr.Zero : Proc(hwnd, Msg, wParam, lParam);
        }

        /// <summary>
        /// There are no resource modules here, so an indirect "@..." reference gives ""; other text
        /// comes back as it is.
        /// </summary>
        public static string SHLoadIndirectString(string Source)
        {
            return Source.StartsWith("@") ? "" : Source;
        }

        private static Window Find(IntPtr hwnd)
        {
            return Windows.Find(W => W.Handle == hwnd);
        }
    }
}
