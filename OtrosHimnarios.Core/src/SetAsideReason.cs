namespace OtrosHimnarios.Core;

/// <summary>Why a saved correction was set aside instead of applied.</summary>
public enum SetAsideReason
{
    /// <summary>It names a word or slide the hymn does not have.</summary>
    OutOfRange,
    /// <summary>The word it was made for is no longer the same.</summary>
    TextChanged,
    /// <summary>Applied, it would put the times out of order.</summary>
    OutOfOrder,
}
