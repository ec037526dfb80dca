// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum CoordinateSystem
    {
        World = 0,
        Camera = 1,
        Clip = 2,
        Screen = 3,
    }
}

namespace Rhino.Display
{
    public enum PointStyle
    {
        Simple = 0,
        ControlPoint = 1,
        ActivePoint = 2,
        X = 3,
        RoundSimple = 4,
        RoundControlPoint = 5,
        RoundActivePoint = 6,
        ArrowTip = 7,
    }

    public class DisplayPipelineAttributes
    {
        public enum LightingSchema
        {
            None = 0,
            DefaultLighting = 1,
            SceneLighting = 2,
            CustomLighting = 3,
            AmbientOcclusion = 4,
        }

        public string EnglishName { get; set; }
        public LightingSchema LightingScheme { get; set; } = LightingSchema.DefaultLighting;
        public bool ShadowsOn { get; set; }
        public double ShadowIntensity { get; set; } = 0.5;
        public Color ShadowColor { get; set; } = Color.Black;
    }

    // The display modes the host offers.
    public class DisplayModeDescription
    {
        static readonly List<DisplayModeDescription> _modes = new List<DisplayModeDescription>
        {
            Make("Wireframe", "0E9C8F65-F2E6-4A6B-9C5E-7D3A1B2C4D01", DisplayPipelineAttributes.LightingSchema.None, false),
            Make("Shaded", "0E9C8F65-F2E6-4A6B-9C5E-7D3A1B2C4D02", DisplayPipelineAttributes.LightingSchema.DefaultLighting, false),
            Make("Rendered", "0E9C8F65-F2E6-4A6B-9C5E-7D3A1B2C4D03", DisplayPipelineAttributes.LightingSchema.SceneLighting, true),
            Make("Ghosted", "0E9C8F65-F2E6-4A6B-9C5E-7D3A1B2C4D04", DisplayPipelineAttributes.LightingSchema.DefaultLighting, false),
            Make("Arctic", "0E9C8F65-F2E6-4A6B-9C5E-7D3A1B2C4D05", DisplayPipelineAttributes.LightingSchema.AmbientOcclusion, true),
        };

        static DisplayModeDescription Make(string name, string id, DisplayPipelineAttributes.LightingSchema lighting, bool shadows) =>
            new DisplayModeDescription
            {
                Id = Guid.Parse(id),
                EnglishName = name,
                DisplayAttributes = new DisplayPipelineAttributes { EnglishName = name, LightingScheme = lighting, ShadowsOn = shadows },
            };

        public Guid Id { get; private set; }
        public string EnglishName { get; private set; }
        public string LocalName => EnglishName;
        public DisplayPipelineAttributes DisplayAttributes { get; private set; }

