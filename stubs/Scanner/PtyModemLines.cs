// Stand-in for the modem lines (DTR, RTS) of the scanner's serial port, which a pseudo-terminal lacks.
// Mono's SerialPort.Open sets DTR and RTS through ioctl TIOCMGET/TIOCMSET and fails when the port refuses
// them, as a pseudo-terminal does; so no Mono program could open the stand-in's port. Install() makes these
// two ioctls succeed, doing nothing, in the calling process (a seccomp filter on all its threads).
// StandInScanner.Start calls it, since a program that starts the stand-in in its own process opens the port
// there; a Mono program in another process calls it before it opens the port.
using System;
using System.Runtime.InteropServices;

namespace ALRELIA.GP.Stubs
{
    public static class PtyModemLines
    {
        private const uint TIOCMGET = 0x5415, TIOCMSET = 0x5418;
        private const uint RetSucceed = 0x00050000, RetAllow = 0x7FFF0000; // SECCOMP_RET_ERRNO with errno 0; SECCOMP_RET_ALLOW
        private static bool installed;

        [StructLayout(LayoutKind.Sequential)]
        private struct SockFilter
        {
            public ushort code; public byte jt; public byte jf; public uint k;
            public SockFilter(ushort code, byte jt, byte jf, uint k) { this.code = code; this.jt = jt; this.jf = jf; this.k = k; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SockFprog { public ushort len; public IntPtr filter; }

        [DllImport("libc", SetLastError = true)] private static extern int prctl(int option, ulong a, ulong b, ulong c, ulong d);
        [DllImport("libc", SetLastError = true)] private static extern int syscall(long number, long operation, long flags, ref SockFprog prog);

        public static void Install()
        {
            lock (typeof(PtyModemLines))
            {
                if (installed)
                    return;
                bool arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                uint audit = arm ? 0xC00000B7 : 0xC000003E, ioctl = arm ? 29u : 16u;
                const ushort LD = 0x20, JEQ = 0x15, RET = 0x06;
                SockFilter[] f =
                {
                    new SockFilter(LD, 0, 0, 4),            // architecture
                    new SockFilter(JEQ, 0, 6, audit),
                    new SockFilter(LD, 0, 0, 0),            // system call
                    new SockFilter(JEQ, 0, 4, ioctl),
                    new SockFilter(LD, 0, 0, 24),           // ioctl request
                    new SockFilter(JEQ, 1, 0, TIOCMGET),
                    new SockFilter(JEQ, 0, 1, TIOCMSET),
                    new SockFilter(RET, 0, 0, RetSucceed),
                    new SockFilter(RET, 0, 0, RetAllow),
                };
                GCHandle h = GCHandle.Alloc(f, GCHandleType.Pinned);
                try
                {
                    SockFprog prog = new SockFprog { len = (ushort)f.Length, filter = h.AddrOfPinnedObject() };
                    // PR_SET_NO_NEW_PRIVS; seccomp(SECCOMP_SET_MODE_FILTER, SECCOMP_FILTER_FLAG_TSYNC)
                    if (prctl(38, 1, 0, 0, 0) != 0 || syscall(arm ? 277 : 317, 1, 1, ref prog) != 0)
                        throw new InvalidOperationException("Could not install the modem-line filter, error " + Marshal.GetLastWin32Error());
                    installed = true;
                }
                finally
                {
                    h.Free();
                }
            }
        }
    }
}
