// Stand-in for the Godot engine: the node tree, 3D transforms, the camera and the UI nodes that
// the scripts use. Only the members called by src/ and by the host that builds the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class Node
{
    public string Name { get; set; } = "";
    private readonly List<Node> _children = new();
    private Node _parent;

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public Node GetParent() => _parent;

    public void AddChild(Node node)
    {
        node._parent = this;
        _children.Add(node);
    }

    internal IEnumerable<Node> Descendants() => _children.SelectMany(child => child.Descendants().Prepend(child));

    /// <summary>Only the scene-unique form "%Name" is used: the named node anywhere below this one.</summary>
    public T GetNode<T>(string path) where T : class =>
        Descendants().FirstOrDefault(node => node.Name == path.TrimStart('%')) as T
        ?? throw new InvalidOperationException($"Node not found: {path}");

    public Viewport GetViewport() => this as Viewport ?? _parent?.GetViewport();
}

public class Node3D : Node
{
    public Transform3D Transform { get; set; } = Transform3D.Identity;

    public Vector3 Position
    {
        get => Transform.Origin;
        set => Transform = new Transform3D(Transform.Basis, value);
    }

    public Vector3 Rotation
    {
        get => Transform.Basis.Orthonormalized().GetEuler();
        set => Transform = new Transform3D(Basis.FromEuler(value) * Basis.FromScale(Scale), Position);
    }

    public Vector3 Scale
    {
        get => Transform.Basis.Scale;
        set => Transform = new Transform3D(Basis.FromEuler(Rotation) * Basis.FromScale(value), Position);
    }

    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D parent ? parent.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => GlobalTransform = new Transform3D(GlobalTransform.Basis, value);
    }

    // Like Godot, each rotation turns the node about an axis of its parent's space.
    public void RotateX(float angle) => Transform = new Transform3D(Transform.Basis.Rotated(Vector3.Right, angle), Position);
    public void RotateY(float angle) => Transform = new Transform3D(Transform.Basis.Rotated(Vector3.Up, angle), Position);
    public void RotateZ(float angle) => Transform = new Transform3D(Transform.Basis.Rotated(Vector3.Back, angle), Position);

    public World3D GetWorld3D() => GetViewport().World3D;
}

public class Camera3D : Node3D
{
    /// <summary>The vertical field of view in degrees.</summary>
    public float Fov { get; set; } = 75;

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalPosition;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        Vector2 size = GetViewport().Size;
        var halfHeight = Mathf.Tan(Mathf.DegToRad(Fov) / 2);
        var direction = new Vector3(
            (screenPoint.X / size.X * 2 - 1) * halfHeight * size.X / size.Y,
            (1 - screenPoint.Y / size.Y * 2) * halfHeight,
            -1);
        return (GlobalTransform.Basis.Orthonormalized() * direction).Normalized();
    }
}

public class MeshInstance3D : Node3D
{
    public Mesh Mesh { get; set; }
    private readonly Dictionary<int, Material> _overrideMaterials = new();

    public Material GetSurfaceOverrideMaterial(int surface) => _overrideMaterials.GetValueOrDefault(surface);
    public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrideMaterials[surface] = material;
}

public class Viewport : Node
{
    public Vector2I Size { get; set; } = new(512, 512);
    private Vector2 _mousePosition;
    private World3D _world3D;

    public World3D World3D => _world3D ??= new World3D(this);
    public void WarpMouse(Vector2 position) => _mousePosition = position;
    public Vector2 GetMousePosition() => _mousePosition;
}

public class Control : Node { }

public class Label : Control
{
    public string Text { get; set; } = "";
}

public class LineEdit : Control
{
    public string Text { get; set; } = "";
}

public class HSlider : Control
{
    private double _value;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;

    public double Value
    {
        get => _value;
        // This stub only clamps. Godot's Range also rounds the value to Step, which defaults to 1,
        // so 91.25 would become 91 there.
        set => _value = Math.Clamp(value, MinValue, MaxValue);
    }
}

public class TextureRect : Control
{
    public Texture2D Texture { get; set; }
    public Material Material { get; set; }
}
