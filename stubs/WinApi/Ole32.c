/* Stand-in for CoRegisterMessageFilter of Windows' Ole32.dll, loaded by Mono as libOle32.so. There
   is no COM here: the filter is accepted and there is no previous one. */
long CoRegisterMessageFilter(void *messageFilter, void **previousFilter)
{
    if (previousFilter)
    {
        *previousFilter = 0;
    }
    return 0;
}
