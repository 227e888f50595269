using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The search bar: type to find a hymn, see the titles that match, pick one.
/// 
/// A bare number puts that hymn first, ahead of the title matches. The rows
/// are not focusable: the text box keeps the keyboard, DOWN/UP move the
/// selection from the box, ENTER chooses the selected one, ESC closes.
/// When no title matches, the lyrics can be searched instead.
/// </summary>
public partial class HymnSearchPanel : UserControl
{
    private const int MaxResults = 40;

    private readonly HymnRepository _repo = AppServices.Repository;

    private readonly List<Himno> _results = new();
    private readonly List<Button> _rows = new();
    private int _selected;
    private CancellationTokenSource? _lyrics;

    public event Action<Himno>? Chosen;
    public event Action? Dismissed;

    public HymnSearchPanel()
    {
        InitializeComponent();
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    /// <summary>
    /// The text a keystroke should open the panel with: empty for CTRL+F, the
    /// digit for a key of the number row or the numpad pressed without
    /// modifiers. Such a key is marked handled, so it is not typed a second
    /// time. Returns null for every other key.
    /// </summary>
    public static string? SearchKey(KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        string? typed = null;

        if (e.Key == Key.F && mods == ModifierKeys.Control)
            typed = "";
        else if (mods == ModifierKeys.None && e.Key is >= Key.D0 and <= Key.D9)
            typed = ((char)('0' + (e.Key - Key.D0))).ToString();   // number row
        else if (mods == ModifierKeys.None && e.Key is >= Key.NumPad0 and <= Key.NumPad9)
            typed = ((char)('0' + (e.Key - Key.NumPad0))).ToString();

        // Marked handled so the key that opens the panel is not typed again once the box has
        // focus.
        if (typed is not null)
            e.Handled = true;

        return typed;
    }

    /// <summary>
    /// Opens the panel (or keeps it open), adds the typed text to the box and
    /// focuses the box.
    /// </summary>
    public void Open(string typed = "")
    {
        if (!IsOpen)
        {
            // A fresh search, not the last one: the box and its results start empty
            Visibility = Visibility.Visible;
            QueryBox.Text = "";
            ShowResults(System.Array.Empty<Himno>(), "");
        }

        // The digits that opened the panel wait in the box, as if it had been up all along
        if (typed.Length > 0)
            QueryBox.Text += typed;

        FocusBox();

        // Focus again once the panel is laid out, in case it did not stick the first time
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (IsOpen && !QueryBox.IsKeyboardFocused)
                FocusBox();
        });
    }

    /// <summary>
    /// Focuses the text box and puts the caret at the end of its text.
    /// </summary>
    private void FocusBox()
    {
        QueryBox.Focus();
        Keyboard.Focus(QueryBox);
        QueryBox.CaretIndex = QueryBox.Text.Length;
    }

    public void Close()
    {
        if (!IsOpen)
            return;

        // Cancels a pending lyrics search so it cannot repopulate a closed panel.
        _lyrics?.Cancel();
        Visibility = Visibility.Collapsed;
        Dismissed?.Invoke();
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit cancels a lyrics search still running, so its matches cannot replace the new
        // title results.
        _lyrics?.Cancel();

        var query = QueryBox.Text.Trim();
        // The hint looks at the untrimmed text, so a box holding only spaces hides the hint while
        // showing no results.
        QueryHint.Visibility = QueryBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (query.Length == 0)
        {
            ShowResults(System.Array.Empty<Himno>(), "");
            return;
        }

        // A bare number goes straight to that hymn; the rest is a live title search
        var found = new List<Himno>();
        if (int.TryParse(query, out var number) && _repo.Find(number) is { } exact)
            found.Add(exact);

        foreach (var hymn in _repo.LiveSearch(query))
        {
            // The cap counts the exact number hit too, so at most MaxResults rows, not MaxResults
            // plus one.
            if (found.Count >= MaxResults)
                break;

            // Only the first entry can be the exact number hit, so this drops its repeat from the
            // title search. While the list is empty, every title match is added.
            if (found.Count == 0 || hymn.Number != found[0].Number)
                found.Add(hymn);
        }

        ShowResults(found, query);
    }

    private void ShowResults(IReadOnlyList<Himno> found, string text, bool inLyrics = false)
    {
        _results.Clear();
        _results.AddRange(found);

        _rows.Clear();
        ResultsList.Children.Clear();
        foreach (var hymn in _results)
        {
            var row = new Button
            {
                Style = (Style)FindResource("NavButton"),
                Content = hymn.Titulo,
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 7, 10, 7),
            };
            AutomationProperties.SetAutomationId(row, "SearchResult" + hymn.Number);
            row.Click += (_, _) => Choose(hymn);
            _rows.Add(row);
            ResultsList.Children.Add(row);
        }

        ResultsScroll.ScrollToTop();
        ResultsScroll.Visibility = _results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each new result list starts with its first row selected, which is the exact number hit
        // when there is one.
        Select(0);

        // No results: say so, and show the way of searching the lyrics
        var nothingFound = _results.Count == 0 && text.Length > 0;
        // A number with no hymn behind it gets the invalid-hymn message. Searching lyrics for
        // digits is not offered.
        var asNumber = int.TryParse(text, out _);

        EmptyText.Visibility = nothingFound ? Visibility.Visible : Visibility.Collapsed;
        // The message is picked in this order: a numeric query, then a lyrics search that found
        // nothing, then the title message with its hint.
        EmptyText.Text = !nothingFound ? ""
        : asNumber ? Strings.T("invalid_hymn")
        : inLyrics ? Strings.T("empty_search_nothing_in_lyrics") // the lyrics were already searched
        : Strings.Format("empty_search_title", text) + "\n" + Strings.T("empty_search_hint");

        LyricsButton.Visibility = nothingFound && !asNumber && !inLyrics ? Visibility.Visible : Visibility.Collapsed;
        // The lyrics click disables the button, so every refresh turns it back on for the next
        // search.
        LyricsButton.IsEnabled = true;
    }

    private void Select(int index)
    {
        if (_rows.Count == 0)
        {
            _selected = 0;
            return;
        }

        // Clamping keeps UP on the first row and DOWN on the last, rather than wrapping around.
        _selected = Math.Clamp(index, 0, _rows.Count - 1);

        for (var i = 0; i < _rows.Count; i++)
        {
            if (i == _selected)
                _rows[i].SetResourceReference(Control.BackgroundProperty, "SelectionBrush");
            else
                _rows[i].ClearValue(Control.BackgroundProperty);
        }

        // The rows cannot take focus, so the scroll viewer only follows the selection through this
        // call.
        _rows[_selected].BringIntoView();
    }

    /// <summary>
    /// Searches the lyrics for the typed text off the UI thread and shows
    /// the first matches.
    /// </summary>
    private async void LyricsButton_Click(object sender, RoutedEventArgs e)
    {
        var text = QueryBox.Text.Trim();
        if (text.Length == 0)
            return;

        _lyrics?.Cancel();
        // The token is kept in a local so the check after the await tests this search's token. A
        // newer click or keystroke replaces _lyrics and cancels this one, and its late results are
        // then dropped.
        var cts = _lyrics = new CancellationTokenSource();

        LyricsButton.IsEnabled = false;

        List<Himno> more;
        try
        {
            more = await Task.Run(() => _repo.DeepSearch(text, cts.Token).Take(MaxResults).ToList(), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled search leaves whatever the newer text or click has already shown.
            return;
        }
        finally
        {
            // The button the focus sat on is gone, the box keeps it for the next search
            Keyboard.Focus(QueryBox);
        }

        // The panel may have been closed while the search ran. Results arriving then must not
        // refill it.
        if (!cts.IsCancellationRequested && IsOpen)
            ShowResults(more, text, inLyrics: true);
    }

    private void Choose(Himno hymn)
    {
        // Dismissed is raised before Chosen, so listeners see the panel closed before the hymn
        // arrives.
        Close();
        Chosen?.Invoke(hymn);
    }

    private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                Select(_selected + 1);
                e.Handled = true;
                break;

            case Key.Up:
                Select(_selected - 1);
                e.Handled = true;
                break;

            // The rows never take the focus, so ENTER chooses the selected one from here
            case Key.Enter:
                // With no rows _selected is 0 and _results is empty, so ENTER does nothing but is
                // still swallowed.
                if (_selected < _results.Count)
                    Choose(_results[_selected]);
                e.Handled = true;
                break;

            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }
}
