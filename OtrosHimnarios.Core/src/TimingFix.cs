namespace OtrosHimnarios.Core;

/// <summary>One word's corrected timing in a single hymn copy.</summary>
public sealed class TimingFix
{
    /// <summary>The word as it appears in the corrected text.</summary>
    public string Word { get; }
    /// <summary>The hymn's published time for this word.</summary>
    public double Was { get; }
    /// <summary>The corrected start time, in seconds.</summary>
    public double T { get; }
    /// <summary>Who corrected it, if known.</summary>
    public string? By { get; }

    public TimingFix(string word, double was, double t, string? by = null)
    {
        Word = word;
        // Both times are rounded on construction so stored fixes compare equal with rounded
        // shipped times.
        Was = HymnTimings.Round(was);
        T = HymnTimings.Round(t);
        By = by;
    }
}

/// <summary>A correction that was set aside rather than applied, with the reason.</summary>
public sealed record SetAsideFix(bool Slide, int Number, TimingFix Fix, SetAsideReason Reason);

/// <summary>A timing the app considers bad. It is not applied.</summary>
public sealed record TimingProblem(TimingProblemCode Code, int Index)
{
    /// <summary>English description (for logs and for reports to the developer).</summary>
    public override string ToString() =>
        Code.ToString() + (Index > 0 ? " at " + Index : "");
}
