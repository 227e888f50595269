using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The small themed dialogs of the lists — add to a list, name a list, confirm — and the pieces
/// other dialogs are built from.
/// </summary>
public static class ListDialogs
{
    /// <summary>A hymn's lists, each with a check that adds or removes it, and a new-list entry.</summary>
    public static void ShowAddToList(Window? owner, UserListsStore store, Himno hymn, bool isFavorite)
    {
        var dialog = NewDialog(owner, Strings.T("user_lists_add_to_list"), 380);
        var checks = new StackPanel();
        var status = Text("", "Caption");
        void Redraw()
        {
            checks.Children.Clear();
            foreach (var list in store.GetAllLists())
            {
                // Favoritos is the CSV the viewers' star toggles; the store reads it too, since
                // both viewers pass false and keep their star from that CSV.
                var box = new CheckBox
                {
                    Content = list.Name, Margin = new Thickness(0, 4, 0, 4),
                    IsChecked = store.Contains(list.Id, hymn.NumeroHimno) || (isFavorite && list.Id == "favoritos"),
                };
                box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                box.Click += (_, _) =>
                {
                    var added = box.IsChecked == true;
                    if (added) store.Add(list.Id, hymn.NumeroHimno);
                    else store.Remove(list.Id, hymn.NumeroHimno);
                    status.Text = Strings.Format(added ? "user_lists_added_to" : "user_lists_removed_from", list.Name);
                };
                checks.Children.Add(box);
            }
        }
        Redraw();

        var newList = new Button
        {
            Content = Strings.T("user_lists_new_list_ellipsis"), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        newList.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
        newList.Click += (_, _) =>
        {
            if (!DonorUi.CanCreateList(dialog, store)) return;
            var name = PromptForName(dialog, store, "user_lists_new_list", "user_lists_create", "", null);
            if (name == null) return;
            var list = store.CreateList(name);
            store.Add(list.Id, hymn.NumeroHimno);
            Redraw();
            status.Text = Strings.Format("user_lists_added_to", list.Name);
        };
        var done = DialogButton(Strings.T("user_lists_done"), true, (_, _) => dialog.DialogResult = false);
        done.IsCancel = true;
        Fill(dialog, Heading(Strings.T("user_lists_add_to_list")), checks, newList, status, Row(done));
        dialog.ShowDialog();
    }

    /// <summary>Asks for a list's name, showing the store's name check; null when cancelled.</summary>
    public static string? PromptForName(Window? owner, UserListsStore store, string titleKey, string okKey,
        string initialName, string? excludeListId)
    {
        var dialog = NewDialog(owner, Strings.T(titleKey), 380);
        var box = new TextBox { Text = initialName, Padding = new Thickness(6), FontSize = 14, Margin = new Thickness(0, 4, 0, 0) };
        var problem = Text("", "Caption");
        problem.Foreground = Brushes.IndianRed;
        // The dialog stays open while the name has a problem, and says which.
        var buttons = Choice(dialog, Strings.T("user_lists_cancel"), Strings.T(okKey), () =>
        {
            var key = store.NameProblem(box.Text.Trim(), excludeListId);
            problem.Text = key == null ? "" : Strings.T(key);
            return key == null;
        });
        Fill(dialog, Heading(Strings.T(titleKey)), Text(Strings.T("user_lists_name_hint"), "Caption"), box, problem, buttons);
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return dialog.ShowDialog() == true ? box.Text.Trim() : null;
    }

    /// <summary>Asks before deleting a list and deletes it when confirmed.</summary>
    public static bool ConfirmDelete(Window? owner, UserListsStore store, UserList list)
    {
        if (!Ask(owner, Strings.T("user_lists_delete"), Strings.Format("user_lists_delete_confirm", list.Name),
                Strings.T("user_lists_delete"), Strings.T("user_lists_cancel")))
            return false;
        store.DeleteList(list.Id);
        return true;
    }

    /// <summary>A yes/no question; true when <paramref name="ok"/> is chosen.</summary>
    public static bool Ask(Window? owner, string title, string message, string ok, string cancel)
    {
        var dialog = NewDialog(owner, title, 420);
        Fill(dialog, Heading(title), Text(message, "BodyText"), Choice(dialog, cancel, ok, null));
        return dialog.ShowDialog() == true;
    }

    /// <summary>An empty themed dialog over <paramref name="owner"/>, as tall as what it is given.</summary>
    public static Window NewDialog(Window? owner, string title, double width)
    {
        var dialog = new Window
        {
            Title = title, Width = width, Owner = owner, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height,
        };
        dialog.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        dialog.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return dialog;
    }

    /// <summary>A dialog's button in the theme's primary or secondary style.</summary>
    public static Button DialogButton(string text, bool primary, RoutedEventHandler click)
    {
        var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "ActionButton" : "SecondaryButton");
        button.Click += click;
        return button;
    }

    /// <summary>A dialog's heading line.</summary>
    public static UIElement Heading(string text) => Text(text, "CardHeading");

    private static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        return block;
    }

    /// <summary>Cancel (Escape) and OK (Enter); OK closes only when <paramref name="accept"/> allows.</summary>
    private static StackPanel Choice(Window dialog, string cancel, string ok, Func<bool>? accept)
    {
        var no = DialogButton(cancel, false, (_, _) => dialog.DialogResult = false);
        var yes = DialogButton(ok, true, (_, _) => { if (accept?.Invoke() != false) dialog.DialogResult = true; });
        no.IsCancel = yes.IsDefault = true;
        return Row(no, yes);
    }

    /// <summary>Dialog buttons in a row on the right.</summary>
    internal static StackPanel Row(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>Sets the dialog's content: the parts, one under the other.</summary>
    internal static void Fill(Window dialog, params UIElement[] parts)
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        foreach (var part in parts) panel.Children.Add(part);
        dialog.Content = panel;
    }
}
