// Replacement for the plug-in maker's ForgeVisual library (effects, beams, trails, decals), written from the
// plug-in's calls. Nothing is drawn: what is shown is kept in public lists the host example can print, and
// reported to the recording observers.
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ForgeVisual;

// One thing shown: what (pulse, strike, tracer, hold, line, beam, trail, decal, release...), its name, where, when.
public readonly record struct VisualEntry(string What, string Name, Vector3 At, Vector3 To, float Time, int Frame)
{
    public override string ToString() => $"{Time:0.00}s {What} {Name} at {At} to {To}";
}

public sealed class FxHandle
{
    public string Name { get; }
    public int Id { get; }
    internal FxHandle(string name) { Name = name; Id = RecordingNames.Id(name); }
    public override string ToString() => Name;
}

public static class Fx
{
    // Effect names this install lacks; Find gives null for them.
    public static readonly HashSet<string> Missing = [];
    // Everything shown, in order. Held effects are listed when they start.
    public static readonly List<VisualEntry> Shown = [];
    // Held effects alive now, by key.
    public static readonly Dictionary<int, VisualEntry> Held = new();

    private static readonly Dictionary<string, FxHandle> Handles = new();
    private static int _lastKey;

    internal static void Add(string what, string name, Vector3 at, Vector3 to)
        => Shown.Add(new VisualEntry(what, name, at, to, Time.time, Time.frameCount));

    public static FxHandle? Find(string name)
    {
        if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
        if (!Handles.TryGetValue(name, out var h)) Handles[name] = h = new FxHandle(name);
        return h;
    }

    public static int NewKey() => ++_lastKey;

    public static void Play(FxHandle handle, Vector3 at, Vector3 direction) => Play(handle, at, direction, float.NaN, Color.white);

    public static void Play(FxHandle handle, Vector3 at, Vector3 direction, float size, Color colour)
    {
        Add("pulse", handle.Name, at, direction);
        Recording.Report(new ShownEffect { Kind = ShownKind.Pulse, Name = handle.Id, At = at, To = direction, Size = size, Colour = colour, Head = true });
    }

    // A line drawn once.
    public static void Line(FxHandle handle, Vector3 from, Vector3 to, bool head, Color colour)
    {
        Add("strike", handle.Name, from, to);
        Recording.Report(new ShownEffect { Kind = ShownKind.Strike, Name = handle.Id, At = from, To = to, Size = float.NaN, Colour = colour, Head = head });
    }

    // A bullet tracer from a muzzle to where the shot ended.
    public static void Tracer(Vector3 from, Vector3 to)
    {
        var h = Find("Tracer") ?? new FxHandle("Tracer");
        Add("tracer", h.Name, from, to);
        Recording.Report(new ShownEffect { Kind = ShownKind.Strike, Name = h.Id, At = from, To = to, Size = float.NaN, Colour = Color.white, Head = true });
    }

    // A keyed effect kept alive while it is asked for every frame.
    public static void Hold(FxHandle handle, int key, Vector3 at, Vector3 direction, float size, Color colour)
    {
        Keep("hold", handle.Name, key, at, direction);
        Recording.Report(new ShownEffect { Kind = ShownKind.BeamOn, Key = key, Name = handle.Id, At = at, To = direction, Size = size, Colour = colour, Head = true });
    }

    // A keyed line kept alive while it is asked for every frame.
    public static void Line(FxHandle handle, int key, Vector3 from, Vector3 to, bool head, Color colour)
    {
        Keep("line", handle.Name, key, from, to);
        Recording.Report(new ShownEffect { Kind = ShownKind.BeamTo, Key = key, Name = handle.Id, At = from, To = to, Size = float.NaN, Colour = colour, Head = head });
    }

    public static void Release(FxHandle handle, int key) => End(key);

    internal static void Keep(string what, string name, int key, Vector3 at, Vector3 to)
    {
        var entry = new VisualEntry(what, name, at, to, Time.time, Time.frameCount);
        if (!Held.ContainsKey(key)) Shown.Add(entry);
        Held[key] = entry;
    }

    internal static void End(int key)
    {
        if (Held.Remove(key, out var was)) Add("release", was.Name, was.At, was.To);
        Recording.Report(new ShownEffect { Kind = ShownKind.Stop, Key = key, Size = float.NaN });
    }
}

// ---- Looks: styles written as text and read back ----

public sealed class BeamStyle
{
    public string Name = "";
    public float Width = 0.05f;
    public float Glow = 1f;
    public string Texture = "";
}

public sealed class TrailStyle
{
    public string Name = "";
    public float Width = 0.1f;
    public float Seconds = 0.5f;
    public string Texture = "";
}

// A look object as text (`Type{Field=value;...}`), and back. A sprite sheet is written as its name. Named looks
// (Define) are found by their name.
public static class LookText
{
    private static readonly Dictionary<string, object> Named = new();

    public static void Define(string name, object look) => Named[name] = look;

