// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Color = 5,
        Undo = 6,
        Miss = 7,
        Point = 8,
        Point2d = 9,
        Line2d = 10,
        Rectangle2d = 11,
        Object = 12,
        String = 13,
        CustomMessage = 14,
        Timeout = 15,
        Circle = 16,
        Plane = 17,
        Cylinder = 18,
        Sphere = 19,
        Angle = 20,
        Distance = 21,
        Direction = 22,
        Frame = 23,
        ExitRhino = 0x0FFFFFFF,
    }

    // The tokens of the scripts RhinoApp.RunScript is running; the getters read them in order.
    static class ScriptInput
    {
        static readonly Stack<Queue<string>> _queues = new Stack<Queue<string>>();

        internal static void Push(Queue<string> q) => _queues.Push(q);
        internal static void Pop() => _queues.Pop();

        internal static string Peek() => _queues.Count > 0 && _queues.Peek().Count > 0 ? _queues.Peek().Peek() : null;
        internal static string Next() => _queues.Count > 0 && _queues.Peek().Count > 0 ? _queues.Peek().Dequeue() : null;

        internal static string Bare(string token) => token?.TrimStart('_', '-');

        internal static bool IsEnter(string token) => string.Equals(Bare(token), "Enter", StringComparison.OrdinalIgnoreCase);

        internal static bool IsCancel(string token) =>
            string.Equals(Bare(token), "Cancel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Bare(token), "Escape", StringComparison.OrdinalIgnoreCase);
    }

    public static class RhinoGet
    {
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetDefaultNumber(outputNumber);
            gn.SetLowerLimit(lowerLimit, false);
            gn.SetUpperLimit(upperLimit, false);
            gn.AcceptNothing(acceptNothing);
            var r = gn.Get();
            if (r == GetResult.Number) outputNumber = gn.Number();
            return gn.CommandResult();
        }

    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
    }

    public abstract class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        bool _acceptNothing;
        GetResult _result = GetResult.NoResult;
        CommandLineOption _option;
        string _string;
        double _number;

        public string Prompt { get; private set; }

        public void SetCommandPrompt(string prompt) => Prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public int AddOption(string englishOption)
        {
            var o = new CommandLineOption(_options.Count + 1, englishOption);
            _options.Add(o);
            return o.Index;
        }

        public CommandLineOption Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;
        public GetResult Result() => _result;
        public string StringResult() => _string;
        public double Number() => _number;

        public Result CommandResult() => _result switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            GetResult.NoResult or GetResult.ExitRhino => Commands.Result.Failure,
            _ => Commands.Result.Success,
        };

        public void Dispose() { }

        protected GetResult Finish(GetResult result) => _result = result;

        protected void SetString(string s) => _string = s;
        protected void SetNumber(double n) => _number = n;

        // Reads the next script token: Enter, Cancel, an option (by English name, '_' prefix), or the getter's own value.
        protected GetResult ReadToken(Func<string, GetResult?> parse)
        {
            while (true)
            {
                string token = ScriptInput.Next();
                if (token == null) return Finish(_acceptNothing ? GetResult.Nothing : GetResult.Cancel);
                if (ScriptInput.IsEnter(token)) return Finish(_acceptNothing ? GetResult.Nothing : GetResult.Cancel);
                if (ScriptInput.IsCancel(token)) return Finish(GetResult.Cancel);
                string bare = ScriptInput.Bare(token);
                var option = _options.FirstOrDefault(o => string.Equals(o.EnglishName, bare, StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    _option = option;
                    return Finish(GetResult.Option);
                }
                var parsed = parse?.Invoke(token);
                if (parsed.HasValue) return Finish(parsed.Value);
            }
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => ReadToken(null);
    }

    public class GetString : GetBaseClass
    {
        string _default;

        public void SetDefaultString(string defaultValue) => _default = defaultValue;

        public GetResult Get()
        {
            var r = ReadToken(t => { SetString(t); return GetResult.String; });
            if (r == GetResult.Nothing && _default != null) SetString(_default);
            return r;
        }

    }

    public class GetNumber : GetBaseClass
    {
        double _lower = double.MinValue, _upper = double.MaxValue;
        double? _default;

        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) => _lower = lowerLimit;
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) => _upper = upperLimit;

        public GetResult Get()
        {
            var r = ReadToken(t =>
            {
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v < _lower || v > _upper)
                {
                    RhinoApp.WriteLine($"Invalid number: {t}");
                    return null;
                }
                SetNumber(v);
                return GetResult.Number;
            });
            if (r == GetResult.Nothing && _default.HasValue) SetNumber(_default.Value);
            return r;
        }
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport, DisplayPipeline display, Point3d point)
            : base(viewport, display) { CurrentPoint = point; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        internal static int ActiveCount;
        Point3d _point = Point3d.Unset;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        public Point3d Point() => _point;

        // Host side: what the user does while the next GetPoint waits (e.g. moves the mouse over a view).
        public static readonly Queue<Action> WhileWaiting = new Queue<Action>();

        // A point token is "x,y,z" (or "x,y"); the dynamic-draw handlers are called once with it.
        public GetResult Get()
        {
            ActiveCount++;
            try
            {
                while (WhileWaiting.Count > 0) WhileWaiting.Dequeue()();
                return ReadToken(t =>
                {
                    var parts = t.Split(',');
                    if (parts.Length < 2 || parts.Length > 3) return null;
                    var v = new double[3];
                    for (int i = 0; i < parts.Length; i++)
                        if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
                    _point = new Point3d(v[0], v[1], v[2]);
                    var viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
                    if (DynamicDraw != null && viewport != null)
                        DynamicDraw(this, new GetPointDrawEventArgs(viewport, new DisplayPipeline(viewport), _point));
                    return GetResult.Point;
                });
            }
            finally
            {
                ActiveCount--;
            }
        }
    }

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _objects = new List<ObjRef>();
        bool _preselect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preselect = enable;
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnableUnselectObjectsOnExit(bool enable) { }

        public int ObjectCount => _objects.Count;
        public ObjRef Object(int index) => index >= 0 && index < _objects.Count ? _objects[index] : null;
        public ObjRef[] Objects() => _objects.ToArray();

        bool Accepts(RhinoObject o) => o != null && !o.IsDeleted && (o.ObjectType & GeometryFilter) != 0;

        public GetResult Get() => GetMultiple(1, 1);

        // Takes the preselected objects, or object ids from the script (until Enter or a token that is not an id).
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            int max = maximumNumber <= 0 ? int.MaxValue : maximumNumber;
            int min = Math.Max(1, minimumNumber);
            if (_preselect && doc != null)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).Take(max).ToList();
                if (pre.Count >= min)
                {
                    _objects.AddRange(pre.Select(o => new ObjRef(o)));
                    return Finish(GetResult.Object);
                }
            }
            while (_objects.Count < max && Guid.TryParse(ScriptInput.Peek(), out var id))
            {
                ScriptInput.Next();
                var o = doc?.Objects.FindId(id);
                if (Accepts(o) && _objects.All(r => r.ObjectId != id)) _objects.Add(new ObjRef(o));
            }
            if (_objects.Count >= min)
            {
                if (ScriptInput.IsEnter(ScriptInput.Peek())) ScriptInput.Next();
                return Finish(GetResult.Object);
            }
            _objects.Clear();
            return ReadToken(null);
        }
    }

    // Point picking: an object is hit when the pick line passes through its box, or a point of it lies in the pick region.
    public class PickContext : IDisposable
    {
        Transform _pickTransform = Transform.Identity;
        bool _hasPickTransform;

        public RhinoView View { get; set; }
        public PickStyle PickStyle { get; set; }
        public PickMode PickMode { get; set; }
        public bool SubObjectSelectionEnabled { get; set; }
        public Line PickLine { get; set; }

        public void SetPickTransform(Transform transform) { _pickTransform = transform; _hasPickTransform = true; }
        public void UpdateClippingPlanes() { }
        public void Dispose() { }

        static bool InRegion(Point3d p) => Math.Abs(p.X) <= 1 && Math.Abs(p.Y) <= 1 && p.Z >= -1 && p.Z <= 1;

        internal bool Hit(RhinoObject o, out double depth) => Hit(o.Geometry, out depth);

        // A block instance is hit where the geometry of its definition, placed by the instance, is hit.
        bool Hit(GeometryBase geometry, out double depth)
        {
            depth = double.MaxValue;
            if (geometry is InstanceReferenceGeometry instance)
            {
                var def = RhinoDoc.OpenDocuments().Select(d => d.InstanceDefinitions.FindId(instance.ParentIdefId)).FirstOrDefault(d => d != null);
                foreach (var member in def?.GetObjects() ?? Array.Empty<RhinoObject>())
                {
                    var placed = member.Geometry.Duplicate();
                    if (placed.Transform(instance.Xform) && Hit(placed, out double d) && d < depth) depth = d;
                }
                return depth < double.MaxValue;
            }
            var points = geometry switch
            {
                PointCloud pc => pc.GetPoints(),
                Rhino.Geometry.Point pt => new[] { pt.Location },
                _ => null
            };
            if (points != null)
            {
                if (!_hasPickTransform) return false;
                foreach (var p in points)
                {
                    var q = _pickTransform * p;
                    if (InRegion(q) && q.Z < depth) depth = q.Z;
                }
                return depth < double.MaxValue;
            }
            var box = geometry.GetBoundingBox(true);
            if (!box.IsValid || !PickLine.From.IsValid) return false;
            return RayBox(PickLine, box, out depth);
        }

        static bool RayBox(Line line, BoundingBox box, out double t0)
        {
            var d = line.Direction;
            t0 = 0;
            double t1 = 1;
            double[] o = { line.From.X, line.From.Y, line.From.Z }, dir = { d.X, d.Y, d.Z };
            double[] lo = { box.Min.X, box.Min.Y, box.Min.Z }, hi = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-300)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                double a = (lo[i] - o[i]) / dir[i], b = (hi[i] - o[i]) / dir[i];
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a);
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    public enum PickStyle
    {
        None = 0,
        PointPick = 1,
        WindowPick = 2,
        CrossingPick = 3,
    }

    public enum PickMode
    {
        Wireframe = 0,
        Shaded = 1,
    }
}
