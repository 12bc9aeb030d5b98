/*
 * Lets only one process act as primary by creating and owning a named session-local mutex. A later
 * process can post a registered window message to all top-level windows so that the primary can
 * react to it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvviRa.MerchantTerminal.Contracts;

namespace EvviRa.MerchantTerminal.Windows.Runtime
{
    public sealed class SessionActivationException : InvalidOperationException
    {
        public SessionActivationException(string message) : base(message) { }
    }

    public sealed class SingleInstanceGate : IDisposable
    {
        const int HwndBroadcast=0xffff;
        readonly System.Threading.Mutex mutex;readonly bool ownsMutex;
        public SingleInstanceGate()
        {
            // Requests initial ownership. ownsMutex reports whether this call created the mutex,
            // which is what makes this process primary.
            mutex = new System.Threading.Mutex(true,"Local\\JalriRio-93261f1f244a46f19543c43ad03a2029",out ownsMutex);
        }
        public bool IsPrimary { get { return ownsMutex; } }
        public static int ActivationMessage { get; } = Register(
            "JalriRio.Activate.93261f1f244a46f19543c43ad03a2029");

        public void SignalPrimary()
        {
            // Posts to the broadcast handle 0xffff and ignores the result. A missing user32 is
            // swallowed.
            try{PostMessage(new IntPtr(HwndBroadcast),ActivationMessage,IntPtr.Zero,IntPtr.Zero);}
            catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
        }

        public void Dispose()
        {
            // The mutex is released only when this instance owns it.
            if(ownsMutex)mutex.ReleaseMutex();
            mutex.Dispose();
        }
        static int Register(string message)
        {
            // Returns 0 when user32 or its entry point is unavailable.
            try{return RegisterWindowMessage(message);}
            catch(DllNotFoundException){return 0;}catch(EntryPointNotFoundException){return 0;}
        }
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]
        static extern int RegisterWindowMessage(string message);
        [DllImport("user32.dll",SetLastError=true)]
        static extern bool PostMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
    }
}
