/*
 * A debug switch fixed at compile time.
 */
namespace Krill
{
    public static class GlobalSettings
    {
        /// <summary>
        /// Because this is const, each referencing assembly keeps the value it was built with until
        /// it is rebuilt.
        /// </summary>
        public const bool DEBUG_MODE = true;
    }
}
