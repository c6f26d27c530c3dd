/*
 * Measures a monospaced typeface into a fixed character cell and lays text onto that grid as glyph
 * runs. The constructor resolves regular and bold faces and derives the cell size, baseline and
 * underline from the regular face's design units. Shared builds one instance on first access and
 * reuses it. Shape walks a string cell by cell, asks Glyph for each character's face and glyph,
 * and starts a new run whenever the face changes or a space appears.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace RenveNex.Desktop.Connections;

internal sealed class TerminalFont
{
    public const double Size = 13;

    public static readonly FontFamily Family = OperatingSystem.IsMacOS()
        ? new FontFamily("Menlo")
        : new FontFamily("DejaVu Sans Mono, monospace");

    private static TerminalFont? _shared;
    /// <summary>
    /// Fallback results keyed by codepoint and boldness. Misses are stored too, as glyph 0, so the
    /// font manager is asked only once per key.
    /// </summary>
    private readonly Dictionary<(int, bool), (GlyphTypeface, ushort)> _glyphs = new();

    private TerminalFont(FontFamily family, double size)
    {
        Regular = Resolve(family, FontWeight.Normal);
        Bold = Resolve(family, FontWeight.Bold);

        var metrics = Regular.Metrics;
        // Design units become pixels at size divided by units per em, and the floor of 1 avoids
        // dividing by zero. With 1000 units, ascent 800, descent 200, no gap and size 13, the
        // scale is 0.013, the cell is ceil(10.4 + 2.6) = 13 high and the baseline rounds to 10.
        var scale = size / Math.Max(metrics.DesignEmHeight, (ushort)1);
        var ascent = Math.Abs(metrics.Ascent) * scale;
        var descent = Math.Abs(metrics.Descent) * scale;
        var lineGap = Math.Max(metrics.LineGap, 0) * scale;

        EmSize = size;
        CellHeight = Math.Ceiling(ascent + descent + lineGap);
        // Spare height from the line gap and the ceiling is split evenly above and below the
        // glyphs. The baseline is then rounded to a whole pixel.
        Baseline = Math.Round((CellHeight - ascent - descent) / 2 + ascent);

        // The cell width is the advance of M, taken from the resolved glyph.
        var advance = Regular.CharacterToGlyphMap.TryGetGlyph('M', out var glyph)
            && Regular.TryGetHorizontalGlyphAdvance(glyph, out var designAdvance)
                ? designAdvance * scale
                : size * 0.6;
        CellWidth = advance > 0 ? advance : size * 0.6;

        // With the 13 high cell and baseline 10 above, the offset is at least 1 and at most 13 -
        // 10 - 1 = 2.
        UnderlineOffset = Math.Min(Math.Max(Math.Abs(metrics.UnderlinePosition) * scale, 1), CellHeight - Baseline - 1);
        UnderlineThickness = Math.Max(metrics.UnderlineThickness * scale, 1);
    }

    public static TerminalFont Shared => _shared ??= new TerminalFont(Family, Size);

    public GlyphTypeface Regular { get; }
    public GlyphTypeface Bold { get; }
    public double EmSize { get; }
    public double CellWidth { get; }
    public double CellHeight { get; }
    public double Baseline { get; }

    /// The underline offset below the baseline and the stroke width, taken
    /// from the typeface. The offset is clamped so the stroke stays inside
    /// the cell.
    public double UnderlineOffset { get; }
    public double UnderlineThickness { get; }

    private static GlyphTypeface Resolve(FontFamily family, FontWeight weight)
    {
        if (FontManager.Current.TryGetGlyphTypeface(
            new Typeface(family, FontStyle.Normal, weight), out var typeface))
        {
            return typeface;
        }

        // When the family has no face at this weight, the default family at the same weight is
        // used.
        return new Typeface(FontFamily.Default, FontStyle.Normal, weight).GlyphTypeface;
    }

    /// A face that carries this codepoint, the requested face first.
    public (GlyphTypeface Face, ushort Index) Glyph(int codepoint, bool bold)
    {
        var face = bold ? Bold : Regular;
        // Glyph 0 is the missing-glyph slot, so it counts as not found. The requested face is
        // checked before the cache, so the cache only holds codepoints that face lacks.
        if (face.CharacterToGlyphMap.TryGetGlyph(codepoint, out var glyph) && glyph != 0)
        {
            return (face, glyph);
        }

        if (_glyphs.TryGetValue((codepoint, bold), out var cached))
        {
            return cached;
        }

        // When no fallback carries the codepoint, the result is the requested face with glyph 0.
        var resolved = (face, (ushort)0);
        if (FontManager.Current.TryMatchCharacter(
            codepoint, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal,
            FontStretch.Normal, Family, null, out var match)
            && FontManager.Current.TryGetGlyphTypeface(match, out var fallback)
            && fallback.CharacterToGlyphMap.TryGetGlyph(codepoint, out var index)
            && index != 0)
        {
            resolved = (fallback, index);
        }

        _glyphs[(codepoint, bold)] = resolved;
        return resolved;
    }

    /// Shapes text laid on the grid from a starting column into one run per
    /// stretch of glyphs from the same face. A space ends a run.
    public void Shape(string text, double originX, bool bold, List<GlyphRun> into)
    {
        GlyphTypeface? face = null;
        var characters = new System.Text.StringBuilder();
        var glyphs = new List<GlyphInfo>();
        var runStart = originX;

        void Flush()
        {
            if (glyphs.Count > 0 && face is not null)
            {
                into.Add(new GlyphRun(face, EmSize, characters.ToString().AsMemory(),
                    glyphs.ToArray(), new Point(runStart, Baseline)));
            }

            glyphs.Clear();
            characters.Clear();
        }

        var x = originX;
        for (var position = 0; position < text.Length; position++)
        {
            int codepoint = text[position];
            var units = 1;
            // A valid surrogate pair becomes one codepoint that spans two UTF-16 units and gets
            // two cells of advance. An unpaired surrogate is drawn as U+FFFD in one cell.
            if (char.IsHighSurrogate(text[position])
                && position + 1 < text.Length
                && char.IsLowSurrogate(text[position + 1]))
            {
                codepoint = char.ConvertToUtf32(text[position], text[position + 1]);
                units = 2;
            }
            else if (char.IsSurrogate(text[position]))
            {
                codepoint = '\uFFFD';
            }

            // A space draws nothing. It closes the current run and moves x one cell, so the next
            // run starts at its own column: "ab c" from 0 with 8 wide cells gives "ab" at 0 and
            // "c" at 24.
            if (codepoint == ' ')
            {
                Flush();
                x += CellWidth;
                continue;
            }

            var (targetFace, glyph) = Glyph(codepoint, bold);
            if (!ReferenceEquals(targetFace, face))
            {
                Flush();
                face = targetFace;
            }

            if (glyphs.Count == 0)
            {
                runStart = x;
            }

            // The cluster is an offset into this run's own character buffer, not into text.
            glyphs.Add(new GlyphInfo(glyph, characters.Length, CellWidth * units, default));
            characters.Append(text, position, units);
            x += CellWidth * units;
            position += units - 1;
        }

        Flush();
    }
}
