/*
 * Holds constants shared across the app: version, server and site locations, languages, audio type
 * codes, quality codes, display and animation values, text size bounds, and the key names of
 * stored settings. Donor ranks the three quality codes and caps only the Cantado and Instrumental
 * types. StoragePrefFor and QualityPrefFor map each of the four audio types to its own setting
 * key. Many constants' text differs from their member names, and the text is what gets stored and
 * compared.
 */
using System.Collections.Generic;

namespace OtrosHimnarios.Core;

/// <summary>Shared constants.</summary>
public static class Globals
{
    /// <summary>
    /// DownloadService sends its own "1.0.0" literal in the User-Agent, so changing this alone does
    /// not change the header.
    /// </summary>
    public const string AppVersion = "1.0.0";
    public const string SupportEmail = "soporte@hymnbook.example";
    public const string PrivacyUrl = "https://www.hymnbook.example/politica-de-privacidad-apps";
    public const string WebSiteUrl = "https://www.hymnbook.example";
    public const string UpdateFeedUrl = "https://www.hymnbook.example/downloads/otroshimnarios/";
    /// <summary>
    /// IsOnlineAsync probes the root of this server through its own literal, not through this
    /// constant.
    /// </summary>
    public const string FileServer = "https://hymnserver.example";
    /// <summary>
    /// DonorService falls back to its own literal equal to this value, and an environment variable
    /// can override it there.
    /// </summary>
    public const string ApiServer = "https://api.hymnserver.example";

    public const string Spanish = "es";
    public const string Portuguese = "pt";

    /// <summary>
    /// Same two codes as Spanish and Portuguese, written as literals rather than those constants.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = new[] { "es", "pt" };

    // Audio types
    public const string Cantado = "Cantado";
    public const string Instrumental = "Instrumental";
    /// <summary>
    /// The stored text for these two types is "AlternateImgs" and "NotesImgs", not the member
    /// names.
    /// </summary>
    public const string Alternativos = "AlternateImgs";
    public const string Notas = "NotesImgs";

    // Qualities
    public const string QualityLow = "LQ";
    /// <summary>
    /// Donor ranks LQ as 0, MQ as 1 and HQ as 2; MQ is the free ceiling for Cantado and
    /// Instrumental.
    /// </summary>
    public const string QualityMedium = "MQ";
    /// <summary>
    /// HQ is also the stream quality that donors get.
    /// </summary>
    public const string QualityHigh = "HQ";

    public const string DefaultViewer = "MickeCastImgs";

    // Presentation / separator
    public const string Horizontal = "Horizontal";
    public const string Vertical = "Vertical";
    public const string Image = "Image";
    public const string Color = "Color";

    // Theme
    public const string ThemeSystem = "System";
    public const string ThemeLight = "Light";
    public const string ThemeDark = "Dark";

    // Play modes
    public const string Single = "Single";
    public const string Random = "Random";
    public const string Sequential = "Sequential";

    // Animations
    public const string SlideAnimation = "SlideAnimationType";
    public const string BackFrontAnimation = "BacktoFrontAnimationType";
    public const string CubeAnimation = "CuboAnimationType";
    public const string FlipHorizontalAnimation = "FlipHorizontalAnimationType";
    public const string FlipPageAnimation = "FlipPageAnimationType";
    public const string TabletAnimation = "TabletAnimationType";

    // Fondos types
    public const string ViewerFondo = "Viewer";
    public const string AppFondo = "FondosApp";
    public const string FondosVisor = "FondosVisor";

    /// <summary>
    /// The text size bounds are 20 to 150, and every default below lies inside them.
    /// </summary>
    public const int MaxTextSize = 150;
    public const int MinTextSize = 20;
    public const int DefaultTextSize = 50;
    public const int EasyTextSize = 23;
    public const int ImmersiveTextSize = 70;

