/*
 * Runs a scripted viewport benchmark for the splat renderer and records what it measured.
 * RunCommand asks for a telemetry package and then a motion profile; in script mode it uses the
 * defaults without prompting. It then looks up the active conduit, GPU renderer and view, and
 * saves the native logging, telemetry and shared-surface settings so a finally block can put them
 * back along with the camera. After warmup redraws and a counter reset, it drives the camera
 * through orbit, pan and dolly phases, redrawing once per step. It then reads the renderer and
 * conduit snapshots and filters the captured native log lines. Results go to the command window
 * and to a timestamped file under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Clipping;
using Krill.Conduits;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering;

namespace Krill.Commands
{
    [Guid("12345678-1234-1234-1234-1234567890D9")]
    public class KrillTestCommand : Command
    {
        /// <summary>
        /// Redraws issued before the counters and stopwatch are reset, so these frames affect none
        /// of the reported numbers.
        /// </summary>
        private const int WarmupFrames = 12;
        /// <summary>
        /// Floor on the pan offset, in model units. For example, a camera distance of 200 with the
        /// Mixed ratio of 0.06 gives 12, so 25 is used instead.
        /// </summary>
        private const double MinPanAmplitude = 25.0;

        /// <summary>
        /// Chooses one of three MotionParameters sets in GetMotionParameters; any value other than
        /// Slow or Fast falls through to the Mixed numbers.
        /// </summary>
        private enum MotionProfile
        {
            Slow,
            Mixed,
            Fast
        }

        /// <summary>
        /// Decides the native log selection, whether shared-surface mode is changed, whether native
        /// logging is switched on, which captured lines are kept and how the console output is laid
        /// out.
        /// </summary>
        private enum TelemetryPackage
        {
            /// <summary>
            /// Default package. It switches on native logging if it was off and keeps lines that
            /// mention TP5 or shared-surface debug.
            /// </summary>
            Tp5Focused,
            /// <summary>
            /// The only package that leaves the native shared-surface mode as it was.
            /// </summary>
            O1Focused,
            /// <summary>
            /// Selects the Full native log mode, keeps every captured line and prints only the
            /// window averages to the console.
            /// </summary>
            Full
        }

        /// <summary>
        /// Per-profile script settings. The number of measured frames is the sum of the three frame
        /// counts.
        /// </summary>
        private readonly struct MotionParameters
        {
            public readonly int OrbitFrames;
            public readonly int PanFrames;
            public readonly int DollyFrames;
            /// <summary>
            /// Step added per orbit frame; the angle builds up, so frame i is rotated by (i + 1)
            /// times this value.
            /// </summary>
            public readonly double OrbitDegreesPerFrame;
            /// <summary>
            /// Pan offset as a fraction of the camera-to-target distance, still limited below by
            /// MinPanAmplitude.
            /// </summary>
            public readonly double PanAmplitudeRatio;
            /// <summary>
            /// Peak fractional change in camera distance during the dolly phase; 0.22 moves between
            /// 0.78 and 1.22 of the start distance.
            /// </summary>
            public readonly double DollyAmplitudeRatio;

            public MotionParameters(
                int orbitFrames,
                int panFrames,
                int dollyFrames,
                double orbitDegreesPerFrame,
                double panAmplitudeRatio,
                double dollyAmplitudeRatio)
            {
                OrbitFrames = orbitFrames;
                PanFrames = panFrames;
                DollyFrames = dollyFrames;
                OrbitDegreesPerFrame = orbitDegreesPerFrame;
                PanAmplitudeRatio = panAmplitudeRatio;
                DollyAmplitudeRatio = dollyAmplitudeRatio;
            }
        }

        /// <summary>
        /// Name the command is run by in Rhino.
        /// </summary>
        public override string EnglishName => "KrillTest";

        /// <summary>
        /// Prompts, validation, the scripted capture inside try/finally, then reporting. Every
        /// early return happens before any viewport or native setting has been changed.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The package is asked for before the profile. Cancelling or giving a bad answer to
            // either prompt ends the command with nothing changed.
            if (!TrySelectTelemetryPackage(mode, out TelemetryPackage telemetryPackage))
            {
                return Result.Cancel;
            }

            if (!TrySelectProfile(mode, out MotionProfile profile))
            {
                return Result.Cancel;
            }

            // Uses the shared conduit instance, which must already exist. Without it there is no
            // renderer to measure.
            SplatConduit? conduit = SplatConduit.Instance;
            if (conduit == null)
            {
                KrillLogger.Error("KrillTest: No active SplatConduit found.");
                return Result.Failure;
            }

            GpuRenderer? renderer = conduit.GetGpuRenderer();
            if (renderer == null)
            {
                KrillLogger.Error("KrillTest: GPU renderer not initialized.");
                return Result.Failure;
            }

            RhinoView? view = doc.Views.ActiveView;
            if (view == null)
            {
                KrillLogger.Error("KrillTest: No active view.");
                return Result.Failure;
            }

            // The initial camera is kept both to build every scripted pose and to restore the view
            // in the finally block.
            RhinoViewport viewport = view.ActiveViewport;
            Point3d initialTarget = viewport.CameraTarget;
            Point3d initialLocation = viewport.CameraLocation;
            Vector3d initialUp = viewport.CameraUp;
            // Offset from the target to the camera. The orbit rotates it, the dolly scales it, and
            // the pan leaves it unchanged.
            Vector3d baseVector = initialLocation - initialTarget;
            double baseDistance = baseVector.Length;

            // A near-zero distance would leave no direction to orbit or scale, so the command
            // stops here.
            if (baseDistance < 0.001)
            {
                KrillLogger.Error("KrillTest: Camera distance is too small for scripted motion.");
                return Result.Failure;
            }

            // Used only to derive the right vector below.
            Vector3d forward = initialTarget - initialLocation;
            if (!forward.Unitize())
            {
                KrillLogger.Error("KrillTest: Could not normalize camera direction.");
                return Result.Failure;
            }

            Vector3d up = initialUp;
            // If the camera up vector cannot be normalised, world Z is used for the rotation axis
            // and the vertical pan component.
            if (!up.Unitize())
            {
                up = Vector3d.ZAxis;
            }

            // If forward and up are parallel, the cross product is zero, Unitize fails and world X
            // becomes the lateral axis.
            Vector3d right = Vector3d.CrossProduct(forward, up);
            if (!right.Unitize())
            {
                right = Vector3d.XAxis;
            }

            MotionParameters parameters = GetMotionParameters(profile);
            // Computed once from the initial distance and shared by the pan and dolly phases. The
            // dolly uses 0.2 of it for its sideways drift.
            double panDistance = Math.Max(MinPanAmplitude, baseDistance * parameters.PanAmplitudeRatio);
            int measuredFrames = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            GpuRenderer.ContinuousPerfSnapshot snapshot;
            SplatConduit.ConduitPerfSnapshot conduitSnapshot;
            // Prior native states are read before anything changes so the finally block can return
            // to them.
            bool hadNativeLoggingEnabled = IdleDispatcher.IsLoggingEnabled();
            bool enabledNativeLoggingForCapture = false;
            NativeLogMode previousTelemetrySelection = NativeLogBridge.GetNativeTelemetrySelection();
            SharedSurfaceMode previousNativeSharedSurfaceMode =
                IdleDispatcher.GetSplatSharedSurfaceMode();
            var capturedNativeLogs = new List<string>();
            // True for Tp5Focused and Full. The value is also written to the log as the
            // shared-surface auto-enabled flag.
            bool enabledTp5SharedSurface = telemetryPackage != TelemetryPackage.O1Focused;

            try
            {
                if (enabledTp5SharedSurface)
                {
                    IdleDispatcher.SetSplatSharedSurfaceMode(
                        SharedSurfaceMode.AdaptiveCudaExternal);
                }
                // Only Full selects the Full native mode; both focused packages share the Focused
                // mode and differ only in how lines are filtered afterwards.
                NativeLogBridge.SetNativeTelemetrySelection(telemetryPackage == TelemetryPackage.Full
                    ? NativeLogMode.Full
                    : NativeLogMode.Focused);
                // Clearing the buffer before the warmup means the later capture holds lines from
                // warmup and measured frames, but none from before the command.
                NativeLogBridge.ResetNativeLogBuffer();
                // Logging is switched on only for TP5 and only when it was off. The flag makes
                // sure the finally block turns off only what this command turned on.
                if (telemetryPackage == TelemetryPackage.Tp5Focused && !hadNativeLoggingEnabled)
                {
                    IdleDispatcher.SetLoggingEnabled(true);
                    enabledNativeLoggingForCapture = true;
                }

                for (int i = 0; i < WarmupFrames; i++)
                {
                    doc.Views.Redraw();
                }

                // Resetting after the warmup limits the renderer window, conduit timings, FPS
                // counter and stopwatch to the scripted frames.
                renderer.ResetContinuousPerfSnapshot();
                conduit.ResetConduitPerfSnapshot();
                conduit.GetFpsCounter().Reset();
                stopwatch.Restart();

                // Orbit phase. The angle builds up frame by frame; with Mixed, the first frame is
                // at 0.95° and the 200th at 190°. The rotation axis passes through the origin, and
                // because it is applied to an offset vector this only turns the direction. The
                // target stays fixed.
                for (int i = 0; i < parameters.OrbitFrames; i++)
                {
                    double angle = Rhino.RhinoMath.ToRadians(parameters.OrbitDegreesPerFrame * (i + 1));
                    Vector3d orbited = baseVector;
                    // The rotation is about the unitized up vector, so orbiting stays in the plane
                    // perpendicular to the camera's up.
                    orbited.Transform(Transform.Rotation(angle, up, Point3d.Origin));
                    SetCamera(viewport, initialTarget, initialTarget + orbited, up);
                    doc.Views.Redraw();
                    measuredFrames++;
                }

                // Pan phase. The phase runs from 0 to 2π across the frames, and a single frame
                // stays at 0. Target and camera shift by the same offset, so the view direction
                // does not change. The vertical part uses 0.3 of the amplitude at 1.7 times the
                // frequency. At the last frame the lateral sine is back to 0, while the vertical
                // one is sin(3.4π), about −0.95.
                for (int i = 0; i < parameters.PanFrames; i++)
                {
                    double phase = (parameters.PanFrames > 1 ? (double)i / (parameters.PanFrames - 1) : 0.0) * Math.PI * 2.0;
                    Vector3d offset = right * (panDistance * Math.Sin(phase))
                        + up * (panDistance * 0.3 * Math.Sin(phase * 1.7));
                    // Pan poses are built from the initial camera, not from the end of the orbit,
                    // so this phase starts from the original viewpoint.
                    SetCamera(viewport, initialTarget + offset, initialLocation + offset, up);
                    doc.Views.Redraw();
                    measuredFrames++;
                }

                // Dolly phase. The distance follows 1 + ratio·sin(phase) over a full cycle. The
                // sideways drift uses half the phase, so it is one half-wave that is zero at both
                // ends and largest midway, at 0.2 of panDistance.
                for (int i = 0; i < parameters.DollyFrames; i++)
                {
                    double phase = (parameters.DollyFrames > 1 ? (double)i / (parameters.DollyFrames - 1) : 0.0) * Math.PI * 2.0;
                    double distanceScale = 1.0 + parameters.DollyAmplitudeRatio * Math.Sin(phase);
                    Vector3d offset = right * (panDistance * 0.2 * Math.Sin(phase * 0.5));
                    Point3d target = initialTarget + offset;
                    // The camera stays along the original baseVector direction, scaled, and
                    // measured from the drifting target.
                    Point3d location = target + baseVector * distanceScale;
                    SetCamera(viewport, target, location, up);
                    doc.Views.Redraw();
                    measuredFrames++;
                }

                // Snapshots and native logs are read before the finally block runs. The restore
                // redraw is therefore not counted, and the buffer is read before the finally block
                // may clear it.
                stopwatch.Stop();
                snapshot = renderer.GetContinuousPerfSnapshot();
                conduitSnapshot = conduit.GetConduitPerfSnapshot();
                capturedNativeLogs = CaptureNativeLogs(telemetryPackage);
            }
            finally
            {
                // The saved shared-surface mode is written back on every exit, even for O1 where
                // it was never changed.
                IdleDispatcher.SetSplatSharedSurfaceMode(previousNativeSharedSurfaceMode);
                if (enabledNativeLoggingForCapture)
                {
                    IdleDispatcher.SetLoggingEnabled(false);
                    // The buffer is cleared only when logging was switched on here, after its
                    // contents were copied in the try block.
                    NativeLogBridge.ResetNativeLogBuffer();
                }
                // Telemetry selection and camera are restored even when a redraw in the try block
                // throws. The camera gets the original, non-unitized up vector.
                NativeLogBridge.SetNativeTelemetrySelection(previousTelemetrySelection);
                SetCamera(viewport, initialTarget, initialLocation, initialUp);
                doc.Views.Redraw();
            }

            // The clamp avoids division by zero. For example, 500 frames in 10 s gives 50 FPS, and
            // the ms/frame figure from the raw elapsed time is 20.
            double elapsedSeconds = Math.Max(0.0001, stopwatch.Elapsed.TotalSeconds);
            double commandFps = measuredFrames / elapsedSeconds;
            double commandFrameMs = measuredFrames > 0
                ? stopwatch.Elapsed.TotalMilliseconds / measuredFrames
                : 0.0;

            KrillLogger.Info($"KrillTest ({profile}): {measuredFrames} frame redraws in {elapsedSeconds:F2}s " +
                             $"({commandFps:F2} FPS, {commandFrameMs:F2} ms/frame).");
            KrillLogger.Info($"KrillTest telemetry package: {telemetryPackage}");
            // Full prints only the rolling-window averages. The focused packages also print a
            // reordered summary of the native log lines.
            if (telemetryPackage == TelemetryPackage.Full)
            {
                if (snapshot.SampleCount > 0)
                {
                    KrillLogger.Info($"KrillTest window avg: {snapshot.AverageFps:F2} FPS, " +
                                     $"GPU/frame {snapshot.AverageGpuTotalMsPerFrame:F3} ms, " +
                                     $"CPU residual {snapshot.AverageCpuResidualMsPerFrame:F3} ms.");
                }
                else
                {
                    KrillLogger.Info("KrillTest window avg: n/a (no rolling samples collected).");
                }
            }
            else
            {
                WriteFocusedTelemetryConsoleOutput(
                    telemetryPackage,
                    snapshot,
                    capturedNativeLogs);
            }

            // The file gets every metric whatever the package. The package only affects which
            // native lines are appended.
            string logPath = WriteBenchmarkLog(
                renderer,
                measuredFrames,
                elapsedSeconds,
                commandFps,
                commandFrameMs,
                profile,
                telemetryPackage,
                parameters,
                snapshot,
                conduitSnapshot,
                capturedNativeLogs,
                enabledTp5SharedSurface);

            KrillLogger.Info($"KrillTest log: {logPath}");

            return Result.Success;
        }

        /// <summary>
        /// Script mode returns Mixed without prompting. Pressing Enter on an empty prompt also
        /// picks Mixed. Input is trimmed and matched case-insensitively, and anything else logs a
        /// warning and cancels the command.
        /// </summary>
        private static bool TrySelectProfile(RunMode mode, out MotionProfile profile)
        {
            profile = MotionProfile.Mixed;

            if (mode == RunMode.Script)
            {
                return true;
            }

            var getter = new GetString();
            getter.SetCommandPrompt("KrillTest mode [Slow/Mixed/Fast]");
            getter.SetDefaultString("Mixed");
            getter.AcceptNothing(true);

            GetResult result = getter.Get();
            if (result == GetResult.Cancel)
            {
                return false;
            }

            string selection = result == GetResult.Nothing ? "Mixed" : getter.StringResult();
            // A null string result reaches the default branch and is treated as invalid.
            switch (selection?.Trim().ToLowerInvariant())
            {
                case "slow":
                    profile = MotionProfile.Slow;
                    return true;
                case "mixed":
                    profile = MotionProfile.Mixed;
                    return true;
                case "fast":
                    profile = MotionProfile.Fast;
                    return true;
                default:
                    KrillLogger.Warn("KrillTest: Invalid mode. Use Slow, Mixed, or Fast.");
                    return false;
            }
        }

        /// <summary>
        /// Same prompt pattern as TrySelectProfile, with TP5 as the default. Several spellings are
        /// accepted for each focused package, and unknown text cancels the command.
        /// </summary>
        private static bool TrySelectTelemetryPackage(RunMode mode, out TelemetryPackage telemetryPackage)
        {
            telemetryPackage = TelemetryPackage.Tp5Focused;

            if (mode == RunMode.Script)
            {
                return true;
            }

            var getter = new GetString();
            getter.SetCommandPrompt("KrillTest telemetry package [TP5/O1/Full]");
            getter.SetDefaultString("TP5");
            getter.AcceptNothing(true);

            GetResult result = getter.Get();
            if (result == GetResult.Cancel)
            {
                return false;
            }

            string selection = result == GetResult.Nothing ? "TP5" : getter.StringResult();
            switch (selection?.Trim().ToLowerInvariant())
            {
                case "tp5":
                case "tp5focused":
                case "tp5-focused":
                    telemetryPackage = TelemetryPackage.Tp5Focused;
                    return true;
                case "o1-focused":
                case "o1":
                case "o1focused":
                    telemetryPackage = TelemetryPackage.O1Focused;
                    return true;
                case "full":
                    telemetryPackage = TelemetryPackage.Full;
                    return true;
                default:
                    KrillLogger.Warn("KrillTest: Invalid telemetry package. Use TP5, O1, or Full.");
                    return false;
            }
        }

        /// <summary>
        /// The numbers per profile give measured frames of 460, 500 and 560, and total orbit sweeps
        /// of 81°, 190° and 396° (for example, 200 × 0.95 = 190). Fast therefore turns more than a
        /// full circle.
        /// </summary>
        private static MotionParameters GetMotionParameters(MotionProfile profile)
        {
            return profile switch
            {
                MotionProfile.Slow => new MotionParameters(
                    orbitFrames: 180,
                    panFrames: 140,
                    dollyFrames: 140,
                    orbitDegreesPerFrame: 0.45,
                    panAmplitudeRatio: 0.04,
                    dollyAmplitudeRatio: 0.16),
                MotionProfile.Fast => new MotionParameters(
                    orbitFrames: 220,
                    panFrames: 170,
                    dollyFrames: 170,
                    orbitDegreesPerFrame: 1.80,
                    panAmplitudeRatio: 0.08,
                    dollyAmplitudeRatio: 0.30),
                _ => new MotionParameters(
                    orbitFrames: 200,
                    panFrames: 150,
                    dollyFrames: 150,
                    orbitDegreesPerFrame: 0.95,
                    panAmplitudeRatio: 0.06,
                    dollyAmplitudeRatio: 0.22)
            };
        }

        /// <summary>
        /// Sets target and camera location together, then assigns the up vector. Every scripted
        /// pose and the final restore go through this method.
        /// </summary>
        private static void SetCamera(RhinoViewport viewport, Point3d target, Point3d location, Vector3d up)
        {
            viewport.SetCameraLocations(target, location);
            viewport.CameraUp = up;
        }

        /// <summary>
        /// Prints the same rolling-window average line as the Full branch, or n/a when the window
        /// collected no samples. It then prints how many native lines were captured and the
        /// condensed summary of them.
        /// </summary>
        private static void WriteFocusedTelemetryConsoleOutput(
            TelemetryPackage telemetryPackage,
            GpuRenderer.ContinuousPerfSnapshot snapshot,
            IReadOnlyList<string> capturedNativeLogs)
        {
            if (snapshot.SampleCount > 0)
            {
                KrillLogger.Info($"KrillTest window avg: {snapshot.AverageFps:F2} FPS, " +
                                 $"GPU/frame {snapshot.AverageGpuTotalMsPerFrame:F3} ms, " +
                                 $"CPU residual {snapshot.AverageCpuResidualMsPerFrame:F3} ms.");
            }
            else
            {
                KrillLogger.Info("KrillTest window avg: n/a (no rolling samples collected).");
            }

            string packageLabel = telemetryPackage switch
            {
                TelemetryPackage.Tp5Focused => "TP5",
                TelemetryPackage.O1Focused => "O1",
                _ => "Focused"
            };

            List<string> consoleNativeLogSummary = BuildFocusedConsoleNativeLogSummary(capturedNativeLogs);
            // The captured count is after package filtering. The summary count can be lower,
            // because blank lines are dropped and only the last line for each TP5 diagnostic is
            // kept.
            KrillLogger.Info($"KrillTest {packageLabel} native log lines captured: {capturedNativeLogs.Count}");
            KrillLogger.Info($"KrillTest {packageLabel} native log summary lines shown: {consoleNativeLogSummary.Count} (full capture stays in the benchmark log).");
            foreach (string nativeLogLine in consoleNativeLogSummary)
            {
                KrillLogger.Info(nativeLogLine);
            }
        }

        /// <summary>
        /// Skips blank lines and keeps all other lines in order. For each of the three TP5
        /// diagnostic markers, only the last matching line is kept, and these are added at the end
        /// in the order duplication, ranges, stage timings. For example, [A, Dup1, B, Dup2] becomes
        /// [A, B, Dup2]. A line that holds more than one marker is counted under the first marker
        /// it matches.
        /// </summary>
        private static List<string> BuildFocusedConsoleNativeLogSummary(IReadOnlyList<string> capturedNativeLogs)
        {
            string? duplicationLine = null;
            string? tileRangesLine = null;
            string? stageTimingsLine = null;
            var summary = new List<string>();

            foreach (string nativeLogLine in capturedNativeLogs)
            {
                if (string.IsNullOrWhiteSpace(nativeLogLine))
                {
                    continue;
                }

                // Keep the console glanceable: preserve the other lines and
                // extract the TP5 stage diagnostics for command-window review.
                if (nativeLogLine.Contains("TP5 Tile Duplication:", StringComparison.OrdinalIgnoreCase))
                {
                    duplicationLine = nativeLogLine;
                    continue;
                }

                if (nativeLogLine.Contains("TP5 Tile Ranges:", StringComparison.OrdinalIgnoreCase))
                {
                    tileRangesLine = nativeLogLine;
                    continue;
                }

                // This marker has no colon, unlike the other two, so any line containing the
                // phrase matches.
                if (nativeLogLine.Contains("TP5 Stage Timings", StringComparison.OrdinalIgnoreCase))
                {
                    stageTimingsLine = nativeLogLine;
                    continue;
                }

                summary.Add(nativeLogLine);
            }

            // Append the TP5 diagnostics at the tail so they are the last lines shown.
            if (!string.IsNullOrWhiteSpace(duplicationLine))
            {
                summary.Add(duplicationLine!);
            }

            if (!string.IsNullOrWhiteSpace(tileRangesLine))
            {
                summary.Add(tileRangesLine!);
            }

            if (!string.IsNullOrWhiteSpace(stageTimingsLine))
            {
                summary.Add(stageTimingsLine!);
            }

            return summary;
        }

        /// <summary>
        /// Takes a copy of the native buffer. Full returns it unfiltered, and the focused packages
        /// keep only the lines ShouldKeepNativeLog accepts, in their original order.
        /// </summary>
        private static List<string> CaptureNativeLogs(TelemetryPackage telemetryPackage)
        {
            List<string> captured = NativeLogBridge.CollectNativeLogBufferSnapshot();
            if (telemetryPackage == TelemetryPackage.Full)
            {
                return captured;
            }

            var filtered = new List<string>();
            foreach (string line in captured)
            {
                if (ShouldKeepNativeLog(telemetryPackage, line))
                {
                    filtered.Add(line);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Blank lines are always dropped and panic lines always kept. All other tests are
        /// case-insensitive substring checks, so "cull" also matches a line containing "Culling",
        /// and "O1" matches any text containing o1.
        /// </summary>
        private static bool ShouldKeepNativeLog(TelemetryPackage telemetryPackage, string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            if (line.Contains("[panic]", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return telemetryPackage switch
            {
                TelemetryPackage.Tp5Focused =>
                    line.Contains("TP5", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("shared-surface debug", StringComparison.OrdinalIgnoreCase),
                TelemetryPackage.O1Focused =>
                    line.Contains("O1", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("proxy", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("cull", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("shared-surface debug", StringComparison.OrdinalIgnoreCase),
                _ => true
            };
        }

        /// <summary>
        /// Writes the full report and returns its path. The Latest Frame Snapshot and flag values
        /// are read at write time, after the camera-restoring redraw in the finally block. The
        /// rolling averages come from the snapshots taken earlier.
        /// </summary>
        private static string WriteBenchmarkLog(
            GpuRenderer renderer,
            int measuredFrames,
            double elapsedSeconds,
            double commandFps,
            double commandFrameMs,
            MotionProfile profile,
            TelemetryPackage telemetryPackage,
            MotionParameters parameters,
            GpuRenderer.ContinuousPerfSnapshot snapshot,
            SplatConduit.ConduitPerfSnapshot conduitSnapshot,
            IReadOnlyList<string> capturedNativeLogs,
            bool autoEnabledNativeSharedSurface)
        {
            // Reports go to Krill/benchmarks under the user's local application data folder.
            // CreateDirectory does nothing if the folder already exists.
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Krill",
                "benchmarks");
            Directory.CreateDirectory(logDir);

            // Invariant culture keeps the file name digits the same whatever the system locale.
            // The name has one-second resolution.
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string logPath = Path.Combine(logDir, $"krilltest-{timestamp}.log");
            // Load details of the last sidecar import, written to the Renderer Flags section.
            // Empty paths and details print n/a, as does a timestamp equal to DateTime.MinValue.
            SogSidecarStore.SidecarLoadTelemetry lastSidecarTelemetry = SogSidecarStore.GetLastLoadTelemetry();

            // Numbers are formatted with invariant culture so decimal separators stay the same
            // across locales. P2 turns a rate of 0.5 into "50.00 %". Averages that need samples,
            // and last-frame timings for stages that did not run, print n/a instead of a number.
            var lines = new List<string>
            {
                "KrillTest Benchmark",
                $"Timestamp: {DateTime.Now:O}",
                $"Total splats: {renderer.SplatCount}",
                $"Motion profile: {profile}",
                $"Telemetry package: {telemetryPackage}",
                $"TP5 shared-surface auto-enabled: {autoEnabledNativeSharedSurface}",
                "",
                "Scripted Test Summary",
                $"Measured redraw frames: {measuredFrames}",
                "Elapsed seconds: " + elapsedSeconds.ToString("F4", CultureInfo.InvariantCulture),
                "Command FPS: " + commandFps.ToString("F4", CultureInfo.InvariantCulture),
                "Command ms/frame: " + commandFrameMs.ToString("F4", CultureInfo.InvariantCulture),
                $"Orbit frames: {parameters.OrbitFrames}",
                $"Pan frames: {parameters.PanFrames}",
                $"Dolly frames: {parameters.DollyFrames}",
                "Orbit deg/frame: " + parameters.OrbitDegreesPerFrame.ToString("F3", CultureInfo.InvariantCulture),
                "Pan amplitude ratio: " + parameters.PanAmplitudeRatio.ToString("F4", CultureInfo.InvariantCulture),
                "Dolly amplitude ratio: " + parameters.DollyAmplitudeRatio.ToString("F4", CultureInfo.InvariantCulture),
                "",
                "Continuous Renderer Window",
                $"Samples: {snapshot.SampleCount}/{snapshot.WindowSize}",
                "Average frame ms: " + snapshot.AverageFrameMs.ToString("F4", CultureInfo.InvariantCulture),
                "Average FPS: " + snapshot.AverageFps.ToString("F4", CultureInfo.InvariantCulture),
                "Average visible splats: " + snapshot.AverageVisibleSplats.ToString("F2", CultureInfo.InvariantCulture),
                "Average sort input splats: " + snapshot.AverageSortInputSplats.ToString("F2", CultureInfo.InvariantCulture),
                $"Sort input metric estimated: {!GpuRenderer.UseVisibleCountReadback}",
                "Cull executed rate: " + snapshot.CullExecutedRate.ToString("P2", CultureInfo.InvariantCulture),
                "Sort executed rate: " + snapshot.SortExecutedRate.ToString("P2", CultureInfo.InvariantCulture),
                "Draw executed rate: " + snapshot.DrawExecutedRate.ToString("P2", CultureInfo.InvariantCulture),
                "Visible readback rate: " + snapshot.VisibleReadbackRate.ToString("P2", CultureInfo.InvariantCulture),
                "Visible sample readback rate: " + snapshot.VisibleSampleReadbackRate.ToString("P2", CultureInfo.InvariantCulture),
                "Average GPU cull ms (executed): " + snapshot.AverageGpuCullMsExecuted.ToString("F4", CultureInfo.InvariantCulture),
                "Average GPU sort ms (executed): " + snapshot.AverageGpuSortMsExecuted.ToString("F4", CultureInfo.InvariantCulture),
                "Average GPU draw ms (executed): " + snapshot.AverageGpuDrawMsExecuted.ToString("F4", CultureInfo.InvariantCulture),
                "Average GPU total ms/frame: " + snapshot.AverageGpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average CPU residual ms/frame: " + snapshot.AverageCpuResidualMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy GPU total ms/frame: " + snapshot.AverageProxyGpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average GPU total including proxy ms/frame: " + snapshot.AverageGpuTotalIncludingProxyMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average CPU residual including proxy ms/frame: " + snapshot.AverageCpuResidualIncludingProxyMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy index build CPU ms/frame: " + snapshot.AverageProxyIndexBuildCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy index upload CPU ms/frame: " + snapshot.AverageProxyIndexUploadCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy index upload bytes/frame: " + snapshot.AverageProxyIndexUploadBytesPerFrame.ToString("F2", CultureInfo.InvariantCulture),
                "Average proxy clear CPU ms/frame: " + snapshot.AverageProxyClearCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy index-compute CPU ms/frame: " + snapshot.AverageProxyIndexComputeCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy bin CPU ms/frame: " + snapshot.AverageProxyBinCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy compose CPU ms/frame: " + snapshot.AverageProxyComposeCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy scoring CPU ms/frame: " + snapshot.AverageProxyScoringCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy projection CPU ms/frame: " + snapshot.AverageProxyProjectionCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy selection CPU ms/frame: " + snapshot.AverageProxySelectionCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy confidence-reject cells/frame: " + (snapshot.ProxyComposeStatsSampleCount > 0 ? snapshot.AverageProxyComposeConfidenceRejectCellsPerFrame.ToString("F2", CultureInfo.InvariantCulture) : "n/a"),
                $"Proxy confidence stats samples: {snapshot.ProxyComposeStatsSampleCount}",
                "Average proxy selection-clamp hits/frame: " + snapshot.AverageProxySelectionClampHitsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy clear GPU ms/frame: " + snapshot.AverageProxyClearGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy index-compute GPU ms/frame: " + snapshot.AverageProxyIndexComputeGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy bin GPU ms/frame: " + snapshot.AverageProxyBinGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average proxy compose GPU ms/frame: " + snapshot.AverageProxyComposeGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra capture GPU ms/frame: " + snapshot.AverageO1RhinoDepthCaptureGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra hzb-copy GPU ms/frame: " + snapshot.AverageO1HzbCopyGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra hzb-reduce GPU ms/frame: " + snapshot.AverageO1HzbReduceGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra depth-grid GPU ms/frame: " + snapshot.AverageO1DepthGridBuildGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra chunk-eval GPU ms/frame: " + snapshot.AverageO1ChunkOcclusionComputeGpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average O1 infra GPU total ms/frame: " + snapshot.AverageO1InfraGpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sync-wait CPU total ms/frame: " + snapshot.AverageSyncWaitCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sync-wait CPU buffer-readback ms/frame: " + snapshot.AverageSyncWaitBufferReadbackCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sync-wait CPU ReadPixels ms/frame: " + snapshot.AverageSyncWaitReadPixelsCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sync-wait CPU query ms/frame: " + snapshot.AverageSyncWaitQueryCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sync-wait CPU texture-readback ms/frame: " + snapshot.AverageSyncWaitTextureReadbackCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average main draw setup CPU ms/frame: " + snapshot.AverageMainDrawSetupCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average main draw submit CPU ms/frame: " + snapshot.AverageMainDrawSubmitCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average full render CPU total ms/frame: " + snapshot.AverageRenderCpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average cull submit CPU ms/frame: " + snapshot.AverageCullSubmitCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sort submit CPU ms/frame: " + snapshot.AverageSortSubmitCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average cull CPU total ms/frame: " + snapshot.AverageCullCpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average sort CPU total ms/frame: " + snapshot.AverageSortCpuTotalMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average render overhead CPU ms/frame: " + snapshot.AverageRenderOverheadCpuMsPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage macro drop/frame: " + snapshot.AverageStageMacroDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage micro sub-pixel drop/frame: " + snapshot.AverageStageMicroSubPixelDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage micro significance drop/frame: " + snapshot.AverageStageMicroPreSortSignificanceDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage micro tiny-alpha drop/frame: " + snapshot.AverageStageMicroTinyAlphaDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage vertex drop/frame: " + snapshot.AverageStageVertexDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage fragment drop/frame: " + snapshot.AverageStageFragmentDropPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average stage proxy-confidence reject/frame: " + snapshot.AverageStageProxyConfidenceRejectPerFrame.ToString("F4", CultureInfo.InvariantCulture),
                "Average conduit PreDrawObjects CPU ms/call: " + conduitSnapshot.AveragePreDrawObjectsCpuMs.ToString("F4", CultureInfo.InvariantCulture),
                "Average conduit SplatComposite CPU ms/call: " + conduitSnapshot.AverageSplatCompositeCpuMs.ToString("F4", CultureInfo.InvariantCulture),
                "Average conduit DrawOverlay CPU ms/call: " + conduitSnapshot.AverageDrawOverlayCpuMs.ToString("F4", CultureInfo.InvariantCulture),
                "Average conduit RenderSplats CPU ms/call: " + conduitSnapshot.AverageRenderSplatsCpuMs.ToString("F4", CultureInfo.InvariantCulture),
                $"Conduit samples (pre/composite/overlay/render-splats): {conduitSnapshot.PreDrawSampleCount}/{conduitSnapshot.SplatCompositeSampleCount}/{conduitSnapshot.DrawOverlaySampleCount}/{conduitSnapshot.RenderSplatsSampleCount}",
                $"Proxy index prep samples: {snapshot.ProxyIndexPrepSampleCount}",
                "Proxy index cache-hit rate: " + (snapshot.ProxyIndexPrepSampleCount > 0 ? snapshot.ProxyIndexCacheHitRate.ToString("P2", CultureInfo.InvariantCulture) : "n/a"),
                "",
                "Latest Frame Snapshot (Transient)",
                $"Last frame cull executed: {renderer.LastFrameCullExecuted}",
                $"Last frame sort executed: {renderer.LastFrameSortExecuted}",
                $"Last frame draw executed: {renderer.LastFrameDrawExecuted}",
                $"Last frame sort required: {renderer.LastFrameSortRequired}",
                $"Last frame sort input splats: {renderer.LastFrameSortInputCount}",
                $"Last frame radix passes: {renderer.LastFrameRadixPassCount}",
                $"Last frame sort budget target: {renderer.LastFrameSortBudgetTarget}",
                "Last frame LOD factor: " + renderer.LastFrameLodFactor.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame SS cull limit px: " + renderer.LastFrameScreenSpaceCullLimit.ToString("F3", CultureInfo.InvariantCulture),
                "Last frame alpha cut: " + renderer.LastFrameAlphaDiscardThreshold.ToString("F4", CultureInfo.InvariantCulture),
                $"Last frame cull reason counters valid: {renderer.LastFrameCullReasonCountersValid}",
                $"Last frame engine flags: 0x{renderer.LastFrameFlags:X8}",
                "Last frame cull reasons (in/visible/chunk/lod/behind/clip/cutter/ss/sig/tiny/frustum/budget/vtx/frag): " +
                    (renderer.LastFrameCullReasonCountersValid
                    ? $"{renderer.LastFrameCullProcessedCount}/{renderer.LastFrameCullVisibleCountFromReasons}/{renderer.LastFrameCullDroppedChunkSelectionCount}/{renderer.LastFrameCullDroppedLodCount}/{renderer.LastFrameCullDroppedBehindCameraCount}/{renderer.LastFrameCullDroppedClippingPlaneCount}/{renderer.LastFrameCullDroppedCutterCount}/{renderer.LastFrameCullDroppedScreenSpaceCount}/{renderer.LastFrameCullDroppedPreSortSignificanceCount}/{renderer.LastFrameCullDroppedTinyAlphaCount}/{renderer.LastFrameCullDroppedFrustumCount}/{renderer.LastFrameCullDroppedDeterministicBudgetCount}/{renderer.LastFrameCullDroppedVertexOpacityCount}/{renderer.LastFrameCullDroppedFragmentAlphaCount}"
                    : "n/a"),
                "Last frame stage-attribution (macro/micro-ss/micro-sig/micro-tiny/vertex/fragment/proxy-conf): " +
                    (renderer.LastFrameCullReasonCountersValid
                    ? $"{renderer.LastFrameStageMacroDropCount}/{renderer.LastFrameStageMicroSubPixelDropCount}/{renderer.LastFrameStageMicroPreSortSignificanceDropCount}/{renderer.LastFrameStageMicroTinyAlphaDropCount}/{renderer.LastFrameStageVertexDropCount}/{renderer.LastFrameStageFragmentDropCount}/{renderer.LastFrameStageProxyConfidenceRejectCount}"
                    : "n/a"),
                "Last frame GPU cull ms: " + (renderer.LastFrameCullExecuted
                    ? renderer.LastGpuCullTimeMs.ToString("F4", CultureInfo.InvariantCulture)
                    : "n/a"),
                "Last frame GPU sort ms: " + (renderer.LastFrameSortExecuted
                    ? renderer.LastGpuSortTimeMs.ToString("F4", CultureInfo.InvariantCulture)
                    : "n/a"),
                "Last frame GPU draw ms: " + (renderer.LastFrameDrawExecuted
                    ? renderer.LastGpuDrawTimeMs.ToString("F4", CultureInfo.InvariantCulture)
                    : "n/a"),
                "Last frame main draw setup CPU ms: " + renderer.LastFrameMainDrawSetupCpuTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame main draw submit CPU ms: " + renderer.LastFrameMainDrawSubmitCpuTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame full render CPU total ms: " + renderer.LastFrameRenderCpuTotalTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame cull submit CPU ms: " + renderer.LastFrameCullSubmitCpuTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame sort submit CPU ms: " + renderer.LastFrameSortSubmitCpuTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame cull CPU total ms: " + renderer.LastFrameCullCpuTotalTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame sort CPU total ms: " + renderer.LastFrameSortCpuTotalTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "Last frame render overhead CPU ms: " + renderer.LastFrameRenderOverheadCpuTimeMs.ToString("F4", CultureInfo.InvariantCulture),
                "",
                "Renderer Flags",
                $"Deterministic budget toggle: {GpuRenderer.UseDeterministicSortBudget}",
                $"Hard sort-input budget: {GpuRenderer.UseHardSortInputBudget}",
                $"Hard sort-input target: {GpuRenderer.HardSortInputBudgetTarget}",
                $"SOG sidecar format version: {SogSidecarStore.CurrentSidecarVersion}",
                "SOG sidecar schema id: " + SogSidecarStore.CurrentSchemaIdHex,
                "Last import source: " + SogSidecarStore.GetLoadSourceLabel(lastSidecarTelemetry.Source),
                "Last import source path: " + (string.IsNullOrWhiteSpace(lastSidecarTelemetry.SourcePlyPath) ? "n/a" : lastSidecarTelemetry.SourcePlyPath),
                "Last import sidecar path: " + (string.IsNullOrWhiteSpace(lastSidecarTelemetry.SidecarPath) ? "n/a" : lastSidecarTelemetry.SidecarPath),
                $"Last import splat count: {lastSidecarTelemetry.SplatCount}",
                "Last import detail: " + (string.IsNullOrWhiteSpace(lastSidecarTelemetry.Detail) ? "n/a" : lastSidecarTelemetry.Detail),
                "Last import timestamp UTC: " + (lastSidecarTelemetry.TimestampUtc == DateTime.MinValue
                    ? "n/a"
                    : lastSidecarTelemetry.TimestampUtc.ToString("O", CultureInfo.InvariantCulture)),
                $"Visible readback enabled: {GpuRenderer.UseVisibleCountReadback}",
                $"Low-freq visible sampling: {GpuRenderer.UseLowFrequencyVisibleCountSampling}",
                $"Visible sample interval frames: {GpuRenderer.LowFrequencyVisibleCountSamplingIntervalFrames}",
                "Last sampled visible splats: " + (renderer.HasSampledVisibleCount ? renderer.LastSampledVisibleCount.ToString("N0", CultureInfo.InvariantCulture) : "n/a"),
                $"Screen-space culling enabled: {GpuRenderer.UseScreenSpaceCulling}",
                "Screen-space base/floor px: " + SplatConduit.ScreenSpaceCullLimit.ToString("F3", CultureInfo.InvariantCulture) + " / " + GpuRenderer.ComputeSubPixelCullFloorPx.ToString("F3", CultureInfo.InvariantCulture),
                $"Screen-space legacy boosts: {GpuRenderer.UseLegacySubPixelAdaptiveBoosts} (opA {GpuRenderer.LegacySubPixelOpacityThresholdA.ToString("F3", CultureInfo.InvariantCulture)}/+{GpuRenderer.LegacySubPixelOpacityBoostA.ToString("F3", CultureInfo.InvariantCulture)}px, opB {GpuRenderer.LegacySubPixelOpacityThresholdB.ToString("F3", CultureInfo.InvariantCulture)}/+{GpuRenderer.LegacySubPixelOpacityBoostB.ToString("F3", CultureInfo.InvariantCulture)}px, far {GpuRenderer.LegacySubPixelFarDepthThresholdMm.ToString("F0", CultureInfo.InvariantCulture)}mm/+{GpuRenderer.LegacySubPixelFarDepthBoost.ToString("F3", CultureInfo.InvariantCulture)}px)",
                $"Screen-space tiny-alpha guard: {GpuRenderer.UseTinyAlphaSubPixelGuard} (threshold {GpuRenderer.TinyAlphaSubPixelThreshold.ToString("F4", CultureInfo.InvariantCulture)}, max-radius {GpuRenderer.TinyAlphaSubPixelMaxRadiusPx.ToString("F2", CultureInfo.InvariantCulture)}px)",
                "Screen-space opacity weight floor/exponent: " + GpuRenderer.ComputeOpacityWeightFloor.ToString("F3", CultureInfo.InvariantCulture) + " / " + GpuRenderer.ComputeOpacityWeightExponent.ToString("F3", CultureInfo.InvariantCulture),
                $"Pre-sort significance gate: {GpuRenderer.UsePreSortSignificanceGate} (min-area {GpuRenderer.PreSortMinSignificantAreaPx2.ToString("F3", CultureInfo.InvariantCulture)} px^2)",
                "Vertex opacity discard threshold: " + GpuRenderer.VertexOpacityDiscardThreshold.ToString("F4", CultureInfo.InvariantCulture),
                "Vertex min footprint px (inert since WS5 mip filter): " + GpuRenderer.MinSplatFootprintPx.ToString("F2", CultureInfo.InvariantCulture),
                "Vertex quad sigma max: " + GpuRenderer.QuadSigmaMax.ToString("F2", CultureInfo.InvariantCulture) + " (large=" + GpuRenderer.QuadSigmaMaxLarge.ToString("F2", CultureInfo.InvariantCulture) + " @ " + GpuRenderer.QuadSigmaLargeThresholdPx.ToString("F1", CultureInfo.InvariantCulture) + "px)",
                "Base alpha discard threshold: " + SplatConduit.BaseAlphaDiscardThreshold.ToString("F4", CultureInfo.InvariantCulture),
                $"Cull reason counters debug toggle: {GpuRenderer.UseCullReasonCounters}",
                $"Smart culling enabled: {GpuRenderer.UseSmartCulling}",
                $"Debug cull mode: {GpuRenderer.DebugCullMode}"
            };

            // The native section, with its blank separator and heading, is added only when lines
            // were captured.
            if (capturedNativeLogs.Count > 0)
            {
                lines.Add("");
                lines.Add("Captured Native Logs");
                lines.AddRange(capturedNativeLogs);
            }

            // Writes the lines as text, one per line.
            File.WriteAllLines(logPath, lines);
            return logPath;
        }
    }
}
