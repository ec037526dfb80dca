/*
 * Holds one splat object's organizer fields and builds a display label by adding bracketed
 * prefixes for its flags; ToString returns that label.
 */
using System;

namespace Krill.UI
{
    /// <summary>
    /// View model of a single splat object as listed in the Krill organizer.
    /// </summary>
    public class SplatObjectViewModel
    {
        public string DisplayName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public Guid ObjectId { get; set; } = Guid.Empty;
        public bool IsLoaded { get; set; }
        public bool IsMissing { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsProxyVisible { get; set; } = true;

        public string DisplayText
        {
            get
            {
                // Prefixes follow a fixed order. A disabled, unloaded "Scan" reads "[HIDDEN] [NOT
                // LOADED] Scan". IsLoaded defaults to false, so a new instance shows "[NOT
                // LOADED]", and Trim removes the trailing space when DisplayName is empty.
                string prefix = "";
                if (!IsEnabled)
                {
                    prefix += "[HIDDEN] ";
                }
                if (!IsProxyVisible)
                {
                    prefix += "[PROXY HIDDEN] ";
                }
                if (IsMissing)
                {
                    prefix += "[MISSING] ";
                }
                if (!IsLoaded)
                {
                    prefix += "[NOT LOADED] ";
                }
                return (prefix + DisplayName).Trim();
            }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
