using Licensing;

namespace Clipping
{
    /// <summary>The engine's appearance grades: 32 floats per slot, slots 0..95.</summary>
    internal sealed unsafe class AppearanceGrades
    {
        internal EngineStatus SetGrades(float[] table, int floatCount)
        {
            if (table == null || floatCount < 0 || floatCount > table.Length)
                return EngineStatus.InvalidArgument;
            if (!IdleDispatcher.IsEngineReady())
                return EngineStatus.NotReady;
            fixed (float* grades = table)
                return NativeMethods.EngineAppearanceSetGrades(IdleDispatcher.Engine(), grades, (uint)floatCount);
        }
    }
}
