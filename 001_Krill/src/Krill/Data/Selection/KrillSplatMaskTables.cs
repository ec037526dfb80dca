namespace Krill.Data.Selection
{
    /// <summary>Where a splat's deletion mask is persisted.</summary>
    public static class KrillSplatMaskTables
    {
        /// <summary>User string on the splat proxy holding the encoded mask (see SplatMaskCodec).</summary>
        public const string ProxyUserStringKey = "Krill_DeletionMask";
    }
}
