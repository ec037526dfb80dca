using Clipping;
using Krill.Domain;
using Krill.Runtime.Scene;
using Rhino.Geometry;
using System;
using FrameParams = Krill.Packed.ViewState;
using GeometryFrameInput = Licensing.SceneRenderParams;

namespace App.Mathematics
{
    sealed partial class SplatSceneCache
    {
        /// <summary>
        /// Uploads the per-frame instance and volume tables relative to <paramref name="frameOrigin"/>: one chunk
        /// record per instance (local-to-origin matrix, bounds, its volume run) and one chunk block per entry of the
        /// snapshot's instance volume list, so a record's Offset/Length (and a chunk meta's volume range) index the
        /// blocks directly.
        /// </summary>
        private void UploadVolumeBlocks(RenderFrame renderFrame, in Point3d frameOrigin)
        {
            KrillRuntimeSnapshot snapshot = renderFrame.RuntimeSnapshot;
            double originX = frameOrigin.X;
            double originY = frameOrigin.Y;
            double originZ = frameOrigin.Z;
            EnsureCapacity(ref chunkRecords, snapshot.Instances.Count);
            if (chunkRecords != null)
            {
                Span<ChunkRecord> records = chunkRecords.Span();
                for (int i = 0; i < records.Length; i++)
                {
                    RuntimeInstanceRecord instance = snapshot.Instances[i];
                    KrillMatrix4x4 localToOrigin = RebaseTranslation(in instance.LocalToWorld, instance.WorldOriginX, instance.WorldOriginY, instance.WorldOriginZ, originX, originY, originZ);
                    records[i] = new ChunkRecord
                    {
                        LocalToOrigin = MatrixConverter.FromMatrix(in localToOrigin),
                        WorldBounds = OffsetBounds(in instance.WorldBounds, originX, originY, originZ),
                        VolumeStart = (uint)Math.Max(0, instance.VolumeStart),
                        VolumeCount = (uint)Math.Max(0, instance.VolumeCount)
                    };
                }
            }

            EnsureCapacity(ref chunkBlocks, snapshot.InstanceVolumeIndices.Count);
            if (chunkBlocks != null)
            {
                Span<ChunkBlock> blocks = chunkBlocks.Span();
                for (int i = 0; i < blocks.Length; i++)
                {
                    int volumeIndex = snapshot.InstanceVolumeIndices[i];
                    blocks[i] = (uint)volumeIndex < (uint)snapshot.Volumes.Count
                        ? BuildVolumeBlock(in snapshot.Volumes[volumeIndex], originX, originY, originZ)
                        : default;
                }
            }
        }

        /// <summary>Writes the six view frustum planes, relative to <paramref name="frameOrigin"/>, into the frame.</summary>
        private unsafe void FillFrameClipData(ref FrameParams frame, ref GeometryFrameInput frameInput, RenderFrame renderFrame, in Point3d frameOrigin)
        {
            KrillFrustum frustum = renderFrame.TraversalContext.Frustum;
            fixed (float* planes = frame.ClipPlanes)
            {
                WriteFrustumPlanes(planes, in frustum, frameOrigin.X, frameOrigin.Y, frameOrigin.Z);
            }
        }
    }
}
