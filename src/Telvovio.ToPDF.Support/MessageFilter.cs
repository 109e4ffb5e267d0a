/*
 * Implements the OLE message filter that COM consults on the calling thread when a call to a COM
 * server is rejected or when messages arrive while a call waits. Register installs it for the
 * current thread, which must be in a single-threaded apartment. Revoke removes it. While it is
 * installed, COM passes each rejection to RetryRejectedCall, which makes COM send the call again.
 */
namespace Telvovio.ToPDF.Support
{
    using System;
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("00000016-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig hands each int back to COM as it stands instead of mapping it to an HRESULT.
        /// The methods must keep this order, which is the interface's vtable order.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType);

        [PreserveSig]
        int MessagePending(IntPtr taskCallee, int tickCount, int pendingType);
    }

    /// <summary>
    /// The COM message filter of the calling thread: a call that the application rejects as busy,
    /// or asks to retry later, is retried at once instead of failing.
    /// </summary>
    public class MessageFilter : IOleMessageFilter
    {
        private const int ServerCallIsHandled = 0;
        private const int ServerCallRejected = 1;
        private const int ServerCallRetryLater = 2;
        private const int PendingMessageWaitDefaultProcess = 2;

        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        public static void Register()
        {
            CoRegisterMessageFilter(new MessageFilter(), out IOleMessageFilter oldFilter);
        }

        public static void Revoke()
        {
            // Null leaves the thread with no message filter, so rejected calls fail again in the
            // usual way.
            CoRegisterMessageFilter(null, out IOleMessageFilter oldFilter);
        }

        int IOleMessageFilter.HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo)
        {
            return ServerCallIsHandled;
        }

        /// <summary>
        /// 0 retries the call at once; -1 cancels it.
        /// </summary>
        int IOleMessageFilter.RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType)
        {
            return (rejectType == ServerCallRejected || rejectType == ServerCallRetryLater) ? 0 : -1;
        }

        int IOleMessageFilter.MessagePending(IntPtr taskCallee, int tickCount, int pendingType)
        {
            return PendingMessageWaitDefaultProcess;
        }
    }
}
