/*
 * Turns a camera description and a raster policy into a filled frame pack plus a frustum for
 * culling. TryBuildSceneFrame uses explicit view and projection matrices when given, otherwise
 * derives them with LookAtViewMatrix and BuildProjectionMatrix, and fails when either is null or
 * not 16 floats. It then writes the matrices, the eye, the view direction, the frustum planes, a
 * depth range from ComputeDepthRange and the policy values scaled by GetUnitScale.
 * WriteBoundsCorners produces the 24-float corner layout that ComputeDepthRange reads. Matrices
 * are 16-float column-major arrays with the translation in elements 12 to 14.
 */
using System;
using App.Resources;
using Krill.Domain;
using Krill.Host;
using Krill.Native;
using Krill.Rendering;

namespace Licensing;

/// Camera/projection pack, frustum build, and enhancement-parameter helpers for <see cref="SceneRasterSession.TryRender"/>.
internal static class CameraFrameBuilder
{
    /// <summary>
    /// Lower clamp for every corner depth and for depthNear, so the near value stays positive even
    /// for corners behind the eye.
    /// </summary>
    public const float MinViewDepth = 0.1f;

    /// <summary>
    /// On false, framePack holds only the defaults, frame index and viewport size, and frustum is
    /// default.
    /// </summary>
    public static bool TryBuildSceneFrame(
        in KrillCameraFrame camera,
        KrillSceneFrameRasterPolicy policy,
        KrillUnitSystem units,
        ReadOnlySpan<float> hlodRootCorners,
        float sceneSizeMm,
        ulong frameIndex,
        uint coverageCapacity,
        out S framePack,
        out FrustumCuller.Frustum frustum)
    {
        framePack = S.CreateDefault();
        frustum = default;

        framePack.frame_index = frameIndex;
        // Clamped to at least 1, so a zero-sized viewport still yields a usable pack.
        framePack.viewport_width = Math.Max(1u, camera.ViewportWidth);
        framePack.viewport_height = Math.Max(1u, camera.ViewportHeight);
        framePack.version3_pack_dump_policy_bitmask = uint.MaxValue;

        // Explicit matrices win; the builders return null on degenerate input, which the check
        // below turns into a false result.
        var view = camera.ViewMatrix ?? LookAtViewMatrix(camera.Eye, camera.Target, camera.Up);
        var projection = camera.ProjectionMatrix ?? BuildProjectionMatrix(
            camera.Left, camera.Right, camera.Bottom, camera.Top, camera.Near, camera.Far, camera.IsParallelProjection);
        if (view == null || projection == null || view.Length != 16 || projection.Length != 16)
        {
            return false;
        }

        framePack.SetMatrices(view, projection);

        framePack.SetCamera((float)camera.Eye.X, (float)camera.Eye.Y, (float)camera.Eye.Z);

        // Unit direction from eye to target, falling back to (0,0,-1) when they coincide. E.g. eye
        // (0,0,0), target (3,0,4) gives length 5 and direction (0.6,0,0.8).
        var viewDeltaX = camera.Target.X - camera.Eye.X;
        var viewDeltaY = camera.Target.Y - camera.Eye.Y;
        var viewDeltaZ = camera.Target.Z - camera.Eye.Z;
        var viewLength = Math.Sqrt(viewDeltaX * viewDeltaX + viewDeltaY * viewDeltaY + viewDeltaZ * viewDeltaZ);
        if (viewLength > 1e-12)
        {
            viewDeltaX /= viewLength;
            viewDeltaY /= viewLength;
            viewDeltaZ /= viewLength;
        }
        else
        {
            viewDeltaX = 0;
            viewDeltaY = 0;
            viewDeltaZ = -1;
        }

        framePack.SetViewDir((float)viewDeltaX, (float)viewDeltaY, (float)viewDeltaZ);

        // Planes come from the same matrices written to the pack, and the frustum is also handed
        // back to the caller.
        frustum = FrustumCuller.BuildFrustumFromMatrices(view, projection);
        frustum.WritePlanesTo(ref framePack);

        ComputeDepthRange(
            camera.Eye,
            camera.Target,
            view,
            hlodRootCorners,
            sceneSizeMm,
            out var depthNear,
            out var depthFar);
        framePack.SetDepthRange(depthNear, depthFar, camera.IsParallelProjection);

        // The factor is applied to the two far-support distances and also passed itself as a
        // parameter.
        var toMm = GetUnitScale(units);
        framePack.SetEnhancementParams(
            policy.BaseAlphaDiscardThreshold,
            policy.MinSplatFootprintPx,
            policy.QuadSigmaMax,
            policy.VertexOpacityDiscardThreshold,
            policy.FarSupportBoostMultiplier,
            policy.FarSupportBoostStartDistanceMm * toMm,
            policy.FarSupportBoostBlendDistanceMm * toMm,
            policy.QuadSigmaMaxLarge,
            policy.QuadSigmaLargeThresholdPx,
            toMm,
            policy.LargeStraddlingSplatRejectThresholdMm);
        framePack.SetTransmittanceFloor(0f);
        framePack.SetMipBoundaryFade(policy.BoundaryFadePixels, 0f, 0f, 0f);
        framePack.SetTinySplatFade(
            policy.TinyAlphaSubPixelThreshold,
            policy.TinyAlphaSubPixelMaxRadiusPx,
            policy.ComputeOpacityWeightExponent,
            policy.PreSortMinSignificantAreaPx2);

        framePack.SetFrameCoverage(coverageCapacity);
        // Fixed values independent of camera and policy: all zero except the third, which is -1.
        framePack.SetHarmonyReserved(
            0f, 0f, -1f, 0f, 0f, 0f, 0f, 0f,
            0f, 0f, 0f, 0f, 0f, 0f,
            0f);
        return true;
    }

