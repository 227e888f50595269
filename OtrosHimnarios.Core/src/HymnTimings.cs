namespace OtrosHimnarios.Core;

/// <summary>
/// The word and slide times as the player keeps them. Built for one hymn from the two shipped arrays, with any stored
/// fixes laid over them. A fix for another word, one whose number is out of range, or one that would put the times
/// out of order is set aside, one at a time, and the rest still applies.
/// </summary>
public sealed class HymnTimings
{
    /// <summary>Never less than this between two consecutive words.</summary>
    public const double MinGap = 0.01;

    /// <summary>A time this close to the shipped one is the same time.</summary>
    public const double Same = 0.0005;

    /// <summary>A word cues this many seconds before its time.</summary>
    public const double PlayBefore = 1.5;

    /// <summary>A window runs at least this many seconds past its own time.</summary>
    public const double PlayAfter = 1.5;

    /// <summary>A window runs on this many seconds past the next time.</summary>
    public const double PlayAfterNext = 0.6;

    /// <summary>A window never ends later than this many seconds past its own time.</summary>
    public const double PlayAtMost = 4;

    private readonly List<string> _words;
    private readonly double[] _shippedWords;
    private readonly double[] _shippedSlides;
    private readonly double[] _wordTimes;
    private readonly double[] _slideTimes;
    private readonly SortedDictionary<int, TimingFix> _wordFixes = new SortedDictionary<int, TimingFix>();
    private readonly SortedDictionary<int, TimingFix> _slideFixes = new SortedDictionary<int, TimingFix>();
    private readonly List<SetAsideFix> _setAside = new List<SetAsideFix>();

    public HymnTimings(IReadOnlyList<string> words, IReadOnlyList<double> shippedWords,
        IReadOnlyList<double> shippedSlides,
        IReadOnlyDictionary<int, TimingFix> storedWords, IReadOnlyDictionary<int, TimingFix> storedSlides)
    {
        if (!Fits(words, shippedWords))
            throw new ArgumentException($"{words.Count} words but {shippedWords.Count} times");
        _words = new List<string>(words);
        // Shipped times are rounded to the millisecond, like every placed time, so IsSame compares
        // like with like.
        _shippedWords = Rounded(shippedWords);
        _shippedSlides = Rounded(shippedSlides ?? Array.Empty<double>());
        // Working copies. The shipped arrays stay untouched so a revert can restore them.
        _wordTimes = (double[])_shippedWords.Clone();
        _slideTimes = (double[])_shippedSlides.Clone();
        // Fixes are taken in number order, so the set-aside list comes out the same for the same
        // input.
        if (storedWords != null)
            foreach (var each in storedWords.OrderBy(e => e.Key))
                TakeWord(each.Key, each.Value);
        if (storedSlides != null)
            foreach (var each in storedSlides.OrderBy(e => e.Key))
                TakeSlide(each.Key, each.Value);
        // Order is checked only once every fix is in, because each fix can look fine alone and
        // still clash with another.
        RestoreOrder();
    }

    /// <summary>True when there is a time for every word of the hymn.</summary>
    public static bool Fits(IReadOnlyList<string> words, IReadOnlyList<double> shippedWords)
        => words != null && shippedWords != null && words.Count > 0 && words.Count == shippedWords.Count;

    // ---------- splitting the text into the words that are timed ----------

    /// <summary>Every timed word of a hymn, in order, stanza after stanza.</summary>
    public static List<string> WordsOf(IEnumerable<string> stanzas)
    {
        var all = new List<string>();
        foreach (var each in stanzas)
            all.AddRange(WordsOfStanza(each));
        return all;
    }

    /// <summary>One stanza's words, split on spaces and line breaks.</summary>
    public static List<string> WordsOfStanza(string stanza)
    {
        var each = new List<string>();
        foreach (var word in stanza.Replace("\n", " ").Split(' '))
            if (word.Length > 0)
                each.Add(word);
        return each;
    }

