using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyleVel.Service;

/// <summary>
/// Llamadas a la cola de impresión de Windows (winspool.drv).
/// </summary>
internal static class PrinterInterop
{
    public const uint PrinterAllAccess = 0x000F000C;

    /// <summary>
    /// dmCopies sits after dmDeviceName (32 WCHAR), four WORDs, one DWORD and five shorts.
    /// </summary>
    private const int DevModeCopiesOffset = 86;

    [StructLayout(LayoutKind.Sequential)]
    public struct PrinterDefaults
    {
        public IntPtr DataType;
        public IntPtr DevMode;
        public uint DesiredAccess;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterInfo4
    {
        public string PrinterName;
        public string ServerName;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct JobInfo1
    {
        public uint JobId;
        public string PrinterName;
        public string MachineName;
        public string UserName;
        public string Document;
        public string DataType;
        public string Status;
        public uint StatusFlags;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SystemTime Submitted;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    /// <summary>
    /// The leading part of JOB_INFO_2, up to the DEVMODE pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobInfo2Head
    {
        public uint JobId;
        public IntPtr PrinterName;
        public IntPtr MachineName;
        public IntPtr UserName;
        public IntPtr Document;
        public IntPtr NotifyName;
        public IntPtr DataType;
        public IntPtr PrintProcessor;
        public IntPtr Parameters;
        public IntPtr DriverName;
        public IntPtr DevMode;
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr printerEnum, uint bufferSize, out uint bytesNeeded, out uint returned);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string printerName, out IntPtr printer, ref PrinterDefaults defaults);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumJobs(IntPtr printer, uint firstJob, uint jobCount, uint level, IntPtr jobs, uint bufferSize, out uint bytesNeeded, out uint returned);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetJob(IntPtr printer, uint jobId, uint level, IntPtr job, uint bufferSize, out uint bytesNeeded);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetJob(IntPtr printer, uint jobId, uint level, IntPtr job, uint command);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ReadPrinter(IntPtr printer, byte[] buffer, int bufferSize, out int bytesRead);

    /// <summary>
    /// The job's DEVMODE dmCopies, or 0 when the job or its DEVMODE cannot be read.
    /// </summary>
    public static int GetJobCopies(string printerName, uint jobId)
    {
        if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
        {
            return 0;
        }

        IntPtr buffer = IntPtr.Zero;

        try
        {
            GetJob(printer, jobId, 2, IntPtr.Zero, 0, out uint bytesNeeded);

            if (bytesNeeded == 0)
            {
                return 0;
            }

            buffer = Marshal.AllocHGlobal((int)bytesNeeded);

            if (!GetJob(printer, jobId, 2, buffer, bytesNeeded, out _))
            {
                return 0;
            }

            IntPtr devMode = Marshal.PtrToStructure<JobInfo2Head>(buffer).DevMode;

            return devMode == IntPtr.Zero
                ? 0
                : Marshal.ReadInt16(devMode, DevModeCopiesOffset);
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Reads the job's spool data through a "Printer,Job N" handle, up to maxBytes; an empty array
    /// when it cannot be opened.
    /// </summary>
    public static byte[] ReadJobData(string printerName, uint jobId, int maxBytes)
    {
        if (!OpenPrinter($"{printerName},Job {jobId}", out IntPtr jobHandle, IntPtr.Zero))
        {
            return [];
        }

        try
        {
            using var data = new MemoryStream();
            var chunk = new byte[64 * 1024];

            while (data.Length < maxBytes &&
                   ReadPrinter(jobHandle, chunk, (int)Math.Min(chunk.Length, maxBytes - data.Length), out int bytesRead) &&
                   bytesRead > 0)
            {
                data.Write(chunk, 0, bytesRead);
            }

            return data.ToArray();
        }
        finally
        {
            ClosePrinter(jobHandle);
        }
    }

    /// <summary>
    /// Runs the usual two calls of a winspool enumeration: the first asks for the size, the second
    /// fills the buffer, whose structures are then copied out.
    /// </summary>
    public static List<T> Enumerate<T>(EnumerateCall call)
    {
        call(IntPtr.Zero, 0, out uint bytesNeeded, out _);

        var items = new List<T>();

        if (bytesNeeded == 0)
        {
            return items;
        }

        IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);

        try
        {
            if (!call(buffer, bytesNeeded, out _, out uint returned))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            int size = Marshal.SizeOf<T>();

            for (int index = 0; index < returned; index++)
            {
                items.Add(Marshal.PtrToStructure<T>(buffer + (index * size)));
            }

            return items;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public delegate bool EnumerateCall(IntPtr buffer, uint bufferSize, out uint bytesNeeded, out uint returned);
}
