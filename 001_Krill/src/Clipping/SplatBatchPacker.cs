/*
 * Computes axis-aligned position and scale bounds for splat arrays and quantizes each splat into a
 * PackedSplatData slot through SplatPacker.Pack. It switches from a serial loop to Parallel.For or
 * Parallel.ForEach once an input reaches ParallelThreshold. Private worker classes hold the
 * arguments as fields so their methods can serve as parallel delegates, and each parallel body
 * writes only its own destination indices or its own 12-float bounds block, so no locking is
 * needed. Bounds are reset to sentinels, merged, then padded before packing, and every splat is
 * quantized against them unless a per-object or per-packet SplatQuantRange overrides them.
 */
using System.Collections.Concurrent;
using App.Resources;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering;

namespace Clipping;

internal static class SplatBatchPacker
{
	/// <summary>
	/// Per-chunk min/max scan used by ComputeBounds; chunk k covers splats from k*chunkSize up to
	/// the smaller of (k+1)*chunkSize and Length, and writes its results to block k of chunkBounds.
	/// </summary>
	private sealed class BoundsChunkWorker
	{
		public int chunkSize;

		public SplatData[] splats;

		/// <summary>
		/// Twelve floats per chunk: position min XYZ, position max XYZ, scale min XYZ, scale max
		/// XYZ; ComputeBounds reads them back at offsets 0, 3, 6 and 9.
		/// </summary>
		public float[] chunkBounds;

		internal void ComputeChunkBounds(int chunkIndex)
		{
			int start = chunkIndex * chunkSize;
			// The last chunk is clipped to the array end. With at least 262144 splats and at most
			// 64 chunks, chunkSize is at least 4096, so no chunk starts past the end.
			int end = Math.Min(start + chunkSize, splats.Length);
			// Sentinels start inverted so the first splat in the chunk sets both min and max.
			float minX = float.MaxValue;
			float minY = float.MaxValue;
			float minZ = float.MaxValue;
			float maxX = float.MinValue;
			float maxY = float.MinValue;
			float maxZ = float.MinValue;
			float minScaleX = float.MaxValue;
			float minScaleY = float.MaxValue;
			float minScaleZ = float.MaxValue;
			float maxScaleX = float.MinValue;
			float maxScaleY = float.MinValue;
			float maxScaleZ = float.MinValue;
			for (int i = start; i < end; i++)
			{
				ref SplatData splat = ref splats[i];
				if (splat.PositionX < minX)
				{
					minX = splat.PositionX;
				}
				if (splat.PositionX > maxX)
				{
					maxX = splat.PositionX;
				}
				if (splat.PositionY < minY)
				{
					minY = splat.PositionY;
				}
				if (splat.PositionY > maxY)
				{
					maxY = splat.PositionY;
				}
				if (splat.PositionZ < minZ)
				{
					minZ = splat.PositionZ;
				}
				if (splat.PositionZ > maxZ)
				{
					maxZ = splat.PositionZ;
				}
				if (splat.ScaleX < minScaleX)
				{
					minScaleX = splat.ScaleX;
				}
				if (splat.ScaleX > maxScaleX)
				{
					maxScaleX = splat.ScaleX;
				}
				if (splat.ScaleY < minScaleY)
				{
					minScaleY = splat.ScaleY;
				}
				if (splat.ScaleY > maxScaleY)
				{
					maxScaleY = splat.ScaleY;
				}
				if (splat.ScaleZ < minScaleZ)
				{
					minScaleZ = splat.ScaleZ;
				}
				if (splat.ScaleZ > maxScaleZ)
				{
					maxScaleZ = splat.ScaleZ;
				}
			}
			// Each chunk writes a disjoint 12-float block, so parallel iterations never touch the
			// same slots.
			int offset = chunkIndex * 12;
			chunkBounds[offset] = minX;
			chunkBounds[offset + 1] = minY;
			chunkBounds[offset + 2] = minZ;
			chunkBounds[offset + 3] = maxX;
			chunkBounds[offset + 4] = maxY;
			chunkBounds[offset + 5] = maxZ;
			chunkBounds[offset + 6] = minScaleX;
			chunkBounds[offset + 7] = minScaleY;
			chunkBounds[offset + 8] = minScaleZ;
			chunkBounds[offset + 9] = maxScaleX;
			chunkBounds[offset + 10] = maxScaleY;
			chunkBounds[offset + 11] = maxScaleZ;
		}
	}

