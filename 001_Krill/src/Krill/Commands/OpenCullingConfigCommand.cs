/*
 * Rhino command that hands all of its work to CullingConfigCommandHelper.OpenConfigFile and
 * returns that helper's Result unchanged, so the helper decides success or failure.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Krill.Diagnostics;

namespace Krill.Commands
{
    /// <summary>
    /// Command to open the culling configuration file.
    /// </summary>
    [Guid("F37A85B4-67B5-4F4B-8A5F-9D3A9935C4E1")]
    public class OpenCullingConfigCommand : Command
    {
        public override string EnglishName => "KrillOpenCullingConfig";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return CullingConfigCommandHelper.OpenConfigFile();
        }
    }
}
