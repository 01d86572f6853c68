/*
 * Builds a WPF card for one server and refreshes it from a Server snapshot. The constructor builds
 * the whole visual tree once and picks a rune from the name. Update then recolours and refills
 * each part from the server's mood, state, bars, players and verdict. It also keeps that server,
 * so a click on the card can flip Open and redraw the player list through ShowWho without new
 * data. The Manage and copy buttons mark their presses handled so the card does not also fold, and
 * copying goes through CopyText, which retries while the clipboard is held.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace WatchyMcRealmface;

// One server as a hall card. It has a rune picked from its name, its state, and
// uptime and memory bars that fill toward the restart rule. It also shows the head
// count. Click the card to list who is in the hall. Verdicts already on the server
// are shown, nothing is fetched.

internal sealed class HallCard : Border
{
    /// <summary>
    /// The entries are tried in order and the first match wins, case-insensitively, so "Frostday"
    /// gets Dagaz from "day" and not Isa from "frost". The last pattern "." matches any name with
    /// at least one character, so the name must not be empty. Each carving is path data drawn on a
    /// 24 by 24 canvas.
    /// </summary>
    private static readonly (Regex Match, string Carving, string Name)[] Runes =
    [
        (new(@"dawn|day|iron", RegexOptions.IgnoreCase), "M6,5 V19 L18,5 V19 Z", "Dagaz, the rune of day"),
        (new(@"vanilla|ice|snow|frost", RegexOptions.IgnoreCase), "M12,4 V20", "Isa, the rune of ice"),
        (new(@"fury|blood|war|ember", RegexOptions.IgnoreCase), "M12,20 V4 M6,10 L12,4 L18,10", "Tiwaz, the rune of Tyr"),
        (new("."), "M12,20 V4 M12,12 L6,5 M12,12 L18,5", "Algiz, the rune of warding"),
    ];

    /// <summary>
    /// The coloured edge on the left of the card, painted with the mood tone in Update.
    /// </summary>
    private readonly Border _strip;
    private readonly Ellipse _rim;
    private readonly Path _rune;
    private readonly Rectangle _gem;
    private readonly TextBlock _state;
    private readonly Bar _up, _mem;
    private readonly TextBlock _live, _rule, _folk;
    private readonly Grid _folkRow;
    private readonly Path _chevron;
    private readonly StackPanel _who;
    private readonly Border _verdictBox;
    private readonly TextBlock _verdict;
    private readonly Border _manage;
    /// <summary>
    /// The last server given to Update. It stays null until the first Update, so a click before
    /// then only flips Open.
    /// </summary>
    private Server? _shown;

    /// <summary>
    /// Whether the player list is unfolded. It starts from the constructor argument and is flipped
    /// by each click on the card, but the list only shows while the server is active.
    /// </summary>
    public bool Open { get; private set; }

    /// <summary>
    /// Update reads this to show or hide the Manage button, so setting it takes effect at the next
    /// Update.
    /// </summary>
    public Action? Manage { get; set; }

    /// <summary>
    /// After a copy succeeds, the glyph shows DoneGlyph for a moment. The hover handlers compare
    /// the text to CopyGlyph to tell which state is showing.
    /// </summary>
    private const string CopyGlyph = "\uE8C8";
    private const string DoneGlyph = "\uE73E";

    /// <summary>
    /// All elements are made here once, and Update only changes their properties. The name sets the
    /// rune, the title and the automation names, and it cannot change for the life of the card.
    /// </summary>
    public HallCard(string name, bool open)
    {
        _strip = new Border { Width = 3, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 11, 0) };
        _rim = new Ellipse { StrokeThickness = 2, Fill = Ink.Boss };
        _rune = new Path { StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        _gem = new Rectangle { Width = 7, Height = 7, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45), Margin = new Thickness(1, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _state = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        _up = new Bar("Up");
        _mem = new Bar("Memory");

        _live = new TextBlock { FontSize = 10.5, Foreground = Ink.Alive, Margin = new Thickness(0, 9, 0, -3), Text = Ink.Carved("Live now") };
        _rule = new TextBlock { FontSize = 12, Foreground = Ink.GoldDim, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) };
        _folkRow = new Grid { Margin = new Thickness(0, 9, 0, 0) };
        _folk = new TextBlock { FontSize = 13 };
        _chevron = new Path { Data = Geometry.Parse("M0,0 L5,5 L10,0"), Stroke = Ink.Mist, StrokeThickness = 1.6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(0.5, 0.5) };
        _who = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        _verdictBox = new Border { BorderBrush = Ink.Iron, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 9, 0, 0), Padding = new Thickness(0, 7, 0, 0) };
        _verdict = new TextBlock { Foreground = Ink.Mist, FontSize = 12.5, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap };
        _manage = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = Ink.GoldDim,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(9, 4, 9, 4),
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            ToolTip = "Settings, reboot, shut down",
        };

        Open = open;
        Margin = new Thickness(0, 0, 0, 10);
        Padding = new Thickness(8, 12, 12, 12);
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        BorderBrush = Ink.Iron;
        Background = Ink.Slab;
        Cursor = Cursors.Hand;
        ToolTip = "Click to see who is in the hall";

        // The first rune whose pattern matches the name, per the ordered table above.
        var rune = Runes.First(r => r.Match.IsMatch(name));
        _rune.Data = Geometry.Parse(rune.Carving);
        // The 48 by 48 mark stacks the rim ellipse under the 24 by 24 rune canvas.
        var mark = new Grid { Width = 48, Height = 48, Margin = new Thickness(0, 0, 11, 0), ToolTip = rune.Name };
        mark.Children.Add(_rim);
        var runeCanvas = new Canvas { Width = 24, Height = 24 };
        runeCanvas.Children.Add(_rune);
        mark.Children.Add(runeCanvas);

        var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        status.Children.Add(_gem);
        status.Children.Add(_state);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = name, FontSize = 16.5, FontWeight = FontWeights.SemiBold, Foreground = Ink.Bone, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name });
        labels.Children.Add(status);

        _manage.Child = new TextBlock { Text = "Manage", Foreground = Ink.Gold, FontSize = 12.5 };
        // The server name goes into the automation name so screen readers can tell apart the
        // Manage buttons of several cards.
        AutomationProperties.SetName(_manage, $"Manage {name}");
        _manage.MouseEnter += (_, _) => _manage.Background = Ink.Pit;
        _manage.MouseLeave += (_, _) => _manage.Background = Brushes.Transparent;
        // The card underneath opens and closes the list when it is hit, so the
        // button has to swallow the press and answer on the way back up.
        _manage.MouseLeftButtonDown += (_, e) => e.Handled = true;
        _manage.MouseLeftButtonUp += (_, e) => { e.Handled = true; Manage?.Invoke(); };

        // The docked children are added before the labels, so the labels, as the last child, fill
        // the width left over and the long-name trimming applies there.
        var head = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_manage, Dock.Right);
        DockPanel.SetDock(mark, Dock.Left);
        head.Children.Add(_manage);
        head.Children.Add(mark);
        head.Children.Add(labels);
        _folkRow.Children.Add(_folk);
        _folkRow.Children.Add(_chevron);

        _verdictBox.Child = _verdict;

        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(_live);
        body.Children.Add(_up);
        body.Children.Add(_mem);
        body.Children.Add(_rule);
        body.Children.Add(_folkRow);
        body.Children.Add(_who);
        body.Children.Add(_verdictBox);

        var frame = new DockPanel();
        DockPanel.SetDock(_strip, Dock.Left);
        frame.Children.Add(_strip);
        frame.Children.Add(body);
        Child = frame;

        MouseEnter += (_, _) => BorderBrush = Ink.GoldDim;
        MouseLeave += (_, _) => BorderBrush = Ink.Iron;
        // The list is redrawn from the stored server, not fetched again. Marking the event handled
        // stops it bubbling on to the card's parents.
        MouseLeftButtonUp += (_, e) =>
        {
            Open = !Open;
            if (_shown is not null)
            {
                ShowWho(_shown);
            }

            e.Handled = true;
        };
    }

    /// <summary>
    /// upMax and memMax are the restart thresholds the bars fill toward. With upMax 24, memMax 6.5
    /// and IdleMin 10, the rule reads "↻ Restart rule: 24 h up or 6.5 GB of memory, once empty 10
    /// min".
    /// </summary>
    public void Update(Server s, double? upMax, double? memMax)
    {
        _shown = s;
        (Mood mood, string word) = Ink.Read(s);
        Brush tone = Ink.Tone(mood);
        // Only the state "active" counts as running. Any other state empties both bars and hides
        // the live label, the rule and the head-count row.
        bool alive = s.State == "active";

        _manage.Visibility = Manage is null ? Visibility.Collapsed : Visibility.Visible;
        _strip.Background = tone;
        _gem.Fill = tone;
        _state.Foreground = tone;
        _state.Text = Ink.Carved(word);
        // A dim mood greys the rim and the rune, and any other mood keeps them gold.
        _rim.Stroke = mood == Mood.Dim ? Ink.Iron : Ink.GoldDim;
        _rune.Stroke = mood == Mood.Dim ? Ink.Ash : Ink.Gold;

        _live.Visibility = alive ? Visibility.Visible : Visibility.Collapsed;
        _up.Set(alive ? s.UpH : null, upMax, "h", "");
        // The peak is shown with one decimal whenever it is above zero, so 3.456 reads "peak 3.5".
        _mem.Set(alive ? s.MemGB : null, memMax, "GB",
            s.MemPeak is > 0 ? "peak " + s.MemPeak.Value.ToString("0.0", CultureInfo.InvariantCulture) : "");

        var parts = new List<string>();
        // The pattern "is > 0" is false for null, zero and negative values, so a missing or zero
        // threshold drops out of the rule. The invariant culture keeps a dot as the decimal mark,
        // and "0.##" turns 24 into "24".
        if (upMax is > 0)
        {
            parts.Add(upMax.Value.ToString("0.##", CultureInfo.InvariantCulture) + " h up");
        }

        if (memMax is > 0)
        {
            parts.Add(memMax.Value.ToString("0.##", CultureInfo.InvariantCulture) + " GB of memory");
        }

        // The idle clause is only added when at least one threshold exists. With no threshold the
        // text is empty and the rule stays hidden.
        _rule.Text = parts.Count > 0 ? "↻ Restart rule: " + string.Join(" or ", parts) + (s.IdleMin is > 0 ? ", once empty " + s.IdleMin.Value.ToString("0.##", CultureInfo.InvariantCulture) + " min" : "") : "";
        _rule.ToolTip = "The restart rule, not live data. The bars above fill toward it.";
        _rule.Visibility = alive && parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _folkRow.Visibility = alive ? Visibility.Visible : Visibility.Collapsed;
        _folk.Foreground = s.Players is > 0 ? Ink.Bone : Ink.Mist;
        // Null means unknown, 0 and 1 get their own wording, and any other count such as 3 reads
        // "3 warriors in the hall".
        _folk.Text = s.Players switch { null => "Head count unknown", 0 => "The hall is empty", 1 => "1 warrior in the hall", _ => s.Players + " warriors in the hall" };

        // Empty verdicts and those that start with "not due" are both hidden.
        bool scratched = s.Verdict.StartsWith("not due");
        _verdictBox.Visibility = s.Verdict.Length > 0 && !scratched ? Visibility.Visible : Visibility.Collapsed;
        _verdict.Text = s.Verdict;

        // The list is drawn last so that it reflects the new snapshot and the current Open value.
        ShowWho(s);
    }

    /// <summary>
    /// The chevron is always turned to match Open. The rows are only rebuilt while the list is both
    /// open and active. Otherwise it is just collapsed and the old rows stay until the next
    /// rebuild.
    /// </summary>
    private void ShowWho(Server s)
    {
        bool alive = s.State == "active";
        _chevron.RenderTransform = new ScaleTransform(1, Open ? -1 : 1);    // the chevron points up when open

        _who.Visibility = Open && alive ? Visibility.Visible : Visibility.Collapsed;
        if (!Open || !alive)
        {
            return;
        }

        // The rows are rebuilt from scratch on every call, so no row is left from an earlier
        // snapshot.
        _who.Children.Clear();
        // If either the name list or the count is missing, no names can be trusted.
        if (s.Who is null || s.Players is null)
        {
            _who.Children.Add(Note("The watch cannot tell who is here."));
            return;
        }

        // An empty name list with a count above zero means the names were not gathered. A count of
        // zero means the hall is really empty.
        if (s.Who.Count == 0)
        {
            _who.Children.Add(Note(s.Players is > 0 ? "Their names were not in the last count." : "No one is feasting here."));
            return;
        }

        foreach (Player p in s.Who)
        {
            // Five columns, with the star-sized spacer in column 3 pushing the platform tag to the
            // right edge.
            Grid grid = new Grid { Margin = new Thickness(2, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // gem
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // name
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // copy button
            grid.ColumnDefinitions.Add(new ColumnDefinition());   // spacer (pushes the platform tag right)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // platform

            grid.Children.Add(new Rectangle
            {
                Width = 6, Height = 6, Fill = Ink.Gold,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45),
                Margin = new Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            });

            TextBlock name = new TextBlock
            {
                Text = p.Name, Foreground = Ink.Bone,
                FontSize = 13.5, MaxWidth = 210, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            // Each row gets its own button, with that player's name captured for the copy.
            FrameworkElement copy = CopyButton(p.Name);
            Grid.SetColumn(copy, 2);
            grid.Children.Add(copy);

            TextBlock platform = new TextBlock
            {
                Text = p.Platform, Foreground = Ink.Mist, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(platform, 4);
            grid.Children.Add(platform);

            _who.Children.Add(grid);
        }
    }

    // A small icon beside a player's name that copies the name when clicked.
    // The press is swallowed so the card underneath does not fold.
    private static FrameworkElement CopyButton(string text)
    {
        // The font list falls back to Segoe MDL2 Assets where Segoe Fluent Icons is not installed.
        TextBlock glyph = new TextBlock
        {
            Text = CopyGlyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            Foreground = Ink.Mist,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Border box = new Border
        {
            Child = glyph,
            Background = Brushes.Transparent,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = "Copy the name",
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(box, $"Copy {text}");
        // Hover only recolours the copy glyph, so the gold done mark is left alone while it shows.
        box.MouseEnter += (_, _) =>
        {
            if (glyph.Text == CopyGlyph)
            {
                glyph.Foreground = Ink.Gold;
            }
        };
        box.MouseLeave += (_, _) =>
        {
            if (glyph.Text == CopyGlyph)
            {
                glyph.Foreground = Ink.Mist;
            }
        };
        box.MouseLeftButtonDown += (_, e) => e.Handled = true;
        box.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // On failure the tooltip keeps the busy message until a later successful copy sets it
            // again.
            if (!CopyText(text))
            {
                box.ToolTip = "The clipboard is busy: try again";
                return;
            }

            glyph.Text = DoneGlyph;
            glyph.Foreground = Ink.Gold;
            box.ToolTip = "Copied";
            // A new timer is made per successful click. It stops itself on its first tick, so it
            // fires once, 1.5 s later, to put the copy glyph back.
            var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            back.Tick += (_, _) =>
            {
                back.Stop();
                glyph.Text = CopyGlyph;
                // Hover events skipped recolouring while the done mark showed, so the colour is
                // chosen here from where the mouse is now.
                glyph.Foreground = box.IsMouseOver ? Ink.Gold : Ink.Mist;
                box.ToolTip = "Copy the name";
            };
            back.Start();
        };
        return box;
    }

    // Another process may hold the clipboard open for a moment, so the copy is
    // tried a few times, with a short pause between tries, before giving up.
    internal static bool CopyText(string text)
    {
        // Up to five tries, with a 40 ms pause after each failure, so a busy clipboard blocks the
        // calling thread for about 200 ms before false is returned. Passing true keeps the text on
        // the clipboard after the application exits.
        for (int tries = 0; tries < 5; tries++)
        {
            try
            {
                Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(40);
            }
        }
        return false;
    }

    /// <summary>
    /// A muted italic line that fills the list when no player rows can be drawn.
    /// </summary>
    private static TextBlock Note(string text) => new TextBlock
    {
        Text = text, Foreground = Ink.Mist, FontSize = 12.5, FontStyle = FontStyles.Italic,
        Margin = new Thickness(2, 2, 0, 2),
    };
}
