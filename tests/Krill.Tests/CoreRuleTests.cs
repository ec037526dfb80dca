using App.Mathematics;
using Clipping;
using Krill.Commands;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Domain;
using Krill.Host;
using Krill.Parsing;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Krill.Tests;

/// <summary>The rules the file and clipping jobs rest on: units, scale repair, volumes, matrices, masks, keys.</summary>
[Collection("Krill")]
public class CoreRuleTests
{
    private readonly KrillHost _host;

    public CoreRuleTests(KrillHost host) => _host = host;

    [Theory]
    [InlineData(KrillUnitSystem.Feet, KrillUnitSystem.Inches, 12.0)]
    [InlineData(KrillUnitSystem.Millimeters, KrillUnitSystem.Millimeters, 1.0)]
    [InlineData(KrillUnitSystem.Meters, KrillUnitSystem.None, double.NaN)]
    public void UnitScaleConvertsLengthsAndTheAxesAloneMoveForUnitsWithoutLength(KrillUnitSystem from, KrillUnitSystem to, double expected)
    {
        var splats = new[] { SplatData.Create(1f, 2f, 3f, 0.1f, 0.2f, 0.3f, 0.9f, -3f, -4f, -5f, 0f, 0f, 0f, 1f) };

        SplatCoordinateConversion.ThreeDGSToRhino(splats, from, to);

        Assert.Equal(expected, KrillUnits.Scale(from, to), 12);
        double factor = double.IsNaN(expected) ? 1.0 : expected;
        Assert.Equal(-factor, splats[0].PositionX, 5);
        Assert.Equal(-3 * factor, splats[0].PositionY, 5);
        Assert.Equal(-2 * factor, splats[0].PositionZ, 5);
        Assert.Equal(-3 + Math.Log(factor), splats[0].ScaleX, 5);
        Assert.Equal((0.1f, 0.9f), (splats[0].RotationX, splats[0].RotationW));
    }

    [Theory]
    [InlineData(float.NaN, -4f, -4f, 1, 0, 0)]
    [InlineData(60f, -4f, -4f, 0, 1, 0)]
    [InlineData(float.NaN, float.NaN, -100f, 0, 0, 1)]
    public void ScaleRepairRaisesToTheFloorLowersToTheCeilingAndDropsTheInvisible(float sx, float sy, float sz,
        int raisedToFloor, int loweredToCeiling, int dropped)
    {
        var splats = new SplatData[10];
        var sh = new byte[splats.Length * 45];
        for (int i = 0; i < splats.Length; i++)
        {
            splats[i] = i == 4
                ? SplatData.Create(i, 0f, 0f, 0f, 0f, 0f, 1f, sx, sy, sz, 0f, 0f, 0f, 1f)
                : SplatData.Create(i, 0f, 0f, 0f, 0f, 0f, 1f, -4f, -4f, -4f, 0f, 0f, 0f, 1f);
            sh[i * 45] = (byte)i;
        }

        var stats = SplatScaleRepair.Repair(ref splats, ref sh);

        Assert.Equal((raisedToFloor, loweredToCeiling, dropped),
            ((int)stats.ClampedAxisCount, (int)stats.LoweredAxisCount, stats.DroppedSplatCount));
        Assert.True(stats.FloorLogScale <= SplatScaleRepair.AbsoluteInvisibleLogScale);
        if (dropped > 0)
        {
            Assert.Equal(9, splats.Length);
            Assert.Equal((5f, (byte)5), (splats[4].PositionX, sh[4 * 45]));
            Assert.Equal(9 * 45, sh.Length);
        }
        else
        {
            Assert.Equal(raisedToFloor > 0 ? stats.FloorLogScale : stats.CeilingLogScale, splats[4].ScaleX);
            Assert.Equal((-4f, -4f), (splats[4].ScaleY, splats[4].ScaleZ));
        }
    }

