/*
 * Drives a freshly built scene through the host's command strings and through frame helpers, then
 * checks the labels, the nodes' transforms, the planet mesh's vertex colours and the files written
 * under the user folder. The helpers it calls, such as Do, Frames, FramesUntil, VertexColors, Text
 * and UserFile, come from its base class SceneTest. Tests that need a finished planet call
 * GrowWholePlanet first. Every expected value is compared after the command has returned, so each
 * assertion sees the state that the command and any frames it ran left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using StbImageSharp;
using Xunit;

/// <summary>One test a job of DESIGN.md, driven by the host's commands.</summary>
public class JobTests : SceneTest
{
    [Fact]
    public void StartShowsEmptyStatsTheTimeAndTheTiltAndWritesTheMapCache()
    {
        // Before anything is picked, the point labels hold zero placeholders, and the landform
        // flag holds "U".
        Assert.Equal(["0000M", "0000000", "00", "U"], new[] { "PointHeight", "PointId", "PlateId", "IsLandform" }.Select(Text));
        Assert.Equal("y2000/m01/d01 - h00:m00:s00", Text("Date"));
        Assert.Equal("y2000/m01/d01 - h12:m00:s00", Text("LocalTime"));
        // The tilt field starts at 23.44 in Build, and it shows up as the planet's Z rotation in
        // radians, about 0.4091.
        Assert.Equal(Mathf.DegToRad(23.44f), Planet.Rotation.Z, 4);
        Assert.All(VertexColors(), color => Assert.Equal(Colors.Black, color));
        // The cache file name carries the grid size: 16 by 8 values at four bytes each (one
        // Store32 each) gives 512 bytes.
        Assert.Equal(16 * 8 * 4, new FileInfo(UserFile("points-16-8.dat")).Length);
    }

    [Fact]
    public void EachStepPressRunsOneStage()
    {
        Do("key spacebar");
        FramesUntil(() => VertexColors().Any(color => color != Colors.Black));
        // The extra 50 frames show that one press colours a fixed set of vertices and then stops
        // there, rather than going on growing.
        Frames(50);
        Assert.Equal(14, VertexColors().Count(color => color != Colors.Black));
        Do("button advance");
        FramesUntil(() => VertexColors().All(color => color != Colors.Black));
    }

    [Fact]
    public void AutoRunGrowsTheWholePlanetIntoHeights()
    {
        GrowWholePlanet();
        var colors = VertexColors();
        // Heights are painted in grey, so each vertex has R = G = B, and the heights found must
        // lie on both sides of 0.5.
        Assert.All(colors, color => Assert.Equal((color.R, color.R), (color.G, color.B)));
        Assert.InRange(colors.Min(color => color.R), 0.01f, 0.5f);
        Assert.InRange(colors.Max(color => color.R), 0.5f, 0.99f);
    }

    [Fact]
    public void RestartBlackensThePlanetAndStartsOver()
    {
        Do("button autorun");
        FramesUntil(() => Mode == PlanetHelper.Mode.RealWorld);
        Do("button restart");
        Frames(20);
        Assert.Equal(PlanetHelper.Mode.Progress, Mode);
        Assert.All(VertexColors(), color => Assert.Equal(Colors.Black, color));
        Do("key spacebar");
        FramesUntil(() => VertexColors().Count(color => color != Colors.Black) == 14);
    }

    [Fact]
    public void PickingShowsThePointUnderTheMouse()
    {
        GrowWholePlanet();
        // The ray through pixel (5, 5) points well off to the side and misses the unit sphere, so
        // the labels keep their placeholders.
        Do("pick 5 5");
        Assert.Equal(("0000000", "U"), (Text("PointId"), Text("IsLandform")));

        // The centre pixel (576, 324) casts its ray straight down -Z from the camera at z = 3, so
        // it meets the sphere at Vector3.Back. Undoing the planet's rotation turns that point into
        // mesh space, where the nearest vertex is the one that should have been picked.
        Do("pick 576 324");
        var id = NearestVertex(Planet.GlobalTransform.Basis.Orthonormalized().Inverse() * Vector3.Back);
        Assert.Equal($"{id:0000000}", Text("PointId"));
        Assert.Equal(VertexColors()[id].R > 0.5f, Text("PointHeight").StartsWith('+'));
        Assert.Matches("^[YN]$", Text("IsLandform"));
        Assert.Matches(@"^\d\d%$", Text("Area"));
        var pointer = Node<Node3D>("Pointer").GlobalPosition;
        // The pointer must lie in the picked vertex's direction and also sit outside the unit
        // sphere.
        Assert.True(pointer.Normalized().DistanceTo((Planet.GlobalTransform * MeshData().GetVertex(id)).Normalized()) < 1e-4f);
        Assert.True(pointer.Length() > 1);
    }

    [Fact]
    public void DraggingInsideTheViewportOrbitsAndTheWheelZooms()
    {
        var (yaw, pitch, camera) = (Node<Node3D>("Yaw"), Node<Node3D>("Pitch"), Node<Camera3D>("Camera3D"));
        // The first drag comes before "mouse enter" and the last one after "mouse leave", so only
        // the middle drag turns the camera. The 100 by 50 pixel drag gives -0.2 and -0.1 radians,
        // that is -0.002 a pixel.
        Do("drag 100 50");
        Assert.Equal(Vector3.Zero, yaw.Rotation);
        Do("mouse enter");
        Do("drag 100 50");
        Do("mouse leave");
        Do("drag 100 50");
        Assert.Equal(-0.2f, yaw.Rotation.Y, 4);
        Assert.Equal(-0.1f, pitch.Rotation.X, 4);

        Do("wheel up");
        // Wheel up moves the camera out past its start at z = 3, and wheel down brings it back to
        // exactly 3.
        Assert.True(camera.Position.Z > 3);
        Do("wheel down");
        Assert.Equal(3, camera.Position.Z, 4);
    }

    [Fact]
    public void TheMapTabRendersTheMapAtTheTypedResolution()
    {
        GrowWholePlanet();
        Do("text resolution 32");
        // Tab 0 leaves the map empty. Tab 1 renders it at the typed width, with a height of half
        // that width, and its top row is all the north pole's colour.
        Do("tab 0");
        Assert.Null(Node<TextureRect>("Map").Texture);
        Do("tab 1");
        var map = Node<TextureRect>("Map").Texture.GetImage();
        Assert.Equal(new Vector2I(32, 16), map.GetSize());
        var northPole = VertexColors()[NearestVertex(Vector3.Up)].ToRgba32();
        Assert.All(Enumerable.Range(0, 32), x => Assert.Equal(northPole, map.GetPixel(x, 0).ToRgba32()));
        var pixels = Enumerable.Range(0, 32 * 16).Select(i => map.GetPixel(i % 32, i / 32).ToRgba32());
        Assert.True(pixels.Distinct().Count() > 10);
    }

    [Fact]
    public void SavingTheValueMapWritesNumberedPngs()
    {
        GrowWholePlanet();
        Do("button save-value");
        // Two saves give two files, numbered 1 and 2. The second is checked pixel by pixel: its
        // first pixel is the north pole's height, and every pixel is grey.
        Do("button save-value");
        Assert.True(File.Exists(UserFile("ProjectionValue-1-16.png")));
        var png = Png("ProjectionValue-2-16.png");
        Assert.Equal((16, 8), (png.Width, png.Height));
        Assert.Equal(VertexColors()[NearestVertex(Vector3.Up)].R8, png.Data[0]);
        Assert.All(png.Data.Chunk(4), pixel => Assert.Equal((pixel[0], pixel[0]), (pixel[1], pixel[2])));
    }

    [Fact]
    public void SavingTheColourMapPaintsTheValuesThroughTheGradient()
    {
        GrowWholePlanet();
        Do("button save-value");
        Do("button save-color");
        var values = Png("ProjectionValue-1-16.png").Data.Chunk(4).ToArray();
        var colours = Png("Projection-1-16.png").Data.Chunk(4).ToArray();
        // This reads the same Gradient object that Scene.Build stored in Main. A tolerance of one
        // step allows for rounding to bytes.
        var gradient = (Gradient)typeof(Main).GetField("_gradient", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Main);
        for (var i = 0; i < values.Length; i++)
        {
            var expected = gradient!.Sample(values[i][0] / 255f);
            Assert.InRange(colours[i][0] - expected.R8, -1, 1);
            Assert.InRange(colours[i][1] - expected.G8, -1, 1);
            Assert.InRange(colours[i][2] - expected.B8, -1, 1);
        }
    }

    [Fact]
    public void OpenFolderShowsTheUserFolder()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Console output is captured only for the click, and it is restored in finally so that a
        // throwing command cannot swallow later output.
        try { Do("button open-folder"); }
        finally { Console.SetOut(console); }
        Assert.Contains(ProjectSettings.UserDataDir, output.ToString());
    }

    [Fact]
    public void TheTiltFieldTiltsThePlanet()
    {
        Do("text tilt 10");
        Assert.Equal(Mathf.DegToRad(10f), Planet.Rotation.Z, 4);
        Assert.Equal(Mathf.DegToRad(10f), Planet.GlobalTransform.Basis.Y.AngleTo(Vector3.Up), 4);
    }

    [Fact]
    public void TheSunSliderTurnsTheSunAndTheDateFollows()
    {
        // Day 91.25 of 365 is a quarter year, so the sun turns by pi/2. In 2000, January, February
        // (29 days) and March add up to 91 days, and the quarter day left over is 06:00 on April
        // 1. Local time is 12 hours ahead, at 18:00.
        Do("slide sun 91.25");
        Assert.Equal(Mathf.Pi / 2, Node<Node3D>("Sun").Rotation.Y, 4);
        Assert.Equal("y2000/m04/d01 - h06:m00:s00", Text("Date"));
        Assert.Equal("y2000/m04/d01 - h18:m00:s00", Text("LocalTime"));
    }

    [Fact]
    public void ThePlanetSliderSpinsThePlanetUnderItsTilt()
    {
        // Six hours of 24 is a quarter turn, so the planet's local X axis ends up at Forward. The
        // tilt angle from world up stays at 23.44 degrees.
        Do("slide planet 6");
        Assert.Equal("y2000/m01/d01 - h06:m00:s00", Text("Date"));
        Assert.True((Planet.Transform.Basis.Orthonormalized() * Vector3.Right).DistanceTo(Vector3.Forward) < 1e-4f);
        Assert.Equal(Mathf.DegToRad(23.44f), Planet.GlobalTransform.Basis.Y.AngleTo(Vector3.Up), 4);
    }

    [Fact]
    public void TheYearFieldSetsTheYearShown()
    {
        Do("text year 2024");
        Assert.Equal("y2024/m01/d01 - h00:m00:s00", Text("Date"));
        Assert.Equal("y2024/m01/d01 - h12:m00:s00", Text("LocalTime"));

        // A year that isn't one leaves the time shown while the sliders move.
        Do("text year 0");
        Do("slide sun 91.25");
        Do("text year ");
        Do("slide planet 6");
        Assert.Equal("y2024/m01/d01 - h00:m00:s00", Text("Date"));
    }

    /// <summary>
    /// The saved PNG is decoded into four bytes a pixel, R, G, B, A, so that tests can chunk it by
    /// 4.
    /// </summary>
    private ImageResult Png(string name) => ImageResult.FromMemory(File.ReadAllBytes(UserFile(name)), ColorComponents.RedGreenBlueAlpha);
}
