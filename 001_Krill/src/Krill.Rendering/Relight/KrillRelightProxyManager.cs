using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Clipping;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Domain;
using Krill.Rendering.Volumes;
using Rhino;
using Rhino.Geometry;

namespace Krill.Rendering.Relight;

/// <summary>
/// Keeps one relight proxy mesh for each splat object of a single document. The meshes are built on
/// a background worker from queued requests. Per-instance transforms and clipped variants are then
/// sent into KrillRelightState.PendingUploads. Refresh, RefreshInstances and the change handler all
/// return early until Start has set running.
/// </summary>
public static class KrillRelightProxyManager
{
	/// <summary>
	/// Guards Proxies, Variants and the start/stop fields. Uploads are enqueued outside this lock.
	/// </summary>
	private static readonly object SyncRoot = new object();

	private static readonly Dictionary<Guid, ProxyRecord> Proxies = new Dictionary<Guid, ProxyRecord>();

	private static readonly Dictionary<(Guid, Guid), VariantRecord> Variants = new Dictionary<(Guid, Guid), VariantRecord>();

	private static readonly ConcurrentQueue<ProxyRequest> PendingRequests = new ConcurrentQueue<ProxyRequest>();

	/// <summary>
	/// Holds 1 while a worker task is draining PendingRequests and 0 otherwise. It is switched only
	/// through Interlocked, so at most one worker runs.
	/// </summary>
	private static int workerActive;

	private static CancellationTokenSource cancellation;

	/// <summary>
	/// Volatile so the worker thread and UI callbacks see Stop without taking the lock.
	/// </summary>
	private static volatile bool running;

	/// <summary>
	/// Runtime serial of the document passed to Start. Events, refreshes and finished builds for
	/// any other document are ignored.
	/// </summary>
	private static uint docSerial;

	private sealed class ProxyRecord
	{
		/// <summary>
		/// SplatCount, LeafCount and LeafOrderVersion together form the fingerprint that Refresh
		/// compares to decide whether the proxy must be rebuilt.
		/// </summary>
		public int SplatCount;

		public int LeafCount;

		public int LeafOrderVersion;

		/// <summary>
		/// Set when the record is created and cleared once a build finishes, whether it succeeded
		/// or failed.
		/// </summary>
		public bool IsDirty;

		public bool HasGeometry;

		/// <summary>
		/// Hash of the last base-group transform list uploaded. 0 means none yet, and HashFloats
		/// never returns 0, so the next RefreshInstances always uploads.
		/// </summary>
		public int InstanceHash;

		public float[] Positions;

		public uint[] Indices;

		/// <summary>
		/// Counts successful builds. It is mixed into each variant's config hash, so a rebuilt
		/// proxy mesh forces its clipped variants to be recut.
		/// </summary>
		public int UploadCount;
	}

	private sealed class VariantRecord
	{
		/// <summary>
		/// 0 means the variant was never clipped, which is why RefreshClippedVariant turns a
		/// computed 0 into 1.
		/// </summary>
		public int ConfigHash;

		public VolumeClipping.ClipResult BuildResult;

		/// <summary>
		/// True from the moment a clipped mesh for this variant's group key is enqueued until a
		/// geometry-less payload replaces it.
		/// </summary>
		public bool IsPublished;

		public int InstanceHash;
	}

	private sealed class ProxyRequest
	{
		public required Guid Id { get; init; }

		public required string Label { get; init; }

		/// <summary>
		/// Holds the object's splat array as it was when queued; the worker builds from this
		/// reference.
		/// </summary>
		public required SplatData[] Splats { get; init; }

		public required int LeafCount { get; init; }

		/// <summary>
		/// Checked on the UI thread after the build, so instance refresh only runs when the active
		/// document is still the one that queued it.
		/// </summary>
		public required uint DocSerial { get; init; }
	}

