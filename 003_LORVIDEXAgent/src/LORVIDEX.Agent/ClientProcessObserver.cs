/*
 * Decides whether a LORVIDEX process running under the resolved package's AUMID exists, answering
 * Present, Absent or Unknown. Observe lists processes by executable name and opens each with
 * limited query rights. It reads each process's AUMID with the two-call GetApplicationUserModelId
 * pattern and compares it with the package's.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

internal sealed class ClientProcessObserver : IClientProcessObserver
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ErrorInsufficientBuffer = 122;
    private const int AppModelErrorNoApplication = 15703;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(IntPtr processHandle, ref uint applicationUserModelIdLength, StringBuilder? applicationUserModelId);

    public ClientProcessObservation Observe(ClientPackageLocation? package)
    {
        // Without an installed package and an AUMID, including a file-system-only result from
        // ClientPackageLocator, nothing can be matched, so the answer is Unknown.
        if (package is null || !package.Installed || string.IsNullOrWhiteSpace(package.AppUserModelId))
        {
            return ClientProcessObservation.Unknown;
        }

        Process[] processes;
        try
        {
            // Bounded to the exact UWP executable name.
            processes = Process.GetProcessesByName("LORVIDEX");
        }
        catch
        {
            return ClientProcessObservation.Unknown;
        }

        var queryFailures = false;
        foreach (var process in processes)
        {
            using (process)
            {
                IntPtr handle;
                try
                {
                    handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                    if (handle == IntPtr.Zero)
                    {
                        queryFailures = true;
                        continue;
                    }
                }
                catch
                {
                    queryFailures = true;
                    continue;
                }

                try
                {
                    uint length = 0;
                    // A first call with a null buffer and zero length only asks for the size: it
                    // returns ErrorInsufficientBuffer and sets length, counting the terminating
                    // null.
                    var result = GetApplicationUserModelId(handle, ref length, null);
                    if (result == AppModelErrorNoApplication)
                    {
                        // Our LORVIDEX, but not an DradeZa window process.
                        continue;
                    }

                    if (result != ErrorInsufficientBuffer || length == 0)
                    {
                        queryFailures = true;
                        continue;
                    }

                    var buffer = new StringBuilder((int)length);
                    result = GetApplicationUserModelId(handle, ref length, buffer);
                    // Result 0 means success; a successful read of a different AUMID is not a
                    // failure, and that process is simply not counted.
                    if (result == 0 && string.Equals(buffer.ToString(), package.AppUserModelId, StringComparison.OrdinalIgnoreCase))
                    {
                        return ClientProcessObservation.Present;
                    }

                    if (result != 0)
                    {
                        queryFailures = true;
                    }
                }
                finally
                {
                    // Runs on every exit from the try, including the early Present return, so each
                    // opened handle is closed.
                    CloseHandle(handle);
                }
            }
        }

        // Absent requires every candidate to be accounted for: no processes, unpackaged ones, or
        // packaged ones with another AUMID. Any open or query failure turns the answer into
        // Unknown.
        if (!queryFailures)
        {
            return ClientProcessObservation.Absent;
        }

        // Some LORVIDEX instance exists but could not be proven safe: fail closed.
        return ClientProcessObservation.Unknown;
    }
}
