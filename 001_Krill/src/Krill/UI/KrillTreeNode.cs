using System;
using Eto.Drawing;
using Eto.Forms;
using Krill.Data;
using Rhino;
using Rhino.DocObjects;

namespace Krill.UI;

/// <summary>
/// Organizer tree row. Column 0 is the kind icon, column 1 the display text, column 2 the
/// visibility icon.
/// </summary>
public class KrillTreeNode : TreeGridItem
{
    public string DisplayName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public KrillTreeNodeKind NodeKind { get; set; }

    public Guid DomainId { get; set; } = Guid.Empty;
    public Guid RhinoObjectId { get; set; } = Guid.Empty;
    public Guid ViewportIRefId { get; set; } = Guid.Empty;

    public bool IsEnabled { get; set; } = true;
    public bool IsProxyVisible { get; set; } = true;
    public bool IsLoaded { get; set; }
    public bool IsMissing { get; set; } = false;
    public int SortOrder { get; set; } = 0;

    public override object GetValue(int column)
    {
        return column switch
        {
            0 => GetIcon(),
            1 => FormatDisplayText(),
            2 => GetVisibilityIcon(),
            _ => ""
        };
    }

    public override void SetValue(int column, object value)
    {
        // Not used in Krill
    }

    private Bitmap GetIcon()
    {
        return NodeKind switch
        {
            KrillTreeNodeKind.GlobalVolumesRoot => KrillIcons.Global,
            KrillTreeNodeKind.SplatContainersRoot => KrillIcons.BlocksRoot,
            KrillTreeNodeKind.Block => KrillIcons.Container,
            KrillTreeNodeKind.SplatObject => KrillIcons.SplatObject,
            KrillTreeNodeKind.SplatInstance => KrillIcons.SplatObject,
            KrillTreeNodeKind.Volume => PickVolumeIcon(),
            _ => KrillIcons.Empty
        };
    }

    private Bitmap PickVolumeIcon()
    {
        bool isCrop = LookupCropFlag();
        // Whether a volume is global depends only on its parent node being the global volumes
        // root.
        bool isGlobal = (Parent as KrillTreeNode)?.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot;
        if (isGlobal)
        {
            return isCrop ? KrillIcons.GlobalCrop : KrillIcons.GlobalCut;
        }
        return isCrop ? KrillIcons.CropVolume : KrillIcons.CutVolume;
    }

    private bool LookupCropFlag()
    {
        if (RhinoObjectId == Guid.Empty)
        {
            return false;
        }
        RhinoObject ro = RhinoDoc.ActiveDoc?.Objects.FindId(RhinoObjectId);
        if (ro is null)
        {
            return false;
        }
        // A missing or unrecognised Krill_VolumeKind counts as a cut volume. Only "crop", in any
        // case, picks the crop icon.
        string kind = ro.Attributes.GetUserString("Krill_VolumeKind");
        return string.Equals(kind, "crop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Column-2 visible/hidden eye icon for the non-structural nodes.
    /// Structural nodes get the empty placeholder icon so vertical alignment
    /// in the tree stays consistent.
    /// </summary>
    private Bitmap GetVisibilityIcon()
    {
        if (NodeKind == KrillTreeNodeKind.GlobalVolumesRoot ||
            NodeKind == KrillTreeNodeKind.SplatContainersRoot ||
            NodeKind == KrillTreeNodeKind.Block)
        {
            return KrillIcons.Empty;
        }
        return IsEffectivelyVisible ? KrillIcons.Visible : KrillIcons.Hidden;
    }

    /// <summary>
    /// Returns true if this node's Rhino object AND its layer are visible.
    /// Distinct from the persisted "Hidden" state in user strings — this catches
    /// things hidden by layer toggle that the user string can't see.
    /// </summary>
    public bool IsEffectivelyVisible
    {
        get
        {
            // Nodes not tied to a Rhino object have no object or layer to check, so IsEnabled
            // decides.
            if (RhinoObjectId == Guid.Empty)
            {
                return IsEnabled;
            }
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            RhinoObject ro = doc?.Objects.FindId(RhinoObjectId);
            // An object that can't be found or has been deleted reads as hidden.
            if (ro is null || ro.IsDeleted)
            {
                return false;
            }
            // Krill's model collapses Model and Backing into one object; the
            // visible/hidden concept applies to the proxy SplatObject
            // itself, so read its proxy-visible user string directly.
            if (NodeKind == KrillTreeNodeKind.SplatObject || NodeKind == KrillTreeNodeKind.SplatObject)
            {
                return KrillUserStringKeys.ReadProxyVisible(ro);
            }
            if (!ro.Visible)
            {
                return false;
            }
            if (doc is null)
            {
                return true;
            }
            Layer layer = doc.Layers[ro.Attributes.LayerIndex];
            // A null layer counts as visible, so only an explicitly hidden layer hides the node.
            return layer?.IsVisible ?? true;
        }
    }
    
    private string FormatDisplayText()
    {
        // Structural nodes show the plain name
        if (NodeKind == KrillTreeNodeKind.GlobalVolumesRoot || 
            NodeKind == KrillTreeNodeKind.SplatContainersRoot || 
            NodeKind == KrillTreeNodeKind.Block)
        {
            return DisplayName;
        }

        string prefix = "";
        if (IsMissing)
        {
            prefix += "[MISSING] ";
        }
        // Volume backings are user geometry with no SOV pairing — they're
        // always "loaded." [NOT LOADED] belongs only on a real import whose
        // SOV hasn't rebound yet, not on every volume right after restore.
        if (!IsLoaded && NodeKind != KrillTreeNodeKind.Volume)
        {
            prefix += "[NOT LOADED] ";
        }
        // Trim drops the prefix's trailing space, so an empty DisplayName yields just the tags.
        return (prefix + DisplayName).Trim();
    }

    /// <summary>
    /// Copies only the display and state fields; NodeKind, DomainId and ViewportIRefId are not
    /// carried over.
    /// </summary>
    public SplatObjectViewModel ToViewModel()
    {
        return new SplatObjectViewModel
        {
            DisplayName = DisplayName,
            FilePath = FilePath,
            ObjectId = RhinoObjectId,
            IsLoaded = IsLoaded,
            IsMissing = IsMissing,
            IsEnabled = IsEnabled,
            IsProxyVisible = IsProxyVisible
        };
    }
}
