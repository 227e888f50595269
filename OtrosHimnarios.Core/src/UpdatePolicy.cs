using System;

namespace OtrosHimnarios.Core;

/// <summary>When the quiet update checks run.</summary>
public static class UpdatePolicy
{
    /// <summary>Waits past start-up, so the check does not compete with the first screen.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);

    /// <summary>The interval of the later checks.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromHours(6);
}
