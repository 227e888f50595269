using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OtrosHimnarios.Core;

namespace OtrosHimnarios.Desktop;

/// <summary>
/// Picks a colour: a palette of swatches and a hex box, with a preview of the colour in the box.
/// </summary>
public static class ColorPickerDialog
{
    private static readonly uint[] Swatches =
    [
        0xFFFFFFFF, 0xFFC0C0C0, 0xFF808080, 0xFF000000, 0xFFFFFF00, 0xFFFFC107, 0xFFFF9800, 0xFFF44336,
        0xFFE91E63, 0xFF9C27B0, 0xFF3F51B5, 0xFF2196F3, 0xFF00BCD4, 0xFF009688, 0xFF4CAF50, 0xFF8BC34A,
    ];

    /// <summary>ARGB in and out; null when cancelled.</summary>
    public static uint? Pick(Window? owner, uint initialArgb)
    {
        var dialog = ListDialogs.NewDialog(owner, Strings.T("color"), 340);
        uint? chosen = initialArgb;
        var preview = new Border
        {
            Height = 36, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 8), Background = ColorUtil.Brush(initialArgb),
        };
        preview.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");
        var hex = new TextBox { Text = Hex(initialArgb), FontSize = 14, Padding = new Thickness(6, 4, 6, 4) };
        var ok = ListDialogs.DialogButton(Strings.T("ok"), true, (_, _) => dialog.DialogResult = true);
        hex.TextChanged += (_, _) =>
        {
            chosen = Parse(hex.Text);
            preview.Background = chosen is { } c ? ColorUtil.Brush(c) : null;
            // Only a colour the box can be read as may be taken.
            ok.IsEnabled = chosen != null;
        };

        var swatches = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        foreach (var argb in Swatches)
        {
            var swatch = new Button
            {
                Width = 32, Height = 32, Margin = new Thickness(0, 0, 6, 6), ToolTip = Hex(argb),
                Background = ColorUtil.Brush(argb), BorderThickness = new Thickness(1),
            };
            swatch.Click += (_, _) => hex.Text = Hex(argb);
            swatches.Children.Add(swatch);
        }

        var cancel = ListDialogs.DialogButton(Strings.T("cancel"), false, (_, _) => dialog.DialogResult = false);
        // Escape cancels, Enter takes the colour.
        cancel.IsCancel = ok.IsDefault = true;
        ListDialogs.Fill(dialog, ListDialogs.Heading(Strings.T("color")), swatches, preview, hex, ListDialogs.Row(cancel, ok));
        return dialog.ShowDialog() == true ? chosen : null;
    }

    /// <summary>#RRGGBB for an opaque colour, #AARRGGBB otherwise, so the alpha survives the box.</summary>
    private static string Hex(uint argb) =>
        argb >> 24 == 0xFF ? ColorUtil.ToHex(ColorUtil.FromArgb(argb)) : $"#{argb:X8}";

    /// <summary>Whatever WPF reads as a colour (#RGB, #RRGGBB, #AARRGGBB, a name); null otherwise.</summary>
    private static uint? Parse(string text)
    {
        try { return ColorConverter.ConvertFromString(text.Trim()) is Color c ? ColorUtil.ToArgb(c) : null; }
        catch (Exception) { return null; }
    }
}
