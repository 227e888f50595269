namespace OtrosHimnarios.Core;

/// <summary>The answer a PIN check gives.</summary>
public enum DonorStatus
{
    /// <summary>The PIN is a donor's and this install is registered.</summary>
    Ok,
    /// <summary>The PIN is known but its donation has ended.</summary>
    Inactive,
    /// <summary>The PIN is not known.</summary>
    InvalidPin,
    /// <summary>The PIN is used on as many installs as it allows.</summary>
    Limit,
    /// <summary>The request or its answer could not be read, or there was no PIN to send.</summary>
    Invalid,
    /// <summary>The server could not be reached.</summary>
    Offline,
}
