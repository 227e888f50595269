/*
 * Gives XAML localized text by key: the key comes from the constructor argument or Key, and
 * Strings.T resolves it when the markup is parsed.
 */
namespace OtrosHimnarios.Desktop;

using System.Windows.Markup;
using OtrosHimnarios.Core;

/// <summary>XAML markup: <c>{loc:T tag:TOTUS_EST_ID}</c> → localized string.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) { Key = key; }
    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.T(Key);
}
