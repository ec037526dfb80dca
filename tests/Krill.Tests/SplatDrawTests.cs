using System.Runtime.InteropServices;
using Krill.Conduits;
using Krill.Data;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Krill.Tests;

/// <summary>What the splat conduit's draw hands to the renderer: hidden instances and the GPU cutter buffers.</summary>
[Collection("Krill")]
public class SplatDrawTests
{
    public SplatDrawTests(KrillHost host) { }

    [Fact]
    public void AHiddenInstanceOrOneOnALayerTurnedOffIsNotDrawnUntilShownAgain()
    {
        using var scratch = new ScratchDoc();
        SplatObject four = scratch.Import(4), six = scratch.Import(6);
        int layer = scratch.Doc.Layers.Add(new Layer { Name = "Scans" });
        long Visible()
        {
            scratch.View.Redraw();
            return SplatConduit.Instance.GetGpuRenderer().LastSampledVisibleCount;
        }
        void Change(Guid instance, Action<ObjectAttributes> change)
        {
            var attrs = scratch.Doc.Objects.FindId(instance).Attributes.Duplicate();
            change(attrs);
            scratch.Doc.Objects.ModifyAttributes(instance, attrs, true);
        }
        void Layer(bool on)
        {
            var settings = scratch.Doc.Layers[layer].Duplicate();
            settings.IsVisible = on;
            scratch.Doc.Layers.Modify(settings, layer, true);
        }
        Change(six.IRefObjectId, a => a.LayerIndex = layer);
        Assert.Equal(10, Visible());

        Change(four.IRefObjectId, a => a.Visible = false);
        Assert.Equal(6, Visible());
        Change(four.IRefObjectId, a => a.Visible = true);
        Assert.Equal(10, Visible());

        Layer(false);
        Assert.Equal(4, Visible());
        Layer(true);
        Assert.Equal(10, Visible());
    }

    [Fact]
    public void TheCuttersOfTheDrawnObjectsFillTheGpuCutterBuffersAndFollowTheirLinks()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        scratch.Import(4);
        var box = new BoundingBox(new Point3d(-100, -100, -100), new Point3d(100, 100, 100));
        Guid mesh = scratch.Doc.Objects.Add(Mesh.CreateFromBrep(Brep.CreateFromBox(box), null)[0], null);
        Guid brep = scratch.Doc.Objects.Add(Brep.CreateFromBox(box), null);
        var cutters = SplatConduit.Instance.GetGpuRenderer().Cutters;
        (int, int, int, int, int) Drawn()
        {
            scratch.View.Redraw();
            return (cutters.CutterCount, cutters.ObjectCount, Size(cutters.CutterDescriptorsBufferId),
                Size(cutters.ObjectCuttersBufferId), Size(cutters.CutterInvDynamicMatricesBufferId));
        }

        // The cutter links a document keeps on the proxy: four ints, a 4x4 matrix per cutter, 20 ints per object.
        splat.Cutters.Add(mesh);
        Assert.Equal((1, 2, 16, 160, 64), Drawn());
        int triangles = Size(cutters.TriangleVerticesBufferId);
        splat.Cutters.Add(brep);
        Assert.Equal((2, 2, 32, 160, 128), Drawn());
        Assert.True(Size(cutters.TriangleVerticesBufferId) > triangles);

        KrillHost.Run($"-_KrillRemoveCutter {splat.ProxyObjectId} _Enter {brep} _Enter");

        Assert.Equal((1, 2, 16, 160, 64), Drawn());
        Assert.Equal(triangles, Size(cutters.TriangleVerticesBufferId));
    }

    [DllImport("krill_ffi")]
    private static extern void glGetNamedBufferParameteriv(uint buffer, uint name, out int value);

    private static int Size(uint buffer)
    {
        glGetNamedBufferParameteriv(buffer, 0x8764, out int size);   // BUFFER_SIZE, as the GPU-driver stand-in stores it
        return size;
    }
}
