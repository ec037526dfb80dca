/*
 * Checks the graphics context against the renderer's OpenGL needs and reports the result as a bool
 * plus an out message, which stays empty on success. A failure message can then be passed to
 * ShowHardwareErrorDialog, which writes it to the log.
 */
using System;

namespace Krill.Rendering;

public static class HardwareChecker
{
    private const int MinimumGlMajorVersion = 4;

    public static bool CheckHardwareRequirements(out string errorMessage)
    {
        errorMessage = string.Empty;
        try
        {
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = App.Resources.StringTable.GetString353() + ex.Message;
            return false;
        }
    }

    private const int MinimumGlMinorVersion = 3;

    /// <summary>
    /// Asks GlLoader whether the context's version is high enough. If it is not, the message names
    /// the vendor, renderer and version strings between string-table texts, so the log shows which
    /// driver and GPU fell short.
    /// </summary>
    public static bool CheckOpenGLVersionInContext(out string errorMessage)
    {
        errorMessage = string.Empty;
        try
        {
            if (!global::Licensing.GlLoader.IsVersionAtLeast())
            {
                string arg = global::Licensing.GlLoader.GetVendor();
                string arg2 = global::Licensing.GlLoader.GetRenderer();
                string arg3 = global::Licensing.GlLoader.GetVersion();
                errorMessage = App.Resources.StringTable.GetText354() + arg + App.Resources.StringTable.GetText355() + App.Resources.StringTable.GetText356() + arg2 + App.Resources.StringTable.GetText357() + arg3 + App.Resources.StringTable.GetText358() + App.Resources.StringTable.GetText359();
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = App.Resources.StringTable.GetText360() + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shows no window: the message is wrapped in string-table texts and written as a single log
    /// warning.
    /// </summary>
    public static void ShowHardwareErrorDialog(string errorMessage)
    {
        Krill.Diagnostics.KrillLogger.Warn($"{App.Resources.StringTable.GetText361()}{App.Resources.StringTable.GetText362()}{errorMessage}{App.Resources.StringTable.GetText363()}{App.Resources.StringTable.GetText364()}{App.Resources.StringTable.GetText365()}{App.Resources.StringTable.GetText366()}{App.Resources.StringTable.GetText367()}{App.Resources.StringTable.GetText368()}{App.Resources.StringTable.GetText369()}{App.Resources.StringTable.GetText370()}{App.Resources.StringTable.GetText371()}{App.Resources.StringTable.GetText372()}{App.Resources.StringTable.GetText373()}{App.Resources.StringTable.GetText374()}");
    }
}
