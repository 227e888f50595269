/*
 * Shows one hymn as a sequence of page images, either slide images or sheet-music images, read
 * from local files when any exist and otherwise streamed from server URLs. LoadHymn resets the
 * per-hymn state and calls InitSliderConfigurations, which builds the page list and screen count
 * and then calls ShowPage. ShowPage asks LoadBitmap for cached or newly loaded bitmaps and lays
 * them out as a single zoomable page, a two-page spread or a page split into halves. Audio comes
 * from the shared AudioPlayer, whose broadcasts are handled on the dispatcher; a 50 ms tick reads
 * either the player position or a stopwatch and lets SlideTimingEngine pick the slide. Release
 * must be called when the viewer goes away, because the constructor subscribes to shared events
 * and starts timers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

public partial class ImageViewer : UserControl, IHymnViewer
{
    /// <summary>
    /// Shared services come from AppServices, so settings changed here (audio type, play mode,
    /// animation, favorites) persist beyond this viewer.
    /// </summary>
    private readonly HymnRepository _repo = AppServices.Repository;
    private readonly AppSettings _settings = AppServices.Settings;
    private readonly LocalFiles _files = AppServices.Files;
    private readonly AudioPlayer _player = AudioPlayer.Instance;
    /// <summary>
    /// Used only to decide the playlist button state and to feed the add-to-list dialog.
    /// </summary>
    private readonly UserListsStore _lists = new(AppServices.Settings);
    /// <summary>
    /// Replaced by LoadHymn whenever the viewer moves to another hymn; audio checks such as
    /// IsPlayingHymn compare against it.
    /// </summary>
    private Himno _hymn;
    /// <summary>
    /// The constructor maps every value other than "NotesImgs" to "AlternateImgs", so the rest of
    /// the class only ever compares against these two strings.
    /// </summary>
    private readonly string _type; // "AlternateImgs" (alt) o "NotesImgs" (music)
    /// <summary>
    /// Holds a screen index, not a page index: in spread mode screen n shows pages 2n and 2n+1.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Either "Cantado" or "Instrumental"; AudioTypeButton_Click toggles between them and saves the
    /// choice.
    /// </summary>
    private string _audioType;
    /// <summary>
    /// "Single", "Random" or "Sequential"; ProcessHymnAudio reloads it from settings before
    /// starting playback.
    /// </summary>
    private string _playMode;
    /// <summary>
    /// Non-null only for slide images whose hymn has at least one slide time; every automatic
    /// paging path checks it first.
    /// </summary>
    private SlideTimingEngine? _slideEngine;
    /// <summary>
    /// Tells Tick to move pages from the slide timings; StartAutomatic and StopAutomatic are its
    /// only writers.
    /// </summary>
    private bool _autoRunning;
    private bool _slideAlone;
    /// <summary>
    /// The slides-alone clock reads _aloneOffsetMs plus the stopwatch's elapsed time, so seeking
    /// only needs to change the offset and restart the stopwatch.
    /// </summary>
    private double _aloneOffsetMs;
    /// <summary>
    /// Set while the progress thumb is dragged so Tick does not overwrite the value the user is
    /// moving.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// _loaded keeps the Loaded work from running twice if the control is loaded again; _released
    /// blocks it after Release.
    /// </summary>
    private bool _loaded;
    private bool _released;
    /// <summary>
    /// Drag start position in PageHost coordinates and the transform offsets at that moment; moves
    /// are applied relative to both.
    /// </summary>
    private Point _dragStart, _dragOrigin;
    /// <summary>
    /// _panned becomes true once the pointer moves more than 4 px, which separates a pan from a tap
    /// on release.
    /// </summary>
    private bool _dragging, _panned;
    private DateTime _dragStartedAt;
    private bool _pianistMode;
    /// <summary>
    /// Once true, a pedal or key has taken over paging and automatic page turns stay off until
    /// pianist mode is switched on from its button.
    /// </summary>
    private bool _pagesTurnedByHand;
    /// <summary>
    /// True when two music pages are shown side by side; recomputed each time the page list is
    /// rebuilt.
    /// </summary>
    private bool _spread;
    /// <summary>
    /// Next automatic pianist page turn and the fixed spacing between turns, both set by
    /// StartAutomaticPageTurn.
    /// </summary>
    private DateTime _pageTurnAt;
    private TimeSpan _pageTurnInterval;
    /// <summary>
    /// Pixel size a music page needs at full scale; a spread is used only when two pages of this
    /// size fit.
    /// </summary>
    private const int PageWidthPx = 992;
    private const int PageHeightPx = 1543;
    /// <summary>
    /// File paths or URLs, one per page; the list's reference identity tells download callbacks
    /// whether their page list is still current.
    /// </summary>
    private List<string> _pages = new();
    /// <summary>
    /// Decoded bitmaps by page index, cleared whenever the page list is rebuilt.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> _bitmaps = new();
    /// <summary>
    /// Keeps a reference to each image while its download runs; entries leave on completion or
    /// failure.
    /// </summary>
    private readonly HashSet<BitmapImage> _downloading = new();
    /// <summary>
    /// Zoom relative to the fitted page, kept between 1 and 8 by ZoomAt and reset to 1 on every
    /// page change.
    /// </summary>
    private double _userZoom = 1.0;
    private Matrix _baseMatrix = Matrix.Identity;
    /// <summary>
    /// Stopwatch for slides alone, which run without audio.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _aloneClock = new();
    /// <summary>
    /// Whether toolbar, audio bar, page indicator and arrows are shown; SetChromeVisible is the
    /// only writer.
    /// </summary>
    private bool _chromeVisible = true;

    /// <summary>
    /// Drives the progress bar and automatic slide changes while audio plays or slides run alone.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// One-shot auto-hide timer: its handler stops it before doing anything, and StartChromeTimer
    /// restarts it after activity.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _chromeTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    // Páginas = pantallas de cada himno; " X de N" es pantallas, no páginas del PDF.
    private int _screensInHymn = 1;
    /// <summary>
    /// Updates the pianist countdown and performs the timed page turns.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pianistTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// pianistMode is honoured only for music images and only once the control has loaded;
    /// pagesTurnedByHand lets the caller start with timed turns already off.
    /// </summary>
    public ImageViewer(Himno hymn, string type, bool pianistMode = false, bool pagesTurnedByHand = false)
    {
        _hymn = hymn;
        // Any other string becomes "AlternateImgs", so an unknown type shows slides.
        _type = type == "NotesImgs" ? "NotesImgs" : "AlternateImgs";
        InitializeComponent();
        // A chosen search result loads that hymn; dismissing the search gives focus back and
        // restarts the auto-hide timer.
        Search.Chosen += GoToHymn;
        Search.Dismissed += OnSearchDismissed;
        // Preview handler on the whole control so a click anywhere outside the search panel closes
        // it.
        PreviewMouseDown += CloseSearchOnClickElsewhere;
        _audioType = _settings.DefaultAudioType;
        _playMode = _settings.DefaultPlayMode;

        // All three timer handlers run on the dispatcher thread, so they touch controls directly.
        _tick.Tick += (_, _) => Tick();
        _chromeTimer.Tick += (_, _) =>
        {
            _chromeTimer.Stop();
            // Chrome hides only if it is still visible, the side menu is closed and search is not
            // open; otherwise it stays until the next StartChromeTimer.
            if (_chromeVisible && SideMenu.Visibility != Visibility.Visible && !Search.IsOpen) SetChromeVisible(false);
        };
        _pianistTimer.Tick += (_, _) => PageTurnTick();
        // The player and the static DonorUi and Projector events outlive this control; Release
        // removes these handlers.
        _player.Broadcast += OnAudioBroadcast;
        // 700 is a placeholder height until the stage has a real size; the SizeChanged handler
        // below redoes the credit with the actual height.
        DonorUi.UpdateCredit(CreditText, 700);
        StageSurface.SizeChanged += (_, _) => DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight);
        // Layout depends on both this control's size and the audio bar's height, so either change
        // reruns it.
        SizeChanged += (_, _) => ApplyStageLayout();
        AudioBar.SizeChanged += (_, _) => ApplyStageLayout();
        DonorUi.Changed += OnDonorChanged;
        Projector.Changed += OnProjectorChanged;

        // Loading waits for Loaded because UseSpread and ApplyBaseTransform measure
        // PageHost.ActualWidth and ActualHeight, which are zero before the first layout.
        Loaded += (_, _) =>
        {
            if (_loaded || _released) return;
            _loaded = true;
            // With a player open the keyboard stays with it (screenless hymnal playing).
            if (Navigation.Main?.ViewerInBackground != true) Focus();
            // Syncs the full-screen button with the window's state, which may already be full
            // screen from an earlier viewer.
            FullScreenButton.Content = IsFullScreen ? "\uE73F" : "\uE740";
            // Builds everything for the hymn given to the constructor.
            LoadHymn(_hymn);
            // Runs after loading so the stage layout and buttons reflect whether a projector is
            // already open.
            OnProjectorChanged();
            if (pianistMode && _type == "NotesImgs")
            {
                // Assigned before SetPianistMode because passing fresh = false keeps this value,
                // while true would reset it.
                _pagesTurnedByHand = pagesTurnedByHand;
                SetPianistMode(true, false);
            }
        };
    }

    /// <summary>
    /// Exposes the surface the projector mirrors, through IHymnViewer.
    /// </summary>
    public FrameworkElement Stage => StageSurface;

    /// <summary>
    /// Idempotent teardown: unsubscribes from shared events, stops every timer and stops keeping
    /// the screen awake. Audio that is playing is left running.
    /// </summary>
    public void Release()
    {
        if (_released) return;
        _released = true;
        Search.Close();
        _player.Broadcast -= OnAudioBroadcast;
        DonorUi.Changed -= OnDonorChanged;
        Projector.Changed -= OnProjectorChanged;
        _tick.Stop();
        _chromeTimer.Stop();
        _pianistTimer.Stop();
        ScreenKeeper.Keep(false);
    }

    /// <summary>
    /// Falls back to the application's main window when the control is not yet inside a window.
    /// </summary>
    private Window? HostWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;
    /// <summary>
    /// Reads full screen from the main navigation host; false when there is none.
    /// </summary>
    private static bool IsFullScreen => Navigation.Main?.IsFullScreen ?? false;

    // Preview layout reserves the toolbar from the song's visible area until it is
    // the display itself. Pianist mode is the exception: it is only turning pages
    // while the pianist plays, so it never gets the strip it has no use for.
    private bool PreviewLayout => Projector.IsOpen && !_pianistMode;

    /// <summary>
    /// Called by Projector.Changed and once after loading.
    /// </summary>
    private void OnProjectorChanged()
    {
        // Keeps the projector and blank buttons matching the projector's state.
        Projector.UpdateButtons(ProjectorButton, BlankButton);
        // Preview needs the toolbar and the hymn selector; only the normal
        // projector is the clean display, so it starts out of the way.
        if (PreviewLayout && !_chromeVisible) SetChromeVisible(true);
        else ApplyStageLayout();
    }

    /// <summary>
    /// Reruns on every size change of the control or audio bar and whenever chrome visibility
    /// changes.
    /// </summary>
    private void ApplyStageLayout()
    {
        // The page indicator sits above the audio bar.
        PageIndicator.Margin = new Thickness(0, 0, 0, Math.Max(160, AudioBar.ActualHeight + 14));
        // Passes the toolbar and audio bar heights so the projector helper can reserve room for
        // them in preview layout.
        Projector.LayoutStage(StageFrame, this, Toolbar.ActualHeight, AudioBar.ActualHeight, PreviewLayout);
    }

    private void ProjectorButton_Click(object sender, RoutedEventArgs e)
        => Projector.Toggle(ProjectorButton, Toast);

    /// <summary>
    /// Right-click picks the output screen; the event is marked handled first so it is not
    /// processed further.
    /// </summary>
    private void ProjectorButton_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Projector.ChooseScreen(ProjectorButton);
    }

    private void BlankButton_Click(object sender, RoutedEventArgs e) => Projector.ToggleBlank();

    /// <summary>
    /// Resets all per-hymn state and rebuilds the UI for the new hymn. Order matters: _currentPage
    /// is zeroed before InitSliderConfigurations so it starts on the first screen, and
    /// LoadSlideTimes runs before the StartAutomatic check, which needs _slideEngine.
    /// </summary>
    private void LoadHymn(Himno hymn)
    {
        _hymn = hymn;
        ToolbarTitle.Text = hymn.Titulo;
        // Window title follows the hymn; HostWindow is assumed non-null here.
        HostWindow!.Title = hymn.Titulo;
        // Bitmaps belong to the previous hymn's pages and must not be reused by index.
        _bitmaps.Clear();
        _currentPage = 0;
        // Any slides-alone run belongs to the previous hymn, so its flag and clock are dropped.
        _slideAlone = false;
        _aloneClock.Reset();

        // Pianist mode only exists for music images.
        PianistButton.Visibility = _type == "NotesImgs" ? Visibility.Visible : Visibility.Collapsed;
        ApplyAutomaticVisibility();
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        // Nuevo holds the other hymnal's number; an empty value hides the menu entry.
        MenuOldHymnal.Visibility = hymn.Nuevo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MenuOldHymnal.Content = hymn.Nuevo.Length > 0 ? Strings.Format("old_label_number", hymn.Nuevo) : Strings.T("old_label");
        PlayModeButton.Content = PlayModeGlyph(_playMode);
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        AudioTypeButton.Visibility = _settings.Hymnal.HasType("Instrumental") ? Visibility.Visible : Visibility.Collapsed;
        MenuCopyLink.Visibility = Sharing.CanCopyLink ? Visibility.Visible : Visibility.Collapsed;
        // The download button's icon reflects whether this hymn's audio of the current type is
        // already on disk.
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        SelectAnimationRadio();
        // Must precede the StartAutomatic check below.
        LoadSlideTimes();
        // Timing fixes come from the server, which knows nothing about hymnals.
        // On hymnals without text timings there is nothing to correct, so the
        // item stays out of the menu instead of offering something that fails.
        TimingMenuGroup.Visibility = _repo.HasTextTimes(hymn) ? Visibility.Visible : Visibility.Collapsed;

        // Rebuilds pages, chips and the first screen, and restarts pianist page turning.
        InitSliderConfigurations();
        // Favorite and playlist icons are per hymn.
        RefreshFavoriteAndPlaylist();
        // Syncs the progress bar with the shared player, which may already be playing this hymn.
        RefreshPlayerState();
        // Resumes automatic slide changes when the audio already playing belongs to this hymn, for
        // example after reopening the viewer; instrumental audio never drives slides.
        if (_player.IsPlayingHymn(_hymn) && _slideEngine != null && _settings.AutomaticSlideOn
            && _audioType != "Instrumental") StartAutomatic();
        // Every hymn load restarts the auto-hide countdown.
        StartChromeTimer();
    }

    /// <summary>
    /// Slides alone and automatic advance need slide images and sung audio; anything else hides
    /// both buttons.
    /// </summary>
    private void ApplyAutomaticVisibility()
    {
        bool show = _type == "AlternateImgs" && _audioType != "Instrumental";
        SlideAloneButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AutoSlideButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string PlayModeGlyph(string mode) => mode switch
    {
        "Random" => "\uE8B1",
        "Sequential" => "\uE8EE",
        _ => "\uE8ED",
    };

    /// <summary>
    /// Streamed music pages use "HQ", slides "MQ".
    /// </summary>
    private string StreamedQuality()
        => _type == "NotesImgs" ? "HQ" : "MQ";

    /// <summary>
    /// Dispatcher.Invoke runs the update on the control's thread whichever thread raised the event.
    /// </summary>
    private void OnDonorChanged() => Dispatcher.Invoke(() =>
    {
        // Falls back to 700 when the stage has not been measured yet.
        DonorUi.UpdateCredit(CreditText, StageSurface.ActualHeight > 0 ? StageSurface.ActualHeight : 700);
        // For music images the page list is rebuilt, which also clears the bitmap cache and keeps
        // the current screen where it still exists.
        if (_type == "NotesImgs" && _hymn != null) InitSliderConfigurations();
    });

    // ---- pauta ----

    private void InitSliderConfigurations()
    {
        // Local images win; server URLs are used only when no local page exists for this hymn and
        // type.
        var local = _files.ImagePaths(_hymn, _type);
        _pages = local.Count > 0 ? local : ServerPaths.ImageUrls(_settings.Hymnal, StreamedQuality(), _hymn, _type);
        // A new list means indexes may point at different pages, so cached bitmaps are dropped.
        _bitmaps.Clear();

        // A spread needs pianist mode, at least two music pages and a PageHost at least 2 × 992 +
        // 24 = 2008 px wide and 1543 px high.
        _spread = _pianistMode && UseSpread(_pages.Count);
        // Spread screens hold two pages, so 5 pages give (5 + 1) / 2 = 3 screens; otherwise one
        // screen per page, and never fewer than one, even with no pages.
        _screensInHymn = _spread ? (_pages.Count + 1) / 2 : Math.Max(1, _pages.Count);
        // Keeps the current screen when possible: at screen 4 of 5 pages, switching to a spread
        // gives min(4, 2) = 2.
        _currentPage = Math.Min(_currentPage, Math.Max(0, _screensInHymn - 1));
        // With no pages the error message stays visible, because ShowPage returns before hiding
        // it.
        if (_pages.Count == 0)
        {
            PageError.Text = Strings.T("images_not_downloaded_msg");
            PageError.Visibility = Visibility.Visible;
            PageImage.Source = null;
        }

        // Chips appear only when there is more than one screen; a single-screen hymn gets an
        // empty, hidden row.
        var numbers = _pages.Count > 0 && _screensInHymn > 1
            ? Enumerable.Range(1, _screensInHymn).Select(n => n.ToString()).ToList()
            : new List<string>();
        Chips.Build(PageChips, numbers, GoToPage);
        PageChips.Visibility = numbers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The first display of a list is not animated.
        ShowPage(_currentPage, false, 0);
        // Restarts pianist timing with the new screen count; it does nothing outside pianist mode.
        StartAutomaticPageTurn();
    }

    /// <summary>
    /// Called by the page chips with a zero-based screen index.
    /// </summary>
    private void GoToPage(int screen)
    {
        if (screen != _currentPage)
        {
            // Moves the slides-alone clock to the chosen slide's start time; otherwise the next
            // tick would compute the old slide and jump back.
            if (_slideAlone && _slideEngine != null) SetAloneClock(_slideEngine.TimeOfPage(screen));
            ShowPage(screen, true, screen > _currentPage ? 1 : -1);
        }
        // Reselects the chip even when the screen did not change, so the row always shows the
        // current screen.
        Chips.Select(PageChips, _currentPage);
    }

    /// <summary>
    /// Central page display: clamps the screen, resets zoom, updates indicator, chips and arrows,
    /// then fills the right layout once bitmaps are ready.
    /// </summary>
    private void ShowPage(int screen, bool animate, int direction)
    {
        // With no pages there is nothing to clamp against: _screensInHymn - 1 would be 0 but index
        // 0 does not exist.
        if (_pages.Count == 0) return;
        screen = Math.Clamp(screen, 0, _screensInHymn - 1);
        _currentPage = screen;
        _userZoom = 1.0;
        Chips.Select(PageChips, screen);
        PageIndicatorText.Text = Strings.Format("page_of", screen + 1, _screensInHymn);
        // Arrows appear only when chrome is visible and there is a screen in that direction.
        PrevPageButton.Visibility = screen > 0 && _chromeVisible ? Visibility.Visible : Visibility.Collapsed;
        NextPageButton.Visibility = screen < _screensInHymn - 1 && _chromeVisible ? Visibility.Visible : Visibility.Collapsed;
        // Clears any earlier error; LoadBitmap or LoadFailed may set it again.
        PageError.Visibility = Visibility.Collapsed;

        if (_spread)
        {
            PageImage.Visibility = Visibility.Collapsed;
            SplitHost.Visibility = Visibility.Collapsed;
            SpreadHost.Visibility = Visibility.Visible;
            // Left half of spread screen n is page 2n.
            LoadBitmap(screen * 2, bmp => SpreadLeft.Source = bmp);
            // An odd page count leaves the last screen's right side empty: 5 pages, screen 2 shows
            // page 4 and no page 5.
            if (screen * 2 + 1 < _pages.Count)
                LoadBitmap(screen * 2 + 1, bmp => SpreadRight.Source = bmp);
            else SpreadRight.Source = null;
        }
        else
        {
            // The callback runs at once for cached or local bitmaps, or later when a download
            // finishes and its page is still on screen.
            LoadBitmap(screen, bmp =>
            {
                // Pianist mode without a spread cuts each page into two halves side by side.
                if (_pianistMode && !_spread) ShowSplitPage(bmp);
                else
                {
                    SplitHost.Visibility = Visibility.Collapsed;
                    SpreadHost.Visibility = Visibility.Collapsed;
                    PageImage.Visibility = Visibility.Visible;
                    PageImage.Source = bmp;
                    // The image is sized in pixels and the transform does all the scaling, which
                    // keeps ApplyBaseTransform and ClampToViewport in pixel units.
                    PageImage.Width = bmp.PixelWidth;
                    PageImage.Height = bmp.PixelHeight;
                    ApplyBaseTransform();
                }
            });
        }

        // The animation starts at once, even if the bitmap is still downloading.
        if (animate && direction != 0) AnimatePageChange(direction);
    }

    /// <summary>
    /// Delivers the bitmap for a page index to onReady. Cached bitmaps are delivered synchronously;
    /// out-of-range indexes do nothing.
    /// </summary>
    private void LoadBitmap(int index, Action<BitmapSource> onReady)
    {
        if (index < 0 || index >= _pages.Count) return;
        if (_bitmaps.TryGetValue(index, out var bmp)) { onReady(bmp); return; }
        var path = _pages[index];
        // The index and the page list are captured for the download callbacks. The page may change
        // before a download finishes, and then the image is cached but not shown; a new list (another
        // hymn or type) drops it, since the index would point at one of its pages.
        int expected = index;
        var pages = _pages;
        // Paths starting with "http" are downloaded; anything else is read from disk.
        if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // The loading indicator shows until the download ends or the image turns out to be
            // ready.
            PageLoading.Visibility = Visibility.Visible;
            var image = Pictures.FromUrl(path);
            // A still-downloading image is wired to completion and failure handlers.
            if (image.IsDownloading)
            {
                _downloading.Add(image);
                image.DownloadCompleted += (_, _) =>
                {
                    _downloading.Remove(image);
                    PageLoading.Visibility = Visibility.Collapsed;
                    // Frozen before caching so the bitmap can no longer change.
                    if (image.CanFreeze) image.Freeze();
                    // A rebuilt page list means this index belongs to another hymn or type, so the
                    // image is dropped.
                    if (pages != _pages) return;
                    _bitmaps[expected] = image;
                    // Cached in any case, but shown only if its screen is still on display; a
                    // visit later finds it in the cache.
                    if (IsScreenShowing(expected)) onReady(image);
                };
                // Download and decode errors are handled the same way.
                image.DownloadFailed += (_, _) => LoadFailed(expected, image, pages);
                image.DecodeFailed += (_, _) => LoadFailed(expected, image, pages);
            }
            else
            {
                // Already available without downloading, so it is cached and shown right away.
                PageLoading.Visibility = Visibility.Collapsed;
                if (image.CanFreeze) image.Freeze();
                _bitmaps[expected] = image;
                onReady(image);
            }
            return;
        }
        // Local files are loaded synchronously.
        var loadedBitmap = Pictures.FromFile(path, 0);
        // A failed file is not cached, so returning to the page tries again.
        if (loadedBitmap == null) { PageError.Text = Strings.T("loading_hymn_problem"); PageError.Visibility = Visibility.Visible; return; }
        _bitmaps[index] = loadedBitmap;
        onReady(loadedBitmap);
    }

    /// <summary>
    /// In a spread, page 5 belongs to screen 5 / 2 = 2.
    /// </summary>
    private bool IsScreenShowing(int pageIndex)
        => _spread ? pageIndex / 2 == _currentPage : pageIndex == _currentPage;

    /// <summary>
    /// Cleans up a failed download; the error shows only if the list is still current and its
    /// screen is on display.
    /// </summary>
    private void LoadFailed(int index, BitmapImage image, List<string> pages)
    {
        _downloading.Remove(image);
        PageLoading.Visibility = Visibility.Collapsed;
        if (pages != _pages) return;
        // Removing the entry lets a later visit to this page try again.
        _bitmaps.Remove(index);
        if (IsScreenShowing(index))
        {
            PageError.Text = Strings.T("images_not_downloaded_msg");
            PageError.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Fits the current page into PageHost and stores the result as the base matrix, with zoom back
    /// at 1.
    /// </summary>
    private void ApplyBaseTransform()
    {
        // Before layout PageHost has no width; PageHost_SizeChanged calls this again once it does.
        if (PageImage.Source is not BitmapSource bmp || PageHost.ActualWidth <= 0) return;
        double imgW = bmp.PixelWidth, imgH = bmp.PixelHeight;
        double viewW = PageHost.ActualWidth, viewH = PageHost.ActualHeight;
        // Slide 1920×1080 in a 1000×800 view: contain = min(0.5208, 0.7407) = 0.5208, so the slide
        // fills the width and is centred with ty = (800 − 562.5) / 2 = 118.75.
        double containScale = Math.Min(viewW / imgW, viewH / imgH);
        // Music pages fill the width.
        double widthScale = viewW / imgW;
        // Music page 992×1543 in the same view: width scale 1.008 beats contain 0.518, so the page
        // fills the width and the user scrolls down through it.
        double scale = _type == "NotesImgs" && widthScale > containScale
            ? widthScale
            : containScale;
        var m = Matrix.Identity;
        m.Scale(scale, scale);
        double tx = (viewW - imgW * scale) / 2;
        // Vertical centring applies only to the contain fit; a width-filled music page starts at
        // its top.
        double ty = scale == containScale ? (viewH - imgH * scale) / 2 : 0;
        m.Translate(tx, ty);
        _baseMatrix = m;
        PageTransform.Matrix = m;
    }

    /// <summary>
    /// Zooms around a point in PageHost coordinates while keeping the total zoom between 1 and 8.
    /// </summary>
    private void ZoomAt(Point center, double factor)
    {
        var m = PageTransform.Matrix;
        double newUserZoom = Math.Clamp(_userZoom * factor, 1.0, 8.0);
        // The factor is recomputed from the clamped zoom: at 7.5 × 1.15 = 8.625 the zoom stops at
        // 8 and the applied factor is 8 / 7.5 ≈ 1.067.
        factor = newUserZoom / _userZoom;
        // At a limit the factor is 1 and nothing changes.
        if (Math.Abs(factor - 1) < 0.0001) return;
        _userZoom = newUserZoom;
        m.ScaleAt(factor, factor, center.X, center.Y);
        PageTransform.Matrix = ClampToViewport(m);
    }

    private Matrix ClampToViewport(Matrix m)
    {
        if (PageImage.Source is not BitmapSource bmp) return m;
        // M11 and M22 are the scales, because this class only ever scales and translates the page.
        double imgW = bmp.PixelWidth * m.M11, imgH = bmp.PixelHeight * m.M22;
        double viewW = PageHost.ActualWidth, viewH = PageHost.ActualHeight;
        double tx = m.OffsetX, ty = m.OffsetY;
        // Un PDF más estrecho que la vista se centra; no se "desliza" dentro de un marco vacío.
        tx = imgW <= viewW ? (viewW - imgW) / 2 : Math.Clamp(tx, viewW - imgW, 0);
        // For a 1500 px high image in an 800 px view, ty stays between −700 and 0, so neither edge
        // moves inside the view.
        ty = imgH <= viewH ? (viewH - imgH) / 2 : Math.Clamp(ty, viewH - imgH, 0);
        m.OffsetX = tx; m.OffsetY = ty;
        return m;
    }

    /// <summary>
    /// Animates PageHost when the page changes, according to the saved animation setting.
    /// </summary>
    private void AnimatePageChange(int direction)
    {
        var anim = _settings.DefaultAnimation;
        // These three settings share one effect: the page grows horizontally from 20% width about
        // its centre.
        if (anim is "FlipHorizontalAnimationType" or "FlipPageAnimationType" or "CuboAnimationType")
        {
            var scale = new ScaleTransform(0.2, 1) { CenterX = PageHost.ActualWidth / 2 };
            PageHost.RenderTransform = scale;
            var sx = new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Clearing the transform afterwards leaves PageHost untransformed for the next
            // animation.
            sx.Completed += (_, _) => PageHost.RenderTransform = null;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            return;
        }
        // These two settings fade in from 20% opacity.
        if (anim is "BacktoFrontAnimationType" or "TabletAnimationType")
        {
            var opacity = new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(300));
            PageHost.BeginAnimation(UIElement.OpacityProperty, opacity);
            return;
        }
        // Any other setting slides in: a forward move enters from the right, a backward move from
        // the left.
        var translate = new TranslateTransform(direction > 0 ? PageHost.ActualWidth : -PageHost.ActualWidth, 0);
        PageHost.RenderTransform = translate;
        var animation = new DoubleAnimation(translate.X, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        animation.Completed += (_, _) => PageHost.RenderTransform = null;
        translate.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    /// <summary>
    /// manual = true marks user navigation: only then does the slides-alone clock jump to the new
    /// slide, while automatic moves leave the clock alone.
    /// </summary>
    private void NextPage(bool manual)
    {
        // Stops at the last screen; there is no wrap-around.
        if (_currentPage + 1 >= _screensInHymn) return;
        if (manual && _slideAlone && _slideEngine != null) SetAloneClock(_slideEngine.TimeOfPage(_currentPage + 1));
        ShowPage(_currentPage + 1, true, 1);
    }
    private void PreviousPage(bool manual)
    {
        if (_currentPage <= 0) return;
        if (manual && _slideAlone && _slideEngine != null) SetAloneClock(_slideEngine.TimeOfPage(_currentPage - 1));
        ShowPage(_currentPage - 1, true, -1);
    }

    private void PrevPageButton_Click(object sender, RoutedEventArgs e) => PreviousPage(true);
    private void NextPageButton_Click(object sender, RoutedEventArgs e) => NextPage(true);

    /// <summary>
    /// Size changes redo the split or the fitted transform for the new size.
    /// </summary>
    private void PageHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_pianistMode && !_spread && PageImage.Source is BitmapSource b) ShowSplitPage(b);
        else ApplyBaseTransform();
    }

    /// <summary>
    /// Wheel handling, in order: paging in pianist or spread mode, Ctrl zoom, vertical scrolling
    /// for music, paging for slides.
    /// </summary>
    private void PageHost_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel over the side menu belongs to the menu.
        if (SideMenu.IsMouseOver) return;
        if (_pianistMode || _spread)
        {
            // Downward wheel (negative Delta) turns forward.
            if (e.Delta < 0) NextPage(true); else PreviousPage(true);
            e.Handled = true;
            return;
        }
        // Music without Ctrl scrolls; Ctrl zooms for both image types.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || _type == "NotesImgs")
        {
            // Each notch zooms by 15% around the pointer.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                ZoomAt(e.GetPosition(PageHost), e.Delta > 0 ? 1.15 : 1 / 1.15);
            else
            {
                // Music scrolls 80 px per notch, clamped to the page.
                var cur = PageTransform.Matrix;
                double prevY = cur.OffsetY;
                cur.OffsetY += e.Delta > 0 ? 80 : -80;
                cur = ClampToViewport(cur);
                PageTransform.Matrix = cur;
                // If clamping left the offset unchanged, the page was already at that edge, so the
                // wheel turns the page instead: scrolling down at the bottom moves to the next
                // screen.
                if (Math.Abs(cur.OffsetY - prevY) < 0.5)
                {
                    if (e.Delta < 0) NextPage(true);
                    else PreviousPage(true);
                }
            }
            e.Handled = true;
            return;
        }
        if (e.Delta < 0) NextPage(true); else PreviousPage(true);
        e.Handled = true;
    }

    /// <summary>
    /// Starts a possible drag, swipe or tap.
    /// </summary>
    private void PageHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Double-click resets zoom and position, except in pianist mode.
        if (e.ClickCount == 2 && !_pianistMode) { _userZoom = 1.0; ApplyBaseTransform(); return; }
        _dragStart = e.GetPosition(PageHost);
        _dragOrigin = new Point(PageTransform.Matrix.OffsetX, PageTransform.Matrix.OffsetY);
        _dragStartedAt = DateTime.UtcNow;
        _dragging = true; _panned = false;
        // Capturing the mouse keeps move and release events coming even if the pointer leaves
        // PageHost.
        PageHost.CaptureMouse();
    }

    /// <summary>
    /// Pans the zoomed page with the pointer; pianist mode never pans.
    /// </summary>
    private void PageHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || _pianistMode) return;
        var cur = e.GetPosition(PageHost);
        double dx = cur.X - _dragStart.X, dy = cur.Y - _dragStart.Y;
        // Beyond 4 px in either direction the gesture counts as a pan, not a tap.
        if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4) _panned = true;
        if (PageImage.Source is BitmapSource bmp)
        {
            var m = PageTransform.Matrix;
            bool overflowsVertically = bmp.PixelHeight * m.M22 > PageHost.ActualHeight + 1;
            bool overflowsHorizontally = bmp.PixelWidth * m.M11 > PageHost.ActualWidth + 1;
            // A page that fits the view (within 1 px) is not moved; ClampToViewport would centre
            // it anyway.
            if (overflowsVertically || overflowsHorizontally)
            {
                m.OffsetX = _dragOrigin.X + dx;
                m.OffsetY = _dragOrigin.Y + dy;
                PageTransform.Matrix = ClampToViewport(m);
            }
        }
    }

    /// <summary>
    /// Decides whether the release was a swipe, a tap or the end of a pan.
    /// </summary>
    private void PageHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        PageHost.ReleaseMouseCapture();
        var cur = e.GetPosition(PageHost);
        double dx = cur.X - _dragStart.X;
        // Un swipe de más de 70px dentro de 400ms pasa página; si el PDF es más ancho
        // que la vista, solo se mueve dentro del área visible.
        bool isSwipe = (DateTime.UtcNow - _dragStartedAt).TotalMilliseconds <= 400;
        // A page wider than the view is panned instead, so horizontal drags never turn it.
        bool pdfBiggerThanView = PageImage.Source is BitmapSource src
            && src.PixelWidth * PageTransform.Matrix.M11 > PageHost.ActualWidth + 1;
        // A 100 px drag to the left within 300 ms turns to the next page.
        if (!_pianistMode && isSwipe && Math.Abs(dx) > 70 && !pdfBiggerThanView)
        {
            if (dx < 0) NextPage(true); else PreviousPage(true);
        }
        else if (!_panned)
        {
            // A tap with no pan leaves pianist mode, else closes the side menu, else toggles the
            // chrome.
            if (_pianistMode) SetPianistMode(false, false);
            else if (SideMenu.Visibility == Visibility.Visible) SideMenu.Visibility = Visibility.Collapsed;
            else SetChromeVisible(!_chromeVisible);
        }
    }

    /// <summary>
    /// Keys that turn pages in pianist mode, including media and volume keys sent by pedals and
    /// clickers.
    /// </summary>
    private static bool IsPageTurnKey(Key key) => key switch
    {
        Key.Enter or Key.Space or Key.PageUp or Key.PageDown
            or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.VolumeDown or Key.VolumeUp or Key.MediaNextTrack or Key.MediaPreviousTrack => true,
        _ => false,
    };

    // Previous-page keys.
    private static bool TurnsBackwards(Key key) => key switch
    {
        Key.PageUp or Key.Left or Key.Up or Key.VolumeDown or Key.MediaPreviousTrack => true,
        _ => false,
    };

    // Pedals and presenter clickers are treated as what they mostly look like in
    // practice: keyboards the pianist cannot see. They turn pages silently.
    private void Viewer_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys pressed in the search box are left to it.
        if (!Search.IsKeyboardFocusWithin) HandlePedalKey(e);
    }

    /// <summary>
    /// In pianist mode every page-turn key turns a page and is marked handled before the normal key
    /// handling sees it.
    /// </summary>
    private void HandlePedalKey(KeyEventArgs e)
    {
        if (_pianistMode && IsPageTurnKey(e.Key))
        {
            // Once a controller drives the pages, the hymn's own tempo would only
            // fight it; the pianist keeps full control from this point on.
            if (!_pagesTurnedByHand)
            {
                // The first key press switches timed turning off for good; only turning pianist
                // mode on from its button resets this.
                _pagesTurnedByHand = true;
                StopAutomaticPageTurn();
                Toast.Show(Strings.T("pianist_mode_controller"));
            }
            // Passes manual = false; slides alone never runs in pianist mode, which exists only
            // for music images.
            if (TurnsBackwards(e.Key)) PreviousPage(false);
            else NextPage(false);
            e.Handled = true;
        }
    }

    private void Viewer_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!Search.IsKeyboardFocusWithin) HandleKey(e);
    }

    /// <summary>
    /// Pedal handling comes first; keys it handles end here.
    /// </summary>
    public void HandleKey(KeyEventArgs e)
    {
        HandlePedalKey(e);
        if (e.Handled) return;
        // Outside pianist mode a key that SearchKey turns into text opens search with that text.
        if (!_pianistMode && HymnSearchPanel.SearchKey(e) is { } typed) { OpenSearch(typed); return; }
        switch (e.Key)
        {
            // B toggles blanking only while a projector is open.
            case Key.B when Projector.IsOpen:
                Projector.ToggleBlank();
                e.Handled = true;
                break;
            case Key.PageDown or Key.Right or Key.Down:
                NextPage(true);
                e.Handled = true;
                break;
            case Key.PageUp or Key.Left or Key.Up:
                PreviousPage(true);
                e.Handled = true;
                break;
            // Space plays or pauses this hymn's audio, or starts it.
            case Key.Space:
                ProcessHymnAudio();
                e.Handled = true;
                break;
            // Escape backs out one level: pianist mode, then full screen, then hidden chrome, and
            // finally closes the viewer.
            case Key.Escape:
                if (_pianistMode) SetPianistMode(false, false);
                else if (IsFullScreen) SetFullScreen(false);
                else if (!_chromeVisible) SetChromeVisible(true);
                else Navigation.CloseViewer();
                e.Handled = true;
                break;
            case Key.F11:
                SetFullScreen(!IsFullScreen);
                e.Handled = true;
                break;
            // N and P change hymn without starting audio and do not mark the key handled.
            case Key.N:
                NavigateToNeighbour(1, false);
                break;
            case Key.P:
                NavigateToNeighbour(-1, false);
                break;
        }
    }

    // ---- modo pianista ----

    private void PianistButton_Click(object sender, RoutedEventArgs e) => SetPianistMode(!_pianistMode, true);

    /// <summary>
    /// fresh = true comes from the button and clears the hand-turned flag so timed turning can
    /// start again. Entering pianist mode goes full screen, keeps the screen awake and hides the
    /// chrome. The page list is rebuilt from screen 0 at Loaded priority, so UseSpread measures
    /// PageHost after the full-screen layout has settled.
    /// </summary>
    private void SetPianistMode(bool on, bool fresh)
    {
        // Slide viewers ignore pianist mode.
        if (_type != "NotesImgs") return;
        _pianistMode = on;
        if (fresh) _pagesTurnedByHand = false;
        SetFullScreen(on);
        ScreenKeeper.Keep(on);
        if (on)
        {
            SetChromeVisible(false);
            // Shown only when turning on.
            Toast.Show(Strings.T("pianist_mode_on"));
        }
        else SetChromeVisible(true);
        // Rebuild pages after the layout settles (two pages side by side or one).
        Dispatcher.BeginInvoke(() => { _currentPage = 0; InitSliderConfigurations(); },
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // Two pages side by side only when both fit at full size.
    private bool UseSpread(int pages) =>
        pages >= 2 && _type == "NotesImgs"
        && (PageHost.ActualWidth - 24) / 2 >= PageWidthPx && PageHost.ActualHeight >= PageHeightPx;

    // The page is cut in two halves shown side by side, each scaled to fit its column.
    private void ShowSplitPage(BitmapSource bmp)
    {
        // The full page is loaded into both SplitLeft and SplitRight, and each is clipped to one
        // half.
        PageImage.Visibility = Visibility.Collapsed;
        SpreadHost.Visibility = Visibility.Collapsed;
        SplitHost.Visibility = Visibility.Visible;
        PageImage.Source = bmp;
        // The cut row splits the page into an upper half on the left and a lower half on the
        // right.
        int cut = FindBlankBand(bmp);
        // Each column gets half the width less 12 px and the full height.
        double viewW = Math.Max(1, (PageHost.ActualWidth - 12) / 2);
        double viewH = Math.Max(1, PageHost.ActualHeight);

        int lowerHeight = bmp.PixelHeight - cut;
        // Both images are sized in pixels so clips and transforms use bitmap coordinates.
        SplitLeft.Source = bmp;
        SplitLeft.Width = bmp.PixelWidth; SplitLeft.Height = bmp.PixelHeight;
        SplitRight.Source = bmp;
        SplitRight.Width = bmp.PixelWidth; SplitRight.Height = bmp.PixelHeight;
        // Filling each control vertically would cut the top half exactly where
        // music usually starts; contain instead, so the whole first staff remains.
        double scale = Math.Min(viewW / bmp.PixelWidth, viewH / cut);
        var m = Matrix.Identity;
        m.Scale(scale, scale);
        m.Translate((viewW - bmp.PixelWidth * scale) / 2, 0);
        SplitLeftTransform.Matrix = m;
        // The left image shows rows 0 to cut.
        SplitLeft.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, bmp.PixelWidth, cut));

        // The lower half is fitted separately, since it may be taller than the upper one.
        double lowerScale = Math.Min(viewW / bmp.PixelWidth, viewH / lowerHeight);
        var mRight = Matrix.Identity;
        mRight.Scale(lowerScale, lowerScale);
        // Moves the lower half up by the scaled cut height so its first row sits at the top of the
        // right column.
        mRight.Translate((viewW - bmp.PixelWidth * lowerScale) / 2, -cut * lowerScale);
        SplitRightTransform.Matrix = mRight;
        // The right image shows rows from cut to the bottom.
        SplitRight.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, cut, bmp.PixelWidth, lowerHeight));
    }

    // The cut goes at the lightest row between 35% and 65% of the page height,
    // preferring rows near the middle, so it lands on a gap between staves.
    private static int FindBlankBand(BitmapSource bmp)
    {
        try
        {
            // Gray8 gives one byte per pixel, which is why the stride equals the width.
            var gray = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Gray8, null, 0);
            int w = gray.PixelWidth, h = gray.PixelHeight;
            // For a 1000 px page the search covers rows 350 to 649 around centre 500.
            int from = (int)(h * 0.35), to = (int)(h * 0.65);
            int stride = w;
            // Only the rows in the search band are copied.
            var pixels = new byte[stride * (to - from)];
            gray.CopyPixels(new Int32Rect(0, from, w, to - from), pixels, stride, 0);
            int best = h / 2;
            long bestScore = long.MinValue;
            int center = h / 2;
            for (int y = from; y < to; y++)
            {
                long lightness = 0;
                int row = (y - from) * stride;
                // Every other pixel is summed; a higher sum means a lighter row.
                for (int x = 0; x < w; x += 2) lightness += pixels[row + x];
                // The penalty is half a gray level per sampled pixel for each row of distance: a
                // row 100 px from centre must average 50 levels lighter to beat the centre row.
                long score = lightness * 2 - Math.Abs(y - center) * (w / 2);
                if (score > bestScore) { bestScore = score; best = y; }
            }
            // Any exception during conversion or copying falls back to the middle row.
            return best;
        }
        catch (Exception) { return bmp.PixelHeight / 2; }
    }

    /// <summary>
    /// Turns pianist pages at even intervals: a 180 s hymn with 3 screens turns every 60 s. Needs
    /// pianist mode, no controller in charge and at least two screens.
    /// </summary>
    private void StartAutomaticPageTurn()
    {
        // Stopping first avoids two timing runs overlapping.
        StopAutomaticPageTurn();
        if (!_pianistMode || _pagesTurnedByHand || _screensInHymn < 2) return;
        _pageTurnInterval = TimeSpan.FromMilliseconds(HymnLengthMillis() / _screensInHymn);
        _pageTurnAt = DateTime.UtcNow + _pageTurnInterval;
        PianistCountdown.Visibility = Visibility.Visible;
        _pianistTimer.Start();
    }

    private void StopAutomaticPageTurn()
    {
        // Hides the countdown and zeroes it.
        _pianistTimer.Stop();
        PianistCountdown.Visibility = Visibility.Collapsed;
        PianistCountdown.Value = 0;
    }

    // Pages turn at even intervals over the hymn's length, whether or not audio
    // is going along with it.
    private void PageTurnTick()
    {
        // Also stops itself if pianist mode ended or a controller took over.
        if (!_pianistMode || _pagesTurnedByHand) { StopAutomaticPageTurn(); return; }
        var remaining = _pageTurnAt - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            // On the last screen there is nothing more to turn, so the timer stops.
            if (_currentPage + 1 >= _screensInHymn) { StopAutomaticPageTurn(); return; }
            NextPage(false);
            // The next turn is timed from now, not from the missed deadline.
            _pageTurnAt = DateTime.UtcNow + _pageTurnInterval;
            remaining = _pageTurnInterval;
        }
        // Countdown runs from 0 to 1000: with 15 s left of 60 s the value is 750.
        double fraction = 1 - remaining.TotalMilliseconds / Math.Max(1, _pageTurnInterval.TotalMilliseconds);
        PianistCountdown.Value = Math.Clamp(fraction * 1000, 0, 1000);
    }

    /// <summary>
    /// The hymn's length in ms, taken from the last text time in seconds.
    /// </summary>
    private double HymnLengthMillis()
    {
        try
        {
            var times = _repo.GetTimesText(_hymn);
            // A last time of 185.5 gives 185500 ms; 10 s or less is not trusted.
            if (times != null && times.Count > 0 && times[^1] > 10) return times[^1] * 1000;
        }
        catch (Exception) { }
        // With no usable times, or if reading them throws, the hymn counts as two minutes.
        return 120000;
    }

    // Slides alone run without an audio file, so they get their own clock.
    private double ClockMs()
    {
        // Slides alone use offset plus stopwatch; otherwise the player's position counts only when
        // it is playing this hymn, and 0 otherwise.
        if (_slideAlone) return _aloneOffsetMs + _aloneClock.Elapsed.TotalMilliseconds;
        return _player.IsPlayingHymn(_hymn) ? _player.PositionMs : 0;
    }

    /// <summary>
    /// Turns on automatic slide changes; needs slide times.
    /// </summary>
    private void StartAutomatic()
    {
        if (_slideEngine == null) return;
        _autoRunning = true;
        // The tick may already be running for the progress bar.
        if (!_tick.IsEnabled) _tick.Start();
    }

    /// <summary>
    /// The tick keeps running while this hymn's audio plays or slides run alone, so the progress
    /// bar keeps moving.
    /// </summary>
    private void StopAutomatic()
    {
        _autoRunning = false;
        if (!_player.IsPlayingHymn(_hymn) && !_slideAlone) _tick.Stop();
    }

    /// <summary>
    /// Runs every 50 ms: updates the progress bar, ends slides alone when finished, and changes
    /// slides by time.
    /// </summary>
    private void Tick()
    {
        double ms = ClockMs();
        if (!_seeking)
        {
            // Capped at Maximum because the clock can run past the known length.
            AudioProgress.Value = Math.Min(AudioProgress.Maximum, ms);
            TimeProgress.Text = TextUtil.FormatDuration(ms);
        }

        if (_slideAlone)
        {
            // Slides alone end 1.5 s after the last timing.
            if (_slideEngine != null && ms > _slideEngine.TotalMs + 1500)
            {
                StopSlideAlone();
                return;
            }
        }

        // Automatic changes need the setting on and no spread; spreads only occur in pianist mode.
        if (_autoRunning && _slideEngine != null && _settings.AutomaticSlideOn && !_spread)
        {
            // The engine maps the clock to a slide; a change in either direction animates that
            // way.
            int page = _slideEngine.PageAt(ms);
            if (page != _currentPage) ShowPage(page, true, page > _currentPage ? 1 : -1);
        }
    }

    /// <summary>
    /// Restarts the slides-alone clock at the given ms, used by page changes and seeking.
    /// </summary>
    private void SetAloneClock(double ms)
    {
        _aloneOffsetMs = ms;
        _aloneClock.Restart();
    }

    /// <summary>
    /// Runs the slides on their own clock; any audio playing is closed first.
    /// </summary>
    private void StartSlideAlone()
    {
        if (_slideEngine == null) return;
        if (_player.IsPlaying) _player.CloseService();
        _slideAlone = true;
        // Starts 2 s before the first timed slide, never below 0: FirstMs 5000 starts at 3000,
        // FirstMs 1200 at 0.
        SetAloneClock(Math.Max(0, _slideEngine.FirstMs - 2000));
        SlideAloneButton.Content = "\uE71A";
        // The progress bar spans the slide timings, so seeking moves the clock.
        AudioProgress.Maximum = _slideEngine.TotalMs;
        AudioProgress.IsEnabled = true;
        TimeTotal.Text = TextUtil.FormatDuration(_slideEngine.TotalMs);
        Toast.Show(Strings.T("slide_alone_start_txt"));
        StartAutomatic();
    }

    /// <summary>
    /// Ends slides alone, stops automatic changes and clears the progress bar.
    /// </summary>
    private void StopSlideAlone()
    {
        _slideAlone = false;
        _aloneClock.Reset();
        SlideAloneButton.Content = "\uE916";
        StopAutomatic();
        ResetProgressBar();
        Toast.Show(Strings.T("slide_alone_end_txt"));
    }

    private void SlideAloneButton_Click(object sender, RoutedEventArgs e)
    {
        // Slides alone need both slide timings and automatic advance turned on.
        if (_slideEngine == null || !_settings.AutomaticSlideOn)
        {
            Toast.Show(Strings.T("automatic_options_disabled"));
            return;
        }
        if (_slideAlone) StopSlideAlone();
        else StartSlideAlone();
    }

    // While the slides are being advanced automatically, the setting stays as it is.
    private void AutoSlideButton_Click(object sender, RoutedEventArgs e)
    {
        // Reverts the toggle the click made, so the check box keeps showing the saved setting.
        if (_autoRunning)
        {
            AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
            Toast.Show(Strings.T("disabled_options_txt"));
            return;
        }
        // Only this path changes the saved setting.
        _settings.AutomaticSlideOn = !_settings.AutomaticSlideOn;
        AutoSlideButton.IsChecked = _settings.AutomaticSlideOn;
        Toast.Show(Strings.T(_settings.AutomaticSlideOn ? "auto_advance_on_txt" : "auto_advance_off_txt"));
    }

    /// <summary>
    /// Clears progress and times and disables seeking; the play button shows its idle state.
    /// </summary>
    private void ResetProgressBar()
    {
        AudioProgress.Value = 0; AudioProgress.IsEnabled = false;
        TimeProgress.Text = Strings.T("time_placeholder"); TimeTotal.Text = Strings.T("time_placeholder");
        PlayPauseButton.Content = "\uE768";
    }

    /// <summary>
    /// Copies the shared player's state into this viewer.
    /// </summary>
    private void RefreshPlayerState()
    {
        bool forThisHymn = _player.IsPlayingHymn(_hymn);
        if (forThisHymn)
        {
            double dur = _player.DurationMs;
            // A zero duration falls back to a maximum of 1000 to keep a usable range.
            AudioProgress.Maximum = dur > 0 ? dur : 1000;
            AudioProgress.IsEnabled = true;
            TimeTotal.Text = TextUtil.FormatDuration(dur);
            PlayPauseButton.Content = _player.IsRunning ? "\uE769" : "\uE768";
            // Progress needs the tick even without automatic slides.
            if (!_tick.IsEnabled) _tick.Start();
        }
        else if (!_slideAlone) ResetProgressBar();
        if (_player.IsPlaying)
        {
            // When anything is playing, the play mode shown follows the player's flags, not the
            // saved default.
            _playMode = _player.IsRandomPlaying ? "Random" : (_player.IsSequentialPlaying ? "Sequential" : "Single");
            PlayModeButton.Content = PlayModeGlyph(_playMode);
        }
    }

    /// <summary>
    /// Player events are handled on the dispatcher in arrival order.
    /// </summary>
    private void OnAudioBroadcast(AudioEvent audioEvent, AudioTrack? track) => Dispatcher.BeginInvoke(() =>
    {
        switch (audioEvent)
        {
            case AudioEvent.Ready:
                BusyVeil.Visibility = Visibility.Collapsed;
                // A queue moved on to another hymn; the viewer follows it, using track index + 1
                // as the hymn number.
                if (track != null && track.Identifier != _hymn.NumeroHimno)
                {
                    var entry = _repo.Find(track.Index + 1);
                    // LoadHymn takes care of the rest, including restarting automatic slides, so
                    // the code below is skipped.
                    if (entry != null) { LoadHymn(_repo.LoadFull(entry)); return; }
                }
                RefreshPlayerState();
                DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
                Toast.Show(Strings.T("playing_msg"));
                // Audio that is ready restarts slides from the first screen when it is sung and
                // automatic advance is on.
                if (_slideEngine != null && _settings.AutomaticSlideOn && _audioType != "Instrumental")
                {
                    ShowPage(0, false, 0);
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
                // Keeps the busy veil up while a queue moves to its next track.
                if (_player.PlayingQueue) BusyVeil.Visibility = Visibility.Visible;
                break;
            case AudioEvent.Closed:
                BusyVeil.Visibility = Visibility.Collapsed;
                // Audio closing does not end slides alone, which started by closing the audio.
                if (!_slideAlone)
                {
                    StopAutomatic();
                    ResetProgressBar();
                }
                break;
            case AudioEvent.StateChanged:
                RefreshPlayerState();
                break;
        }
    });

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e) => ProcessHymnAudio();

    /// <summary>
    /// If this hymn is playing, toggles pause. Otherwise starts it with the saved play mode,
    /// replacing any other audio.
    /// </summary>
    private void ProcessHymnAudio()
    {
        if (_player.IsPlayingHymn(_hymn))
        {
            _player.TogglePlayPause();
            PlayPauseButton.Content = _player.IsRunning ? "\uE769" : "\uE768";
            return;
        }
        // Audio and slides alone never run together.
        if (_slideAlone) StopSlideAlone();
        var track = AudioTrack.For(_hymn, _audioType, _files);
        BusyVeil.Visibility = Visibility.Visible;
        // The saved default wins over the mode shown on the button.
        _playMode = _settings.DefaultPlayMode;
        _player.CloseService();
        switch (_playMode)
        {
            case "Random":
                var queue = new List<AudioTrack> { track };
                // Random: this hymn first, then every other hymn in random order.
                queue.AddRange(AudioPlayer.TracksFor(_repo.Himnos.Where(h => h.NumeroHimno != _hymn.NumeroHimno).OrderBy(_ => Random.Shared.Next()), _audioType));
                _player.IsRandomPlaying = true; _player.IsSequentialPlaying = false;
                _player.SetQueue(queue);
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("random_play_text"));
                break;
            case "Sequential":
                _player.IsRandomPlaying = false; _player.IsSequentialPlaying = true;
                // Sequential: from this hymn's position to the end of the repository list.
                _player.SetQueue(AudioPlayer.TracksFor(_repo.Himnos.Skip(_hymn.Index), _audioType));
                _player.StartPlayingQueue(0);
                Toast.Show(Strings.T("seq_play_text"));
                break;
            default:
                _player.PlaySingle(track);
                break;
        }
        // Set to the playing icon at once, before the player reports Ready.
        PlayPauseButton.Content = "\uE769";
    }

    /// <summary>
    /// Closes any audio, for this hymn or another; with nothing playing it only shows a message.
    /// </summary>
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
        // More than 3 s into this hymn's running audio, the button restarts it; otherwise it goes
        // to the previous hymn and plays it.
        if (_player.IsPlayingHymn(_hymn) && _player.IsRunning && _player.PositionMs > 3000) { _player.SeekTo(0); return; }
        NavigateToNeighbour(-1, true);
    }
    private void PlayNextButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(1, true);
    private void PreviousHymnButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(-1, false);
    private void NextHymnButton_Click(object sender, RoutedEventArgs e) => NavigateToNeighbour(1, false);

    /// <summary>
    /// Moves to the hymn numbered one above or below and wraps around: hymn 1 going back becomes
    /// hymn Count.
    /// </summary>
    private void NavigateToNeighbour(int direction, bool play)
    {
        int n = _hymn.Number + direction;
        if (n < 1) n = _repo.Count;
        else if (n > _repo.Count) n = 1;
        var entry = _repo.Find(n);
        // A missing number leaves the current hymn on screen.
        if (entry == null) return;
        ShowHymn(_repo.LoadFull(entry), play);
    }

    /// <summary>
    /// Switches hymn. With play = true the current audio is closed and the new hymn's audio starts.
    /// </summary>
    private void ShowHymn(Himno full, bool play)
    {
        if (_slideAlone) StopSlideAlone();
        if (play && _player.IsPlaying) _player.CloseService();
        StopAutomatic();
        LoadHymn(full);
        if (play) ProcessHymnAudio();
    }

    // The button toggles the search panel.
    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the search panel open or closed.
        if (Search.IsOpen) Search.Close();
        else OpenSearch("");
    }

    /// <summary>
    /// Search keeps the chrome visible: the side menu closes and the auto-hide timer stops until
    /// the search is dismissed.
    /// </summary>
    private void OpenSearch(string typed = "")
    {
        SideMenu.Visibility = Visibility.Collapsed;
        SetChromeVisible(true);
        _chromeTimer.Stop();
        Search.Open(typed);
    }

    private void GoToHymn(Himno entry)
    {
        // The same song reloaded from disk would reset an image hymn to its first
        // page and stop its audio for no reason.
        if (_released || entry.Number == _hymn.Number) return;
        // A failed load shows a message and keeps the current hymn.
        Himno full;
        try { full = _repo.LoadFull(entry); }
        catch (Exception) { Toast.Show(Strings.T("loading_hymn_problem")); return; }
        // Search results open without starting audio.
        ShowHymn(full, false);
    }

    private void OnSearchDismissed()
    {
        // Ignores dismissals that arrive after Release.
        if (_released) return;
        Focus();
        StartChromeTimer();
    }

    // A click anywhere outside the search panel and its button closes the panel.
    private void CloseSearchOnClickElsewhere(object? sender, MouseButtonEventArgs e)
    {
        // Clicks on the search button are left to its own toggle.
        if (Search.IsOpen && !Search.IsMouseOver && !SearchButton.IsMouseOver) Search.Close();
    }

    /// <summary>
    /// Switches between sung and instrumental audio when the hymnal has instrumental audio, saving
    /// the choice.
    /// </summary>
    private void AudioTypeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_settings.Hymnal.HasType("Instrumental")) return;
        if (_slideAlone) StopSlideAlone();
        _audioType = _audioType == "Cantado" ? "Instrumental" : "Cantado";
        _settings.DefaultAudioType = _audioType;
        AudioTypeButton.Content = _audioType == "Instrumental" ? "\uE8D6" : "\uE720";
        Toast.Show(Strings.T(_audioType == "Instrumental" ? "changed_to_instrumental_msg" : "changed_to_sing_msg"));
        // Any audio playing is closed, along with automatic slides and progress.
        if (_player.IsPlaying) { _player.CloseService(); StopAutomatic(); ResetProgressBar(); }
        DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        // Instrumental hides the slides-alone and automatic advance buttons.
        ApplyAutomaticVisibility();
    }

    private void PlayModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Single → Random → Sequential → Single; an unknown value becomes Single.
        _playMode = _playMode switch
        {
            "Single" => "Random",
            "Random" => "Sequential",
            _ => "Single"
        };
        _settings.DefaultPlayMode = _playMode;
        PlayModeButton.Content = PlayModeGlyph(_playMode);
        Toast.Show(Strings.T(_playMode switch
        {
            "Random" => "random_playing_text",
            "Sequential" => "seq_playing_text",
            _ => "single_playing_text"
        }));
        // A running playback is closed, so the new mode applies on the next play.
        if (_player.IsPlaying) { _player.CloseService(); StopAutomatic(); ResetProgressBar(); }
    }

    /// <summary>
    /// Downloads this hymn's audio for the current type after confirmation. async void, so errors
    /// are caught and shown here.
    /// </summary>
    private async void DownloadAloneButton_Click(object sender, RoutedEventArgs e)
    {
        if (!HostWindow!.Confirm(Strings.T("acci_n_requerida"), Strings.T(_files.IsDownloaded(_hymn, _audioType) ? "redownload_msj" : "download_alone_msj"))) return;
        var quality = _settings.GetQuality(_audioType);
        var url = ServerPaths.AudioDownloadUrl(_settings.Hymnal, _audioType, quality, _hymn);
        var dest = _files.AudioPath(_hymn, _audioType);
        // Playback of this hymn is closed before its file is downloaded.
        if (_player.IsPlayingHymn(_hymn)) { _player.CloseService(); StopAutomatic(); ResetProgressBar(); }
        BusyVeil.Visibility = Visibility.Visible;
        try
        {
            await DownloadService.DownloadFileAsync(url, dest);
            Toast.Show(Strings.T("audio_already_downloaded_txt"));
        }
        catch (Exception ex)
        {
            Toast.Show(Strings.Format("download_failed_one", _hymn.Titulo) + "\n" + ex.Message);
        }
        finally
        {
            BusyVeil.Visibility = Visibility.Collapsed;
            // Runs after success or failure, so the icon shows whether the file is now on disk.
            DownloadAloneButton.Content = _files.IsDownloaded(_hymn, _audioType) ? "\uE73E" : "\uE896";
        }
    }

    // Slider seeking
    private void AudioProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _seeking = true;
    /// <summary>
    /// Seeks once the thumb is released.
    /// </summary>
    private void AudioProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _seeking = false;
        ApplySeek(AudioProgress.Value);
    }
    private void AudioProgress_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A drag seeks in DragCompleted, so a click during a drag is ignored here.
        if (_seeking) return;
        // Seek on the next layout pass so one click jumps the full distance.
        Dispatcher.BeginInvoke(() => ApplySeek(AudioProgress.Value),
            System.Windows.Threading.DispatcherPriority.Input);
    }
    private void AudioProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While dragging, the time label follows the thumb.
        if (_seeking) TimeProgress.Text = TextUtil.FormatDuration(e.NewValue);
    }

    /// <summary>
    /// Slides alone move their own clock; otherwise only this hymn's audio is seeked.
    /// </summary>
    private void ApplySeek(double ms)
    {
        if (_slideAlone) { SetAloneClock(ms); return; }
        if (_player.IsPlayingHymn(_hymn)) _player.SeekTo(ms);
    }

    // ---- Controles temporales: se ocultan solos tras 10s sin actividad ----

    private void StartChromeTimer()
    {
        // Any call restarts the 10 s countdown from zero; pianist mode never hides chrome by
        // timer.
        _chromeTimer.Stop();
        // Never while projecting: the song's visible area stays untouched.
        if (!_pianistMode && !PreviewLayout) _chromeTimer.Start();
    }

    /// <summary>
    /// Shows or hides toolbar, audio bar, page indicator and arrows; while previewing on a
    /// projector it always shows them.
    /// </summary>
    private void SetChromeVisible(bool visible)
    {
        // Preview: closing the controls would leave nothing to project with.
        visible |= PreviewLayout;
        _chromeVisible = visible;
        // The stage layout depends on the chrome's visibility.
        ApplyStageLayout();
        Toolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AudioBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PageIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PrevPageButton.Visibility = visible && _currentPage > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextPageButton.Visibility = visible && _currentPage < _screensInHymn - 1 ? Visibility.Visible : Visibility.Collapsed;
        // Hiding stops the auto-hide timer and closes the side menu.
        if (visible) StartChromeTimer();
        else { _chromeTimer.Stop(); SideMenu.Visibility = Visibility.Collapsed; }
    }

    private void SetFullScreen(bool on)
    {
        // Full screen belongs to the navigation host; the button only mirrors the request.
        Navigation.Main?.SetFullScreen(on);
        FullScreenButton.Content = on ? "\uE73F" : "\uE740";
    }

    private void FullScreenButton_Click(object sender, RoutedEventArgs e) => SetFullScreen(!IsFullScreen);
    private void BackButton_Click(object sender, RoutedEventArgs e) => Navigation.CloseViewer();

    /// <summary>
    /// Closes search and toggles the side menu, with the auto-hide timer stopped while it is open.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        Search.Close();
        SideMenu.Visibility = SideMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _chromeTimer.Stop();
    }

    private void RefreshFavoriteAndPlaylist()
    {
        // Favorites are stored as a CSV in settings; the playlist icon ignores the favorites list.
        bool fav = HymnRepository.CsvContains(_settings.FavoritesCsv, _hymn);
        FavoriteButton.Content = fav ? "\uE735" : "\uE734";
        PlaylistButton.Content = _lists.IsInAnyListBesidesFavorites(_hymn.NumeroHimno) ? "\uE738" : "\uE710";
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        // CsvToggle returns the new CSV and reports whether the hymn was added or removed.
        _settings.FavoritesCsv = HymnRepository.CsvToggle(_settings.FavoritesCsv, _hymn, out bool added);
        Toast.Show(Strings.T(added ? "added_to_favorites_msg" : "deleted_from_favorites_msg"));
        RefreshFavoriteAndPlaylist();
    }

    private void PlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        ListDialogs.ShowAddToList(HostWindow!, _lists, _hymn, isFavorite: false);
        // Icons are refreshed after the dialog call returns.
        RefreshFavoriteAndPlaylist();
    }

    private void MenuShare_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, false, Toast);
    private void MenuCopyLink_Click(object sender, RoutedEventArgs e) => Sharing.Share(_hymn, true, Toast);

    /// <summary>
    /// Only slide images get an engine; the slide count passed is at least 1.
    /// </summary>
    private void LoadSlideTimes()
    {
        var times = _type == "AlternateImgs" ? _repo.GetTimesSlides(_hymn) : null;
        _slideEngine = times != null && times.Count > 0 ? new SlideTimingEngine(times, Math.Max(1, _hymn.Slides)) : null;
    }

    /// <summary>
    /// Opens the timing correction page for this hymn after stopping slides alone, audio and
    /// automatic changes.
    /// </summary>
    private void MenuCorrectTimings_Click(object sender, RoutedEventArgs e)
    {
        SideMenu.Visibility = Visibility.Collapsed;
        // No timings means nothing to correct, not a locked-out feature to apologise for.
        if (!_repo.HasTextTimes(_hymn)) return;
        if (_slideAlone) StopSlideAlone();
        if (_player.IsPlaying) _player.CloseService();
        StopAutomatic();
        ResetProgressBar();
        bool slides = _type == "AlternateImgs";
        var spec = TimingCorrections.SpecFor(_repo, _files, _settings, _hymn, 1, slides,
            slides && !_spread ? _currentPage + 1 : 0);
        // A spec that does not fit means the page is not opened.
        if (!spec.Fits) return;
        var page = new TimingCorrectionPage(spec, AppServices.TimingFixes, _settings.DonorDesktopId);
        Navigation.ShowPage(page);
        // Timings are reloaded only when a fix was sent.
        if (!_released && page.Changed)
        {
            // Slide times and player state reload after the page reports a change and the viewer
            // is still alive.
            LoadSlideTimes();
            RefreshPlayerState();
        }
    }

    private void MenuTextHymnal_Click(object sender, RoutedEventArgs e)
    {
        // Slides alone end before leaving for the text view.
        if (_slideAlone) StopSlideAlone();
        Navigation.ShowViewer(new TextViewer(_hymn));
    }

    private void MenuSlidesHymnal_Click(object sender, RoutedEventArgs e)
    {
        // Switching to the type already shown only shows a message.
        if (_type == "AlternateImgs") { Toast.Show(Strings.T("already_alternative_hym_msg")); return; }
        Navigation.ShowViewer(new ImageViewer(_hymn, "AlternateImgs"));
    }

    private void MenuNotesHymnal_Click(object sender, RoutedEventArgs e)
    {
        if (_type == "NotesImgs") { Toast.Show(Strings.T("already_notes_hym_msg")); return; }
        Navigation.ShowViewer(new ImageViewer(_hymn, "NotesImgs"));
    }

    /// <summary>
    /// Shows the hymn's number in the other hymnal.
    /// </summary>
    private void MenuOldHymnal_Click(object sender, RoutedEventArgs e)
        => HostWindow!.Info(Strings.Format("old_label_number", _hymn.Nuevo), Strings.Format("old_hymn_number", _hymn.Nuevo));

    /// <summary>
    /// Checks the radio button for the saved animation; an unknown value checks Slide.
    /// </summary>
    private void SelectAnimationRadio()
    {
        var anim = _settings.DefaultAnimation;
        AnimSlide.IsChecked = anim == "SlideAnimationType";
        AnimBackFront.IsChecked = anim == "BacktoFrontAnimationType";
        AnimCube.IsChecked = anim == "CuboAnimationType";
        AnimFlipHorizontal.IsChecked = anim == "FlipHorizontalAnimationType";
        AnimFlipPage.IsChecked = anim == "FlipPageAnimationType";
        AnimTablet.IsChecked = anim == "TabletAnimationType";
        if (AnimSlide.IsChecked != true && AnimBackFront.IsChecked != true && AnimCube.IsChecked != true
            && AnimFlipHorizontal.IsChecked != true && AnimFlipPage.IsChecked != true && AnimTablet.IsChecked != true)
            AnimSlide.IsChecked = true;
    }

    private void Animation_Click(object sender, RoutedEventArgs e)
    {
        // Maps the clicked radio button to its setting name; any other sender saves the slide
        // animation.
        _settings.DefaultAnimation = sender switch
        {
            var s when s == AnimBackFront => "BacktoFrontAnimationType",
            var s when s == AnimCube => "CuboAnimationType",
            var s when s == AnimFlipHorizontal => "FlipHorizontalAnimationType",
            var s when s == AnimFlipPage => "FlipPageAnimationType",
            var s when s == AnimTablet => "TabletAnimationType",
            _ => "SlideAnimationType",
        };
        SideMenu.Visibility = Visibility.Collapsed;
    }
}
