/*
 * Shows the app's settings in WPF controls and writes each change straight back to the shared
 * settings object as the user clicks. LoadValues fills every control from the settings and the
 * current hymnal, and decides which cards appear. The _loading flag keeps slider and language
 * handlers quiet while it does this. Handlers whose change reaches many cards, such as the hymnal
 * type or a donor redeem, run LoadValues again; the others update only their own control and the
 * preview. Backdrop controls are gated by DonorUi.Require, and choosing a language sets SwitchTo
 * and closes the page.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// In-window settings page — storage, hymnal, colors, animation, language, theme and a donor card.
/// <see cref="SwitchTo"/> asks the window to reload with another hymnal.
/// </summary>
public partial class SettingsPage : AppPage
{
    /// <summary>
    /// Every handler below assigns directly to this shared AppServices.Settings instance; nothing
    /// on this page saves, buffers or cancels a change.
    /// </summary>
    private readonly AppSettings _settings = AppServices.Settings;
    /// <summary>
    /// Starts true so that events raised while InitializeComponent and the first LoadValues set
    /// control values are ignored by the handlers that check it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Outcome of the last donor-code redeem on this page; null until one has been made.
    /// </summary>
    private DonorStatus? _donorStatus;

    /// <summary>The hymnal to open next, or null to stay. When set, the window reloads with it.</summary>
    public Hymnal? SwitchTo { get; private set; }

    /// <param name="focusDonor">Open focused on the donor-code card (locked-control guidance).</param>
    public SettingsPage(bool focusDonor = false)
    {
        InitializeComponent();
        LoadValues();
        if (focusDonor)
        {
            // Deferred to Loaded because the card can't be scrolled into view or focused before
            // the page is in a visual tree.
            Loaded += delegate { FocusDonorCard(); };
        }
    }

    /// <summary>Scrolls the donor-code card into view and focuses the code box.</summary>
    public void FocusDonorCard()
    {
        DonorCard.BringIntoView();
        DonorPin.Focus();
    }

    /// <summary>
    /// Rebuilds the whole pane from the settings, so it can be called again after any change.
    /// _loading stays true until the preview is refreshed at the end.
    /// </summary>
    private void LoadValues()
    {
        _loading = true;
        var hymnal = _settings.Hymnal;
        TitleText.Text = Strings.T("configuraciones") + " · " + hymnal.ShortName;
        HymnalScopeNote.Text = Strings.Format("settings_hymnal_scope_note", hymnal.Name);

        // A ThemeMode that matches none of the three strings leaves all three radios unchecked.
        ThemeSystem.IsChecked = _settings.ThemeMode == "System";
        ThemeLight.IsChecked = _settings.ThemeMode == "Light";
        ThemeDark.IsChecked = _settings.ThemeMode == "Dark";

        // Audio version — meaningful only where an instrumental one exists
        AudioCantado.IsChecked = _settings.DefaultAudioType == "Cantado";
        // Any value other than "Cantado" shows Instrumental as chosen. The radios are set even
        // when the group is hidden below.
        AudioInstrumental.IsChecked = !AudioCantado.IsChecked;
        AudioTypeGroup.Visibility = hymnal.HasType("Instrumental") ? Visibility.Visible : Visibility.Collapsed;

        // Audio files — download on play
        DownloadOnPlay.IsChecked = _settings.DownloadAudioOnPlay;

        // These three strings are the image view types. Any other value checks none of them and
        // also hides the text cards, because showText is false.
        string hymnalType = _settings.DefaultHimnarioType;
        HymnalText.IsChecked = hymnalType == "MickeCastImgs";
        HymnalSlides.IsChecked = hymnalType == "AlternateImgs";
        HymnalNotes.IsChecked = hymnalType == "NotesImgs";
        HymnalCard.Visibility = hymnal.HasImages ? Visibility.Visible : Visibility.Collapsed;
        HymnalSlidesDesc.Text = Strings.T("settings_hymnal_image_desc");
        HymnalNotesDesc.Text = Strings.T("settings_hymnal_notes_desc");

        // Background, reading and appearance belong to the text view — irrelevant with images
        bool showText = hymnalType == "MickeCastImgs";
        // For example, "AlternateImgs" collapses the reading, appearance, background and preview
        // cards and shows the animation card instead. "MickeCastImgs" does the reverse.
        ReadingCard.Visibility = AppearanceCard.Visibility = BackgroundCard.Visibility =
            PreviewCard.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        AnimationCard.Visibility = showText ? Visibility.Collapsed : Visibility.Visible;

        ReadStanza.IsChecked = _settings.DefaultReadMode == "Horizontal";
        ReadFull.IsChecked = !ReadStanza.IsChecked;
        // Transition and stanza-mode choices only apply when reading stanza by stanza
        // ("Horizontal"). StanzaModeGroup mirrors TransitionGroup here and in ReadMode_Click.
        TransitionGroup.Visibility = ReadStanza.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TransitionHorizontal.IsChecked = _settings.DefaultTextSlideMode == "Horizontal";
        TransitionVertical.IsChecked = !TransitionHorizontal.IsChecked;
        StanzaModeGroup.Visibility = TransitionGroup.Visibility;
        StanzaAdapted.IsChecked = StanzaScreens.IsAdapted(_settings.StanzaMode);
        StanzaNormal.IsChecked = !StanzaAdapted.IsChecked;

        TextFitCheck.IsChecked = _settings.TextFit;
        TextSizeSlider.Value = _settings.TextSize;
        TextSizeValue.Text = _settings.TextSize.ToString();
        TextColorSwatch.Background = ColorUtil.Brush(_settings.TextColor);
        ShadowCheck.IsChecked = _settings.ActiveTextShadow;
        ShadowColorRow.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        ShadowColorSwatch.Background = ColorUtil.Brush(_settings.BorderColor);
        GuideColorSwatch.Background = ColorUtil.Brush(_settings.KaraokeColor);

        BackgroundImage.IsChecked = _settings.DefaultBackgroundType == "Image";
        BackgroundColor.IsChecked = !BackgroundImage.IsChecked;
        BackgroundColorRow.Visibility = BackgroundColor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackgroundColorSwatch.Background = ColorUtil.Brush(_settings.BackgroundColor);

        // The veil and backdrop checks only apply to image backgrounds, and the colour row only to
        // colour backgrounds, so exactly one of the two is visible.
        BackdropRows.Visibility = BackgroundImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackdropVeilSlider.Value = _settings.BackdropVeil;
        BackdropVeilValue.Text = _settings.BackdropVeil + "%";
        BackdropColors.IsChecked = _settings.BackdropColors;
        BackdropDrift.IsChecked = _settings.BackdropDrift;
        BackdropPerVerse.IsChecked = _settings.BackdropPerVerse;
        // The backdrop controls are not disabled for non-donors. They stay clickable so their
        // handlers can explain the lock, while the badge, the marked labels and the lower opacity
        // show it.
        BackdropDonorBadge.Visibility = _settings.IsDonor ? Visibility.Collapsed : Visibility.Visible;
        // Dimmed while locked
        BackdropRows.Opacity = _settings.IsDonor ? 1.0 : 0.6;
        BackdropDonorBadge.Text = DonorUi.BadgeText;
        BackdropColors.Content = DonorUi.Mark(Strings.T("backdrop_colors_label"), !_settings.IsDonor);
        BackdropDrift.Content = DonorUi.Mark(Strings.T("backdrop_drift_label"), !_settings.IsDonor);
        BackdropPerVerse.Content = DonorUi.Mark(Strings.T("backdrop_per_verse_label"), !_settings.IsDonor);

        ShowDonorState();

        string animation = _settings.DefaultAnimation;
        AnimSlide.IsChecked = animation == "SlideAnimationType";
        AnimBackFront.IsChecked = animation == "BacktoFrontAnimationType";
        AnimCube.IsChecked = animation == "CuboAnimationType";
        AnimFlipHorizontal.IsChecked = animation == "FlipHorizontalAnimationType";
        AnimFlipPage.IsChecked = animation == "FlipPageAnimationType";
        AnimTablet.IsChecked = animation == "TabletAnimationType";

        // SetStorageRoot gives all four media types the same root, so the "Cantado" root stands
        // for all of them.
        StorageFolder.Text = _settings.GetStorageRoot("Cantado");

        // Only the old hymnal publishes its text in both languages
        LanguageCard.Visibility = hymnal.Slot == "antiguo" ? Visibility.Visible : Visibility.Collapsed;
        LangEs.IsChecked = hymnal.Language != "pt";
        LangPt.IsChecked = hymnal.Language == "pt";

        RefreshPreview();
        _loading = false;
    }

    // ---- Donor --------------------------------------------------------------------------

    private void ShowDonorState()
    {
        // A donor gets the perks text as the description, and the separate perks line is hidden so
        // it isn't shown twice.
        bool donor = _settings.IsDonor;
        DonorDesc.Text = Strings.T(donor ? "donor_perks" : "donor_desc");
        DonorPerks.Text = Strings.T("donor_perks");
        DonorPerks.Visibility = donor ? Visibility.Collapsed : Visibility.Visible;
        // A result from a redeem on this page takes priority. Without one, a current donor shows
        // Ok and a non-donor shows no status: null falls to the default arm, which gives empty
        // text.
        DonorStatus? status = _donorStatus ?? (donor ? DonorStatus.Ok : (DonorStatus?)null);
        // Ok shows the expiry: DonorState.UntilMs goes through Donor.ServerDate and is printed as
        // a short date in the UI culture.
        DonorStatusText.Text = status switch
        {
            DonorStatus.Ok => Strings.Format("donor_active_until", Donor.ServerDate(_settings.DonorState.UntilMs)
                .ToString("d", CultureInfo.CurrentUICulture)),
            DonorStatus.Inactive => Strings.T("donor_inactive"),
            DonorStatus.InvalidPin => Strings.T("donor_invalid_pin"),
            DonorStatus.Limit => Strings.T("donor_limit"),
            DonorStatus.Offline => Strings.T("donor_offline"),
            DonorStatus.Invalid => Strings.T("donor_empty"),
            _ => ""
        };
        // Only Ok is green. Every other status, including the empty one, gets red.
        DonorStatusText.Foreground = status == DonorStatus.Ok ? Brushes.SeaGreen : Brushes.IndianRed;
    }

    /// <summary>
    /// The button is disabled while the redeem is pending so it can't be pressed again. The finally
    /// block re-enables it even if RedeemAsync throws; a throw still leaves the method before the
    /// pane is reloaded.
    /// </summary>
    private async void DonorActivate_Click(object sender, RoutedEventArgs e)
    {
        DonorActivate.IsEnabled = false;
        try
        {
            _donorStatus = await DonorService.RedeemAsync(_settings, DonorPin.Text);
        }
        finally
        {
            DonorActivate.IsEnabled = true;
        }
        // The pane reflects the new donor state at once
        LoadValues();
        DonorUi.RaiseChanged();
    }

    private void DonorPin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the click path. That call isn't awaited, so the key is marked handled
            // at once, before the redeem finishes.
            DonorActivate_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A locked veil slider explains why instead of moving.
    /// </summary>
    private void BackdropVeilSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the press handled in the preview phase stops the slider from taking it, so a
        // locked slider never moves.
        if (!DonorUi.Require(Host, "donor_needed_backdrop"))
        {
            e.Handled = true;
        }
    }

    private void BackdropVeilSlider_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only keys that would move the slider are intercepted. Tab and other keys pass, so focus
        // can still leave the slider.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.PageUp or Key.PageDown
            or Key.Home or Key.End)
        {
            if (!DonorUi.Require(Host, "donor_needed_backdrop"))
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Mirrors the stored text size, colour, shadow and background into the preview box.
    /// </summary>
    private void RefreshPreview()
    {
        PreviewText.FontSize = _settings.TextSize;
        PreviewText.Foreground = ColorUtil.Brush(_settings.TextColor);
        // The shadow is 12 units blurred, 6 units deep and cast at 315 degrees, in the stored
        // border colour.
        PreviewText.Effect = _settings.ActiveTextShadow
            ? new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 6,
                Direction = 315,
                Color = ColorUtil.FromArgb(_settings.BorderColor),
                Opacity = 1
            }
            : null;
        if (_settings.DefaultBackgroundType == "Image")
        {
            PreviewImage.Visibility = Visibility.Visible;
            // The sample image is loaded only once, from the first bundled background. If none is
            // bundled, the source stays null and only the black box and veil show.
            if (PreviewImage.Source == null)
            {
                string? bundled = AppServices.Repository.BundledBackgrounds().FirstOrDefault();
                if (bundled != null)
                {
                    PreviewImage.Source = Pictures.FromFile(bundled, 800);
                }
            }
            PreviewBox.Background = System.Windows.Media.Brushes.Black;
            ShowPreviewVeil(_settings.BackdropVeil);
        }
        else
        {
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewBox.Background = ColorUtil.Brush(_settings.BackgroundColor);
            // Clears the veil so a colour background isn't tinted by a veil left over from image
            // mode.
            PreviewVeil.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    /// <summary>The same colour-over-image layer the reader puts up — see <see cref="BackdropModel"/>.</summary>
    private void ShowPreviewVeil(int percent)
    {
        // With backdrop colours on, the veil takes the first BackdropModel.VeilColors entry;
        // otherwise it is black (0).
        int rgb = _settings.BackdropColors ? BackdropModel.VeilColors[0] : 0;
        // The percent becomes alpha and rgb is split into bytes. For example, 40% gives alpha
        // round(102.0) = 102, and rgb 0x336699 gives red 0x33, green 0x66 and blue 0x99.
        PreviewVeil.Background = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(
                (byte)Math.Round(255 * percent / 100.0),
                (byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255)));
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during LoadValues, so setting the language radios can never trigger a reload.
        if (_loading)
        {
            return;
        }
        // Both choices resolve the "antiguo" slot in Spanish or Portuguese. Picking the language
        // already open does nothing.
        var choice = Hymnals.Resolve("antiguo", sender == LangPt ? "pt" : "es");
        if (choice.Id == _settings.Hymnal.Id)
        {
            return;
        }
        // Set before Close so the window finds the new hymnal once the page has closed.
        SwitchTo = choice;
        Close();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the Light and Dark radios means "System". The theme is applied
        // immediately.
        _settings.ThemeMode = sender == ThemeLight ? "Light" : sender == ThemeDark ? "Dark" : "System";
        ThemeManager.Apply(_settings.ThemeMode);
    }

    private void AudioType_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultAudioType = sender == AudioInstrumental ? "Instrumental" : "Cantado";
    }

    private void DownloadOnPlay_Click(object sender, RoutedEventArgs e)
    {
        _settings.DownloadAudioOnPlay = DownloadOnPlay.IsChecked == true;
    }

    private void Hymnal_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultHimnarioType = sender == HymnalSlides ? "AlternateImgs"
            : sender == HymnalNotes ? "NotesImgs" : "MickeCastImgs";
        // A new view type changes which cards are visible, so the whole pane is rebuilt.
        LoadValues();
    }

    private void ReadMode_Click(object sender, RoutedEventArgs e)
    {
        // Full reading is stored as "Vertical" and stanza reading as "Horizontal", matching the
        // checks in LoadValues.
        _settings.DefaultReadMode = sender == ReadFull ? "Vertical" : "Horizontal";
        TransitionGroup.Visibility = sender == ReadFull ? Visibility.Collapsed : Visibility.Visible;
        StanzaModeGroup.Visibility = TransitionGroup.Visibility;
    }

    private void StanzaMode_Click(object sender, RoutedEventArgs e)
    {
        // Stored as "normal" or "adapted"; LoadValues reads it back through
        // StanzaScreens.IsAdapted.
        _settings.StanzaMode = sender == StanzaNormal ? "normal" : "adapted";
        // An open reader picks the new mode up at once.
        (Navigation.CurrentViewer as TextViewer)?.ApplyStanzaMode();
    }

    private void Transition_Click(object sender, RoutedEventArgs e)
    {
        _settings.DefaultTextSlideMode = sender == TransitionVertical ? "Vertical" : "Horizontal";
    }

    /// <summary>
    /// While dragging, only the label and preview follow the slider. The setting is written on
    /// release.
    /// </summary>
    private void TextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }
        // Rounds to a whole size, so 17.6 shows and previews as 18.
        int size = (int)Math.Round(e.NewValue);
        TextSizeValue.Text = size.ToString();
        PreviewText.FontSize = size;
    }

    private void TextSizeSlider_Released(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Choosing a size by hand turns text fit off, and the check is cleared to match.
        _settings.TextSize = (int)Math.Round(TextSizeSlider.Value);
        _settings.TextFit = false;
        TextFitCheck.IsChecked = false;
        RefreshPreview();
    }

    private void TextFit_Click(object sender, RoutedEventArgs e)
    {
        _settings.TextFit = TextFitCheck.IsChecked == true;
    }

    private void TextColor_Click(object sender, RoutedEventArgs e)
    {
        // Pick returns null when cancelled, and then nothing changes. The same pattern applies to
        // the other colour buttons.
        uint? color = ColorPickerDialog.Pick(Host, _settings.TextColor);
        if (color != null)
        {
            _settings.TextColor = color.Value;
            TextColorSwatch.Background = ColorUtil.Brush(color.Value);
            RefreshPreview();
        }
    }

    private void Shadow_Click(object sender, RoutedEventArgs e)
    {
        _settings.ActiveTextShadow = ShadowCheck.IsChecked == true;
        ShadowColorRow.Visibility = _settings.ActiveTextShadow ? Visibility.Visible : Visibility.Collapsed;
        RefreshPreview();
    }

    private void ShadowColor_Click(object sender, RoutedEventArgs e)
    {
        uint? color = ColorPickerDialog.Pick(Host, _settings.BorderColor);
        if (color != null)
        {
            _settings.BorderColor = color.Value;
            ShadowColorSwatch.Background = ColorUtil.Brush(color.Value);
            RefreshPreview();
        }
    }

    private void GuideColor_Click(object sender, RoutedEventArgs e)
    {
        // The preview doesn't show the guide colour, so only the swatch is updated.
        uint? color = ColorPickerDialog.Pick(Host, _settings.KaraokeColor);
        if (color != null)
        {
            _settings.KaraokeColor = color.Value;
            GuideColorSwatch.Background = ColorUtil.Brush(color.Value);
        }
    }

    private void BackgroundType_Click(object sender, RoutedEventArgs e)
    {
        // Any sender other than the colour radio means "Image".
        _settings.DefaultBackgroundType = sender == BackgroundColor ? "Color" : "Image";
        BackgroundColorRow.Visibility = sender == BackgroundColor ? Visibility.Visible : Visibility.Collapsed;
        BackdropRows.Visibility = sender == BackgroundColor ? Visibility.Collapsed : Visibility.Visible;
        RefreshPreview();
    }

    private void BackdropVeilSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }
        // The live value is clamped by BackdropModel.ClampVeil for the label and preview. The
        // setting itself is written on release.
        int percent = BackdropModel.ClampVeil((int)Math.Round(e.NewValue));
        BackdropVeilValue.Text = percent + "%";
        ShowPreviewVeil(percent);
    }

    private void BackdropVeilSlider_Released(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Stores the rounded slider value when the drag ends.
        _settings.BackdropVeil = (int)Math.Round(BackdropVeilSlider.Value);
    }

    /// <summary>
    /// The colours, drift and per-verse checks are donor's too — the box stays visibly dimmed until
    /// you are, and clicking one says so instead of doing nothing. It puts the last state back, so
    /// the box never shows a choice it wouldn't make.
    /// </summary>
    private bool BackdropAllowed(CheckBox box)
    {
        // WPF has already toggled the box by the time Click fires. When Require refuses, flipping
        // it back restores the previous state; for example, a non-donor ticking an unticked box
        // sees it unticked again.
        if (DonorUi.Require(Host, "donor_needed_backdrop"))
        {
            return true;
        }
        box.IsChecked = box.IsChecked != true;
        return false;
    }

    private void BackdropColors_Click(object sender, RoutedEventArgs e)
    {
        // Only the colours setting changes the preview veil, so only this handler refreshes the
        // preview.
        if (!BackdropAllowed(BackdropColors))
        {
            return;
        }
        _settings.BackdropColors = BackdropColors.IsChecked == true;
        RefreshPreview();
    }

    private void BackdropDrift_Click(object sender, RoutedEventArgs e)
    {
        if (BackdropAllowed(BackdropDrift))
        {
            _settings.BackdropDrift = BackdropDrift.IsChecked == true;
        }
    }

    private void BackdropPerVerse_Click(object sender, RoutedEventArgs e)
    {
        if (BackdropAllowed(BackdropPerVerse))
        {
            _settings.BackdropPerVerse = BackdropPerVerse.IsChecked == true;
        }
    }

    private void BackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        uint? color = ColorPickerDialog.Pick(Host, _settings.BackgroundColor);
        if (color != null)
        {
            _settings.BackgroundColor = color.Value;
            BackgroundColorSwatch.Background = ColorUtil.Brush(color.Value);
            RefreshPreview();
        }
    }

    private void Animation_Click(object sender, RoutedEventArgs e)
    {
        // Any sender not listed falls back to "SlideAnimationType".
        _settings.DefaultAnimation = sender == AnimBackFront ? "BacktoFrontAnimationType"
            : sender == AnimCube ? "CuboAnimationType"
            : sender == AnimFlipHorizontal ? "FlipHorizontalAnimationType"
            : sender == AnimFlipPage ? "FlipPageAnimationType"
            : sender == AnimTablet ? "TabletAnimationType" : "SlideAnimationType";
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens at the current root, shown through the "Cantado" type.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Strings.T("settings_section_storage"),
            InitialDirectory = _settings.GetStorageRoot("Cantado")
        };
        // ShowDialog returns true only when a folder was picked; a cancel leaves the roots
        // unchanged.
        if (dialog.ShowDialog(Host) == true)
        {
            SetStorageRoot(dialog.FolderName);
        }
    }

    private void ResetFolder_Click(object sender, RoutedEventArgs e)
    {
        // Null is passed for every type; the box then shows whatever GetStorageRoot reports for
        // "Cantado" afterwards.
        SetStorageRoot(null);
    }

    private void SetStorageRoot(string? root)
    {
        // Sung and instrumental audio, slides and sheet-music images all share one root, so they
        // are always set together.
        foreach (string type in new[] { "Cantado", "Instrumental", "AlternateImgs", "NotesImgs" })
        {
            _settings.SetStorageRoot(type, root);
        }
        StorageFolder.Text = _settings.GetStorageRoot("Cantado");
    }
}
