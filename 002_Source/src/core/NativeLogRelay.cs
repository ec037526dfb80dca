/*
 * Relays native log callbacks into managed code: OnLog picks a severity prefix from the result
 * code, copies the UTF-8 message, sends it to KrillLogger and queues it. One shared verbosity
 * level, written and read through Volatile, controls both steps. Quiet keeps only warnings and
 * errors out of the logger's reach for nothing else, while Silent stops queuing for every code.
 * Callers drain the queue with TakePending or clear it with DiscardPending. Both loop on
 * TryDequeue, so messages enqueued concurrently may or may not be included.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using App.Resources;
using Krill.Diagnostics;

namespace Licensing
{
    /// <summary>
    /// Receives native log output through an [UnmanagedCallersOnly] callback, forwards each
    /// message to KrillLogger and enqueues it into a thread-safe queue that callers can drain.
    /// </summary>
    internal static class NativeLogRelay
    {
        /// <summary>
        /// Result codes the native side passes to OnLog; any other value is treated as ordinary
        /// output.
        /// </summary>
        private const uint WarningResultCode = 1;
        private const uint ErrorResultCode = 3;

        // Stored as int so it can be read and written with Volatile.
        private static int captureLevel = (int)LogVerbosity.Normal;

        private static readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();

        internal static void SetVerbosity(LogVerbosity level)
        {
            Volatile.Write(ref captureLevel, (int)level);
        }

        internal static LogVerbosity GetVerbosity()
        {
            return (LogVerbosity)Volatile.Read(ref captureLevel);
        }

        // Discard everything that has accumulated since the last drain.
        internal static void DiscardPending()
        {
            while (queue.TryDequeue(out _))
            {
                // Discard queued messages.
            }
        }

        /// <summary>
        /// Returns messages in enqueue order; an empty queue yields an empty list, never null.
        /// </summary>
        internal static List<string> TakePending()
        {
            List<string> drained = new List<string>();

            while (queue.TryDequeue(out string message))
            {
                drained.Add(message);
            }

            return drained;
        }

        // Native callback target.
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvCdecl) })]
        private static unsafe void OnLog(void* userDataPtr, uint resultCode, byte* messagePtr, nuint messageLength)
        {
            string prefix;

            switch (resultCode)
            {
                case WarningResultCode:
                    prefix = StringTable.CachedString423();
                    break;

                case ErrorResultCode:
                    prefix = StringTable.CachedString422();
                    break;

                default:
                    prefix = StringTable.CachedString424();
                    break;
            }

            string messageBody = StringTable.CachedString425();

            // A null pointer or zero length keeps the default body instead of reading memory.
            if (messagePtr != null && messageLength > nuint.Zero)
            {
                // Clamps lengths above int.MaxValue so the cast cannot wrap; for example, a length
                // of 2^32 is read as int.MaxValue bytes.
                int length = messageLength > (nuint)int.MaxValue ? int.MaxValue : (int)messageLength;
                messageBody = Marshal.PtrToStringUTF8((IntPtr)messagePtr, length) ?? StringTable.CachedString426();
            }

            string message = StringTable.CachedString427() + prefix + StringTable.CachedString428() + messageBody;

            LogVerbosity level = GetVerbosity();

            // Warnings and errors reach the logger at every verbosity, and Quiet only suppresses
            // other codes; for example, code 0 under Quiet is queued but not logged.
            if (resultCode == ErrorResultCode || resultCode == WarningResultCode || level != LogVerbosity.Quiet)
            {
                if (resultCode == ErrorResultCode)
                {
                    KrillLogger.Error(message);
                }
                else if (resultCode == WarningResultCode)
                {
                    KrillLogger.Warn(message);
                }
                else
                {
                    KrillLogger.Debug(message);
                }
            }

            // Silent is the only level that skips the queue, so under Silent errors are still
            // logged but never returned by TakePending.
            if (level != LogVerbosity.Silent)
            {
                queue.Enqueue(message);
            }
        }

        /// <summary>
        /// The numeric values matter because captureLevel stores the level as an int.
        /// </summary>
        internal enum LogVerbosity : int
        {
            Normal = 0,
            Quiet = 1,
            Silent = 2,
        }
    }
}
