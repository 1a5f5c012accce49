/*
 * Stores points in a tree of axis-aligned boxes and answers nearest-point queries. Insert keeps at
 * most one Node per box and pushes it into one of eight half-size child boxes once a second point
 * arrives. WhichSubOct picks the child index and GetSubStart gives that child's corner.
 * SearchNearest descends into the query's own child first, then visits the other children only
 * when DistanceToBox shows they could hold a closer point.
 */
using Godot;
namespace lorrirex;

/// <summary>
/// Id is what SearchNearest hands back to callers; Projector uses it as a vertex index.
/// </summary>
public class Node{
    public int Id;
    public Vector3 Position;

    public Node(){}
    public Node(int id, Vector3 pos){
        Id = id;
        Position = pos;
    }
}

public class Oct{
    private Vector3 Start; // lowest corner of the box
    private Vector3 Extent; // Size of the box

    private Oct[] Trees; // Octree -> eight smaller octrees
    private Node? Node; // Each Octree contains at most one Node

    /// <summary>
    /// Default bounds span -1 to 1 on every axis, which encloses a unit sphere.
    /// </summary>
    public Oct(){
        Start = -Vector3.One;
        Extent = Vector3.One * 2;
    }

    public Oct(Vector3 start, Vector3 extent){
        Start = start;
        Extent = extent;
    }


    public void Insert(Node node){
        if(!IsInside(node.Position)){
            GD.Print("Failed to insert to Octree - Point out of bounds!");
            return;
        }

        if(this.Node == null && Trees == null){
            this.Node = node;
            return;
        }

        if(Trees == null){
            Trees = new Oct[8];
        }

        // Only a leaf holds a Node, so the stored one is pushed down before the new one is placed.
        if(this.Node != null){ // if this Octree already contains a node -> move it down into a branch (subtree)
            var octNum = WhichSubOct(this.Node.Position);
            if(Trees[octNum] == null){
                Trees[octNum] = new Oct(GetSubStart(octNum), Extent * 0.5f);
            }
            Trees[octNum]?.Insert(this.Node);
            this.Node = null;
        }

        var newOct = WhichSubOct(node.Position);
        if(Trees[newOct] == null){
            Trees[newOct] = new Oct(GetSubStart(newOct), Extent * 0.5f);
        }

        Trees[newOct]?.Insert(node);
    }

	public Node? SearchNearest(Vector3 position)
	{
		Node? best = null; // current best candidate
		float bestDist = float.MaxValue;

		SearchNearest(position, ref best, ref bestDist);

		return best;
	}

    /// <summary>
    /// bestDist is always a squared distance, which matches DistanceSquaredTo and DistanceToBox.
    /// </summary>
    private void SearchNearest(Vector3 position, ref Node? best, ref float bestDist)
    {
        // 1) This node can contain the closest point
        if (Node != null)
        {
            float d = position.DistanceSquaredTo(Node.Position);
            if (d < bestDist)
            {
                bestDist = d;
                best = Node;
            }
        }

        // 2) This node has no children
        if (Trees == null)
            return;

        int first = WhichSubOct(position);

        // 3) search nearest octree first
        Trees[first]?.SearchNearest(position, ref best, ref bestDist);

        // 4) check remaining children
        for (int i = 0; i < 8; i++)
        {
            if (i == first) continue;
            if (Trees[i] == null) continue;

            // test for better matches
            if (Trees[i].DistanceToBox(position) < bestDist){
                Trees[i].SearchNearest(position, ref best, ref bestDist);
            }
        }
    }

	private float DistanceToBox(Vector3 p)
	{
		var min = Start;
		var max = Start + Extent;

		// Each axis gap is zero when p lies within the box's range on that axis. For box 0..1 and
		// p = (2, 0.5, 0.5), only dx = 1 is non-zero, giving 1.
		float dx = Mathf.Max(Mathf.Max(min.X - p.X, 0), p.X - max.X);
		float dy = Mathf.Max(Mathf.Max(min.Y - p.Y, 0), p.Y - max.Y);
		float dz = Mathf.Max(Mathf.Max(min.Z - p.Z, 0), p.Z - max.Z);

		return dx * dx + dy * dy + dz * dz;
	}

    public int WhichSubOct(Vector3 position){ // Returns the index of the sub-octree a point falls into

        bool left = position.X < Start.X + Extent.X * 0.5f;
        bool bottom = position.Y < Start.Y + Extent.Y * 0.5f;
        bool back = position.Z < Start.Z + Extent.Z * 0.5f;

        // With Start -1 and Extent 2, the point (-0.5, 0.5, -0.2) is left and back, giving 1 + 4 =
        // 5.
        return (left ? 1 : 0) + (bottom ? 2 : 0) + (back ? 4 : 0);
    }

    public Vector3 GetSubStart(int oct){                    // function returns the start corner of the corresponding branch
        Vector3 newStart = Vector3.Zero;
        
        // A set bit selects the lower half on that axis, matching WhichSubOct. GetSubStart(5) on
        // the default box gives (-1, 0, -1).
        bool left   = (oct & 1) != 0;
        bool bottom = (oct & 2) != 0;
        bool back   = (oct & 4) != 0;

        newStart.X += (left ?
            Start.X :
            Start.X + Extent.X * 0.5f);

        newStart.Y += (bottom ?
            Start.Y :
            Start.Y + Extent.Y * 0.5f);

        newStart.Z += (back ?
            Start.Z :
            Start.Z + Extent.Z * 0.5f);

        return newStart;
    }

    public bool IsInside(Vector3 position){ // If a position is inside an octree
        return position.Clamp(Start, Start + Extent) == position;
    }

}
