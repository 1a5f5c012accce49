/*
 * Hosts a planet view: it orbits and zooms the camera from mouse input, raycasts a right click
 * onto the planet to pick the nearest vertex, and shows that vertex's height, id and plate in
 * labels. Each frame it passes advance and auto-run requests to a PlanetHelper and calls its
 * Process, and while a slider is held it rebuilds the sun or planet rotation and refreshes the
 * date and local-time labels. Other handlers render the projection through Projector, either into
 * the texture rect or as numbered PNG files in the user folder. The PlanetHelper is created in
 * _Ready and replaced by MakeGo, and most methods depend on it existing.
 */
using System;
using System.IO;
using System.Linq;
using Godot;

public partial class Main : Control
{
    public static Random Random = Random.Shared;
    [Export] private Node3D _yawNode, _pitchNode;
    [Export] private Camera3D _cameraNode;
    [Export] private float _moveSensitivity = 0.002f;
    [Export] private float _zoomSensitivity = 1f;
    [Export] private MeshInstance3D _meshInstance;
    [Export] private Node3D World;
    [Export] private TextureRect _textureRect;
    [Export] private Gradient _gradient;
    /// <summary>
    /// Resolution used by Tab when rendering; ResolutionChange keeps it within 4..2048, while
    /// _Ready reads the Resolution field directly instead.
    /// </summary>
    private int _resolution = 512;
    [Export] private Curve _remapCurve;
    private bool _moving;
    private PlanetHelper.VertexData _vertex;
    private PlanetHelper.PlateData _plate;
    private PlanetHelper _planetHelper;
    private Vector3 _pointerPosition = Vector3.Zero;

    private const float RayLength = 1000; //ray length
    private bool _rotateable;
    private bool _sunRotating;
    private double _sunRotation;
    private float _axialTilt;
    private bool _planetRotating;
    private double _planetRotation;

    public override void _Ready()
    {
        // UpdateStats runs while _vertex and _plate are still null, so it only writes the
        // placeholder texts. int.Parse below throws if the Resolution field is not an integer.
        _planetHelper = new PlanetHelper(_meshInstance, _textureRect, _remapCurve);
        UpdateStats();

        Projector.GatherPoints(_planetHelper, int.Parse(GetNode<LineEdit>("%Resolution").Text));

        // Applies the tilt typed in the field at startup, so the planet starts tilted before any
        // edit.
        AxialTiltChanged(GetNode<LineEdit>("%AxialTilt").Text);

        UpdateTime();
    }

    public void MouseInViewport()
    {
        _rotateable = true;
    }

