/*
 * Record pairing an update status with optional version, percent and message.
 */
namespace OtrosHimnarios.Core;

public sealed record UpdateState(
    UpdateStatus Status,
    string Version = "",
    int Percent = 0,
    string Message = "");
