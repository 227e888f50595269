namespace OtrosHimnarios.Core;

// Pure text autofit math. Shared by every fit path — HTML (Blazor) and PowerPoint — so the
// two backends cannot drift apart.
// Works in one coordinate: the hymn text's CSS font size / the slide text box's PowerPoint points
// are the same unit, the caller converts. Cap/Min/Size values are never rounded.
public static class TextFit {
    // Smallest size any overflow fit goes down to — never zero.
    public const double MinSize = 8;

    // A hymn fits if its chosen size was published, or — for saves that predate the typed marker —
    // inferred from the same named sizes. An arbitrary size alone reads as a deliberate pick.
    public static bool FromSaved(bool? storedFit, int? storedSize) =>
        storedFit ?? (storedSize is Globals.EasyTextSize or Globals.DefaultTextSize or Globals.ImmersiveTextSize);

    // Largest size in [min, cap] for which fits() holds, 0.1 resolution — the measured HTML
    // binary search, shared so the PowerPoint fitter cannot drift from it. fits() must be
    // monotone: true at every size <= the answer, false above.
    public static double LargestFitting(double cap, double min, Func<double, bool> fits) {
        // A floor at or above the cap is the answer itself (a small text panel pins everything).
        if (cap <= min) return min;
        // Checking the cap first skips the search entirely for text that already fits at full
        // size, and returns the cap exactly rather than a value within 0.1 below it.
        if (fits(cap)) return cap;
        double lo = min, hi = cap;
        while (hi - lo > 0.1) {
            double mid = (lo + hi) / 2;
            if (fits(mid)) lo = mid;
            else hi = mid;
        }
        // lo only ever moves to a size that fitted, or stays at min, so the answer fits unless
        // nothing does, in which case it is min. Example: cap 40, min 8, fits up to 23.7 gives a
        // value in (23.6, 23.7].
        return lo;
    }

    // One size for a whole hymn: the smallest LargestFitting result over every text of it — a
    // hymn's chorus repeats, so the size must fit all of it. fitsFor(text, size) decides one text.
    public static double HymnSize(IEnumerable<string> texts, double cap, double min,
        Func<string, double, bool> fitsFor) {
        // Each text's search is capped by the previous result, so the size only shrinks; with no
        // texts the answer is cap.
        double size = cap;
        foreach (string text in texts)
            size = LargestFitting(size, min, p => fitsFor(text, p));
        // Once a text drops to min, every later search returns min at once because its cap is no
        // longer above the floor.
        return size;
    }

    // The size a slide is published at: the fitter's answer when it fits, or that answer
    // capped at picked when it doesn't.
    public static double SlideSize(bool fit, double picked, double fitted) =>
        fit ? fitted : Math.Min(picked, fitted);
}
