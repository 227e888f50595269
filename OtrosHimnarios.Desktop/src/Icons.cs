namespace OtrosHimnarios.Desktop;

/// <summary>Segoe Fluent/MDL2 glyphs used across the app (no external icon assets).</summary>
public static class Icons
{
    public const string Menu = "\uE700";
    public const string Back = "\uE72B";
    public const string Search = "\uE721";
    /// <summary>
    /// Glyphs are code points in the Segoe MDL2/Fluent icon fonts, so they render only with one of
    /// those fonts.
    /// </summary>
    public const string Index = "\uE8FD";          // hymnal index panel
    public const string Close = "\uE8BB";
    public const string Settings = "\uE713";
    public const string Download = "\uE896";
    public const string DownloadDone = "\uE73E";   // checkmark
    public const string Favorite = "\uE734";       // outline star
    public const string FavoriteFilled = "\uE735"; // filled star
    public const string PlaylistAdd = "\uE710";
    public const string PlaylistRemove = "\uE738";
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Stop = "\uE71A";
    public const string Previous = "\uE892";       // hymn skip: first press restarts, second goes back
    public const string Next = "\uE893";
    public const string PreviousWord = "\uE76B";    // word navigation in the sung-words view
    public const string NextWord = "\uE76C";
    public const string Shuffle = "\uE8B1";
    public const string RepeatAll = "\uE8EE";
    public const string RepeatOne = "\uE8ED";
    public const string Sung = "\uE720";           // microphone icon = "sung together" presentation
    /// <summary>
    /// Instrumental and Notes share the same code point, so both show the same glyph.
    /// </summary>
    public const string Instrumental = "\uE8D6";   // quarter note = instrumental/melody
    public const string AutoSlide = "\uE8AB";       // "automatic" slide icon for the timer mode
    public const string Karaoke = "\uE8D2";         // microphone + wave = sung together, word by word
    public const string SlideAlone = "\uE916";      // "Image" page icon = a single slide
    public const string Piano = "\uEC4F";           // grand piano = accompaniment soloist
    public const string Info = "\uE946";
    public const string Image = "\uEB9F";
    public const string Text = "\uE8A4";           // font "A" = instrumental/melody mode
    public const string Notes = "\uE8D6";          // quarter note = melody only
    public const string Slides = "\uE8B9";          // Pictures glyph: images + text together
    public const string More = "\uE712";           // horizontal ellipsis = overflow menu
    public const string FullScreen = "\uE740";
    public const string ExitFullScreen = "\uE73F";
    /// <summary>
    /// ChevronRight and NextWord share a code point, as do Add with PlaylistAdd and Check with
    /// DownloadDone.
    /// </summary>
    public const string ChevronRight = "\uE76C";    // also "next word" in Font glyphs; here horizontal "next page"
    public const string ChevronDown = "\uE70D";
    public const string ChevronUp = "\uE70E";
    public const string Palette = "\uE790";
    public const string Delete = "\uE74D";
    public const string Folder = "\uE8B7";
    public const string Web = "\uE774";
    public const string Mail = "\uE715";
    public const string Home = "\uE80F";
    public const string Zoom = "\uE8A3";            // "view detail"
    public const string GoToViewer = "\uE8A7";       // "Go To Sharepoint Site" — iconographic CTA into the Viewer
    public const string Refresh = "\uE72C";
    public const string Share = "\uE72D";
    public const string Check = "\uE73E";
    public const string Hymnal = "\uE82D";
    public const string Link = "\uE71B";
    public const string Rename = "\uE70F";
    public const string Add = "\uE710";
    public const string Project = "\uE7F4";        // send to projector
    public const string Hide = "\uED1A";
    /// <summary>
    /// View and Hide are meant as a pair for toggling visibility.
    /// </summary>
    public const string View = "\uE890";           // visible eye
}
