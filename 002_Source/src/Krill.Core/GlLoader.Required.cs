using System;
using System.Runtime.InteropServices;
using App.Resources;

namespace Licensing
{
    internal static partial class GlLoader
    {
        /// <summary>
        /// Loads an entry point that must be present: through wglGetProcAddress, then from opengl32's own
        /// exports; throws when neither has it.
        /// </summary>
        private static T b<T>(string name) where T : Delegate
        {
            nint proc = WglGetProcAddress(name);
            if (IsInvalidProc(proc))
            {
                nint module = GetModuleHandle(StringTable.CachedString300());
                if (module != nint.Zero)
                {
                    proc = GetProcAddress(module, name);
                }
            }

            if (IsInvalidProc(proc))
            {
                throw new EntryPointNotFoundException(StringTable.CachedString301() + name);
            }

            return Marshal.GetDelegateForFunctionPointer<T>(proc);
        }
    }
}
