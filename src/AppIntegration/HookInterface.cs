/*
 * Starts and stops a native hook by calling exported functions in one of two native DLLs, choosing
 * the 32-bit or 64-bit build to match the current process. Start calls either the single-hook
 * entry or the dual-hook entry, which also receives the elevation flag, and Stop calls the
 * matching end entry. A -nohooks command-line switch turns each public call into a no-op that
 * reports success. Native load or call failures are logged and reported as false.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace TaskbarDock.AppIntegration
{
    internal static class HookInterface
    {
        [DllImport("TaskbarDockAppIntegration32.dll", EntryPoint = "StartHook")]
        private static extern bool StartHook32();

        [DllImport("TaskbarDockAppIntegration64.dll", EntryPoint = "StartHook")]
        private static extern bool StartHook64();

        [DllImport("TaskbarDockAppIntegration32.dll", EntryPoint = "StartHookDual")]
        private static extern bool StartHookDual32(bool ElevatedSpecial);

        [DllImport("TaskbarDockAppIntegration64.dll", EntryPoint = "StartHookDual")]
        private static extern bool StartHookDual64(bool ElevatedSpecial);

        [DllImport("TaskbarDockAppIntegration32.dll", EntryPoint = "EndHook")]
        private static extern bool EndHook32();

        [DllImport("TaskbarDockAppIntegration64.dll", EntryPoint = "EndHook")]
        private static extern bool EndHook64();

        public enum HookMode
        {
            HookNativeOnly = 0,
            HookBoth = 1
        }

        /// <summary>
        /// True when any command-line argument contains -nohooks in any letter case, so an argument
        /// such as /x-NOHOOKS also counts; the arguments are scanned again on every read.
        /// </summary>
        public static bool NoHooksMode
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg.ToLower().Contains("-nohooks"))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// The one-argument form always uses HookBoth, so the elevation flag always reaches the
        /// dual-hook entry.
        /// </summary>
        public static bool Start(bool IsElevated)
        {
            if (NoHooksMode)
                return true;

            return Start(HookMode.HookBoth, IsElevated);
        }

        public static bool Start(HookMode Mode, bool IsElevated)
        {
            if (NoHooksMode)
                return true;

            bool StartSuccess = false;
            try
            {
                if (Mode == HookMode.HookNativeOnly)
                {
                    if (Is64BitMode())
                        StartSuccess = StartHook64();
                    else
                        StartSuccess = StartHook32();
                }
                else
                {
                    if (Is64BitMode())
                        StartSuccess = StartHookDual64(IsElevated);
                    else
                        StartSuccess = StartHookDual32(IsElevated);
                }
            }
            catch (Exception Ex)
            {
                // A missing DLL or entry point surfaces here as an exception; it is logged and
                // StartSuccess stays false, so callers see an ordinary failure.
                TaskbarDock.TraceLog.WriteLine("TaskbarDock.AppIntegration hook failed to start: " + Ex.Message);
            }

            return StartSuccess;
        }

        public static bool Stop()
        {
            if (NoHooksMode)
                return true;

            bool Success = false;
            try
            {
                if (Is64BitMode())
                    Success = EndHook64();
                else
                    Success = EndHook32();
            }
            catch (Exception Ex)
            {
                // Failures to stop are handled the same way as failures to start: logged, with
                // false returned.
                TaskbarDock.TraceLog.WriteLine("TaskbarDock.AppIntegration hook failed to stop: " + Ex.Message);
            }
            return Success;
        }

        /// <summary>
        /// A pointer size of 8 bytes means a 64-bit process, which can load only the 64-bit DLL;
        /// otherwise the 32-bit DLL is called.
        /// </summary>
        private static bool Is64BitMode()
        {
            return (Marshal.SizeOf(typeof(IntPtr)) == 8);
        }
    }
}