    /// <summary>The stanza each word is in, by the word's number less one.</summary>
    public static int[] StanzaOfEachWord(IReadOnlyList<string> stanzas)
    {
        var each = new List<int>();
        for (var stanza = 0; stanza < stanzas.Count; stanza++)
        {
            var words = WordsOfStanza(stanzas[stanza]).Count;
            // This splits the same way as WordsOfStanza, so positions line up with the list from
            // WordsOf.
            for (var i = 0; i < words; i++) each.Add(stanza);
        }
        return each.ToArray();
    }

    /// <summary>The number of the first word of a stanza, by the stanza's number less one.</summary>
    public static int FirstWordOfStanza(IReadOnlyList<string> stanzas, int stanza)
    {
        var before = 0;
        // A stanza number past the end gives the total word count plus one.
        for (var each = 0; each < stanza && each < stanzas.Count; each++)
            before += WordsOfStanza(stanzas[each]).Count;
        return before + 1;
    }

    // ---------- rounding ----------
    /// <summary>Rounded to the millisecond: floor(x * 1000 + 0.5) / 1000.</summary>
    public static double Round(double seconds) => Math.Floor(seconds * 1000 + 0.5) / 1000;

    private static double[] Rounded(IReadOnlyList<double> times)
    {
        var each = new double[times.Count];
        for (var i = 0; i < times.Count; i++) each[i] = Round(times[i]);
        return each;
    }

    /// <summary>
    /// Times closer than half a millisecond count as one time.
    /// </summary>
    private static bool IsSame(double a, double b) => Math.Abs(a - b) < Same;

    // ---------- taking in the stored fixes ----------
    /// <summary>
    /// One stored fix on a word. It is set aside when its number is out of range, its word is not the hymn's word
    /// there, or its time is not a number; one that agrees with the shipped time is dropped.
    /// </summary>
    private void TakeWord(int number, TimingFix fix)
    {
        if (number < 1 || number > _words.Count) { _setAside.Add(new SetAsideFix(false, number, fix, SetAsideReason.OutOfRange)); return; }
        if (fix.Word == null || fix.Word != _words[number - 1]) { _setAside.Add(new SetAsideFix(false, number, fix, SetAsideReason.TextChanged)); return; }
        if (!double.IsFinite(fix.T)) { _setAside.Add(new SetAsideFix(false, number, fix, SetAsideReason.OutOfOrder)); return; }
        var shipped = _shippedWords[number - 1];
        // A stored fix equal to the shipped time changes nothing, so it is only counted and not
        // kept.
        if (IsSame(fix.T, shipped)) { TakenIn++; return; }
        _wordTimes[number - 1] = fix.T;
        // The kept fix records the shipped time it was made against.
        _wordFixes[number] = new TimingFix(fix.Word, shipped, fix.T, fix.By);
    }

    private void TakeSlide(int number, TimingFix fix)
    {
        // Slides are numbered from 2, so slide n sits at index n - 2 and slide 1 has no time.
        if (number < 2 || number > _shippedSlides.Length + 1) { _setAside.Add(new SetAsideFix(true, number, fix, SetAsideReason.OutOfRange)); return; }
        if (!double.IsFinite(fix.T)) { _setAside.Add(new SetAsideFix(true, number, fix, SetAsideReason.OutOfOrder)); return; }
        var shipped = _shippedSlides[number - 2];
        if (IsSame(fix.T, shipped)) { TakenIn++; return; }
        // A slide fix carries no word, and its stored word is never compared.
        _slideTimes[number - 2] = fix.T;
        _slideFixes[number] = new TimingFix(null, shipped, fix.T, fix.By);
    }

    private void RestoreOrder()
    {
        // Each pass sets aside one fix, so there can be no more passes than fixes, plus one for
        // the final check. The loop also stops when a problem has no fix to set aside, because
        // then the shipped times themselves are out of order.
        var limit = _wordFixes.Count + _slideFixes.Count + 1;
        TimingProblem problem;
        while ((problem = Validate(_words.Count, _wordTimes, _slideTimes)) != null && limit-- > 0)
        {
            if (!SetAsideFor(problem))
                break;
        }
    }

