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
    public void TheVolumesThatApplyToTheDrawnObjectsFillTheGpuCutterBuffers()
    {
        using var scratch = new ScratchDoc();
        SplatObject splat = scratch.Import(10);
        scratch.Import(4);
        Guid Box(double x0, double x1, bool mesh = false)
        {
            var box = new BoundingBox(new Point3d(x0, -1, -1), new Point3d(x1, 1, 1));
            return mesh ? scratch.Doc.Objects.Add(Mesh.CreateFromBrep(Brep.CreateFromBox(box), null)[0], null)
                : scratch.Doc.Objects.Add(Brep.CreateFromBox(box), null);
        }
        var cutters = SplatConduit.Instance.GetGpuRenderer().Cutters;
        (int, int, int, int, int) Drawn()
        {
            scratch.View.Redraw();
            return (cutters.CutterCount, cutters.ObjectCount, Size(cutters.CutterDescriptorsBufferId),
                Size(cutters.ObjectCuttersBufferId), Size(cutters.CutterInvDynamicMatricesBufferId));
        }

        // Global volumes apply to every drawn object: four ints and a 4x4 matrix per volume, 20 ints per object.
        Guid brep = Box(0.5, 0.7);
        KrillHost.Run($"_KrillAddCutter {Box(-0.1, 0.3, mesh: true)} {brep} _Enter");
        Assert.Equal((2, 2, 32, 160, 128), Drawn());
        int triangles = Size(cutters.TriangleVerticesBufferId);
        KrillHost.Run($"_KrillAddCropVolume {Box(-0.1, 0.45)} _Enter");
        Assert.Equal((3, 2, 48, 160, 192), Drawn());
        Assert.True(Size(cutters.TriangleVerticesBufferId) > triangles);

        // A cutter linked to one object (as a document keeps it on the proxy) until _KrillRemoveCutter unlinks it.
        Guid linked = Box(2, 3, mesh: true);
        splat.Cutters.Add(linked);
        Assert.Equal((4, 2, 64, 160, 256), Drawn());
        KrillHost.Run($"-_KrillRemoveCutter {splat.ProxyObjectId} _Enter {linked} _Enter");
        Assert.Equal((3, 2, 48, 160, 192), Drawn());

        scratch.Doc.Objects.Delete(brep, true);
        Assert.Equal((2, 2, 32, 160, 128), Drawn());
    }

    [DllImport("krill_ffi")]
    private static extern void glGetNamedBufferParameteriv(uint buffer, uint name, out int value);

    private static int Size(uint buffer)
    {
        glGetNamedBufferParameteriv(buffer, 0x8764, out int size);   // BUFFER_SIZE, as the GPU-driver stand-in stores it
        return size;
    }
}
