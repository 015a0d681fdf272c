/*
 * Draws a radar chart whose overlays share one axis count. Set stores a layer's scores, turns them
 * into corner points through RadarGeometry and, for a filled layer, rasterises that polygon into
 * an alpha-only texture. A Set call with a different axis count empties every layer. Draw paints
 * rings and spokes, then unfilled layers, then filled ones, NaN markers and labels. Clear destroys
 * every texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using ForgeUI;
using UnityEngine;

namespace ForgeReplay;

// One chart, any number of overlays drawn on the same axes.
//
// The filled shape is uploaded as an RGBA texture at a fixed size and drawn
// as a sprite under the outline.
internal sealed class RadarChart
{
    /// <summary>
    /// One overlay. Its corners and fill sprite are rebuilt only when its scores change.
    /// </summary>
    private sealed class Layer
    {
        internal float[] Scores = [];
        internal Color Colour;
        internal float Line = 2.2f;
        internal bool Filled;
        internal (float X, float Y)[] Corners = [];
        internal Sprite Fill;
    }

    /// <summary>
    /// Side of the fill texture in pixels, and also its pixels per unit, so the sprite is one unit
    /// wide before Draw scales it to the chart's diameter.
    /// </summary>
    private const int FillSize = 128;
    private const float FillAlpha = 0.3f;
    private readonly List<Layer> _layers = [];
    private int _axes;

    internal void Set(
        int layer,
        ReadOnlySpan<float> scores,
        Color colour,
        bool filled = true,
        float line = 2.2f)
    {
        while (_layers.Count <= layer) _layers.Add(new Layer());
        var item = _layers[layer];
        item.Colour = colour;
        item.Filled = filled;
        item.Line = line;
        // Reset empties this layer's scores too. The SameScores check below then fails, and the
        // corners are rebuilt for the new axis count.
        if (_axes != scores.Length)
        {
            _axes = scores.Length;
            foreach (var left in _layers) Reset(left);
        }

        // NaN counts as equal to NaN here. Repeating a Set call with missing values does not
        // rebuild the texture each time.
        if (!SameScores(item.Scores, scores))
        {
            item.Scores = scores.ToArray();
            item.Corners = RadarGeometry.Corners(scores);
            // Drops the outdated fill. The check below builds a new one if the layer is filled.
            Release(item);
        }

        // An unfilled layer gives its fill up, since Draw paints any fill a layer holds.
        if (!filled) Release(item);
        // Fewer than three corners enclose no area. Draw shows one corner as a dot and two as a
        // single line.
        if (filled && item.Fill == null && item.Corners.Length >= 3)
            item.Fill = MakeFill(item.Corners);
    }

    private static Sprite MakeFill((float X, float Y)[] corners)
    {
        var pixels = RadarGeometry.Fill(corners, FillSize);
        var texture = new Texture2D(FillSize, FillSize, TextureFormat.RGBA32, false)
        {
            name = "ForgeReplay.Radar",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Every pixel is white, with its coverage as alpha, so the colour Draw passes to the
        // sprite sets the tint.
        var colours = new Color32[pixels.Length];
        for (var i = 0; i < colours.Length; i++)
            colours[i] = new Color32(255, 255, 255, pixels[i]);
        Il2CppArrays.Upload(texture, colours);
        // The pixel copy in memory is dropped, and the texture cannot be read back afterwards.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, FillSize, FillSize),
            new Vector2(.5f, .5f), FillSize);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    private static bool SameScores(float[] a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
        {
            // Two NaNs compare unequal under ==, so they are matched explicitly.
            if (a[i] != b[i] && !(float.IsNaN(a[i]) && float.IsNaN(b[i]))) return false;
        }

        return true;
    }

    private static void Reset(Layer l)
    {
        l.Scores = [];
        l.Corners = [];
        Release(l);
    }

    private static void Release(Layer l)
    {
        if (l.Fill == null) return;
        // The texture is taken before the sprite is destroyed, because the sprite is the only
        // reference kept to it.
        var texture = l.Fill.texture;
        UnityEngine.Object.Destroy(l.Fill);
        UnityEngine.Object.Destroy(texture);
        l.Fill = null;
    }

    internal void Clear()
    {
        foreach (var left in _layers) Reset(left);
        _layers.Clear();
        _axes = 0;
    }

    internal void Draw(
        HudCanvas c,
        float x,
        float y,
        float radius,
        Color grid,
        string[] labels = null,
        float px = 16f,
        Color? labelColour = null,
        int rings = 4)
    {
        // Fewer than three axes form no polygon, so nothing is drawn, not even labels.
        if (_axes < 3) return;
        var faint = new Color(grid.r, grid.g, grid.b, grid.a * 0.55f);
        for (var ring = 1; ring <= rings; ring++)
        {
            // With radius 100 and 4 rings, the rings sit at 25, 50, 75 and 100. Only the outermost
            // ring is thicker and uses the full grid colour.
            var r = radius * ring / rings;
            for (var i = 0; i < _axes; i++)
            {
                var (ax, ay) = RadarGeometry.Axis(i, _axes);
                var (bx, by) = RadarGeometry.Axis((i + 1) % _axes, _axes);
                c.Line(x + ax * r, y + ay * r, x + bx * r, y + by * r,
                    ring == rings ? 1.6f : 1f, ring == rings ? grid : faint);
            }
        }

        for (var i = 0; i < _axes; i++)
        {
            var (ax, ay) = RadarGeometry.Axis(i, _axes);
            c.Line(x, y, x + ax * radius, y + ay * radius, 1f, faint);
        }

        // Unfilled layers first, then filled ones; within each pass later
        // overlays sit over the earlier ones.
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var layer in _layers)
            {
                if (layer.Filled != (pass == 1)) continue;
                if (layer.Fill != null)
                {
                    // The sprite spans 2 × radius around the centre, and its alpha is scaled by
                    // FillAlpha.
                    c.Sprite(layer.Fill, x, y, 2f * radius, 2f * radius,
                        new Color(layer.Colour.r, layer.Colour.g, layer.Colour.b,
                            layer.Colour.a * FillAlpha));
                }

                var n = layer.Corners.Length;
                // Two corners form a single segment; closing the loop would draw it twice.
                var sides = n == 2 ? 1 : n;
                for (var i = 0; n >= 2 && i < sides; i++)
                {
                    var (ax, ay) = layer.Corners[i];
                    var (bx, by) = layer.Corners[(i + 1) % n];
                    c.Line(x + ax * radius, y + ay * radius, x + bx * radius, y + by * radius,
                        layer.Line, layer.Colour);
                }

                if (n == 1) c.Rect(x + layer.Corners[0].X * radius,
                    y + layer.Corners[0].Y * radius, 6f, 6f, layer.Colour);

                // A NaN score gets a 9-pixel frame at its axis tip, at 70% of the layer's alpha.
                for (var i = 0; i < layer.Scores.Length; i++)
                {
                    if (!float.IsNaN(layer.Scores[i])) continue;
                    var (ax, ay) = RadarGeometry.Axis(i, _axes);
                    c.Frame(x + ax * radius, y + ay * radius, 9f, 9f, 0f,
                        new Color(layer.Colour.r, layer.Colour.g, layer.Colour.b,
                            layer.Colour.a * 0.7f));
                }
            }
        }

        if (labels == null) return;
        for (var i = 0; i < _axes && i < labels.Length; i++)
        {
            var (ax, ay) = RadarGeometry.Axis(i, _axes);
            // Labels near the vertical axis are centred. Labels on the right side are left-aligned
            // and those on the left right-aligned, so the text runs away from the chart.
            var align = Math.Abs(ax) < .2f ? HudAlign.Center : ax > 0 ? HudAlign.Left : HudAlign.Right;
            c.Text(labels[i], x + ax * (radius + 12f), y + ay * (radius + px * 0.9f), px,
                labelColour ?? grid, align);
        }
    }
}