    private bool SetAsideFor(TimingProblem problem) => problem.Code switch
    {
        TimingProblemCode.StartsBeforeZero => SetAsideWord(1),
        TimingProblemCode.GoesBackwards => SetAsideWord(problem.Index) || SetAsideWord(problem.Index - 1),
        TimingProblemCode.SlideStartsBeforeZero => SetAsideSlide(2),
        TimingProblemCode.SlideGoesBackwards => SetAsideSlide(problem.Index) || SetAsideSlide(problem.Index - 1),
        TimingProblemCode.LastSlideAfterLastWord => SetAsideSlide(_slideTimes.Length + 1) || SetAsideWord(_words.Count),
        _ => false,
    };

    private bool SetAsideWord(int number)
    {
        if (!_wordFixes.Remove(number, out var fix))
            return false;
        // Setting aside a fix puts the shipped time back in place of the fixed one.
        _wordTimes[number - 1] = _shippedWords[number - 1];
        _setAside.Add(new SetAsideFix(false, number, fix, SetAsideReason.OutOfOrder));
        return true;
    }

    private bool SetAsideSlide(int number)
    {
        if (!_slideFixes.Remove(number, out var fix))
            return false;
        // The shipped slide time goes back in place of the fixed one.
        _slideTimes[number - 2] = _shippedSlides[number - 2];
        _setAside.Add(new SetAsideFix(true, number, fix, SetAsideReason.OutOfOrder));
        return true;
    }

    // ---------- checking an ordered set ----------
    /// <summary>
    /// Whether a set of times reads in order - the words forward with their count and each one real, then the slides
    /// forward from the second with each one real, and the last slide no later than the last word. The words first,
    /// then the slides.
    /// </summary>
    public static TimingProblem Validate(int wordCount, IReadOnlyList<double> words, IReadOnlyList<double> slides)
    {
        if (words.Count != wordCount)
            return new TimingProblem(TimingProblemCode.WrongCount, 0);
        for (var number = 0; number < words.Count; number++)
            if (!double.IsFinite(words[number]))
                return new TimingProblem(TimingProblemCode.NotANumber, number + 1);
        if (words.Count > 0 && words[0] < 0)
            return new TimingProblem(TimingProblemCode.StartsBeforeZero, 1);
        for (var number = 1; number < words.Count; number++)
            if (words[number] < words[number - 1])
                return new TimingProblem(TimingProblemCode.GoesBackwards, number + 1);
        for (var number = 0; number < slides.Count; number++)
            if (!double.IsFinite(slides[number]))
                return new TimingProblem(TimingProblemCode.SlideNotANumber, number + 2);
        if (slides.Count > 0 && slides[0] < 0)
            return new TimingProblem(TimingProblemCode.SlideStartsBeforeZero, 2);
        for (var number = 1; number < slides.Count; number++)
            if (slides[number] < slides[number - 1])
                return new TimingProblem(TimingProblemCode.SlideGoesBackwards, number + 2);
        // The last slide may fall on the last word but not after it.
        if (slides.Count > 0 && words.Count > 0 && slides[slides.Count - 1] > words[words.Count - 1])
            return new TimingProblem(TimingProblemCode.LastSlideAfterLastWord, slides.Count + 1);
        return null;
    }

    // ---------- reading the state ----------
    public int WordCount => _words.Count;
    public int SlideCount => _slideTimes.Length;
    public IReadOnlyList<string> Words => _words;

    /// <summary>The word, by its number, base 1.</summary>
    public string Word(int number) => _words[number - 1];

    /// <summary>
    /// A copy, so callers cannot change the held times.
    /// </summary>
    public double[] WordTimes => (double[])_wordTimes.Clone();
    public double[] SlideTimes => (double[])_slideTimes.Clone();

    /// <summary>The time a word now has - the stored fix if there is one, else the shipped time. Base 1.</summary>
    public double WordTime(int number) => _wordTimes[number - 1];
    public double ShippedWordTime(int number) => _shippedWords[number - 1];

    /// <summary>The time a slide now has, slides are base 2.</summary>
    public double SlideTime(int number) => _slideTimes[number - 2];
    public double ShippedSlideTime(int number) => _shippedSlides[number - 2];

