/*
 * Splits clusters whose bounding-box diagonal exceeds a cap into cubic cells of that size. Each
 * oversize cluster is bucketed by the floor of each splat's offset from the box minimum divided by
 * the cap, and the buckets are emitted in first-seen order. Clusters within the cap, and clusters
 * of at most one splat, pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Krill.Data.Hlod;
public static class KrillLodOctreeClusterer
{
    private static List<int[]> ApplyExtentCap(ReadOnlySpan<SplatData> splats, List<int[]> clusters, double extentCap)
    {
        List<int[]> refined = new(clusters.Count);
        // buckets and ordered are cleared and reused for each oversize cluster. ordered keeps
        // first-appearance order, which Dictionary enumeration does not guarantee.
        Dictionary<(int, int, int), List<int>> buckets = new();
        List<List<int>> ordered = new();
        foreach (int[] originalCluster in clusters)
        {
            if (originalCluster.Length <= 1)
            {
                refined.Add(originalCluster);
                continue;
            }

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int position = 0; position < originalCluster.Length; position++)
            {
                double x = splats[originalCluster[position]].PositionX;
                double y = splats[originalCluster[position]].PositionY;
                double z = splats[originalCluster[position]].PositionZ;
                minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
            }

            double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
            if (Math.Sqrt(dx * dx + dy * dy + dz * dz) <= extentCap)
            {
                refined.Add(originalCluster);
                continue;
            }

            buckets.Clear();
            ordered.Clear();
            for (int position = 0; position < originalCluster.Length; position++)
            {
                int splatIndex = originalCluster[position];
                (int, int, int) key = ((int)Math.Floor((splats[splatIndex].PositionX - minX) / extentCap),
                    (int)Math.Floor((splats[splatIndex].PositionY - minY) / extentCap),
                    (int)Math.Floor((splats[splatIndex].PositionZ - minZ) / extentCap));
                if (!buckets.TryGetValue(key, out List<int>? bucket))
                {
                    bucket = new List<int>();
                    buckets.Add(key, bucket);
                    ordered.Add(bucket);
                }
                bucket.Add(splatIndex);
            }

            foreach (List<int> bucket in ordered)
                refined.Add(bucket.ToArray());
        }

        return refined;
    }

    /// <summary>
    /// A bounding box paired with the splat indices it encloses.
    /// </summary>
    private sealed class ClusterBounds
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public int[] Indices;
        public ClusterBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, int[] indices)
        {
            MinX = minX; MinY = minY; MinZ = minZ;
            MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
            Indices = indices;
        }
    }
}
