using System;
using Rhino;
using Rhino.Commands;
using Krill.Data;

namespace Krill.Commands
{
    [System.Runtime.InteropServices.Guid("1F8B4A77-3E2D-4D1F-8F6C-2A5E9C1B7D5B")]
    public sealed class AddCropVolumeCommand : Command
    {
        private const int MaxCropVolumeTriangles = 200000;

        public override string EnglishName => "KrillAddCropVolume";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
                return Result.Failure;

            return AddVolumeCommandHelper.Run(doc, "Crop", MaxCropVolumeTriangles);
        }
    }

    [System.Runtime.InteropServices.Guid("2D4E0D4B-7A22-4E68-9D8A-9A8A8F0C0F3A")]
    public sealed class AddCutterCommand : Command
    {
        private const int MaxCutterTriangles = 200000;

        public override string EnglishName => "KrillAddCutter";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
                return Result.Failure;

            return AddVolumeCommandHelper.Run(doc, "Cut", MaxCutterTriangles);
        }
    }
}
