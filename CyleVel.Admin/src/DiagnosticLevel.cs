namespace CyleVel.Admin;

internal enum DiagnosticLevel
{
    Information,
    Success,
    Warning,
    Error
}
