/*
 * Shows one hymn's text, either a stanza at a time as animated slides or the whole hymn in a
 * scroll, over a plain colour or a shuffled picture backdrop under a tinted veil. LoadHymn resets
 * the guide state and calls LoadConfigurations, which rebuilds the pagination through
 * EnsureLayout, restyles the text, sets up the backdrop and the menu controls, and ends in
 * InitViewerHelper, which builds a KaraokeEngine from the repository's word timings. A 40 ms
 * dispatcher timer runs Tick, which reads a clock from the shared audio player, or from a local
 * stopwatch in slide-alone mode, to move the progress bar, advance slides and highlight the sung
 * word. Player events arrive through Broadcast and are replayed on the dispatcher, and Release
 * detaches from the shared player, donor and projector events and stops both timers. The
 * _loadingUi flag is raised while the code itself writes control values, so the controls' handlers
 * do not write those values back into the settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

public partial class TextViewer : UserControl, IHymnViewer
{
    // Decoded backgrounds are shared by every viewer instance, so returning to a
    // hymn shows the same pictures without decoding them again.
    private static readonly ConcurrentDictionary<string, BitmapImage> Bitmaps = new();

    /// <summary>
    /// Repository, settings and local files come from the static AppServices holder, and the player
    /// from AudioPlayer.Instance, so every viewer instance reads and writes the same objects.
    /// </summary>
    private readonly HymnRepository _repo = AppServices.Repository;
    private readonly AppSettings _settings = AppServices.Settings;
    private readonly LocalFiles _files = AppServices.Files;
    private readonly AudioPlayer _player = AudioPlayer.Instance;
    /// <summary>
    /// Built per viewer over the shared settings; RefreshFavoriteAndPlaylist asks it whether the
    /// hymn is in any list besides favorites.
    /// </summary>
    private readonly UserListsStore _lists = new(AppServices.Settings);
    /// <summary>
    /// Picks the picture index and the veil colour for each verse key through OnVerse; Start and
    /// SetTitle prepare it each time ShowBackdrop runs.
    /// </summary>
    private readonly BackdropModel _backdrop = new();

    /// <summary>
    /// The hymn on screen, replaced by LoadHymn whenever the viewer moves to another hymn.
    /// </summary>
    private Himno _hymn;
    /// <summary>
    /// Null when the hymn has no timings, the audio is instrumental, or the timings did not yield
    /// any stanzas; when built, _timesAvailable takes its IsConsistent value.
    /// </summary>
    private KaraokeEngine? _engine;
    /// <summary>
    /// True only when the engine exists and reports consistent timings; it decides whether the
    /// automatic, guide and slide-alone buttons are shown.
    /// </summary>
    private bool _timesAvailable;
    private string _audioType = "Cantado";
    private string _playMode = "Single";   // Single | Random | Sequential
    /// <summary>
    /// Splits the stanzas into the units shown one per slide; _currentUnit indexes into it, -1
    /// meaning the title.
    /// </summary>
    private StageLayout _layout;
    /// <summary>
    /// Starts null, so the first EnsureLayout call always rebuilds; compared by reference to tell a
    /// new hymn from a change of mode on the same hymn.
    /// </summary>
    private Himno _layoutHymn = null!;
    /// <summary>
    /// Raised by each animated slide so that a late Completed handler can tell whether a newer
    /// slide has started since.
    /// </summary>
    private int _slideCount;
    /// <summary>
    /// Mirrors the read-mode setting: true for a stanza at a time, false for the full scrolling
    /// text.
    /// </summary>
    private bool _horizontalReadMode = true;
    private bool _horizontalSwipe = true;

    // --- Automatic slide / guide state.
    private int _currentUnit = -1;
    /// <summary>
    /// The value -2 differs from the -1 used when the guide is off, so after a reset the next Tick
    /// always sees a change and redraws.
    /// </summary>
    private int _lastWord = -2;
    /// <summary>
    /// True while Tick drives slides and highlights; with automatic slide on, manual stanza moves,
    /// the option toggles and opening the menu are refused meanwhile.
    /// </summary>
    private bool _autoRunning;
    /// <summary>
    /// In slide-alone mode no audio plays: the clock is _aloneOffsetMs plus the stopwatch's elapsed
    /// time, so seeking only resets the offset and restarts the stopwatch.
    /// </summary>
    private bool _slideAlone;
    private double _aloneOffsetMs;
    private readonly Stopwatch _aloneClock = new();

    /// <summary>
    /// True while the progress thumb is dragged; Tick then leaves the bar alone so the thumb does
    /// not jump back under the pointer.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Loaded can fire again when the control is re-added; _loaded makes the first load run once,
    /// and _released, set once by Release, stops a late load or search event.
    /// </summary>
    private bool _loaded;
    private bool _released;
    /// <summary>
    /// Starts true so value handlers raised before the first LoadConfigurations returns do nothing.
    /// </summary>
    private bool _loadingUi = true;

    // --- Background state (shared by both read modes).
    private List<string> _pool = [];
    /// <summary>
    /// The value -2 means no stanza yet; it differs from the -1 of the title, so the first
    /// RenderStanza after ShowBackdrop in stanza mode with no match moves the picture on.
    /// </summary>
    private int _backdropStanza = -2;
    /// <summary>
    /// The value -1 means no picture shown yet, which makes ShowPicture put the first frame
    /// straight on the front image without a fade.
    /// </summary>
    private int _shownPicture = -1;
    /// <summary>
    /// Set as the veil layer's background in the constructor; its colour is set and animated in
    /// place instead of swapping brushes.
    /// </summary>
    private readonly SolidColorBrush _veilBrush = new(Colors.Transparent);
    private bool _showingBackdrop;
    /// <summary>
    /// Tells which of the two image layers holds the visible frame; ShowPicture flips it after each
    /// dissolve.
    /// </summary>
    private bool _frontIsNext;
    /// <summary>
    /// The veil colour packed as 0xRRGGBB; PaintVeil takes its three low bytes as red, green and
    /// blue.
    /// </summary>
    private int _veilRgb;
    private int _veilPercent;
    /// <summary>
    /// Keeps StartDrift from restarting the running animations on each settings change.
    /// </summary>
    private bool _drifting;

    // --- Slide drag state.
    private Point _dragStart;
    private bool _dragging;
    private DateTime _dragStartedAt;

    /// <summary>
    /// At 40 ms the clock, slides and highlight are refreshed about 25 times a second.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Hides the toolbar and audio bar once; its interval is set per hymn in StartChromeTimer.
    /// </summary>
    private readonly DispatcherTimer _chromeTimer = new();
    private bool _chromeVisible = true;

    /// <summary>
    /// Wires every event once here; the hymn itself is only shown when Loaded fires, because sizes
    /// and the host window are known by then.
    /// </summary>
    public TextViewer(Himno hymn)
    {
        _hymn = hymn;
        // A provisional non-adapted layout; EnsureLayout replaces it in LoadConfigurations because
        // _layoutHymn is still null.
        _layout = new StageLayout(hymn.Estrofas, false);
        InitializeComponent();
        Search.Chosen += GoToHymn;
        Search.Dismissed += OnSearchDismissed;
        // Handled in the preview phase, so a click anywhere outside the search panel closes it
        // before the clicked control reacts.
        PreviewMouseDown += CloseSearchOnClickElsewhere;
        VeilLayer.Background = _veilBrush;
        _audioType = _settings.DefaultAudioType;
        _playMode = _settings.DefaultPlayMode;

        _tick.Tick += (_, _) => Tick();
        // Hides the chrome only once per start, and not while the side menu or search panel is
        // open, since those need the bars.
        _chromeTimer.Tick += (_, _) =>
        {
            _chromeTimer.Stop();
            if (_chromeVisible && SideMenu.Visibility != Visibility.Visible && !Search.IsOpen)
                SetChromeVisible(false);
        };

        Loaded += (_, _) =>
        {
            if (_loaded || _released) return;       // a request can be outlived by its viewer
            _loaded = true;
            // A viewer loaded behind the current one takes no keyboard focus.
            if (Navigation.Main?.ViewerInBackground != true) Focus();
            FullScreenButton.Content = IsFullScreen ? "\uE73F" : "\uE740";
            LoadHymn(_hymn);
            OnProjectorChanged();
        };

        // 700 stands in for the stage height until the stage has a measured size; the SizeChanged
        // handler below updates the credit with the real height.
        DonorUi.UpdateCredit(CreditText, 700);
        StageSurface.SizeChanged += (_, _) =>
            DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight);
        SizeChanged += (_, _) => ApplyChromeLayout();
        AudioBar.SizeChanged += (_, _) => ApplyChromeLayout();

        DonorUi.Changed += OnDonorChanged;
        Projector.Changed += OnProjectorChanged;
        // The stanza text is kept 64 px narrower than its host, and never below 200: a 1000 px
        // host gives 936, a 150 px host gives 200.
        StanzaHost.SizeChanged += (_, _) =>
        {
            StanzaText.Width = Math.Max(200, StanzaHost.ActualWidth - 64);
            ApplyStanzaSize();
        };
        // The player is shared, so this subscription must be undone in Release, or a closed viewer
        // would keep reacting to playback.
        _player.Broadcast += OnAudioBroadcast;
    }

    /// <summary>The element the projector mirrors.</summary>
    public FrameworkElement Stage => StageSurface;

    /// <summary>
    /// Called by the navigator once this viewer is no longer the current one: it
    /// detaches from the shared player, donor and projector events, stops its
    /// timers and withdraws the screen-keep request.
    /// </summary>
    public void Release()
    {
        // Safe to call twice: the second call returns at once.
        if (_released) return;
        _released = true;
        Search.Close();
        _player.Broadcast -= OnAudioBroadcast;
        DonorUi.Changed -= OnDonorChanged;
        Projector.Changed -= OnProjectorChanged;
        _tick.Stop();
        _chromeTimer.Stop();
        ScreenKeeper.Keep(false);
    }

    /// <summary>
    /// Falls back to the application's main window while the control is not yet in a window.
    /// </summary>
    private Window? HostWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;
    private static bool IsFullScreen => Navigation.Main?.IsFullScreen ?? false;

    // --- Projector: while it is open the controls stay visible and the stage is
    // laid out as a preview of what is projected.

    private static bool PreviewLayout => Projector.IsOpen;

    /// <summary>
    /// When the projector opens the chrome is forced visible; SetChromeVisible already reapplies
    /// the layout, so ApplyChromeLayout runs directly only when the chrome was already shown or the
    /// projector closed.
    /// </summary>
    private void OnProjectorChanged()
    {
        Projector.UpdateButtons(ProjectorButton, BlankButton);
        if (PreviewLayout)
        {
            if (!_chromeVisible) SetChromeVisible(true);
            else ApplyChromeLayout();
        }
        else ApplyChromeLayout();
    }

    private void ProjectorButton_Click(object sender, RoutedEventArgs e)
    {
        Projector.Toggle(ProjectorButton, Toast);
    }

    private void ProjectorButton_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the right click goes no further than choosing the screen.
        e.Handled = true;
        Projector.ChooseScreen(ProjectorButton);
    }

    private void BlankButton_Click(object sender, RoutedEventArgs e) => Projector.ToggleBlank();

    private void OnDonorChanged()
    {
        // Dispatcher.Invoke runs the refresh on the viewer's thread whatever thread raised the
        // donor event; the loading flag keeps the slider and check boxes from writing their own
        // values back.
        Dispatcher.Invoke(() =>
        {
            DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight > 0 ? StageSurface.ActualHeight : 700);
            _loadingUi = true;
            BackdropVeilSlider.Value = _settings.BackdropVeil;
            BackdropVeilLabel.Text = VeilLabel(_settings.BackdropVeil);
            BackdropColorsCheck.IsChecked = _settings.BackdropColors;
            BackdropDriftCheck.IsChecked = _settings.BackdropDrift;
            BackdropPerVerseCheck.IsChecked = _settings.BackdropPerVerse;
            _loadingUi = false;
            MarkDonorOptions();
            ApplyBackdropSettings();
        });
    }

    // ------------------------------------------------------------------
    // Hymn loading.
    // ------------------------------------------------------------------

    private void LoadHymn(Himno hymn)
    {
        // The unit is reset to -1 before LoadConfigurations, so EnsureLayout sees a new hymn and
        // the text opens on the title, and the word and slide-alone state are cleared.
        _hymn = hymn;
        _currentUnit = -1;
        _lastWord = -2;
        _slideAlone = false;
        _aloneClock.Reset();
        ToolbarTitle.Text = hymn.Titulo;
        HostWindow.Title = hymn.Titulo;
        LoadConfigurations();
        RefreshFavoriteAndPlaylist();
        RefreshPlayerState();
        StartChromeTimer();
    }

    /// <summary>
    /// Reads every display setting and rebuilds the text, backdrop, buttons and menu to match; the
    /// colour, mode and preset handlers call it again after changing a setting.
    /// </summary>
    private void LoadConfigurations()
    {
        _loadingUi = true;
        _horizontalReadMode = _settings.DefaultReadMode == "Horizontal";
        _horizontalSwipe = _settings.DefaultTextSlideMode == "Horizontal";
        // Runs before rendering, because RenderStanza indexes into the layout it builds.
        EnsureLayout();

        var brush = ColorUtil.Brush(_settings.TextColor);
        int size = _settings.TextSize;
        // The shadow is shared by the stanza text and the full text; with shadows off both get no
        // effect.
        Effect? shadow = _settings.ActiveTextShadow
            ? new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 6,
                Direction = 315,
                Color = ColorUtil.FromArgb(_settings.BorderColor),
                Opacity = 1,
            }
            : null;
        StanzaText.Foreground = brush;
        StanzaText.Effect = shadow;
        StanzaText.Width = Math.Max(200, StanzaHost.ActualWidth - 64);
        ApplyStanzaSize();
        VerticalText.FontSize = size;
        VerticalText.Foreground = brush;
        VerticalText.Effect = shadow;

        if (_horizontalReadMode)
        {
            StanzaHost.Visibility = Visibility.Visible;
            VerticalScroller.Visibility = Visibility.Collapsed;
            // Highlight -1 draws the current unit without any guide colour.
            RenderStanza(_currentUnit, -1);
        }
        else
        {
            StanzaHost.Visibility = Visibility.Collapsed;
            VerticalScroller.Visibility = Visibility.Visible;
            RenderVertical(-1);
        }

        // Under a picture the base layer is black, so the backdrop never shows the colour setting
        // through gaps.
        if (_settings.DefaultBackgroundType == "Image")
        {
            BackgroundLayer.Background = Brushes.Black;
            ShowBackdrop();
        }
        else
        {
            HideBackdrop();
            BackgroundLayer.Background = ColorUtil.Brush(_settings.BackgroundColor);
        }

        PlayModeButton.Content = _playMode switch
        {
            "Random" => "\uE8B1",
            "Sequential" => "\uE8EE",
            _ => "\uE8ED",
        };
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        // One glyph marks audio of the current type already on disk, the other one not yet
        // downloaded.
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";

        TextFitCheck.IsChecked = _settings.TextFit;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        ShadowCheck.IsChecked = _settings.ActiveTextShadow;
        MenuShadowColor.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        RadioBackgroundImage.IsChecked = _settings.DefaultBackgroundType == "Image";
        // The two radios mirror each other, so exactly one is checked.
        RadioBackgroundColor.IsChecked = RadioBackgroundImage.IsChecked != true;
        MenuBackgroundColor.Visibility =
            RadioBackgroundColor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropMenuRows.Visibility =
            RadioBackgroundImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilLabel.Text = VeilLabel(_settings.BackdropVeil);
        BackdropColorsCheck.IsChecked = _settings.BackdropColors;
        BackdropDriftCheck.IsChecked = _settings.BackdropDrift;
        BackdropPerVerseCheck.IsChecked = _settings.BackdropPerVerse;
        RadioReadStanza.IsChecked = _horizontalReadMode;
        RadioReadFull.IsChecked = !_horizontalReadMode;
        TransitionGroup.Visibility = _horizontalReadMode ? Visibility.Visible : Visibility.Collapsed;
        StanzaModeGroup.Visibility = _horizontalReadMode ? Visibility.Visible : Visibility.Collapsed;
        RadioStanzaAdapted.IsChecked = StanzaScreens.IsAdapted(_settings.StanzaMode);
        RadioStanzaNormal.IsChecked = RadioStanzaAdapted.IsChecked != true;
        RadioTransitionHorizontal.IsChecked = _horizontalSwipe;
        RadioTransitionVertical.IsChecked = !_horizontalSwipe;
        MenuCopyLink.Visibility = Sharing.CanCopyLink ? Visibility.Visible : Visibility.Collapsed;
        bool images = _settings.Hymnal.HasImages;
        MenuSlidesHymnal.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
        MenuNotesHymnal.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
        AudioTypeButton.Visibility = _settings.Hymnal.HasType("Instrumental")
            ? Visibility.Visible : Visibility.Collapsed;
        // The old-hymnal entry is shown only when the hymn has a Nuevo value, and then names it.
        MenuOldHymnal.Visibility = _hymn.Nuevo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MenuOldHymnal.Content = _hymn.Nuevo.Length > 0
            ? Strings.Format("old_label_number", _hymn.Nuevo) : Strings.T("old_label");

        // InitViewerHelper runs after the controls are set, and the chips are built last because
        // their labels depend on the read mode chosen above.
        MarkDonorOptions();
        InitViewerHelper();
        BuildStanzaChips();
        _loadingUi = false;
    }

    /// <summary>
    /// In stanza mode the labels are T for the title, then Coro for a stanza beginning with Coro:
    /// or Côro: after leading spaces, else a running number that skips choruses: verse, chorus,
    /// verse gives T, 1, Coro, 2.
    /// </summary>
    private void BuildStanzaChips()
    {
        var labels = new List<string>();
        // In full read mode no labels are added, so the chip row is hidden.
        if (_horizontalReadMode)
        {
            labels.Add("T");
            int number = 0;
            foreach (string stanza in _hymn.Estrofas)
            {
                string trimmed = stanza.TrimStart();
                labels.Add(trimmed.StartsWith("Coro:", StringComparison.Ordinal)
                    || trimmed.StartsWith("Côro:", StringComparison.Ordinal) ? "Coro" : ++number + "");
            }
        }
        // The callback value minus one is the stanza, so the title chip at 0 asks for stanza -1.
        Chips.Build(StanzaChips, labels, chip => GoToStanza(chip - 1));
        StanzaChips.Visibility = labels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectStanzaChip();
    }

    private void SelectStanzaChip()
    {
        // The title or any out-of-range stanza selects chip 0; stanza 2 selects chip 3, matching
        // the T offset in BuildStanzaChips.
        Chips.Select(StanzaChips, CurrentStanza < 0 || CurrentStanza >= _hymn.Estrofas.Count
            ? 0 : CurrentStanza + 1);
    }

    private int CurrentStanza => _layout.StanzaOf(_currentUnit);

    private void GoToStanza(int stanza)
    {
        // The move is refused while automatic slide runs; otherwise the swipe direction follows
        // the unit order, forward when the target comes later.
        int unit = _layout.FirstUnitOf(stanza);
        if (_autoRunning && _settings.AutomaticSlideOn)
            Toast.Show(Strings.T("disabled_options_txt"));
        else if (unit != _currentUnit)
            ShowStanza(unit, unit > _currentUnit ? 1 : -1, animate: true);
        // Reselected even when refused, so the chips go back to the stanza actually shown.
        SelectStanzaChip();
    }

    // --- Stanza pagination. ---

    private void EnsureLayout()
    {
        // Adapted pagination applies only in stanza mode; the layout is rebuilt only when the hymn
        // or the adapted flag changed.
        bool adapted = _horizontalReadMode && StanzaScreens.IsAdapted(_settings.StanzaMode);
        if (ReferenceEquals(_layoutHymn, _hymn) && _layout.Adapted == adapted) return;

        // The previous layout is kept only for the same hymn, so a mode change can carry the
        // position over; a new hymn keeps the -1 set by LoadHymn.
        var previous = ReferenceEquals(_layoutHymn, _hymn) ? _layout : null;
        _layout = new StageLayout(_hymn.Estrofas, adapted);
        _layoutHymn = _hymn;
        if (previous == null || _currentUnit < 0) return;
        int stanza = previous.StanzaOf(_currentUnit);
        // The position is kept on the unit that holds the last highlighted word when that unit is
        // still in the same stanza, else on the stanza's first unit: say the old unit 4 sat in
        // stanza 2 and word 37 now lies in unit 6 of stanza 2, the result is 6.
        int overlap = _lastWord >= 0 ? _layout.UnitOfWord(_lastWord) : -1;
        _currentUnit = overlap >= 0 && _layout.StanzaOf(overlap) == stanza
            ? overlap : _layout.FirstUnitOf(stanza);
    }

    public void ApplyStanzaMode()
    {
        // Public entry point for a stanza-mode change; it does nothing before the first load or
        // after Release.
        if (_released || !_loaded) return;
        EnsureLayout();
        _loadingUi = true;
        RadioStanzaAdapted.IsChecked = StanzaScreens.IsAdapted(_settings.StanzaMode);
        RadioStanzaNormal.IsChecked = RadioStanzaAdapted.IsChecked != true;
        _loadingUi = false;
        if (!_horizontalReadMode) return;
        ApplyStanzaSize();
        // The highlight is kept only while the guide is running.
        RenderStanza(_currentUnit, _autoRunning ? _lastWord : -1);
    }

    // --- Backgrounds. ---

    private static string VeilLabel(int percent) =>
        DonorUi.Mark(Strings.Format("backdrop_veil_menu", percent), !DonorUi.IsDonor);

    private void MarkDonorOptions()
    {
        // For non-donors the three backdrop options are labelled as locked and their rows dimmed
        // to 60 percent opacity.
        bool locked = !DonorUi.IsDonor;
        BackdropColorsCheck.Content = DonorUi.Mark(Strings.T("backdrop_colors_label"), locked);
        BackdropDriftCheck.Content = DonorUi.Mark(Strings.T("backdrop_drift_label"), locked);
        BackdropPerVerseCheck.Content = DonorUi.Mark(Strings.T("backdrop_per_verse_label"), locked);
        BackdropMenuRows.Opacity = locked ? 0.6 : 1;
    }

    private void InitViewerHelper()
    {
        // Instrumental audio never uses the timings, so a running slide alone is stopped first.
        if (_audioType == "Instrumental" && _slideAlone) StopSlideAlone();
        // The guide needs sung audio, timings in the repository, a non-empty stanza list and an
        // engine that reports them consistent; any failing step leaves _timesAvailable false.
        _timesAvailable = _audioType != "Instrumental" && _repo.HasTextTimes(_hymn);
        _engine = null;
        if (_timesAvailable)
        {
            var stanzas = _repo.GetTimesText(_hymn);
            if (stanzas is { Count: > 0 })
            {
                _engine = new KaraokeEngine(_hymn.Titulo, _hymn.Estrofas, stanzas);
                _timesAvailable = _engine.IsConsistent;
            }
            else _timesAvailable = false;
        }
        var visibility = _timesAvailable ? Visibility.Visible : Visibility.Collapsed;
        // The timing menu depends only on the repository having timings, so corrections stay
        // reachable when the engine judged them inconsistent or the audio is instrumental.
        TimingMenuGroup.Visibility = _repo.HasTextTimes(_hymn) ? Visibility.Visible : Visibility.Collapsed;
        AutoSlideButton.Visibility = visibility;
        KaraokeButton.Visibility = visibility;
        SlideAloneButton.Visibility = visibility;
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
        // The word-step buttons belong to slide alone and stay as they are while it runs.
        if (!_slideAlone)
        {
            PreviousWordButton.Visibility = Visibility.Collapsed;
            NextWordButton.Visibility = Visibility.Collapsed;
        }
        // Coming back to a hymn that kept playing: resume automatic mode, so the
        // guide is running right away.
        if (_player.IsPlayingHymn(_hymn) && _timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
            StartAutomatic();
        else if (!_slideAlone)
            StopAutomatic();
    }

    private void ShowBackdrop()
    {
        // A new shuffle each time, so the same hymn can open on other pictures.
        _pool = BackdropModel.Shuffle(AppServices.ViewerBackgroundPool());
        // The shared cache is dropped past a small cap so memory stays bounded.
        if (Bitmaps.Count > 16) Bitmaps.Clear();
        // The first pictures are decoded in the background before they are needed.
        var prefetch = _pool.Take(8).ToList();
        // Decoding runs on a pool thread; BitmapFor stores into the concurrent dictionary, so it
        // and the UI thread can fill the cache together.
        _ = Task.Run(() => { foreach (var path in prefetch) BitmapFor(path); });
        _backdrop.SetTitle(_hymn.Titulo);
        // The model is started with the pool size, which bounds the indexes ShowPicture later
        // receives.
        _backdrop.Start(_pool.Count);
        _showingBackdrop = true;
        _shownPicture = -1;
        _frontIsNext = false;
        BackgroundImage.Source = null;
        // The running animation is removed before the opacity is set, since an active animation
        // would override the local value.
        BackgroundImageNext.BeginAnimation(OpacityProperty, null);
        BackgroundImageNext.Opacity = 0;
        BackgroundImageNext.Source = null;
        BackgroundImage.Visibility = Visibility.Visible;
        BackgroundImageNext.Visibility = Visibility.Visible;
        // Records the stanza now in view, so the first RenderStanza for it does not move the
        // picture again; full read mode uses -2.
        _backdropStanza = _horizontalReadMode ? CurrentStanza : -2;
        ApplyBackdropSettings();
        // Puts the first picture and veil on screen at once.
        OnBackdropVerse();
    }

    private void HideBackdrop()
    {
        _showingBackdrop = false;
        StopDrift();
        BackgroundImage.Visibility = Visibility.Collapsed;
        BackgroundImageNext.Visibility = Visibility.Collapsed;
        BackgroundImage.Source = null;
        BackgroundImageNext.Source = null;
        // The colour animation is removed first, or it would keep painting over the transparent
        // value.
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = Colors.Transparent;
    }

    private static BitmapImage? BitmapFor(string path)
    {
        // A failed decode returns null and is not cached, so the next call for that path tries
        // again.
        if (Bitmaps.TryGetValue(path, out var cached)) return cached;
        var image = Pictures.FromFile(path, 1920);
        if (image != null) Bitmaps[path] = image;
        return image;
    }

    /// <summary>Reapplies the veil and drift settings to the backdrop on screen.</summary>
    private void ApplyBackdropSettings()
    {
        // Only the veil colour from OnVerse is used here, so the picture stays and no dissolve
        // starts; the veil jumps to the new value without a fade.
        if (!_showingBackdrop) return;
        _veilPercent = _settings.BackdropVeil;
        _veilRgb = _backdrop.OnVerse(VerseKey(), _settings.BackdropPerVerse,
            _settings.BackdropColors).Item2;
        PaintVeil(animate: false);
        // StartDrift returns at once when already drifting, so it is safe to call on each settings
        // change.
        if (_settings.BackdropDrift) StartDrift();
        else StopDrift();
    }

    /// <summary>The verse key backgrounds match against: stanza text by number, or the title.</summary>
    private string VerseKey() => _horizontalReadMode && CurrentStanza >= 0 && CurrentStanza < _hymn.Estrofas.Count
        ? _hymn.Estrofas[CurrentStanza] : _hymn.Titulo;

    /// <summary>A new verse is on screen: the background and the veil colour follow it.</summary>
    private void OnBackdropVerse()
    {
        // The veil fades only when the verse brings another colour, and ShowPicture ignores the
        // index already shown.
        if (!_showingBackdrop) return;
        var (picture, veilRgb) = _backdrop.OnVerse(VerseKey(),
            _settings.BackdropPerVerse, _settings.BackdropColors);
        if (veilRgb != _veilRgb)
        {
            _veilRgb = veilRgb;
            PaintVeil(animate: true);
        }
        ShowPicture(picture);
    }

    private void ShowPicture(int index)
    {
        // An empty pool shows nothing; the index is taken modulo the pool size.
        if (_pool.Count == 0 || index == _shownPicture) return;
        var frame = BitmapFor(_pool[index % _pool.Count])!;
        bool first = _shownPicture < 0;
        _shownPicture = index;
        if (first)
        {
            BackgroundImage.Source = frame;
            return;
        }
        // Dissolve: the back image takes the new frame and the pair fades together.
        var incoming = _frontIsNext ? BackgroundImage : BackgroundImageNext;
        incoming.Source = frame;
        FadeNextTo(ReferenceEquals(incoming, BackgroundImageNext) ? 1 : 0);
        _frontIsNext = !_frontIsNext;
    }

    private void FadeNextTo(double opacity)
    {
        // Opacity returns the animated value, so an interrupted fade continues from where it was
        // seen.
        double from = BackgroundImageNext.Opacity;
        BackgroundImageNext.Opacity = opacity;
        // The target is set as the local value first and the animation stops at its end, so the
        // image keeps the target once the fade finishes.
        var animation = new DoubleAnimation(from, opacity, TimeSpan.FromSeconds(1.4))
        {
            FillBehavior = FillBehavior.Stop,
        };
        BackgroundImageNext.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>The veil over the picture: the verse's colour at the chosen strength.</summary>
    private void PaintVeil(bool animate)
    {
        // Alpha is the clamped percent scaled to 255 and rounded: 40 gives 102; each byte cast
        // keeps the low eight bits, so 0x336699 gives red 0x33, green 0x66 and blue 0x99.
        var target = Color.FromArgb((byte)Math.Round(255 * Math.Clamp(_veilPercent, 0, 100) / 100.0),
            (byte)(_veilRgb >> 16), (byte)(_veilRgb >> 8), (byte)_veilRgb);
        // Read before the animation is removed, so a fade already running restarts from the colour
        // on screen.
        var current = _veilBrush.Color;
        _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _veilBrush.Color = target;
        if (animate && current != target)
            _veilBrush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(current, target, TimeSpan.FromSeconds(0.9)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Slow pan and zoom across the picture; every animation reverses after 22 s,
    /// so each cycle returns to where it began.
    /// </summary>
    private void StartDrift()
    {
        if (_drifting) return;
        _drifting = true;
        var duration = TimeSpan.FromSeconds(22);
        DoubleAnimation Cycle(double from, double to) => new(from, to, duration)
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // The sideways amplitude is 1.2 percent of the host width with an 8 px floor: 1600 px
        // gives 19.2, and an unmeasured host counts as 1000, giving 12.
        double amplitude = Math.Max(8, (DriftHost.ActualWidth > 0 ? DriftHost.ActualWidth : 1000) * 0.012);
        // The vertical travel is two thirds of the sideways one and runs the opposite way, from
        // below to above.
        double lift = amplitude * 2 / 3;
        DriftScale.BeginAnimation(ScaleTransform.ScaleXProperty, Cycle(1.06, 1.18));
        DriftScale.BeginAnimation(ScaleTransform.ScaleYProperty, Cycle(1.06, 1.18));
        DriftTranslate.BeginAnimation(TranslateTransform.XProperty, Cycle(-amplitude, amplitude));
        DriftTranslate.BeginAnimation(TranslateTransform.YProperty, Cycle(lift, -lift));
    }

    private void StopDrift()
    {
        _drifting = false;
        DriftScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        DriftScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        DriftTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        DriftTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        // With the animations removed the local values take over, so the picture returns to scale
        // 1 and no offset.
        DriftScale.ScaleX = DriftScale.ScaleY = 1;
        DriftTranslate.X = DriftTranslate.Y = 0;
    }

    private void BackdropVeilSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored while the code itself sets the slider; otherwise the value is clamped by the
        // model, stored, and the veil repainted without a fade so it follows each step.
        if (_loadingUi) return;
        int percent = BackdropModel.ClampVeil((int)Math.Round(e.NewValue));
        _settings.BackdropVeil = percent;
        BackdropVeilLabel.Text = VeilLabel(percent);
        _veilPercent = percent;
        PaintVeil(animate: false);
    }

    /// <summary>
    /// A donor option is refused without a donation: the click toggle is reverted
    /// so the row shows the state that stays in effect.
    /// </summary>
    private bool BackdropAllowed(CheckBox box)
    {
        // DonorUi.Require returning true lets the change stand; on refusal the check box is
        // flipped back to the state that stays in effect.
        if (DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            return true;
        box.IsChecked = !box.IsChecked.GetValueOrDefault();
        return false;
    }

    private void BackdropVeilSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled before the slider moves, so a refused click leaves the value where it
        // was.
        if (!DonorUi.Require(HostWindow, "donor_needed_backdrop")) e.Handled = true;
    }

    private void BackdropVeilSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only the eight keys that move a slider ask for the donation; any other key passes
        // through.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End
            or Key.PageUp or Key.PageDown && !DonorUi.Require(HostWindow, "donor_needed_backdrop"))
            e.Handled = true;
    }

    private void BackdropColorsCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropColorsCheck)) return;
        // Stored, then applied to the backdrop on screen, which does nothing while a plain colour
        // is shown.
        _settings.BackdropColors = BackdropColorsCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropDriftCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropDriftCheck)) return;
        _settings.BackdropDrift = BackdropDriftCheck.IsChecked == true;
        ApplyBackdropSettings();
    }

    private void BackdropPerVerseCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!BackdropAllowed(BackdropPerVerseCheck)) return;
        _settings.BackdropPerVerse = BackdropPerVerseCheck.IsChecked == true;
        // Per-verse changes how pictures are chosen, so the verse is re-evaluated and the picture
        // can change right away.
        OnBackdropVerse();
    }

    // ------------------------------------------------------------------
    // Stanza mode & vertical mode.
    // ------------------------------------------------------------------

    private Brush GuideBrush => ColorUtil.Brush(_settings.KaraokeColor);

    /// <summary>
    /// Sets the current unit first, since CurrentStanza, the chip selection and the backdrop are
    /// all derived from it.
    /// </summary>
    private void RenderStanza(int unit, int highlightWord)
    {
        _currentUnit = unit;
        int stanza = CurrentStanza;
        // Only stanza changes move the backdrop; moving between units of the same stanza keeps the
        // picture.
        if (_showingBackdrop && _horizontalReadMode && stanza != _backdropStanza)
        {
            // Entering a stanza moves the background on to that stanza.
            _backdropStanza = stanza;
            OnBackdropVerse();
        }
        SelectStanzaChip();
        StanzaText.Inlines.Clear();
        // Unit -1 and any index outside the layout show the hymn title.
        if (unit < 0 || unit >= _layout.Count)
        {
            StanzaText.Inlines.Add(new Run(_hymn.Titulo));
            return;
        }
        var stageUnit = _layout.Units[unit];
        string text = stageUnit.Text;
        var position = _engine?.Locate(highlightWord);
        // The word's offset inside the unit picks the span to colour; it is drawn only when the
        // engine locates the word, the offset falls in this unit, and the word is not an unsung
        // label.
        int offset = highlightWord - stageUnit.FirstWord;
        if (position == null || offset < 0 || offset >= stageUnit.WordCount
            || _engine != null && _engine.IsUnsungLabel(position.Value))
        {
            StanzaText.Inlines.Add(new Run(text));
            return;
        }
        // Words returns (start, length) spans; in the text Santo santo, offset 1 gives span (6,
        // 5), so the runs are Santo with its space, the coloured santo, and an empty tail.
        var span = StanzaScreens.Words(text)[offset];
        int start = span.Item1;
        int length = span.Item2;
        StanzaText.Inlines.Add(new Run(text[..start]));
        StanzaText.Inlines.Add(new Run(text.Substring(start, length)) { Foreground = GuideBrush });
        StanzaText.Inlines.Add(new Run(text[(start + length)..]));
    }

    /// <summary>
    /// Filled by RenderVertical with one run per located word, in word order; ScrollVerticalToWord
    /// indexes it by the guide's word number.
    /// </summary>
    private readonly List<Run> _verticalWordRuns = [];

    /// <summary>
    /// Redraws the whole hymn with the title in semibold; without an engine each stanza is one
    /// plain run.
    /// </summary>
    private void RenderVertical(int highlightWord)
    {
        VerticalText.Inlines.Clear();
        _verticalWordRuns.Clear();
        VerticalText.Inlines.Add(new Run(_hymn.Titulo + "\n\n") { FontWeight = FontWeights.SemiBold });
        for (int index = 0; index < _hymn.Estrofas.Count; index++)
        {
            string stanza = _hymn.Estrofas[index];
            if (_engine == null)
            {
                VerticalText.Inlines.Add(new Run(stanza + "\n\n"));
                continue;
            }
            int cursor = 0;
            int first = _engine.FirstWordOfStanza(index);
            // A stanza's words run from its first word up to the next stanza's first word, or to
            // the total word count for the last stanza.
            int next = index + 1 < _hymn.Estrofas.Count ? _engine.FirstWordOfStanza(index + 1) : _engine.WordCount;
            for (int w = first; w < next; w++)
            {
                var position = _engine.Locate(w)!.Value;
                // Text between words is copied as plain runs and the cursor tracks the end of the
                // last copied word: in A la luz with spans (0,1), (2,2) and (5,3) the runs are A,
                // space, la, space, luz, then the empty tail and the blank line.
                if (position.Start > cursor)
                    VerticalText.Inlines.Add(new Run(stanza.Substring(cursor, position.Start - cursor)));
                var run = new Run(stanza.Substring(position.Start, position.Length));
                if (w == highlightWord && !_engine.IsUnsungLabel(position))
                    run.Foreground = GuideBrush;
                VerticalText.Inlines.Add(run);
                _verticalWordRuns.Add(run);
                cursor = position.Start + position.Length;
            }
            VerticalText.Inlines.Add(new Run(stanza[cursor..] + "\n\n"));
        }
    }

    /// <summary>
    /// Follows the sung word in the vertical read so the text never leaves the stage.
    /// </summary>
    private void ScrollVerticalToWord(int word)
    {
        if (word < 0 || word >= _verticalWordRuns.Count) return;
        try
        {
            var rect = _verticalWordRuns[word].ContentStart.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) return;
            // Puts the word about a third of the way down the viewport: offset 400, word top 500
            // and viewport 600 give 700, and a negative result is raised to 0.
            double target = VerticalScroller.VerticalOffset + rect.Top - VerticalScroller.ViewportHeight / 3;
            VerticalScroller.ScrollToVerticalOffset(Math.Max(0, target));
        }
        catch (Exception)
        {
            // Layout can lag behind the guide for an instant; the next tick retries.
        }
    }

    /// <summary>
    /// Unit indexes wrap: past the last unit goes to -1, the title, and below -1 goes to the last
    /// unit, so next from the end shows the title and previous from the title shows the end.
    /// </summary>
    private void ShowStanza(int unit, int direction, bool animate)
    {
        if (!_horizontalReadMode) return;
        int count = _layout.Count;
        if (unit >= count) unit = -1;
        else if (unit < -1) unit = count - 1;
        // Rendered with _lastWord, so a slide entered by Tick appears with the sung word already
        // coloured.
        RenderStanza(unit, _lastWord);
        if (!animate) return;
        double extent = _horizontalSwipe ? StanzaHost.ActualWidth : StanzaHost.ActualHeight;
        // The new slide starts one full width or height off to the side of travel, after the far
        // edge going forward, and eases back to 0 in 260 ms.
        double start = direction >= 0 ? extent : -extent;
        var property = _horizontalSwipe ? TranslateTransform.XProperty : TranslateTransform.YProperty;
        // Both axes are cleared, so an offset left by a drag or by an earlier swipe along the
        // other axis does not remain.
        StanzaTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        StanzaTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        StanzaTranslate.X = 0;
        StanzaTranslate.Y = 0;
        // Each slide is numbered, so an older animation finishing late leaves the
        // cache of a newer one alone.
        int slide = ++_slideCount;
        StanzaSlide.CacheMode = new BitmapCache();
        var animation = new DoubleAnimation(start, 0, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        animation.Completed += (_, _) =>
        {
            // Rasterising the text keeps each slide a texture slide, and the bitmap
            // is dropped afterwards so resizing, karaoke and fit stay crisp.
            if (slide == _slideCount) StanzaSlide.CacheMode = null;
        };
        StanzaTranslate.BeginAnimation(property, animation);
    }

    private void NextStanzaManual()
    {
        // Manual moves are refused only while automatic slide is on and running; the guide alone
        // leaves them free.
        if (_autoRunning && _settings.AutomaticSlideOn)
            Toast.Show(Strings.T("disabled_options_txt"));
        else ShowStanza(_currentUnit + 1, 1, animate: true);
    }

    private void PreviousStanzaManual()
    {
        if (_autoRunning && _settings.AutomaticSlideOn)
            Toast.Show(Strings.T("disabled_options_txt"));
        else ShowStanza(_currentUnit - 1, -1, animate: true);
    }

    // ------------------------------------------------------------------
    // Automatic slide / guide.
    // ------------------------------------------------------------------

    private double ClockMs()
    {
        // Gives 0 when neither slide alone runs nor the player has this hymn, so the guide rests
        // before the first word.
        if (_slideAlone) return _aloneOffsetMs + _aloneClock.Elapsed.TotalMilliseconds;
        if (!_player.IsPlayingHymn(_hymn)) return 0;
        return _player.PositionMs;
    }

    private void StartAutomatic()
    {
        // Without an engine there is nothing to follow, so automatic mode never starts.
        if (_engine == null) return;
        _autoRunning = true;
        _lastWord = -2;
        // The timer may already run for the progress bar of a playing hymn, and is not restarted
        // then.
        if (!_tick.IsEnabled) _tick.Start();
    }

    private void StopAutomatic()
    {
        _autoRunning = false;
        _lastWord = -2;
        // Redraws without a highlight, then stops the timer only when nothing needs a progress bar
        // any more.
        if (_horizontalReadMode) RenderStanza(_currentUnit, -1);
        else RenderVertical(-1);
        if (!_player.IsPlayingHymn(_hymn) && !_slideAlone) _tick.Stop();
    }

    private void Tick()
    {
        double ms = ClockMs();
        if (!_seeking)
        {
            // The value is capped at the bar's maximum; during a drag the bar and time are left to
            // the user.
            AudioProgress.Value = Math.Min(AudioProgress.Maximum, ms);
            TimeProgress.Text = TextUtil.FormatDuration(ms);
        }
        // Slide alone ends by itself 1.5 s after the engine's total time.
        if (_slideAlone && _engine != null && ms > _engine.TotalMs + 1500)
        {
            StopSlideAlone();
            return;
        }
        if (!_autoRunning || _engine == null) return;
        // With the guide off the word is -1, so only slide changes are driven.
        int word = _settings.KaraokeOn ? _engine.WordIndexAt(ms) : -1;
        if (_horizontalReadMode)
        {
            // With automatic slide the unit follows the clock, otherwise the reader's unit stays.
            int unit = _settings.AutomaticSlideOn ? _layout.UnitAt(_engine, ms) : _currentUnit;
            if (_settings.AutomaticSlideOn && _currentUnit < 0) unit = _layout.UnitAt(_engine, ms);
            if (unit != _currentUnit)
            {
                // Stored before ShowStanza renders, so the new slide shows this word highlighted.
                _lastWord = word;
                ShowStanza(unit, unit > _currentUnit ? 1 : -1, animate: true);
            }
            else if (word != _lastWord)
            {
                _lastWord = word;
                RenderStanza(_currentUnit, word);
            }
        }
        else if (word != _lastWord)
        {
            _lastWord = word;
            RenderVertical(word);
            if (_settings.AutomaticSlideOn) ScrollVerticalToWord(word);
        }
    }

    // --- Slide alone. ---

    private void StartSlideAlone()
    {
        if (_engine == null) return;
        // Any playing audio is closed, because the clock now comes from the stopwatch and not from
        // the player.
        if (_player.IsPlaying) _player.CloseService();
        _slideAlone = true;
        // The clock starts at the first word's time, so the guide begins on the first word.
        _aloneOffsetMs = _engine.FirstWordMs;
        _aloneClock.Restart();
        SlideAloneButton.Content = "\uE71A";
        var guideVisibility = _settings.KaraokeOn ? Visibility.Visible : Visibility.Collapsed;
        PreviousWordButton.Visibility = guideVisibility;
        NextWordButton.Visibility = guideVisibility;
        PlayPreviousButton.Visibility = Visibility.Collapsed;
        PlayPauseButton.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Collapsed;
        PlayNextButton.Visibility = Visibility.Collapsed;
        // The bar spans the engine's total time, so dragging it seeks within the words.
        AudioProgress.Maximum = _engine.TotalMs;
        AudioProgress.IsEnabled = true;
        TimeTotal.Text = TextUtil.FormatDuration(_engine.TotalMs);
        Toast.Show(Strings.T("slide_alone_start_txt"));
        // Reset to the title, so the first Tick finds a unit change and swipes to the slide for
        // the clock.
        _currentUnit = -1;
        StartAutomatic();
    }

    private void StopSlideAlone()
    {
        // Cleared before StopAutomatic, which then stops the timer unless the player still has
        // this hymn.
        _slideAlone = false;
        _aloneClock.Reset();
        SlideAloneButton.Content = "\uE916";
        PreviousWordButton.Visibility = Visibility.Collapsed;
        NextWordButton.Visibility = Visibility.Collapsed;
        PlayPreviousButton.Visibility = Visibility.Visible;
        PlayPauseButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Visible;
        PlayNextButton.Visibility = Visibility.Visible;
        StopAutomatic();
        ResetProgressBar();
        Toast.Show(Strings.T("slide_alone_end_txt"));
    }

    private void ResetProgressBar()
    {
        AudioProgress.Value = 0;
        AudioProgress.IsEnabled = false;
        TimeProgress.Text = Strings.T("time_placeholder");
        TimeTotal.Text = Strings.T("time_placeholder");
        PlayPauseButton.Content = "\uE768";
    }

    private void RefreshPlayerState()
    {
        if (_player.IsPlayingHymn(_hymn))
        {
            double duration = _player.DurationMs;
            // A zero duration gives the bar a 1000 ms range.
            AudioProgress.Maximum = duration > 0 ? duration : 1000;
            AudioProgress.IsEnabled = true;
            TimeTotal.Text = TextUtil.FormatDuration(duration);
            PlayPauseButton.Content = _player.IsRunning ? "\uE769" : "\uE768";
            if (!_tick.IsEnabled) _tick.Start();
        }
        else if (!_slideAlone) ResetProgressBar();
        // While anything plays, even another hymn, the mode button mirrors the player's queue
        // kind, not the setting.
        if (_player.IsPlaying)
        {
            _playMode = _player.IsRandomPlaying ? "Random"
                : _player.IsSequentialPlaying ? "Sequential" : "Single";
            PlayModeButton.Content = _playMode switch
            {
                "Random" => "\uE8B1",
                "Sequential" => "\uE8EE",
                _ => "\uE8ED",
            };
        }
    }

    private void OnAudioBroadcast(AudioEvent audioEvent, AudioTrack? track)
    {
        // BeginInvoke replays each player event later on the viewer's thread.
        Dispatcher.BeginInvoke(() =>
        {
            switch (audioEvent)
            {
                case AudioEvent.Ready:
                    BusyVeil.Visibility = Visibility.Collapsed;
                    // A track other than this hymn means a queue moved on: the viewer loads the
                    // hymn found for track.Index + 1, and that load's InitViewerHelper resumes the
                    // guide if the player has it.
                    if (track != null && track.Identifier != _hymn.NumeroHimno)
                    {
                        var next = _repo.Find(track.Index + 1);
                        if (next != null) { LoadHymn(_repo.LoadFull(next)); break; }
                    }
                    RefreshPlayerState();
                    DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
                    Toast.Show(Strings.T("playing_msg"));
                    ScreenKeeper.Keep(true);
                    // The unit is reset to the title so the first Tick swipes to the slide for the
                    // playback time.
                    if (_timesAvailable && (_settings.AutomaticSlideOn || _settings.KaraokeOn))
                    {
                        _currentUnit = -1;
                        StartAutomatic();
                    }
                    break;
                case AudioEvent.Error:
                    BusyVeil.Visibility = Visibility.Collapsed;
                    Toast.Show(Strings.T("audio_no_longer_available_msg"));
                    StopAutomatic();
                    ResetProgressBar();
                    break;
                case AudioEvent.Finished:
                    StopAutomatic();
                    ResetProgressBar();
                    // When a queue continues the busy veil shows until the next track reports
                    // Ready.
                    if (_player.PlayingQueue) BusyVeil.Visibility = Visibility.Visible;
                    break;
                case AudioEvent.Closed:
                    BusyVeil.Visibility = Visibility.Collapsed;
                    ScreenKeeper.Keep(false);
                    // A close during slide alone leaves its stopwatch-driven guide running.
                    if (!_slideAlone) { StopAutomatic(); ResetProgressBar(); }
                    break;
                case AudioEvent.StateChanged:
                    RefreshPlayerState();
                    break;
            }
        });
    }

    // --- Playback controls. ---

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => ProcessHymnAudio();

    private void ProcessHymnAudio()
    {
        // For this hymn the button only pauses or resumes; any other state starts fresh playback.
        if (_player.IsPlayingHymn(_hymn))
        {
            if (_player.IsRunning)
            {
                _player.OnPause();
                PlayPauseButton.Content = "\uE768";
            }
            else
            {
                _player.OnPlay();
                PlayPauseButton.Content = "\uE769";
            }
            return;
        }
        if (_slideAlone) StopSlideAlone();
        var track = AudioTrack.For(_hymn, _audioType, _files);
        BusyVeil.Visibility = Visibility.Visible;
        // The mode is re-read from the settings, and any current playback is closed before the
        // queue is replaced.
        _playMode = _settings.DefaultPlayMode;
        _player.CloseService();
        switch (_playMode)
        {
            case "Random":
                // Random: this hymn plays first, then every other hymn in an order drawn from
                // random sort keys.
                var others = _repo.Himnos
                    .Where(h => h.NumeroHimno != _hymn.NumeroHimno)
                    .OrderBy(_ => Random.Shared.Next());
                var playlist = new List<AudioTrack> { track };
                playlist.AddRange(AudioPlayer.TracksFor(others, _audioType));
                _player.IsRandomPlaying = true;
                _player.IsSequentialPlaying = false;
                _player.SetQueue(playlist);
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("random_play_text"));
                break;
            case "Sequential":
                // Sequential: the queue holds the hymn list without its first _hymn.Index entries.
                IEnumerable<Himno> rest = _repo.Himnos.Skip(_hymn.Index);
                _player.IsRandomPlaying = false;
                _player.IsSequentialPlaying = true;
                _player.SetQueue(AudioPlayer.TracksFor(rest, _audioType));
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("seq_play_text"));
                break;
            default:
                _player.PlaySingle(track);
                break;
        }
        PlayPauseButton.Content = "\uE769";
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        else Toast.Show(Strings.T("audio_not_playing_str"));
    }

    private void PlayPreviousButton_Click(object sender, RoutedEventArgs e)
    {
        // More than 3 s into this hymn restarts it; earlier, or when not running, the previous
        // hymn is opened and played.
        if (_player.IsPlayingHymn(_hymn) && _player.IsRunning && _player.PositionMs > 3000)
            _player.SeekTo(0);
        else NavigateToNeighbour(-1, play: true);
    }

    private void PlayNextButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(1, play: true);

    private void PreviousHymnButton_Click(object sender, RoutedEventArgs e) =>
        NavigateToNeighbour(-1, play: false);

    private void NextHymnButton_Click(object sender, RoutedEventArgs e) =>
        NavigateToNeighbour(1, play: false);

    private void NavigateToNeighbour(int direction, bool play)
    {
        int number = _hymn.Number + direction;
        // Hymn numbers wrap: before 1 comes the last hymn, Count, and after Count comes 1; with
        // 500 hymns, next from 500 gives 1.
        number = number < 1 ? _repo.Count : number > _repo.Count ? 1 : number;
        if (_repo.Find(number) is not { } entry) return;
        ShowHymn(_repo.LoadFull(entry), play);
    }

    private void ShowHymn(Himno full, bool play)
    {
        // Slide alone and the guide are stopped before LoadHymn resets the state; audio is closed
        // only when the new hymn is to play.
        if (_slideAlone) StopSlideAlone();
        if (play && _player.IsPlaying) _player.CloseService();
        StopAutomatic();
        LoadHymn(full);
        if (play) ProcessHymnAudio();
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (Search.IsOpen) Search.Close();
        else OpenSearch();
    }

    private void OpenSearch(string typed = "")
    {
        SideMenu.Visibility = Visibility.Collapsed;
        // The chrome is shown and its timer stopped, so the bars stay while searching.
        SetChromeVisible(true);
        _chromeTimer.Stop();
        Search.Open(typed);
    }

    /// <summary>
    /// Chosen from the search panel: that hymn is loaded here. A hymn that will
    /// not open leaves the viewer as it was.
    /// </summary>
    private void GoToHymn(Himno entry)
    {
        // Choosing the hymn already shown does nothing.
        if (_released || entry.Number == _hymn.Number) return;
        Himno full;
        try { full = _repo.LoadFull(entry); }
        catch (Exception) { Toast.Show(Strings.T("loading_hymn_problem")); return; }
        ShowHymn(full, false);
    }

    private void OnSearchDismissed()
    {
        if (_released) return;
        // Focus returns to the viewer so its keys work again, and the chrome can hide once more.
        Focus();
        StartChromeTimer();
    }

    private void CloseSearchOnClickElsewhere(object sender, MouseButtonEventArgs e)
    {
        if (Search.IsOpen && !Search.IsMouseOver && !SearchButton.IsMouseOver) Search.Close();
    }

    private void AudioTypeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_settings.Hymnal.HasType("Instrumental")) return;   // control hidden without instrumentals
        // Toggles between the two audio types, stops any playback of the old type, and rebuilds
        // the guide, which instrumental audio turns off.
        _audioType = _audioType == "Cantado" ? "Instrumental" : "Cantado";
        _settings.DefaultAudioType = _audioType;
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        Toast.Show(Strings.T(_audioType == "Instrumental"
            ? "changed_to_instrumental_msg" : "changed_to_sing_msg"));
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        InitViewerHelper();
    }

    private void PlayModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Single, Random, Sequential and back; any other stored value restarts at Single.
        _playMode = _playMode switch
        {
            "Single" => "Random",
            "Random" => "Sequential",
            _ => "Single",
        };
        _settings.DefaultPlayMode = _playMode;
        PlayModeButton.Content = _playMode switch
        {
            "Random" => "\uE8B1",
            "Sequential" => "\uE8EE",
            _ => "\uE8ED",
        };
        Toast.Show(Strings.T(_playMode switch
        {
            "Random" => "random_playing_text",
            "Sequential" => "seq_playing_text",
            _ => "single_playing_text",
        }));
        // Playback stops, and the new mode applies on the next play, since ProcessHymnAudio reads
        // it from the settings.
        if (_player.IsPlaying)
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
    }

    private void AutoSlideButton_Click(object sender, RoutedEventArgs e)
    {
        // The toggles cannot change while the guide runs; the button is put back to the setting's
        // state.
        if (_autoRunning)
        {
            AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        if (_settings.AutomaticSlideOn)
        {
            // Turning automatic slide off turns the guide off with it.
            _settings.AutomaticSlideOn = false;
            _settings.KaraokeOn = false;
            Toast.Show(Strings.T("auto_advance_off_txt"));
        }
        else
        {
            _settings.AutomaticSlideOn = true;
            Toast.Show(Strings.T("auto_advance_on_txt"));
        }
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
    }

    private void KaraokeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_autoRunning)
        {
            KaraokeButton.IsChecked = _settings.KaraokeOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        if (_settings.KaraokeOn)
        {
            _settings.KaraokeOn = false;
            Toast.Show(Strings.T("text_guide_off_txt"));
        }
        else
        {
            _settings.KaraokeOn = true;
            _settings.AutomaticSlideOn = true;      // the guide always rides automatic slide
            Toast.Show(Strings.T("text_guide_on_txt"));
        }
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        KaraokeButton.IsChecked = _settings.KaraokeOn;
    }

    private void SlideAloneButton_Click(object sender, RoutedEventArgs e)
    {
        // Slide alone needs consistent timings and at least one of automatic slide or the guide.
        if (!_timesAvailable || (!_settings.AutomaticSlideOn && !_settings.KaraokeOn))
        {
            Toast.Show(Strings.T("automatic_options_disabled"));
            return;
        }
        if (_slideAlone) StopSlideAlone(); else StartSlideAlone();
    }

    private void PreviousWordButton_Click(object sender, RoutedEventArgs e) => StepWord(-1);
    private void NextWordButton_Click(object sender, RoutedEventArgs e) => StepWord(1);

    private void StepWord(int delta)
    {
        if (_engine == null || !_slideAlone) return;
        // Moves one word from the current one, clamped to the first and last word: at word 0 a
        // step back stays on 0.
        int word = Math.Clamp(_engine.WordIndexAt(ClockMs()) + delta, 0, _engine.WordCount - 1);
        SetAloneClock(_engine.TimeOfWord(word));
    }

    private void SetAloneClock(double ms)
    {
        _aloneOffsetMs = ms;
        _aloneClock.Restart();
        // The value -2 makes the next Tick redraw at the new position.
        _lastWord = -2;
    }

    private async void DownloadAloneButton_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first, with a different message when the file is already on disk.
        string message = _files.IsDownloaded(_hymn, _audioType) ? "redownload_msj" : "download_alone_msj";
        if (!WindowExtensions.Confirm(HostWindow, Strings.T("acci_n_requerida"), Strings.T(message))) return;
        string quality = _settings.GetQuality(_audioType);
        string url = ServerPaths.AudioDownloadUrl(_settings.Hymnal, _audioType, quality, _hymn);
        string path = _files.AudioPath(_hymn, _audioType);
        // Playback of this hymn stops before its file is written.
        if (_player.IsPlayingHymn(_hymn))
        {
            _player.CloseService();
            StopAutomatic();
            ResetProgressBar();
        }
        BusyVeil.Visibility = Visibility.Visible;
        try
        {
            await DownloadService.DownloadFileAsync(url, path);
            Toast.Show(Strings.T("audio_already_downloaded_txt"));
        }
        catch (Exception ex)
        {
            Toast.Show(Strings.Format("download_failed_one", _hymn.Titulo) + "\n" + ex.Message);
        }
        finally
        {
            // The busy veil always clears, and the glyph is read back from disk whether the
            // download succeeded or failed.
            BusyVeil.Visibility = Visibility.Collapsed;
            DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        }
    }

    // --- Progress bar (seeking). ---

    private void AudioProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) =>
        _seeking = true;

    private void AudioProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _seeking = false;
        ApplySeek(AudioProgress.Value);
    }

    private void AudioProgress_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click that never turned into a drag: applied after the slider moved the thumb.
        if (_seeking) return;
        // Posted at input priority, so it runs after the slider has moved the thumb to the clicked
        // point.
        Dispatcher.BeginInvoke(new Action(() => ApplySeek(AudioProgress.Value)), DispatcherPriority.Input);
    }

    private void AudioProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_seeking) TimeProgress.Text = TextUtil.FormatDuration(e.NewValue);
    }

    /// <summary>
    /// Slide alone moves its stopwatch clock; otherwise a seek reaches the player only when it has
    /// this hymn, and -2 forces a redraw.
    /// </summary>
    private void ApplySeek(double ms)
    {
        if (_slideAlone) SetAloneClock(ms);
        else if (_player.IsPlayingHymn(_hymn)) { _player.SeekTo(ms); _lastWord = -2; }
    }

    // --- Chrome. ---

    private void StartChromeTimer()
    {
        _chromeTimer.Stop();
        if (PreviewLayout) return;      // the preview window keeps its controls
        // Chrome hides 5 s after the first sung word, or after 10 s without timings, never sooner
        // than 3 s: a first word at 12 s gives 17 s, one at 0 gives 5 s.
        double afterFirstWord = _engine != null ? _engine.FirstWordMs + 5000 : 10000;
        _chromeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(3000, afterFirstWord));
        _chromeTimer.Start();
    }

    private void SetChromeVisible(bool visible)
    {
        // Hiding closes the side menu with the bars and stops the timer; showing restarts the
        // countdown.
        visible |= PreviewLayout;       // the preview window keeps its controls
        _chromeVisible = visible;
        Toolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AudioBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ApplyChromeLayout();
        if (visible) StartChromeTimer();
        else
        {
            _chromeTimer.Stop();
            SideMenu.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyChromeLayout()
    {
        bool overlay = _chromeVisible && !PreviewLayout;
        // The text zone starts where both chrome bars end.
        double bottom = Math.Max(150, AudioBar.ActualHeight + 12);
        // In preview the chrome does not cover the stage, so fixed small margins are used.
        StanzaViewbox.Margin = overlay ? new Thickness(32, 60, 32, bottom)
            : new Thickness(32, 24, 32, 24);
        // The fit size depends on these margins, so it is recomputed after they change.
        ApplyStanzaSize();
        VerticalScroller.Padding = overlay ? new Thickness(0, 56, 0, bottom) : new Thickness(0, 16, 0, 16);
        VerticalScroller.VerticalScrollBarVisibility = PreviewLayout
            ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Auto;
        Projector.LayoutStage(StageFrame, this, Toolbar.Height, AudioBar.ActualHeight, PreviewLayout);
    }

    // --- Slide drag & swipe. ---

    private void ContentArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(ContentArea);
        _dragStartedAt = DateTime.UtcNow;
        _dragging = true;
        // The mouse is captured so the button release still arrives when the pointer leaves the
        // area.
        ContentArea.CaptureMouse();
    }

    private void ContentArea_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || !_horizontalReadMode) return;
        var position = e.GetPosition(ContentArea);
        // The text follows the pointer along the swipe axis.
        if (_horizontalSwipe) StanzaTranslate.X = position.X - _dragStart.X;
        else StanzaTranslate.Y = position.Y - _dragStart.Y;
    }

    private void ContentArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ContentArea.ReleaseMouseCapture();
        var end = e.GetPosition(ContentArea);
        double delta = _horizontalSwipe ? end.X - _dragStart.X : end.Y - _dragStart.Y;
        // A swipe needs more than 70 px along the swipe axis within 400 ms; a move right or down
        // goes back a slide.
        bool quick = (DateTime.UtcNow - _dragStartedAt).TotalMilliseconds <= 400;
        // The text snaps back to rest, since any slide change animates on its own.
        StanzaTranslate.X = 0;
        StanzaTranslate.Y = 0;
        if (_horizontalReadMode && Math.Abs(delta) > 70 && quick)
        {
            if (delta > 0) PreviousStanzaManual();
            else NextStanzaManual();
        }
        else if (Math.Abs(delta) <= 10)
        {
            if (SideMenu.Visibility == Visibility.Visible) SideMenu.Visibility = Visibility.Collapsed;
            else SetChromeVisible(!_chromeVisible);
        }
    }

    private void Viewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl with the wheel changes the size by 2, starting from the size on screen when fit
            // is active in stanza mode, and clamps it to the global limits.
            int size = Math.Clamp((_settings.TextFit && _horizontalReadMode
                ? (int)Math.Round(StanzaText.FontSize) : _settings.TextSize) + (e.Delta > 0 ? 2 : -2), Globals.MinTextSize, Globals.MaxTextSize);
            ApplyTextSize(size);
            e.Handled = true;
        }
        else if (_horizontalReadMode && !IsOverSideMenu(e))
        {
            // Wheel down goes to the next stanza; over an open side menu the wheel is left to the
            // menu.
            if (e.Delta < 0) NextStanzaManual();
            else PreviousStanzaManual();
            e.Handled = true;
        }
    }

    private bool IsOverSideMenu(MouseEventArgs e) =>
        SideMenu.Visibility == Visibility.Visible && SideMenu.IsMouseOver;

    private void Viewer_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into the search panel are left to it.
        if (!Search.IsKeyboardFocusWithin) HandleKey(e);
    }

    /// <summary>Key handling, also callable from outside the viewer.</summary>
    public void HandleKey(KeyEventArgs e)
    {
        // A key that starts a search opens the panel with that character.
        string? typed = HymnSearchPanel.SearchKey(e);
        if (typed != null) { OpenSearch(typed); return; }
        switch (e.Key)
        {
            // Escape unwinds one step at a time: full screen, then any chrome that
            // was hidden, and only then leaves the hymn.
            case Key.Escape when IsFullScreen: SetFullScreen(false); e.Handled = true; break;
            case Key.Escape when !_chromeVisible: SetChromeVisible(true); e.Handled = true; break;
            case Key.Escape: Navigation.CloseViewer(); e.Handled = true; break;
            case Key.F11: SetFullScreen(!IsFullScreen); e.Handled = true; break;
            case Key.B when Projector.IsOpen: Projector.ToggleBlank(); e.Handled = true; break;
            case Key.Space: ProcessHymnAudio(); e.Handled = true; break;
            case Key.Right or Key.PageDown when _horizontalReadMode: NextStanzaManual(); e.Handled = true; break;
            case Key.Left or Key.PageUp when _horizontalReadMode: PreviousStanzaManual(); e.Handled = true; break;
            // N and P are not marked handled, so the key event continues on after the move.
            case Key.N: NavigateToNeighbour(1, play: false); break;
            case Key.P: NavigateToNeighbour(-1, play: false); break;
        }
    }

    private void SetFullScreen(bool on)
    {
        Navigation.Main?.SetFullScreen(on);
        FullScreenButton.Content = on ? "\uE73F" : "\uE740";
    }

    private void FullScreenButton_Click(object sender, RoutedEventArgs e) => SetFullScreen(!IsFullScreen);

    private void BackButton_Click(object sender, RoutedEventArgs e) => Navigation.CloseViewer();

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        Search.Close();
        // The menu cannot open while the guide runs but can still be closed; either way the chrome
        // timer stops so the bars stay.
        if (_autoRunning && SideMenu.Visibility != Visibility.Visible)
        {
            Toast.Show(Strings.T("disabled_menu_during_autoplay"));
            return;
        }
        SideMenu.Visibility = SideMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _chromeTimer.Stop();
    }

    // --- Favorite & playlist. ---

    private void RefreshFavoriteAndPlaylist()
    {
        bool favorite = HymnRepository.CsvContains(_settings.FavoritesCsv, _hymn);
        FavoriteButton.Content = favorite ? "\uE735" : "\uE734";
        FavoriteButton.ToolTip = Strings.T(favorite ? "delete_from_favorites" : "agregar_a_favoritos");
        PlaylistButton.Content = _lists.IsInAnyListBesidesFavorites(_hymn.NumeroHimno)
            ? "\uE738" : "\uE710";
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        // CsvToggle reports through added whether the hymn went in or out, which picks the
        // message.
        _settings.FavoritesCsv = HymnRepository.CsvToggle(_settings.FavoritesCsv, _hymn, out bool added);
        Toast.Show(Strings.T(added ? "added_to_favorites_msg" : "deleted_from_favorites_msg"));
        RefreshFavoriteAndPlaylist();
    }

    private void PlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        ListDialogs.ShowAddToList(HostWindow, _lists, _hymn, false);
        RefreshFavoriteAndPlaylist();
    }

    private void MenuShare_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, false, Toast);

    private void MenuCopyLink_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, true, Toast);

    private void MenuCorrectTimings_Click(object sender, RoutedEventArgs e)
    {
        // Playback stops while the timings are corrected; if they changed, the
        // guide is rebuilt from them once the page is done.
        SideMenu.Visibility = Visibility.Collapsed;
        if (!_repo.HasTextTimes(_hymn)) return;
        if (_slideAlone) StopSlideAlone();
        if (_player.IsPlaying) _player.CloseService();
        StopAutomatic();
        ResetProgressBar();
        // A stanza in view starts the corrections at its first word, otherwise at word 1.
        int stanza = _horizontalReadMode ? CurrentStanza : -1;
        int word = stanza >= 0 ? HymnTimings.FirstWordOfStanza(_hymn.Estrofas, stanza) : 1;
        var spec = TimingCorrections.SpecFor(_repo, _files, _settings, _hymn, word, false, 0);
        if (!spec.Fits) return;
        var page = new TimingCorrectionPage(spec, AppServices.TimingFixes, _settings.DonorDesktopId);
        Navigation.ShowPage(page);
        // The viewer may have been released while the page was shown; only a live viewer with
        // changed timings rebuilds its guide.
        if (!_released && page.Changed)
        {
            InitViewerHelper();
            RefreshPlayerState();
        }
    }

    private void MenuTextHymnal_Click(object sender, RoutedEventArgs e) =>
        Toast.Show(Strings.T("already_in_text_hymn_msg"));

    private void MenuSlidesHymnal_Click(object sender, RoutedEventArgs e) => SwitchToImageViewer("AlternateImgs");

    private void MenuNotesHymnal_Click(object sender, RoutedEventArgs e) => SwitchToImageViewer("NotesImgs");

    /// <summary>Opens the hymn in the image viewer in place of the text viewer.</summary>
    private void SwitchToImageViewer(string type)
    {
        // Slide alone is stopped here, since its stopwatch clock belongs to this viewer.
        if (_slideAlone) StopSlideAlone();
        Navigation.ShowViewer(new ImageViewer(_hymn, type, false, false), false);
    }

    private void MenuOldHymnal_Click(object sender, RoutedEventArgs e) =>
        WindowExtensions.Info(HostWindow, Strings.Format("old_label_number", _hymn.Nuevo),
            Strings.Format("old_hymn_number", _hymn.Nuevo));

    // --- Mode buttons. ---

    private void MenuEasy_Click(object sender, RoutedEventArgs e)
    {
        // The preset rewrites several settings at once, so the whole display is reloaded.
        _settings.ApplyEasyMode();
        LoadConfigurations();
    }

    private void MenuImmersive_Click(object sender, RoutedEventArgs e)
    {
        _settings.ApplyImmersiveMode();
        LoadConfigurations();
    }

    private void TextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingUi) return;
        // While dragging the size applies without being stored; the release handler below stores
        // it.
        ApplyTextSize((int)Math.Round(e.NewValue), persist: false);
    }

    private void TextSizeSlider_Released(object sender, RoutedEventArgs e)
    {
        if (!_loadingUi) _settings.TextSize = (int)Math.Round(TextSizeSlider.Value);
    }

    private void ApplyTextSize(int size, bool persist = true)
    {
        if (persist) _settings.TextSize = size;
        // Any chosen size turns fit off; the controls are set under the loading flag, and its
        // earlier value is restored so a call made inside LoadConfigurations stays guarded.
        _settings.TextFit = false;
        ApplyStanzaSize(size);
        VerticalText.FontSize = size;
        bool prev = _loadingUi;
        _loadingUi = true;
        TextFitCheck.IsChecked = false;
        TextSizeSlider.Value = size;
        TextSizeLabel.Text = size.ToString();
        _loadingUi = prev;
    }

    private void TextFitCheck_Click(object sender, RoutedEventArgs e)
    {
        _settings.TextFit = TextFitCheck.IsChecked == true;
        ApplyStanzaSize();
    }

    private void ApplyStanzaSize(int? picked = null)
    {
        // The room is the text's width and the host height minus the viewbox's top and bottom
        // margins: a host 800 high with margins 60 and 150 leaves 590.
        double preferred = picked ?? _settings.TextSize;
        var margin = StanzaViewbox.Margin;
        double width = Math.Floor(StanzaText.Width);
        double height = Math.Floor(StanzaHost.ActualHeight - margin.Top - margin.Bottom);
        // Before layout gives a size, the preferred size is used unchanged.
        if (width > 0 && height > 0)
            preferred = TextFit.SlideSize(_settings.TextFit, preferred, HymnFitSize(width, height));
        // Only a changed size is set, so an unchanged one costs no layout pass.
        if (StanzaText.FontSize != preferred) StanzaText.FontSize = preferred;
    }

    // Fit sizes are cached per layout and available space, word widths per text:
    // resizing remeasures often, and a hymn has few screens and words.
    private StageLayout _fitLayout = null!;
    private TextBlock? _fitProbe;
    private readonly Dictionary<string, double> _fitSizes = [];
    private readonly Dictionary<string, double> _wordWidths = [];

    private double HymnFitSize(double width, double height)
    {
        // A new layout object means other texts, so every cached size is dropped.
        if (!ReferenceEquals(_fitLayout, _layout))
        {
            _fitLayout = _layout;
            _fitSizes.Clear();
        }
        // The key joins the room with the font family and weight, so each combination is measured
        // once per layout.
        string key = $"{width}x{height}|{StanzaText.FontFamily}|{StanzaText.FontWeight}";
        if (_fitSizes.TryGetValue(key, out var cached)) return cached;
        // The probe copies every layout property of the stage text, the line
        // stacking included, so its measured height matches what the stage renders.
        _fitProbe ??= new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        TextBlock probe = _fitProbe;
        probe.FontFamily = StanzaText.FontFamily;
        probe.FontWeight = StanzaText.FontWeight;
        probe.FontStyle = StanzaText.FontStyle;
        probe.FontStretch = StanzaText.FontStretch;
        probe.LineStackingStrategy = StanzaText.LineStackingStrategy;
        probe.LineHeight = StanzaText.LineHeight;
        probe.Width = width;
        var typeface = new Typeface(probe.FontFamily, probe.FontStyle, probe.FontWeight, probe.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double size = Fits(_layout.Texts);
        // An adapted layout never goes below the size the whole stanzas fit at.
        if (_layout.Adapted) size = Math.Max(size, Fits(_hymn.Estrofas));
        _fitSizes[key] = size;
        return size;

        // A text fits at a size when its wrapped height fits and its longest word
        // fits on a line of its own.
        double Fits(IEnumerable<string> texts) => TextFit.HymnSize(texts, 150, 8, (text, point) =>
        {
            // The text is reassigned only when it changes, since each assignment costs a new
            // layout.
            if (!ReferenceEquals(probe.Text, text)) probe.Text = text;
            probe.FontSize = point;
            probe.Measure(new Size(width, double.PositiveInfinity));
            // The height check uses the real wrapped height; the width check scales the longest
            // word's per-point width by the trial size.
            return probe.DesiredSize.Height <= height
                && LongestWordWidth(text, typeface, pixelsPerDip) * point <= width;
        });
    }

    // The widths carry over between hymns: a text is measured once per run.
    private double LongestWordWidth(string text, Typeface typeface, double pixelsPerDip)
    {
        if (_wordWidths.TryGetValue(text, out var cached)) return cached;
        double longest = 0;
        foreach (string word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // Measured at 100 and kept per unit of font size.
            var formatted = new FormattedText(word, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, 100, Brushes.Black, pixelsPerDip);
            // A word 420 px wide at 100 counts as 4.2 per point, so at 30 points it needs 126 px.
            longest = Math.Max(longest, formatted.WidthIncludingTrailingWhitespace / 100);
        }
        return _wordWidths[text] = longest;
    }

    private void MenuTextColor_Click(object sender, RoutedEventArgs e)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.TextColor) is { } color)
        {
            _settings.TextColor = color;
            // The text colour feeds both read modes, so the display is reloaded.
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuShadowColor_Click(object sender, RoutedEventArgs e)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.BorderColor) is { } color)
        {
            _settings.BorderColor = color;
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuGuideColor_Click(object sender, RoutedEventArgs e)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.KaraokeColor) is { } color)
        {
            // No reload is needed, since GuideBrush reads the colour each time a word is drawn.
            _settings.KaraokeColor = color;
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void MenuBackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        if (ColorPickerDialog.Pick(HostWindow, _settings.BackgroundColor) is { } color)
        {
            _settings.BackgroundColor = color;
            LoadConfigurations();
            Toast.Show(Strings.T("selected_color_msg"));
        }
    }

    private void ShadowCheck_Click(object sender, RoutedEventArgs e)
    {
        _settings.ActiveTextShadow = ShadowCheck.IsChecked == true;
        LoadConfigurations();
    }

    private void RadioBackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultBackgroundType = "Image";
        LoadConfigurations();
    }

    private void RadioBackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultBackgroundType = "Color";
        LoadConfigurations();
    }

    private void RadioReadStanza_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultReadMode = "Horizontal";
        // Returning to stanza mode starts from the title.
        _currentUnit = -1;
        LoadConfigurations();
    }

    private void RadioReadFull_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultReadMode = "Vertical";
        LoadConfigurations();
    }

    private void RadioTransitionHorizontal_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultTextSlideMode = "Horizontal";
        // Only the swipe axis changes; the next slide uses it, with no reload.
        _horizontalSwipe = true;
        SideMenu.Visibility = Visibility.Collapsed;
    }

    private void RadioTransitionVertical_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultTextSlideMode = "Vertical";
        _horizontalSwipe = false;
        SideMenu.Visibility = Visibility.Collapsed;
    }

    private void RadioStanzaMode_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while LoadConfigurations or ApplyStanzaMode sets the radios; otherwise stores
        // the mode named by the clicked radio and repaginates.
        if (_loadingUi) return;
        _settings.StanzaMode = sender == RadioStanzaNormal ? "normal" : "adapted";
        ApplyStanzaMode();
    }
}