        public static DisplayModeDescription[] GetDisplayModes() => _modes.ToArray();
        public static DisplayModeDescription GetDisplayMode(Guid id) => _modes.FirstOrDefault(m => m.Id == id);
        public static DisplayModeDescription FindByName(string englishName) =>
            _modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class RhinoViewport
    {
        Point3d _location = new Point3d(60, -80, 50);
        Vector3d _direction;
        Vector3d _up;
        double _target = 1;
        double _halfVertical = Math.Atan(12.0 / 50.0);
        double _near = 0.1, _far = 1000;
        double _parallelHalfHeight = 50;

        internal RhinoViewport(RhinoView parent, string name)
        {
            ParentView = parent;
            Name = name;
            SetCameraLocations(Point3d.Origin, _location);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public RhinoView ParentView { get; }
        public Size Size { get; set; } = new Size(1200, 800);
        public bool IsParallelProjection { get; private set; }
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded");

        public Point3d CameraLocation => _location;
        public Vector3d CameraDirection => _direction;
        public Point3d CameraTarget => _location + _direction * _target;
        public Vector3d CameraX => Vector3d.CrossProduct(_direction, _up);

        public Vector3d CameraUp
        {
            get => _up;
            set => SetUp(value);
        }

        void SetUp(Vector3d up)
        {
            var x = Vector3d.CrossProduct(_direction, up);
            if (!x.Unitize())
            {
                x = Vector3d.CrossProduct(_direction, Math.Abs(_direction.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                x.Unitize();
            }
            _up = Vector3d.CrossProduct(x, _direction);
            _up.Unitize();
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            var dir = targetLocation - cameraLocation;
            double len = dir.Length;
            if (!(len > 0)) return;
            _location = cameraLocation;
            _direction = dir / len;
            _target = len;
            SetUp(_up.IsZero ? Vector3d.ZAxis : _up);
        }

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            _parallelHalfHeight = _target * Math.Tan(_halfVertical);
            IsParallelProjection = true;
            return true;
        }

        double Aspect => Size.Height > 0 ? (double)Size.Width / Size.Height : 1.0;

        public bool GetCameraAngle(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
        {
            double tv = Math.Tan(_halfVertical), th = tv * Aspect;
            halfVerticalAngle = _halfVertical;
            halfHorizontalAngle = Math.Atan(th);
            halfDiagonalAngle = Math.Atan(Math.Sqrt(tv * tv + th * th));
            return true;
        }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            nearDistance = _near;
            farDistance = _far;
            top = IsParallelProjection ? _parallelHalfHeight : _near * Math.Tan(_halfVertical);
            right = top * Aspect;
            bottom = -top;
            left = -right;
            return true;
        }

        // Fits near and far around a box (the view's content), as Rhino does before each frame.
        internal void SetClippingFromBox(BoundingBox box)
        {
            if (!box.IsValid) return;
            double nearest = double.MaxValue, farthest = double.MinValue;
            foreach (var c in box.GetCorners())
            {
                double d = (c - _location) * _direction;
                nearest = Math.Min(nearest, d);
                farthest = Math.Max(farthest, d);
            }
            if (farthest <= 0) return;
            _far = farthest * 1.01 + 1e-3;
            _near = Math.Max(nearest * 0.99, _far * 1e-4);
        }

        Transform WorldToCamera()
        {
            var x = CameraX; var y = _up; var z = -_direction;
            var t = Transform.Identity;
            t.M00 = x.X; t.M01 = x.Y; t.M02 = x.Z; t.M03 = -(x * (Vector3d)_location);
            t.M10 = y.X; t.M11 = y.Y; t.M12 = y.Z; t.M13 = -(y * (Vector3d)_location);
            t.M20 = z.X; t.M21 = z.Y; t.M22 = z.Z; t.M23 = -(z * (Vector3d)_location);
            return t;
        }

        Transform CameraToClip()
        {
            GetFrustum(out var l, out var r, out var b, out var t, out var n, out var f);
            var m = new Transform();
            if (IsParallelProjection)
            {
                m.M00 = 2 / (r - l); m.M03 = -(r + l) / (r - l);
                m.M11 = 2 / (t - b); m.M13 = -(t + b) / (t - b);
                m.M22 = -2 / (f - n); m.M23 = -(f + n) / (f - n);
                m.M33 = 1;
            }
            else
            {
                m.M00 = 2 * n / (r - l); m.M02 = (r + l) / (r - l);
                m.M11 = 2 * n / (t - b); m.M12 = (t + b) / (t - b);
                m.M22 = -(f + n) / (f - n); m.M23 = -2 * f * n / (f - n);
                m.M32 = -1;
            }
            return m;
        }

        Transform ClipToScreen()
        {
            var m = Transform.Identity;
            m.M00 = Size.Width / 2.0; m.M03 = Size.Width / 2.0;
            m.M11 = -Size.Height / 2.0; m.M13 = Size.Height / 2.0;
            m.M22 = 0.5; m.M23 = 0.5;
            return m;
        }

        Transform Step(int from)
        {
            return from switch { 0 => WorldToCamera(), 1 => CameraToClip(), _ => ClipToScreen() };
        }

        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            int s = (int)sourceSystem, d = (int)destinationSystem;
            var t = Transform.Identity;
            for (int i = Math.Min(s, d); i < Math.Max(s, d); i++) t = Step(i) * t;
            if (s > d && !t.TryGetInverse(out t)) return Transform.ZeroTransformation;
            return t;
        }

        public Point2d WorldToClient(Point3d worldPoint)
        {
            var p = GetTransform(CoordinateSystem.World, CoordinateSystem.Screen) * worldPoint;
            return new Point2d(p.X, p.Y);
        }

        // The world line that projects to the screen point: from the far plane to the near plane.
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            var toWorld = GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            worldLine = new Line(toWorld * new Point3d(screenX, screenY, 1), toWorld * new Point3d(screenX, screenY, 0));
            return worldLine.From.IsValid && worldLine.To.IsValid;
        }

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            GetFrustum(out _, out _, out var bottom, out var top, out var near, out _);
            double height = Size.Height;
            if (IsParallelProjection)
                pixelsPerUnit = height / (top - bottom);
            else
            {
                double depth = (pointInFrustum - _location) * _direction;
                pixelsPerUnit = depth > 0 ? height * near / ((top - bottom) * depth) : 0;
            }
            return pixelsPerUnit > 0;
        }

        // Maps the pick region (3 pixels around the point, the whole depth range) onto the cube [-1,1]^3.
        public Transform GetPickTransform(int clientX, int clientY)
        {
            const double radius = 3.0;
            var t = Transform.Identity;
            t.M00 = 1 / radius; t.M03 = -clientX / radius;
            t.M11 = 1 / radius; t.M13 = -clientY / radius;
            t.M22 = 2; t.M23 = -1;
            return t * GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
        }

