/*
 * Generates a planet's terrain on a Godot mesh as a staged pipeline: plates grow from random
 * seeds, plates become land or ocean, borders are found, distances from land-ocean borders are
 * filled in, strain is computed at borders and spread inward, and finally each vertex gets a
 * height. Process is meant to be called repeatedly; while a stage is unfinished it runs one
 * bounded batch of it and commits vertex colours, and once CompleteStage has run it may call
 * AdvanceStage, whose one-shot timer moves Stage forward. Stages share Vertices, Plates and
 * per-vertex StageComplete flags, resetting the flags on finishing.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.ComponentModel.Design;

public class PlanetHelper
{
    /// <summary>
    /// AdvanceStage moves to the value one higher, so the numeric order here is the order the
    /// stages run in; Process dispatches on these values and does nothing for NotStarted and
    /// Completed.
    /// </summary>
    public enum GenerationStage
    {
        NotStarted = 0,
        // all the verticies are colored black
        Initialization = 1,
        // random points are placed on the sphere, which then grow out, coloring the vertices,
        // so they are divided into plates, colored when they find a free neighbour vertex,
        // until they run out of free neighbours, then stop growing
        // do this until all the vertices are colored
        // assign the plates as either oceans or landmass
        PlateGeneration = 2,
        // go through all the vertices, check their neighbours plateId
        // if one of them is different mark the point as an edge, white where land meets ocean
        BorderSearch = 3,
        // going off of the calculated border verticies, start going through and coloring neighbors with the edge values
        // however many steps away from current, inc value
        EdgeDistanceCalculation = 4,
        // figure out how the plates are moving and how they are interacting
        // do this by giving each plate a random speed and an axis of rotation to calc the new place of all the points
        // average them all out and determine the amount of strain at that point
        // color the vertex by how strained it is
        EdgeStressCalculation = 5,
        // blend the stress into neighboring areas
        // each neighbour gets 0.9 of the average around the current vertex
        // take the average of the sets of data for a vertex, this will spread out the results
        SpreadStress = 6,
        // take the distance from the edge, positive on land plates and negative on ocean plates,
        // and blend it with noise and the strain
        HeightCalculation = 7,
        // all done
        Completed = 8,
    }
    public enum StrainType
    {
        Tension,      // Plates pulling apart => blue (rifts, mid-ocean ridges)
        Compression,  // Plates colliding => red (mountain ranges)
        Shear         // Plates sliding => yellow (transform faults)
    }
    public enum Mode
    {
        Progress,
        RealWorld
    }

    /// <summary>
    /// One strain sample, produced by CalculateStrainMagnitude or as a mean by AverageStrainList;
    /// Magnitude is the length of the relative velocity, split into NormalRate along the edge and
    /// ShearRate across it.
    /// </summary>
    public class StrainAnalysis
    {
        public float Magnitude;
        public StrainType Type;
        public float NormalRate;    // > 0 = stretching, < 0 = compressing
        public float ShearRate;     // Sliding motion
    }

    /// <summary>
    /// One plate; its index in Plates equals Id, and the rest of the class reads plates as
    /// Plates[PlateId].
    /// </summary>
    public class PlateData
    {
        public int Id { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// Stays -1 until EdgeDistanceCalculation picks the plate vertex with the greatest
        /// normalised edge distance.
        /// </summary>
        public int CenterVertexId = -1;
        public bool IsLandform { get; set; }
        public List<int> Vertices { get; set; }
        /// <summary>
        /// Random factor from 0.5 to 2 that both scales how many frontier vertices grow per
        /// PlateGeneration call and weights the plate's size in AssignOceanPlates.
        /// </summary>
        public float PlateExpansion { get; set; }
        /// <summary>
        /// Zero from the constructor; InitializeGeneration replaces it with a random unit axis that
        /// EdgeStressCalculation rotates positions about.
        /// </summary>
        public Vector3 MovementAxis { get; set; }
        public float MovementSpeed { get; set; }
        public PlateData(int Id = 0, Color Color = default, bool IsLandform = false, List<int> Vertices = null)
        {
            this.Id = Id;
            this.Color = Color;
            this.IsLandform = IsLandform;
            this.Vertices = Vertices;
            PlateExpansion = RandF(0.5f, 2);
            MovementAxis = Vector3.Zero;
            MovementSpeed = RandF(0f, 1f);
        }
    }
    /// <summary>
    /// Per-vertex state; Id matches the MeshDataTool vertex index and the position in Vertices,
    /// which holds because InitializeGeneration adds them in index order.
    /// </summary>
    public class VertexData
    {
        public int Id { get; set; }
        /// <summary>
        /// -1 means not yet claimed by a plate; PlateGeneration and GetNeighboringVertices treat -1
        /// as free.
        /// </summary>
        public int PlateId { get; set; }
        public List<StrainAnalysis> StrainSamples { get; set; }
        public List<int> Neighbours { get; set; }
        /// <summary>
        /// Per-stage progress flag: each stage's batch query skips vertices with it set, and each
        /// stage clears it on all vertices when it finishes.
        /// </summary>
        public bool StageComplete { get; set; }
        public bool IsEdge = false;
        /// <summary>
        /// Set only for border vertices where a neighbour's plate differs in land versus ocean;
        /// these seed EdgeDistance at 1.
        /// </summary>
        public bool IsTypeEdge = false;
        public float EdgeDistance = 0;
        public float Height = 0;
        public VertexData(int Id = 0, int PlateId = 0, List<int> Neighbours = null, bool StageComplete = false)
        {
            this.Id = Id;
            this.PlateId = PlateId;
            this.StrainSamples = new();
            this.Neighbours = Neighbours;
            this.StageComplete = StageComplete;
            // Overrides the field initialiser: -1 marks a vertex the distance fill has not
            // reached, since the fill only treats positive distances as set.
            EdgeDistance = -1;
        }
    }
    /// <summary>
    /// Process calls AdvanceStage when the current stage is complete and either flag is set;
    /// AdvanceStage clears Advance so it steps once, while AutoRun stays on until Completed is
    /// reached.
    /// </summary>
    public bool AutoRun = false;
    public bool Advance = false;

    /// <summary>
    /// Scales Main.Random.NextSingle into the span from min to max; shared by the plate
    /// constructor, seed colours and colour jitter.
    /// </summary>
    public static float RandF(float min, float max) => min + (max - min) * Main.Random.NextSingle();
    #region Initialization
    /// <summary>
    /// Starts true so Process only waits for AdvanceStage; volatile because the timer callback
    /// writes it and _waiting from a thread-pool thread while Process reads them.
    /// </summary>
    volatile bool StageComplete = true;
    /// <summary>
    /// AssignOceanPlates tests subsets of plates, so its work grows with 2 to this power; 14 gives
    /// 16384 masks, of which 4096 are evaluated.
    /// </summary>
    int _plateCount = 14;
    /// <summary>
    /// Target share of the size-weighted plate area to make land.
    /// </summary>
    float _landRatio = 0.4f;
    public List<PlateData> Plates = new();
    public List<VertexData> Vertices = new();
    FastNoiseLite _continentalNoise;
    FastNoiseLite _mountainNoise;
    FastNoiseLite _hfNoise;
    /// <summary>
    /// Delay before a stage starts, passed to System.Timers.Timer, which reads it in milliseconds,
    /// after clamping to 0.1 through 10.
    /// </summary>
    public double StageHangTime = 1;
    volatile bool _waiting = false;
    public int TesselationLevel = 4;
    Stopwatch _generationStopwatch = new();
    #endregion
    #region Godot
    public GenerationStage Stage = GenerationStage.NotStarted;
    /// <summary>
    /// When the stage equal to this one finishes, the next advance jumps straight to Completed,
    /// skipping the later stages.
    /// </summary>
    public GenerationStage StopStage = GenerationStage.Completed;
    MeshInstance3D _meshInstance;
    TextureRect _textureRect;
    ArrayMesh _arrayMesh;
    public MeshDataTool Mdt;
    #endregion
    public lorrirex.Oct Octree = new();
    Curve _remapCurve;

    /// <summary>
    /// Expects the mesh to be an ArrayMesh whose surface 0 holds the sphere; the as-cast yields
    /// null for any other mesh type. Paints every vertex black, indexes positions scaled by 0.01 in
    /// Octree, sets both shaders to Progress mode and commits.
    /// </summary>
    public PlanetHelper(MeshInstance3D meshInstance, TextureRect textureRect, Curve remapCurve)
    {
        _meshInstance = meshInstance;
        _arrayMesh = meshInstance.Mesh as ArrayMesh;
        _textureRect = textureRect;
        _remapCurve = remapCurve;
        _continentalNoise = new FastNoiseLite();
        _mountainNoise = new FastNoiseLite();
        _hfNoise = new FastNoiseLite();
        _continentalNoise.Frequency = 0.01f;
        _mountainNoise.Frequency = 0.016f;
        _hfNoise.Frequency = 0.026f;
        Mdt = new MeshDataTool();
        Mdt.CreateFromSurface(_arrayMesh, 0);
        for (int index = 0; index < Mdt.GetVertexCount(); index++)
        {
            Octree.Insert(new lorrirex.Node(index, Mdt.GetVertex(index) * 0.01f));
            Mdt.SetVertexColor(index, Colors.Black);
        }
        if (_meshInstance.GetSurfaceOverrideMaterial(0) is ShaderMaterial shaderMat) shaderMat.SetShaderParameter("mode", (int)Mode.Progress);
        if (_textureRect.Material is ShaderMaterial textureShaderMaterial) textureShaderMaterial.SetShaderParameter("mode", (int)Mode.Progress);
        UpdateMesh();
    }
    /// <summary>
    /// Rebuilds all per-vertex and per-plate state from the current surface, so a new run starts
    /// from scratch. Each neighbour list is shuffled once here, which makes GetFreeNeighbourIndex
    /// grow plates in random directions. Neighbours are read while Stage is Initialization, so
    /// GetNeighboringVertices takes them from mesh edges rather than from Vertices, which is still
    /// being filled.
    /// </summary>
    public void InitializeGeneration()
    {
        Plates = new();
        Vertices = new();
        Mdt.CreateFromSurface(_arrayMesh, 0);
        for (int index = 0; index < Mdt.GetVertexCount(); index++)
        {
            Mdt.SetVertexColor(index, Colors.Black);
            Vertices.Add(new(Id: index, PlateId: -1, Neighbours: GetNeighboringVertices(index, false).OrderBy(v => Guid.NewGuid()).ToList(), false));
        }
        // Seeds one plate per pass on a random unclaimed vertex; the mesh needs at least
        // _plateCount vertices or First throws. Plates are added in Id order so Plates[Id] stays
        // valid.
        for (int index = 0; index < _plateCount; index++)
        {
            VertexData vertexData = Vertices.Where(v => v.PlateId == -1).OrderBy(v => Guid.NewGuid()).First();
            vertexData.PlateId = index;
            Color randomColor = new Color(RandF(0f, 1f), RandF(0f, 1f), RandF(0f, 1f), 1);
            ColorVertex(vertexData.Id, randomColor);
            Plates.Add(new(index, randomColor, Vertices: new() { vertexData.Id })
            {
                MovementAxis = GetRandomVector3(),
            });
        }
        CompleteStage();
    }
    /// <summary>
    /// Two sources: during Initialization neighbours come from the MeshDataTool edges touching the
    /// vertex, and blackOnly keeps those still coloured black; at every other stage they come from
    /// the stored shuffled list, and blackOnly keeps those with PlateId -1. Callers wanting all
    /// neighbours pass blackOnly false.
    /// </summary>
    public IEnumerable<int> GetNeighboringVertices(int vertexId, bool blackOnly = true)
    {
        if (Stage == GenerationStage.Initialization)
        {
            var adjacent = Mdt.GetVertexEdges(vertexId).SelectMany(edge => new[] { Mdt.GetEdgeVertex(edge, 0), Mdt.GetEdgeVertex(edge, 1) })
            .Distinct()
            .Where(v => v != vertexId);
            if (blackOnly)
            {
                return adjacent.Where(v => Mdt.GetVertexColor(v) == Colors.Black).Except(new[] { vertexId });
            }
            return adjacent.Except(new[] { vertexId });
        }
        if (blackOnly)
        {
            return Vertices[vertexId].Neighbours.Where(n => Vertices[n].PlateId == -1);
        }
        return Vertices[vertexId].Neighbours;
    }
    /// <summary>
    /// Tilts Up by a random 0 to 180 degrees about Forward, then spins it by 0 to 360 degrees about
    /// Up, giving a random unit vector used as a plate's rotation axis.
    /// </summary>
    public Vector3 GetRandomVector3()
    {
        Vector3 randomUnitVector = Vector3.Up;
        randomUnitVector = randomUnitVector.Rotated(Vector3.Forward, Mathf.DegToRad(RandF(0f, 180)));
        randomUnitVector = randomUnitVector.Rotated(Vector3.Up, Mathf.DegToRad(RandF(0f, 360)));
        randomUnitVector = randomUnitVector.Normalized();
        return randomUnitVector;
    }
    /// <summary>
    /// Crossing a random vector with the surface normal gives a direction tangent to the sphere at
    /// that point; if the random vector is almost parallel to the normal the cross product is near
    /// zero, so Up is crossed instead before normalising and scaling by speed.
    /// </summary>
    public Vector3 GetRandomTangentialVelocity(Vector3 pointOnSphere, float speed)
    {
        Vector3 normal = pointOnSphere.Normalized();
        Random random = new Random();
        Vector3 randomVector = new Vector3(
            (float)(random.NextDouble() - 0.5),
            (float)(random.NextDouble() - 0.5),
            (float)(random.NextDouble() - 0.5)
        );
        Vector3 tangential = randomVector.Cross(normal);
        if (tangential.Dot(tangential) < Mathf.Epsilon)
        {
            randomVector = Vector3.Up;
            tangential = randomVector.Cross(normal);
        }
        tangential = tangential.Normalized();
        return tangential * speed;
    }

    #region Timers
    public void ToggleAutoRun() => AutoRun = !AutoRun;
    public void ToggleAdvance() => Advance = !Advance;
    /// <summary>
    /// Schedules one step forward. Returns at once while a timer is pending or the current stage is
    /// still running, so repeated calls from Process cannot stack timers; AutoReset false makes the
    /// timer fire once.
    /// </summary>
    public void AdvanceStage()
    {
        Advance = false;
        if (_waiting || !StageComplete) return;
        System.Timers.Timer timer = new System.Timers.Timer(Mathf.Clamp(StageHangTime, 0.1, 10));
        timer.Elapsed += (object o, ElapsedEventArgs e) =>
        {
            // Runs on the timer's thread. Example: with StopStage at BorderSearch, finishing
            // BorderSearch moves to Completed instead of EdgeDistanceCalculation; with the default
            // StopStage, Completed follows HeightCalculation.
            GenerationStage newStage = (GenerationStage)((int)Stage + 1);
            Stage = Stage == StopStage ? GenerationStage.Completed : newStage;
            if (Stage == GenerationStage.Completed)
            {
                AutoRun = false;
                _generationStopwatch.Stop();
            }
            else _generationStopwatch.Restart();
            GD.Print($"Stage Started: '{Stage.ToString()}'");
            // Clearing this lets Process run the new stage. At Completed no stage method calls
            // CompleteStage, so it stays false and Process keeps committing the mesh without
            // advancing again.
            StageComplete = false;
            _waiting = false;
        };
        timer.AutoReset = false;
        _waiting = true;
        timer.Start();
    }
    #endregion
    /// <summary>
    /// Each call does at most one batch, so a stage spreads over many calls; UpdateMesh commits the
    /// colours that batch wrote.
    /// </summary>
    public void Process()
    {
        if (!StageComplete)
        {
            switch (Stage)
            {
                case GenerationStage.Initialization: InitializeGeneration(); break;
                case GenerationStage.PlateGeneration: PlateGeneration(); break;
                case GenerationStage.BorderSearch: BorderSearch(); break;
                case GenerationStage.EdgeDistanceCalculation: EdgeDistanceCalculation(); break;
                case GenerationStage.EdgeStressCalculation: EdgeStressCalculation(); break;
                case GenerationStage.SpreadStress: SpreadStress(); break;
                case GenerationStage.HeightCalculation: HeightCalculation(); break;
                case GenerationStage.NotStarted:
                    break;
                case GenerationStage.Completed:
                    break;
            }
            UpdateMesh();
            return;
        }
        if (AutoRun || Advance) AdvanceStage();
    }
    /// <summary>
    /// Grows all plates by one step per call. The frontier is every claimed vertex not yet marked
    /// done, shuffled; each selected vertex claims its first free neighbour for its plate or,
    /// having none, is marked done.
    /// </summary>
    public void PlateGeneration()
    {
        List<VertexData> remaining = Vertices.Where(d => !d.StageComplete && d.PlateId != -1).OrderBy(v => Guid.NewGuid()).ToList();
        foreach (PlateData plateData in Plates)
        {
            var plateQuery = remaining.Where(d => d.PlateId == plateData.Id);
            // Growth budget per plate: (5 + frontier / 4) * PlateExpansion, truncated. Example: 40
            // frontier vertices and expansion 1.5 give (5 + 10) * 1.5 = 22.5, so 22 vertices try
            // to grow. Newly claimed vertices join the frontier on the next call, since remaining
            // was fixed at the start.
            var nextQuery = plateQuery.Take((int)((5 + plateQuery.Count() / 4) * plateData.PlateExpansion));
            foreach (var selectedVertex in nextQuery)
            {
                int freeNeighbourIndex = GetFreeNeighbourIndex(selectedVertex);
                if (freeNeighbourIndex != -1)
                {
                    Vertices[freeNeighbourIndex].PlateId = plateData.Id;
                    plateData.Vertices.Add(freeNeighbourIndex);
                    ColorVertex(freeNeighbourIndex, plateData.Color);
                }
                else selectedVertex.StageComplete = true;
            }
        }
        // An empty frontier means every claimed vertex had no free neighbour when checked, so
        // growth has stopped; plates are then split into land and ocean, which also recolours
        // them.
        if (!remaining.Any())
        {
            foreach (var v in Vertices) v.StageComplete = false;
            AssignOceanPlates(Plates);
            CompleteStage();
        }
    }
    /// <summary>
    /// Classifies up to 2500 vertices per call: a vertex with a neighbour on another plate is a
    /// border, white where land meets ocean and black where two plates of the same kind meet;
    /// interior vertices take their plate colour.
    /// </summary>
    public void BorderSearch()
    {
        List<VertexData> toProcess = Vertices.Where(d => !d.StageComplete).Take(2500).ToList();
        foreach (VertexData vertexData in toProcess)
        {
            var neighbors = GetNeighboringVertices(vertexData.Id, blackOnly: false).ToList();
            if (neighbors.Any(v => Vertices[v].PlateId != vertexData.PlateId))
            {
                vertexData.IsEdge = true;
                vertexData.IsTypeEdge = neighbors.Any(n => Plates[Vertices[n].PlateId].IsLandform != Plates[vertexData.PlateId].IsLandform);
                // Land-ocean borders seed the distance fill with 1; every other vertex keeps -1
                // until reached.
                if (vertexData.IsTypeEdge) vertexData.EdgeDistance = 1;
                ColorVertex(vertexData.Id, vertexData.IsTypeEdge ? Colors.White : Colors.Black);
            }
            else ColorVertex(vertexData.Id, Plates[vertexData.PlateId].Color);
            vertexData.StageComplete = true;
        }
        if (!toProcess.Any())
        {
            foreach (var v in Vertices) v.StageComplete = false;
            CompleteStage();
        }
    }
    /// <summary>
    /// Spreads distance outward from land-ocean borders in batches of 2500, nearest first, like a
    /// breadth-first search. A neighbour gets this distance plus one unless it already holds a
    /// smaller positive distance; newly set neighbours have a positive distance and no done flag,
    /// so later calls pick them up.
    /// </summary>
    public void EdgeDistanceCalculation()
    {
        List<VertexData> toProcess = Vertices.Where(d => !d.StageComplete && d.EdgeDistance > 0).OrderBy(v => v.EdgeDistance).Take(2500).ToList();
        foreach (var v in toProcess)
        {
            foreach (int neigh in GetNeighboringVertices(v.Id, false).ToList())
            {
                if (Vertices[neigh].EdgeDistance > 0 && Vertices[neigh].EdgeDistance < v.EdgeDistance + 1) continue;
                VertexData neighbourData = Vertices[neigh];
                neighbourData.EdgeDistance = v.EdgeDistance + 1;
                ColorVertex(neighbourData.Id, Plates[v.PlateId].Color * 0.8f);
            }
            v.StageComplete = true;
        }
        if (!toProcess.Any())
        {
            // Once no reached vertex is left, distances are divided by the largest. Example: with
            // a maximum of 20, a vertex at 5 becomes 0.25 and a border vertex 0.05. Each plate's
            // centre is then its vertex farthest from a land-ocean border.
            float maxDistance = Vertices.Max(v => v.EdgeDistance);
            foreach (var vertexData in Vertices) { vertexData.EdgeDistance /= maxDistance; }
            foreach (var plateData in Plates)
            {
                plateData.CenterVertexId = Vertices.Where(v => v.PlateId == plateData.Id).MaxBy(v => v.EdgeDistance).Id;
            }
            foreach (var vertexData in Vertices) { vertexData.StageComplete = false; }
            CompleteStage();
        }
    }
    /// <summary>
    /// For each border vertex, every neighbour that is a border vertex of another plate gives one
    /// strain sample from the two plates' motions. A point's velocity is the chord between its
    /// position and that position rotated one degree about its plate's axis, normalised and scaled
    /// by the plate's speed.
    /// </summary>
    public void EdgeStressCalculation()
    {
        List<VertexData> toProcess = Vertices.Where(d => !d.StageComplete && d.IsEdge).Take(2500).ToList();
        foreach (VertexData vertexData in toProcess)
        {
            foreach (int nIndex in GetNeighboringVertices(vertexData.Id, blackOnly: false))
            {
                if (Vertices[nIndex].IsEdge && Vertices[nIndex].PlateId != vertexData.PlateId)
                {
                    PlateData plateData = Plates[vertexData.PlateId];
                    PlateData otherPlateData = Plates[Vertices[nIndex].PlateId];

                    Vector3 p1 = Mdt.GetVertex(vertexData.Id);
                    Vector3 p2 = Mdt.GetVertex(nIndex);
                    Vector3 v1 = (p1 - p1.Rotated(plateData.MovementAxis, Mathf.DegToRad(1))).Normalized() * plateData.MovementSpeed;
                    Vector3 v2 = (p2 - p2.Rotated(otherPlateData.MovementAxis, Mathf.DegToRad(1))).Normalized() * otherPlateData.MovementSpeed;
                    StrainAnalysis result = CalculateStrainMagnitude(p1, p2, v1, v2);
                    vertexData.StrainSamples.Add(result);
                }
            }
            vertexData.StageComplete = true;
            // Samples collapse to their mean so later stages start from one sample per border
            // vertex. A border vertex with no qualifying neighbour gets the empty-list default:
            // zero magnitude, type Tension.
            StrainAnalysis resulting = AverageStrainList(vertexData.StrainSamples);
            vertexData.StrainSamples = new() { resulting };
            switch (resulting.Type)
            {
                case StrainType.Compression:
                    ColorVertex(vertexData.Id, Colors.Red * resulting.Magnitude);
                    break;
                case StrainType.Shear:
                    ColorVertex(vertexData.Id, Colors.Yellow * resulting.Magnitude);
                    break;
                case StrainType.Tension:
                    ColorVertex(vertexData.Id, Colors.Blue * resulting.Magnitude);
                    break;
            }
        }
        if (!toProcess.Any())
        {
            foreach (var v in Vertices) v.StageComplete = false;
            CompleteStage();
        }
    }
    public void SpreadStress()
    {
        // Spreads strain inward from the borders, strongest vertex first, up to 2500 per call.
        // Every neighbour of a processed vertex is marked IsEdge and given a sample, so the wave
        // continues until each reachable vertex has been processed once.
        List<VertexData> toProcess = Vertices.Where(d => !d.StageComplete && d.IsEdge && d.StrainSamples.Any()).OrderByDescending(d => Mathf.Abs(d.StrainSamples.Max(s=>s.Magnitude))).Take(2500).ToList();
        foreach (VertexData vertexData in toProcess)
        {
            List<int> neighbors = GetNeighboringVertices(vertexData.Id, blackOnly: false).ToList();
            // Used only to choose the colour painted on the neighbours below.
            StrainAnalysis result = AverageStrainList(vertexData.StrainSamples);
            List<StrainAnalysis> sum = new();
            foreach (int nIndex in neighbors)
                sum.AddRange(Vertices[nIndex].StrainSamples);
            sum.AddRange(vertexData.StrainSamples);
            StrainAnalysis allResults = AverageStrainList(sum);
            // The mean over this vertex's and all its neighbours' samples is damped by 0.9 before
            // passing on. Example: a neighbourhood mean magnitude of 0.5 hands 0.45 to each
            // neighbour; the same instance is added to every neighbour.
            allResults.Magnitude *= 0.9f;
            allResults.NormalRate *= 0.9f;
            allResults.ShearRate *= 0.9f;
            foreach (int nIndex in neighbors)
            {
                VertexData neighborVertex = Vertices[nIndex];
                neighborVertex.IsEdge = true;
                neighborVertex.StrainSamples.Add(allResults);
                switch (result.Type)
                {
                    case StrainType.Compression:
                        ColorVertex(neighborVertex.Id, Colors.Red * allResults.Magnitude);
                        break;
                    case StrainType.Shear:
                        ColorVertex(neighborVertex.Id, Colors.Yellow * allResults.Magnitude);
                        break;
                    case StrainType.Tension:
                        ColorVertex(neighborVertex.Id, Colors.Blue * allResults.Magnitude);
                        break;
                }
            }
            // Collapses this vertex's samples to one mean, so later neighbourhood averages count
            // it as a single sample.
            vertexData.StrainSamples = new() { AverageStrainList(vertexData.StrainSamples) };
            vertexData.StageComplete = true;
        }
        if (!toProcess.Any())
        {
            foreach (var v in Vertices) v.StageComplete = false;
            CompleteStage();
        }
    }
    /// <summary>
    /// Computes a height for up to 2500 vertices per call from three noise layers sampled at the
    /// raw mesh position, the signed edge distance and the vertex's mean strain.
    /// </summary>
    public void HeightCalculation()
    {
        List<VertexData> toProcess = Vertices.Where(d => !d.StageComplete).Take(2500).ToList();
        foreach (VertexData vertexData in toProcess)
        {
            PlateData plateData = Plates[vertexData.PlateId];
            float landness = _continentalNoise.GetNoise3Dv(GetVertexPosition(vertexData.Id));
            float mountains = _mountainNoise.GetNoise3Dv(GetVertexPosition(vertexData.Id));
            float hfNoise = _hfNoise.GetNoise3Dv(GetVertexPosition(vertexData.Id));

            StrainAnalysis result = AverageStrainList(vertexData.StrainSamples);
            // Negative NormalRate means compression, so compression raises height and tension
            // lowers it, scaled by magnitude.
            float strainImpact = result.NormalRate * result.Magnitude * -1;
            // Positive on land plates and negative on ocean plates, growing with normalised
            // distance from the land-ocean border.
            float edgeImpact = vertexData.EdgeDistance * (plateData.IsLandform ? 1 : -1);

            float heightValue = 0.5f;
            float heightWeight = 2f; // Weight toward center
            heightValue += hfNoise;
            // Each blend maps x to (x + 1) / 3, dividing the distance from 0.5 by 3, so hf noise
            // ends weighted by 1/27, landness by 1/9, edgeImpact by 0.25/3 and strain by 0.5
            // undivided. Example: hf 0.3 gives 0.8 then 0.6; landness -0.2 gives 0.4 then about
            // 0.467; a land edgeImpact of 0.8 adds 0.2 and blends to about 0.556.
            heightValue = (heightValue + (0.5f * heightWeight)) / (1 + heightWeight);
            heightValue += landness;
            heightValue = (heightValue + (0.5f * heightWeight)) / (1 + heightWeight);
            heightValue += edgeImpact * 0.25f;
            heightValue = (heightValue + (0.5f * heightWeight)) / (1 + heightWeight);
            heightValue += strainImpact * 0.5f;
            heightValue = Mathf.Clamp(heightValue, 0.01f, 0.99f);
            ColorVertex(vertexData.Id, Colors.White * heightValue);
            vertexData.StageComplete = true;
            vertexData.Height = heightValue;
        }
        // After the last batch, heights are stretched about 0.5, passed through the remap curve
        // and repainted; the ocean share counts heights under 0.5 after remapping, and both
        // shaders switch to RealWorld mode.
        if (!toProcess.Any())
        {
            GD.Print($"Heights - min:'{Vertices.Min(v => v.Height)}' - max:'{Vertices.Max(v => v.Height)}' - average:'{Vertices.Average(v => v.Height)}'");
            ScaleValues(Vertices);
            foreach (VertexData vertexData in Vertices)
            {
                vertexData.Height = _remapCurve.Sample(vertexData.Height);
                ColorVertex(vertexData.Id, Colors.White * vertexData.Height);
            }
            float oceanPercentage = (float)Vertices.Count(v => v.Height < 0.5f) / Vertices.Count;
            GD.Print($"Ocean Percentage:'{oceanPercentage}'");
            CompleteStage();
            if (_meshInstance.GetSurfaceOverrideMaterial(0) is ShaderMaterial shaderMat) shaderMat.SetShaderParameter("mode", (int)Mode.RealWorld);
            if (_textureRect.Material is ShaderMaterial textureShaderMaterial) textureShaderMaterial.SetShaderParameter("mode", (int)Mode.RealWorld);
        }
    }
    /// <summary>
    /// Stretches heights about 0.5 so the largest deviation reaches the full half range, then
    /// clamps to 0.01 through 0.99. Example: a largest deviation of 0.2 gives scale 2.5, so 0.6
    /// becomes 0.75 and 0.3 becomes 0, clamped to 0.01.
    /// </summary>
    public void ScaleValues(List<VertexData> values)
    {
        float maxMagnitude = Vertices.Max(s => Mathf.Abs(s.Height - 0.5f));
        float scale = 0.5f / maxMagnitude;
        values.ForEach(v => v.Height = Mathf.Clamp(0.5f + ((v.Height - 0.5f) * scale), 0.01f, 0.99f));
        GD.Print($"Heights Post Scaling - min:'{Vertices.Min(v => v.Height)}' - max:'{Vertices.Max(v => v.Height)}' - average:'{Vertices.Average(v => v.Height)}'");
    }
    /// <summary>
    /// Splits the relative velocity of two neighbouring points into the part along the edge from p1
    /// to p2 (NormalRate, positive when they separate) and the part across it (ShearRate).
    /// </summary>
    public StrainAnalysis CalculateStrainMagnitude(Vector3 p1, Vector3 p2, Vector3 v1, Vector3 v2)
    {
        StrainAnalysis result = new();
        Vector3 edge = p2 - p1;
        float edgeLength = edge.Length();

        // Coincident points have no edge direction, so a zero Shear sample is returned.
        if (edgeLength < float.Epsilon)
        {
            result.Magnitude = 0;
            result.Type = StrainType.Shear;
            return result;
        }

        Vector3 relativeVel = v2 - v1;
        float totalStrain = relativeVel.Length();
        float dotProduct = relativeVel.Dot(edge);

        result.NormalRate = dotProduct / edgeLength;

        // Use total strain rather than cross product
        float NormalRateSqr = result.NormalRate * result.NormalRate;
        float remainingStrain = (totalStrain * totalStrain) - NormalRateSqr;
        // Rounding can make the remainder slightly negative, so it is floored at zero before the
        // square root.
        result.ShearRate = remainingStrain > 0 ? Mathf.Sqrt(remainingStrain) : 0;

        // Total magnitude is the full strain rate
        result.Magnitude = Mathf.Sqrt(NormalRateSqr + remainingStrain);

        float absNormal = Math.Abs(result.NormalRate);
        float absShear = Math.Abs(result.ShearRate);

        // The larger component picks the type; equal components count as Shear. Example: relative
        // velocity (3, 4, 0) across an x edge of length 2 gives dot 6, NormalRate 3, total 5,
        // ShearRate 4, Magnitude 5, so Shear.
        if (absNormal > absShear)
        {
            result.Type = result.NormalRate > 0 ? StrainType.Tension : StrainType.Compression;
        }
        else
        {
            result.Type = StrainType.Shear;
        }

        return result;
    }

    /// <summary>
    /// Averages the three rates arithmetically and takes the most frequent type. An empty or null
    /// list returns a default sample: all zeros with Type Tension, the enum's first value, not the
    /// Shear default used below.
    /// </summary>
    public static StrainAnalysis AverageStrainList(List<StrainAnalysis> strains)
    {
        if (strains == null || strains.Count == 0)
            return new StrainAnalysis();

        int count = strains.Count;
        float totalMagnitude = 0;
        float totalNormalRate = 0;
        float totalShearRate = 0;

        // Count occurrences of each strain type
        int tensionCount = 0;
        int compressionCount = 0;
        int shearCount = 0;

        foreach (var strain in strains)
        {
            totalMagnitude += strain.Magnitude;
            totalNormalRate += strain.NormalRate;
            totalShearRate += strain.ShearRate;

            switch (strain.Type)
            {
                case StrainType.Tension: tensionCount++; break;
                case StrainType.Compression: compressionCount++; break;
                case StrainType.Shear: shearCount++; break;
            }
        }

        // Calculate averages
        float avgMagnitude = totalMagnitude / count;
        float avgNormalRate = totalNormalRate / count;
        float avgShearRate = totalShearRate / count;

        // Determine dominant type
        StrainType dominantType = StrainType.Shear; // default
        int maxCount = 0;

        // Strict comparisons make ties go to the type checked first: Tension, then Compression,
        // then Shear. Example: two Tension and two Shear samples give Tension.
        if (tensionCount > maxCount)
        {
            maxCount = tensionCount;
            dominantType = StrainType.Tension;
        }
        if (compressionCount > maxCount)
        {
            maxCount = compressionCount;
            dominantType = StrainType.Compression;
        }
        if (shearCount > maxCount)
        {
            maxCount = shearCount;
            dominantType = StrainType.Shear;
        }

        return new StrainAnalysis
        {
            Magnitude = avgMagnitude,
            Type = dominantType,
            NormalRate = avgNormalRate,
            ShearRate = avgShearRate
        };
    }
    /// <summary>
    /// Picks the set of land plates whose size-weighted area, vertex count times PlateExpansion,
    /// comes closest to _landRatio of the total, by testing subsets as bitmasks.
    /// </summary>
    public void AssignOceanPlates(List<PlateData> areas)
    {
        int n = areas.Count;
        double allAreas = areas.Sum(a => a.Vertices.Count * a.PlateExpansion);
        double targetLand = allAreas * _landRatio;

        double bestDiff = double.MaxValue;
        int bestMask = 0;  // will hold the bits for which plates to color LandForm=true
        int totalMasks = 1 << n;
        object locker = new();
        // Only multiples of 4 are tried, so bits 0 and 1 are never set and plates 0 and 1 always
        // stay ocean. Example: with 14 plates, 16384 masks shrink to 4096.
        var evenMasks = Enumerable.Range(0, totalMasks / 4).Select(value => value * 4).ToList();
        Parallel.ForEach(evenMasks, mask =>
        {
            int areaSum = 0;
            for (int i = 0; i < n; i++)
                if ((mask & (1 << i)) != 0)
                    areaSum += ((int)(areas[i].Vertices.Count * areas[i].PlateExpansion));  // include chosen areas, else remain 0

            double diff = Math.Abs(areaSum - targetLand);
            // Workers update the shared best under the lock; among equal differences the first to
            // arrive wins, so ties can resolve differently between runs.
            lock (locker)
            {
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    bestMask = mask;
                }
            }
        });

        // Plate colours are replaced by jittered green or blue, and later stages paint with these
        // colours.
        for (int i = 0; i < n; i++)
        {
            areas[i].IsLandform = (bestMask & (1 << i)) != 0;
            var color = GetInitialColor(areas[i].IsLandform);
            areas[i].Color = color;
            foreach (var index in areas[i].Vertices)
            {
                ColorVertex(index, color);
            }
        }
    }
    /// <summary>
    /// Returns the first unclaimed vertex in the shuffled neighbour list, or -1 when all neighbours
    /// belong to plates.
    /// </summary>
    public int GetFreeNeighbourIndex(VertexData vertexData)
    {
        foreach (int neighbour in vertexData.Neighbours)
        {
            if (Vertices[neighbour].PlateId == -1) return neighbour;
        }
        return -1;
    }
    /// <summary>
    /// Jitters a base green or blue in HSV: hue by up to 0.05, saturation by 0.2 and value by 0.3
    /// either way.
    /// </summary>
    public Color GetInitialColor(bool isLand)
    {
        Color color = isLand ? new(0.2f, 1, 0.2f, 1) : new(0.2f, 0.2f, 1, 1);
        color.ToHsv(out float h, out float s, out float v);
        h += RandF(-0.05f, 0.05f);
        s += RandF(-0.2f, 0.2f);
        v += RandF(-0.3f, 0.3f);
        color = Color.FromHsv(h, s, v);
        return color;
    }
    public Vector3 GetVertexPosition(int vertexId) => Mdt.GetVertex(vertexId);
    /// <summary>
    /// Marks the stage done so Process may advance; the stopwatch was restarted when the stage
    /// began, so the printed time covers the whole stage.
    /// </summary>
    public void CompleteStage()
    {
        StageComplete = true;
        _generationStopwatch.Stop();
        if(Stage != GenerationStage.NotStarted) GD.Print($"'{Stage.ToString()}' took '{_generationStopwatch.Elapsed}'");
    }
    /// <summary>
    /// Writes only to the MeshDataTool; the colour shows after UpdateMesh.
    /// </summary>
    public void ColorVertex(int id, Color color) => Mdt.SetVertexColor(id, color);
    /// <summary>
    /// Replaces every surface with the MeshDataTool contents, leaving it as surface 0, which
    /// InitializeGeneration reads back.
    /// </summary>
    public void UpdateMesh()
    {
        _arrayMesh.ClearSurfaces();
        Mdt.CommitToSurface(_arrayMesh);
    }
}