	/// <summary>
	/// Parallel body for PackAll: output slot i takes splat i, so source and destination indices
	/// coincide.
	/// </summary>
	private sealed class PackChunkWorker
	{
		public PackedSplatData[] destination;

		public SplatData[] splats;

		public float[] posMin;

		public float[] posMax;

		public float[] scaleMin;

		public float[] scaleMax;

		/// <summary>
		/// Optional per-splat hidden flags indexed like splats; null means no splat is marked
		/// hidden.
		/// </summary>
		public bool[] hidden;

		/// <summary>
		/// Partitioner.Create supplies non-overlapping half-open ranges, so each destination slot
		/// is written by exactly one task.
		/// </summary>
		internal void PackChunk(global::System.Tuple<int, int> range)
		{
			for (int i = range.Item1; i < range.Item2; i++)
			{
				destination[i] = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
			}
		}
	}

	/// <summary>
	/// Parallel state for PackOrdered: output position i lands at destinationBase + i, while the
	/// splat and its hidden flag are looked up by source index.
	/// </summary>
	private sealed class OrderedPackWorker
	{
		public int[] order;

		public SplatData[] splats;

		public float[] posMin;

		public float[] posMax;

		public float[] scaleMin;

		public float[] scaleMax;

		public bool[] hidden;

		public PackedSplatData[] destination;

		/// <summary>
		/// Offset of this call's first slot inside a possibly shared destination array; PackObjects
		/// passes the running total of earlier objects' lengths.
		/// </summary>
		public int destinationBase;

		public bool applyGiantDrop;

		/// <summary>
		/// Gather form: order[i] names the source splat for output i, so with order {2, 0, 1}
		/// output 0 receives splat 2; the hidden flag follows the source splat, not the output
		/// slot.
		/// </summary>
		internal void PackOrderedChunk(global::System.Tuple<int, int> range)
		{
			for (int i = range.Item1; i < range.Item2; i++)
			{
				int source = order[i];
				ref SplatData splat = ref splats[source];
				PackedSplatData packed = SplatPacker.Pack(splat, posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[source]);
				destination[destinationBase + i] = (applyGiantDrop ? KrillPrecisionProbes.ApplyGiantDrop(in splat, packed) : packed);
			}
		}

		/// <summary>
		/// Source-order form used when no real permutation applies: source and output index are
		/// both i, shifted only by destinationBase.
		/// </summary>
		internal void PackChunkBySource(global::System.Tuple<int, int> range)
		{
			for (int i = range.Item1; i < range.Item2; i++)
			{
				ref SplatData splat = ref splats[i];
				PackedSplatData packed = SplatPacker.Pack(splat, posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
				destination[destinationBase + i] = (applyGiantDrop ? KrillPrecisionProbes.ApplyGiantDrop(in splat, packed) : packed);
			}
		}
	}

	/// <summary>
	/// Packs one packet of a PerObjectPacketPlan per call; packets are the unit that Parallel.For
	/// in PackPacketPlan hands out.
	/// </summary>
	private sealed class PerObjectRangeWorker
	{
		public PerObjectPacketPlan plan;

		public SplatQuantRange objectRange;

		public float[] posMin;

		public float[] posMax;

		public float[] scaleMin;

		public float[] scaleMax;

		public SplatData[] splats;

		/// <summary>
		/// Index in splats of the object's first splat; packet LocalStarts are relative to both
		/// this and destinationBase.
		/// </summary>
		public int sourceBase;

		public PackedSplatData[] destination;

		public int destinationBase;

		public bool[] hiddenFlags;

		internal void PackObject(int packetIndex)
		{
			// The quantization range falls back from the packet's own range to the object's range,
			// and when both are null, to the global padded bounds held in the worker.
			SplatQuantRange range = plan.Ranges[packetIndex] ?? objectRange;
			float[] packetPosMin = ((range != null) ? range.PosMin : posMin);
			float[] packetPosMax = ((range != null) ? range.PosMax : posMax);
			float[] packetScaleMin = ((range != null) ? range.ScaleMin : scaleMin);
			float[] packetScaleMax = ((range != null) ? range.ScaleMax : scaleMax);
			// LocalStarts is added to both bases, so a packet keeps the same relative position in
			// source and destination; PackRange reads hidden flags at the absolute source index.
			PackRange(splats, sourceBase + plan.LocalStarts[packetIndex], plan.Counts[packetIndex], destination, destinationBase + plan.LocalStarts[packetIndex], packetPosMin, packetPosMax, packetScaleMin, packetScaleMax, hiddenFlags);
		}
	}

