// The host's part of loading and running the scene (the engine's work): builds the node tree that
// Main.tscn would hold, assigns Main's [Export] fields as the engine does from a scene, runs one
// frame, and turns a typed command into the scene's input or signal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Godot;

/// <summary>
/// Used by the console host and by the tests. Build only makes the nodes and fills fields; callers
/// run main._Ready themselves. Frame and Command then stand in for the engine's loop and input.
/// </summary>
public static class Scene
{
    public static Main Build(int tessellationLevel = 4)
    {
        var main = new Main { Name = "Main" };
        // Nodes are found by Name through "%Name" lookups, so these names must match the ones that
        // Command, Show and Main look up.
        foreach (var (name, text) in new[] { ("Resolution", "512"), ("AxialTilt", "23.44"), ("Year", "2000") })
            main.AddChild(new LineEdit { Name = name, Text = text });
        // The sliders clamp to 0..MaxValue, so "slide sun 400" stops at 365 and "slide planet 30"
        // stops at 24.
        main.AddChild(new HSlider { Name = "SunAngle", MaxValue = 365 });
        main.AddChild(new HSlider { Name = "PlanetAngle", MaxValue = 24 });
        foreach (var name in new[] { "LocalTime", "Date", "PointHeight", "PointId", "PlateId", "IsLandform", "Area" })
            main.AddChild(new Label { Name = name });
        var map = new TextureRect { Name = "Map", Material = new ShaderMaterial() };
        main.AddChild(map);

        // ProjectRayNormal uses this size. At the centre pixel (576, 324), both screen terms are
        // 0, so the ray runs straight along the camera's -Z.
        var viewport = new Viewport { Name = "SubViewport", Size = new Vector2I(1152, 648) };
        main.AddChild(viewport);
        var world = new Node3D { Name = "World" };
        viewport.AddChild(world);
        // The camera sits 3 units out along Z under Pitch under Yaw. Turning Yaw about Y and Pitch
        // about X swings it around the origin at a fixed distance, and its GlobalTransform
        // composes the whole chain.
        var yaw = new Node3D { Name = "Yaw" };
        var pitch = new Node3D { Name = "Pitch" };
        var camera = new Camera3D { Name = "Camera3D", Position = new Vector3(0, 0, 3) };
        world.AddChild(yaw);
        yaw.AddChild(pitch);
        pitch.AddChild(camera);
        // A mesh of radius 100 at a scale of 0.01 has a world radius of 1, the same as the
        // collision sphere, so picks land on the drawn surface. Keep the product at 1.
        var planet = new MeshInstance3D { Name = "Planet", Mesh = Icosphere(tessellationLevel, 100), Scale = Vector3.One * 0.01f };
        // Show casts this override material to ShaderMaterial and reads its "mode", so surface 0
        // needs one.
        planet.SetSurfaceOverrideMaterial(0, new ShaderMaterial());
        world.AddChild(planet);
        world.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new SphereShape3D { Radius = 1 } });
        world.AddChild(new Node3D { Name = "Sun" });
        world.AddChild(new Node3D { Name = "Pointer" });

        // With the points (0,0) and (1,1), this curve returns its input within 0..1 and clamps
        // values outside it.
        var remapCurve = new Curve();
        remapCurve.AddPoint(new Vector2(0, 0));
        remapCurve.AddPoint(new Vector2(1, 1));
        // Sample(0.51) falls between the offsets 0.5 and 0.52 at t = 0.5, which gives the blue and
        // sand colours mixed halfway: (0.525, 0.65, 0.725).
        var gradient = new Gradient
        {
            Offsets = [0, 0.5f, 0.52f, 0.75f, 1],
            Colors = [new(0, 0.05f, 0.3f), new(0.2f, 0.5f, 0.9f), new(0.85f, 0.8f, 0.55f), new(0.2f, 0.55f, 0.15f), Colors.White],
        };
        // The keys are Main's private field names. If a name doesn't match, GetField gives null
        // and SetValue throws a NullReferenceException.
        var exports = new Dictionary<string, object>
        {
            ["_yawNode"] = yaw, ["_pitchNode"] = pitch, ["_cameraNode"] = camera, ["_meshInstance"] = planet,
            ["World"] = world, ["_textureRect"] = map, ["_gradient"] = gradient, ["_remapCurve"] = remapCurve,
        };
        foreach (var (field, value) in exports)
            typeof(Main).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, value);
        return main;
    }

    /// <summary>
    /// The step is always 1/60 s, whatever the real time is. Clearing the just-pressed set at the
    /// end means a press reads as just pressed in one frame only.
    /// </summary>
    public static void Frame(Main main)
    {
        // The engine ends the frame even when a script throws.
        try { main._Process(1 / 60.0); }
        finally { Input.EndFrame(); }
    }

    /// <summary>One typed command (see the README), as the scene's input or signal.</summary>
    public static void Command(Main main, string line)
    {
        // A blank line leaves no words and throws at words[0], which is why the console loop skips
        // blank lines. A missing argument throws an IndexOutOfRangeException, which Run prints.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "key":
                PressForOneFrame(main, words[1]);
                break;
            case "button":
                var buttons = new Dictionary<string, Action>
                {
                    ["advance"] = main.Advance, ["autorun"] = main.AutoRun, ["restart"] = main.MakeGo,
                    ["save-value"] = main.SaveImageValue, ["save-color"] = main.SaveImageColor, ["open-folder"] = main.OpenFolder,
                };
                // An unknown button name throws a KeyNotFoundException.
                buttons[words[1]]();
                break;
            case "pick":
                // The mouse position is stored before the frame runs, so the frame that sees the
                // press reads the warped point.
                main.GetNode<Viewport>("%SubViewport").WarpMouse(new Vector2(Number(words[1]), Number(words[2])));
                PressForOneFrame(main, "mouse_secondary");
                break;
            case "mouse":
                if (words[1] == "enter") main.MouseInViewport();
                else main.MouseLeftViewport();
                break;
            case "drag":
                // Press, move and release go straight to _Input with no frame in between, as one
                // drag.
                main._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
                main._Input(new InputEventMouseMotion { ScreenRelative = new Vector2(Number(words[1]), Number(words[2])) });
                main._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
                break;
            case "wheel":
                // The engine sends a wheel notch as a press and a release.
                var button = words[1] == "up" ? MouseButton.WheelUp : MouseButton.WheelDown;
                main._Input(new InputEventMouseButton { ButtonIndex = button, Pressed = true });
                main._Input(new InputEventMouseButton { ButtonIndex = button, Pressed = false });
                break;
            case "tab":
                main.Tab(int.Parse(words[1]));
                break;
            case "text":
                var (field, changed) = words[1] switch
                {
                    "resolution" => ("%Resolution", (Action<string>)main.ResolutionChange),
                    "tilt" => ("%AxialTilt", main.AxialTiltChanged),
                    "year" => ("%Year", main.YearChanged),
                    _ => throw new ArgumentException($"No field '{words[1]}'"),
                };
                // The rest of the words are joined again with single spaces. For "text year "
                // nothing is left, so the field becomes "".
                var text = string.Join(' ', words.Skip(2));
                // The field is set before its handler is called, as an edit in the engine would
                // do, and the handler gets the same text.
                main.GetNode<LineEdit>(field).Text = text;
                changed(text);
                break;
            case "slide":
                // Any word other than "sun" slides the planet. The slider moves between Start and
                // Stop, and one frame runs in between so that _Process can see it.
                var sun = words[1] == "sun";
                if (sun) main.SunAngleStart();
                else main.PlanetAngleStart();
                main.GetNode<HSlider>(sun ? "%SunAngle" : "%PlanetAngle").Value = Number(words[2]);
                Frame(main);
                if (sun) main.SunAngleStop(true);
                else main.PlanetAngleStop(true);
                break;
            default:
                throw new ArgumentException($"Unknown command '{words[0]}'");
        }
    }

    private static void PressForOneFrame(Main main, string action)
    {
        // ActionPress marks the action just pressed only when it isn't already held. Releasing it
        // in finally, even when the frame throws, lets the next press count again.
        Input.ActionPress(action);
        try { Frame(main); }
        finally { Input.ActionRelease(action); }
    }

    /// <summary>
    /// The invariant culture makes "91.25" parse the same way in any locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>An icosahedron split level times, its shared vertices pushed out to the radius.</summary>
    private static ArrayMesh Icosphere(int level, float radius)
    {
        // t is the golden ratio, about 1.618. The 12 points (±1, ±t, 0) and their cyclic shifts
        // are an icosahedron's corners, normalized onto the unit sphere.
        var t = (1 + Mathf.Sqrt(5)) / 2;
        var vertices = new List<Vector3>
        {
            new(-1, t, 0), new(1, t, 0), new(-1, -t, 0), new(1, -t, 0), new(0, -1, t), new(0, 1, t),
            new(0, -1, -t), new(0, 1, -t), new(t, 0, -1), new(t, 0, 1), new(-t, 0, -1), new(-t, 0, 1),
        }.Select(v => v.Normalized()).ToList();
        var faces = new List<int>
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        };
        // Each step turns every triangle into four. Level 4 gives 20·4^4 = 5120 triangles over
        // 10·4^4 + 2 = 2562 vertices.
        for (var step = 0; step < level; step++)
        {
            // A new map is made for each step. Keying it by the sorted pair makes the two
            // triangles that share an edge reuse one midpoint, with no duplicate vertices.
            var midpoints = new Dictionary<(int, int), int>();
            int Midpoint(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a);
                if (midpoints.TryGetValue(key, out var index)) return index;
                vertices.Add((vertices[a] + vertices[b]).Normalized());
                return midpoints[key] = vertices.Count - 1;
            }
            var split = new List<int>();
            for (var i = 0; i < faces.Count; i += 3)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                int ab = Midpoint(a, b), bc = Midpoint(b, c), ca = Midpoint(c, a);
                // These are three corner triangles plus the middle one, in the parent triangle's
                // winding order.
                split.AddRange([a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca]);
            }
            faces = split;
        }
        var mesh = new ArrayMesh();
        // The splitting works on the unit sphere, so the radius is applied only at the end.
        mesh.AddSurface(vertices.Select(v => v * radius).ToArray(), faces.ToArray());
        return mesh;
    }
}
