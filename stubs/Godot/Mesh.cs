// Stand-in for the Godot engine: a mesh of triangle surfaces, the MeshDataTool that edits one,
// and the shader material whose parameters the scripts set.
using System.Collections.Generic;

namespace Godot;

public class Mesh { }

public class ArrayMesh : Mesh
{
    internal readonly List<(Vector3[] Vertices, int[] Indices, Color[] Colors)> Surfaces = new();

    /// <summary>Adds a triangle surface: three indices into the vertices a triangle; colours may be left out.</summary>
    public void AddSurface(Vector3[] vertices, int[] indices, Color[] colors = null) => Surfaces.Add((vertices, indices, colors));
    public void ClearSurfaces() => Surfaces.Clear();
}

public class MeshDataTool
{
    private Vector3[] _vertices = [];
    private Color[] _colors = [];
    private int[] _indices = [];
    private readonly List<(int A, int B)> _edges = new();
    private List<int>[] _vertexEdges = [];

    public Error CreateFromSurface(ArrayMesh mesh, int surface)
    {
        var (vertices, indices, colors) = mesh.Surfaces[surface];
        _vertices = (Vector3[])vertices.Clone();
        _colors = colors == null ? new Color[vertices.Length] : (Color[])colors.Clone();
        _indices = indices;
        _edges.Clear();
        _vertexEdges = new List<int>[vertices.Length];
        for (var i = 0; i < vertices.Length; i++) _vertexEdges[i] = new List<int>();
        var seen = new HashSet<(int, int)>();
        for (var i = 0; i < indices.Length; i++)
        {
            var a = indices[i];
            var b = indices[i % 3 == 2 ? i - 2 : i + 1];
            var key = a < b ? (a, b) : (b, a);
            if (!seen.Add(key)) continue;
            _vertexEdges[a].Add(_edges.Count);
            _vertexEdges[b].Add(_edges.Count);
            _edges.Add(key);
        }
        return Error.Ok;
    }

    public Error CommitToSurface(ArrayMesh mesh)
    {
        mesh.AddSurface((Vector3[])_vertices.Clone(), _indices, (Color[])_colors.Clone());
        return Error.Ok;
    }

    public int GetVertexCount() => _vertices.Length;
    public Vector3 GetVertex(int idx) => _vertices[idx];
    public Color GetVertexColor(int idx) => _colors[idx];
    public void SetVertexColor(int idx, Color color) => _colors[idx] = color;
    public int[] GetVertexEdges(int idx) => _vertexEdges[idx].ToArray();
    public int GetEdgeVertex(int idx, int vertex) => vertex == 0 ? _edges[idx].A : _edges[idx].B;
}

public class Material { }

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();

    public void SetShaderParameter(string param, Variant value) => _parameters[param] = value;
    /// <summary>
    /// A parameter that was never set throws a KeyNotFoundException in this stub. Godot returns a
    /// null Variant instead.
    /// </summary>
    public Variant GetShaderParameter(string param) => _parameters[param];
}
