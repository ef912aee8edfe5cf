/*
 * Imports the kernel32 function that reports the process ID at a named pipe's client end.
 */
using System.Runtime.InteropServices;

namespace ZalvoLio.Helper;

internal static class NativeMethods
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);
}
