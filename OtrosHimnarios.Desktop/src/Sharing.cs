using System.Windows;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>Copies a hymn to share — its web link for a paste, or the full text — and
/// confirms with a toast.</summary>
public static class Sharing
{
    public static bool CanCopyLink => AppServices.Hymnal.HasWeb;

    public static void Share(Himno hymn, bool linkOnly, ToastPresenter toast)
    {
        var hymnal = AppServices.Hymnal;
        // A link needs a web address, so a link-only request on a hymnal without one does nothing
        // and shows no toast.
        if (linkOnly && !hymnal.HasWeb) return;

        var text = linkOnly
            ? HymnShare.Url(hymnal, hymn.NumeroHimno)
            : HymnShare.Text(hymn, hymnal);
        try
        {
            // The clipboard can be held by another process, so this may throw; the catch below
            // shows the text instead.
            Clipboard.SetText(text);
            toast.Show(Strings.T(linkOnly ? "hymn_link_copied" : "hymn_text_copied"));
        }
        catch
        {
            // Clipboard busy/unavailable — fall back to showing what would have been copied.
            toast.Show(text);
        }
    }
}
