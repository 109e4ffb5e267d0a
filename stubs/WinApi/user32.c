/* Stand-in for the entry points of Windows' user32.dll that the plug-in reaches here. Mono loads it
   as libuser32.so. This host has no windows. */
typedef int (*WNDENUMPROC)(void *hwnd, long lparam);

/* Enumerates the top-level windows: there are none. */
int EnumWindows(WNDENUMPROC callback, long lparam)
{
    return 1;
}

/* No window has an owning process here. */
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *processId)
{
    if (processId)
    {
        *processId = 0;
    }
    return 0;
}
