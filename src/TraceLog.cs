namespace TaskbarDock
{
    internal static class TraceLog
    {
        /// <summary>
        /// Writes one line to System.Diagnostics.Trace.
        /// </summary>
        public static void WriteLine(string Message)
        {
            System.Diagnostics.Trace.WriteLine(Message);
        }
    }
}
