/*
 * Paints one terminal row from a cell array and a paint object that supplies the font and the
 * colours for each style. Update copies the cells and rebuilds the cached backgrounds, glyph runs
 * and underlines only when the paint instance or a cell differs. Render draws those caches in
 * order: backgrounds, then text, then underlines. TerminalOverlay draws through a callback given
 * at construction.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RenveNex.Desktop.Connections;

/// One screen row, painted.
///
/// The cells of the row are coalesced into runs of one style, and each run
/// is shaped into glyph runs. The cell columns stay at their fixed
/// positions, so nothing reflows.
internal sealed class TerminalRowView : Control
{
    private TerminalCell[] _cells = Array.Empty<TerminalCell>();
    private TerminalPaint? _paint;
    private readonly List<(IBrush Colour, Rect Area)> _backgrounds = new();
    private readonly List<(IBrush Colour, GlyphRun Run)> _text = new();
    private readonly List<(IBrush Colour, double Start, double Finish)> _underlines = new();

    public TerminalRowView()
    {
        // The row only paints, so pointer input passes through it.
        IsHitTestVisible = false;
    }

    /// Replaces the row. Returns true when anything changed.
    public bool Update(ReadOnlySpan<TerminalCell> cells, TerminalPaint paint)
    {
        // Paint is compared by reference, so a new paint object with equal values still forces a
        // rebuild.
        if (ReferenceEquals(paint, _paint) && cells.SequenceEqual(_cells))
        {
            return false;
        }

        _paint = paint;
        // A span cannot be kept in a field, so the cells are copied to an array.
        _cells = cells.ToArray();
        Build();
        InvalidateVisual();
        return true;
    }

    private void Build()
    {
        // Glyph runs from the previous build are disposed before the lists are cleared.
        foreach (var (_, run) in _text)
        {
            run.Dispose();
        }

        _backgrounds.Clear();
        _text.Clear();
        _underlines.Clear();

        if (_paint is null)
        {
            return;
        }

        var font = _paint.Font;
        var shaped = new List<GlyphRun>();
        var chunk = new System.Text.StringBuilder();

        var position = 0;
        while (position < _cells.Length)
        {
            var style = _cells[position].Style;
            var start = position;

            chunk.Clear();
            // Consecutive cells with an equal style form one run. With 8 wide cells, cells 3 to 5
            // span x 24 to 48.
            while (position < _cells.Length && _cells[position].Style == style)
            {
                chunk.Append(_cells[position].Character);
                ++position;
            }

            var (foreground, background) = _paint.Colours(style);
            var left = start * font.CellWidth;
            var right = position * font.CellWidth;

            // A null background paints nothing, so the canvas shows through.
            if (background is not null)
            {
                _backgrounds.Add((background, new Rect(left, 0, right - left, font.CellHeight)));
            }

            shaped.Clear();
            font.Shape(chunk.ToString(), left, style.Has(CellFlags.Bold), shaped);
            foreach (var run in shaped)
            {
                _text.Add((foreground!, run));
            }

            if (style.Has(CellFlags.Underline))
            {
                // The underline spans the whole styled run, spaces included, because it uses cell
                // columns rather than glyph runs.
                _underlines.Add((foreground!, left, right));
            }
        }
    }

    public override void Render(DrawingContext context)
    {
        if (_paint is null)
        {
            return;
        }

        foreach (var (colour, area) in _backgrounds)
        {
            context.FillRectangle(colour, area);
        }

        foreach (var (colour, run) in _text)
        {
            context.DrawGlyphRun(colour, run);
        }

        var font = _paint.Font;
        foreach (var (colour, start, finish) in _underlines)
        {
            // A pen stroke is centred on its line, so adding half the thickness puts the top of
            // the stroke at the underline offset below the baseline.
            var y = font.Baseline + font.UnderlineOffset + font.UnderlineThickness / 2;
            context.DrawLine(new Pen(colour, font.UnderlineThickness), new Point(start, y), new Point(finish, y));
        }
    }
}

/// Everything the terminal draws over the whole canvas rather than over one
/// row, painted by a callback its owner supplies.
internal sealed class TerminalOverlay : Control
{
    private readonly Action<DrawingContext> _render;

    public TerminalOverlay(Action<DrawingContext> render)
    {
        _render = render;
        // Like the rows, the overlay ignores pointer input.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context) => _render(context);
}