	public static void Start(RhinoDoc doc)
	{
		if (doc == null)
		{
			return;
		}
		// A second Start while running returns before subscribing the handlers again.
		lock (SyncRoot)
		{
			if (running)
			{
				return;
			}
			running = true;
			docSerial = doc.RuntimeSerialNumber;
			cancellation = new CancellationTokenSource();
		}
		// Handlers are attached to the given document's manager only, so Stop must receive the
		// same document to detach them.
		SplatObjectManager forDoc = SplatObjectManager.ForDoc(doc);
		forDoc.ObjectAdded += OnSplatObjectChanged;
		forDoc.ObjectRemoved += OnSplatObjectChanged;
		forDoc.ObjectUpdated += OnSplatObjectChanged;
		Refresh(doc);
		KrillLogger.Info(StringTable.GetText542());
	}

	public static void Stop(RhinoDoc doc)
	{
		lock (SyncRoot)
		{
			if (!running)
			{
				return;
			}
			running = false;
			// Cancelling ends the worker loop between requests and is passed into the generator.
			// The queue is emptied and running is false, so the worker's finally block does not
			// restart it.
			cancellation?.Cancel();
			cancellation = null;
			Proxies.Clear();
			Variants.Clear();
			while (PendingRequests.TryDequeue(out var _))
			{
			}
		}
		if (doc != null)
		{
			SplatObjectManager splatObjectManager = SplatObjectManager.ForDoc(doc);
			splatObjectManager.ObjectAdded -= OnSplatObjectChanged;
			splatObjectManager.ObjectRemoved -= OnSplatObjectChanged;
			splatObjectManager.ObjectUpdated -= OnSplatObjectChanged;
		}
		KrillLogger.Info(StringTable.GetText543());
	}

	private static void OnSplatObjectChanged(object? sender, SplatObjectEventArgs? args)
	{
		if (!running)
		{
			return;
		}
		// Falls back to the active document when the sender is not a SplatObjectManager. The
		// serial check still rejects documents other than the one Start received.
		RhinoDoc rhinoDoc = (sender as SplatObjectManager)?.Doc ?? RhinoDoc.ActiveDoc;
		if (rhinoDoc != null && rhinoDoc.RuntimeSerialNumber == docSerial)
		{
			Refresh(rhinoDoc);
		}
	}