    public void MouseLeftViewport()
    {
        _rotateable = false;
    }

    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton eventMouseButton:
            {
                if (eventMouseButton.ButtonIndex == MouseButton.Left)
                {
                    // Dragging only starts when the press happens inside the viewport; a release
                    // sets it false again.
                    _moving = eventMouseButton.Pressed && _rotateable;
                }

                switch (eventMouseButton.ButtonIndex)
                {
                    case MouseButton.WheelUp:
                        // Position is relative to the parent, so the zoom moves the camera along
                        // the parent's local Z.
                        _cameraNode.Position += new Vector3(0, 0, _zoomSensitivity);
                        break;
                    case MouseButton.WheelDown:
                        _cameraNode.Position -= new Vector3(0, 0, _zoomSensitivity);
                        break;
                }

                break;
            }
            // Each pixel of motion turns the view by _moveSensitivity radians, so 100 px at 0.002
            // turns it 0.2 rad.
            case InputEventMouseMotion eventMouseMotion when _moving:
            {
                _yawNode.RotateY(-eventMouseMotion.ScreenRelative.X * _moveSensitivity);
                _pitchNode.RotateX(-eventMouseMotion.ScreenRelative.Y * _moveSensitivity);
                break;
            }
        }
    }

    public void Tab(int tab)
    {
        // Only tab index 1 regathers points and redraws the projection.
        if (tab != 1)
            return;
        Projector.GatherPoints(_planetHelper, _resolution);
        _textureRect.Texture = Projector.Render(_planetHelper);
    }

    public override void _Process(double delta)
    {
        if (Input.IsActionJustPressed("mouse_secondary"))
        {
            var from = _cameraNode.ProjectRayOrigin(_cameraNode.GetViewport().GetMousePosition());
            var to = from + _cameraNode.ProjectRayNormal(_cameraNode.GetViewport().GetMousePosition()) * RayLength;
            var param = PhysicsRayQueryParameters3D.Create(from, to);
            var spaceState = World.GetWorld3D().DirectSpaceState;
            var raycast = spaceState.IntersectRay(param);
            if (raycast.Count > 0)
            {
                var pos = raycast["position"].AsVector3();
                GD.Print($"Hit: '{pos}'");
                // Vector * Basis applies the transpose, which for the orthonormalized basis undoes
                // the mesh rotation. This puts the hit in the same unrotated frame the octree is
                // searched in.
                pos *= _meshInstance.Transform.Basis.Orthonormalized();

                var closest = _planetHelper.Octree.SearchNearest(pos)?.Id;
                if (closest.HasValue)
                {
                    // Single throws unless exactly one vertex has this id.
                    _vertex = _planetHelper.Vertices.Single(v => v.Id == closest.Value);
                    
                    // A PlateId of -1 marks a vertex with no plate; a null _plate makes
                    // UpdateStats show "U".
                    if (_planetHelper.Plates.Count > 0 && _vertex.PlateId != -1)
                    {
                        _plate = _planetHelper.Plates[_vertex.PlateId];
                    }
                    else
                    {
                        _plate = null;
                    }
                    UpdateStats();

                    var v = _planetHelper.Mdt.GetVertex(_vertex.Id) * 0.01f;
                    // Multiplying by the inverse's transpose applies the mesh rotation forward, so
                    // the vertex returns to world orientation.
                    v *= _meshInstance.Transform.Basis.Inverse().Orthonormalized();
                    // Lifts the pointer outward in proportion to height; Height 0.5 gives a factor
                    // of 1 + 0.51 * 0.03 = 1.0153.
                    _pointerPosition = v + (v * (_vertex.Height + 0.01f) * 0.03f);
                    GetNode<Node3D>("%Pointer").GlobalPosition = _pointerPosition;
                    UpdateTime();
                }
            }
        }

        if (Input.IsActionJustPressed("spacebar"))
        {
            _planetHelper.Advance = true;
        }

        if (Input.IsActionJustPressed("enter"))
        {
            _planetHelper.AutoRun = true;
        }

        // Runs after the flags above are set, so a key press takes effect in the same frame.
        _planetHelper.Process();

        if (_sunRotating)
        {
            // The slider value is treated as days of the year; 182.5 gives 0.5, a 180° yaw.
            _sunRotation = GetNode<HSlider>("%SunAngle").Value / 365;
            // Subtracting the current rotation zeroes it, so the next line sets an absolute angle.
            GetNode<Node3D>("%Sun").Rotation -= GetNode<Node3D>("%Sun").Rotation;
            GetNode<Node3D>("%Sun").Rotation += new Vector3(0, Mathf.DegToRad((float)_sunRotation * 360), 0);
            UpdateTime();
        }

        if (_planetRotating)
        {
            // The slider value is treated as hours; 6 gives 0.25, a 90° spin. The spin is applied
            // first and the tilt added after it.
            _planetRotation = GetNode<HSlider>("%PlanetAngle").Value / 24;
            _meshInstance.Rotation = Vector3.Zero;
            _meshInstance.RotateY((float)Mathf.DegToRad(_planetRotation * 360));
            _meshInstance.RotateZ(Mathf.DegToRad(_axialTilt));
            UpdateTime();
        }
    }

    public void UpdateTime()
    {
        // DateTime only accepts years 1..9999, so any other input leaves both labels unchanged.
        if (!int.TryParse(GetNode<LineEdit>("%Year").Text, out var year) || year < 1 || year > 9999) return;
        var surfacePoint = GetNode<Node3D>("%Pointer").GlobalPosition;
        // This is the sun's basis Z axis, a direction rather than a position.
        var sunPos = GetNode<Node3D>("%Sun").GlobalTransform.Basis.Z;

        var timeOfDay = GetLocalTime(surfacePoint, sunPos, _meshInstance);

        GetNode<Label>("%LocalTime").Text = DaysToDate(_sunRotation * 365, timeOfDay);
        GetNode<Label>("%Date").Text = DaysToDate(_sunRotation * 365, _planetRotation * 24);
    }


    public static double GetLocalTime(Vector3 surfacePoint, Vector3 sunPos,
        Node3D planet)
    {
        var center = planet.GlobalTransform.Origin;
        // The pole is the negated local Y axis, so the sign of the angle below follows that
        // direction.
        var pole = -planet.GlobalTransform.Basis.Y.Normalized();
        var surfaceDir = (surfacePoint - center).Normalized();
        var sunDir = (sunPos - center).Normalized();

        // Проецируем на экватор
        surfaceDir = (surfaceDir - pole * surfaceDir.Dot(pole)).Normalized();
        sunDir = (sunDir - pole * sunDir.Dot(pole)).Normalized();

        // Signed angle from the surface direction to the sun, between -π and π. An angle of 0
        // becomes 12:00, π/2 becomes 18:00 and -π becomes 0:00 after PosMod.
        var angle = Mathf.Atan2(pole.Dot(surfaceDir.Cross(sunDir)), surfaceDir.Dot(sunDir));

        // Смещаем на +12, чтобы получить привычный формат: 12:00 когда Солнце в зените
        return Mathf.PosMod(angle / Mathf.Tau * 24f + 12, 24);
    }


    public string DaysToDate(double days, double hours)
    {
        // int.Parse throws on a bad year; UpdateTime validates the field before calling this.
        var date = new DateTime(int.Parse(GetNode<LineEdit>("%Year").Text), 1, 1);
        date = date.AddDays(days);
        date = date.AddHours(hours);
        // The quoted letters are literal prefixes, giving text like y0001/m01/d01 - h12:m00:s00.
        return date.ToString("'y'yyyy/'m'MM/'d'dd - 'h'HH':''m'mm':''s'ss");
    }

    public string DaysToTime(double days, double hours)
    {
        // Same date arithmetic as DaysToDate, but only the time of day is formatted.
        var date = new DateTime(int.Parse(GetNode<LineEdit>("%Year").Text), 1, 1);
        date = date.AddDays(days);
        date = date.AddHours(hours);
        return date.ToString("'h'HH':''m'mm':''s'ss");
    }

    public void YearChanged(string year)
    {
        // Only the parse is checked here; UpdateTime enforces the 1..9999 range.
        if (int.TryParse(year, out _))
        {
            UpdateTime();
        }
    }


    public void UpdateStats()
    {
        if (_vertex != null)
        {
            // Maps Height 0..1 to -9000..+9000 m: 0 gives -9000, 0.5 gives 0 and 1 gives +9000.
            // Negative values already carry their own minus sign.
            var height = -9000f * (.5f - _vertex.Height) * 2;
            GetNode<Label>("%PointHeight").Text = (height > 0 ? "+" : "") + $"{height:0000}M";
            GetNode<Label>("%PointId").Text = $"{_vertex.Id:0000000}";
        }
        else
        {
            GetNode<Label>("%PointHeight").Text = "0000M";
            GetNode<Label>("%PointId").Text = "0000000";
        }

        if (_plate != null)
        {
            GetNode<Label>("%PlateId").Text = $"{_plate.Id:00}";
            GetNode<Label>("%IsLandform").Text = _plate.IsLandform ? "Y" : "N";
            // Share of all vertices that belong to the plate, truncated; 150 of 1000 shows 15%.
            var area = (int)((float)_plate.Vertices.Count / _planetHelper.Vertices.Count * 100);
            GetNode<Label>("%Area").Text = $"{area:00}%";
        }
        else
        {
            GetNode<Label>("%PlateId").Text = "00";
            GetNode<Label>("%IsLandform").Text = "U";
            GetNode<Label>("%Area").Text = "00%";
        }
    }

    public void MakeGo()
    {
        // Starts a new helper; the selected _vertex and _plate still refer to the old one until
        // the next pick.
        _planetHelper = new PlanetHelper(_meshInstance, _textureRect, _remapCurve);
    }

    public void Advance()
    {
        _planetHelper.Advance = true;
    }

    public void AutoRun()
    {
        _planetHelper.AutoRun = true;
    }

    public void SaveImageValue()
    {
        var image = Projector.RenderImage(_planetHelper);
        var folder = new DirectoryInfo(ProjectSettings.GlobalizePath("user://"));
        // The new file's index is one more than the highest second dash-separated segment among
        // existing files. int.Parse throws if that segment is not a number.
        var files = folder.GetFiles("ProjectionValue-*.png");
        var max = 0;
        foreach (var file in files)
        {
            var s = int.Parse(file.Name.Split('-')[1]);
            max = Math.Max(max, s);
        }

        max++;
        // The file name also records the first dimension of Projector.Points.
        image.SavePng(
            ProjectSettings.GlobalizePath($"user://ProjectionValue-{max}-{Projector.Points.GetLength(0)}.png"));
    }
    
    public void SaveImageColor()
    {
        var image = Projector.RenderImage(_planetHelper);
        var size = image.GetSize();
        for (int x = 0; x < size.X; x++)
        for (int y = 0; y < size.Y; y++)
        {
            var col = image.GetPixel(x, y);
            // Each pixel's red channel is used as the 0..1 position for sampling the gradient.
            image.SetPixel(x, y, _gradient.Sample(col.R));
        }
        var folder = new DirectoryInfo(ProjectSettings.GlobalizePath("user://"));
        var files = folder.GetFiles("Projection-*.png");
        int max = 0;
        foreach (var file in files)
        {
            var s = int.Parse(file.Name.Split('-')[1]);
            max = Math.Max(max, s);
        }

        max++;
        image.SavePng(
            ProjectSettings.GlobalizePath($"user://Projection-{max}-{Projector.Points.GetLength(0)}.png"));
    }

    public void OpenFolder()
    {
        OS.ShellShowInFileManager(ProjectSettings.GlobalizePath("user://"));
    }

    public void ResolutionChange(string change)
    {
        // Non-digits are dropped, so "51a2" becomes 512. An empty result or a number too large for
        // int fails TryParse and is ignored.
        change = new string(change.Where(c => char.IsDigit(c)).ToArray());
        if (!int.TryParse(change, out var resolution)) return;
        // For example, 5000 becomes 2048 and 2 becomes 4.
        _resolution = Math.Clamp(resolution, 4, 2048);
    }

    public void AxialTiltChanged(string value)
    {
        if (!float.TryParse(value, out var tilt)) return;

        // Removes the current Z rotation before applying the new tilt, so repeated edits do not
        // add up.
        _meshInstance.RotateZ(-_meshInstance.Rotation.Z);
        _meshInstance.RotateZ(Mathf.DegToRad(tilt));
        _axialTilt = tilt;
    }

    /// <summary>
    /// _Process checks this flag every frame and rereads the slider until SunAngleStop clears it.
    /// </summary>
    public void SunAngleStart()
    {
        _sunRotating = true;
    }

    public void SunAngleStop(bool changed)
    {
        _sunRotating = false;
    }

    public void PlanetAngleStart()
    {
        // Like the sun flag, this keeps _Process rebuilding the planet's spin and tilt each frame
        // until PlanetAngleStop runs.
        _planetRotating = true;
    }

    public void PlanetAngleStop(bool changed)
    {
        _planetRotating = false;
    }
}
