/*
 * Shows the user's song lists inside one page whose body is rebuilt from scratch on every change,
 * in one of two modes picked by _detailId. With no id, the page shows an overview: a card of
 * built-in lists, then the saved lists with up and down arrows. With an id, it shows that list's
 * actions and songs. Every button changes _store or _detailId and then calls Render again, so what
 * is on screen is always reread from the store. Back and Escape step from a list to the overview
 * and then close the page. Show records the chosen id in ListToShow before closing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>My lists. With an id it opens that list (show / rename / delete); without,
/// it's the overview: the built-in lists, then the saved lists in their order, which
/// can be moved up and down.</summary>
public partial class ListsPage : AppPage
{
    /// <summary>
    /// Id of the list open in detail view; null means the overview. Render resets it to null when
    /// the store no longer has that list.
    /// </summary>
    private string _detailId;
    /// <summary>
    /// Set only by the Show button, just before Close; leaving through Back or Escape keeps it
    /// null.
    /// </summary>
    public string ListToShow { get; private set; }

    /// <summary>
    /// Every edit on this page goes through this store, and the next Render rereads the lists from
    /// it.
    /// </summary>
    private readonly UserListsStore _store = new UserListsStore(AppServices.Settings);

    public ListsPage(string listId = null)
    {
        InitializeComponent();
        _detailId = listId;
        // If listId names a list that no longer exists, this first Render falls back to the
        // overview.
        Render();
    }

    private System.Windows.Media.Brush Res(string key) => (System.Windows.Media.Brush)FindResource(key);
    /// <summary>
    /// Only n == 1 picks the singular key, so 0 and 2 both use the "other" form; for example, n = 3
    /// formats user_lists_count_other with 3.
    /// </summary>
    private string Count(int n) => Strings.Format(n == 1 ? "user_lists_count_one" : "user_lists_count_other", n);

    private void Render()
    {
        // Every render path adds fresh cards to Body, so without this clear each rebuild would
        // stack under the previous one.
        Body.Children.Clear();

        var detail = _detailId == null ? null : _store.GetList(_detailId);
        // Clearing the id means a later GoBack closes the page instead of stepping back to a list
        // that is gone.
        if (_detailId != null && detail == null) _detailId = null; // it was deleted

        TitleText.Text = detail?.Name ?? Strings.T("user_lists_title");
        // Adding lists is a donor thing; the detail view is for managing the one you're in.
        NewListButton.Visibility = detail == null ? Visibility.Visible : Visibility.Collapsed;

        // This limit is counted over saved lists only and only changes the button's tooltip and
        // glyph; the actual gate is DonorUi.CanCreateList in NewList_Click.
        var atListLimit = !Donor.CanCreateList(_store.GetUserLists().Count, DonorUi.IsDonor);
        NewListButton.ToolTip = DonorUi.Mark(Strings.T("user_lists_new_list"), atListLimit);
        NewListButton.Content = atListLimit ? "\uE72E" : "\uE710";

        if (detail == null)
            RenderOverview();
        else
            RenderDetail(detail);
    }

    private Button SmallButton(string glyph, string tooltip, System.Action onClick, bool enabled = true)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
            FontSize = 14, Width = 34, Height = 34, Margin = new Thickness(2, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Res("HeadingBrush"),
            ToolTip = tooltip,
            IsEnabled = enabled,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Marking the click handled stops it bubbling further; onClick then calls Render, which
        // discards this very button.
        button.Click += (_, e) => { e.Handled = true; onClick(); };
        return button;
    }

    private void RenderOverview()
    {
        var all = _store.GetAllLists();
        // The indices given to MoveList are positions within this filtered list of saved lists, in
        // the order GetAllLists returned them.
        var mine = all.Where(l => !l.BuiltIn).ToList();

        // The built-ins keep their pinned places; the arrows only show on saved lists.
        var builtIns = new StackPanel();
        foreach (var builtIn in all.Where(l => l.BuiltIn))
            builtIns.Children.Add(OverviewRow(builtIn, -1, mine.Count));
        Body.Children.Add(Card(builtIns));

        // The built-ins card is already added, so a user with no saved lists still sees the
        // built-in lists above this message.
        if (mine.Count == 0)
        {
            Body.Children.Add(Card(new TextBlock
            {
                Text = Strings.T("user_lists_empty"), Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap
            }));
            return;
        }

        var rows = new StackPanel();
        // The hint appears only when there are two or more saved lists, which is when reordering
        // can do anything.
        if (mine.Count > 1)
            rows.Children.Add(new TextBlock
            {
                Text = Strings.Format("user_lists_menu_hint", MainWindow.MenuListCount),
                Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        for (var i = 0; i < mine.Count; i++)
            rows.Children.Add(OverviewRow(mine[i], i, mine.Count));
        Body.Children.Add(Card(rows));
    }

    private Border Card(UIElement content) => new Border { Style = (Style)FindResource("Card"), Child = content };

    /// <summary>One list row: open it, say how many songs it has, and (when it's a saved
    /// list) move it up or down.</summary>
    private Border OverviewRow(UserList list, int userIndex, int userCount)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = list.Name, Style = (Style)FindResource("BodyText"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = (list.BuiltIn ? Strings.T("user_lists_built_in") + " · " : "") + Count(list.Items.Count),
            Style = (Style)FindResource("Caption")
        });
        grid.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (!list.BuiltIn)
        {
            var index = userIndex; // capture per row
            actions.Children.Add(SmallButton("\uE70E", Strings.T("user_lists_move_up"),
                () => { _store.MoveList(index, index - 1); Render(); }, userIndex > 0));
            actions.Children.Add(SmallButton("\uE70D", Strings.T("user_lists_move_down"),
                () => { _store.MoveList(index, index + 1); Render(); }, userIndex < userCount - 1));
        }
        // Just a cue that the row opens the list.
        actions.Children.Add(new TextBlock
        {
            Text = "\uE76C", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 12,
            Foreground = Res("SecondaryTextBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0)
        });
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        var border = new Border
        {
            Child = grid, Padding = new Thickness(4, 8, 4, 8), Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = Res("DividerBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Cursor = System.Windows.Input.Cursors.Hand
        };
        var id = list.Id;
        // Clicking anywhere else on the row switches to detail mode for this list's id and
        // redraws.
        border.MouseLeftButtonUp += (_, e) =>
        {
            // The arrow buttons eat their own clicks; anything still bubbling up opens the list.
            if (e.Handled) return;
            _detailId = id;
            Render();
        };
        return border;
    }

    private void RenderDetail(UserList list)
    {
        var card = new StackPanel();
        card.Children.Add(new TextBlock { Text = list.Name, Style = (Style)FindResource("CardHeading"), TextWrapping = TextWrapping.Wrap });
        card.Children.Add(new TextBlock
        {
            Text = (list.BuiltIn ? Strings.T("user_lists_built_in") + " · " : "") + Count(list.Items.Count),
            Style = (Style)FindResource("Caption")
        });

        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var show = new Button
        {
            Content = Strings.T("user_lists_show"), Style = (Style)FindResource("ActionButton"),
            Margin = new Thickness(0, 0, 8, 6)
        };
        // This is the only place that sets ListToShow, and it closes the page right after.
        show.Click += (_, _) => { ListToShow = list.Id; Close(); };
        row.Children.Add(show);

        // Built-in lists get only Show, and their song rows get no arrows. The remove button below
        // is still added for them.
        if (!list.BuiltIn)
        {
            var rename = new Button
            {
                Content = Strings.T("user_lists_rename"), Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 6)
            };
            rename.Click += (_, _) =>
            {
                var newName = ListDialogs.PromptForName(Host, _store, "user_lists_rename", "user_lists_save", list.Name, list.Id);
                // A null name leaves the store untouched. Otherwise the rename is saved and Render
                // shows the new name in the title and heading.
                if (newName != null)
                {
                    _store.RenameList(list.Id, newName);
                    Render();
                }
            };
            var delete = new Button
            {
                Content = Strings.T("user_lists_delete"), Style = (Style)FindResource("SecondaryButton"),
                Margin = new Thickness(0, 0, 8, 6)
            };
            // Nothing changes unless ConfirmDelete returns true. Then clearing _detailId sends
            // Render back to the overview.
            delete.Click += (_, _) => { if (ListDialogs.ConfirmDelete(Host, _store, list)) { _detailId = null; Render(); } };
            row.Children.Add(rename);
            row.Children.Add(delete);
        }
        card.Children.Add(row);
        Body.Children.Add(Card(card));

        if (list.Items.Count == 0)
        {
            Body.Children.Add(Card(new TextBlock
            {
                Text = Strings.T("user_lists_list_empty"), Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap
            }));
            return;
        }

        // List items are matched to hymns by NumeroHimno. An item with no match still shows its
        // number, but with an empty title.
        var byId = AppServices.Repository.Himnos.ToDictionary(h => h.NumeroHimno, h => h);
        var items = new StackPanel();
        for (var i = 0; i < list.Items.Count; i++)
        {
            // The for loop's variable is shared across iterations, so lambdas capturing i would
            // all see its final value. Copying it gives each row its own position.
            var index = i; // capture per row
            var song = list.Items[i];
            // When the song has no matching hymn, hymn stays null and the title falls back to "".
            byId.TryGetValue(song, out var hymn);

            var itemRow = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // The columns are a fixed 56-unit number column, a star-sized title that trims with an
            // ellipsis, and an auto-sized actions column.
            itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            itemRow.Children.Add(new TextBlock
            {
                Text = song, FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = Res("HeadingBrush"), VerticalAlignment = VerticalAlignment.Center
            });
            var title = new TextBlock
            {
                Text = hymn?.TituloHimno ?? "", Style = (Style)FindResource("BodyText"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            itemRow.Children.Add(title);

            var itemActions = new StackPanel { Orientation = Orientation.Horizontal };
            if (!list.BuiltIn)
            {
                itemActions.Children.Add(SmallButton("\uE70E", Strings.T("user_lists_move_up"),
                    () => { _store.MoveItem(list.Id, index, index - 1); Render(); }, index > 0));
                itemActions.Children.Add(SmallButton("\uE70D", Strings.T("user_lists_move_down"),
                    () => { _store.MoveItem(list.Id, index, index + 1); Render(); }, index < list.Items.Count - 1));
            }
            itemActions.Children.Add(SmallButton("\uE8BB", Strings.T("user_lists_remove_item"),
                () => { _store.Remove(list.Id, song); Render(); }, true));
            Grid.SetColumn(itemActions, 2);
            itemRow.Children.Add(itemActions);

            items.Children.Add(itemRow);
        }
        Body.Children.Add(Card(items));
    }

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    /// <summary>Back out of a list to the overview, or out of the overview to the directory.</summary>
    private void GoBack()
    {
        // The first call backs out of a list to the overview; a second call from the overview
        // closes the page.
        if (_detailId != null) { _detailId = null; Render(); }
        else Close();
    }

    private void NewList_Click(object sender, RoutedEventArgs e)
    {
        // The create dialog opens only if DonorUi.CanCreateList allows it for the current store.
        if (!DonorUi.CanCreateList(Host, _store)) return;
        var name = ListDialogs.PromptForName(Host, _store, "user_lists_new_list", "user_lists_create", "", null);
        // A null name means the dialog was cancelled. Otherwise the new list is created and shows
        // up in the redrawn overview.
        if (name != null) { _store.CreateList(name); Render(); }
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Inside a list, Escape steps back to the overview.
            GoBack();
            // Marking Escape as handled keeps other handlers from acting on the same key press.
            e.Handled = true;
        }
    }
}
