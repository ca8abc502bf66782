using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Pelvonia.Cad.Panel.Constants;

namespace Pelvonia.Cad.Panel.UI;

/// <summary>
/// Attached property for a TextBlock showing a link block's component name cell: plain text, or
/// "#NAME rest" with NAME in bold; a cell without a component name shows a warning sign in red.
/// </summary>
public static class TargetComponentTextHelper
{
    public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached(
        "FormattedText", typeof(string), typeof(TargetComponentTextHelper), new PropertyMetadata(null, OnFormattedTextChanged));

    private static void OnFormattedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock) return;

        var text = e.NewValue as string ?? "";
        var trimmed = text.Trim();
        textBlock.Inlines.Clear();

        if (!trimmed.StartsWith('#'))
        {
            if (trimmed.Length == 0) textBlock.Inlines.Add(new Run("⚠") { Foreground = ColorConstants.StatusErrorBrush });
            else textBlock.Inlines.Add(new Run(text));
            return;
        }

        // The component name runs from after '#' to the first space.
        var afterHash = trimmed[1..];
        var spaceIndex = afterHash.IndexOf(' ');
        var name = spaceIndex >= 0 ? afterHash[..spaceIndex] : afterHash;
        if (name.Length == 0)
        {
            textBlock.Inlines.Add(new Run("⚠ " + text) { Foreground = ColorConstants.StatusErrorBrush });
            return;
        }
        textBlock.Inlines.Add(new Run("#"));
        textBlock.Inlines.Add(new Bold(new Run(name)));
        textBlock.Inlines.Add(new Run(afterHash[name.Length..]));
    }
}
