/*
 * Stand-in for the one Windows kernel32 call that 003_TutkBridge/src/tutkBridge.cs makes
 * (SetDllDirectory, in its static constructor), so that the bridge loads on Linux, where the
 * native libraries are found next to the assembly instead. Built by stubs/tutk/build.sh.
 */
int SetDllDirectory(const char *lpPathName)
{
    return 1;
}
