using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The main screen of one hymnal: the hymn list with search, index and lists, the hymnal switcher
/// and the menu; above it the viewer, and above that the pages. App.OpenMainWindow makes a new
/// one whenever the hymnal changes, since the panels and viewers capture the repository.
/// </summary>
public partial class MainWindow : Window
{
    internal const int MenuListCount = 5;

    private readonly UserListsStore _lists = new(AppServices.Settings);
    private List<HymnRow> _rows = [];
    private WindowState _stateBeforeFullScreen;

    public MainWindow()
    {
        InitializeComponent();
        Title = Strings.T("app_name");
        HymnalsHeading.Text = Strings.T("hymnals_heading");
        IndexButton.Content = Strings.T("indices_title_text");
        ListsButton.Content = Strings.T("user_lists_title");
        WatchPlayingButton.Content = Strings.T("watch_playing_hymn_txt");
        SearchButton.ToolTip = Strings.T("search_description");

        foreach (var hymnal in AppServices.Switcher)
        {
            var chip = new Button
            {
                Content = hymnal.ShortName,
                ToolTip = Strings.Format("hymnal_switch_shortcut", hymnal.Shortcut)
            };
            chip.SetResourceReference(StyleProperty, "NavButton");
            if (hymnal.Id == AppServices.Hymnal.Id) chip.SetResourceReference(BackgroundProperty, "SelectionBrush");
            chip.Click += (_, _) => SwitchHymnal(hymnal);
            HymnalChips.Children.Add(chip);
        }

        Search.Chosen += hymn => Navigation.OpenHymn(hymn);
        Search.Dismissed += () => HymnList.Focus();
        AudioPlayer.Instance.Broadcast += OnAudioBroadcast;
        Fill(Strings.T("todos_label"), AppServices.Repository.Himnos);
        Loaded += (_, _) => HymnList.Focus();
    }

    public IHymnViewer? Viewer { get; private set; }

    /// <summary>True while the viewer plays on behind the main screen; the viewers then leave the
    /// keyboard alone.</summary>
    public bool ViewerInBackground { get; private set; }

    public bool IsFullScreen { get; private set; }

    /// <summary>Hosts the viewer, releasing the one it replaces, and hands its stage to the projector.</summary>
    public void ShowViewer(IHymnViewer viewer, bool background)
    {
        Viewer?.Release();
        Search.Close();
        Viewer = viewer;
        ViewerInBackground = background;
        ViewerHost.Children.Clear();
        ViewerHost.Children.Add((UIElement)viewer);
        Projector.SetStage(viewer.Stage);
        ArrangeLayers();
    }

    public void CloseViewer()
    {
        if (Viewer == null) return;
        Viewer.Release();
        Viewer = null;
        ViewerInBackground = false;
        ViewerHost.Children.Clear();
        Projector.SetStage(null);
        // The viewers name the window after their hymn; the main screen has no way out of full screen.
        Title = Strings.T("app_name");
        SetFullScreen(false);
        ArrangeLayers();
        HymnList.Focus();
    }

    /// <summary>The main screen hides while a viewer is in front and covers one in the background.</summary>
    private void ArrangeLayers()
    {
        bool front = Viewer != null && !ViewerInBackground;
        MainContent.Visibility = front ? Visibility.Hidden : Visibility.Visible;
        WatchPlayingButton.Visibility = ViewerInBackground ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WatchPlayingButton_Click(object sender, RoutedEventArgs e)
    {
        ViewerInBackground = false;
        ArrangeLayers();
        (Viewer as UIElement)?.Focus();
    }

    /// <summary>Shows the page on top and returns only once it closes (AppPage.Close ends the frame).</summary>
    public void ShowPage(AppPage page)
    {
        Search.Close();
        // Pages draw no background of their own, and one may lie over another.
        page.SetResourceReference(BackgroundProperty, "CardBrush");
        PageHost.Children.Add(page);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FocusTop);
        page.Frame = new DispatcherFrame();
        Dispatcher.PushFrame(page.Frame);
    }

    public void RemovePage(AppPage page)
    {
        PageHost.Children.Remove(page);
        FocusTop();
    }

