// Stand-in for the NamedPipeClientLib library, which is not in the repository. The server program
// that it connects to is not here either, so it connects to nothing and says so.
using System;

namespace NamedPipeClientLib
{
    public static class NativeNamedPipeClient
    {
        /// <summary>
        /// Returns false: there is no named pipe server to connect to.
        /// </summary>
        public static bool ConnectNamedPipeServer(IntPtr handle)
        {
            return false;
        }
    }
}
