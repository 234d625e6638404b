/* Plain stand-in for the native hook library TaskbarDockAppIntegration64.dll. On Windows it hooks
   every program so that their windows carry "Pin:" properties and command receivers; this host has
   no such hooks, so it only remembers whether they were started. */

static int HooksStarted = 0;

int StartHook(void)
{
    HooksStarted = 1;
    return 1;
}

int StartHookDual(int ElevatedSpecial)
{
    HooksStarted = 1;
    return 1;
}

int EndHook(void)
{
    int WasStarted = HooksStarted;
    HooksStarted = 0;
    return WasStarted;
}