    /// <summary>Gives the keyboard to the top page, else the viewer in front, else the list.</summary>
    private void FocusTop()
    {
        if (PageHost.Children.Count > 0)
            PageHost.Children[^1].MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        else if (Viewer is UIElement viewer && !ViewerInBackground) viewer.Focus();
        else HymnList.Focus();
    }

    public void SetFullScreen(bool on)
    {
        if (on == IsFullScreen) return;
        IsFullScreen = on;
        if (on)
        {
            _stateBeforeFullScreen = WindowState;
            // Maximized again after the style change, or the taskbar stays over the window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _stateBeforeFullScreen;
        }
    }

    /// <summary>A new window is built for the new hymnal, so everything reads the new repository.</summary>
    public void SwitchHymnal(Hymnal hymnal)
    {
        if (!AppServices.SwitchHymnal(hymnal)) return;
        App.Current.OpenMainWindow(null);
        Navigation.Main?.Toast.Show(Strings.Format("hymnal_changed", hymnal.Name));
    }

    /// <summary>The hymn number given on the command line.</summary>
    public void OpenHymn(int number)
    {
        if (AppServices.Repository.Find(number) is { } hymn) Navigation.OpenHymn(hymn);
        else Toast.Show(Strings.T("invalid_hymn"));
    }

    private void Fill(string title, IEnumerable<Himno> hymns)
    {
        ListTitle.Text = title;
        _rows = hymns.Select(h => new HymnRow(h)).ToList();
        FollowPlayer();
        HymnList.ItemsSource = _rows;
    }

    private void FollowPlayer()
    {
        var player = AudioPlayer.Instance;
        var playing = player.IsPlaying && player.Current?.HymnalId == AppServices.Hymnal.Id ? player.Current.Identifier : null;
        foreach (var row in _rows) row.Follow(playing, !player.IsRunning);
    }

    // The player may report from another thread.
    private void OnAudioBroadcast(AudioEvent _, AudioTrack? __) => Dispatcher.BeginInvoke(FollowPlayer);

