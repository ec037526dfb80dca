using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI.Dialogs;
using Eto.Drawing;
using Eto.Forms;
using Krill.Rendering;

namespace Krill.Commands
{
    internal static class CullingConfigCommandHelper
    {
        private const string JsonOwnedMessage =
            "This setting is now managed via JSON. Use KrillOpenCullingConfig to edit.";


        public static Result RunDeprecated(RhinoDoc doc, string commandName)
        {
            CullingProfileConfigService.EnsureInitialized();
            Krill.Diagnostics.KrillLogger.Info($"{commandName} is deprecated.");
            Krill.Diagnostics.KrillLogger.Info(JsonOwnedMessage);
            Krill.Diagnostics.KrillLogger.Info($"Config file = {CullingPolicyProfiles.ConfigFilePath}");
            return Result.Success;
        }

        public static Result OpenConfigFile()
        {
            try
            {
                CullingProfileConfigService.EnsureInitialized();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = CullingPolicyProfiles.ConfigFilePath,
                    UseShellExecute = true
                });
                Krill.Diagnostics.KrillLogger.Info($"Opened culling config '{CullingPolicyProfiles.ConfigFilePath}'.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                Krill.Diagnostics.KrillLogger.Error($"Failed to open culling config. {ex.Message}");
                Krill.Diagnostics.KrillLogger.Info($"Config file = {CullingPolicyProfiles.ConfigFilePath}");
                return Result.Failure;
            }
        }
    }
}
