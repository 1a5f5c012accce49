/*
 * Checks the rules the planet code depends on. Plain tests compare an octree's nearest-point
 * search against brute force, then check strain classification, strain averaging and local time
 * from two directions. FieldRuleTests run through a built scene instead: they corrupt the map
 * cache on disk before it is read back, and they type bad input into text fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Xunit;
using static PlanetHelper;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void TheOctreeFindsTheNearestPointAndRefusesPointsOutOfBounds()
    {
        var random = new Random(7);
        // Maps each component from [0, 1) to [-size, size); for example 0.75 * 2 * 1 - 1 = 0.5.
        // The seed of 7 keeps every run identical.
        Vector3 RandomPoint(float size) => new Vector3(random.NextSingle(), random.NextSingle(), random.NextSingle()) * 2 * size - Vector3.One * size;
        var points = new[] { Vector3.Left, Vector3.Right, Vector3.Down, Vector3.Up, Vector3.Forward, Vector3.Back }
            .Concat(Enumerable.Range(0, 300).Select(_ => RandomPoint(1))).ToList();
        var tree = new lorrirex.Oct();
        for (var i = 0; i < points.Count; i++) tree.Insert(new lorrirex.Node(i, points[i]));
        // Both nodes carry Id -1. Both positions are also queried and would be nearest at distance
        // zero, so if either were kept and returned, points[-1] below would throw.
        tree.Insert(new lorrirex.Node(-1, new Vector3(2, 0, 0)));
        tree.Insert(new lorrirex.Node(-1, new Vector3(0.5f, 3, 0)));

        // The queries are the six axis points pushed 10% outward, the two refused positions, and
        // 300 points from a cube twice as wide as the data.
        var queries = points.Take(6).Select(p => p * 1.1f).Concat([new(2, 0, 0), new(0.5f, 3, 0)])
            .Concat(Enumerable.Range(0, 300).Select(_ => RandomPoint(1.5f)));
        foreach (var query in queries)
        {
            var found = tree.SearchNearest(query);
            // Distances are compared instead of ids, so a tie between two equally near points
            // still passes.
            Assert.Equal(points.Min(p => p.DistanceSquaredTo(query)), points[found!.Id].DistanceSquaredTo(query));
        }
    }

    [Fact]
    public void TheStrainTypeFollowsHowAnEdgeMoves()
    {
        var main = Scene.Build(tessellationLevel: 0);
        var helper = new PlanetHelper(main.GetNode<MeshInstance3D>("%Planet"), main.GetNode<TextureRect>("%Map"), new Curve());
        // The first endpoint stays still at the origin; p2 is the second endpoint and v2 is its
        // velocity.
        StrainAnalysis Strain(Vector3 p2, Vector3 v2) => helper.CalculateStrainMagnitude(Vector3.Zero, p2, Vector3.Zero, v2);

        Assert.Equal(StrainType.Tension, Strain(Vector3.Right, Vector3.Right).Type);
        Assert.Equal(StrainType.Compression, Strain(Vector3.Right, Vector3.Left).Type);
        // A velocity of 2 across a unit edge gives a shear rate of 2, and the magnitude matches
        // it.
        var shear = Strain(Vector3.Right, Vector3.Up * 2);
        Assert.Equal((StrainType.Shear, 2f, 2f), (shear.Type, shear.ShearRate, shear.Magnitude));
        // A zero-length edge still reports Shear, with magnitude 0.
        var zeroLength = Strain(Vector3.Zero, Vector3.Right);
        Assert.Equal((StrainType.Shear, 0f), (zeroLength.Type, zeroLength.Magnitude));
    }

    [Fact]
    public void AveragedStrainTakesTheCommonestTypeAndTheMeanRates()
    {
        var average = AverageStrainList(new List<StrainAnalysis>
        {
            new() { Type = StrainType.Tension, Magnitude = 1, NormalRate = 1 },
            new() { Type = StrainType.Compression, Magnitude = 2, NormalRate = -2 },
            new() { Type = StrainType.Compression, Magnitude = 3, NormalRate = -2, ShearRate = 3 },
        });
        // Compression appears twice, so it wins. The means are magnitude (1+2+3)/3 = 2, normal
        // rate (1-2-2)/3 = -1 and shear rate (0+0+3)/3 = 1.
        Assert.Equal((StrainType.Compression, 2f, -1f, 1f), (average.Type, average.Magnitude, average.NormalRate, average.ShearRate));
        var empty = AverageStrainList(new List<StrainAnalysis>());
        // An empty list must give zeros, not NaN from a division by zero.
        Assert.Equal((0f, 0f, 0f), (empty.Magnitude, empty.NormalRate, empty.ShearRate));
    }

    [Fact]
    public void LocalTimeIsNoonUnderTheSunAndMidnightOpposite()
    {
        var planet = new Node3D();
        // Equal directions give 12, opposite directions 0 and a quarter turn 6, each to four
        // decimal places.
        Assert.Equal(12, Main.GetLocalTime(Vector3.Back, Vector3.Back, planet), 4);
        Assert.Equal(0, Main.GetLocalTime(Vector3.Back, Vector3.Forward, planet), 4);
        Assert.Equal(6, Main.GetLocalTime(Vector3.Back, Vector3.Right, planet), 4);
    }
}

public class FieldRuleTests : SceneTest
{
    [Fact]
    public void TheMapCacheIsReadBackEqualMinusOneCellsIncluded()
    {
        var written = (int[,])Projector.Points.Clone();
        var bytes = File.ReadAllBytes(UserFile("points-16-8.dat"));
        // Overwrites the fourth 32-bit value in the file with all ones, which reads back as -1 as
        // a signed int; the expected array is changed to match.
        BitConverter.GetBytes(uint.MaxValue).CopyTo(bytes, 3 * 4);
        File.WriteAllBytes(UserFile("points-16-8.dat"), bytes);
        written[0, 3] = -1;

        Projector.GatherPoints(null, 16);
        Assert.Equal(written, Projector.Points);
    }

    [Fact]
    public void TheResolutionFieldKeepsDigitsClampsAndIgnoresOtherText()
    {
        // The cases run in order: digits are kept from "a3b2", 1 clamps up to 4 and 5000 down to
        // 2048. "abc" leaves the previous 2048 in place.
        foreach (var (typed, width) in new[] { ("a3b2", 32), ("1", 4), ("5000", 2048), ("abc", 2048) })
        {
            Do($"text resolution {typed}");
            Do("tab 1");
            Assert.Equal(width, Node<TextureRect>("Map").Texture.GetSize().X);
        }
    }

    [Fact]
    public void NonNumbersInTheTiltAndYearFieldsAreIgnored()
    {
        // Rotation and date are captured first, so ignored input must leave both unchanged.
        var (rotation, date) = (Planet.Rotation, Text("Date"));
        Do("text tilt abc");
        Do("text year 20x4");
        Assert.Equal((rotation, date), (Planet.Rotation, Text("Date")));
    }
}