	/// <summary>
	/// Parallel body for PackRangeParallel; ranges come from Partitioner.Create(start, end), so
	/// indices are absolute and identical in splats, hidden flags and destination.
	/// </summary>
	private sealed class RangePackWorker
	{
		public SplatData[] splats;

		public float[] posMin;

		public float[] posMax;

		public float[] scaleMin;

		public float[] scaleMax;

		public bool[] hiddenFlags;

		public PackedSplatData[] destination;

		public bool applyGiantDrop;

		internal void PackSpan(global::System.Tuple<int, int> range)
		{
			for (int i = range.Item1; i < range.Item2; i++)
			{
				PackedSplatData packed = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hiddenFlags != null && hiddenFlags[i]);
				destination[i] = (applyGiantDrop ? KrillPrecisionProbes.ApplyGiantDrop(in splats[i], packed) : packed);
			}
		}
	}

	/// <summary>
	/// 2^18 splats; inputs below this size, or for PackPacketPlan summed packet counts below it,
	/// are processed on the calling thread.
	/// </summary>
	internal const int ParallelThreshold = 262144;

	/// <summary>
	/// Fills the four 3-element arrays with raw, unpadded per-axis min and max; large inputs are
	/// split into one chunk per processor, capped at 64, then merged serially after Parallel.For
	/// returns.
	/// </summary>
	internal static void ComputeBounds(SplatData[] splats, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
	{
		BoundsChunkWorker worker = new BoundsChunkWorker();
		worker.splats = splats;
		if (worker.splats.Length < ParallelThreshold)
		{
			ComputeBoundsSerial(worker.splats, posMin, posMax, scaleMin, scaleMax);
			return;
		}
		int chunkCount = Math.Clamp(Environment.ProcessorCount, 1, 64);
		// Ceiling division, e.g. 1,000,000 splats on 8 processors gives (1,000,000 + 7) / 8 =
		// 125,000 splats per chunk.
		worker.chunkSize = (worker.splats.Length + chunkCount - 1) / chunkCount;
		worker.chunkBounds = new float[chunkCount * 12];
		Parallel.For(0, chunkCount, worker.ComputeChunkBounds);
		// Reset after the parallel pass so the merge below starts from sentinels; the caller's
		// arrays are not read before this point.
		ResetBounds(posMin, posMax, scaleMin, scaleMax);
		for (int chunk = 0; chunk < chunkCount; chunk++)
		{
			int offset = chunk * 12;
			for (int i = 0; i < 3; i++)
			{
				if (worker.chunkBounds[offset + i] < posMin[i])
				{
					posMin[i] = worker.chunkBounds[offset + i];
				}
				if (worker.chunkBounds[offset + 3 + i] > posMax[i])
				{
					posMax[i] = worker.chunkBounds[offset + 3 + i];
				}
				if (worker.chunkBounds[offset + 6 + i] < scaleMin[i])
				{
					scaleMin[i] = worker.chunkBounds[offset + 6 + i];
				}
				if (worker.chunkBounds[offset + 9 + i] > scaleMax[i])
				{
					scaleMax[i] = worker.chunkBounds[offset + 9 + i];
				}
			}
		}
	}

	/// <summary>
	/// Single-pass min/max over all splats; an empty array leaves every min at float.MaxValue and
	/// every max at float.MinValue.
	/// </summary>
	internal static void ComputeBoundsSerial(SplatData[] splats, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
	{
		ResetBounds(posMin, posMax, scaleMin, scaleMax);
		for (int i = 0; i < splats.Length; i++)
		{
			ref SplatData splat = ref splats[i];
			if (splat.PositionX < posMin[0])
			{
				posMin[0] = splat.PositionX;
			}
			if (splat.PositionX > posMax[0])
			{
				posMax[0] = splat.PositionX;
			}
			if (splat.PositionY < posMin[1])
			{
				posMin[1] = splat.PositionY;
			}
			if (splat.PositionY > posMax[1])
			{
				posMax[1] = splat.PositionY;
			}
			if (splat.PositionZ < posMin[2])
			{
				posMin[2] = splat.PositionZ;
			}
			if (splat.PositionZ > posMax[2])
			{
				posMax[2] = splat.PositionZ;
			}
			if (splat.ScaleX < scaleMin[0])
			{
				scaleMin[0] = splat.ScaleX;
			}
			if (splat.ScaleX > scaleMax[0])
			{
				scaleMax[0] = splat.ScaleX;
			}
			if (splat.ScaleY < scaleMin[1])
			{
				scaleMin[1] = splat.ScaleY;
			}
			if (splat.ScaleY > scaleMax[1])
			{
				scaleMax[1] = splat.ScaleY;
			}
			if (splat.ScaleZ < scaleMin[2])
			{
				scaleMin[2] = splat.ScaleZ;
			}
			if (splat.ScaleZ > scaleMax[2])
			{
				scaleMax[2] = splat.ScaleZ;
			}
		}
	}

	/// <summary>
	/// Packs splat i into destination[i] against one shared set of bounds; mismatched lengths throw
	/// ArgumentException before anything is written. GiantSplatDrop is not applied on this path.
	/// </summary>
	internal static void PackAll(SplatData[] splats, PackedSplatData[] destination, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hidden = null)
	{
		PackChunkWorker worker = new PackChunkWorker();
		worker.destination = destination;
		worker.splats = splats;
		worker.posMin = posMin;
		worker.posMax = posMax;
		worker.scaleMin = scaleMin;
		worker.scaleMax = scaleMax;
		worker.hidden = hidden;
		if (worker.destination.Length != worker.splats.Length)
		{
			throw new ArgumentException(StringTable.GetText414(), StringTable.GetString245());
		}
		if (worker.splats.Length < ParallelThreshold)
		{
			PackAllSerial(worker.splats, worker.destination, worker.posMin, worker.posMax, worker.scaleMin, worker.scaleMax, worker.hidden);
		}
		else
		{
			Parallel.ForEach(Partitioner.Create(0, worker.splats.Length), worker.PackChunk);
		}
	}

	/// <summary>
	/// Serial form with no length check; destination must be at least as long as splats.
	/// </summary>
	internal static void PackAllSerial(SplatData[] splats, PackedSplatData[] destination, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hidden = null)
	{
		for (int i = 0; i < splats.Length; i++)
		{
			destination[i] = SplatPacker.Pack(splats[i], posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[i]);
		}
	}

	/// <summary>
	/// Writes splats.Length results starting at destinationBase, following order when it is a
	/// non-identity permutation of matching length and source order otherwise. A hidden mask of the
	/// wrong length is dropped instead of being indexed.
	/// </summary>
	internal static void PackOrdered(SplatData[] splats, int[] order, PackedSplatData[] destination, int destinationBase, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hiddenBySource = null)
	{
		OrderedPackWorker worker = new OrderedPackWorker();
		worker.order = order;
		worker.splats = splats;
		worker.posMin = posMin;
		worker.posMax = posMax;
		worker.scaleMin = scaleMin;
		worker.scaleMax = scaleMax;
		worker.destination = destination;
		worker.destinationBase = destinationBase;
		// An identity order takes the source-order path; a null or mismatched order is ignored
		// rather than rejected.
		bool reordered = worker.order != null && worker.order.Length == worker.splats.Length && !SplatCopier.IsIdentityOrder(worker.order);
		int count = worker.splats.Length;
		// The probe flag is read once, so every splat in this call sees the same setting.
		worker.applyGiantDrop = KrillPrecisionProbes.GiantSplatDrop;
		worker.hidden = ((hiddenBySource != null && hiddenBySource.Length == worker.splats.Length) ? hiddenBySource : null);
		if (count < ParallelThreshold)
		{
			for (int i = 0; i < count; i++)
			{
				int source = (reordered ? worker.order[i] : i);
				ref SplatData splat = ref worker.splats[source];
				PackedSplatData packed = SplatPacker.Pack(splat, worker.posMin, worker.posMax, worker.scaleMin, worker.scaleMax, worker.hidden != null && worker.hidden[source]);
				worker.destination[worker.destinationBase + i] = (worker.applyGiantDrop ? KrillPrecisionProbes.ApplyGiantDrop(in splat, packed) : packed);
			}
			return;
		}
		// The worker method is chosen here so the per-element order lookup only happens when a
		// real permutation exists.
		if (reordered)
		{
			Parallel.ForEach(Partitioner.Create(0, count), worker.PackOrderedChunk);
			return;
		}
		Parallel.ForEach(Partitioner.Create(0, count), worker.PackChunkBySource);
	}

	/// <summary>
	/// Variant that applies order whenever its length matches, identity included, never marks
	/// splats hidden and does not apply GiantSplatDrop.
	/// </summary>
	internal static void PackOrderedSerial(SplatData[] splats, int[] order, PackedSplatData[] destination, int destinationBase, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
	{
		bool reordered = order != null && order.Length == splats.Length;
		for (int i = 0; i < splats.Length; i++)
		{
			SplatData splat = (reordered ? splats[order[i]] : splats[i]);
			destination[destinationBase + i] = SplatPacker.Pack(splat, posMin, posMax, scaleMin, scaleMax, false);
		}
	}

	/// <summary>
	/// Allocates fresh bounds, computes them over all splats, pads them, then packs every splat
	/// against that single range. The buffer needs no zeroing because PackAll writes every slot
	/// when the lengths match.
	/// </summary>
	internal static void PackWithBounds(SplatData[] splats, out float[] posMin, out float[] posMax, out float[] scaleMin, out float[] scaleMax, out PackedSplatData[] packed, bool[] mergedHidden = null)
	{
		posMin = new float[3];
		posMax = new float[3];
		scaleMin = new float[3];
		scaleMax = new float[3];
		ComputeBounds(splats, posMin, posMax, scaleMin, scaleMax);
		PadBounds(posMin, posMax, scaleMin, scaleMax);
		packed = GC.AllocateUninitializedArray<PackedSplatData>(splats.Length);
		PackAll(splats, packed, posMin, posMax, scaleMin, scaleMax, (mergedHidden != null && mergedHidden.Length == splats.Length) ? mergedHidden : null);
	}

	/// <summary>
	/// Two passes: the first unions each non-empty object's bounds into one global range and pads
	/// it, and the second lays objects out back to back in packed, recording each start in offsets.
	/// totalCount must cover the sum of object lengths, and a cancellation between objects leaves
	/// packed partly written.
	/// </summary>
	internal static void PackObjects(SplatData[][] objects, int[][] orders, int totalCount, out float[] posMin, out float[] posMax, out float[] scaleMin, out float[] scaleMax, out PackedSplatData[] packed, out int[] offsets, SplatQuantRange[] perObjectRanges = null, CancellationToken cancellationToken = default(CancellationToken), PerObjectPacketPlan[] packetPlans = null, bool[][] hiddenMasks = null)
	{
		posMin = new float[3];
		posMax = new float[3];
		scaleMin = new float[3];
		scaleMax = new float[3];
		// Global bounds start as sentinels; if every object is null or empty they remain inverted
		// sentinels, since padding cannot move values of that magnitude.
		ResetBounds(posMin, posMax, scaleMin, scaleMax);
		// Scratch arrays reused for every object; both ComputeBounds paths reset them before
		// scanning.
		float[] objectPosMin = new float[3];
		float[] objectPosMax = new float[3];
		float[] objectScaleMin = new float[3];
		float[] objectScaleMax = new float[3];
		for (int objectIndex = 0; objectIndex < objects.Length; objectIndex++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			SplatData[] objectSplats = objects[objectIndex];
			if (objectSplats == null || objectSplats.Length == 0)
			{
				continue;
			}
			ComputeBounds(objectSplats, objectPosMin, objectPosMax, objectScaleMin, objectScaleMax);
			for (int axis = 0; axis < 3; axis++)
			{
				if (objectPosMin[axis] < posMin[axis])
				{
					posMin[axis] = objectPosMin[axis];
				}
				if (objectPosMax[axis] > posMax[axis])
				{
					posMax[axis] = objectPosMax[axis];
				}
				if (objectScaleMin[axis] < scaleMin[axis])
				{
					scaleMin[axis] = objectScaleMin[axis];
				}
				if (objectScaleMax[axis] > scaleMax[axis])
				{
					scaleMax[axis] = objectScaleMax[axis];
				}
			}
		}
		PadBounds(posMin, posMax, scaleMin, scaleMax);
		packed = GC.AllocateUninitializedArray<PackedSplatData>(totalCount);
		offsets = new int[objects.Length];
		int offset = 0;
		for (int objectIndex = 0; objectIndex < objects.Length; objectIndex++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// The offset is recorded before the empty check, so an empty object shares the next
			// object's start: lengths 3, 0, 5 give offsets 0, 3, 3 and need totalCount 8.
			offsets[objectIndex] = offset;
			SplatData[] objectSplats = objects[objectIndex];
			if (objectSplats == null || objectSplats.Length == 0)
			{
				continue;
			}
			int[] order = ((orders != null && objectIndex < orders.Length) ? orders[objectIndex] : null);
			SplatQuantRange objectRange = ((perObjectRanges != null && objectIndex < perObjectRanges.Length) ? perObjectRanges[objectIndex] : null);
			PerObjectPacketPlan packetPlan = ((packetPlans != null && objectIndex < packetPlans.Length) ? packetPlans[objectIndex] : null);
			bool reordered = order != null && order.Length == objectSplats.Length && !SplatCopier.IsIdentityOrder(order);
			bool[] hidden = ((hiddenMasks != null && objectIndex < hiddenMasks.Length) ? hiddenMasks[objectIndex] : null);
			// Packet plans are used only in source order, since their LocalStarts address the
			// object's unpermuted splats; a reordered object goes to PackOrdered with the object
			// range or the global bounds.
			if (packetPlan != null && !reordered)
			{
				PackPacketPlan(objectSplats, 0, packed, offset, packetPlan, objectRange, posMin, posMax, scaleMin, scaleMax, hidden);
			}
			else if (objectRange != null)
			{
				PackOrdered(objectSplats, order, packed, offset, objectRange.PosMin, objectRange.PosMax, objectRange.ScaleMin, objectRange.ScaleMax, hidden);
			}
			else
			{
				PackOrdered(objectSplats, order, packed, offset, posMin, posMax, scaleMin, scaleMax, hidden);
			}
			offset += objectSplats.Length;
		}
	}

	/// <summary>
	/// Objects already sit contiguously in one array, so each is packed at offsets[i] in both
	/// splats and packed. Objects whose count, start or end fall outside the array are skipped, and
	/// slots not covered by any packed object are left as allocated.
	/// </summary>
	internal static void PackPerObjectRanges(SplatData[] splats, int[] offsets, int[] counts, SplatQuantRange[] perObjectRanges, out float[] posMin, out float[] posMax, out float[] scaleMin, out float[] scaleMax, out PackedSplatData[] packed, PerObjectPacketPlan[] packetPlans = null, bool[] mergedHidden = null)
	{
		posMin = new float[3];
		posMax = new float[3];
		scaleMin = new float[3];
		scaleMax = new float[3];
		ComputeBounds(splats, posMin, posMax, scaleMin, scaleMax);
		PadBounds(posMin, posMax, scaleMin, scaleMax);
		packed = GC.AllocateUninitializedArray<PackedSplatData>(splats.Length);
		bool[] hidden = ((mergedHidden != null && mergedHidden.Length == splats.Length) ? mergedHidden : null);
		// Only indices present in all three arrays are processed; extra entries in a longer array
		// are ignored.
		int objectCount = Math.Min(offsets.Length, Math.Min(counts.Length, perObjectRanges.Length));
		for (int i = 0; i < objectCount; i++)
		{
			int start = offsets[i];
			int count = counts[i];
			// E.g. start 10 and count 5 with 12 splats is skipped because 15 exceeds 12.
			if (count <= 0 || start < 0 || start + count > splats.Length)
			{
				continue;
			}
			SplatQuantRange objectRange = perObjectRanges[i];
			PerObjectPacketPlan packetPlan = ((packetPlans != null && i < packetPlans.Length) ? packetPlans[i] : null);
			if (packetPlan != null)
			{
				PackPacketPlan(splats, start, packed, start, packetPlan, objectRange, posMin, posMax, scaleMin, scaleMax, hidden);
			}
			else if (objectRange != null)
			{
				PackRangeParallel(splats, start, count, packed, objectRange.PosMin, objectRange.PosMax, objectRange.ScaleMin, objectRange.ScaleMax, hidden);
			}
			else
			{
				PackRangeParallel(splats, start, count, packed, posMin, posMax, scaleMin, scaleMax, hidden);
			}
		}
	}

	/// <summary>
	/// Packs every packet of one object, in parallel across packets only when their summed counts
	/// reach ParallelThreshold and there are at least two packets; each packet itself is packed
	/// serially by PackRange.
	/// </summary>
	internal static void PackPacketPlan(SplatData[] splats, int sourceBase, PackedSplatData[] destination, int destinationBase, PerObjectPacketPlan packetPlan, SplatQuantRange objectRange, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hidden = null)
	{
		PerObjectRangeWorker worker = new PerObjectRangeWorker();
		worker.plan = packetPlan;
		worker.objectRange = objectRange;
		worker.posMin = posMin;
		worker.posMax = posMax;
		worker.scaleMin = scaleMin;
		worker.scaleMax = scaleMax;
		worker.splats = splats;
		worker.sourceBase = sourceBase;
		worker.destination = destination;
		worker.destinationBase = destinationBase;
		int packetCount = worker.plan.LocalStarts.Length;
		// The mask is kept only if it spans the whole splats array, because PackRange indexes it
		// by absolute source position.
		worker.hiddenFlags = ((hidden != null && hidden.Length == worker.splats.Length) ? hidden : null);
		// Summed as long so that many large packet counts cannot overflow before the comparison.
		long total = 0L;
		for (int i = 0; i < packetCount; i++)
		{
			total += worker.plan.Counts[i];
		}
		if (total < ParallelThreshold || packetCount < 2)
		{
			for (int j = 0; j < packetCount; j++)
			{
				worker.PackObject(j);
			}
		}
		else
		{
			Parallel.For(0, packetCount, worker.PackObject);
		}
	}

	/// <summary>
	/// Serial pack of count splats from sourceStart to destinationStart; the two starts may differ,
	/// and hidden is indexed by source position.
	/// </summary>
	internal static void PackRange(SplatData[] splats, int sourceStart, int count, PackedSplatData[] destination, int destinationStart, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hidden = null)
	{
		bool declareDrops = KrillPrecisionProbes.GiantSplatDrop;
		for (int i = 0; i < count; i++)
		{
			int source = sourceStart + i;
			ref SplatData splat = ref splats[source];
			PackedSplatData packed = SplatPacker.Pack(splat, posMin, posMax, scaleMin, scaleMax, hidden != null && hidden[source]);
			destination[destinationStart + i] = (declareDrops ? KrillPrecisionProbes.ApplyGiantDrop(in splat, packed) : packed);
		}
	}

	/// <summary>
	/// Packs splats from start to start + count into the same indices of destination, so
	/// destination must reach at least that end.
	/// </summary>
	internal static void PackRangeParallel(SplatData[] splats, int start, int count, PackedSplatData[] destination, float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax, bool[] hidden = null)
	{
		RangePackWorker worker = new RangePackWorker();
		worker.splats = splats;
		worker.posMin = posMin;
		worker.posMax = posMax;
		worker.scaleMin = scaleMin;
		worker.scaleMax = scaleMax;
		worker.hiddenFlags = hidden;
		worker.destination = destination;
		int end = start + count;
		worker.applyGiantDrop = KrillPrecisionProbes.GiantSplatDrop;
		if (count < ParallelThreshold)
		{
			for (int i = start; i < end; i++)
			{
				PackedSplatData packed = SplatPacker.Pack(worker.splats[i], worker.posMin, worker.posMax, worker.scaleMin, worker.scaleMax, worker.hiddenFlags != null && worker.hiddenFlags[i]);
				worker.destination[i] = (worker.applyGiantDrop ? KrillPrecisionProbes.ApplyGiantDrop(in worker.splats[i], packed) : packed);
			}
		}
		else
		{
			Parallel.ForEach(Partitioner.Create(start, end), worker.PackSpan);
		}
	}

	/// <summary>
	/// Widens positions by 0.1 and scales by 0.01 on each side, so an axis where every splat shares
	/// one value still gets a nonzero range: x all 3.0 gives 2.9 to 3.1.
	/// </summary>
	private static void PadBounds(float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
	{
		float padding = 0.1f;
		for (int i = 0; i < 3; i++)
		{
			posMin[i] -= padding;
			posMax[i] += padding;
			scaleMin[i] -= 0.01f;
			scaleMax[i] += 0.01f;
		}
	}

	/// <summary>
	/// Inverted sentinels, so the first real value replaces both min and max.
	/// </summary>
	private static void ResetBounds(float[] posMin, float[] posMax, float[] scaleMin, float[] scaleMax)
	{
		for (int i = 0; i < 3; i++)
		{
			posMin[i] = float.MaxValue;
			posMax[i] = float.MinValue;
			scaleMin[i] = float.MaxValue;
			scaleMax[i] = float.MinValue;
		}
	}
}
