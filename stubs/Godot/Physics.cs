// Stand-in for the Godot engine: ray queries against the sphere collision shapes of a viewport,
// and Variant as far as the scripts use it (the Dictionary they answer with is in Collections/).
using System.Linq;

namespace Godot;

public class SphereShape3D
{
    public float Radius { get; set; } = 0.5f;
}

public class CollisionShape3D : Node3D
{
    public SphereShape3D Shape { get; set; }
}

public class World3D
{
    public PhysicsDirectSpaceState3D DirectSpaceState { get; }
    internal World3D(Viewport viewport) => DirectSpaceState = new PhysicsDirectSpaceState3D(viewport);
}

public class PhysicsRayQueryParameters3D
{
    public Vector3 From { get; set; }
    public Vector3 To { get; set; }

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to) => new() { From = from, To = to };
}

public class PhysicsDirectSpaceState3D
{
    private readonly Viewport _viewport;
    internal PhysicsDirectSpaceState3D(Viewport viewport) => _viewport = viewport;

    /// <summary>The nearest point where the segment enters a sphere shape; empty when it meets none.</summary>
    public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        var result = new Collections.Dictionary();
        var direction = parameters.To - parameters.From;
        var nearest = float.MaxValue;
        foreach (var shape in _viewport.Descendants().OfType<CollisionShape3D>().Where(s => s.Shape != null))
        {
            var transform = shape.GlobalTransform;
            var radius = shape.Shape.Radius * transform.Basis.Scale.X;
            var offset = parameters.From - transform.Origin;
            var a = direction.Dot(direction);
            var b = 2 * direction.Dot(offset);
            var c = offset.Dot(offset) - radius * radius;
            var discriminant = b * b - 4 * a * c;
            if (discriminant < 0) continue;
            var t = (-b - Mathf.Sqrt(discriminant)) / (2 * a);
            if (t < 0 || t > 1 || t >= nearest) continue;
            nearest = t;
            result["position"] = parameters.From + direction * t;
        }
        return result;
    }
}

public readonly struct Variant
{
    private readonly object _value;
    private Variant(object value) => _value = value;

    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(Vector3 value) => new(value);

    public int AsInt32() => (int)_value;
    public Vector3 AsVector3() => (Vector3)_value;
}