    /// <summary>The fix on a word (base 1) or a slide (base 2), or null when the shipped time is the one used.</summary>
    public TimingFix WordFix(int number) => _wordFixes.GetValueOrDefault(number);
    public TimingFix SlideFix(int number) => _slideFixes.GetValueOrDefault(number);
    public IReadOnlyDictionary<int, TimingFix> WordFixes => _wordFixes;
    public IReadOnlyDictionary<int, TimingFix> SlideFixes => _slideFixes;

    /// <summary>Whether any time differs from the shipped one.</summary>
    public bool HasFixes => _wordFixes.Count > 0 || _slideFixes.Count > 0;
    public IReadOnlyList<SetAsideFix> SetAside => _setAside;

    /// <summary>The stored fixes that agreed with the shipped time and so were dropped on the way in.</summary>
    public int TakenIn { get; private set; }

    /// <summary>The word as of a number of seconds - 0 before the first, and never past the last. Base 1.</summary>
    public int WordAt(double seconds) => CountAtOrBefore(_wordTimes, seconds);

    /// <summary>The slide as of a number of seconds, base 2 - 1 before the first.</summary>
    public int SlideAt(double seconds) => CountAtOrBefore(_slideTimes, seconds) + 1;

    /// <summary>The first word at or after a number of seconds. 0 when there is no word after it.</summary>
    public int FirstWordFrom(double seconds)
    {
        // Subtracting Same lets a word within half a millisecond of seconds count as at or after
        // it. For times [1, 2, 3] and seconds 2.0002 it gives word 2.
        var has = CountAtOrBefore(_wordTimes, seconds - Same);
        return has >= _wordTimes.Length ? 0 : has + 1;
    }

