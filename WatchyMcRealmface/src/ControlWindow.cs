/*
 * Builds one realm's control window from the server's reported state: buttons to reboot, shut down
 * or call off a planned restart, and a form of the server's settings split into restart rules and
 * Discord ones. A settings change goes out as a drop file that carries a fresh request id. The
 * window then waits for an answer bearing that id, which arrives through Update, and a two-second
 * timer gives up after two minutes. Update swaps in the new state and rebuilds the form only when
 * the set of keys differs; otherwise it redraws only untouched fields, so typing in progress
 * survives. Refresh derives every button's enabled and visible state from liveness, the source's
 * restart ability, the server's list of abilities and whether an answer is pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WatchyMcRealmface;

/// <summary>One realm's controls: reboot, shut down, call off a planned
/// restart, and the restart rules the server reports.</summary>
sealed class ControlWindow : Window
{
    // What the drop files are called.
    internal const string SettingsFile = "settings-request.txt";
    /// <summary>
    /// The shutdown file holds only the minutes, in invariant digits; the settings file holds an id
    /// line, then one "key = value" line per change (see Ask).
    /// </summary>
    internal const string ShutdownFile = "shutdown-request.txt";

    // Plain words for the settings keys.
    static readonly Dictionary<string, string> Plain = new()
    {
        ["RestarterEnabled"] = "Restart by these rules",
        ["MaxUptimeHours"] = "Restart after, hours up",
        ["MaxMemoryGB"] = "Restart at, GB of memory",
        ["MemoryMinUptimeHours"] = "Memory rule waits, hours up",
        ["OnlyWhenEmpty"] = "Only when nobody is on",
        ["EmptyMinutes"] = "Empty for, minutes",
        ["MaxWaitHours"] = "Stop waiting after, hours",
        ["DailyTimes"] = "Every day at",
        ["WarnMinutes"] = "Warn players, minutes before",
        ["MinUptimeMinutes"] = "Never before, minutes up",
        ["DiscordWebhookUrl"] = "Webhook address",
        ["DiscordStops"] = "Post restarts and shutdowns",
        ["DiscordOnline"] = "Post when the server is up",
        ["DiscordSettings"] = "Post changed settings",
    };

    // What "0" means in a box that counts.
    static readonly Dictionary<string, string> Zero = new()
    {
        ["MaxUptimeHours"] = "never",
        ["MaxMemoryGB"] = "never",
        ["MaxWaitHours"] = "wait for ever",
    };

    // A short name the on-screen button can hold.
    static string Short(string name)
    {
        // A 30-character name keeps its first 24 characters and gains an ellipsis; a name of 24 or
        // fewer passes unchanged.
        return name.Length > 24 ? name[..24] + "…" : name;
    }

    // The plain words for a key, for the form and for screen readers.
    static string Label(string key)
    {
        // A key missing from Plain is shown as the key itself, so every dial the server reports
        // still gets a readable row.
        return Plain.TryGetValue(key, out var p) ? p : key;
    }

    readonly ISource _src;
    /// <summary>
    /// Replaced on each Update; Refresh, Answered and the field redraws always read the latest one.
    /// </summary>
    Server _s;
    readonly Action<Herald.Note> _announce;
    /// <summary>
    /// False once a state other than "active" arrives, and it gates every request; until the first
    /// Update the window treats the server as live whatever its state.
    /// </summary>
    bool _live = true;
    /// <summary>
    /// Id of the settings request awaiting an answer; empty means nothing is pending. _waitUntil is
    /// its UTC deadline.
    /// </summary>
    string _waitId = "";
    DateTime _waitUntil;

    readonly TextBlock _state;
    readonly TextBlock _said;
    readonly StackPanel _form = new();
    /// <summary>
    /// One entry per form row, in row order; Update compares these keys with the server's to decide
    /// whether to rebuild.
    /// </summary>
    readonly List<Field> _fields = [];
    readonly Button _save, _test, _reboot, _shutdown, _callOff;
    /// <summary>
    /// Runs for the window's life and only checks the answer deadline.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(2) };

    public string SourceKey => _src.Key;

    public ControlWindow(ISource src, Server s, Action<Herald.Note> announce)
    {
        _src = src; _s = s; _announce = announce;
        Title = $"{s.Name} · Watchy McRealmface";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // With SizeToContent, a long form would otherwise grow past the screen; capping the height
        // lets the ScrollViewer take over.
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ink.Slab;
        Foreground = Ink.Bone;
        FontFamily = new FontFamily("Palatino Linotype, Book Antiqua, Georgia, Segoe UI");

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = s.Name, FontSize = 22, FontWeight = FontWeights.SemiBold,
            Foreground = Ink.Gold, TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(_state = new TextBlock
        {
            FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 12),
        });

        _reboot = Btn("Reboot now", () => Stop(false));
        _shutdown = Btn("Shut down", () => Stop(true), danger: true);
        _callOff = Btn("Call it off", CallOff);
        panel.Children.Add(Line(_reboot, _shutdown, _callOff));

        panel.Children.Add(_form);

        _save = Btn($"Save to {Short(s.Name)}", Save, primary: true);
        _test = Btn("Send a test post", TestPost);
        var buttons = Line(_save, _test);
        buttons.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(buttons);
        panel.Children.Add(_said = new TextBlock
        {
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), Foreground = Ink.Mist,
        });
        // What was said goes to the keeper, and he was not looking at it.
        // The colour already carries whether it went well.
        AutomationProperties.SetLiveSetting(_said, AutomationLiveSetting.Polite);

        // Picture relies on this shape: a ScrollViewer whose content is the whole panel.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Build fills _form and _fields, and Refresh reads them and the buttons, so both must come
        // after the panel and buttons exist.
        Build();
        Refresh();

        _tick.Tick += (_, _) => Waiting();
        _tick.Start();
        // Stops the timer so Waiting no longer runs for a closed window.
        Closed += (_, _) => _tick.Stop();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    public void Update(Server s)
    {
        _s = s;
        // Only "active" counts as live; any other state disables requests and leaves the form as
        // it was.
        _live = s.State == "active";
        if (_live)
        {
            // Only when the set of rules changed: rebuilding under the
            // keeper's hand would switch off what he is in the middle of
            // typing. Values change without him.
            if (!_fields.Select(f => f.Dial.Key).SequenceEqual(s.Dials.Select(d => d.Key)))
            {
                Build();
            }
            else
            {
                foreach (var f in _fields)
                {
                    // The key sequences matched just above, so each field's key is found here.
                    var d = s.Dials.First(x => x.Key == f.Dial.Key);
                    // A dial is redrawn only when it differs from the one shown and the keeper has
                    // not edited that field.
                    if (d != f.Dial && !f.Touched()) f.Show(d);
                }
            }
            // Only an answer with the pending id is taken; once the wait has ended or timed out, a
            // late answer is ignored.
            if (_waitId.Length > 0 && s.Answer is { } a && a.Id == _waitId) Answered(a);
        }
        Refresh();
    }

    /// <summary>
    /// Runs after _s has been replaced, so on success the fields are redrawn from the values the
    /// server now reports.
    /// </summary>
    void Answered(Answer a)
    {
        _waitId = "";
        if (!a.Ok)
        {
            // On refusal the fields keep what was typed, so the keeper can correct them and save
            // again.
            Say("The server refused, and changed nothing: " + string.Join("; ", a.Refused), Ink.Ember);
            return;
        }
        foreach (var f in _fields)
        {
            // Redraws every field, dropping any edits and emptying password boxes, so the form
            // shows exactly what the server holds.
            f.Show(_s.Dials.First(x => x.Key == f.Dial.Key));
        }
        Say(a.Changed.Count > 0
            ? "The server has changed: " + string.Join("; ", a.Changed)
            : "The server has answered: done.", Ink.Alive);
    }

    void Waiting()
    {
        // Nothing pending, or still inside the 120-second window: nothing to do.
        if (_waitId.Length == 0 || DateTime.UtcNow < _waitUntil) return;
        // Clearing the id re-enables Save on the Refresh below, and makes Update ignore any answer
        // that comes later.
        _waitId = "";
        Say("No answer from the server yet. Nothing here shows as changed until it says so.", Ink.Ember);
        Refresh();
    }

    // Who is on the realm now, in words.
    internal static string Heads(Server s)
    {
        // Arms are tried in order: 0, then 1, then any other count; a missing count is unknown.
        // Three players with two names gives "3 players are on it now: a, b."
        return s.Players switch
        {
            0 => "Nobody is on it now.",
            1 => $"1 player is on it now{Names(s)}.",
            int n => $"{n} players are on it now{Names(s)}.",
            null => "The head count is unknown.",
        };
    }

    static string Names(Server s)
    {
        var who = s.Who;
        // Lists at most six names; with eight players named, the first six appear, then ", …".
        // With no names, the suffix is empty.
        return who is { Count: > 0 } w
            ? ": " + string.Join(", ", w.Take(6).Select(p => p.Name))
              + (w.Count > 6 ? ", …" : "")
            : "";
    }

    void Refresh()
    {
        // An empty Can list means the server reports no abilities: then only restart is allowed,
        // and the shutdown button shows but stays disabled.
        var can = (string what) => _live && _src.CanRestart
            && (_s.Can.Contains(what) || (what == "restart" && _s.Can.Count == 0));
        // A planned restart needs both a plan name and the minutes until it.
        var planned = _s.Plan.Length > 0 && _s.RestartInMin is not null;
        // Ember marks both a silent server and a planned stop; Mist is used only when live and
        // nothing is planned.
        _state.Foreground = !_live ? Ink.Ember : planned ? Ink.Ember : Ink.Mist;
        _state.Text = !_live
            ? "No word from this server, so nothing can be asked of it. " + _s.Verdict
            : Heads(_s)
            + (planned ? $" A {_s.Plan} is planned in {_s.RestartInMin} min." : "")
            + (_s.Can.Count == 0
                ? " Settings and shutdown need RebootyMcRealmface 0.2.0 on the server"
                  + (_s.Version.Length > 0 ? " (it has " + _s.Version + ")" : "") + "."
                : "");

        _reboot.IsEnabled = can("restart");
        _shutdown.IsEnabled = can("shutdown");
        _shutdown.Visibility = _s.Can.Count == 0 || _s.Can.Contains("shutdown")
            ? Visibility.Visible : Visibility.Collapsed;
        _callOff.Visibility = planned && _live ? Visibility.Visible : Visibility.Collapsed;

        _form.IsEnabled = can("settings");
        // Save stays disabled while an answer is pending, so only one request id is outstanding at
        // a time.
        _save.IsEnabled = can("settings") && _waitId.Length == 0;
        // Test follows Save and also needs a secret dial whose stored value on the server is
        // non-empty.
        _test.IsEnabled = _save.IsEnabled && _s.Dials.Any(d => d.Type == "secret" && d.Value.Length > 0);
        // With no settings reported, neither form button is shown.
        _save.Visibility = _test.Visibility = _fields.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Build()
    {
        _fields.Clear();
        _form.Children.Clear();
        // Keys starting with "Discord" go to the second group; each group keeps the order the
        // server sent.
        Group("Restart rules", _s.Dials.Where(d => !d.Key.StartsWith("Discord", StringComparison.Ordinal)));
        Group("Discord", _s.Dials.Where(d => d.Key.StartsWith("Discord", StringComparison.Ordinal)));
    }

    void Group(string title, IEnumerable<Dial> dials)
    {
        var list = dials.ToList();
        // An empty group adds no heading.
        if (list.Count == 0) return;
        _form.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Ink.Gold, Margin = new Thickness(0, 14, 0, 2),
        });
        foreach (var dial in list)
        {
            var field = new Field { Dial = dial };
            var row = new Grid
            {
                Margin = new Thickness(0, 4, 0, 0),
                // What the setting means, on hover.
                ToolTip = dial.Help.Length > 0 ? new TextBlock { Text = dial.Help, MaxWidth = 380, TextWrapping = TextWrapping.Wrap } : null,
            };
            // Fixed label column; the input takes the rest of the row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock
            {
                Text = Label(dial.Key), Foreground = Ink.Bone, FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });

            FrameworkElement input;
            if (dial.Type == "switch")
            {
                var box = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center, Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                field.Box = box;
                input = box;
            }
            else if (dial.Type == "secret")
            {
                var box = new PasswordBox
                {
                    Height = 28, FontSize = 13.5, Background = Ink.Pit,
                    Foreground = Ink.Bone, BorderBrush = Ink.Iron, CaretBrush = Ink.Bone,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                field.Box = box;
                field.Mark = new TextBlock
                {
                    Foreground = Ink.Mist, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                };
                var remove = new Button
                {
                    Content = "Remove", Height = 28,
                    Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(6, 0, 0, 0),
                    Background = Ink.Pit, Foreground = Ink.Bone, BorderBrush = Ink.Iron,
                    Template = Face(),
                };
                // Remove toggles, so a second click takes the removal back; either way any typed
                // address is cleared.
                remove.Click += (_, _) => { field.Clear = !field.Clear; box.Password = ""; field.ShowMark(); };
                // Typing a new address cancels a pending removal, since the new one replaces the
                // old anyway.
                box.PasswordChanged += (_, _) => { if (box.Password.Length > 0 && field.Clear) { field.Clear = false; field.ShowMark(); } };
                var lines = new DockPanel();
                DockPanel.SetDock(remove, Dock.Right);
                lines.Children.Add(remove);
                lines.Children.Add(box);
                var tall = new StackPanel();
                tall.Children.Add(lines);
                tall.Children.Add(field.Mark);
                input = tall;
            }
            else
            {
                var box = new TextBox
                {
                    Height = 28, FontSize = 13.5, Background = Ink.Pit, Foreground = Ink.Bone,
                    BorderBrush = Ink.Iron, CaretBrush = Ink.Bone,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                field.Box = box;
                // For number dials with both bounds, the hint shows the range: Min 0 and Max 2.5
                // give "0 to 2.5", and MaxMemoryGB adds "; 0: never".
                var range = "";
                if (dial.Type != "text")
                {
                    if (dial.Min is { } lo && dial.Max is { } hi)
                        range = N(lo) + " to " + N(hi) + (Zero.TryGetValue(dial.Key, out var z) ? "; 0: " + z : "");
                }
                else if (dial.Key == "DailyTimes") range = "such as 04:00,16:00";
                var lines = new DockPanel();
                if (range.Length > 0)
                {
                    var hint = new TextBlock
                    {
                        Text = range, Foreground = Ink.Mist, FontSize = 12, Width = 148,
                        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    };
                    DockPanel.SetDock(hint, Dock.Right);
                    lines.Children.Add(hint);
                }
                lines.Children.Add(box);
                input = lines;
            }
            // Names the input for screen readers, because the label TextBlock is not linked to it.
            AutomationProperties.SetName(field.Box, Label(dial.Key));
            Grid.SetColumn(input, 1);
            row.Children.Add(input);
            // Fills the input and the webhook mark from the dial before the row is shown.
            field.Show(dial);
            _fields.Add(field);
            _form.Children.Add(row);
        }
    }

    /// <summary>
    /// At most two decimals, always with a dot: 12 gives "12", 0.5 gives "0.5", 1.006 gives "1.01".
    /// </summary>
    static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    void Save()
    {
        var lines = new List<string>();
        // Only edited fields are sent; a removed webhook goes out as "key = " with an empty value.
        foreach (var f in _fields.Where(f => f.Touched()))
        {
            // Line breaks are stripped so one value cannot spill onto a line of its own in the
            // drop file.
            var v = f.Now().Replace("\r", "").Replace("\n", "");
            if (f.Dial.Type is "number" or "whole")
            {
                // A decimal comma becomes a dot, and that dot form is what is sent: "2,5" passes
                // the check as "2.5". Exponents or digit groups such as "1 000" fail.
                v = v.Replace(',', '.');
                if (!double.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _))
                {
                    Say(Label(f.Dial.Key) + ": that is not a number.", Ink.Ember);
                    f.Box.Focus();
                    // The first bad field stops the whole save; nothing is sent.
                    return;
                }
            }
            lines.Add(f.Dial.Key + " = " + v);
        }
        if (lines.Count == 0) { Say("Nothing is changed here.", Ink.Mist); return; }
        Ask(lines, "Sent. Waiting for the server's answer…");
    }

    void TestPost()
    {
        // A webhook typed but not saved would not be the one tested, so the test waits until it is
        // saved.
        if (_fields.Any(f => f.Dial.Type == "secret" && f.Touched()))
        {
            Say("Save the webhook first, then test it.", Ink.Ember);
            return;
        }
        Ask(["test-discord = true"], "Asked the server for a test post. Look in the Discord channel.");
    }

    async void Ask(List<string> lines, string sent)
    {
        // Twelve hex characters from a fresh GUID; the server's answer must echo this id to be
        // taken.
        var id = Guid.NewGuid().ToString("N")[..12];
        _waitId = id;
        _waitUntil = DateTime.UtcNow.AddSeconds(120);
        Say("Sending…", Ink.Mist);
        // The id is set before the first await, so Refresh already disables Save while the file is
        // written.
        Refresh();
        // The file reads like "id = <id>", then lines such as "MaxUptimeHours = 12", each ending
        // in a newline.
        var err = await _src.Drop(SettingsFile, $"id = {id}\n" + string.Join("\n", lines) + "\n");
        if (err.Length > 0)
        {
            // A failed write clears the wait, so Save comes back at once.
            _waitId = "";
            Say("Not sent: " + err, Ink.Ember);
        }
        else if (_waitId == id) Say(sent, Ink.Mist);
        Refresh();
    }

    void Say(string text, Brush colour)
    {
        _said.Text = text;
        _said.Foreground = colour;
    }

    async void Stop(bool shutdown)
    {
        // A null answer from the dialog ends here without sending anything.
        if (AskWindow.Ask(this, _s, shutdown) is not { } minutes) return;
        // Liveness is checked again after the dialog, since Update may have marked the server
        // silent while it was open.
        if (!_live)
        {
            Say("Not sent: the server has gone silent in the meantime.", Ink.Ember);
            return;
        }
        // A shutdown goes through the drop file with the minutes; a reboot goes through the
        // source's own restart request.
        var err = shutdown
            ? await _src.Drop(ShutdownFile, minutes.ToString(CultureInfo.InvariantCulture))
            : await _src.RequestRestart(minutes);
        var act = shutdown ? "shutdown" : "reboot";
        Say(err.Length == 0
            ? $"The {act} is asked for. The server saves the world first."
            : $"The {act} was not sent: " + err,
            err.Length == 0 ? Ink.Mist : Ink.Ember);
        // Tell the room as well, whether it went or not.
        _announce(new(err.Length == 0
            ? _s.Name + ": " + act + " asked for"
            : _s.Name + ": " + act + " not sent",
            err.Length == 0 ? "The server picks it up within a few seconds." : err, err.Length > 0));
    }

    async void CallOff()
    {
        // No confirmation or liveness check here; the button is visible only while a restart is
        // planned and the server is live.
        var err = await _src.CancelRestart();
        Say(err.Length == 0 ? "Asked the server to call it off." : "Not sent: " + err,
            err.Length == 0 ? Ink.Mist : Ink.Ember);
    }

    /// <summary>
    /// Pairs a dial with its input; Show replaces Dial, so Touched always compares with the latest
    /// server value.
    /// </summary>
    sealed class Field
    {
        public Dial Dial = null!;
        public FrameworkElement Box = null!;
        public bool Clear;
        public TextBlock? Mark;

        /// <summary>
        /// A pending removal reads as empty whatever is in the password box.
        /// </summary>
        public string Now() => Box switch
        {
            CheckBox c => c.IsChecked == true ? "true" : "false",
            PasswordBox b => Clear ? "" : b.Password.Trim(),
            TextBox t => t.Text.Trim(),
            _ => "",
        };

        /// <summary>
        /// A secret's stored value is never put in the box, so it counts as touched when something
        /// is typed or an existing one is to be removed. Other fields compare text with the
        /// server's value.
        /// </summary>
        public bool Touched() => Dial.Type == "secret"
            ? (Clear && Dial.Value.Length > 0) || Now().Length > 0
            : Now() != Dial.Value;

        public void Show(Dial d)
        {
            Dial = d;
            switch (Box)
            {
                case CheckBox c: c.IsChecked = d.Value == "true"; break;
                case TextBox t: t.Text = d.Value; break;
                // Every redraw empties the password box and drops a pending removal.
                case PasswordBox p: p.Password = ""; Clear = false; break;
            }
            ShowMark();
        }

        public void ShowMark()
        {
            if (Mark is null) return;
            // Three states: removal pending for a set webhook, a webhook set, or none yet.
            Mark.Text = Clear && Dial.Value.Length > 0 ? "will be removed when you save"
                : Dial.Value.Length > 0 ? "A webhook is set. Type a new one to replace it."
                : "No webhook yet: paste this realm's webhook address.";
        }
    }

    // A flat button face: the border lightens on hover and thickens for the
    // keyboard; a disabled button fades.
    internal static ControlTemplate Face()
    {
        // The border is named "box" so the triggers below can set its brush, thickness and
        // opacity.
        var box = new FrameworkElementFactory(typeof(Border), "box");
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        box.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
        box.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = box };
        var hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Ink.Bone, "box"));
        var focus = new Trigger { Property = Button.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "box"));
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Ink.Bone, "box"));
        var off = new Trigger { Property = Button.IsEnabledProperty, Value = false };
        // Fades the border and everything inside it, not only the button's background.
        off.Setters.Add(new Setter(Button.OpacityProperty, 0.45, "box"));
        template.Triggers.Add(hover);
        template.Triggers.Add(focus);
        template.Triggers.Add(off);
        return template;
    }

    /// <summary>
    /// Primary fills with gold; danger marks the border. Each button gets its own template from
    /// Face.
    /// </summary>
    internal static Button Btn(string text, Action act, bool primary = false, bool danger = false)
    {
        var b = new Button
        {
            Content = text, MinWidth = 104, Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Background = primary ? Ink.Gold : Ink.Pit,
            Foreground = primary ? Ink.Pit : Ink.Bone,
            BorderBrush = danger ? Ink.Blood : Ink.GoldDim,
            Template = Face(),
        };
        b.Click += (_, _) => act();
        return b;
    }

    static StackPanel Line(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    /// <summary>Render a window to a PNG, without taking a screenshot.</summary>
    internal static void Picture(Window w, string path)
    {
        // Render the inside, not through the window's own backing, on a
        // solid background.
        var root = (w.Content as ScrollViewer)?.Content as UIElement ?? (UIElement)w.Content;
        // An element can have one visual parent only, so the panel is taken out of the window
        // first; the window is left without it.
        if (w.Content is ScrollViewer sv) sv.Content = null;
        else w.Content = null;
        var backed = new Border { Background = Ink.Slab, Child = root };
        TextElement.SetFontFamily(backed, w.FontFamily);
        TextElement.SetForeground(backed, Ink.Bone);
        // Width fixed to the window's, height free, so the whole form is laid out with no
        // scrolling.
        backed.Measure(new Size(w.Width, double.PositiveInfinity));
        backed.Arrange(new Rect(0, 0, w.Width, backed.DesiredSize.Height));
        backed.UpdateLayout();
        // Twice the pixels at 192 dpi gives a double-size image: a 520-wide window makes a
        // 1040-pixel-wide PNG.
        var bmp = new RenderTargetBitmap((int)w.Width * 2, (int)backed.ActualHeight * 2, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(backed);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        enc.Save(file);
    }
}
