using Krill.Commands;
using Krill.Data;
using Rhino;

namespace Krill.UI
{
    /// <summary>
    /// The splat edit session (KrillSplatEdit) as the splat edit panel sees it: the splat object being edited, its
    /// document, and whether the panel may change the document now.
    /// </summary>
    public static class KrillRipEditSessionManager
    {
        private static bool _textEntryActive;

        public static SplatObject Session => KrillSplatEditCommand.ActiveSelectedObject;

        public static RhinoDoc ActiveDoc => Session != null ? RhinoDoc.ActiveDoc : null;

        /// <summary>Set while a text box of the panel has focus, so its keystrokes edit text rather than splats.</summary>
        public static void SetTextEntryActive(bool active)
        {
            _textEntryActive = active;
        }

        /// <summary>False while text is being typed, no session is active or a command is running.</summary>
        public static bool TryBeginDocumentMutation()
        {
            return !_textEntryActive && Session != null && RhinoApp.InCommand <= 0;
        }
    }
}
