/*
 * Draws the frustum, camera position and camera direction that other code stores in its
 * properties; nothing is drawn until LastFrustum is set. Each of the six planes appears as its
 * normal drawn from the camera position, not from the plane itself. Opposite planes share a
 * colour, and a dot gives each plane's name and Distance.
 */
using Krill.Rendering;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;

namespace Krill.Conduits
{
    /// <summary>
    /// Визуализация Frustum Culling (шесть плоскостей отсечения).
    /// </summary>
    public class FrustumDebugConduit : DisplayConduit
    {
        public static FrustumDebugConduit Instance { get; } = new FrustumDebugConduit();

        /// <summary>Frustum для текущего кадра (заполняется извне).</summary>
        public FrustumCuller.Frustum? LastFrustum { get; set; }

        /// <summary>Позиция камеры (заполняется извне).</summary>
        public Point3d CameraPos { get; set; }

        /// <summary>Направление камеры (заполняется извне).</summary>
        public Point3d CameraDir { get; set; }

        public bool Enabled
        {
            get => base.Enabled;
            set => base.Enabled = value;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!Enabled || !LastFrustum.HasValue) return;

            var f = LastFrustum.Value;

            e.Display.Draw2dText("Frustum Culling: ON", Color.Cyan, new Point2d(20, 130), false, 20);
            e.Display.DrawPoint(CameraPos, Color.Cyan);
            // CameraDir is a point used as a vector, so this line is 1000 long only when CameraDir
            // has unit length.
            e.Display.DrawLine(new Line(CameraPos, CameraPos + CameraDir * 1000), Color.Cyan, 2);

            DrawPlane(e.Display, f.Left, "Left", Color.Red);
            DrawPlane(e.Display, f.Right, "Right", Color.Red);
            DrawPlane(e.Display, f.Bottom, "Bottom", Color.Green);
            DrawPlane(e.Display, f.Top, "Top", Color.Green);
            DrawPlane(e.Display, f.Near, "Near", Color.Blue);
            DrawPlane(e.Display, f.Far, "Far", Color.Blue);
        }

        /// <summary>
        /// The line runs 5000 times the normal's length from the camera, so it shows orientation
        /// only. The dot prints Distance to one decimal, so 12.34 appears as Left: 12.3.
        /// </summary>
        private void DrawPlane(DisplayPipeline display, FrustumCuller.Plane p, string name, Color color)
        {
            Vector3d normal = new Vector3d(p.NormalX, p.NormalY, p.NormalZ);
            Point3d point = CameraPos;
            Point3d end = point + normal * 5000;

            display.DrawLine(new Line(point, end), color, 2);
            display.DrawDot(end, name + $": {p.Distance:F1}");
        }
    }
}
