/*
 * Builds Main on a level-2 icosphere for each test, with a fresh temporary user folder and a
 * resolution of 16, then runs _Ready. Helpers step frames with a timeout, send commands and read
 * nodes, the shader mode and the mesh. Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using Xunit;

// Projector.Points, Input and the user folder are shared by every scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Main in the host's scene, on a small icosphere, with its own user folder, started as the host starts it.</summary>
public abstract class SceneTest : IDisposable
{
    protected readonly Main Main;

    protected SceneTest()
    {
        // Set before the scene is built and readied, so any files it touches land in this test's
        // folder.
        ProjectSettings.UserDataDir = Directory.CreateTempSubdirectory("planet-").FullName;
        Main = Scene.Build(tessellationLevel: 2);
        // Set before _Ready so the map starts 16 wide.
        Main.GetNode<LineEdit>("%Resolution").Text = "16";
        Main._Ready();
    }

    public void Dispose() => Directory.Delete(ProjectSettings.UserDataDir, true);

    protected void Do(string command) => Scene.Command(Main, command);

    protected void FramesUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // A stuck condition fails the test after 30 seconds instead of hanging it.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            Scene.Frame(Main);
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// The counter is checked before it decrements, so a count of 3 steps exactly three frames.
    /// </summary>
    protected void Frames(int count) => FramesUntil(() => count-- == 0);

    protected void GrowWholePlanet()
    {
        Do("key enter");
        // Completion is detected through the planet shader's mode parameter.
        FramesUntil(() => Mode == PlanetHelper.Mode.RealWorld);
    }

    protected string Text(string label) => Main.GetNode<Label>("%" + label).Text;
    protected T Node<T>(string name) where T : class => Main.GetNode<T>("%" + name);
    protected MeshInstance3D Planet => Node<MeshInstance3D>("Planet");

    protected PlanetHelper.Mode Mode =>
        (PlanetHelper.Mode)((ShaderMaterial)Planet.GetSurfaceOverrideMaterial(0)).GetShaderParameter("mode").AsInt32();

    protected MeshDataTool MeshData()
    {
        var data = new MeshDataTool();
        data.CreateFromSurface((ArrayMesh)Planet.Mesh, 0);
        return data;
    }

    protected Color[] VertexColors()
    {
        var data = MeshData();
        return Enumerable.Range(0, data.GetVertexCount()).Select(data.GetVertexColor).ToArray();
    }

    /// <summary>The vertex nearest to a direction in the planet's own space, by brute force.</summary>
    protected int NearestVertex(Vector3 direction)
    {
        var data = MeshData();
        // Vertices are normalized, so the direction should be unit length.
        return Enumerable.Range(0, data.GetVertexCount()).MinBy(i => data.GetVertex(i).Normalized().DistanceTo(direction));
    }

    protected string UserFile(string name) => Path.Combine(ProjectSettings.UserDataDir, name);
}
