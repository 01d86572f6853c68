using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace RebootyMcRealmface
{
    internal static class Machine
    {
        // How long this process has been running. Stopped by a quit, so
        // reliable even though the memory is not.
        internal static double UptimeHours(DateTime nowUtc)
        {
            // Counts from when Plugin.StartedUtc was set, not from when the operating system
            // started the process.
            return (nowUtc - Plugin.StartedUtc).TotalHours;
        }

        // Memory, in gigabytes. Returns -1 when it cannot be read, so the
        // caller says "not measured" instead of 0, which would mean "no
        // memory used".
        internal static double MemoryGB()
        {
            return Read().Item1;
        }

        // The most memory this process has held, in gigabytes, or -1.
        internal static double PeakMemoryGB()
        {
            return Read().Item2;
        }

        // On Linux from /proc/self/status, which says what THIS process
        // holds rather than how busy the machine is.
        private static ValueTuple<double, double> Read()
        {
            try
            {
                // Without this file the Windows call below is tried. On Linux that call throws and
                // is caught, which leaves -1.
                if (File.Exists("/proc/self/status"))
                {
                    double current = -1;
                    double peak = -1;
                    foreach (string line in File.ReadAllLines("/proc/self/status"))
                    {
                        if (line.StartsWith("VmRSS:", StringComparison.Ordinal))
                        {
                            current = Kb(line);
                        }
                        else if (line.StartsWith("VmHWM:", StringComparison.Ordinal))
                        {
                            peak = Kb(line);
                        }
                    }
                    // VmHWM may be absent while VmRSS is present; the pair is still returned, with
                    // the peak as -1. Without VmRSS the Windows path runs.
                    if (current >= 0)
                    {
                        return new ValueTuple<double, double>(current, peak);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Windows, where a dedicated server can run: the Win32 call.
            // No System.Diagnostics, which the server does not load.
            try
            {
                Counters counters = new Counters();
                // The call needs cb and the size argument to be the marshalled size of this
                // struct.
                counters.cb = (uint)Marshal.SizeOf(typeof(Counters));
                if (K32GetProcessMemoryInfo(GetCurrentProcess(), ref counters, counters.cb))
                {
                    // Bytes to gigabytes: 3221225472 bytes is 3.0.
                    return new ValueTuple<double, double>(
                        counters.WorkingSetSize.ToUInt64() / (1024.0 * 1024.0 * 1024.0),
                        counters.PeakWorkingSetSize.ToUInt64() / (1024.0 * 1024.0 * 1024.0));
                }
            }
            catch (Exception)
            {
            }
            return new ValueTuple<double, double>(-1, -1);
        }

        // "VmRSS:	50136844 kB" in gigabytes, or -1.
        private static double Kb(string line)
        {
            // Both prefixes are six characters long. After the trim, the number is the text before
            // " kB". For example, "VmRSS:\t50136844 kB" gives 50136844, which is about 47.8 GB.
            string number = line.Substring(6).Trim().Split(' ')[0];
            long kilobytes;
            if (!long.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out kilobytes))
            {
                return -1;
            }
            return kilobytes / (1024.0 * 1024.0);
        }

        /// <summary>
        /// The field order and the pointer-sized UIntPtr fields follow the Win32
        /// PROCESS_MEMORY_COUNTERS layout, so the sizes match in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Counters
        {
            public uint cb;
            public uint PageFaultCount;
            public UIntPtr PeakWorkingSetSize;
            public UIntPtr WorkingSetSize;
            public UIntPtr QuotaPeakPagedPoolUsage;
            public UIntPtr QuotaPagedPoolUsage;
            public UIntPtr QuotaPeakNonPagedPoolUsage;
            public UIntPtr QuotaNonPagedPoolUsage;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool K32GetProcessMemoryInfo(IntPtr process, ref Counters counters, uint size);
    }
}
