// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Drawing;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        public static Version Version => new Version(8, 0);

        // Number of commands running (nested commands count each).
        public static int InCommand => Command.Depth;

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        // Runs the commands of the script by English name; the tokens after a command feed its getters.
        public static bool RunScript(string script, bool echo) => ScriptRunner.Run(script, echo);

        // Typed keystrokes reach the command line as a script.
        public static void SendKeystrokes(string characters, bool appendReturn) => ScriptRunner.Run(characters, false);

        public static void InvokeOnUiThread(Delegate method, params object[] args) => method?.DynamicInvoke(args);

        public static void SetFocusToMainWindow() { }
        public static void Wait() { }

        // Host side: Rhino is idle: raises Idle, and the Eto timers of Rhino's UI loop elapse.
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
            Eto.Forms.UITimer.TickAll();
        }
    }

    public class GpuDeviceInfo
    {
        public string Name { get; set; }
        public string Vendor { get; set; }
        public ulong Memory { get; set; }
        public string MemoryAsString => Memory == 0 ? string.Empty : $"{Memory / (1024 * 1024)} MB";
        public string DriverDateAsString { get; set; }
    }

    // The display devices the host reports (none unless the host adds them).
    public static class DisplayDeviceInfo
    {
        public static readonly List<GpuDeviceInfo> Devices = new List<GpuDeviceInfo>();
        public static List<GpuDeviceInfo> GpuDeviceInfos() => Devices.ToList();
    }

    public enum UnitSystem
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        CustomUnits = 11,
        Angstroms = 12,
        Nanometers = 13,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Megameters = 17,
        Gigameters = 18,
        Yards = 19,
        Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;

        static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Meters => 1.0,
            UnitSystem.Kilometers => 1e3,
            UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Miles => 1609.344,
            UnitSystem.Angstroms => 1e-10,
            UnitSystem.Nanometers => 1e-9,
            UnitSystem.Decimeters => 0.1,
            UnitSystem.Dekameters => 10,
            UnitSystem.Hectometers => 100,
            UnitSystem.Megameters => 1e6,
            UnitSystem.Gigameters => 1e9,
            UnitSystem.Yards => 0.9144,
            _ => 1.0,
        };

        // Scale that converts a length in 'from' units to 'to' units.
        public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor
    {
        NormalStart = 0,
        NormalEnd = 1,
        NormalBorder = 2,
        HotStart = 3,
        HotEnd = 4,
        HotBorder = 5,
        PressedStart = 6,
        PressedEnd = 7,
        PressedBorder = 8,
        TextEnabled = 9,
        TextDisabled = 10,
    }

    public static class AppearanceSettings
    {
        static readonly Dictionary<PaintColor, Color> _paint = new Dictionary<PaintColor, Color>
        {
            [PaintColor.TextEnabled] = Color.Black,
            [PaintColor.TextDisabled] = Color.Gray,
        };

        public static Color GetPaintColor(PaintColor whichColor) => _paint.TryGetValue(whichColor, out var c) ? c : Color.White;
    }

    [Flags]
    public enum OsnapModes
    {
        None = 0,
        Near = 2,
        Focus = 8,
        Center = 0x20,
        Vertex = 0x40,
        Knot = 0x80,
        Quadrant = 0x200,
        Midpoint = 0x800,
        Intersection = 0x2000,
        End = 0x20000,
        Perpendicular = 0x80000,
        Tangent = 0x200000,
        Point = 0x8000000,
    }

    public static class ModelAidSettings
    {
        public static bool Osnap { get; set; } = true;
        public static OsnapModes OsnapModes { get; set; } = OsnapModes.End | OsnapModes.Near | OsnapModes.Point | OsnapModes.Midpoint;
    }
}

namespace Rhino.Render
{
    public class Sun
    {
        public bool Enabled { get; set; }
        public double Intensity { get; set; } = 1.0;
        public Light Light { get; } = new Light { Direction = new Vector3d(-1, -1, -1) };
    }

    public class Skylight
    {
        public bool Enabled { get; set; }
        public double ShadowIntensity { get; set; } = 1.0;
    }
}

namespace Rhino.Geometry
{
    public class Light
    {
        public Vector3d Direction { get; set; }
        public Point3d Location { get; set; }
        public double Intensity { get; set; } = 1.0;
    }
}