    private void HymnList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only a click on a row opens it, not one on the scroll bar.
        if (ItemsControl.ContainerFromElement(HymnList, (DependencyObject)e.OriginalSource) is ListBoxItem { DataContext: HymnRow row })
            Navigation.OpenHymn(row.Hymn);
    }

    private void HymnList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(HymnList, (DependencyObject)e.OriginalSource) is not ListBoxItem { DataContext: HymnRow row } item) return;
        ShowRowMenu(item, row);
        e.Handled = true;
    }

    private void HymnList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Apps) || HymnList.SelectedItem is not HymnRow row) return;
        // The context-menu key opens the row menu under the selected row.
        if (e.Key == Key.Apps) ShowRowMenu(HymnList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement ?? HymnList, row);
        else Navigation.OpenHymn(row.Hymn);
        e.Handled = true;
    }

    /// <summary>The row menu: play a hymn behind the main screen, or pause, resume and stop the playing one.</summary>
    private void ShowRowMenu(FrameworkElement target, HymnRow row)
    {
        var player = AudioPlayer.Instance;
        var title = Item(Strings.T("hymn_row_menu"), null);
        title.IsEnabled = false;
        var items = new List<object> { title, new Separator() };
        if (player.IsPlayingHymn(row.Hymn))
        {
            items.Add(player.IsRunning
                ? Item(Strings.T("hymn_menu_pause"), player.OnPause)
                : Item(Strings.T("hymn_menu_play"), player.OnPlay));
            items.Add(Item(Strings.T("hymn_menu_stop"), StopPlaying));
        }
        else items.Add(Item(Strings.T("hymn_menu_play"), () => PlayBehind(row.Hymn)));
        PopUp(target, items);
    }

    /// <summary>Plays the hymn as a viewer plays a single one, with its viewer following behind the main screen.</summary>
    private static void PlayBehind(Himno hymn)
    {
        AudioPlayer.Instance.PlaySingle(AudioTrack.For(hymn, AppServices.Settings.DefaultAudioType, AppServices.Files));
        Navigation.OpenHymn(hymn, background: true);
    }

    private void StopPlaying()
    {
        AudioPlayer.Instance.CloseService();
        if (ViewerInBackground) CloseViewer();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (PageHost.Children.Count > 0) return;
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is >= Key.D1 and <= Key.D9)
        {
            if (AppServices.Switcher.FirstOrDefault(h => h.Shortcut == e.Key - Key.D0) is { } hymnal)
            {
                SwitchHymnal(hymnal);
                e.Handled = true;
            }
        }
        else if (Viewer is UIElement viewer && !ViewerInBackground)
        {
            // A viewer holding the focus has had the key already (Escape included).
            if (!viewer.IsKeyboardFocusWithin) Viewer.HandleKey(e);
        }
        else if (!Search.IsKeyboardFocusWithin && HymnSearchPanel.SearchKey(e) is { } typed)
            Search.Open(typed);
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        if (Search.IsOpen) Search.Close();
        else Search.Open();
    }

    private void IndexButton_Click(object sender, RoutedEventArgs e)
    {
        var repo = AppServices.Repository;
        PopUp(IndexButton, ThemeIndex.Build(repo).Select(group =>
        {
            var item = Item(group.Header, null);
            foreach (var entry in group.Entries)
                item.Items.Add(Item(entry.Label, () => Fill(group.Header + " · " + entry.Label, ThemeIndex.Resolve(repo, entry))));
            return item;
        }));
    }

    private void ListsButton_Click(object sender, RoutedEventArgs e)
    {
        // The built-ins, then the first saved lists; ListsPage's order decides which.
        var shown = _lists.GetAllLists().Where(l => l.BuiltIn).Concat(_lists.GetUserLists().Take(MenuListCount));
        var items = shown.Select(l => (object)Item(l.Name, () => ShowList(l.Id))).ToList();
        items.Add(new Separator());
        var all = Item(Strings.T("user_lists_title"), OpenLists);
        all.ToolTip = Strings.Format("user_lists_menu_hint", MenuListCount);
        items.Add(all);
        PopUp(ListsButton, items);
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        var downloads = Item(Strings.T("descargas"), null);
        foreach (var type in AppServices.Hymnal.ResourceTypes)
            downloads.Items.Add(Item(Strings.T(type switch
            {
                "Cantado" => "audios_cantados",
                "Instrumental" => "audios_instrumentales",
                "AlternateImgs" => "himnario_alterno",
                _ => "himnario_de_notas",
            }), () => Navigation.OpenDownloads(type)));
        PopUp(MenuButton, [
            downloads,
            Item(Strings.T("imagenes_para_himnos"), Navigation.OpenBackgrounds),
            Item(Strings.T("user_lists_title"), OpenLists),
            Item(Strings.T("configuraciones"), () => Navigation.OpenSettings()),
            Item(Strings.T("acerca_de"), Navigation.OpenAbout),
        ]);
    }

    private void OpenLists()
    {
        if (Navigation.OpenLists() is { } id) ShowList(id);
    }

    /// <summary>A list's hymns in the list's order; numbers the hymnal lacks are left out.</summary>
    private void ShowList(string id)
    {
        if (_lists.GetList(id) is not { } list) return;
        var hymns = AppServices.Repository.Himnos;
        Fill(list.Name, list.Items.Select(n => hymns.FirstOrDefault(h => h.NumeroHimno == n)).OfType<Himno>());
    }

    private static MenuItem Item(string text, Action? click)
    {
        // A TextBlock header, so an underscore in a list name is not taken for an access key.
        var item = new MenuItem { Header = new TextBlock { Text = text } };
        if (click != null) item.Click += (_, _) => click();
        return item;
    }

    private static void PopUp(FrameworkElement target, IEnumerable<object> items)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        foreach (var item in items) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        AudioPlayer.Instance.Broadcast -= OnAudioBroadcast;
        // Top page first; each one's frame ends once this handler returns.
        foreach (var page in PageHost.Children.OfType<AppPage>().Reverse().ToList()) page.Close(force: true);
        if (Viewer != null)
        {
            Viewer.Release();
            Projector.SetStage(null);
        }
        // A window that OpenMainWindow replaces is no longer the app's; closing the app's ends it,
        // projector and all (an open projector window would otherwise keep it running).
        if (Application.Current.MainWindow == this)
        {
            Projector.Close();
            App.Current.ShutdownApp();
        }
    }
}
