using System.Globalization;
using System.Text;

namespace OtrosHimnarios.Core;

// Search normalization: lower case, accents stripped, only letters a-z and digits kept.
public static class TextUtil {
    public static string PrepareStringForSearch(string? str) {
        if (string.IsNullOrEmpty(str)) return "";
        string lower = str.ToLowerInvariant();
        string norm = lower.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(norm.Length);
        foreach (char c in norm) {
            // After FormD decomposition an accented letter becomes the base letter plus a
            // non-spacing mark, so dropping the mark keeps the letter: "Canción" becomes
            // "cancion".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Everything else is dropped, including spaces, punctuation and letters outside a-z
            // such as "ñ" if it survives decomposition.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
        }
        return sb.ToString();
    }

    // Parse "5-20" against a list of given size. Returns 1-based positions clamped to the list.
    public static (int start, int end)? ParseRange(string? range, int listSize) {
        if (range is null || listSize <= 0) return null;
        // Splitting on every '-' means a negative number like "-3-5" yields three parts and is
        // rejected.
        var parts = range.Split('-');
        // A single number, such as a one-hymn section's "S", is the range S-S.
        if (parts.Length == 1) parts = [parts[0], parts[0]];
        if (parts.Length != 2) return null;
        if (!int.TryParse(parts[0].Trim(), out int a) || !int.TryParse(parts[1].Trim(), out int b)) return null;
        // A reversed range such as "20-5" is read as "5-20".
        if (a > b) { int tmp = a; a = b; b = tmp; }
        // A range lying wholly outside 1..listSize is null rather than clamped to an empty span;
        // "0-3" on a list of 10 gives (1, 3).
        if (b < 1 || a > listSize) return null;
        return (Math.Max(a, 1), Math.Min(b, listSize));
    }

    public static string FormatDuration(double milliseconds) {
        // NaN and negative durations both show as "00:00".
        if (double.IsNaN(milliseconds) || milliseconds < 0) milliseconds = 0;
        // Fractions of a second are truncated, so 59999 ms shows "00:59"; minutes are not wrapped
        // into hours, so 3600000 ms shows "60:00".
        int total = (int)Math.Floor(milliseconds / 1000.0);
        int minutes = total / 60;
        int seconds = total % 60;
        return $"{minutes:00}:{seconds:00}";
    }
}