        public Transform GetPickTransform(System.Drawing.Point clientPoint) => GetPickTransform(clientPoint.X, clientPoint.Y);

        // Keeps the view direction and moves the camera back until the box fits.
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double radius = Math.Max(box.Diagonal.Length / 2, 1e-6);
            GetCameraAngle(out _, out var hv, out var hh);
            double distance = radius / Math.Sin(Math.Min(hv, hh));
            var center = box.Center;
            _location = center - _direction * distance;
            _target = distance;
            if (IsParallelProjection) _parallelHalfHeight = radius * Math.Max(1, 1 / Aspect);
            SetClippingFromBox(box);
            return true;
        }

        public bool ZoomExtents()
        {
            var doc = ParentView?.Document;
            if (doc == null) return false;
            var box = BoundingBox.Empty;
            foreach (var o in doc.Objects)
                if (o.Visible) box.Union(o.Geometry.GetBoundingBox(true));
            var args = new CalculateBoundingBoxEventArgs(this, new DisplayPipeline(this), box);
            DisplayConduit.ForEachEnabled(c => c.CalculateBoundingBoxZoomExtents(args));
            return ZoomBoundingBox(args.BoundingBox);
        }

        internal float[] ColumnMajor(Transform t)
        {
            var m = new float[16];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    m[c * 4 + r] = (float)t[r, c];
            return m;
        }