	/// <summary>
	/// Brings the proxy records in line with the document's live splat objects. Unchanged objects
	/// are skipped; new or changed ones get a fresh dirty record and a build request. Records for
	/// objects no longer present are dropped, with a geometry-less payload sent for their group.
	/// The method then wakes the worker and republishes instance transforms.
	/// </summary>
	public static void Refresh(RhinoDoc? doc)
	{
		if (!running || doc == null || doc.RuntimeSerialNumber != docSerial)
		{
			return;
		}
		SplatObjectManager splatObjectManager = SplatObjectManager.ForDoc(doc);
		HashSet<Guid> liveIds = new HashSet<Guid>();
		foreach (SplatObject splatObject in splatObjectManager.GetAllObjects())
		{
			// Deleted or empty objects stay out of liveIds, so any existing proxy for them is
			// removed below.
			if (splatObject == null || splatObject.IsDeleted || splatObject.SplatData == null || splatObject.SplatData.Length == 0)
			{
				continue;
			}
			liveIds.Add(splatObject.Id);
			int effectiveLeafCount = splatObject.EffectiveLeafCount;
			lock (SyncRoot)
			{
				// Stop may run while this loop iterates. Returning here avoids recreating records
				// after Stop cleared them.
				if (!running)
				{
					return;
				}
				if (Proxies.TryGetValue(splatObject.Id, out var existing) && existing.SplatCount == splatObject.SplatData.Length && existing.LeafCount == effectiveLeafCount && existing.LeafOrderVersion == splatObject.LeafOrderVersion)
				{
					continue;
				}
				Dictionary<Guid, ProxyRecord> proxies = Proxies;
				Guid id = splatObject.Id;
				// A replacement record has HasGeometry false, so RefreshInstances skips this
				// object until the new build lands, even if an older mesh existed.
				ProxyRecord record = new ProxyRecord();
				record.SplatCount = splatObject.SplatData.Length;
				record.LeafCount = effectiveLeafCount;
				record.LeafOrderVersion = splatObject.LeafOrderVersion;
				record.IsDirty = true;
				proxies[id] = record;
			}
			PendingRequests.Enqueue(new ProxyRequest
			{
				Id = splatObject.Id,
				Label = splatObject.DisplayName,
				Splats = splatObject.SplatData,
				LeafCount = effectiveLeafCount,
				DocSerial = doc.RuntimeSerialNumber
			});
		}
		List<Guid> removed = null;
		lock (SyncRoot)
		{
			// Keys are collected first because Proxies cannot be modified while its keys are being
			// enumerated.
			foreach (Guid key in Proxies.Keys)
			{
				if (!liveIds.Contains(key))
				{
					(removed ?? (removed = new List<Guid>())).Add(key);
				}
			}
			if (removed != null)
			{
				foreach (Guid item in removed)
				{
					Proxies.Remove(item);
				}
			}
		}
		if (removed != null)
		{
			foreach (Guid removedId in removed)
			{
				KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
				{
					Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
					GroupKey = removedId,
					Label = StringTable.GetText544()
				});
			}
		}
		EnsureWorker();
		RefreshInstances(doc);
	}

	private static void EnsureWorker()
	{
		// Only the caller that flips workerActive from 0 to 1 starts a task. Every other caller
		// returns and relies on the running worker to drain the queue.
		if (PendingRequests.IsEmpty || Interlocked.CompareExchange(ref workerActive, 1, 0) != 0)
		{
			return;
		}
		CancellationToken token = cancellation?.Token ?? CancellationToken.None;
		Task.Run(delegate
		{
			try
			{
				while (!token.IsCancellationRequested && PendingRequests.TryDequeue(out var request))
				{
					BuildProxy(request, token);
				}
			}
			finally
			{
				// The flag is cleared before the queue is rechecked. A request enqueued after the
				// last TryDequeue, while the flag was still 1, therefore still gets a worker.
				Interlocked.Exchange(ref workerActive, 0);
				if (!PendingRequests.IsEmpty && running)
				{
					EnsureWorker();
				}
			}
		});
	}

	private static void BuildProxy(ProxyRequest request, CancellationToken token)
	{
		KrillRelightProxyResult krillRelightProxyResult = KrillRelightProxyGenerator.Generate(request.Splats, request.LeafCount, null, token);
		// Stop may have cleared state during generation. In that case the result is discarded
		// without enqueuing anything.
		if (!running)
		{
			return;
		}
		if (!krillRelightProxyResult.Success)
		{
			KrillLogger.Warn(StringTable.GetText545() + request.Label + StringTable.GetString89() + krillRelightProxyResult.Error);
			lock (SyncRoot)
			{
				if (Proxies.TryGetValue(request.Id, out var failed))
				{
					// Only IsDirty is cleared and HasGeometry stays false. The object gets no
					// instances until a later Refresh sees a changed fingerprint and queues it
					// again.
					failed.IsDirty = false;
				}
			}
			return;
		}
		string countFormat = StringTable.GetString319();
		string sizeFormat = StringTable.GetString199();
		string timeFormat = StringTable.GetString321();
		KrillLogger.Info($"{StringTable.GetText546()}{request.Label}{StringTable.GetString89()}{krillRelightProxyResult.TriangleCount.ToString(countFormat)}{StringTable.GetText547()}{krillRelightProxyResult.SplatsUsed.ToString(countFormat)}{StringTable.GetText548()}{krillRelightProxyResult.SplatsTotal.ToString(countFormat)}{StringTable.GetText549()}{krillRelightProxyResult.GridDimX}{StringTable.GetText550()}{krillRelightProxyResult.GridDimY}{StringTable.GetText550()}{krillRelightProxyResult.GridDimZ}{StringTable.GetText551()}{krillRelightProxyResult.VoxelSize.ToString(sizeFormat)}{StringTable.GetString142()}{StringTable.GetText552()}{krillRelightProxyResult.ErosionDistance.ToString(sizeFormat)}{StringTable.GetString142()}{StringTable.GetText553()}{krillRelightProxyResult.DepositMs.ToString(timeFormat)}{StringTable.GetText554()}{krillRelightProxyResult.BlurMs.ToString(timeFormat)}{StringTable.GetText555()}{krillRelightProxyResult.ErodeMs.ToString(timeFormat)}{StringTable.GetText556()}{StringTable.GetText557()}{krillRelightProxyResult.MarchMs.ToString(timeFormat)}{StringTable.GetText558()}{krillRelightProxyResult.ComponentsMs.ToString(timeFormat)}{StringTable.GetText559()}{krillRelightProxyResult.TotalMs.ToString(timeFormat)}{StringTable.GetText560()}");
		// The base mesh is published under the splat object's id. Its instance transforms follow
		// separately from RefreshInstances.
		KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
		{
			Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
			GroupKey = request.Id,
			Positions = krillRelightProxyResult.Positions,
			Indices = krillRelightProxyResult.Indices,
			LocalAabbMin = krillRelightProxyResult.LocalAabbMin,
			LocalAabbMax = krillRelightProxyResult.LocalAabbMax,
			BuildMs = krillRelightProxyResult.TotalMs,
			Label = request.Label
		});
		lock (SyncRoot)
		{
			if (Proxies.TryGetValue(request.Id, out var record))
			{
				record.IsDirty = false;
				record.HasGeometry = true;
				// Resetting this to 0 makes the next RefreshInstances re-send this group's
				// transforms, even if they match the previous upload.
				record.InstanceHash = 0;
				record.Positions = krillRelightProxyResult.Positions;
				record.Indices = krillRelightProxyResult.Indices;
				record.UploadCount++;
			}
		}
		// Instance refresh touches the document and its views, so it is marshalled to the UI
		// thread. By then the active document may differ, hence the serial check.
		RhinoApp.InvokeOnUiThread(new Action(delegate
		{
			RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
			if (running && activeDoc != null && activeDoc.RuntimeSerialNumber == request.DocSerial)
			{
				RefreshInstances(activeDoc);
				activeDoc.Views.Redraw();
			}
		}));
	}

	/// <summary>
	/// Rebuilds each proxy's instance transform list and the clipped variants for the current
	/// scene. Each visible entry resolves to a splat object with built geometry. Entries touched by
	/// clipping volumes go to RefreshClippedVariant; the others add a 16-float matrix to their
	/// object's base list. A base list is uploaded only when its hash changed or a variant forced
	/// it.
	/// </summary>
	public static void RefreshInstances(RhinoDoc? doc)
	{
		if (!running || doc == null)
		{
			return;
		}
		SceneGraphCache sceneCache = KrillPlugin.GetSceneCache(doc);
		KrillBlockEditState editState = KrillPlugin.GetEditState(doc);
		if (sceneCache == null || editState == null)
		{
			return;
		}
		IReadOnlyList<IRefSubmitEntry> entries = sceneCache.GetOrRebuild();
		IReadOnlyDictionary<Guid, int> viewportIndexMap = KrillViewportIndexMap.Build(doc);
		Guid activeViewportId = doc.Views.ActiveView?.ActiveViewportID ?? Guid.Empty;
		SplatObjectManager splatObjectManager = SplatObjectManager.ForDoc(doc);
		Dictionary<Guid, List<float>> baseTransforms = new Dictionary<Guid, List<float>>();
		HashSet<(Guid, Guid)> liveVariants = new HashSet<(Guid, Guid)>();
		HashSet<Guid> forcedUploads = new HashSet<Guid>();
		foreach (IRefSubmitEntry entry in entries)
		{
			// The entry is matched by its proxy object id first, and by splat id only when that
			// fails and the splat id is set.
			SplatObject splatObject = splatObjectManager.GetObjectByProxyId(entry.ProxyObjectId);
			if (splatObject == null && entry.SplatId != Guid.Empty)
			{
				splatObject = splatObjectManager.GetObject(entry.SplatId);
			}
			if (splatObject == null || splatObject.IsDeleted)
			{
				continue;
			}
			float[] positions;
			uint[] indices;
			int uploadCount;
			// The arrays are copied out under the lock, so clipping uses the geometry current at
			// this moment even if a build finishes meanwhile.
			lock (SyncRoot)
			{
				if (!Proxies.TryGetValue(splatObject.Id, out var record) || !record.HasGeometry)
				{
					continue;
				}
				positions = record.Positions;
				indices = record.Indices;
				uploadCount = record.UploadCount;
			}
			if (!KrillRenderGate.IsVisible(entry, activeViewportId, doc, editState, viewportIndexMap, out var _))
			{
				continue;
			}
			Transform transform = entry.WorldXform * splatObject.InDefTransform;
			List<VolumeClipping.PreparedVolume> volumes = VolumeClipping.CollectVolumesForEntry(doc, entry, splatObject, viewportIndexMap);
			// An entry with volumes but null geometry arrays falls through and is instanced
			// unclipped.
			if (volumes.Count > 0 && positions != null && indices != null)
			{
				RefreshClippedVariant(splatObject, entry, transform, volumes, positions, indices, uploadCount, baseTransforms, liveVariants, forcedUploads);
				continue;
			}
			if (!baseTransforms.TryGetValue(splatObject.Id, out var transforms))
			{
				transforms = new List<float>(16);
				baseTransforms[splatObject.Id] = transforms;
			}
			AppendTransform(transforms, in transform);
		}
		// Pruning needs liveVariants from the whole entry list, so it runs only after the loop.
		PruneVariants(liveVariants);
		List<(Guid, float[])> uploads = null;
		lock (SyncRoot)
		{
			foreach (KeyValuePair<Guid, ProxyRecord> proxy in Proxies)
			{
				if (!proxy.Value.HasGeometry)
				{
					continue;
				}
				List<float> collected;
				// A proxy with geometry but no unclipped instance gets an empty array, whose hash
				// is the nonzero seed. The first such pass therefore uploads an empty list, and
				// later passes stay silent while nothing changes.
				float[] instanceTransforms = (baseTransforms.TryGetValue(proxy.Key, out collected) ? collected.ToArray() : Array.Empty<float>());
				int instanceHash = HashFloats(instanceTransforms);
				if (forcedUploads.Contains(proxy.Key) || instanceHash != proxy.Value.InstanceHash)
				{
					proxy.Value.InstanceHash = instanceHash;
					(uploads ?? (uploads = new List<(Guid, float[])>())).Add((proxy.Key, instanceTransforms));
				}
			}
		}
		if (uploads == null)
		{
			return;
		}
		// InstanceHash was already updated under the lock, so each change is enqueued once.
		foreach (var upload in uploads)
		{
			var (key, transforms) = upload;
			KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupInstancesPayload
			{
				Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
				GroupKey = key,
				Transforms = transforms
			});
		}
	}

	/// <summary>
	/// Maintains the clipped copy of one proxy for one scene entry, keyed by the splat id and the
	/// entry's leaf id, and reclips only when the config hash changes. A Full result returns the
	/// instance to the base group. Partial publishes the clipped mesh under its own group key with
	/// one transform. Any other result adds the instance nowhere and retracts a previously
	/// published variant.
	/// </summary>
	private static void RefreshClippedVariant(SplatObject splatObject, IRefSubmitEntry entry, Transform transform, List<VolumeClipping.PreparedVolume> volumes, float[] positions, uint[] indices, int uploadCount, Dictionary<Guid, List<float>> baseTransforms, HashSet<(Guid, Guid)> liveVariants, HashSet<Guid> forcedUploads)
	{
		var variantKey = (splatObject.Id, entry.LeafIRefId);
		liveVariants.Add(variantKey);
		// Example: a volume hash of 5 and uploadCount 2 give (5*397)^2 = 1987. That value is then
		// multiplied by 397 and xored with the transform hash, so new volumes, a rebuilt proxy or
		// a moved instance each change the result.
		int configHash = (VolumeClipping.ComputeHash(volumes) * 397) ^ uploadCount;
		configHash = (configHash * 397) ^ HashTransform(in transform);
		if (configHash == 0)
		{
			configHash = 1;
		}
		VariantRecord variant;
		lock (SyncRoot)
		{
			if (!Variants.TryGetValue(variantKey, out variant))
			{
				variant = new VariantRecord();
				Variants[variantKey] = variant;
			}
		}
		Guid groupKey = VariantGroupKey(splatObject.Id, entry.LeafIRefId);
		// A new record holds 0, which the remap above makes unmatchable, so a variant is always
		// clipped on first sight.
		if (variant.ConfigHash != configHash)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			VolumeClipping.ClipResult result = VolumeClipping.ClipMesh(positions, indices, transform, volumes, out var clippedPositions, out var clippedIndices, out var localAabbMin, out var localAabbMax);
			stopwatch.Stop();
			variant.ConfigHash = configHash;
			variant.BuildResult = result;
			// Zeroing makes the Partial branch below re-send the single transform after every
			// recut.
			variant.InstanceHash = 0;
			if (result == VolumeClipping.ClipResult.Partial)
			{
				string countFormat = StringTable.GetString319();
				KrillLogger.Info($"{StringTable.GetText561()}{splatObject.DisplayName}{StringTable.GetString89()}{(clippedIndices.Length / 3).ToString(countFormat)}{StringTable.GetText548()}{(indices.Length / 3).ToString(countFormat)}{StringTable.GetText562()}{StringTable.GetText563()}{volumes.Count}{StringTable.GetText564()}{stopwatch.Elapsed.TotalMilliseconds.ToString(StringTable.GetString321())}{StringTable.GetText565()}");
				KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
				{
					Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
					GroupKey = groupKey,
					Positions = clippedPositions,
					Indices = clippedIndices,
					LocalAabbMin = localAabbMin,
					LocalAabbMax = localAabbMax,
					BuildMs = stopwatch.Elapsed.TotalMilliseconds,
					Label = splatObject.DisplayName + StringTable.GetText566()
				});
				variant.IsPublished = true;
			}
			else if (variant.IsPublished)
			{
				KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
				{
					Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
					GroupKey = groupKey,
					Label = StringTable.GetText567()
				});
				variant.IsPublished = false;
			}
		}
		// Only a Full result puts this instance in the base list. Any other result forces the base
		// group's transforms to be re-sent on this pass, even when their hash matches.
		if (variant.BuildResult != VolumeClipping.ClipResult.Full)
		{
			forcedUploads.Add(splatObject.Id);
		}
		switch (variant.BuildResult)
		{
		case VolumeClipping.ClipResult.Full:
			if (!baseTransforms.TryGetValue(splatObject.Id, out var transforms))
			{
				transforms = new List<float>(16);
				baseTransforms[splatObject.Id] = transforms;
			}
			AppendTransform(transforms, in transform);
			break;
		case VolumeClipping.ClipResult.Partial:
		{
			// Each partial variant is its own group with exactly one instance, so this list holds
			// one 16-float matrix.
			List<float> list = new List<float>(16);
			AppendTransform(list, in transform);
			float[] array = list.ToArray();
			int instanceHash = HashFloats(array);
			if (instanceHash != variant.InstanceHash)
			{
				variant.InstanceHash = instanceHash;
				KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupInstancesPayload
				{
					Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
					GroupKey = groupKey,
					Transforms = array
				});
			}
			break;
		}
		}
	}

	/// <summary>
	/// Removes variants whose key was not produced in the current pass. Keys are gathered and
	/// removed under the lock. Payloads are enqueued afterwards, and only for variants that had
	/// published a clipped mesh.
	/// </summary>
	private static void PruneVariants(HashSet<(Guid, Guid)> liveVariants)
	{
		List<((Guid, Guid) Key, bool WasActive)> list = null;
		lock (SyncRoot)
		{
			foreach (KeyValuePair<(Guid, Guid), VariantRecord> item in Variants)
			{
				if (!liveVariants.Contains(item.Key))
				{
					(list ?? (list = new List<((Guid, Guid), bool)>())).Add((item.Key, item.Value.IsPublished));
				}
			}
			if (list != null)
			{
				foreach (var item2 in list)
				{
					var tuple = item2.Key;
					Variants.Remove(tuple);
				}
			}
		}
		if (list == null)
		{
			return;
		}
		foreach (var item3 in list)
		{
			var tuple2 = item3.Key;
			Guid splatId = tuple2.Item1;
			Guid leafId = tuple2.Item2;
			if (item3.WasActive)
			{
				KrillRelightState.PendingUploads.Enqueue(new KrillRelightState.MeshGroupPayload
				{
					Registry = KrillRelightState.MeshGroupRegistry.SplatProxy,
					GroupKey = VariantGroupKey(splatId, leafId),
					Label = StringTable.GetText567()
				});
			}
		}
	}

	/// <summary>
	/// The key is deterministic, so a splat and leaf pair maps to the same group in every pass and
	/// in PruneVariants.
	/// </summary>
	private static Guid VariantGroupKey(Guid splatId, Guid leafId)
	{
		return KrillVolumeComposition.CombineVolumeId(splatId, leafId, 225);
	}

	/// <summary>
	/// Writes the 16 floats column by column, M00, M10, M20, M30 first. Example: a translation by
	/// (5, 0, 0) puts 5 at index 12, taken from M03.
	/// </summary>
	internal static void AppendTransform(List<float> d, in Transform t)
	{
		d.Add((float)t.M00);
		d.Add((float)t.M10);
		d.Add((float)t.M20);
		d.Add((float)t.M30);
		d.Add((float)t.M01);
		d.Add((float)t.M11);
		d.Add((float)t.M21);
		d.Add((float)t.M31);
		d.Add((float)t.M02);
		d.Add((float)t.M12);
		d.Add((float)t.M22);
		d.Add((float)t.M32);
		d.Add((float)t.M03);
		d.Add((float)t.M13);
		d.Add((float)t.M23);
		d.Add((float)t.M33);
	}

	/// <summary>
	/// An FNV-1a style hash over the first three rows only, 12 entries taken row by row; the bottom
	/// row is not mixed in. Unlike HashFloats, it can return 0.
	/// </summary>
	internal static int HashTransform(in Transform t)
	{
		int hash = -2128831035;
		MixHash((double)t.M00, ref hash);
		MixHash((double)t.M01, ref hash);
		MixHash((double)t.M02, ref hash);
		MixHash((double)t.M03, ref hash);
		MixHash((double)t.M10, ref hash);
		MixHash((double)t.M11, ref hash);
		MixHash((double)t.M12, ref hash);
		MixHash((double)t.M13, ref hash);
		MixHash((double)t.M20, ref hash);
		MixHash((double)t.M21, ref hash);
		MixHash((double)t.M22, ref hash);
		MixHash((double)t.M23, ref hash);
		return hash;
	}

	/// <summary>
	/// An FNV-1a hash over the raw float bits, so -0f and 0f hash differently and an empty array
	/// returns the seed. A zero result becomes 1 because 0 marks "not yet uploaded" in the records.
	/// </summary>
	internal static int HashFloats(float[] d)
	{
		int num = -2128831035;
		for (int i = 0; i < d.Length; i++)
		{
			num = (num ^ BitConverter.SingleToInt32Bits(d[i])) * 16777619;
		}
		if (num != 0)
		{
			return num;
		}
		return 1;
	}

	private static void MixHash(double d, ref int hash)
	{
		// The value is narrowed to float before hashing, so differences below float precision
		// leave the hash unchanged.
		hash = (hash ^ BitConverter.SingleToInt32Bits((float)d)) * 16777619;
	}
}
