namespace CyleVel.Service;

/// <summary>
/// One job in a printer queue as the spooler lists it; TotalPages is 0 while the count is unknown.
/// </summary>
public sealed class PrintJobInfo
{
    public uint JobId { get; init; }

    public string PrinterName { get; init; } = string.Empty;

    public string UserName { get; init; } = string.Empty;

    public string DocumentName { get; init; } = string.Empty;

    public uint TotalPages { get; init; }
}
