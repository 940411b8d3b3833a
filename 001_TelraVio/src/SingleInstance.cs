using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace TelraVio
{
    // The wizard's single-instance lock: a named mutex on Windows. Mono keeps named mutexes
    // inside one process, so there an exclusive flock on a file in the temp folder holds it.
    internal static class SingleInstance
    {
        [DllImport("libc")]
        static extern int flock(int fd, int operation);

        /// <summary>
        /// Disposing the returned object releases the lock.
        /// </summary>
        public static IDisposable Hold(string name, out bool fresh)
        {
            if (Type.GetType("Mono.Runtime") == null) return new Mutex(true, name, out fresh);
            var fs = new FileStream(Path.Combine(Path.GetTempPath(), name + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // LOCK_EX | LOCK_NB; Mono's file handle is the descriptor.
            fresh = flock((int)fs.SafeFileHandle.DangerousGetHandle(), 6) == 0;
            return fs;
        }
    }
}