    /// <summary>
    /// Only the four audio types map; Notas gives "NotasStorageLocation", and any other string
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static string StoragePrefFor(string type) => type switch
    {
        Cantado => PrefCantadoStorage,
        Instrumental => PrefInstrumentalStorage,
        Alternativos => PrefAlternativeStorage,
        Notas => PrefNotasStorage,
        _ => throw new System.ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// Follows the same four-way mapping and throws the same way as StoragePrefFor, here for the
    /// quality setting keys.
    /// </summary>
    public static string QualityPrefFor(string type) => type switch
    {
        Cantado => PrefQualityCantado,
        Instrumental => PrefQualityInstrumental,
        Alternativos => PrefQualityAlternative,
        Notas => PrefQualityNotas,
        _ => throw new System.ArgumentOutOfRangeException(nameof(type), type, null),
    };

    public const string PrefFavorites = "FavoritesCSV";
    public const string PrefPlayList = "PlayList";
    public const string PrefCantadoStorage = "CantadoStorageLocation";
    public const string PrefInstrumentalStorage = "InstrumentalStorageLocation";
    public const string PrefAlternativeStorage = "AlternativeStorageLocation";
    public const string PrefNotasStorage = "NotasStorageLocation";
    public const string PrefQualityCantado = "CantadoQuality";
    public const string PrefQualityInstrumental = "InstrumentalQuality";
    public const string PrefQualityAlternative = "AcesImgsQuality";
    public const string PrefQualityNotas = "NotasQuality";
    public const string PrefDefaultAudioType = "DefaultAudioType";
    public const string PrefThemeMode = "ThemeMode";
    public const string PrefDefaultPlayMode = "DefaultPlayMode";
    public const string PrefDownloadFondos = "DownloadFondos";
    public const string PrefFirstTime = "FirstTime4";
    public const string PrefDefaultTextSize = "DefaultTextSize";
    public const string PrefTextFit = "TextFit";
    public const string PrefActiveShadow = "ActiveShadow";
    public const string PrefActiveAutomaticSlide = "ActiveAutomaticSlide";
    /// <summary>
    /// The stored key text differs from the constant name here and for the karaoke color below;
    /// lookups use the text as written.
    /// </summary>
    public const string PrefActiveKaraoke = "ActiveKareoke";
    public const string PrefDownloadAudioOnPlay = "DownloadOnPlay";
    public const string PrefDefaultTextColor = "DefaultTextColor";
    public const string PrefDefaultKaraokeColor = "DefaultKareokeColor";
    public const string PrefDefaultHimnarioType = "DefaultHimnoType";
    public const string PrefDefaultAnimation = "AnimationType";
    public const string PrefDefaultReadMode = "DefaultReadMode";
    public const string PrefDefaultTextSlideMode = "DefaultTextSlideMode";
    public const string PrefStanzaMode = "StanzaMode";
    public const string PrefDefaultBackgroundColor = "DefaultBackgroundColor";
    public const string PrefDefaultBorderColor = "DefaultBorderColor";
    /// <summary>
    /// Despite the member name, the background mode is stored under the key "FondoType".
    /// </summary>
    public const string PrefDefaultBackgroundMode = "FondoType";
    public const string PrefUserLists = "UserLists";
    public const string PrefBackdropVeil = "BackdropVeil";
    public const string PrefBackdropColors = "BackdropColors";
    public const string PrefBackdropDrift = "BackdropDrift";
    public const string PrefBackdropPerVerse = "BackdropPerVerse";
    public const string PrefProjectorScreen = "ProjectorScreen";
    public const string PrefDonorId = "DesktopDonorId";
    public const string PrefDonorPin = "DesktopDonorPin";
    public const string PrefDonorUntil = "DesktopDonorUntil";
    public const string PrefDonorLastCheck = "DesktopDonorLastCheck";
    public const string PrefCurrentHymnal = "CurrentHymnal";
    public const string PrefAntiguoLanguage = "AntiguoLanguage";
    public const string PrefWindowState = "WindowState";
}
