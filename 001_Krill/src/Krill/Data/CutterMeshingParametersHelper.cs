using Rhino;
using Rhino.Geometry;

namespace Krill.Data
{
    /// <summary>
    /// Centralized meshing parameters for cutter draws and cutter state switches.
    /// </summary>
    public static class CutterMeshingParametersHelper
    {
        /// <summary>
        /// Creates cutter-harmonized meshing parameters matching the default cutter draw path.
        /// </summary>
        public static MeshingParameters Create(RhinoDoc? doc = null)
        {
            var mp = MeshingParameters.FastRenderMesh;
            mp.SimplePlanes = true;
            mp.RefineGrid = false;
            mp.JaggedSeams = false;

            try
            {
                // A null doc falls back to the active document. With neither, the preset's own
                // tolerance stays.
                var targetDoc = doc ?? RhinoDoc.ActiveDoc;
                if (targetDoc != null)
                    mp.Tolerance = targetDoc.ModelAbsoluteTolerance;
            }
            catch
            {
                // Keep FastRenderMesh density if the active document tolerance is unavailable.
            }

            return mp;
        }
    }
}
