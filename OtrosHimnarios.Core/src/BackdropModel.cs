using System;
using System.Collections.Generic;
using System.Linq;

namespace OtrosHimnarios.Core;

/// <summary>
/// The shared backdrop rules - which picture and color a verse gets, the veil level - as
/// one pure class. The same verse keeps the same picture as the singer steps through.
/// </summary>
public sealed class BackdropModel
{
    public const int VeilMax = 80;
    /// <summary>
    /// ClampVeil rounds to this step, e.g. 12 becomes 10 and 13 becomes 15, then clamps to 0..80.
    /// </summary>
    public const int VeilStep = 5;
    public const double DriftSeconds = 22;
    /// <summary>An actual fade, two images on top of each other, never a hard swap.</summary>
    public const double CrossfadeSeconds = 1.4;
    /// <summary>A shorter fade for the color backdrop, so turning it on arrives instead of lingering.</summary>
    public const double ColorFadeSeconds = 0.9;
    /// <summary>Deep colors the words stay readable over.</summary>
    public static readonly int[] VeilColors = [0x1B3A6B, 0x0F4C4A, 0x4A235A, 0x6B3E12, 0x1F4D2B, 0x5E1F2E];

    private readonly Random _random;
    private int _pictureCount;
    private int _picturesUsed;
    private int _colorsUsed;
    /// <summary>
    /// Resets only on a title change, not in Start, so restarting the same hymn does not re-arm the
    /// first-verse rule.
    /// </summary>
    private bool _firstVerseDone;
    private readonly Dictionary<string, int> _pictureOfVerse = new();
    private readonly Dictionary<string, int> _colorOfVerse = new();
    private List<int> _colors = [];
    private string _title = "";

    public BackdropModel(Random? random = null)
    {
        _random = random ?? Random.Shared;
        Start(0);
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 12.5 steps (62.5) round to 60, not 65.
    /// </summary>
    public static int ClampVeil(int value) => Math.Clamp((int)Math.Round(value / (double)VeilStep) * VeilStep, 0, VeilMax);

    /// <summary>Resets the verse assignments and shuffles the palette for a new hymn.</summary>
    public void Start(int pictureCount)
    {
        _pictureCount = pictureCount;
        _pictureOfVerse.Clear();
        _colorOfVerse.Clear();
        _picturesUsed = 0;
        _colorsUsed = 0;
        // Reshuffled per hymn, so each hymn's first new verse usually opens on a different colour.
        _colors = Shuffled(VeilColors);
    }

    public void SetTitle(string title)
    {
        if (_title != title)
        {
            _title = title;
            _firstVerseDone = false;
        }
    }

    /// <summary>
    /// The first verse that differs from the title counts as first. An empty title disables the
    /// rule.
    /// </summary>
    private bool IsFirstVerse(string verse) => !_firstVerseDone && _title.Length > 0 && verse != _title;

    /// <summary>A verse's color: the same verse keeps its color, different verses step
    /// through the shuffled palette so a new hymn opens on a different one.</summary>
    private int WantedRgb(string verse, bool colorsOn)
    {
        if (!colorsOn || _colors.Count == 0) return 0;
        if (!_colorOfVerse.TryGetValue(verse, out int rgb))
        {
            // The first verse reuses the title's colour if the title already got one, so moving
            // from the title screen to the opening words does not change colour.
            rgb = IsFirstVerse(verse) && _colorOfVerse.TryGetValue(_title, out int repeat)
                ? repeat
                : _colors[_colorsUsed++ % _colors.Count];
            _colorOfVerse[verse] = rgb;
        }
        return rgb;
    }

    /// <summary>Which picture and which color a verse is showing - 0 meaning none
    /// (staying as it is, or the backdrop off).</summary>
    public (int Picture, int Rgb) OnVerse(string verse, bool perVerse = true, bool colors = false)
    {
        // Must be read before WantedRgb and before the flag is set. The picture branch below
        // depends on the same answer.
        bool first = IsFirstVerse(verse);
        int rgb = WantedRgb(verse, colors);
        // Set even when the backdrop or colours are off, so the first-verse rule fires at most
        // once per title.
        if (first) _firstVerseDone = true;

        int pic = 0;
        if (perVerse && _pictureCount > 0)
        {
            if (!_pictureOfVerse.TryGetValue(verse, out int assigned))
            {
                assigned = first && _pictureOfVerse.TryGetValue(_title, out int repeat)
                    ? repeat
                    : _picturesUsed++ % _pictureCount;
                _pictureOfVerse[verse] = assigned;
            }
            pic = assigned;
        }
        return (pic, rgb);
    }

    /// <summary>A Fisher-Yates copy of <paramref name="source"/>; the input is untouched.</summary>
    private List<int> Shuffled(IEnumerable<int> source)
    {
        var list = source.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            // Next(i+1) takes j from 0..i inclusive. That is needed for a uniform shuffle.
            int j = _random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }

    /// <summary>A Fisher-Yates copy of <paramref name="source"/>; the input is untouched.</summary>
    public static List<T> Shuffle<T>(IEnumerable<T> source, Random? random = null)
    {
        var rng = random ?? Random.Shared;
        var list = source.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }
}