    /// <summary>
    /// This counts the times that are &lt;= seconds, which gives the number of the last word
    /// already reached. For times [1, 2, 2, 3] and seconds 2 it gives 3.
    /// </summary>
    private static int CountAtOrBefore(double[] times, double seconds)
    {
        var low = 0;
        var high = times.Length;
        while (low < high)
        {
            // The unsigned shift halves low + high without overflowing to a negative.
            var mid = (low + high) >>> 1;
            if (times[mid] <= seconds)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// The span of a number of seconds a word or a slide plays in the practice: from <see cref="PlayBefore"/> before
    /// its time to <see cref="PlayAfterNext"/> past the time of the next word (or <see cref="PlayAfter"/> past its
    /// own, whichever is later), never more than <see cref="PlayAtMost"/> past its own time.
    /// </summary>
    public double[] PlayWindowForWord(int number)
    {
        var at = _wordTimes[number - 1];
        // The last word has no next word, so its window is measured from its own time alone.
        var next = number < _wordTimes.Length ? _wordTimes[number] : at;
        return Window(at, next);
    }

    public double[] PlayWindowForSlide(int number)
    {
        var at = _slideTimes[number - 2];
        var next = FirstWordFrom(at);
        // A slide plays on past the first word at or after it. When no word follows, the window is
        // measured from its own time alone.
        return Window(at, next > 0 ? _wordTimes[next - 1] : at);
    }

    private static double[] Window(double t, double next)
    {
        // The start never goes below zero.
        var start = Math.Max(0, t - PlayBefore);
        // For t = 10 and next = 11, the window is 8.5 to min(14, max(11.5, 11.6)) = 11.6. For next
        // = 20, it is capped at 14.
        var end = Math.Min(t + PlayAtMost, Math.Max(t + PlayAfter, next + PlayAfterNext));
        return new[] { Round(start), Round(end) };
    }

    // ---------- changing the time ----------
    public MoveResult MoveWord(int number, double delta) => PlaceWord(number, _wordTimes[number - 1] + delta);
    public MoveResult SetWord(int number, double seconds) => PlaceWord(number, seconds);
    public MoveResult RevertWord(int number) => PlaceWord(number, _shippedWords[number - 1]);
    public MoveResult MoveSlide(int number, double delta) => PlaceSlide(number, _slideTimes[number - 2] + delta);
    public MoveResult SetSlide(int number, double seconds) => PlaceSlide(number, seconds);
    public MoveResult RevertSlide(int number) => PlaceSlide(number, _shippedSlides[number - 2]);

    /// <summary>
    /// Puts a word's time as close to what is asked as the words around it allow. The hymn's words never change order -
    /// a requested time past a neighbour is pulled back to it, and a word with no room between its neighbours says
    /// which word it must stay before and moves nothing.
    /// </summary>
    private MoveResult PlaceWord(int number, double target)
    {
        if (number < 1 || number > _words.Count)
            throw new ArgumentOutOfRangeException(nameof(number), $"word {number} of {_words.Count}");
        var i = number - 1;
        var last = _wordTimes.Length - 1;
        var now = _wordTimes[i];
        var earliest = i == 0 ? 0 : Round(_wordTimes[i - 1] + MinGap);
        var whenEarlier = i == 0 ? MoveCode.FirstWord : MoveCode.AfterNeighbour;
        var earlierWord = i == 0 ? null : _words[i - 1];
        var earlierNumber = i == 0 ? 0 : number - 1;
        var earlierTime = i == 0 ? 0 : _wordTimes[i - 1];
        if (i == last && _slideTimes.Length > 0 && _slideTimes[_slideTimes.Length - 1] > earliest)
        {
            // The last word may not come before the last slide, so a later last slide raises the
            // floor and becomes the neighbour it is held to.
            earliest = _slideTimes[_slideTimes.Length - 1];
            whenEarlier = MoveCode.HeldAtLastSlide;
            earlierWord = null;
            earlierNumber = _slideTimes.Length + 1;
            earlierTime = earliest;
        }
        var latest = i == last ? double.PositiveInfinity : Round(_wordTimes[i + 1] - MinGap);
        // Same absorbs rounding, so neighbours exactly 2 * MinGap apart still leave room for the
        // word between them.
        if (earliest > latest + Same)
            return new MoveResult(MoveCode.NoRoom, false, now, _words[i + 1], number + 1, _wordTimes[i + 1], null);

        var placed = Round(target);
        var code = MoveCode.Moved;
        string neighbour = null;
        int neighbourNumber = 0;
        double neighbourTime = 0;
        if (placed < earliest)
        {
            // Asked to go earlier while already below the floor, it stays where it is rather than
            // jumping up to the floor. With earliest 5.0 and now 4.8, a target of 4.0 keeps 4.8.
            placed = target < now ? Math.Min(earliest, now) : earliest;
            code = whenEarlier;
            neighbour = earlierWord;
            neighbourNumber = earlierNumber;
            neighbourTime = earlierTime;
        }
        else if (placed > latest)
        {
            // The same rule from above: asked to go later while already past the ceiling, it stays
            // where it is.
            placed = target > now ? Math.Max(latest, now) : latest;
            code = MoveCode.HeldBeforeWord;
            neighbour = _words[i + 1];
            neighbourNumber = number + 1;
            neighbourTime = _wordTimes[i + 1];
        }
        if (IsSame(placed, now))
            return new MoveResult(code == MoveCode.Moved ? MoveCode.Unchanged : code, false, now, neighbour, neighbourNumber, neighbourTime, null);

        // The check runs on a copy, so a refused move leaves every time as it was.
        var words = (double[])_wordTimes.Clone();
        words[i] = placed;
        var problem = Validate(_words.Count, words, _slideTimes);
        if (problem != null)
            return new MoveResult(MoveCode.Invalid, false, now, null, 0, 0, problem);

        _wordTimes[i] = placed;
        // Snapping to the exact shipped value keeps later IsSame checks against the shipped time
        // exact.
        if (IsSame(placed, _shippedWords[i]))
        {
            // Back where the shipped time is: the fix as such goes, so a fix nothing uses is not kept.
            _wordTimes[i] = _shippedWords[i];
            _wordFixes.Remove(number);
            if (code == MoveCode.Moved)
                code = MoveCode.BackToShipped;
        }
        else
            _wordFixes[number] = new TimingFix(_words[i], _shippedWords[i], placed, null);
        // A time placed by hand replaces whatever stored fix was set aside for this word.
        DropSetAside(false, number);
        return new MoveResult(code, true, _wordTimes[i], neighbour, neighbourNumber, neighbourTime, null);
    }

    /// <summary>
    /// A slide's time along the same lines. The last slide may not pass the last word, and no slide may cross the
    /// slides beside it; held to either of those it says which it would run past.
    /// </summary>
    private MoveResult PlaceSlide(int number, double target)
    {
        if (number < 2 || number > _slideTimes.Length + 1)
            throw new ArgumentOutOfRangeException(nameof(number), $"slide {number} of {_slideTimes.Length + 1}");
        var i = number - 2;
        var last = _slideTimes.Length - 1;
        var now = _slideTimes[i];
        // Only the first slide is floored at zero. Later slides must stay MinGap after the slide
        // before.
        var earliest = i == 0 ? 0 : Round(_slideTimes[i - 1] + MinGap);
        var whenEarlier = i == 0 ? MoveCode.FirstWord : MoveCode.HeldAfterSlide;
        double latest;
        MoveCode whenLater;
        int laterNumber;
        double laterTime;
        if (i == last)
        {
            // The last slide may reach the last word's time exactly, with no gap.
            latest = _wordTimes.Length == 0 ? double.PositiveInfinity : _wordTimes[_wordTimes.Length - 1];
            whenLater = MoveCode.HeldAtLastWord;
            laterNumber = _wordTimes.Length;
            laterTime = latest;
        }
        else
        {
            latest = Round(_slideTimes[i + 1] - MinGap);
            whenLater = MoveCode.HeldBeforeSlide;
            laterNumber = number + 1;
            laterTime = _slideTimes[i + 1];
        }
        if (earliest > latest + Same)
            return new MoveResult(MoveCode.NoRoom, false, now, null, laterNumber, laterTime, null);

        var placed = Round(target);
        var code = MoveCode.Moved;
        int neighbourNumber = 0;
        double neighbourTime = 0;
        string neighbourWord = null;
        if (placed < earliest)
        {
            placed = target < now ? Math.Min(earliest, now) : earliest;
            code = whenEarlier;
            neighbourNumber = i == 0 ? 0 : number - 1;
            neighbourTime = i == 0 ? 0 : _slideTimes[i - 1];
        }
        else if (placed > latest)
        {
            placed = target > now ? Math.Max(latest, now) : latest;
            code = whenLater;
            neighbourNumber = laterNumber;
            neighbourTime = laterTime;
            // Only a slide held at the last word names that word.
            if (whenLater == MoveCode.HeldAtLastWord && laterNumber > 0)
                neighbourWord = _words[laterNumber - 1];
        }
        if (IsSame(placed, now))
            return new MoveResult(code == MoveCode.Moved ? MoveCode.Unchanged : code, false, now, neighbourWord, neighbourNumber, neighbourTime, null);

        // As with words, the check runs on a copy, so a refused move changes nothing.
        var slides = (double[])_slideTimes.Clone();
        slides[i] = placed;
        var problem = Validate(_words.Count, _wordTimes, slides);
        if (problem != null)
            return new MoveResult(MoveCode.Invalid, false, now, null, 0, 0, problem);

        _slideTimes[i] = placed;
        // Snapping to the exact shipped value and dropping the fix mirrors PlaceWord.
        if (IsSame(placed, _shippedSlides[i]))
        {
            _slideTimes[i] = _shippedSlides[i];
            _slideFixes.Remove(number);
            if (code == MoveCode.Moved)
                code = MoveCode.BackToShipped;
        }
        else
            _slideFixes[number] = new TimingFix(null, _shippedSlides[i], placed, null);
        // A placed slide replaces any set-aside fix for the same slide number.
        DropSetAside(true, number);
        return new MoveResult(code, true, _slideTimes[i], neighbourWord, neighbourNumber, neighbourTime, null);
    }

    private void DropSetAside(bool slide, int number) => _setAside.RemoveAll(each => each.Slide == slide && each.Number == number);

    /// <summary>Puts every word and every slide back to its shipped time.</summary>
    public void RevertAll()
    {
        // The set-aside list and TakenIn are kept as they are.
        Array.Copy(_shippedWords, _wordTimes, _wordTimes.Length);
        Array.Copy(_shippedSlides, _slideTimes, _slideTimes.Length);
        _wordFixes.Clear();
        _slideFixes.Clear();
    }
}
