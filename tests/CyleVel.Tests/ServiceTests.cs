/*
 * Tests the service side. One test runs GPLService.exe under mono over a SpoolFolder queue and
 * polls the admin's history reader until the service has logged every job. The rest call
 * LimiterStorage, AutomaticResetPolicy, PrinterManager and PrinterInterop, UserIdentityResolver,
 * XpsPrintTicketReader and both HistoryRepository classes in process, all against the
 * DataDirectory from SharedStateTest. The helpers at the end build local times, print tickets and
 * XPS packages, and do the polling.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CyleVel.Admin;
using CyleVel.Service;
using Microsoft.Extensions.Logging.Abstractions;
using LimiterConfig = CyleVel.Service.LimiterConfig;
using LimiterState = CyleVel.Service.LimiterState;
using ResetPeriod = CyleVel.Service.ResetPeriod;
using UserLimiterProfile = CyleVel.Service.UserLimiterProfile;

namespace CyleVel.Tests;

public class ServiceTests : SharedStateTest
{
    /// <summary>
    /// Each call reads the shared files afresh, so counts and profiles are checked through a
    /// storage other than the one that wrote them.
    /// </summary>
    private static LimiterStorage NewStorage() => new(NullLogger<LimiterStorage>.Instance);

    /// <summary>
    /// The service's start, licence gate and user keys through GPLService.exe itself, run against
    /// the spooler stand-in.
    /// </summary>
    [Fact]
    public void ServiceStartsAndBlocksEveryJobWhileNoLicenceIsValid()
    {
        using var spool = new SpoolFolder("Oficina", "Recepcion");
        // The last argument is the page count; ServiceTests later reads the same argument back as
        // TotalPages.
        spool.AddJob("Oficina", 3, "ana", "Informe.pdf", 2);
        spool.AddJob("Recepcion", 8, "beto", "Factura.pdf", 1);

        var log = new StringBuilder();
        // The working directory is the test output folder, where GPLService.exe is expected;
        // standard output is redirected so its log can explain a timeout.
        var startInfo = new ProcessStartInfo("mono", "GPLService.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };

        using Process service = Process.Start(startInfo)!;
        // Output lines arrive on another thread while WaitUntil reads the log, so both sides lock
        // it.
        service.OutputDataReceived += (_, line) => { lock (log) { log.AppendLine(line.Data); } };
        service.BeginOutputReadLine();

        try
        {
            var history = new CyleVel.Admin.HistoryRepository();
            var today = new HistoryFilter { FromLocalDate = DateTime.Today.AddDays(-1), ToLocalDate = DateTime.Today.AddDays(1) };

            // Done once both jobs are recorded; the log is shown if that takes longer than the
            // timeout.
            WaitUntil(
                () => File.Exists(history.DatabasePath) && history.Query(today).Records.Count == 2,
                () => log.ToString());

            Assert.False(service.HasExited);
            // Blocked jobs are removed from the queue.
            Assert.False(File.Exists(spool.JobFile("Oficina", 3)));
            Assert.False(File.Exists(spool.JobFile("Recepcion", 8)));

            var records = history.Query(today).Records;
            Assert.All(records, record => Assert.Equal(("Bloqueada", "Licencia inválida o no activada."), (record.Result, record.Reason)));
            Assert.Contains(records, record => (record.PrinterName, record.DocumentName, record.UserName) == ("Oficina", "Informe.pdf", "ana"));

            PrintUserIdentity ana = UserIdentityResolver.Resolve("ana");
            // The licence notice goes in a folder named by the user's resolved key.
            Assert.True(File.Exists(Path.Combine(DataDirectory, "Notifications", ana.UserKey, "license-invalid.notice")));
            Assert.Equal(2, NewStorage().GetProfileCount());
            // Users first seen by the service get disabled profiles.
            Assert.False(NewStorage().LoadUserProfile(ana).Config.IsEnabled);
        }
        finally
        {
            // Runs even when an assertion fails, so the service process never outlives the test.
            service.Kill();
            service.WaitForExit();
        }
    }

    /// <summary>
    /// What the quota decision rests on behind the licence gate: a due reset clears the
    /// counter, the stable page count and the copies (PrintTicket first, DEVMODE otherwise).
    /// </summary>
    [Fact]
    public void QuotaDecisionResetsTheDueCounterAndReadsPagesAndCopies()
    {
        using var spool = new SpoolFolder("Oficina");
        // Four pages, three copies in the job's DEVMODE and two in the XPS PrintTicket, so the two
        // copy sources can be told apart.
        spool.AddJob("Oficina", 5, "ana", "Planilla.xlsx", 4, copies: 3, spoolData: XpsPackage(PrintTicket(2)));

        var storage = NewStorage();
        PrintUserIdentity ana = UserIdentityResolver.Resolve("ana");
        UserLimiterProfile profile = storage.LoadUserProfile(ana);
        profile.Config.IsEnabled = true;
        profile.Config.MaxPages = 10;
        profile.Config.ResetPeriod = ResetPeriod.Daily;
        profile.State.UsedPages = 10;
        // Two days since the last reset with a daily period means a reset is due.
        profile.State.LastResetUtc = DateTimeOffset.UtcNow.AddDays(-2);
        storage.SaveUserProfile(profile);

        // Returns how many profiles were reset: just ana's.
        Assert.Equal(1, storage.ApplyAutomaticResets(DateTimeOffset.Now));
        Assert.Equal(0, storage.LoadUserProfile(ana).State.UsedPages);

        Assert.Equal(4u, new PrinterManager().GetJobs("Oficina").Single().TotalPages);
        Assert.Equal(3, PrinterInterop.GetJobCopies("Oficina", 5));
        // Reads up to 1 MiB of spool data and takes the ticket's value of 2, not DEVMODE's 3.
        Assert.True(XpsPrintTicketReader.TryGetJobCopies(PrinterInterop.ReadJobData("Oficina", 5, 1024 * 1024), out int ticketCopies, out _));
        Assert.Equal(2, ticketCopies);
    }

    [Fact]
    public void PrinterManagerPausesResumesAndDeletesQueuedJobs()
    {
        using var spool = new SpoolFolder("Oficina", "Recepcion");
        spool.AddJob("Oficina", 1, "ana", "Carta.pdf", 1, spoolData: [1, 2, 3]);
        spool.AddJob("Oficina", 2, "beto", "Nota.pdf", 1);
        var printers = new PrinterManager();

        Assert.Equal(["Oficina", "Recepcion"], printers.GetInstalledPrinters().OrderBy(name => name));
        // Exactly the three bytes stored for job 1 come back, well under the 1024-byte cap.
        Assert.Equal([1, 2, 3], PrinterInterop.ReadJobData("Oficina", 1, 1024));

        Assert.True(printers.PauseJob("Oficina", 1));
        // The pause is written to the job file.
        Assert.Contains("Status=Paused", File.ReadAllText(spool.JobFile("Oficina", 1)));
        Assert.True(printers.ResumeJob("Oficina", 1));
        Assert.True(printers.DeleteJob("Oficina", 2));

        Assert.Empty(printers.GetJobs("Oficina"));
        // After resuming, job 1 ends up under printed, and job 2 is gone, so the queue is empty.
        Assert.True(File.Exists(Path.Combine(spool.Root, "Oficina", "printed", "1.job")));
        // Deleting a job that no longer exists returns false.
        Assert.False(printers.DeleteJob("Oficina", 2));
    }

    /// <summary>
    /// One minute across local midnight resets a daily counter. Weekly boundaries fall between
    /// Sunday and Monday midnight, so weeks start on Monday. The first minute of a new month resets
    /// a monthly counter, and Manual never resets.
    /// </summary>
    [Theory]
    [InlineData("Daily", "2026-03-10 23:59", "2026-03-11 00:00", true)]
    [InlineData("Daily", "2026-03-11 00:00", "2026-03-11 23:59", false)]
    [InlineData("Weekly", "2026-03-15 23:59", "2026-03-16 00:00", true)]
    [InlineData("Weekly", "2026-03-16 00:00", "2026-03-22 23:59", false)]
    [InlineData("Monthly", "2026-01-31 23:59", "2026-02-01 00:00", true)]
    [InlineData("Monthly", "2026-02-01 00:00", "2026-02-28 23:59", false)]
    [InlineData("Manual", "2025-01-01 00:00", "2026-03-11 00:00", false)]
    public void AutomaticResetFollowsLocalDayWeekAndMonthBoundaries(string period, string lastReset, string now, bool expectReset)
    {
        // The period name is parsed into the enum.
        var config = new LimiterConfig { ResetPeriod = (ResetPeriod)Enum.Parse(typeof(ResetPeriod), period) };
        var state = new LimiterState { UsedPages = 7, LastResetUtc = LocalTime(lastReset) };

        Assert.Equal(expectReset, AutomaticResetPolicy.ApplyIfNeeded(config, state, LocalTime(now)));
        Assert.Equal(expectReset ? 0 : 7, state.UsedPages);
    }

    [Fact]
    public void FirstUserInheritsTheLegacyGlobalSettingAndLaterUsersStartDisabled()
    {
        // The numeric reset period 2 loads as Weekly.
        WriteLegacyFile("config.dat", new { maxPages = 120, resetPeriod = 2, blockWhenPageCountUnknown = true });
        WriteLegacyFile("state.dat", new { usedPages = 30, lastResetUtc = DateTimeOffset.UtcNow });
        var storage = NewStorage();

        UserLimiterProfile first = storage.LoadUserProfile(UserIdentityResolver.Resolve("ana"));
        // Only the first user loaded inherits the legacy setting; beto starts disabled with zero
        // limit, Manual and nothing used.
        UserLimiterProfile second = storage.LoadUserProfile(UserIdentityResolver.Resolve("beto"));

        Assert.Equal((true, 120L, ResetPeriod.Weekly, true, 30L), (first.Config.IsEnabled, first.Config.MaxPages, first.Config.ResetPeriod, first.Config.BlockWhenPageCountUnknown, first.State.UsedPages));
        Assert.Equal((false, 0L, ResetPeriod.Manual, 0L), (second.Config.IsEnabled, second.Config.MaxPages, second.Config.ResetPeriod, second.State.UsedPages));
    }

    [Fact]
    public void BackupTakesOverFromADamagedProfileFile()
    {
        var storage = NewStorage();
        UserLimiterProfile profile = storage.LoadUserProfile(UserIdentityResolver.Resolve("ana"));

        // Each save keeps the file it replaces as the backup, so the second one leaves ana in both.
        storage.SaveUserProfile(profile);
        // Only the main file is damaged; the backup still holds ana.
        File.WriteAllText(Path.Combine(DataDirectory, "profiles.dat"), "dañado");

        // A new storage reads the files again and recovers ana's profile from the backup.
        Assert.Equal(1, NewStorage().GetProfileCount());
    }

    [Fact]
    public void NegativeLimitOrUsageIsRefused()
    {
        var storage = NewStorage();
        UserLimiterProfile profile = storage.LoadUserProfile(UserIdentityResolver.Resolve("ana"));

        profile.Config.MaxPages = -1;
        // A negative limit is rejected on save.
        Assert.Throws<InvalidDataException>(() => { storage.SaveUserProfile(profile); });

        profile.Config.MaxPages = 5;
        profile.State.UsedPages = -1;
        // A negative usage count is rejected on its own, with the limit valid again.
        Assert.Throws<InvalidDataException>(() => { storage.SaveUserProfile(profile); });
    }

    [Fact]
    public void UnmappedUserGetsAStableCaseInsensitiveHashedKey()
    {
        PrintUserIdentity lower = UserIdentityResolver.Resolve("usuario-sin-cuenta");
        // Surrounding spaces and case make no difference to the key.
        PrintUserIdentity upper = UserIdentityResolver.Resolve("  USUARIO-SIN-CUENTA ");

        // The expected key is the lowercase hex SHA-256 of the trimmed, upper-cased name in UTF-8,
        // with no dashes.
        string expectedHash = BitConverter.ToString(
                new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("USUARIO-SIN-CUENTA")))
            .Replace("-", string.Empty)
            .ToLowerInvariant();

        Assert.Equal("unresolved-" + expectedHash, lower.UserKey);
        Assert.Equal(lower.UserKey, upper.UserKey);
        // The name keeps the case it was given.
        Assert.Equal("usuario-sin-cuenta", lower.UserName);
    }

    [Fact]
    public void PrintTicketCopiesComeFromXmlThenFromTextAndADamagedPackageGivesNone()
    {
        Assert.True(XpsPrintTicketReader.TryGetJobCopies(XpsPackage(PrintTicket(4)), out int xmlCopies, out string entry));
        Assert.Equal((4, "Metadata/Job_PT.xml"), (xmlCopies, entry));

        // The XML is not closed, so an XML parse fails and the copy count must come from scanning
        // the text, which finds 6.
        string brokenXml = "<psf:ParameterInit name=\"psk:JobCopiesAllDocuments\"><psf:Value>6</psf:Value>";
        Assert.True(XpsPrintTicketReader.TryGetJobCopies(XpsPackage(brokenXml), out int textCopies, out _));
        Assert.Equal(6, textCopies);

        // The bytes start like a ZIP archive but are not a valid one; on failure the copy count
        // comes back as 1.
        Assert.False(XpsPrintTicketReader.TryGetJobCopies(Encoding.ASCII.GetBytes("PK\u0003\u0004dañado"), out int copies, out _));
        Assert.Equal(1, copies);
    }

    [Fact]
    public void HistoryQueryUsesWholeLocalDaysAndFiltersUserPrinterAndResult()
    {
        var writer = new CyleVel.Service.HistoryRepository();
        writer.Initialize();
        // Local midnight; the rows below sit one minute before it, on it, at noon, one minute
        // before the next midnight and on the next midnight.
        var day = new DateTime(2026, 5, 20, 0, 0, 0, DateTimeKind.Local);

        AddHistory(writer, day.AddMinutes(-1), "ana", "Oficina", "Permitida", 3);
        AddHistory(writer, day, "ana", "Oficina", "Permitida", 4);
        AddHistory(writer, day.AddHours(12), "ana", "Recepcion", "Error", null);
        AddHistory(writer, day.AddDays(1).AddMinutes(-1), "beto", "Recepcion", "Bloqueada", 2);
        AddHistory(writer, day.AddDays(1), "ana", "Oficina", "Permitida", 5);

        var reader = new CyleVel.Admin.HistoryRepository();
        HistorySummary summary = reader.Query(new HistoryFilter { FromLocalDate = day, ToLocalDate = day }).Summary;

        // The day range takes the middle three rows: 4 permitted pages from the midnight row,
        // beto's blocked job, and the noon Error row counted as unknown because it has no page
        // count.
        Assert.Equal((3, 4L, 1, 1), (summary.JobsFound, summary.PermittedPages, summary.BlockedJobs, summary.UnknownPageCountJobs));
        Assert.Single(reader.Query(new HistoryFilter { FromLocalDate = day, ToLocalDate = day, UserName = "beto" }).Records);
        Assert.Equal(2, reader.Query(new HistoryFilter { FromLocalDate = day, ToLocalDate = day, PrinterName = "Recepcion" }).Records.Count);
        Assert.Equal("Recepcion", reader.Query(new HistoryFilter { FromLocalDate = day, ToLocalDate = day, Result = "Error" }).Records.Single().PrinterName);
        // A three-day range takes all five rows.
        Assert.Equal(5, reader.Query(new HistoryFilter { FromLocalDate = day.AddDays(-1), ToLocalDate = day.AddDays(1) }).Records.Count);
    }

    private static void AddHistory(CyleVel.Service.HistoryRepository history, DateTime localTime, string user, string printer, string result, long? pages)
    {
        history.Add(new HistoryRecord
        {
            CreatedAtUtc = new DateTimeOffset(localTime),
            UserName = user,
            PrinterName = printer,
            Pages = pages,
            Result = result
        });
    }

    /// <summary>
    /// Marked Local so the machine's time zone decides the boundaries, as the reset policy expects.
    /// </summary>
    private static DateTimeOffset LocalTime(string text) =>
        new(DateTime.SpecifyKind(DateTime.ParseExact(text, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), DateTimeKind.Local));

    /// <summary>
    /// A minimal ticket whose only setting is the job copy count.
    /// </summary>
    private static string PrintTicket(int copies) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
        "<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" " +
        "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" version=\"1\">" +
        $"<psf:ParameterInit name=\"psk:JobCopiesAllDocuments\"><psf:Value xsi:type=\"xsd:integer\">{copies}</psf:Value></psf:ParameterInit>" +
        "</psf:PrintTicket>";

    private static byte[] XpsPackage(string printTicket)
    {
        using var stream = new MemoryStream();

        // The archive is disposed before ToArray, because the ZIP's central directory is written
        // on dispose; without it the package would be unreadable.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("Metadata/Job_PT.xml").Open());
            writer.Write(printTicket);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Polls every 200 ms and fails with the described log once 30 seconds have passed.
    /// </summary>
    private static void WaitUntil(Func<bool> condition, Func<string> describe)
    {
        var watch = Stopwatch.StartNew();

        bool Holds()
        {
            try
            {
                return condition();
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                // The service has created history.db but not its table yet.
                return false;
            }
        }

        while (!Holds())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "GPLService did not finish in time:\n" + describe());
            Thread.Sleep(200);
        }
    }
}
