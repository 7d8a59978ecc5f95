/*
 * Appends print-job outcomes to a SQLite database in a machine-wide data folder. The constructor
 * only fixes the path and connection string. Initialize must run before Add on a fresh database,
 * because it creates the print_history table and its indexes and switches the file to WAL mode.
 * Each call opens and disposes its own connection, so the repository holds no open handle between
 * calls.
 */
using Microsoft.Data.Sqlite;

namespace CyleVel.Service;

/// <summary>
/// One row of print_history. Pages and TechnicalDetails are the only nullable values and match the
/// two NULL columns. The string defaults keep the NOT NULL columns filled when a caller omits them.
/// </summary>
public sealed class HistoryRecord
{
    public long Id { get; init; }

    /// <summary>
    /// Defaults to the moment the record is constructed, not the moment Add writes it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } =
        DateTimeOffset.UtcNow;

    public long JobId { get; init; }

    public string UserName { get; init; } = "(desconocido)";

    public string PrinterName { get; init; } = string.Empty;

    public string DocumentName { get; init; } = "(sin nombre)";

    public long? Pages { get; init; }

    public string Result { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public long UsedPagesBefore { get; init; }

    public long UsedPagesAfter { get; init; }

    public long MaxPages { get; init; }

    public string ResetPeriod { get; init; } = string.Empty;

    public string? TechnicalDetails { get; init; }
}

public sealed class HistoryRepository
{
    private readonly string _connectionString;

    public string DatabasePath { get; }

    public HistoryRepository()
    {
        var dataDirectory =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "GPL",
                "Data");

        // The folder is created here because SQLite creates the database file but not missing
        // directories.
        Directory.CreateDirectory(dataDirectory);

        DatabasePath =
            Path.Combine(dataDirectory, "history.db");

        // ReadWriteCreate makes the first Open create history.db. Shared cache lets connections in
        // this process share one page cache.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        _connectionString = builder.ToString();
    }

    public void Initialize()
    {
        using var connection =
            new SqliteConnection(_connectionString);

        connection.Open();

        using var pragmaCommand = connection.CreateCommand();

        // WAL mode is stored in the database file and persists for later connections. busy_timeout
        // makes this connection wait up to 5000 ms for a lock instead of failing at once.
        pragmaCommand.CommandText =
            "PRAGMA journal_mode = WAL;" +
            "PRAGMA busy_timeout = 5000;";

        pragmaCommand.ExecuteNonQuery();

        using var tableCommand = connection.CreateCommand();

        // IF NOT EXISTS lets Initialize run on every start without error or data loss once the
        // table exists. The indexes cover the created_at_utc, printer_name and result columns.
        tableCommand.CommandText =
            """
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
                idx_print_history_created_at
            ON print_history(created_at_utc);

            CREATE INDEX IF NOT EXISTS
                idx_print_history_printer
            ON print_history(printer_name);

            CREATE INDEX IF NOT EXISTS
                idx_print_history_result
            ON print_history(result);
            """;

        tableCommand.ExecuteNonQuery();
    }

    public void Add(HistoryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using var connection =
            new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
            """
            INSERT INTO print_history
            (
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
            )
            VALUES
            (
                $createdAtUtc,
                $jobId,
                $userName,
                $printerName,
                $documentName,
                $pages,
                $result,
                $reason,
                $usedPagesBefore,
                $usedPagesAfter,
                $maxPages,
                $resetPeriod,
                $technicalDetails
            );
            """;

        // Stored as round-trip text with offset +00:00. Every value has the same fixed-width
        // layout, so text order equals time order and the created_at index sorts chronologically.
        command.Parameters.AddWithValue(
            "$createdAtUtc",
            record.CreatedAtUtc.ToUniversalTime().ToString("O"));

        command.Parameters.AddWithValue(
            "$jobId",
            record.JobId);

        command.Parameters.AddWithValue(
            "$userName",
            record.UserName);

        command.Parameters.AddWithValue(
            "$printerName",
            record.PrinterName);

        command.Parameters.AddWithValue(
            "$documentName",
            record.DocumentName);

        // A missing page count is passed as DBNull.Value, so the column stores SQL NULL rather
        // than zero.
        command.Parameters.AddWithValue(
            "$pages",
            record.Pages.HasValue
                ? record.Pages.Value
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$result",
            record.Result);

        command.Parameters.AddWithValue(
            "$reason",
            record.Reason);

        command.Parameters.AddWithValue(
            "$usedPagesBefore",
            record.UsedPagesBefore);

        command.Parameters.AddWithValue(
            "$usedPagesAfter",
            record.UsedPagesAfter);

        command.Parameters.AddWithValue(
            "$maxPages",
            record.MaxPages);

        command.Parameters.AddWithValue(
            "$resetPeriod",
            record.ResetPeriod);

        command.Parameters.AddWithValue(
            "$technicalDetails",
            record.TechnicalDetails is null
                ? DBNull.Value
                : record.TechnicalDetails);

        // The statement runs on its own connection. If Initialize has not run on this database,
        // the missing table surfaces here as a SqliteException.
        command.ExecuteNonQuery();
    }
}
