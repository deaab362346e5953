/*
 * Keeps the strokes of a signing pad as lists of points. Begin opens a new stroke and makes it
 * current, Extend adds points to it until End, and Undo removes the last stroke; after End, Clear
 * or Undo there is no current stroke, so Extend does nothing.
 */
using Avalonia;

namespace ZalvoVo.Desktop.Features.Consent.Mine;

/// <summary>The strokes drawn on a signing pad, each a list of points.</summary>
public sealed class SignatureInk
{
    private readonly List<List<Point>> _strokes = new();
    private List<Point>? _current;

    public IReadOnlyList<IReadOnlyList<Point>> Strokes => _strokes;

    public void Begin(Point p)
    {
        // The current list is the same object stored in _strokes, so Extend adds straight to the
        // saved stroke.
        _current = new List<Point> { p };
        _strokes.Add(_current);
    }

    public void Extend(Point p) => _current?.Add(p);

    public void End() => _current = null;

    public void Clear()
    {
        _strokes.Clear();
        _current = null;
    }

    public void Undo()
    {
        if (_strokes.Count > 0) _strokes.RemoveAt(_strokes.Count - 1);
        _current = null;
    }
}
