using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CyleVel.Service;

/// <summary>
/// Lists the installed printers and their queued jobs, and pauses, resumes or deletes a job.
/// </summary>
public class PrinterManager
{
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;

    private const uint JobControlPause = 1;
    private const uint JobControlResume = 2;
    private const uint JobControlDelete = 5;

    public string[] GetInstalledPrinters()
    {
        return PrinterInterop
            .Enumerate<PrinterInterop.PrinterInfo4>(
                (IntPtr buffer, uint size, out uint needed, out uint returned) =>
                    PrinterInterop.EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, size, out needed, out returned))
            .Select(printer => printer.PrinterName)
            .ToArray();
    }

    /// <summary>
    /// Throws when the printer cannot be opened or its queue cannot be read.
    /// </summary>
    public IReadOnlyList<PrintJobInfo> GetJobs(string printerName)
    {
        if (!PrinterInterop.OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            return PrinterInterop
                .Enumerate<PrinterInterop.JobInfo1>(
                    (IntPtr buffer, uint size, out uint needed, out uint returned) =>
                        PrinterInterop.EnumJobs(printer, 0, uint.MaxValue, 1, buffer, size, out needed, out returned))
                .Select(job => new PrintJobInfo
                {
                    JobId = job.JobId,
                    PrinterName = printerName,
                    UserName = job.UserName ?? string.Empty,
                    DocumentName = job.Document ?? string.Empty,
                    TotalPages = job.TotalPages
                })
                .ToList();
        }
        finally
        {
            PrinterInterop.ClosePrinter(printer);
        }
    }

    public bool PauseJob(string printerName, uint jobId) => ControlJob(printerName, jobId, JobControlPause);

    public bool ResumeJob(string printerName, uint jobId) => ControlJob(printerName, jobId, JobControlResume);

    public bool DeleteJob(string printerName, uint jobId) => ControlJob(printerName, jobId, JobControlDelete);

    private static bool ControlJob(string printerName, uint jobId, uint command)
    {
        var defaults = new PrinterInterop.PrinterDefaults
        {
            DesiredAccess = PrinterInterop.PrinterAllAccess
        };

        if (!PrinterInterop.OpenPrinter(printerName, out IntPtr printer, ref defaults))
        {
            return false;
        }

        try
        {
            return PrinterInterop.SetJob(printer, jobId, 0, IntPtr.Zero, command);
        }
        finally
        {
            PrinterInterop.ClosePrinter(printer);
        }
    }
}