        internal float[] OpenGLWorldToCamera() => ColumnMajor(WorldToCamera());
        internal float[] OpenGLCameraToClip() => ColumnMajor(CameraToClip());
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name)
        {
            Document = doc;
            MainViewport = new RhinoViewport(this, name);
        }

        public RhinoDoc Document { get; }
        public RhinoViewport MainViewport { get; }
        public virtual RhinoViewport ActiveViewport => MainViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public bool InDynamicViewChange { get; set; }
        public bool IsMouseCaptured { get; set; }
        public bool MouseCaptured(bool includeMovement) => IsMouseCaptured;
        bool _drawing, _pending;

        // The pipeline of the last drawn frame, with the draw calls the conduits and handlers made.
        public DisplayPipeline LastFrame { get; private set; }

        // Draws a frame now; a redraw asked for while a frame is drawing follows it (once).
        public void Redraw()
        {
            if (_drawing) { _pending = true; return; }
            _drawing = true;
            try
            {
                LastFrame = DisplayPipeline.DrawFrame(this);
                if (_pending)
                {
                    _pending = false;
                    LastFrame = DisplayPipeline.DrawFrame(this);
                }
            }
            finally
            {
                _drawing = _pending = false;
            }
        }
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, string name) : base(doc, name) { PageName = name; }
        public string PageName { get; set; }
        public DetailViewObject[] GetDetailViews() => Array.Empty<DetailViewObject>();
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView>();

        internal ViewTable(RhinoDoc doc)
        {
            _views.Add(new RhinoView(doc, "Perspective"));
            ActiveView = _views[0];
        }

        public RhinoView ActiveView { get; set; }

        public void Redraw()
        {
            foreach (var v in _views.ToList()) v.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display)
        {
            Viewport = viewport;
            Display = display;
        }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
        public RhinoDoc RhinoDoc => Viewport?.ParentView?.Document;
        public RhinoDoc Document => RhinoDoc;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box;
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, DisplayPipeline display, BoundingBox box)
            : base(viewport, display) { _box = box; }
        public BoundingBox BoundingBox => _box;
        public void IncludeBoundingBox(BoundingBox box) => _box.Union(box);
    }

    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoObject obj)
            : base(viewport, display) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool DrawObject { get; set; } = true;
    }

    // One call made on a DisplayPipeline: the method name and its arguments.
    public sealed record DrawCall(string Method, object[] Arguments);

    public class DisplayPipeline
    {
        readonly List<DrawCall> _calls = new List<DrawCall>();

        public static event EventHandler<CalculateBoundingBoxEventArgs> CalculateBoundingBox;
        public static event EventHandler<DrawEventArgs> PreDrawObjects;
        public static event EventHandler<DrawEventArgs> PreDrawTransparentObjects;
        public static event EventHandler<DrawEventArgs> PostDrawObjects;
        public static event EventHandler<DrawEventArgs> DrawForeground;
        public static event EventHandler<DrawEventArgs> DrawOverlay;

        internal DisplayPipeline(RhinoViewport viewport)
        {
            Viewport = viewport;
            FrameSize = viewport.Size;
        }

        public RhinoViewport Viewport { get; }
        public Size FrameSize { get; }
        public bool IsOpenGL => true;
        public IReadOnlyList<DrawCall> DrawCalls => _calls;

        void Record(string method, params object[] args) => _calls.Add(new DrawCall(method, args));

        public void DrawPoint(Point3d point, Color color) => Record(nameof(DrawPoint), point, color);
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record(nameof(DrawPoint), point, style, radius, color);
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) =>
            Record(nameof(DrawPoints), points.ToArray(), style, radius, color);
        public void DrawLine(Line line, Color color, int thickness) => Record(nameof(DrawLine), line, color, thickness);
        public void DrawLine(Line line, Color color) => Record(nameof(DrawLine), line, color, 1);
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => DrawLine(new Line(from, to), color, thickness);
        public void DrawBox(BoundingBox box, Color color) => Record(nameof(DrawBox), box, color, 1);
        public void DrawBox(BoundingBox box, Color color, int thickness) => Record(nameof(DrawBox), box, color, thickness);
        public void DrawCircle(Circle circle, Color color, int thickness) => Record(nameof(DrawCircle), circle, color, thickness);
        public void DrawDot(Point3d worldPosition, string text) => Record(nameof(DrawDot), worldPosition, text);
        public void DrawMeshWires(Mesh mesh, Color color) => Record(nameof(DrawMeshWires), mesh, color);
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) => Record(nameof(Draw2dLine), from, to, color, thickness);
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) =>
            Record(nameof(Draw2dText), text, color, screenCoordinate, middleJustified, height);
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified) =>
            Draw2dText(text, color, screenCoordinate, middleJustified, 12);
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
            Record(nameof(Draw2dRectangle), rectangle, strokeColor, thickness, fillColor);

        public float[] GetOpenGLWorldToCamera(bool includeModelTransform) => Viewport.OpenGLWorldToCamera();
        public float[] GetOpenGLCameraToClip() => Viewport.OpenGLCameraToClip();

        static void Guard(string stage, Action action)
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine($"Display {stage}: {ex}"); }
        }

        // One frame, in Rhino's order: bounding box, pre-draw, objects, transparent pass, post-draw, foreground, overlay.
        internal static DisplayPipeline DrawFrame(RhinoView view)
        {
            var vp = view.MainViewport;
            var dp = new DisplayPipeline(vp);
            var objects = view.Document?.Objects.Where(o => o.Visible).ToList() ?? new List<RhinoObject>();

            var box = BoundingBox.Empty;
            foreach (var o in objects) box.Union(o.Geometry.GetBoundingBox(false));
            var bbArgs = new CalculateBoundingBoxEventArgs(vp, dp, box);
            Guard("CalculateBoundingBox", () => CalculateBoundingBox?.Invoke(dp, bbArgs));
            DisplayConduit.ForEachEnabled(c => Guard("CalculateBoundingBox", () => c.CalculateBoundingBox(bbArgs)));
            vp.SetClippingFromBox(bbArgs.BoundingBox);

            var args = new DrawEventArgs(vp, dp);
            Guard("PreDrawObjects", () => PreDrawObjects?.Invoke(dp, args));
            DisplayConduit.ForEachEnabled(c => Guard("PreDrawObjects", () => c.PreDrawObjects(args)));
            foreach (var o in objects)
            {
                var oa = new DrawObjectEventArgs(vp, dp, o);
                DisplayConduit.ForEachEnabled(c => Guard("PreDrawObject", () => c.PreDrawObject(oa)));
                if (oa.DrawObject) dp.Record("DrawObject", o);
            }
            Guard("PreDrawTransparentObjects", () => PreDrawTransparentObjects?.Invoke(dp, args));
            Guard("PostDrawObjects", () => PostDrawObjects?.Invoke(dp, args));
            DisplayConduit.ForEachEnabled(c => Guard("PostDrawObjects", () => c.PostDrawObjects(args)));
            Guard("DrawForeground", () => DrawForeground?.Invoke(dp, args));
            DisplayConduit.ForEachEnabled(c => Guard("DrawForeground", () => c.DrawForeground(args)));
            Guard("DrawOverlay", () => DrawOverlay?.Invoke(dp, args));
            DisplayConduit.ForEachEnabled(c => Guard("DrawOverlay", () => c.DrawOverlay(args)));
            return dp;
        }
    }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();
        bool _isEnabled;

        public bool Enabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                if (value) _enabled.Add(this); else _enabled.Remove(this);
            }
        }

        internal static void ForEachEnabled(Action<DisplayConduit> action)
        {
            foreach (var c in _enabled.ToList())
                if (c._isEnabled) action(c);
        }

        protected internal virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected internal virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected internal virtual void PreDrawObjects(DrawEventArgs e) { }
        protected internal virtual void PreDrawObject(DrawObjectEventArgs e) { }
        protected internal virtual void PostDrawObjects(DrawEventArgs e) { }
        protected internal virtual void DrawForeground(DrawEventArgs e) { }
        protected internal virtual void DrawOverlay(DrawEventArgs e) { }
    }
}
