/*
 * Maps every cell of a longitude/latitude grid to the Id of the nearest point in helper's Octree,
 * then colours an image from those Ids. GatherPoints fills the shared static Points array, either
 * by reading a per-size cache file or by computing it in parallel and writing that file.
 * RenderImage only reads Points, so GatherPoints must run first, or the default 512x256 array of
 * zeros paints every pixel with vertex 0.
 */
using Godot;
using System;
using System.Threading.Tasks;
using System.Linq;

public static class Projector
{
    /// <summary>
    /// Indexed [longitude column, latitude row]; -1 marks a cell where the search returned no node.
    /// </summary>
    public static int[,] Points = new int[512, 256];

    public static void GatherPoints(PlanetHelper helper, int resolutionH = 2048)
    {
        Points = new int[resolutionH, resolutionH / 2];
        var pointFile = $"user://points-{resolutionH}-{resolutionH / 2}.dat";
        if (FileAccess.FileExists(pointFile))
        {
            var reader = FileAccess.Open(pointFile, FileAccess.ModeFlags.Read);
            for (int x = 0; x < Points.GetLength(0); x++)
            {
                for (int y = 0; y < Points.GetLength(1); y++)
                {
                    // Values were written as uint, so casting back to int restores any -1 entries.
                    Points[x, y] = (int)reader.Get32();
                }
            }
            reader.Close();
        }

        else{
            // Each task writes only its own column x, so no two tasks write the same cell.
            Parallel.ForEach(Enumerable.Range(0, Points.GetLength(0)), x =>
                {
                    for (int y = 0; y < Points.GetLength(1); y++)
                    {
                        // For a 2048x1024 grid, x = 512 and y = 512 give phi = 90 and theta = 90,
                        // a point on the equator a quarter turn around.
                        var phi = x / (float)Points.GetLength(0) * 360f; //angle around y axis in degrees [0, 360]
                        var theta = (y / (float)Points.GetLength(1) * 180f); //angle from the top in degrees [0, 180]

                        var start = Vector3.Up;
                        start = start.Rotated(Vector3.Forward, Mathf.DegToRad(theta));
                        start = start.Rotated(Vector3.Up, Mathf.DegToRad(phi));

                        int id = helper.Octree.SearchNearest(start)?.Id ?? -1;

                        Points[x, y] = id;
                    }
                });
            var writer = FileAccess.Open(pointFile, FileAccess.ModeFlags.Write);
            for (int x = 0; x < Points.GetLength(0); x++)
            {
                for (int y = 0; y < Points.GetLength(1); y++)
                {
                    writer.Store32((uint)Points[x, y]);
                }
            }
            writer.Close();
        }
    }

    public static ImageTexture Render(PlanetHelper helper)
    {
        return ImageTexture.CreateFromImage(RenderImage(helper));
    }

    public static Image RenderImage(PlanetHelper helper)
    {
        var planetImage = Image.CreateEmpty(Points.GetLength(0), Points.GetLength(1),
        false, Image.Format.Rgba8);

        for (int x = 0; x < Points.GetLength(0); x++)
        {
            for (int y = 0; y < Points.GetLength(1); y++)
            {
                planetImage.SetPixel(x, y, helper.Mdt.GetVertexColor(Points[x, y]));
            }
        }

        return planetImage;
    }
}
