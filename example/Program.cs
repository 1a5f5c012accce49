// The start: runs Main on the engine stand-in (stubs/) in the scene that Scene.cs builds, reads
// typed commands from standard input, one a line, and after each prints what the screen shows.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Godot;

var main = Scene.Build();
Console.WriteLine($"User folder: {ProjectSettings.GlobalizePath("user://")}");
Run(main._Ready);
Show();
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim() == "") continue;
    Console.WriteLine($"> {line}");
    if (line.StartsWith("wait ")) Run(() => Wait(double.Parse(line[5..], CultureInfo.InvariantCulture)));
    else Run(() => Scene.Command(main, line));
    Show();
}

// Frames at about 60 a second, for that many seconds.
void Wait(double seconds)
{
    var clock = Stopwatch.StartNew();
    while (clock.Elapsed.TotalSeconds < seconds)
    {
        Scene.Frame(main);
        Thread.Sleep(16);
    }
}

// Like the engine, an exception thrown by a script is printed and the program goes on.
void Run(Action action)
{
    try { action(); }
    catch (Exception e) { Console.WriteLine($"ERROR: {e.GetType().Name}: {e.Message}"); }
}

void Show()
{
    foreach (var name in new[] { "LocalTime", "Date", "PointHeight", "PointId", "PlateId", "IsLandform", "Area" })
        Console.WriteLine($"  {name}: {main.GetNode<Label>("%" + name).Text}");
    var map = main.GetNode<TextureRect>("%Map").Texture;
    var planet = main.GetNode<MeshInstance3D>("%Planet");
    var mode = ((ShaderMaterial)planet.GetSurfaceOverrideMaterial(0)).GetShaderParameter("mode").AsInt32();
    var camera = main.GetNode<Camera3D>("%Camera3D").GlobalTransform;
    Console.WriteLine($"  Map: {(map == null ? "none" : map.GetSize())}  Planet mode: {(PlanetHelper.Mode)mode}");
    Console.WriteLine($"  Camera rotation: {Degrees(camera.Basis.GetEuler())} at {camera.Origin}");
    Console.WriteLine($"  Planet rotation: {Degrees(planet.Rotation)}  Sun rotation: {Degrees(main.GetNode<Node3D>("%Sun").Rotation)}");
}

static string Degrees(Vector3 radians) => (radians * (180 / Mathf.Pi)).ToString("0.##");
