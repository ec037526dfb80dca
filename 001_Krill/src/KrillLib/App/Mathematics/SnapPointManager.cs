/*
 * Keeps a temporary point-cloud object and a foreground overlay on the splat points nearest the
 * cursor, so Rhino's point object snap can lock onto them during point picking. Mouse moves and a
 * 15 ms UI timer both lead to UpdateSnap, which casts the cursor's frustum line, picks a point
 * with FindPickPoint, gathers neighbours with CollectCandidates and publishes them with
 * ShowSnapCloud. A probe queued through IdleDispatcher returns as a SnapRequest that Tick passes
 * to ProcessRequest, which may turn a reported depth into a ray-length limit and re-pick. All
 * state is static and shared, and ClearSnapCloud resets it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Resources;
using Clipping;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using UITimer = Eto.Forms.UITimer;

namespace App.Mathematics;

internal static class SnapPointManager
{
	private const int HoverIdleMs = 40;

	private const double TimerIntervalSeconds = 0.015;

	private const int LineProjectionDebounceMs = 50;

	private const int SnapStableRedoMs = 250;

	private const int DragRedoPixels = 12;

	private const int CoarsePickCandidateCap = 2048;

	private const int RefinePickCandidateCap = 64;

	private const int RefinePickCandidateLimit = 50000;

	private const double StickyRadiusFactor = 0.6;

	private const double PickRadiusPixels = 15.0;

	private const double SmartPickNearMissMultiplier = 8.0;

	private const double FrustumRadiusFactorOfFocusDist = 0.5;

	private const bool DepthHintEnabled = true;

	private const double DepthHintMargin = 0.03;

	private const int StickyPixelTolerance = 30;

	private const int ProbeTimeoutMs = 500;

	private const int DepthHintPixelTolerance = 60;

	private const int DepthHintLifetimeMs = 1000;

	private const double MaxSnapScreenRadius = 200.0;

	internal const string SnapPointsKey = "Krill_SnapPoints";

	private static bool enabled = true;

	/// <summary>
	/// Id of the point-cloud object currently in the document; Guid.Empty means no snap is shown,
	/// and many checks key off that.
	/// </summary>
	private static Guid snapCloudId = Guid.Empty;

	private static SnapMouseCallback? mouseCallback;

	private static UITimer? timer;

	private static SnapPointDisplay? display;

	private static bool started;

	private static bool inExcludedCommand;

	private static readonly Stopwatch mouseMoveWatch = Stopwatch.StartNew();

	private static readonly Stopwatch snapWatch = Stopwatch.StartNew();

	private static readonly Stopwatch missWatch = new Stopwatch();

	/// <summary>
	/// RuntimeSerialNumber of the document holding snapCloudId, so replace, delete and near-snap
	/// tests act only on that document.
	/// </summary>
	private static uint snapCloudDocSerial;

	private static Point3d snapPoint;

	/// <summary>
	/// World-space radius of the shown cloud; zero disables the near-snap and sticky distance
	/// checks.
	/// </summary>
	private static double snapRadius;

	private static int mouseX;

	private static int mouseY;

	/// <summary>
	/// Cursor position of the last pick; int.MinValue is a sentinel no real cursor matches, so Tick
	/// picks again after ResetLastPick.
	/// </summary>
	private static int lastPickX = int.MinValue;

	private static int lastPickY = int.MinValue;

	private static RhinoView? mouseView;

	private static bool hasMouse;

	/// <summary>
	/// Set while an IdleDispatcher probe is outstanding, so only one is queued at a time;
	/// UpdateSnap drops it after 500 ms without an answer.
	/// </summary>
	private static bool probePending;

	private static RhinoView? probeView;

	private static int probeX;

	private static int probeY;

	private static readonly Stopwatch probeWatch = new Stopwatch();

	private static SnapRequest pendingRequest;

	/// <summary>
	/// QueueRequest writes pendingRequest before raising this volatile flag, and ProcessRequest
	/// reads the request only after Tick has seen the flag set.
	/// </summary>
	private static volatile bool requestPending;

	/// <summary>
	/// Ray-length limit from the last depth probe, reused by UpdateSnap for 1 s within 60 pixels of
	/// the probe position.
	/// </summary>
	private static double? depthLimit;

	private static int depthLimitX;

	private static int depthLimitY;

	private static readonly Stopwatch depthLimitWatch = new Stopwatch();

	/// <summary>
	/// Furthest distance along the cursor ray of any shown candidate; ProcessRequest re-picks when
	/// this exceeds a probed limit.
	/// </summary>
	private static double snapDepth;

	/// <summary>
	/// True when the last pick found nothing; with missWatch it suppresses repeat picks near a miss
	/// for 250 ms.
	/// </summary>
	private static bool lastPickMissed;

	public static bool Enabled
	{
		get
		{
			return enabled;
		}
		set
		{
			// Turning snapping off removes the cloud at once instead of waiting for the next Tick.
			enabled = value;
			if (!value)
			{
				ClearSnapCloud(RhinoDoc.ActiveDoc);
			}
		}
	}

	internal static void QueueRequest(SnapRequest request)
	{
		pendingRequest = request;
		requestPending = true;
	}

	/// <summary>
	/// Guid.Empty is excluded so an unset id is never reported as the snap cloud.
	/// </summary>
	public static bool IsSnapCloudId(Guid id)
	{
		return id != Guid.Empty && id == snapCloudId;
	}

	/// <summary>
	/// A second call while started does nothing. Creates the mouse hook, overlay and 15 ms timer,
	/// then subscribes to command and document events that Stop unsubscribes.
	/// </summary>
	public static void Start()
	{
		if (started)
		{
			return;
		}
		started = true;
		mouseCallback = new SnapMouseCallback
		{
			Enabled = true
		};
		display = new SnapPointDisplay();
		timer = new UITimer
		{
			Interval = 0.015
		};
		timer.Elapsed += OnTimerElapsed;
		timer.Start();
		Command.BeginCommand += OnBeginCommand;
		Command.EndCommand += OnEndCommand;
		RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
		RhinoDoc.CloseDocument += OnCloseDocument;
		KrillLogger.Debug(StringTable.nA());
	}

	public static void Stop()
	{
		if (!started)
		{
			return;
		}
		started = false;
		Command.BeginCommand -= OnBeginCommand;
		Command.EndCommand -= OnEndCommand;
		RhinoDoc.BeginSaveDocument -= OnBeginSaveDocument;
		RhinoDoc.CloseDocument -= OnCloseDocument;
		if (timer != null)
		{
			timer.Stop();
			timer.Elapsed -= OnTimerElapsed;
			timer.Dispose();
			timer = null;
		}
		if (mouseCallback != null)
		{
			mouseCallback.Enabled = false;
			mouseCallback = null;
		}
		// Clears the cloud while display is still set, so the overlay is hidden too.
		ClearSnapCloud(RhinoDoc.ActiveDoc);
		display = null;
		KrillSplatIndexService.EvictWorldIndex();
	}

	private static void OnTimerElapsed(object? sender, EventArgs e)
	{
		// Exceptions from Tick are logged rather than thrown, so one failure doesn't escape into
		// the UI timer event.
		try
		{
			Tick();
		}
		catch (Exception ex)
		{
			KrillLogger.Warn(StringTable.na() + ex.Message);
		}
	}

	private static void OnBeginCommand(object? sender, CommandEventArgs e)
	{
		try
		{
			// Only the outermost command (InCommand 1 or less) sets the exclusion flag; nested
			// commands keep whatever it already is.
			if (RhinoApp.InCommand <= 1)
			{
				inExcludedCommand = string.Equals(e?.CommandEnglishName, StringTable.nB(), StringComparison.OrdinalIgnoreCase);
			}
			RhinoDoc doc = e?.Document ?? RhinoDoc.ActiveDoc;
			if (!IsSnapActive(doc, requireGetPoint: false))
			{
				return;
			}
			if (doc != null)
			{
				// Starts the world index build at command start; otherwise UpdateSnap requests it
				// and skips the pick while no index exists.
				KrillSplatIndexService.EnsureWorldIndexBuild(doc);
			}
		}
		catch (Exception ex)
		{
			KrillLogger.Warn(StringTable.nb() + ex.Message);
		}
	}

	private static void OnEndCommand(object? sender, CommandEventArgs e)
	{
		try
		{
			// Only the outermost command ending clears the exclusion flag and the cloud, so nested
			// commands keep the snap.
			if (RhinoApp.InCommand <= 1)
			{
				inExcludedCommand = false;
				ClearSnapCloud(e?.Document ?? RhinoDoc.ActiveDoc);
			}
		}
		catch (Exception ex)
		{
			KrillLogger.Warn(StringTable.nC() + ex.Message);
		}
	}

	private static void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs e)
	{
		try
		{
			// Removes the temporary cloud before saving so the helper object is not part of the
			// saved model.
			ClearSnapCloud((e as DocumentEventArgs)?.Document ?? RhinoDoc.ActiveDoc);
		}
		catch (Exception ex)
		{
			KrillLogger.Warn(StringTable.nc() + ex.Message);
		}
	}

	private static void OnCloseDocument(object? sender, DocumentEventArgs e)
	{
		// The document is closing, so the object isn't deleted; only the id, overlay and last pick
		// are dropped.
		snapCloudId = Guid.Empty;
		display?.Hide();
		ResetLastPick();
		KrillSplatIndexService.EvictWorldIndex();
	}

	/// <summary>
	/// Snapping runs only when enabled and started, inside a non-excluded command, optionally
	/// during a GetPoint, with no splat selection active, and with object snap on and its Point
	/// mode set.
	/// </summary>
	private static bool IsSnapActive(RhinoDoc? doc, bool requireGetPoint = true)
	{
		if (!enabled || !started)
		{
			return false;
		}
		if (RhinoApp.InCommand <= 0)
		{
			return false;
		}
		if (inExcludedCommand)
		{
			return false;
		}
		if (requireGetPoint)
		{
			RhinoDoc? document = doc ?? RhinoDoc.ActiveDoc;
			if (document == null || !document.InGetPoint)
			{
				return false;
			}
		}
		if (SplatSelectionManager.IsActive())
		{
			return false;
		}
		if (!Rhino.ApplicationSettings.ModelAidSettings.Osnap || (Rhino.ApplicationSettings.ModelAidSettings.OsnapModes & Rhino.ApplicationSettings.OsnapModes.Point) == 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Unlike ClearSnapCloud, which returns early when no cloud exists, this also forgets the depth
	/// hint and any queued request in that case.
	/// </summary>
	public static void Reset()
	{
		ClearSnapCloud(RhinoDoc.ActiveDoc);
		ResetLastPick();
		depthLimit = null;
		requestPending = false;
	}

	private static void Tick()
	{
		if (!enabled || !started)
		{
			return;
		}
		// Outside any command, all pending work is dropped and a leftover cloud is removed.
		if (RhinoApp.InCommand <= 0)
		{
			inExcludedCommand = false;
			requestPending = false;
			probePending = false;
			if (snapCloudId != Guid.Empty)
			{
				ClearSnapCloud(RhinoDoc.ActiveDoc);
			}
			return;
		}
		if (!IsSnapActive(mouseView?.Document ?? RhinoDoc.ActiveDoc))
		{
			return;
		}
		// A queued probe answer takes priority and uses up the whole tick.
		if (requestPending)
		{
			requestPending = false;
			ProcessRequest();
			return;
		}
		if (!hasMouse || mouseView == null)
		{
			return;
		}
		// Waits for 40 ms without mouse movement, then re-picks only if the cursor moved since the
		// last pick; this catches picks UpdateSnap skipped during motion because of its 50 ms rate
		// limit.
		if (mouseMoveWatch.Elapsed.TotalMilliseconds < 40.0)
		{
			return;
		}
		if (mouseX == lastPickX && mouseY == lastPickY)
		{
			return;
		}
		UpdateSnap(mouseView, mouseX, mouseY);
	}

	private static void HandleMouseMove(RhinoView view, int x, int y)
	{
		if (IsSnapActive(view.Document))
		{
			UpdateSnap(view, x, y);
		}
	}

	private static void UpdateSnap(RhinoView view, int x, int y)
	{
		RhinoDoc document = view.Document;
		if (document == null)
		{
			return;
		}
		// Without an index the build is started and this move is skipped; lastPick is unchanged,
		// so a later Tick retries.
		KrillSplatWorldIndex index = KrillSplatIndexService.TryGetWorldIndex(document);
		if (index == null)
		{
			KrillSplatIndexService.EnsureWorldIndexBuild(document);
			return;
		}
		RhinoViewport mainViewport = view.MainViewport;
		if (mainViewport == null)
		{
			return;
		}
		// Inside 60% of the shown snap's screen radius the current snap is kept, and lastPick is
		// updated so Tick doesn't retry here.
		if (IsNearCurrentSnap(document, mainViewport, x, y))
		{
			lastPickX = x;
			lastPickY = y;
			return;
		}
		// At most one new snap every 50 ms, measured from the last ShowSnapCloud.
		if (snapWatch.Elapsed.TotalMilliseconds < 50.0)
		{
			return;
		}
		if (!TryGetCursorLine(mainViewport, x, y, out var line))
		{
			return;
		}
		// After a miss, moves of 12 pixels or less within 250 ms are not tried again.
		if (lastPickMissed && missWatch.IsRunning && missWatch.Elapsed.TotalMilliseconds < 250.0 && Math.Abs(x - lastPickX) <= 12 && Math.Abs(y - lastPickY) <= 12)
		{
			return;
		}
		double? limit = null;
		// A depth limit from a recent probe applies only for 1 s and within
		// DepthHintPixelTolerance pixels of where it was probed.
		if (depthLimit.HasValue && depthLimitWatch.IsRunning && depthLimitWatch.Elapsed.TotalMilliseconds < 1000.0 && Math.Abs(x - depthLimitX) <= DepthHintPixelTolerance && Math.Abs(y - depthLimitY) <= DepthHintPixelTolerance)
		{
			limit = depthLimit;
		}
		PickAndShow(document, mainViewport, line, x, y, limit, sticky: false, index);
		// After the pick, asks IdleDispatcher for a depth probe here when allowed; one probe at a
		// time, abandoned after 500 ms so a lost reply doesn't block later probes.
		if (IdleDispatcher.CanPick())
		{
			if (probePending)
			{
				if (probeWatch.Elapsed.TotalMilliseconds > 500.0)
				{
					probePending = false;
				}
				return;
			}
			Guid viewportId = mainViewport.Id;
			if (viewportId != Guid.Empty && IdleDispatcher.QueueSnapProbe(viewportId, x, y))
			{
				probePending = true;
				probeView = view;
				probeX = x;
				probeY = y;
				probeWatch.Restart();
			}
		}
	}

	private static void ProcessRequest()
	{
		probePending = false;
		// The request answers the probe queued by UpdateSnap, so that probe's view and cursor
		// position are used, not the current mouse.
		RhinoView? view = probeView;
		if (view == null)
		{
			return;
		}
		RhinoDoc document = view.Document;
		if (document == null)
		{
			return;
		}
		KrillSplatWorldIndex index = KrillSplatIndexService.TryGetWorldIndex(document);
		if (index == null)
		{
			return;
		}
		int x = probeX;
		int y = probeY;
		RhinoViewport mainViewport = view.MainViewport;
		Line line;
		if (mainViewport == null || !TryGetCursorLine(mainViewport, x, y, out line))
		{
			return;
		}
		double? limit = null;
		// Kind 2 carries a depth as float bits; other kinds leave limit null.
		if (pendingRequest.Kind == 2)
		{
			float depth = BitConverter.UInt32BitsToSingle(pendingRequest.DepthBits);
			if (depth > 0f && float.IsFinite(depth))
			{
				Vector3d rayDirection = line.To - line.From;
				if (rayDirection.Unitize())
				{
					Vector3d cameraDirection = mainViewport.CameraDirection;
					if (cameraDirection.Unitize())
					{
						// Converts depth along the camera axis into length along the cursor ray by
						// dividing by the cosine between them, clamped to 0.1 so grazing rays give
						// at most ten times the depth. Example: depth 10, line start at depth 2,
						// cosine 0.5 gives (10 - 2) / 0.5 = 16, and the 3% margin makes the limit
						// 16.48.
						double cosine = Math.Max(rayDirection * cameraDirection, 0.1);
						double startDepth = (line.From - mainViewport.CameraLocation) * cameraDirection;
						double rayLength = (depth - startDepth) / cosine;
						if (rayLength > 0.0)
						{
							limit = rayLength * 1.03;
						}
					}
				}
			}
		}
		// The hint is stored even when null, so a probe without usable depth also replaces an
		// older limit.
		depthLimit = limit;
		depthLimitX = x;
		depthLimitY = y;
		depthLimitWatch.Restart();
		if (KrillLogger.IsDebugEnabled)
		{
			KrillLogger.Debug(string.Concat(StringTable.nD(), x, StringTable.GetString118(), y, StringTable.nd(), StringTable.nE(), limit.HasValue ? limit.Value.ToString(StringTable.nF()) : StringTable.ne(), StringTable.GetString153(), StringTable.nf(), snapDepth.ToString(StringTable.nF()), StringTable.nG(), lastPickMissed));
		}
		if (!limit.HasValue)
		{
			// With no usable depth, the cloud is cleared only if the cursor is still within 30
			// pixels of the probe, or no mouse position is known.
			if (snapCloudId != Guid.Empty && (!hasMouse || (Math.Abs(mouseX - x) <= 30 && Math.Abs(mouseY - y) <= 30)))
			{
				ClearSnapCloud(document);
				ResetLastPick();
			}
			return;
		}
		// The cursor moved more than 30 pixels since the probe, so the answer is stale;
		// ResetLastPick lets the next Tick pick at the new position.
		if (hasMouse && (Math.Abs(mouseX - x) > 30 || Math.Abs(mouseY - y) > 30))
		{
			ResetLastPick();
			return;
		}
		// Re-picks with the limit only when nothing is shown, the last pick missed, or the shown
		// candidates reach deeper than the probed limit; sticky skips the keep-current-snap check.
		bool noSnapOrMissed = snapCloudId == Guid.Empty || lastPickMissed;
		bool snapBeyondLimit = snapCloudId != Guid.Empty && snapDepth > limit.Value;
		if (noSnapOrMissed || snapBeyondLimit)
		{
			PickAndShow(document, mainViewport, line, x, y, limit, sticky: true, index);
		}
	}

	private static void PickAndShow(RhinoDoc document, RhinoViewport viewport, Line cursorLine, int x, int y, double? maxRayDepth, bool sticky, KrillSplatWorldIndex index)
	{
		double searchRadius;
		Point3d? pick = FindPickPoint(index, cursorLine, viewport, maxRayDepth, out searchRadius);
		bool usedFallback = false;
		// If the depth limit excludes every point, the pick is retried without it and the stored
		// hint is dropped.
		if (!pick.HasValue && maxRayDepth.HasValue)
		{
			usedFallback = true;
			depthLimit = null;
			pick = FindPickPoint(index, cursorLine, viewport, null, out searchRadius);
		}
		// Recorded before the result is checked, so hits and misses alike stop Tick from
		// re-picking at the same spot.
		lastPickX = x;
		lastPickY = y;
		lastPickMissed = !pick.HasValue;
		if (!pick.HasValue)
		{
			missWatch.Restart();
		}
		if (KrillLogger.IsDebugEnabled)
		{
			KrillLogger.Debug(string.Concat(StringTable.ng(), x, StringTable.GetString118(), y, StringTable.nd(), StringTable.nE(), maxRayDepth.HasValue ? maxRayDepth.Value.ToString(StringTable.nF()) : StringTable.mv(), StringTable.GetString153(), StringTable.nH(), usedFallback, StringTable.nh(), sticky, StringTable.GetString153(), StringTable.nI(), pick.HasValue ? (StringTable.GetText563() + pick.Value.X.ToString(StringTable.nF()) + StringTable.GetString118() + pick.Value.Y.ToString(StringTable.nF()) + StringTable.GetString118() + pick.Value.Z.ToString(StringTable.nF()) + StringTable.nJ() + searchRadius.ToString(StringTable.nj())) : StringTable.ni()));
		}
		if (!pick.HasValue)
		{
			return;
		}
		// A non-sticky pick within 60% of the snap radius of the current snap point leaves the
		// existing cloud unchanged.
		if (!sticky && snapCloudId != Guid.Empty && snapCloudDocSerial == document.RuntimeSerialNumber && snapRadius > 0.0 && pick.Value.DistanceTo(snapPoint) < snapRadius * 0.6)
		{
			return;
		}
		List<Point3d> list = CollectCandidates(index, cursorLine, pick.Value, searchRadius, out var radius);
		double displayRadius = radius;
		// With four or more candidates, the display radius is capped at twice the median distance
		// from the pick. Example: sorted squared distances 1, 4, 9, 16 give index 2, so 2 × √9 =
		// 6.
		if (list.Count >= 4)
		{
			double[] distancesSquared = new double[list.Count];
			for (int i = 0; i < list.Count; i++)
			{
				distancesSquared[i] = list[i].DistanceToSquared(pick.Value);
			}
			Array.Sort(distancesSquared);
			double medianDiameter = 2.0 * Math.Sqrt(distancesSquared[list.Count / 2]);
			// A tiny positive floor keeps a degenerate median from shrinking the radius to zero.
			if (medianDiameter > 2.3283064365386963E-10)
			{
				displayRadius = Math.Min(radius, medianDiameter);
			}
		}
		Vector3d rayDirection = cursorLine.To - cursorLine.From;
		// snapDepth becomes the furthest candidate along the ray, not the pick's own depth, so
		// ProcessRequest compares the deepest shown point with the probed limit.
		if (rayDirection.Unitize())
		{
			Point3d from = cursorLine.From;
			double maxDepth = 0.0;
			for (int i = 0; i < list.Count; i++)
			{
				double depth = (list[i] - from) * rayDirection;
				if (depth > maxDepth)
				{
					maxDepth = depth;
				}
			}
			snapDepth = maxDepth;
		}
		ShowSnapCloud(document, list, pick.Value, displayRadius);
	}

	/// <summary>
	/// Flips the frustum line when needed so it runs along the camera direction; depth tests
	/// elsewhere treat From as nearest the camera and project onto From→To.
	/// </summary>
	private static bool TryGetCursorLine(RhinoViewport viewport, int x, int y, out Line line)
	{
		if (!viewport.GetFrustumLine(x, y, out line))
		{
			return false;
		}
		Vector3d cameraDirection = viewport.CameraDirection;
		if ((line.To - line.From) * cameraDirection < 0.0)
		{
			line.Flip();
		}
		return true;
	}

	private static bool IsNearCurrentSnap(RhinoDoc document, RhinoViewport viewport, int x, int y)
	{
		if (snapCloudId == Guid.Empty || snapCloudDocSerial != document.RuntimeSerialNumber || snapRadius <= 0.0)
		{
			return false;
		}
		try
		{
			// Measures snapRadius in pixels by projecting the snap point and a point offset by
			// that radius along the camera's X axis, capped at 200; under 2 pixels the test is
			// off.
			Point2d center = viewport.WorldToClient(snapPoint);
			Point2d edge = viewport.WorldToClient(snapPoint + viewport.CameraX * snapRadius);
			double dx = center.X - edge.X;
			double dy = center.Y - edge.Y;
			double screenRadius = Math.Min(Math.Sqrt(dx * dx + dy * dy), 200.0);
			if (screenRadius < 2.0)
			{
				return false;
			}
			double cursorDx = (double)x - center.X;
			double cursorDy = (double)y - center.Y;
			return Math.Sqrt(cursorDx * cursorDx + cursorDy * cursorDy) < screenRadius * 0.6;
		}
		catch
		{
			// A failed projection counts as not near, so a fresh pick follows.
			return false;
		}
	}

	private static Point3d? FindPickPoint(KrillSplatWorldIndex index, Line cursorLine, RhinoViewport viewport, double? maxRayDepth, out double searchRadius)
	{
		Point3d origin;
		Vector3d direction;
		double maxProjection;
		double bestDistance;
		Point3d bestPoint;
		searchRadius = double.MaxValue;
		ReadOnlySpan<Point3d> coarseCentres = index.CoarseCentres;
		if (coarseCentres.Length == 0)
		{
			return null;
		}
		origin = cursorLine.From;
		direction = cursorLine.To - origin;
		double length = direction.Length;
		if (length <= 2.3283064365386963E-10)
		{
			return null;
		}
		direction /= length;
		bool parallel = viewport.IsParallelProjection;
		// Pick tolerance is 15 pixels in world units: a fixed width for parallel views, or in
		// perspective a slope that grows with depth. Example: tan(halfVertical) 0.5 and a
		// 600-pixel viewport give 0.5 × 2 × 15 / 600 = 0.025, so 2.5 units at depth 100.
		double toleranceSlope = 0.0;
		double parallelTolerance = 0.0;
		if (parallel)
		{
			if (viewport.GetWorldToScreenScale(viewport.CameraLocation, out var scale) && scale > 2.3283064365386963E-10)
			{
				parallelTolerance = 15.0 / scale;
			}
		}
		else
		{
			viewport.GetCameraAngle(out _, out var halfVertical, out _);
			int height = Math.Max(1, viewport.Size.Height);
			toleranceSlope = Math.Tan(halfVertical) * 2.0 * 15.0 / (double)height;
		}
		int nearestIndex = -1;
		double nearestDistance = double.MaxValue;
		int hitIndex = -1;
		double hitDepth = double.MaxValue;
		double hitDistance = double.MaxValue;
		// Centres count only between the line start and the smaller of its length and maxRayDepth.
		double maxDepth = Math.Min(length, maxRayDepth ?? double.MaxValue);
		// One pass tracks both the centre closest to the ray and, among centres within tolerance,
		// the one nearest the camera.
		for (int i = 0; i < coarseCentres.Length; i++)
		{
			Vector3d offset = coarseCentres[i] - origin;
			double depth = offset * direction;
			if (depth < 0.0 || depth > maxDepth)
			{
				continue;
			}
			double distance = (offset - depth * direction).Length;
			if (distance < nearestDistance)
			{
				nearestDistance = distance;
				nearestIndex = i;
			}
			double tolerance = (parallel ? parallelTolerance : (depth * toleranceSlope));
			if (distance <= tolerance && depth < hitDepth)
			{
				hitDepth = depth;
				hitIndex = i;
				hitDistance = distance;
			}
		}
		// With no centre within tolerance, a second pass widens it to three times the closest ray
		// distance and again takes the nearest in depth.
		if (hitIndex < 0 && nearestIndex >= 0)
		{
			double relaxedTolerance = Math.Max(nearestDistance * 3.0, 2.3283064365386963E-10);
			for (int j = 0; j < coarseCentres.Length; j++)
			{
				Vector3d offset = coarseCentres[j] - origin;
				double depth = offset * direction;
				if (depth >= 0.0 && depth <= maxDepth)
				{
					double distance = (offset - depth * direction).Length;
					if (distance <= relaxedTolerance && depth < hitDepth)
					{
						hitDepth = depth;
						hitIndex = j;
						hitDistance = distance;
					}
				}
			}
		}
		Point3d pick;
		double pickDistance;
		if (hitIndex >= 0)
		{
			pick = coarseCentres[hitIndex];
			pickDistance = hitDistance;
		}
		else
		{
			if (nearestIndex < 0)
			{
				return null;
			}
			pick = coarseCentres[nearestIndex];
			pickDistance = nearestDistance;
		}
		double pickDepth = (pick - origin) * direction;
		double pickTolerance = (parallel ? parallelTolerance : (Math.Max(pickDepth, 1E-06) * toleranceSlope));
		// Rejects a pick farther than eight times the tolerance at its depth from the ray, so a
		// cursor over empty space yields no snap.
		if (pickDistance > Math.Max(pickTolerance, 1E-06) * 8.0)
		{
			return null;
		}
		// Refines the coarse pick inside a sphere of three times its ray distance, limited to 0.75
		// of that radius beyond its depth, to the point closest to the ray; searchRadius returns
		// that closest distance.
		double sphereRadius = Math.Max(pickDistance * 3.0, 1E-06);
		double sphereDepth = (pick - origin) * direction;
		maxProjection = Math.Min(sphereDepth + sphereRadius * 0.75, maxDepth);
		bestPoint = pick;
		bestDistance = pickDistance;
		index.SearchSphere(pick, sphereRadius, point =>
		{
			Vector3d offset = point - origin;
			double depth = offset * direction;
			if (depth < 0.0 || depth > maxProjection)
			{
				return true;
			}
			double distance = (offset - depth * direction).Length;
			if (distance < bestDistance)
			{
				bestDistance = distance;
				bestPoint = point;
			}
			return true;
		});
		searchRadius = bestDistance;
		return bestPoint;
	}

	private static List<Point3d> CollectCandidates(KrillSplatWorldIndex index, Line frustumLine, Point3d pickPoint, double crudeNearest, out double actualRadius)
	{
		// Starts at three times the pick's ray distance, floored at 1E-06, and makes up to three
		// searches, growing the radius fourfold until at least 64 points are found. Example: a
		// distance of 0.01 tries radii 0.03, 0.12 and 0.48.
		actualRadius = Math.Max(crudeNearest * 3.0, 1E-06);
		List<Point3d> samples = new List<Point3d>();
		Point3d lineStart = frustumLine.From;
		Vector3d lineDirection = frustumLine.To - lineStart;
		lineDirection.Unitize();
		double pickDepth = (pickPoint - lineStart) * lineDirection;
		for (int i = 0; i < 3; i++)
		{
			samples.Clear();
			double maxAlong = pickDepth + actualRadius * 0.5;
			index.SearchSphere(pickPoint, actualRadius, point =>
			{
				// Points more than half the radius beyond the pick along the line are skipped; the
				// search stops once 50000 are gathered.
				if ((point - lineStart) * lineDirection > maxAlong)
				{
					return true;
				}
				samples.Add(point);
				return samples.Count < 50000;
			});
			if (samples.Count >= 64)
			{
				break;
			}
			actualRadius *= 4.0;
		}
		// Keeps the 2048 points closest to the cursor line.
		if (samples.Count > 2048)
		{
			samples = samples.OrderBy(point => frustumLine.DistanceTo(point, true)).Take(2048).ToList();
		}
		// An empty result still returns the pick point, so callers always get at least one
		// candidate.
		if (samples.Count == 0)
		{
			samples.Add(pickPoint);
		}
		return samples;
	}

	private static void ShowSnapCloud(RhinoDoc document, List<Point3d> candidates, Point3d snapPointValue, double searchRadius)
	{
		PointCloud pointCloud = new PointCloud();
		foreach (Point3d candidate in candidates)
		{
			pointCloud.Add(candidate);
		}
		// Undo recording is off and the Modified flag is restored afterwards, so adding or
		// replacing the helper object leaves no undo step and doesn't mark the document changed.
		bool undoRecordingEnabled = document.UndoRecordingEnabled;
		bool modified = document.Modified;
		document.UndoRecordingEnabled = false;
		try
		{
			bool replaced = false;
			// Replaces the existing object in place when it still exists in this document;
			// otherwise a new one is added with a transparent colour and the wireframe override.
			if (snapCloudId != Guid.Empty && snapCloudDocSerial == document.RuntimeSerialNumber && document.Objects.FindId(snapCloudId) != null)
			{
				replaced = document.Objects.Replace(snapCloudId, pointCloud);
			}
			if (!replaced)
			{
				ObjectAttributes obj = new ObjectAttributes
				{
					Name = StringTable.nK(),
					ObjectColor = System.Drawing.Color.Transparent,
					ColorSource = ObjectColorSource.ColorFromObject
				};
				CutterVisibilityHelper.ApplyWireframeOverride(obj);
				Guid guid = document.Objects.AddPointCloud(pointCloud, obj);
				// If adding fails, the snap state and overlay are left as they were.
				if (guid == Guid.Empty)
				{
					return;
				}
				snapCloudId = guid;
				snapCloudDocSerial = document.RuntimeSerialNumber;
			}
		}
		finally
		{
			document.UndoRecordingEnabled = undoRecordingEnabled;
			document.Modified = modified;
		}
		snapPoint = snapPointValue;
		snapRadius = searchRadius;
		snapWatch.Restart();
		SnapPointDisplay? snapPointDisplay = display;
		if (snapPointDisplay != null)
		{
			snapPointDisplay.Show(candidates, snapPointValue);
		}
	}

	private static void ClearSnapCloud(RhinoDoc? document)
	{
		// With no cloud, only the overlay is hidden; the depth hint and pending flags stay.
		if (snapCloudId == Guid.Empty)
		{
			display?.Hide();
			return;
		}
		try
		{
			// Deletes only in the document that holds the cloud; in any other case, or if deletion
			// throws, the state below is still reset.
			if (document != null && document.RuntimeSerialNumber == snapCloudDocSerial)
			{
				bool undoRecordingEnabled = document.UndoRecordingEnabled;
				bool modified = document.Modified;
				document.UndoRecordingEnabled = false;
				try
				{
					document.Objects.Delete(snapCloudId, quiet: true);
				}
				finally
				{
					document.UndoRecordingEnabled = undoRecordingEnabled;
					document.Modified = modified;
				}
			}
		}
		catch (Exception ex)
		{
			KrillLogger.Warn(StringTable.nk() + ex.Message);
		}
		snapCloudId = Guid.Empty;
		snapRadius = 0.0;
		probePending = false;
		requestPending = false;
		depthLimit = null;
		snapDepth = 0.0;
		display?.Hide();
		ResetLastPick();
	}

	private static void ResetLastPick()
	{
		lastPickX = int.MinValue;
		lastPickY = int.MinValue;
	}

	/// <summary>
	/// Records each mouse move's view, position and time for Tick, then tries an immediate snap
	/// update; exceptions are logged.
	/// </summary>
	private sealed class SnapMouseCallback : MouseCallback
	{
		protected override void OnMouseMove(MouseCallbackEventArgs e)
		{
			try
			{
				base.OnMouseMove(e);
				if (e?.View == null)
				{
					return;
				}
				mouseX = e.ViewportPoint.X;
				mouseY = e.ViewportPoint.Y;
				mouseView = e.View;
				hasMouse = true;
				mouseMoveWatch.Restart();
				HandleMouseMove(e.View, e.ViewportPoint.X, e.ViewportPoint.Y);
			}
			catch (Exception ex)
			{
				KrillLogger.Warn(StringTable.Yl() + ex.Message);
			}
		}
	}
}
