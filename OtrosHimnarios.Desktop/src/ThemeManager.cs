using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// The app's look in Application.Resources: the styles of Theme.xaml and the brushes they use,
/// light or dark, with the accent of the hymnal shown. Brushes are replaced rather than changed
/// (they are frozen), so everything that looks them up by DynamicResource follows a switch.
/// </summary>
public static class ThemeManager
{
    private const string PersonalizeKey =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly (string Key, uint Light, uint Dark)[] Palette =
    [
        ("CardBrush", 0xFFFFFFFF, 0xFF2B2B2B),
        ("TextBrush", 0xFF1F1F1F, 0xFFF0F0F0),
        ("SecondaryTextBrush", 0xFF666666, 0xFFAAAAAA),
        ("HeadingBrush", 0xFF111111, 0xFFFFFFFF),
        ("DividerBrush", 0xFFE0E0E0, 0xFF3D3D3D),
        // Text on the accent and on the viewers' dark chrome, whatever the theme.
        ("OnPrimaryBrush", 0xFFFFFFFF, 0xFFFFFFFF),
        ("TimingLitBrush", 0xFFFFE98A, 0xFF6B5E1A),
    ];

    /// <summary>The Core gives a hymnal no colour, so each switcher slot gets one here; the
    /// Portuguese Antiguo shares the Antiguo's.</summary>
    private static readonly Dictionary<string, uint> Accents = new()
    {
        [Hymnals.AntiguoId] = 0xFF536AFD,
        [Hymnals.InfantilId] = 0xFFF57C00,
        [Hymnals.CoritosId] = 0xFF00897B,
    };

    private static string _mode = "System";

    static ThemeManager()
    {
        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/OtrosHimnarios;component/src/Theme.xaml"),
        });
        // Windows' switch of app theme arrives on a system thread; "System" follows it on the UI
        // thread.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (_mode == "System" && e.Category == UserPreferenceCategory.General)
                Application.Current?.Dispatcher.BeginInvoke(() => Apply("System"));
        };
    }

    /// <summary>"System" (Windows' app theme, light when it can't be read), "Light" or "Dark".</summary>
    public static void Apply(string themeMode)
    {
        _mode = themeMode;
        bool dark = themeMode == "Dark"
            || themeMode == "System" && Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is 0;
        var resources = Application.Current.Resources;
        foreach (var (key, light, darkColor) in Palette)
            resources[key] = ColorUtil.Brush(dark ? darkColor : light);
        ApplyHymnal(AppServices.Hymnal);
    }

    /// <summary>Gives the accent, and the selections drawn in it, the hymnal's colour.</summary>
    public static void ApplyHymnal(Hymnal hymnal)
    {
        var resources = Application.Current.Resources;
        uint accent = Accents[hymnal.Slot];
        resources["AccentBrush"] = ColorUtil.Brush(accent);
        // See-through, so selected text stays readable on light and dark alike.
        resources["SelectionBrush"] = ColorUtil.Brush(accent & 0x00FFFFFF | 0x40000000);
        resources["TimingSelectedBrush"] = ColorUtil.Brush(accent & 0x00FFFFFF | 0x66000000);
    }

    /// <summary>The projector's idle screen behind the logo: the hymnal's colour, darkened.</summary>
    public static Color ProjectorBackground(Hymnal hymnal)
    {
        var c = ColorUtil.FromArgb(Accents[hymnal.Slot]);
        return Color.FromRgb((byte)(c.R / 4), (byte)(c.G / 4), (byte)(c.B / 4));
    }
}