    public static string Write(object look)
    {
        if (look is SpriteSheet sheet) return sheet.Name;
        var b = new StringBuilder(look.GetType().Name).Append('{');
        var first = true;
        foreach (var f in look.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!first) b.Append(';');
            first = false;
            b.Append(f.Name).Append('=').Append(Convert.ToString(f.GetValue(look), CultureInfo.InvariantCulture));
        }
        return b.Append('}').ToString();
    }

    public static T? Read<T>(string name) where T : class, new()
    {
        if (Named.TryGetValue(name, out var named)) return named as T;
        var type = typeof(T).Name;
        if (!name.StartsWith(type + "{", StringComparison.Ordinal) || !name.EndsWith('}')) return null;
        var look = new T();
        foreach (var part in name[(type.Length + 1)..^1].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) return null;
            var f = typeof(T).GetField(part[..eq], BindingFlags.Public | BindingFlags.Instance);
            if (f == null) continue;
            try { f.SetValue(look, Convert.ChangeType(part[(eq + 1)..], f.FieldType, CultureInfo.InvariantCulture)); }
            catch (FormatException) { return null; }
        }
        return look;
    }
}

public sealed class Beam
{
    public bool Alive { get; private set; } = true;
    public Color Colour { get; set; }
    public float Width { get; set; }
    public float Opacity { get; set; } = 1f;
    public BeamStyle Style { get; }
    public int Key { get; }
    public Vector3 From { get; private set; }
    public Vector3 To { get; private set; }
    private readonly int _look;

    internal Beam(Color colour, BeamStyle style)
    {
        Colour = colour;
        Style = style;
        Width = style.Width;
        Key = Fx.NewKey();
        _look = RecordingNames.Id(LookText.Write(style));
    }

    public void Show(Vector3 from, Vector3 to)
    {
        if (!Alive) return;
        From = from;
        To = to;
        Fx.Keep("beam", Style.Name.Length > 0 ? Style.Name : LookText.Write(Style), Key, from, to);
        Recording.Report(new ShownEffect { Kind = ShownKind.BeamStyled, Key = Key, Name = _look, At = from, To = to, Size = Width, Seconds = Opacity, Colour = Colour, Head = true });
    }

    public void Release()
    {
        if (!Alive) return;
        Alive = false;
        Beams.Live.Remove(this);
        Fx.End(Key);
    }
}

public static class Beams
{
    public static readonly List<Beam> Live = [];

    public static Beam? Create(Color colour, BeamStyle style)
    {
        if (style == null) return null;
        var beam = new Beam(colour, style);
        Live.Add(beam);
        return beam;
    }
}

public sealed class Trail
{
    public TrailStyle Style { get; }
    public int Key { get; }
    public Vector3 At { get; private set; }
    public float Progress { get; private set; }
    public bool Ended { get; private set; }

    internal Trail(Vector3 at, TrailStyle style) { At = at; Style = style; Key = Fx.NewKey(); }

    public void Move(Vector3 at, float progress)
    {
        if (Ended) return;
        At = at;
        Progress = progress;
        Fx.Keep("trail", Style.Name.Length > 0 ? Style.Name : LookText.Write(Style), Key, at, at);
        Recording.Report(new ShownEffect { Kind = ShownKind.Trail, Key = Key, Look = Style, At = at, Size = progress, Colour = Color.white, Head = true });
    }

    public void End()
    {
        if (Ended) return;
        Ended = true;
        Trails.Live.Remove(this);
        Fx.End(Key);
    }
}

public static class Trails
{
    public static readonly List<Trail> Live = [];

    public static Trail? Rent(Vector3 at, TrailStyle style)
    {
        if (style == null) return null;
        var trail = new Trail(at, style);
        Live.Add(trail);
        trail.Move(at, 0f);
        return trail;
    }
}

public sealed class SpriteSheet
{
    // Sheet names this install lacks.
    public static readonly HashSet<string> Missing = [];
    private static readonly Dictionary<string, SpriteSheet> Sheets = new();

    public string Name { get; }
    private SpriteSheet(string name) => Name = name;

    public static SpriteSheet? Get(string name)
    {
        if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
        if (!Sheets.TryGetValue(name, out var s)) Sheets[name] = s = new SpriteSheet(name);
        return s;
    }

    public override string ToString() => Name;
}

public readonly record struct PlacedDecal(SpriteSheet Sheet, Vector3 At, Vector3 Normal, float Size, Color Colour, float Life, float Fade, float Time);

public sealed class Decals
{
    // The decal layer everyone shares; null when there is none.
    public static Decals? Shared { get; set; } = new();
    public readonly List<PlacedDecal> Placed = [];

    public void Place(SpriteSheet sheet, Vector3 at, Vector3 normal, float size, Color colour, float life, float fade)
    {
        Placed.Add(new PlacedDecal(sheet, at, normal, size, colour, life, fade, Time.time));
        Fx.Add("decal", sheet.Name, at, normal);
        Recording.Report(new ShownEffect { Kind = ShownKind.Decal, Key = Fx.NewKey(), Look = sheet, At = at, To = normal, Size = size, Colour = colour, Seconds = life, Fade = fade, Head = true });
    }
}