    [Fact]
    public void ClippingDropsOutsideTheCropInsideTheCutAndBeyondAClippingPlane()
    {
        var doc = RhinoDoc.Create();
        try
        {
            Guid crop = doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 10))));
            var tetrahedron = new Mesh();
            tetrahedron.Vertices.Add(1, 1, 1);
            tetrahedron.Vertices.Add(4, 1, 1);
            tetrahedron.Vertices.Add(1, 4, 1);
            tetrahedron.Vertices.Add(1, 1, 4);
            tetrahedron.Faces.AddFace(0, 2, 1);
            tetrahedron.Faces.AddFace(0, 1, 3);
            tetrahedron.Faces.AddFace(0, 3, 2);
            tetrahedron.Faces.AddFace(1, 2, 3);
            Guid cut = doc.Objects.Add(tetrahedron);
            CropVolumeAssignmentHelper.AddGlobalCropIds(doc, new[] { crop });
            CutterAssignmentHelper.AddGlobalCutIds(doc, new[] { cut });
            Guid viewport = doc.Views.ActiveView.ActiveViewportID;
            doc.Objects.Add(new ClippingPlaneSurface(new Plane(new Point3d(0, 0, 8), Vector3d.ZAxis), new[] { viewport }));

            var volumes = VolumeClipping.CollectVolumes(doc, Guid.Empty, Transform.Identity, null,
                new Dictionary<Guid, int> { [viewport] = 0 });

            Assert.Equal(3, volumes.Count);
            Assert.False(VolumeClipping.IsPointClipped(volumes, new Point3d(5, 5, 5)));
            Assert.False(VolumeClipping.IsPointClipped(volumes, new Point3d(3, 3, 1.5)));
            Assert.True(VolumeClipping.IsPointClipped(volumes, new Point3d(12, 5, 5)));
            Assert.True(VolumeClipping.IsPointClipped(volumes, new Point3d(1.5, 1.5, 1.5)));
            Assert.True(VolumeClipping.IsPointClipped(volumes, new Point3d(5, 5, 9)));
        }
        finally
        {
            doc.Close();
            RhinoDoc.ActiveDoc = _host.Doc;
        }
    }

    [Fact]
    public void MatrixCarriesBoxCornersAndItsInverseBringsThemBack()
    {
        // Scale 2, then a quarter turn about z, then move by (10, 20, 30).
        var scaleTurn = new KrillMatrix4x4(0f, -2f, 0f, 0f, 2f, 0f, 0f, 0f, 0f, 0f, 2f, 0f, 0f, 0f, 0f, 1f);
        var move = new KrillMatrix4x4(1f, 0f, 0f, 10f, 0f, 1f, 0f, 20f, 0f, 0f, 1f, 30f, 0f, 0f, 0f, 1f);
        var m = KrillMatrix4x4.Multiply(in move, in scaleTurn);
        var box = new KrillAabb(new KrillVector3(0f, 0f, 0f), new KrillVector3(1f, 2f, 3f));

        var moved = box.Transform(in m);

        Assert.Equal((6f, 20f, 30f), (moved.Min.X, moved.Min.Y, moved.Min.Z));
        Assert.Equal((10f, 22f, 36f), (moved.Max.X, moved.Max.Y, moved.Max.Z));
        Assert.True(m.TryInvert(out KrillMatrix4x4 inverse));
        var back = moved.Transform(in inverse);
        Assert.Equal((0f, 0f, 0f, 1f, 2f, 3f), (back.Min.X, back.Min.Y, back.Min.Z, back.Max.X, back.Max.Y, back.Max.Z));
        var flat = new KrillMatrix4x4(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 5f, 0f, 0f, 0f, 1f);
        Assert.False(flat.TryInvert(out _));
    }

    [Fact]
    public void PlaneAndOrientedBoxCarriedByTheMatrixKeepTheirSidesAndSizes()
    {
        var m = new KrillMatrix4x4(0f, -2f, 0f, 10f, 2f, 0f, 0f, 20f, 0f, 0f, 2f, 30f, 0f, 0f, 0f, 1f);
        var crop = new KrillPlane(new KrillVector3(0f, 0f, 1f), -1f);   // keeps z >= 1

        var plane = crop.Transform(in m);
        var obb = KrillObb.FromAabb(new KrillAabb(new KrillVector3(0f, 0f, 0f), new KrillVector3(2f, 4f, 6f))).Transform(in m);

        Assert.Equal(2f, plane.SignedDistance(new KrillVector3(10f, 20f, 34f)), 5);    // z = 2 moved: twice the distance
        Assert.Equal(-2f, plane.SignedDistance(new KrillVector3(10f, 20f, 30f)), 5);   // z = 0 moved
        Assert.Equal((6f, 22f, 36f), (obb.Center.X, obb.Center.Y, obb.Center.Z));
        Assert.Equal((2f, 4f, 6f), (obb.Extents.X, obb.Extents.Y, obb.Extents.Z));
        Assert.Equal((0f, 1f, 0f), (obb.AxisX.X, obb.AxisX.Y, obb.AxisX.Z));
        Assert.Equal((-1f, 0f, 0f), (obb.AxisY.X, obb.AxisY.Y, obb.AxisY.Z));
    }

    [Theory]
    [InlineData(-0.5f, -0.5f, 2f, 0.5f, 0.5f, 3f, true, true)]
    [InlineData(0.5f, 0f, 2f, 2f, 1f, 3f, true, false)]
    [InlineData(2f, 2f, 2f, 3f, 3f, 3f, false, false)]
    [InlineData(1f, 1f, 1f, -1f, -1f, -1f, false, false)]
    public void FrustumTellsBoxesInsideStraddlingAndOutside(float x0, float y0, float z0, float x1, float y1, float z1,
        bool intersects, bool containsFully)
    {
        var frustum = new KrillFrustum(
            new KrillPlane(new KrillVector3(1f, 0f, 0f), 1f), new KrillPlane(new KrillVector3(-1f, 0f, 0f), 1f),
            new KrillPlane(new KrillVector3(0f, 1f, 0f), 1f), new KrillPlane(new KrillVector3(0f, -1f, 0f), 1f),
            new KrillPlane(new KrillVector3(0f, 0f, 1f), -1f), new KrillPlane(new KrillVector3(0f, 0f, -1f), 10f));
        var box = new KrillAabb(new KrillVector3(x0, y0, z0), new KrillVector3(x1, y1, z1));

        Assert.Equal((intersects, containsFully), (frustum.Intersects(in box), frustum.ContainsFully(in box)));
    }

    [Theory]
    [InlineData(0, new uint[] { 5, 70000, 70001, 4000000 })]
    [InlineData(1, new uint[] { 0, 1, 2, 3, 5, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26 })]
    public void MaskEncodesSparseAsVarintsDenseAsBitsAndDecodesBack(byte encoding, uint[] hidden)
    {
        var mask = new KrillSplatDeletionMask();
        mask.Hide(hidden.Reverse());

        string encoded = SplatMaskCodec.EncodeMask(mask);

        Assert.StartsWith("KDM1:", encoded);
        Assert.Equal(encoding, Convert.FromBase64String(encoded[5..])[0]);
        Assert.Equal(hidden, SplatMaskCodec.DecodeMask(encoded));
    }

    [Theory]
    [InlineData("KDM2:AAEAAAAF")]
    [InlineData("KDM1:not base64!")]
    [InlineData("KDM1:AAMAAAAF")]
    [InlineData("KDM1:AAAAAAA=")]
    public void MaskDecodeRefusesOtherPrefixesCorruptTruncatedAndEmptyBlobs(string value)
    {
        Assert.Null(SplatMaskCodec.DecodeMask(value));
    }

    [Fact]
    public void KeyReadersReadWhatTheWritersWriteAndFallBackWhenAbsentOrUnreadable()
    {
        string path = KrillHost.WritePly(3);
        Assert.True(ImportPlyCommand.ImportPlyFile(path, _host.Doc));
        var splat = SplatObjectManager.ForDoc(_host.Doc).GetAllObjects().Single(o => o.FilePath == path);
        var proxy = _host.Doc.Objects.FindId(splat.ProxyObjectId);
        Assert.Equal("splat", KrillUserStringKeys.ReadKrillBlockType(_host.Doc.InstanceDefinitions.FindId(splat.DefId)));
        Assert.True(KrillUserStringKeys.ReadProxyVisible(proxy));

        var bare = _host.Doc.Objects.FindId(_host.Doc.Objects.Add(new Rhino.Geometry.Point(Point3d.Origin)));
        Assert.Equal(ulong.MaxValue, KrillUserStringKeys.ReadViewportMask(bare));
        Assert.Null(KrillUserStringKeys.ReadParentId(bare));
        Assert.Equal((0, "(unnamed volume)"), (KrillUserStringKeys.ReadSortOrder(bare), KrillUserStringKeys.ReadVolumeName(bare)));

        Guid parent = Guid.NewGuid();
        bare.Attributes.SetUserString("Krill_ViewportMask", "5");
        bare.Attributes.SetUserString("Krill_ProxyVisible", "FALSE");
        bare.Attributes.SetUserString("Krill_ParentId", parent.ToString("D"));
        bare.Attributes.SetUserString("Krill_VolumeScopeOwnerId", Guid.Empty.ToString("D"));
        bare.Attributes.SetUserString("Krill_SortOrder", "seven");
        bare.Attributes.Name = "Box A";
        bare.CommitChanges();
        Assert.Equal(5ul, KrillUserStringKeys.ReadViewportMask(bare));
        Assert.False(KrillUserStringKeys.ReadProxyVisible(bare));
        Assert.Equal(parent, KrillUserStringKeys.ReadParentId(bare));
        Assert.Null(KrillUserStringKeys.ReadVolumeScopeOwnerId(bare));
        Assert.Equal((0, "Box A"), (KrillUserStringKeys.ReadSortOrder(bare), KrillUserStringKeys.ReadVolumeName(bare)));
    }
}
