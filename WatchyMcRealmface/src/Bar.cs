/*
 * Builds one labelled gauge row as a three-column grid: a label on the left, a bar track in the
 * middle and a right-aligned value on the right. The constructor builds the whole visual tree once
 * and keeps references to the parts that change. Set only updates those parts. It collapses the
 * row when there is no usable value, hides the track when there is no positive maximum, sizes and
 * colours the fill, and writes the value text and the tooltip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace WatchyMcRealmface;

/// The one gauge the dock uses. Numeric purpose alone — never a ring,
/// never a "card" shape, in line with the interface discipline.
internal sealed class Bar : Grid
{
    /// <summary>
    /// The two star columns inside the track. Set always writes them as frac and 1 - frac, so the
    /// filled share is frac of the track width.
    /// </summary>
    private readonly ColumnDefinition _full = new ();
    private readonly ColumnDefinition _rest = new ();
    private readonly Border _fill = new () { CornerRadius = new CornerRadius(1) };
    private readonly Run _value = new () { Foreground = Ink.Bone, FontWeight = FontWeights.SemiBold };
    private readonly Run _of = new () { Foreground = Ink.Mist, FontSize = 11.5 };
    private readonly Border _track;

    public Bar(string label)
    {
        Margin = new Thickness(0, 7, 0, 0);
        // The label column is fixed at 56, the track takes the remaining space as a star column,
        // and the value column is fixed at 122.
        ColumnDefinitions.Add(new() { Width = new GridLength(56) });
        ColumnDefinitions.Add(new());
        ColumnDefinitions.Add(new() { Width = new GridLength(122) });

        Children.Add(new TextBlock
        {
            Text = label, Foreground = Ink.Mist, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        });

        var track = new Grid();
        track.ColumnDefinitions.Add(_full);
        track.ColumnDefinitions.Add(_rest);
        // The fill gets no column assignment, so it sits in column 0, which is the _full column,
        // and its width follows that column.
        track.Children.Add(_fill);
        _track = new Border
        {
            Height = 8, CornerRadius = new CornerRadius(2),
            Background = Ink.Pit, BorderBrush = Ink.Iron, BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = track
        };
        SetColumn(_track, 1);
        Children.Add(_track);

        var val = new TextBlock { FontSize = 12.5, TextAlignment = TextAlignment.Right,
                                  VerticalAlignment = VerticalAlignment.Center };
        val.Inlines.Add(_value);
        val.Inlines.Add(_of);
        SetColumn(val, 2);
        Children.Add(val);
    }

    public void Set(double? value, double? max, string unit, string extra = "")
    {
        // A null or negative value removes the whole row from layout. A value of zero still shows.
        if (value is null || value < 0) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;

        bool hasMax = max is > 0;
        // Hidden keeps the track's layout space, unlike the Collapsed used for the whole row.
        _track.Visibility = hasMax ? Visibility.Visible : Visibility.Hidden;
        if (hasMax)
        {
            // For example, 10.5 of 12 gives 0.875, which picks BarNear; 6 of 12 gives 0.5, which
            // picks BarGold; 14 of 12 gives 1.17, which clamps to 1 and picks Ember.
            double frac = Math.Clamp(value.Value / max!.Value, 0, 1);
            _full.Width = new GridLength(frac, GridUnitType.Star);
            _rest.Width = new GridLength(1 - frac, GridUnitType.Star);
            _fill.Background = frac >= 1 ? Ink.Ember : frac >= .85 ? Ink.BarNear : Ink.BarGold;
        }
        // Inv rounds to one decimal, so 3.14159 with unit "GB" shows as "3.1 GB".
        _value.Text = $"{Inv(value.Value)} {unit}";
        // Extra text is set off from the value by two spaces. An empty extra clears any text left
        // from an earlier call.
        _of.Text = extra.Length > 0 ? $"  {extra}" : "";

        // The maximum uses the format "0.##", so 12 prints as "12" and 11.5 prints as "11.5". The
        // value always shows one decimal place.
        ToolTip = hasMax
            ? $"Live: {Inv(value.Value)} {unit}. The bar fills toward the restart rule, {max!.Value.ToString("0.##", CultureInfo.InvariantCulture)} {unit}."
            : $"Live: {Inv(value.Value)} {unit}. No restart rule for this.";
    }

    // Decimal point, never a decimal comma — and no interpolation of a double.
    internal static string Inv(double x) => x.ToString("0.0", CultureInfo.InvariantCulture);
}
