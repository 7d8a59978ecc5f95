/*
 * Plain data carriers for the print-history screen, with init-only properties so each instance is
 * fixed once built. HistoryRepository.Query reads a HistoryFilter to build its WHERE clause. It
 * returns a HistoryQueryResult that pairs the matched HistoryRecordView rows with a HistorySummary
 * computed from those rows. HistoryGridRow holds already-formatted text for each display column.
 */
using System;
using System.Collections.Generic;

namespace CyleVel.Admin;

internal sealed class HistoryFilter
{
    /// <summary>
    /// Query uses only the date part of both bounds and reads it as local time, so any time of day
    /// set here is ignored.
    /// </summary>
    public DateTime FromLocalDate { get; init; }

    public DateTime ToLocalDate { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only value here, in PrinterName or in Result adds no condition;
    /// any other value must match the stored text exactly.
    /// </summary>
    public string? UserName { get; init; }

    public string? PrinterName { get; init; }

    public string? Result { get; init; }
}

internal sealed class HistoryRecordView
{
    public long Id { get; init; }

    public DateTime LocalDateTime { get; init; }

    public long JobId { get; init; }

    public string UserName { get; init; } = "(desconocido)";

    public string PrinterName { get; init; } = string.Empty;

    public string DocumentName { get; init; } = "(sin nombre)";

    /// <summary>
    /// Null means the page count is unknown; such rows add zero to PermittedPages and are counted
    /// in UnknownPageCountJobs.
    /// </summary>
    public long? Pages { get; init; }

    public string Result { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public long UsedPagesBefore { get; init; }

    public long UsedPagesAfter { get; init; }

    public long MaxPages { get; init; }

    public string ResetPeriod { get; init; } = string.Empty;

    public string? TechnicalDetails { get; init; }
}

internal sealed class HistorySummary
{
    public int JobsFound { get; init; }

    public long PermittedPages { get; init; }

    public int BlockedJobs { get; init; }

    public int UnknownPageCountJobs { get; init; }
}

internal sealed class HistoryQueryResult
{
    public IReadOnlyList<HistoryRecordView> Records { get; init; }
        = Array.Empty<HistoryRecordView>();

    public HistorySummary Summary { get; init; } = new();
}

internal sealed class HistoryGridRow
{
    public string FechaHora { get; init; } = string.Empty;

    public string Usuario { get; init; } = string.Empty;

    public string Impresora { get; init; } = string.Empty;

    public string Documento { get; init; } = string.Empty;

    public string Paginas { get; init; } = string.Empty;

    public string Resultado { get; init; } = string.Empty;

    public string Motivo { get; init; } = string.Empty;
}