    /// <summary>
    /// Millimetres return 1 without a lookup; any other unit uses the KrillUnits scale, falling
    /// back to 1 when that is NaN, infinite, zero or negative.
    /// </summary>
    public static float GetUnitScale(KrillUnitSystem units)
    {
        if (units == KrillUnitSystem.Millimeters)
        {
            return 1f;
        }

        var scale = KrillUnits.Scale(KrillUnitSystem.Millimeters, units);
        return double.IsFinite(scale) && scale > 0 ? (float)scale : 1f;
    }

    /// <summary>
    /// With exactly 24 floats (eight xyz corners) it measures each corner's view depth; any other
    /// length, including empty, falls back to the eye-target distance and scene size.
    /// </summary>
    public static void ComputeDepthRange(
        KrillPoint3d eye,
        KrillPoint3d target,
        float[] viewMatrix,
        ReadOnlySpan<float> rootCorners,
        float sceneSizeMm,
        out float depthNear,
        out float depthFar)
    {
        if (rootCorners.Length == 24)
        {
            var minDepth = float.MaxValue;
            var maxDepth = float.MinValue;
            for (var corner = 0; corner < 8; corner++)
            {
                var x = rootCorners[corner * 3];
                var y = rootCorners[corner * 3 + 1];
                var z = rootCorners[corner * 3 + 2];
                // Depth is minus view-space z, read from the third row of the column-major matrix
                // (elements 2, 6, 10, 14) because the camera looks down -z.
                var depth = Math.Max(MinViewDepth, -(viewMatrix[2] * x + viewMatrix[6] * y + viewMatrix[10] * z + viewMatrix[14]));
                if (depth < minDepth)
                {
                    minDepth = depth;
                }

                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }
            }

            // Pads both ends by 10% of the span, with a span of at least 1. E.g. depths 100 to 300
            // give a span of 200, near 80 and far 320; a flat box at depth 50 gives near 49.9 and
            // far 50.1.
            var depthSpan = Math.Max(maxDepth - minDepth, 1f);
            depthNear = Math.Max(MinViewDepth, minDepth - depthSpan * 0.1f);
            depthFar = Math.Max(depthNear, maxDepth + depthSpan * 0.1f);
            return;
        }

        // Centres a band of twice the extent on the eye-target distance, using 1000 when
        // sceneSizeMm is non-positive or not finite. E.g. distance 5000 and size 1000 give near
        // 3000 and far 7000; distance 500 gives near 0.1 and far 2500.
        var deltaX = (float)(target.X - eye.X);
        var deltaY = (float)(target.Y - eye.Y);
        var deltaZ = (float)(target.Z - eye.Z);
        var distance = (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
        var extent = sceneSizeMm > 0f && float.IsFinite(sceneSizeMm) ? sceneSizeMm : 1000f;
        depthNear = Math.Max(MinViewDepth, distance - extent * 2f);
        depthFar = Math.Max(depthNear, distance + extent * 2f);
    }

