/*
 * Holds one component's diagnostic outcome as an immutable record with value-based equality.
 */
namespace CyleVel.Admin;

internal sealed record SystemDiagnosticResult(string Component, DiagnosticLevel Level, string Status, string Details);
