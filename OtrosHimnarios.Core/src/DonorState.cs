namespace OtrosHimnarios.Core;

/// <summary>
/// Supporter state: the install's id, its pin, and the paid-until and last-check times
/// in milliseconds.
/// </summary>
public sealed record DonorState(
    string? DesktopId,
    string Pin,
    long UntilMs,
    long LastCheckMs);
