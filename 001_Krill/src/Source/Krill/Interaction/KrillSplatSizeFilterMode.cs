namespace Krill.Interaction
{
    /// <summary>
    /// What the size filter does to the splats it finds.
    /// </summary>
    public enum KrillSplatSizeFilterMode
    {
        /// <summary>Inactive.</summary>
        Off = 0,

        /// <summary>The filter only restricts selection; nothing is baked.</summary>
        SelectionFilter = 1,

        /// <summary>Live delete preview; Accept hides the filtered-out splats.</summary>
        DeletePreview = 2,
    }

}