    /// <summary>
    /// Bits 0, 1 and 2 of the corner index pick Max over Min for x, y and z, so corner 0 is Min and
    /// corner 7 is Max; extra span elements are left untouched.
    /// </summary>
    public static void WriteBoundsCorners(in KrillAabb bounds, Span<float> corners)
    {
        if (corners.Length < 24)
        {
            throw new ArgumentException(StringTable.CachedString451(), StringTable.CachedString452());
        }

        var index = 0;
        for (var corner = 0; corner < 8; corner++)
        {
            corners[index++] = (corner & 1) == 0 ? bounds.Min.X : bounds.Max.X;
            corners[index++] = (corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y;
            corners[index++] = (corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z;
        }
    }

    /// <summary>
    /// Returns null when eye equals target or when up is parallel to the view direction, since a
    /// basis vector then can't be normalised.
    /// </summary>
    public static float[] LookAtViewMatrix(KrillPoint3d eye, KrillPoint3d target, KrillPoint3d up)
    {
        var forwardX = target.X - eye.X;
        var forwardY = target.Y - eye.Y;
        var forwardZ = target.Z - eye.Z;
        if (!TryNormalize(ref forwardX, ref forwardY, ref forwardZ))
        {
            return null;
        }

        // right is forward × up, then up is rebuilt as right × forward, so the axes are
        // orthonormal even when the given up is not perpendicular.
        var rightX = forwardY * up.Z - forwardZ * up.Y;
        var rightY = forwardZ * up.X - forwardX * up.Z;
        var rightZ = forwardX * up.Y - forwardY * up.X;
        if (!TryNormalize(ref rightX, ref rightY, ref rightZ))
        {
            return null;
        }

        var upX = rightY * forwardZ - rightZ * forwardY;
        var upY = rightZ * forwardX - rightX * forwardZ;
        var upZ = rightX * forwardY - rightY * forwardX;
        if (!TryNormalize(ref upX, ref upY, ref upZ))
        {
            return null;
        }

        // Rows are right, up and -forward; the translation negates each axis dotted with the eye,
        // which leaves the forward term positive.
        return new float[]
        {
            (float)rightX, (float)upX, (float)(-forwardX), 0f,
            (float)rightY, (float)upY, (float)(-forwardY), 0f,
            (float)rightZ, (float)upZ, (float)(-forwardZ), 0f,
            (float)(-(rightX * eye.X + rightY * eye.Y + rightZ * eye.Z)),
            (float)(-(upX * eye.X + upY * eye.Y + upZ * eye.Z)),
            (float)(forwardX * eye.X + forwardY * eye.Y + forwardZ * eye.Z),
            1f,
        };
    }

    /// <summary>
    /// Uses the standard OpenGL frustum and ortho forms, mapping near to far onto NDC z from -1 to
    /// 1. The negated comparisons also reject NaN extents.
    /// </summary>
    public static float[] BuildProjectionMatrix(double left, double right, double bottom, double top, double near, double far, bool isParallel)
    {
        if (!(right > left) || !(top > bottom) || !(far > near) || (!isParallel && !(near > 0d)))
        {
            return null;
        }

        var inverseWidth = 1d / (right - left);
        var inverseHeight = 1d / (top - bottom);
        var inverseDepth = 1d / (far - near);
        if (isParallel)
        {
            return new float[]
            {
                (float)(2d * inverseWidth), 0f, 0f, 0f,
                0f, (float)(2d * inverseHeight), 0f, 0f,
                0f, 0f, (float)(-2d * inverseDepth), 0f,
                (float)(-(right + left) * inverseWidth),
                (float)(-(top + bottom) * inverseHeight),
                (float)(-(far + near) * inverseDepth),
                1f,
            };
        }

        // Element 11 is -1, so clip w becomes minus view z. E.g. left -1, right 1, near 1 gives an
        // x scale of 1.
        var twoNear = 2d * near;
        return new float[]
        {
            (float)(twoNear * inverseWidth), 0f, 0f, 0f,
            0f, (float)(twoNear * inverseHeight), 0f, 0f,
            (float)((right + left) * inverseWidth),
            (float)((top + bottom) * inverseHeight),
            (float)(-(far + near) * inverseDepth),
            -1f,
            0f, 0f, (float)(-(2d * far * near) * inverseDepth), 0f,
        };
    }

    /// <summary>
    /// Leaves its inputs unchanged and returns false when the length is at or below 1e-12, NaN or
    /// infinite.
    /// </summary>
    private static bool TryNormalize(ref double x, ref double y, ref double z)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        if (!(length > 1e-12) || !double.IsFinite(length))
        {
            return false;
        }

        x /= length;
        y /= length;
        z /= length;
        return true;
    }
}
