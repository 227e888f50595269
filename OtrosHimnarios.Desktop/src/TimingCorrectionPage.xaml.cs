/*
 * Lets the reader correct when each word of a hymn, and each slide after the first, starts in its
 * audio. The constructor lays the saved fixes from the store over the shipped times in a
 * HymnTimings object, builds clickable word runs and slide rows, then starts two background tasks:
 * preparing the audio and asking the server whether the hymn is closed. Both tasks stop through
 * one cancellation source when the page closes. Every nudge, revert or "now" capture goes through
 * Handle, which saves any accepted move to the store at once and repaints. A shared MediaPlayer
 * plays short windows around the selected item, and a 25 ms timer lights the word under the
 * playhead and pauses at the window's end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// Helps put an edition's audio back in step with its words.
/// </summary>
public partial class TimingCorrectionPage : AppPage
{
    /// <summary>
    /// Quiet time after the last nudge before the changed item is replayed. It is the interval of
    /// _replay, which Step restarts on each press.
    /// </summary>
    private static readonly TimeSpan ReplayDelay = TimeSpan.FromMilliseconds(450);

    private readonly TimingCorrectionSpec _spec;
    private readonly TimingFixStore _store;
    /// <summary>
    /// The saved record for this hymn, loaded once and kept for the page's life. Its Checked and
    /// Sent fields are changed in place and written back on each save.
    /// </summary>
    private readonly TimingFixStore.Entry _entry;
    /// <summary>
    /// Holds the word and slide times together with their fixes. The page reads every time it shows
    /// or plays from here.
    /// </summary>
    private readonly HymnTimings _timings;
    /// <summary>
    /// Passed along with each send.
    /// </summary>
    private readonly string _deviceId;

    /// <summary>
    /// _wordRuns[i] is word number i+1. Words are numbered from 1 throughout this page, so each
    /// lookup subtracts one.
    /// </summary>
    private readonly List<Run> _wordRuns = new();
    /// <summary>
    /// _slideRows[i] is slide number i+2, because slide 1 has no row.
    /// </summary>
    private readonly List<Button> _slideRows = new();
    private int _selectedWord = 1;
    /// <summary>
    /// Slide numbers start at 2, so 2 is the lowest selectable slide.
    /// </summary>
    private int _selectedSlide = 2;
    /// <summary>
    /// Word under the playhead. 0 means none, and PaintWord ignores 0.
    /// </summary>
    private int _litWord;
    /// <summary>
    /// True only while the slides tab is shown. ShowTab keeps it false when the hymn has no slides.
    /// </summary>
    private bool _slidesTab;
    /// <summary>
    /// Set when the server reports the hymn closed. It turns off CanSend and adds a status line.
    /// </summary>
    private bool _closedHymn;
    /// <summary>
    /// True while a send awaits its answer. The Send menu item is disabled meanwhile.
    /// </summary>
    private bool _sending;

    /// <summary>What the reader has to redo for any change to be seen.</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Set once by Leave. The async methods check it after awaiting so they stop updating the page
    /// once it has closed.
    /// </summary>
    private bool _left;

    /// <summary>
    /// Loading while the player opens, Ready after MediaOpened, None when no source file was found,
    /// Error on failure. UpdateStatus shows a line for each state except Ready.
    /// </summary>
    private enum AudioState { Loading, Ready, None, Error }
    private AudioState _audioState;
    /// <summary>
    /// True when only AudioFallback could be used. Shown as a status line while Ready.
    /// </summary>
    private bool _usingFallback;
    /// <summary>
    /// Number of the slide picture on screen. -1 makes the next ShowSlidePicture load a picture
    /// whatever the number.
    /// </summary>
    private int _shownSlide = -1;

    /// <summary>Prepared when <c>_prepared</c> is true.</summary>
    private readonly MediaPlayer _media = new();
    /// <summary>
    /// Set by OnMediaOpened and cleared by OnMediaFailed. Position, Play and seeking are used only
    /// while it is true.
    /// </summary>
    private bool _prepared;
    private bool _playing;
    /// <summary>
    /// A window asked for before the audio opened. Only the latest request is kept, and
    /// OnMediaOpened plays it.
    /// </summary>
    private double[]? _pendingWindow;
    /// <summary>
    /// Position in seconds at which Tick pauses playback. -1, or any value not above zero, means
    /// play on freely.
    /// </summary>
    private double _windowEnd = -1;
    /// <summary>
    /// True while the slider thumb is dragged, so Tick does not move the slider under the reader's
    /// hand.
    /// </summary>
    private bool _userSeeking;
    /// <summary>
    /// True while code sets the slider, so Seek_ValueChanged ignores those changes.
    /// </summary>
    private bool _settingSeek;
    /// <summary>
    /// Runs only while playing, plus one pass after a paused seek. Tick stops it once playback
    /// pauses.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(25) };
    /// <summary>
    /// Used as a one-shot: its Tick handler stops it before replaying.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _replay = new() { Interval = ReplayDelay };
    /// <summary>
    /// Cancelled by Leave, so a pending download or closed check stops when the page goes away.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _leaving = new();

    public TimingCorrectionPage(TimingCorrectionSpec spec, TimingFixStore store, string deviceId)
    {
        _spec = spec;
        _store = store;
        _deviceId = deviceId;
        InitializeComponent();
        SubtitleText.Text = spec.Title;

        // The saved fixes are loaded before HymnTimings is built, because the timings are made
        // from the shipped times together with those fixes.
        _entry = store.Load(spec.Hymnal, spec.HymnKey);
        _timings = new HymnTimings(spec.Words, spec.ShippedWords, spec.ShippedSlides,
            _entry.Words, _entry.Slides);
        // When HymnTimings reports TakenIn above zero, the store is rewritten from the new timings
        // at once, before anything is shown.
        if (_timings.TakenIn > 0)
            store.Save(spec.Hymnal, spec.HymnKey, _timings, _entry);

        // A start word outside 1..WordCount is ignored, and word 1 stays selected.
        if (spec.StartWord >= 1 && spec.StartWord <= _timings.WordCount)
            _selectedWord = spec.StartWord;
        // The slides tab opens only when asked for and the hymn has slides.
        _slidesTab = spec.StartOnSlides && _timings.SlideCount > 0;
        // A StartSlide below 2 becomes 2, and the result is kept within 2..SlideCount+1. With 4
        // slides, 9 becomes 5. With no slides the range is just 2.
        _selectedSlide = Math.Clamp(spec.StartSlide >= 2 ? spec.StartSlide : 2, 2, Math.Max(2, _timings.SlideCount + 1));

        // Words and slides must exist before ShowTab, which paints the selected run and refreshes
        // the slide rows.
        BuildWords();
        BuildSlides();
        ShowTab(_slidesTab);
        UpdateStatus();

        _tick.Tick += (_, _) => Tick();
        _replay.Tick += (_, _) => { _replay.Stop(); ReplaySelected(); };
        _media.MediaOpened += OnMediaOpened;
        _media.MediaFailed += (_, _) => OnMediaFailed();
        // When the audio plays to its end, only the page's flags and icon need resetting. Clearing
        // _windowEnd stops a later Tick from acting on an old window.
        _media.MediaEnded += (_, _) =>
        {
            _playing = false;
            _windowEnd = -1;
            UpdatePlayIcon();
        };

        // Queued at Loaded priority so layout is done first. KeepVisible returns early while the
        // view has no height.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => KeepVisible(_selectedWord, jump: true)));
        Closed += (_, _) => Leave();

        // The app's shared player is shut if it is playing, so it does not sound over this page's
        // own player.
        if (AudioPlayer.Instance.IsPlaying)
            AudioPlayer.Instance.CloseService();
        // Both tasks are started without being awaited. Each checks _left after its await before
        // touching the page.
        _ = PreparePlayerAsync();
        _ = AskWhetherClosedAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Runs once, from Closed. It cancels pending work, stops both timers and releases the player.
    /// </summary>
    private void Leave()
    {
        if (_left) return;
        _left = true;
        _leaving.Cancel();
        _tick.Stop();
        _replay.Stop();
        // An exception while stopping or closing the player is ignored so leaving always
        // completes.
        try
        {
            _media.Stop();
            _media.Close();
        }
        catch (Exception)
        {
        }
    }

    // ---------- words ----------

    private void BuildWords()
    {
        // Builds one Run per word, numbered from 1 in reading order across stanzas. Stanzas are
        // separated by two line breaks, lines by one, and words by a space Run.
        WordsText.Inlines.Clear();
        _wordRuns.Clear();
        // Words past WordCount get no run, so _wordRuns never outgrows the timings. If the text
        // has fewer words, numbers above the list are ignored by PaintWord and KeepVisible.
        int last = _timings.WordCount;
        int number = 0;
        for (int stanza = 0; stanza < _spec.Stanzas.Count; stanza++)
        {
            if (stanza > 0)
            {
                WordsText.Inlines.Add(new LineBreak());
                WordsText.Inlines.Add(new LineBreak());
            }
            string[] lines = _spec.Stanzas[stanza].Split('\n');
            for (int line = 0; line < lines.Length; line++)
            {
                if (line > 0) WordsText.Inlines.Add(new LineBreak());
                bool first = true;
                foreach (string word in HymnTimings.WordsOfStanza(lines[line]))
                {
                    // This break only leaves the current line. Later lines still add their line
                    // breaks but no more words.
                    if (number >= last) break;
                    if (!first) WordsText.Inlines.Add(new Run(" "));
                    first = false;
                    // The number is copied for each word so its click handler keeps that word's
                    // number, not the loop's final count.
                    int captured = number + 1;
                    var run = new Run(word) { Cursor = Cursors.Hand };
                    run.MouseLeftButtonUp += (_, e) =>
                    {
                        // Marking the click handled stops it routing further once the word has
                        // been selected.
                        e.Handled = true;
                        SelectWord(captured, play: true);
                    };
                    WordsText.Inlines.Add(run);
                    _wordRuns.Add(run);
                    number++;
                }
            }
        }
        // Painted after all runs exist, so fixed and selected words are marked from the start.
        for (int i = 1; i <= _wordRuns.Count; i++) PaintWord(i);
    }

    /// <summary>Gives a word its background: listening, selected or neither. A
    /// word whose time has been corrected is also underlined so it can be told
    /// apart from a word whose time was shipped.</summary>
    private void PaintWord(int number)
    {
        // Numbers outside the built runs are ignored, including the 0 that LightWord passes for no
        // lit word.
        if (number < 1 || number > _wordRuns.Count) return;
        Run run = _wordRuns[number - 1];
        // The lit colour wins over the selected one, so the word under the playhead shows even
        // when it is also the selected word.
        bool lit = number == _litWord;
        // Selection is drawn only on the words tab.
        bool selected = number == _selectedWord && !_slidesTab;
        if (lit)
            run.SetResourceReference(Run.BackgroundProperty, "TimingLitBrush");
        else if (selected)
            run.SetResourceReference(Run.BackgroundProperty, "TimingSelectedBrush");
        else
            run.Background = null;
        run.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
        // These are local values. Clearing them lets the style's colour and decoration show again
        // after a revert.
        if (_timings.WordFix(number) != null)
        {
            run.TextDecorations = TextDecorations.Underline;
            run.SetResourceReference(Run.ForegroundProperty, "AccentBrush");
        }
        else
        {
            run.TextDecorations = null;
            run.ClearValue(Run.ForegroundProperty);
        }
    }

    private void SelectWord(int number, bool play)
    {
        // The old number is kept so that run can be repainted without the selection.
        int previous = _selectedWord;
        // Clamped to 1..WordCount, so Previous on word 1 stays on word 1.
        _selectedWord = Math.Clamp(number, 1, _timings.WordCount);
        if (_slidesTab) ShowTab(false);
        PaintWord(previous);
        PaintWord(_selectedWord);
        HideMessage();
        UpdatePanel();
        KeepVisible(_selectedWord, jump: false);
        // Plays the window that HymnTimings gives for this word.
        if (play) PlayWindow(_timings.PlayWindowForWord(_selectedWord));
    }

    private void LightWord(int number)
    {
        // Returns early when nothing changed, since Tick calls this every 25 ms.
        if (number == _litWord) return;
        int previous = _litWord;
        _litWord = number;
        PaintWord(previous);
        PaintWord(number);
        // Follows the playhead only while playing on the words tab, so a seek while paused does
        // not scroll the view.
        if (number > 0 && _playing && !_slidesTab) KeepVisible(number, jump: false);
    }

    /// <summary>Scrolls a word into sight when it comes near the edge of the
    /// view, placing it a third of the way down so the reader can keep watching
    /// ahead. With <paramref name="jump"/> it is placed there regardless.</summary>
    private void KeepVisible(int number, bool jump)
    {
        // Gives up while the view has no height yet or before the run has been laid out.
        if (number < 1 || number > _wordRuns.Count || WordsScroll.ViewportHeight <= 0) return;
        Rect rect = _wordRuns[number - 1].ContentStart.GetCharacterRect(LogicalDirection.Forward);
        if (rect.IsEmpty) return;
        // Moves the run's first character from the text block's coordinates into the scroll
        // viewer's. Adding VerticalOffset then gives its top within the whole content.
        Point point = WordsText.TranslatePoint(rect.TopLeft, WordsScroll);
        double top = WordsScroll.VerticalOffset + point.Y;
        double bottom = top + rect.Height;
        double margin = rect.Height; // keep a line of room above and below it
        double viewTop = WordsScroll.VerticalOffset;
        double viewBottom = viewTop + WordsScroll.ViewportHeight;
        // Example: a 300 px view at offset 0 with a 20 px line. A word whose top is at 600 is
        // outside 20..280, so the offset becomes 600 - 100 = 500, which puts it 100 px down.
        if (jump || top < viewTop + margin || bottom > viewBottom - margin)
            WordsScroll.ScrollToVerticalOffset(Math.Max(0, top - WordsScroll.ViewportHeight / 3));
    }

    // ---------- slides ----------

    private void BuildSlides()
    {
        // The tab strip is hidden when there are no slides, leaving only words to correct.
        Tabs.Visibility = _timings.SlideCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        SlidesList.Children.Clear();
        _slideRows.Clear();
        if (_timings.SlideCount == 0) return;
        // A text line from the strings table heads the list. Slide 1 gets no row.
        SlidesList.Children.Add(new TextBlock
        {
            Text = Strings.T("timing_slide_first"),
            Style = (Style)FindResource("BodyText"),
            Foreground = (Brush)FindResource("SecondaryTextBrush"),
            Margin = new Thickness(16, 10, 16, 10),
        });
        // Rows run from slide 2 to SlideCount+1. With 3 slides there are rows for 2, 3 and 4, at
        // indexes 0 to 2.
        for (int number = 2; number <= _timings.SlideCount + 1; number++)
        {
            int captured = number;
            var row = new Button
            {
                Style = (Style)FindResource("NavButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock { TextWrapping = TextWrapping.Wrap },
            };
            row.Click += (_, _) => SelectSlide(captured, play: true);
            _slideRows.Add(row);
            SlidesList.Children.Add(row);
        }
        RefreshSlideRows();
    }

    private void RefreshSlideRows()
    {
        // Each row shows the slide's time and the word FirstWordFrom finds for that time, with the
        // word's time. A moved slide also shows its earlier time.
        for (int i = 0; i < _slideRows.Count; i++)
        {
            int number = i + 2;
            var row = _slideRows[i];
            double t = _timings.SlideTime(number);
            string line = Strings.Format("timing_slide_row", number, TimingCorrections.Seconds(t));
            int word = _timings.FirstWordFrom(t);
            // A result of 0 means no word, and that line is left off.
            if (word > 0)
                line += "\n" + Strings.Format("timing_slide_before", _timings.Word(word),
                    TimingCorrections.Seconds(_timings.WordTime(word)));
            TimingFix fix = _timings.SlideFix(number);
            if (fix != null)
                line += "\n" + Strings.Format("timing_slide_moved", TimingCorrections.Seconds(fix.Was));

            var text = (TextBlock)row.Content;
            text.Text = line;
            text.FontWeight = fix != null ? FontWeights.SemiBold : FontWeights.Normal;
            // The selected row gets the selection brush. Every other row is reset to transparent,
            // which clears an earlier selection.
            if (number == _selectedSlide)
                row.SetResourceReference(Button.BackgroundProperty, "TimingSelectedBrush");
            else
                row.Background = Brushes.Transparent;
        }
    }

    private void SelectSlide(int number, bool play)
    {
        // Does nothing for a hymn without slides.
        if (_timings.SlideCount == 0) return;
        // Clamped to 2..SlideCount+1, the same range the rows cover.
        _selectedSlide = Math.Clamp(number, 2, _timings.SlideCount + 1);
        if (!_slidesTab) ShowTab(true);
        HideMessage();
        RefreshSlideRows();
        UpdatePanel();
        ShowSlidePicture(_selectedSlide);
        // The row index is the number minus 2. The check keeps the index within the built rows.
        if (_selectedSlide - 2 < _slideRows.Count)
            _slideRows[_selectedSlide - 2].BringIntoView();
        // Plays the window that HymnTimings gives for this slide.
        if (play) PlayWindow(_timings.PlayWindowForSlide(_selectedSlide));
    }

    private void ShowSlidePicture(int number)
    {
        // Slide N is the picture that was in slot N, which is picture N-1 in
        // zero based terms: slot 1 carries no time of its own.
        if (number == _shownSlide) return;
        // Remembering the shown number lets Tick call this on every tick without reloading the
        // picture.
        _shownSlide = number;
        // A number outside the image list hides the picture instead of showing a stale one.
        BitmapImage? picture = number >= 1 && number <= _spec.SlideImages.Count
            ? Pictures.FromFile(_spec.SlideImages[number - 1], 640)
            : null;
        SlidePicture.Source = picture;
        SlidePicture.Visibility = picture != null ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- tabs ----------

    private void ShowTab(bool slides)
    {
        // Asking for slides when there are none leaves the words tab shown.
        _slidesTab = slides && _timings.SlideCount > 0;
        WordsScroll.Visibility = _slidesTab ? Visibility.Collapsed : Visibility.Visible;
        SlidesPane.Visibility = _slidesTab ? Visibility.Visible : Visibility.Collapsed;
        TabSlides.IsChecked = _slidesTab;
        TabWords.IsChecked = !_slidesTab;
        if (_slidesTab)
        {
            RefreshSlideRows();
            // Reset so the selected slide's picture is loaded even if that number was the last one
            // shown.
            _shownSlide = -1;
            ShowSlidePicture(_selectedSlide);
        }
        // Repainted because whether the selected word shows as selected depends on the tab.
        PaintWord(_selectedWord);
        UpdatePanel();
    }

    private void TabWords_Click(object sender, RoutedEventArgs e)
    {
        if (!_slidesTab) return;
        HideMessage();
        ShowTab(false);
        // Scrolling waits for layout, because the words view was collapsed and had no height until
        // now.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => KeepVisible(_selectedWord, jump: true)));
    }

    private void TabSlides_Click(object sender, RoutedEventArgs e)
    {
        if (_slidesTab) return;
        HideMessage();
        ShowTab(true);
    }

    // ---------- nudging ----------

    private void EarlierMore_Click(object sender, RoutedEventArgs e) => Step(-0.25);
    /// <summary>
    /// Nudges move the selected time by 0.05 s, or by 0.25 s for the outer buttons. Negative means
    /// earlier.
    /// </summary>
    private void Earlier_Click(object sender, RoutedEventArgs e) => Step(-0.05);
    private void Later_Click(object sender, RoutedEventArgs e) => Step(0.05);
    private void LaterMore_Click(object sender, RoutedEventArgs e) => Step(0.25);

    /// <summary>
    /// Previous and Next move the selection and play the newly selected item.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) => StepSelection(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => StepSelection(1);

    private void Now_Click(object sender, RoutedEventArgs e) => Now();

    private void Replay_Click(object sender, RoutedEventArgs e) => ReplaySelected();

    private void Revert_Click(object sender, RoutedEventArgs e)
    {
        // Asks HymnTimings to revert the selected item. If it moved, the item is replayed at once
        // instead of after the nudge delay.
        MoveResult r = _slidesTab ? _timings.RevertSlide(_selectedSlide) : _timings.RevertWord(_selectedWord);
        if (Handle(r)) ReplaySelected();
    }

    private void StepSelection(int direction)
    {
        // The target goes through SelectSlide or SelectWord, whose clamping keeps it within range
        // at either end.
        if (_slidesTab) SelectSlide(_selectedSlide + direction, play: true);
        else SelectWord(_selectedWord + direction, play: true);
    }

    private void Step(double delta)
    {
        MoveResult r = _slidesTab ? _timings.MoveSlide(_selectedSlide, delta) : _timings.MoveWord(_selectedWord, delta);
        // A result that was held at a limit without moving still schedules a replay, so the reader
        // hears where the item stands.
        if (Handle(r) || r.Held)
        {
            // Restart the wait on every press so a run of presses is heard once,
            // starting shortly after the last one.
            _replay.Stop();
            _replay.Start();
        }
    }

    private void Now()
    {
        // "Now" takes the player's position, so it is refused with a message until the audio has
        // opened.
        if (!_prepared)
        {
            ShowMessage(Strings.T("timing_now_needs_audio"));
            return;
        }
        double t = _media.Position.TotalSeconds;
        MoveResult r = _slidesTab ? _timings.SetSlide(_selectedSlide, t) : _timings.SetWord(_selectedWord, t);
        Handle(r);
        // Stops when refused, or when held without any movement. In every other case, including a
        // held move, the next item is selected.
        if (r.Refused || (r.Held && !r.Moved)) return;

        // It was taken where the music is, so hand the selection to the next one.
        if (_slidesTab)
        {
            // Advances without playing so the music keeps running for the next capture. The last
            // slide or word stays selected.
            if (_selectedSlide < _timings.SlideCount + 1) SelectSlide(_selectedSlide + 1, play: false);
        }
        else if (_selectedWord < _timings.WordCount)
        {
            SelectWord(_selectedWord + 1, play: false);
        }
    }

    /// <summary>
    /// Shows the result's message or clears an old one. On a move it saves, sets Changed and
    /// repaints only the current tab's view. Returns whether anything moved.
    /// </summary>
    private bool Handle(MoveResult r)
    {
        string? message = MessageFor(r);
        if (message != null) ShowMessage(message);
        else HideMessage();
        if (r.Moved)
        {
            // Each accepted move is written to the store straight away, so closing the page loses
            // nothing.
            _store.Save(_spec.Hymnal, _spec.HymnKey, _timings, _entry);
            Changed = true;
            if (_slidesTab) RefreshSlideRows();
            else PaintWord(_selectedWord);
            UpdatePanel();
            UpdateStatus();
        }
        return r.Moved;
    }

    /// <summary>
    /// Maps each MoveCode to its text. Codes not listed give null, and Handle then hides the
    /// message line. A missing neighbour word is passed as an empty string.
    /// </summary>
    private static string? MessageFor(MoveResult r) => r.Code switch
    {
        MoveCode.AfterNeighbour =>
            Strings.Format("timing_held_after_word", r.Neighbour ?? "", TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.HeldBeforeWord =>
            Strings.Format("timing_held_before_word", r.Neighbour ?? "", TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.FirstWord => Strings.T("timing_held_at_zero"),
        MoveCode.HeldAtLastSlide =>
            Strings.Format("timing_held_at_last_slide", TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.HeldAfterSlide =>
            Strings.Format("timing_held_after_slide", r.NeighbourNumber, TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.HeldBeforeSlide =>
            Strings.Format("timing_held_before_slide", r.NeighbourNumber, TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.HeldAtLastWord =>
            Strings.Format("timing_held_at_last_word", r.Neighbour ?? "", TimingCorrections.Seconds(r.NeighbourTime)),
        MoveCode.NoRoom => Strings.T("timing_no_room"),
        MoveCode.Invalid =>
            Strings.Format("timing_invalid", r.Problem?.ToString() ?? ""),
        _ => null,
    };

    private void UpdatePanel()
    {
        if (_slidesTab)
        {
            int number = _selectedSlide;
            // The upper figure is SlideCount+1 because slide numbers run from 2 to SlideCount+1.
            SelectedText.Text = Strings.Format("timing_slide_label", number, _timings.SlideCount + 1);
            SelectedTimeText.Text = TimeLine(_timings.SlideTime(number), _timings.SlideFix(number));
        }
        else
        {
            int number = _selectedWord;
            SelectedText.Text = Strings.Format("timing_word_label", _timings.Word(number), number, _timings.WordCount);
            SelectedTimeText.Text = TimeLine(_timings.WordTime(number), _timings.WordFix(number));
        }
        // The buttons are disabled at each end of the same ranges the selection is clamped to.
        PreviousButton.IsEnabled = _slidesTab ? _selectedSlide > 2 : _selectedWord > 1;
        NextButton.IsEnabled = _slidesTab ? _selectedSlide < _timings.SlideCount + 1 : _selectedWord < _timings.WordCount;
    }

    private static string TimeLine(double t, TimingFix? fix)
    {
        // An unmoved item shows its time alone. A moved one also shows its earlier time, plus By's
        // text when By is set.
        if (fix == null) return Strings.Format("timing_time", TimingCorrections.Seconds(t));
        string line = Strings.Format("timing_time_moved", TimingCorrections.Seconds(t), TimingCorrections.Seconds(fix.Was));
        return fix.By == null ? line : line + Strings.Format("timing_moved_by", fix.By);
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessageText.Visibility = Visibility.Collapsed;

    private void UpdateStatus()
    {
        // Collects one line for each condition present, and hides the status block when there are
        // none.
        var lines = new List<string>();
        int moved = _timings.WordFixes.Count + _timings.SlideFixes.Count;
        if (moved > 0) lines.Add(Strings.Format("timing_moved_count", moved));
        if (_timings.SetAside.Count > 0) lines.Add(Strings.Format("timing_set_aside", _timings.SetAside.Count));
        if (_closedHymn) lines.Add(Strings.T("timing_status_closed"));
        // SentId 0 means nothing has been sent. Otherwise the fixes are fingerprinted as SendAsync
        // did: a match shows the send date in the page's culture, a difference says there are
        // unsent changes.
        if (_entry.SentId != 0)
        {
            string now = TimingFixStore.Fingerprint(_timings.WordFixes, _timings.SlideFixes, _entry.Checked);
            lines.Add(now == _entry.SentHash
                ? Strings.Format("timing_sent_on",
                    DateTimeOffset.FromUnixTimeMilliseconds(_entry.SentAt).LocalDateTime.ToString("d", Culture))
                : Strings.T("timing_unsent"));
        }
        switch (_audioState)
        {
            case AudioState.Loading: lines.Add(Strings.T("timing_audio_loading")); break;
            case AudioState.None: lines.Add(Strings.T("timing_audio_none")); break;
            case AudioState.Error: lines.Add(Strings.T("timing_audio_error")); break;
            // While Ready, a line is added only when the fallback file is playing.
            default: if (_usingFallback) lines.Add(Strings.T("timing_audio_fallback")); break;
        }
        StatusText.Text = string.Join("\n", lines);
        StatusText.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Uses the app's chosen language for dates, or the system culture when that name is not a
    /// known culture.
    /// </summary>
    private static System.Globalization.CultureInfo Culture
    {
        get
        {
            try { return System.Globalization.CultureInfo.GetCultureInfo(Strings.Language); }
            catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.CurrentCulture; }
        }
    }

    // ---------- keyboard ----------

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed with any modifier pass through untouched.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            // This handler runs in the preview phase, so marking the key handled keeps it from
            // also acting on the focused button or slider.
            case Key.Space: TogglePlay(); e.Handled = true; break;
            case Key.Left: StepSelection(-1); e.Handled = true; break;
            case Key.Right: StepSelection(1); e.Handled = true; break;
            case Key.Enter: Now(); e.Handled = true; break;
        }
    }

    // ---------- audio ----------

    private async Task PreparePlayerAsync()
    {
        // Tries the sources in order: the AudioHq file if it exists, then the remote file cached
        // in the temp folder, then the fallback file.
        string? source = null;
        if (_spec.AudioHq.Length > 0 && File.Exists(_spec.AudioHq))
        {
            source = _spec.AudioHq;
        }
        else if (_spec.AudioRemote.Length > 0)
        {
            // The cache name is the URL path with its slashes turned into dashes. For example,
            // /audio/h/12.mp3 becomes audio-h-12.mp3 in the stream folder, so a later visit skips
            // the download.
            string cached = Path.Combine(Path.GetTempPath(), "OtrosHimnariosAdventistas", "stream",
                new Uri(_spec.AudioRemote).AbsolutePath.TrimStart('/').Replace('/', '-'));
            try
            {
                if (!File.Exists(cached))
                    await DownloadService.DownloadFileAsync(_spec.AudioRemote, cached, null, _leaving.Token);
                // Any failure while downloading leaves source null, so the fallback is tried next.
                source = cached;
            }
            catch (Exception)
            {
            }
        }
        // The page may have closed during the download, and then nothing more is done.
        if (_left) return;
        if (source == null && _spec.AudioFallback.Length > 0 && File.Exists(_spec.AudioFallback))
        {
            source = _spec.AudioFallback;
            _usingFallback = true;
        }
        // With no source at all, Play is disabled and the status explains it.
        if (source == null)
        {
            _audioState = AudioState.None;
            PlayButton.IsEnabled = false;
            UpdateStatus();
            return;
        }
        try
        {
            _audioState = AudioState.Loading;
            // Open only starts loading; OnMediaOpened or OnMediaFailed finishes the work. Pause
            // straight after keeps the player still until a window is asked for.
            _media.Open(new Uri(source, UriKind.Absolute));
            _media.Pause();
        }
        catch (Exception)
        {
            OnMediaFailed();
        }
        UpdateStatus();
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        // Ignored after leaving, when the player has already been closed.
        if (_left) return;
        _prepared = true;
        _audioState = AudioState.Ready;
        // The range is set under _settingSeek so it is not taken for a user seek. A missing or
        // sub-second duration gives a maximum of 1.
        _settingSeek = true;
        SeekSlider.Maximum = _media.NaturalDuration.HasTimeSpan
            ? Math.Max(1, _media.NaturalDuration.TimeSpan.TotalSeconds) : 1;
        SeekSlider.IsEnabled = true;
        _settingSeek = false;
        UpdateStatus();
        // A window asked for while loading, for example by clicking a word at once, is played now.
        if (_pendingWindow != null)
        {
            var window = _pendingWindow;
            _pendingWindow = null;
            PlayWindow(window);
        }
    }

    private void OnMediaFailed()
    {
        // Play is disabled, and later play requests are dropped because PlayWindow checks the
        // Error state.
        _prepared = false;
        _playing = false;
        _audioState = AudioState.Error;
        PlayButton.IsEnabled = false;
        UpdateStatus();
        UpdatePlayIcon();
    }

    /// <summary>Plays from the start of one window and pauses at its end. Until
    /// the audio is ready the window is kept and played once it opens.</summary>
    private void PlayWindow(double[] window)
    {
        // With no usable audio the request is dropped, and the status line already says why.
        if (_audioState is AudioState.Error or AudioState.None) return;
        if (!_prepared)
        {
            _pendingWindow = window;
            return;
        }
        // window[0] is the start and window[1] the end, both in seconds. Tick pauses once the
        // position reaches the end.
        _windowEnd = window[1];
        _media.Position = TimeSpan.FromSeconds(window[0]);
        _media.Play();
        _playing = true;
        StartTicking();
        UpdatePlayIcon();
    }

    private void ReplaySelected()
    {
        // Stops any replay still waiting, so a button press and a finished delay do not play the
        // item twice.
        _replay.Stop();
        PlayWindow(_slidesTab ? _timings.PlayWindowForSlide(_selectedSlide) : _timings.PlayWindowForWord(_selectedWord));
    }

    private void Play_Click(object sender, RoutedEventArgs e) => TogglePlay();

    /// <summary>Plays or pauses from where the reader is.</summary>
    private void TogglePlay()
    {
        if (!_prepared) return;
        _replay.Stop();
        // Clears any window so free play is not cut off at the end of the last replayed item.
        _windowEnd = -1;
        if (_playing)
        {
            _media.Pause();
            _playing = false;
        }
        else
        {
            _media.Play();
            _playing = true;
            StartTicking();
        }
        UpdatePlayIcon();
    }

    private void StartTicking()
    {
        if (!_tick.IsEnabled) _tick.Start();
    }

    /// <summary>
    /// Shows one of two icon-font glyphs, chosen by _playing.
    /// </summary>
    private void UpdatePlayIcon() => PlayButton.Content = _playing ? "\uE769" : "\uE768";

    private void Tick()
    {
        // Stops itself when the audio is gone or the page has closed.
        if (!_prepared || _left) { _tick.Stop(); return; }
        double t = _media.Position.TotalSeconds;
        if (!_userSeeking)
        {
            _settingSeek = true;
            // Capped at Maximum to keep the value within the slider's range.
            SeekSlider.Value = Math.Min(SeekSlider.Maximum, t);
            _settingSeek = false;
            PositionText.Text = TimingCorrections.Clock(t);
        }
        LightWord(_timings.WordAt(t));
        if (_slidesTab) ShowSlidePicture(_timings.SlideAt(t));
        // _windowEnd above zero marks a window. The position is checked every 25 ms, so the pause
        // can come up to one tick after the end.
        if (_playing && _windowEnd > 0 && t >= _windowEnd)
        {
            _media.Pause();
            _playing = false;
            _windowEnd = -1;
            UpdatePlayIcon();
        }
        // The timer stops once paused, so an idle page does no timed work.
        if (!_playing) _tick.Stop();
    }

    private void Seek_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => _userSeeking = true;

    private void Seek_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Seeks only when the drag ends, not on every move of the thumb.
        _userSeeking = false;
        SeekTo(SeekSlider.Value);
    }

    private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // During a drag only the clock text follows the thumb.
        if (_settingSeek || !_userSeeking) return;
        PositionText.Text = TimingCorrections.Clock(e.NewValue);
    }

    private void Seek_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // When a release ends a drag, _userSeeking is still set here and DragCompleted does the
        // seek. A plain click on the track seeks here instead.
        if (_userSeeking) return;
        SeekTo(SeekSlider.Value);
    }

    private void SeekTo(double seconds)
    {
        if (!_prepared) return;
        // Cancels any window, so a seek always leads to free play.
        _windowEnd = -1;
        _media.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        PositionText.Text = TimingCorrections.Clock(seconds);
        LightWord(_timings.WordAt(seconds));
        // When paused, the queued Tick shows the new position and then stops the timer again.
        StartTicking();
        // Show where it landed even when playback is paused.
        if (!_playing) Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background, new Action(Tick));
    }

    // ---------- menu: sending, marking and undoing ----------

    private bool CanSend => _spec.Sendable && !_closedHymn;

    /// <summary>
    /// Builds a new menu each time, so its items reflect the current _sending, Checked and closed
    /// state.
    /// </summary>
    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = MenuButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = (Brush)FindResource("CardBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
        };
        // Send and the checked toggle appear only when CanSend holds. Undo and help appear every
        // time.
        if (CanSend)
        {
            var send = new MenuItem { Header = Strings.T("timing_menu_send"), IsEnabled = !_sending };
            send.Click += (_, _) => StartSend();
            menu.Items.Add(send);
            var checkedOnly = new MenuItem
            {
                Header = Strings.T("timing_menu_checked"),
                IsCheckable = true,
                IsChecked = _entry.Checked,
            };
            checkedOnly.Click += (_, _) => ToggleChecked();
            menu.Items.Add(checkedOnly);
        }
        var undo = new MenuItem { Header = Strings.T("timing_menu_undo_all") };
        undo.Click += (_, _) => AskUndoAll();
        menu.Items.Add(undo);
        var help = new MenuItem { Header = Strings.T("timing_menu_help") };
        help.Click += (_, _) => Host.Info(Strings.T("timing_menu_help"), Strings.T("timing_help_text"));
        menu.Items.Add(help);
        MenuButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>Ticking a hymn as okay is separate from sending corrections, so
    /// someone can say an edition is right without having moved anything.</summary>
    private void ToggleChecked()
    {
        // Saved at once. Checked is part of the send fingerprint, so toggling it after a send
        // makes the status read as unsent.
        _entry.Checked = !_entry.Checked;
        _store.Save(_spec.Hymnal, _spec.HymnKey, _timings, _entry);
        UpdateStatus();
    }

    private void AskUndoAll()
    {
        if (!ListDialogs.Ask(Host, Strings.T("timing_menu_undo_all"),
                Strings.T("timing_undo_all_confirm"), Strings.T("timing_undo_all_ok"), Strings.T("timing_cancel")))
            return;
        // Every word is repainted afterwards, since any of them may have carried a fix.
        _timings.RevertAll();
        _store.Save(_spec.Hymnal, _spec.HymnKey, _timings, _entry);
        Changed = true;
        for (int i = 1; i <= _wordRuns.Count; i++) PaintWord(i);
        RefreshSlideRows();
        HideMessage();
        UpdatePanel();
        UpdateStatus();
    }

    private async Task AskWhetherClosedAsync()
    {
        // Only sendable hymns ask the server.
        if (!_spec.Sendable) return;
        // null means the server could not be reached, which is treated as open
        // rather than hiding Send from someone who may well be able to.
        if (await TimingCorrections.IsClosedAsync(_spec, _leaving.Token) == true && !_left)
            MarkClosed();
    }

    private void MarkClosed()
    {
        // Send disappears through CanSend the next time the menu is built.
        _closedHymn = true;
        UpdateStatus();
    }

    private void StartSend()
    {
        // Refuses only when there are no fixes and the hymn is not checked. A checked hymn with no
        // fixes is sent as a confirmation on its own.
        int count = _timings.WordFixes.Count + _timings.SlideFixes.Count;
        if (count == 0 && !_entry.Checked)
        {
            Host.Info(Strings.T("timing_send_title"), Strings.T("timing_nothing_to_send"));
            return;
        }
        // The edition is the number followed by the upper-case version; for example, 12 and "b"
        // give "12B".
        string edition = _spec.Number + _spec.Version.ToUpperInvariant();
        string message = count > 0
            ? Strings.Format("timing_send_confirm", count, edition)
            : Strings.Format("timing_send_checked_only", edition);
        // Null means the dialog was cancelled, and nothing is sent.
        string? comment = AskComment(message);
        if (comment != null) _ = SendAsync(comment);
    }

    private string? AskComment(string message)
    {
        // Returns the typed text on Send, which may be empty, or null on Cancel or when the dialog
        // is closed. The comment is limited to 500 characters.
        Window dialog = ListDialogs.NewDialog(Host, Strings.T("timing_send_title"), 460);
        var box = new TextBox
        {
            MaxLength = 500,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinLines = 3,
            MaxLines = 6,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6),
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttons.Children.Add(ListDialogs.DialogButton(Strings.T("timing_cancel"), false, (_, _) => dialog.DialogResult = false));
        buttons.Children.Add(ListDialogs.DialogButton(Strings.T("timing_send_ok_button"), true, (_, _) => dialog.DialogResult = true));
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(ListDialogs.Heading(Strings.T("timing_send_title")));
        panel.Children.Add(new TextBlock { Text = message, Style = (Style)FindResource("BodyText"), Margin = new Thickness(0, 4, 0, 12) });
        panel.Children.Add(new TextBlock { Text = Strings.T("timing_send_comment_hint"), Style = (Style)FindResource("Caption") });
        panel.Children.Add(box);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => box.Focus();
        return dialog.ShowDialog() == true ? box.Text : null;
    }

    private async Task SendAsync(string comment)
    {
        // Set first so the menu shows Send disabled while the request is out.
        _sending = true;
        // The fingerprint is taken before awaiting, so the stored hash matches what was sent even
        // if the reader moves something meanwhile.
        string fingerprint = TimingFixStore.Fingerprint(_timings.WordFixes, _timings.SlideFixes, _entry.Checked);
        string hymnal = _spec.Hymnal;
        string key = _spec.HymnKey;
        TimingSendAnswer answer = await TimingCorrections.SendAsync(_spec, _timings, _entry.Checked, comment, _deviceId);
        _sending = false;
        if (answer.Status == "ok")
        {
            // Remember the last thing that went out, and against which changes,
            // so starting this edition later can say it is already taken care of.
            var stored = _store.Load(hymnal, key);
            // A SentId of 0 would read as never sent, so a missing id is stored as 1.
            stored.SentId = answer.Id > 0 ? answer.Id : 1;
            stored.SentAt = Donor.NowMs();
            stored.SentHash = fingerprint;
            // Written to the store and copied into _entry, so UpdateStatus reports the send. The
            // record is saved even if the page closed during the request.
            _store.Write(hymnal, key, stored);
            _entry.SentId = stored.SentId;
            _entry.SentAt = stored.SentAt;
            _entry.SentHash = fingerprint;
        }
        if (_left) return;
        if (answer.Status == "closed") MarkClosed();
        UpdateStatus();
        // Each known status has its own message. Any other status shows the general error.
        Host.Info(Strings.T("timing_send_title"), Strings.T(answer.Status switch
        {
            "ok" => "timing_send_done",
            "closed" => "timing_closed",
            "offline" => "timing_send_offline",
            "rate" => "timing_send_rate",
            _ => "timing_send_error",
        }));
    }
}
