// The logic of a --sync timing correction: what gets sent, what makes it invalid. Pure data,
// no Blazor or WebView2.

namespace OtrosHimnarios.Core;

public sealed class TimingCorrectionSpec {
    // Where the correction starts: a word index, or a slide when StartOnSlides is set.
    public int StartWord { get; init; }
    /// <summary>
    /// When StartOnSlides is set StartSlide applies; otherwise StartWord does.
    /// </summary>
    public bool StartOnSlides { get; init; }
    public int StartSlide { get; init; }

    public string Hymnal { get; init; } = "";
    public string AppType { get; init; } = "";
    public string AppAuth { get; init; } = "";
    public string Number { get; init; } = "";
    public string Version { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyList<string> Stanzas { get; init; } = Array.Empty<string>();
    /// <summary>
    /// One shipped timing value per word of Words; Fits compares the two.
    /// </summary>
    public IReadOnlyList<double> ShippedWords { get; init; } = Array.Empty<double>();
    public IReadOnlyList<double> ShippedSlides { get; init; } = Array.Empty<double>();
    public string AudioHq { get; init; } = "";
    public string AudioRemote { get; init; } = "";
    public string AudioFallback { get; init; } = "";

    // The hymn's slide image file names — e.g. "hymn-000-ORIGINAL-3rd-72dpi.jpg": the text the
    // update is derived for, and what the receiver must see for the start slide to mean the same.
    public IReadOnlyList<string> SlideImages { get; init; } = Array.Empty<string>();

    // Whether this correction may be sent at all; true unless the caller marks it otherwise.
    public bool Sendable { get; init; } = true;

    public string HymnKey => TimingFixStore.HymnKey(Number, Version);
    /// <summary>
    /// Words and Fits are recomputed from Stanzas on each read, not cached.
    /// </summary>
    public List<string> Words => HymnTimings.WordsOf(Stanzas);
    public bool Fits => HymnTimings.Fits(Words, ShippedWords);
}

/// <summary>
/// Reason defaults to empty, so an answer built without one carries no explanation.
/// </summary>
public readonly record struct TimingSendAnswer(string Status, long Id, string Reason = "");
