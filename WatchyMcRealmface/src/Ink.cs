/*
 * Provides a shared palette of frozen brushes parsed from hex strings, along with helpers that map
 * a Mood to a colour, space out label text, and turn a Server's state and verdict into a Mood and
 * a display word. All the brushes are static readonly fields created once when the type
 * initialises. Freezing them makes them unmodifiable and lets WPF share them across threads. Read
 * chooses the mood, and Tone then turns that mood into a brush.
 */
using System.Windows.Media;

namespace WatchyMcRealmface;

internal static class Ink
{
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    private static Brush B(string hex) { var b = new SolidColorBrush(C(hex)); b.Freeze(); return b; }

    public static readonly Brush Iron  = B("#2C3743");
    public static readonly Brush Gold  = B("#D2AB54");
    public static readonly Brush GoldDim = B("#8A7238");
    public static readonly Brush Bone  = B("#E9DFC8");
    public static readonly Brush Mist  = B("#9A927F");
    public static readonly Brush Alive = B("#63C7AD");
    public static readonly Brush Ember = B("#EA7A2E");
    public static readonly Brush Blood = B("#C4463E");
    public static readonly Brush Ash   = B("#5B6672");
    public static readonly Brush Pit   = B("#0B1015");

    private static Brush Grad(double angle, string a, string b)
    {
        // The angle is in degrees. At 0 the gradient runs left to right, which the bar fills use;
        // at 90 it runs top to bottom, as Slab does.
        var brush = new LinearGradientBrush(C(a), C(b), angle);
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Slab = Grad(90, "#1B242E", "#141B23");
    public static readonly Brush BarGold = Grad(0, "#8A7238", "#D2AB54");
    public static readonly Brush BarNear = Grad(0, "#D2AB54", "#EA7A2E");

    private static Brush Radial(params (string c, double at)[] stops)
    {
        var b = new RadialGradientBrush();
        // In Boss, stop pairs such as .20/.21 and .62/.63 sit almost on top of each other. This
        // gives hard edges, so the brush shows three flat rings instead of a smooth blend.
        foreach (var (c, at) in stops) b.GradientStops.Add(new GradientStop(C(c), at));
        b.Freeze();
        return b;
    }
    public static readonly Brush Boss = Radial(("#2A3642", 0), ("#2A3642", .20),
                                               ("#182029", .21), ("#182029", .62),
                                               ("#232D38", .63), ("#232D38", 1));

    /// <summary>
    /// Any mood other than Ok, Warn or Bad, including Dim, falls through to Ash.
    /// </summary>
    public static Brush Tone(Mood m) => m switch
    {
        Mood.Ok => Alive, Mood.Warn => Ember, Mood.Bad => Blood, _ => Ash
    };

    /// Uppercase with sub-pixel tracking, so labels read as inscribed rather than typed.
    public static string Carved(string s)
        => string.Join('\u200A', s.ToUpperInvariant().ToCharArray());

    // Verdicts arrive as server output — this is the boundary where they become words.
    public static (Mood Mood, string Word) Read(Server s)
    {
        var v = s.Verdict;
        if (s.State == "active")
        {
            // This check comes first, so a pending action outranks every other verdict. Either a
            // verdict starting with "planned" or any non-null RestartInMin counts. A Plan of
            // "shutdown" selects the shutdown wording; any other Plan reads as a restart.
            if (v.StartsWith("planned") || s.RestartInMin is not null)
                return (Mood.Warn, s.Plan == "shutdown" ? "Shutdown planned" : "Restart planned");
            if (v.StartsWith("restart")) return (Mood.Warn, "Just restarted");
            if (v.StartsWith("ready"))   return (Mood.Warn, "Restart ready");
            if (v.StartsWith("due"))     return (Mood.Warn, "Restart due");
            // An active server whose verdict matches none of the prefixes, including an empty
            // verdict, counts as Ok.
            return (Mood.Ok, "Standing watch");
        }
        // For servers that are not active, the state alone decides the result. An unrecognised
        // state maps to Dim "Unseen".
        return s.State switch
        {
            "activating"   => (Mood.Warn, "Waking"),
            "deactivating" => (Mood.Warn, "Going to rest"),
            "failed"       => (Mood.Bad, "Fallen"),
            "inactive"     => (Mood.Dim, "At rest"),
            _              => (Mood.Dim, "Unseen"),
        };
    }
}
