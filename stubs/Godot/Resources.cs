// Stand-in for the Godot engine: a small smooth 3D noise, and the curve and gradient that the
// scripts sample, both linear between their points.
using System;
using System.Collections.Generic;

namespace Godot;

public class FastNoiseLite
{
    public float Frequency { get; set; } = 0.01f;

    /// <summary>Value noise in -1..1: random values on a unit grid, blended smoothly between them.</summary>
    public float GetNoise3Dv(Vector3 v)
    {
        v *= Frequency;
        var cell = v.Floor();
        var f = v - cell;
        f = f * f * (new Vector3(3, 3, 3) - f * 2);
        float Corner(int x, int y, int z) => Lattice((int)cell.X + x, (int)cell.Y + y, (int)cell.Z + z);
        float Edge(int y, int z) => Mathf.Lerp(Corner(0, y, z), Corner(1, y, z), f.X);
        return Mathf.Lerp(Mathf.Lerp(Edge(0, 0), Edge(1, 0), f.Y), Mathf.Lerp(Edge(0, 1), Edge(1, 1), f.Y), f.Z);
    }

    private static float Lattice(int x, int y, int z)
    {
        var h = (uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791);
        h ^= h >> 13;
        h *= 0x5bd1e995;
        h ^= h >> 15;
        return h / (float)uint.MaxValue * 2 - 1;
    }
}

public class Curve
{
    private readonly List<Vector2> _points = new();

    public void AddPoint(Vector2 position)
    {
        _points.Add(position);
        _points.Sort((a, b) => a.X.CompareTo(b.X));
    }

    public float Sample(float offset)
    {
        if (offset <= _points[0].X) return _points[0].Y;
        var after = _points.FindIndex(p => p.X >= offset);
        if (after < 0) return _points[^1].Y;
        var (a, b) = (_points[after - 1], _points[after]);
        // This stub draws straight lines between points. Godot's Curve follows each point's Bezier
        // tangents instead.
        return Mathf.Lerp(a.Y, b.Y, (offset - a.X) / (b.X - a.X));
    }
}

public class Gradient
{
    public float[] Offsets { get; set; } = [];
    public Color[] Colors { get; set; } = [];

    public Color Sample(float offset)
    {
        if (offset <= Offsets[0]) return Colors[0];
        var after = Array.FindIndex(Offsets, o => o >= offset);
        if (after < 0) return Colors[^1];
        return Colors[after - 1].Lerp(Colors[after], (offset - Offsets[after - 1]) / (Offsets[after] - Offsets[after - 1]));
    }
}
