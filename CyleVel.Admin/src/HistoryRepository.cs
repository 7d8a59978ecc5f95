/*
 * Stores and reads the print-history log in a SQLite file under the machine-wide application data
 * folder. The constructor fixes the path and connection settings. On a new file, Initialize must
 * run before the read methods, because it creates the table and indexes. Every public method opens
 * its own short-lived connection through OpenConnection and disposes it before returning. Query
 * turns a HistoryFilter into a parameterised WHERE clause, maps rows with ReadRecord and builds
 * the summary in memory. Timestamps are kept as UTC text and turned into local time only when
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace CyleVel.Admin;

internal sealed class HistoryRepository
{
    private readonly string databasePath;

    private readonly string connectionString;

    public HistoryRepository()
    {
        string directory = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "GPL",
            "Data");

        // SQLite's create mode makes the file but not missing folders, so the directory must exist
        // first; CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(directory);

        databasePath = Path.Combine(
            directory,
            "history.db");

        // DefaultTimeout is the command timeout in seconds, and Shared cache lets connections in
        // this process share one page cache. The lock wait is set separately per connection in
        // OpenConnection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 5
        };

        connectionString = builder.ToString();
    }

    public string DatabasePath => databasePath;

    public void Initialize()
    {
        using SqliteConnection connection =
            OpenConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        // WAL mode is recorded in the database file, so it persists after the first run and lets
        // readers proceed while a writer appends. created_at_utc is TEXT, so range filters and
        // ordering compare strings; they follow time order only while stored values use the same
        // round-trip UTC format that Query sends. The indexes back the date, printer and result
        // filters.
        command.CommandText = """
            PRAGMA journal_mode = WAL;

            CREATE TABLE IF NOT EXISTS print_history
            (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                created_at_utc TEXT NOT NULL,
                job_id INTEGER NOT NULL,
                user_name TEXT NOT NULL,
                printer_name TEXT NOT NULL,
                document_name TEXT NOT NULL,
                pages INTEGER NULL,
                result TEXT NOT NULL,
                reason TEXT NOT NULL,
                used_pages_before INTEGER NOT NULL,
                used_pages_after INTEGER NOT NULL,
                max_pages INTEGER NOT NULL,
                reset_period TEXT NOT NULL,
                technical_details TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS
                idx_print_history_created_at_utc
                ON print_history(created_at_utc);

            CREATE INDEX IF NOT EXISTS
                idx_print_history_printer_name
                ON print_history(printer_name);

            CREATE INDEX IF NOT EXISTS
                idx_print_history_result
                ON print_history(result);
            """;

        command.ExecuteNonQuery();
    }

    public IReadOnlyList<string> GetPrinterNames()
    {
        using SqliteConnection connection =
            OpenConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        // TRIM strips spaces only, so blank and space-only names are skipped. DISTINCT is
        // case-sensitive, so names differing only in case each appear once; NOCASE affects only
        // the sort order, folding ASCII letters.
        command.CommandText = """
            SELECT DISTINCT printer_name
            FROM print_history
            WHERE TRIM(printer_name) <> ''
            ORDER BY printer_name COLLATE NOCASE;
            """;

        var names = new List<string>();

        using SqliteDataReader reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    public IReadOnlyList<string> GetUserNames()
    {
        using SqliteConnection connection =
            OpenConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        // Same rules as GetPrinterNames; the values come back exactly as stored, so they can be
        // passed straight back as the exact-match user filter in Query.
        command.CommandText = """
            SELECT DISTINCT user_name
            FROM print_history
            WHERE TRIM(user_name) <> ''
            ORDER BY user_name COLLATE NOCASE;
            """;

        var names = new List<string>();

        using SqliteDataReader reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    public HistoryQueryResult Query(HistoryFilter filter)
    {
        // The time of day is dropped and the start date is taken as local midnight.
        DateTime localFrom =
            DateTime.SpecifyKind(
                filter.FromLocalDate.Date,
                DateTimeKind.Local);

        // The end becomes the next local midnight and is used as an exclusive bound, so the whole
        // To day is included: To at 15:30 becomes 00:00 of the following day. Both bounds are then
        // shifted to UTC, so at UTC-3 a local 00:00 becomes 03:00 UTC, matching the UTC text in
        // created_at_utc.
        DateTime localUntilExclusive =
            DateTime.SpecifyKind(
                filter.ToLocalDate.Date.AddDays(1),
                DateTimeKind.Local);

        DateTimeOffset fromUtc =
            new DateTimeOffset(localFrom).ToUniversalTime();

        DateTimeOffset untilUtc =
            new DateTimeOffset(localUntilExclusive)
                .ToUniversalTime();

        using SqliteConnection connection =
            OpenConnection();

        using SqliteCommand command =
            connection.CreateCommand();

        // The fragments contain only parameter names, and every user value goes through a
        // parameter, so only these fixed strings reach the SQL text when joined with AND.
        var conditions = new List<string>
        {
            "created_at_utc >= $fromUtc",
            "created_at_utc < $untilUtc"
        };

        // The "O" format of a UTC DateTimeOffset ends in +00:00, and the bound is compared as text
        // against the stored values.
        command.Parameters.AddWithValue(
            "$fromUtc",
            fromUtc.ToString(
                "O",
                CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue(
            "$untilUtc",
            untilUtc.ToString(
                "O",
                CultureInfo.InvariantCulture));

        // Values are bound untrimmed and compared with SQLite's default binary equality, so case
        // and surrounding spaces must match the stored name.
        if (!string.IsNullOrWhiteSpace(
            filter.UserName))
        {
            conditions.Add(
                "user_name = $userName");

            command.Parameters.AddWithValue(
                "$userName",
                filter.UserName);
        }

        if (!string.IsNullOrWhiteSpace(
            filter.PrinterName))
        {
            conditions.Add(
                "printer_name = $printerName");

            command.Parameters.AddWithValue(
                "$printerName",
                filter.PrinterName);
        }

        if (!string.IsNullOrWhiteSpace(
            filter.Result))
        {
            conditions.Add(
                "result = $result");

            command.Parameters.AddWithValue(
                "$result",
                filter.Result);
        }

        // The two date conditions are always present, so the WHERE clause is never empty. id DESC
        // breaks ties between rows with identical timestamps, showing the later insert first.
        command.CommandText = $"""
            SELECT
                id,
                created_at_utc,
                job_id,
                user_name,
                printer_name,
                document_name,
                pages,
                result,
                reason,
                used_pages_before,
                used_pages_after,
                max_pages,
                reset_period,
                technical_details
            FROM print_history
            WHERE {string.Join(" AND ", conditions)}
            ORDER BY created_at_utc DESC, id DESC;
            """;

        // All matching rows are loaded at once with no paging, and the summary below needs the
        // full list.
        var records =
            new List<HistoryRecordView>();

        using SqliteDataReader reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            records.Add(ReadRecord(reader));
        }

        // Result names are compared ignoring case. Rows with an unknown page count add 0 to
        // PermittedPages but are counted in UnknownPageCountJobs whatever their result. Example:
        // Permitida with 3 pages, Permitida unknown and Bloqueada with 5 pages gives JobsFound 3,
        // PermittedPages 3, BlockedJobs 1, UnknownPageCountJobs 1.
        var summary = new HistorySummary
        {
            JobsFound = records.Count,

            PermittedPages = records
                .Where(
                    record =>
                        string.Equals(
                            record.Result,
                            "Permitida",
                            StringComparison.OrdinalIgnoreCase))
                .Sum(
                    record =>
                        record.Pages ?? 0),

            BlockedJobs = records.Count(
                record =>
                    string.Equals(
                        record.Result,
                        "Bloqueada",
                        StringComparison.OrdinalIgnoreCase)),

            UnknownPageCountJobs = records.Count(
                record =>
                    record.Pages is null)
        };

        return new HistoryQueryResult
        {
            Records = records,
            Summary = summary
        };
    }

    /// <summary>
    /// Removes every history row in one transaction and returns how many were deleted. If the
    /// delete throws, Commit is not reached and disposing the transaction rolls it back.
    /// </summary>
    public int DeleteAll()
    {
        using SqliteConnection connection =
            OpenConnection();

        using SqliteTransaction transaction =
            connection.BeginTransaction();

        using SqliteCommand command =
            connection.CreateCommand();

        // Microsoft.Data.Sqlite will not execute a command on a connection with a pending
        // transaction unless the command is enlisted in it.
        command.Transaction = transaction;

        command.CommandText =
            "DELETE FROM print_history;";

        int deletedRows =
            command.ExecuteNonQuery();

        transaction.Commit();

        return deletedRows;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection =
            new SqliteConnection(connectionString);

        connection.Open();

        using SqliteCommand command =
            connection.CreateCommand();

        // busy_timeout makes SQLite wait up to 5000 ms for a lock held by another connection
        // before failing with a busy error, and it has to be set on each new connection.
        command.CommandText =
            "PRAGMA busy_timeout = 5000;";

        command.ExecuteNonQuery();

        return connection;
    }

    /// <summary>
    /// Column indexes follow the SELECT list in Query, so both must change together.
    /// </summary>
    private static HistoryRecordView ReadRecord(
        SqliteDataReader reader)
    {
        DateTime localDateTime;

        // Text that fails to parse gives DateTime.MinValue instead of throwing. A parsed value is
        // shifted to local time, and its DateTime has unspecified kind.
        if (DateTimeOffset.TryParse(
            reader.GetString(1),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTimeOffset utcDateTime))
        {
            localDateTime =
                utcDateTime.ToLocalTime().DateTime;
        }
        else
        {
            localDateTime = DateTime.MinValue;
        }

        // Only pages and technical_details are nullable in the schema; the other columns are read
        // directly and would throw on NULL. Stored values always replace the view's default
        // strings.
        return new HistoryRecordView
        {
            Id = reader.GetInt64(0),
            LocalDateTime = localDateTime,
            JobId = reader.GetInt64(2),
            UserName = reader.GetString(3),
            PrinterName = reader.GetString(4),
            DocumentName = reader.GetString(5),

            Pages =
                reader.IsDBNull(6)
                    ? null
                    : reader.GetInt64(6),

            Result = reader.GetString(7),
            Reason = reader.GetString(8),
            UsedPagesBefore = reader.GetInt64(9),
            UsedPagesAfter = reader.GetInt64(10),
            MaxPages = reader.GetInt64(11),
            ResetPeriod = reader.GetString(12),

            TechnicalDetails =
                reader.IsDBNull(13)
                    ? null
                    : reader.GetString(13)
        };
    }
}
