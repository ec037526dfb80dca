/*
 * While enabled, draws three yellow circles of Radius centred on the current camera location, in
 * the planes normal to Z, Y and X. Together they outline a sphere that follows the camera on every
 * redraw. A label shows the radius divided by 1000 with an m suffix.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace Krill.Conduits
{
    /// <summary>
    /// Визуализация сферы видимости (Culling Sphere) в вьюпорте.
    /// </summary>
    public class CullingDebugConduit : DisplayConduit
    {
        public static CullingDebugConduit Instance { get; } = new CullingDebugConduit();

        public bool Enabled
        {
            get => base.Enabled;
            set => base.Enabled = value;
        }

        /// <summary>
        /// The default of 20000 is shown in the label as 20.0m.
        /// </summary>
        public double Radius { get; set; } = 20000.0;

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!Enabled) return;

            Point3d camPos = e.Display.Viewport.CameraLocation;

            // Оси сферы (3 круга)
            Plane p1 = new Plane(camPos, Vector3d.ZAxis);
            Plane p2 = new Plane(camPos, Vector3d.YAxis);
            Plane p3 = new Plane(camPos, Vector3d.XAxis);

            e.Display.DrawCircle(new Circle(p1, Radius), Color.Yellow, 2);
            e.Display.DrawCircle(new Circle(p2, Radius), Color.Yellow, 2);
            e.Display.DrawCircle(new Circle(p3, Radius), Color.Yellow, 2);

            // Текст
            e.Display.Draw2dText($"Culling Radius: {Radius / 1000.0:F1}m", Color.Yellow, new Point2d(20, 100), false, 20);
        }
    }
}
