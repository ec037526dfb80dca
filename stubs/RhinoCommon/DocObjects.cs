// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Detail = 0x8000,
        Hatch = 0x10000,
        ClipPlane = 0x20000,
        Extrusion = 0x40000000,
        SubD = 0x1000000,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
        InstanceDefinitionObject = 3,
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3,
    }

    public abstract class ModelComponent
    {
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
    }

    public sealed class ObjectAttributes
    {
        NameValueCollection _userStrings = new NameValueCollection();
        Guid _displayModeOverride;
        readonly HashSet<Guid> _hideInDetail = new HashSet<Guid>();

        public Guid ObjectId { get; set; }
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new NameValueCollection(_userStrings);
            foreach (var id in _hideInDetail) copy._hideInDetail.Add(id);
            return copy;
        }

        public string GetUserString(string key) => key == null ? null : _userStrings[key];

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }

        public bool DeleteUserString(string key)
        {
            if (key == null || _userStrings[key] == null) return false;
            _userStrings.Remove(key);
            return true;
        }

        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        public bool SetDisplayModeOverride(DisplayModeDescription mode)
        {
            if (mode == null) return false;
            _displayModeOverride = mode.Id;
            return true;
        }

        public void RemoveDisplayModeOverride() => _displayModeOverride = Guid.Empty;
        public bool HasHideInDetailOverrideSet(Guid detailId) => _hideInDetail.Contains(detailId);
        public bool AddHideInDetailOverride(Guid detailId) => _hideInDetail.Add(detailId);

        internal bool SameAs(ObjectAttributes other)
        {
            if (other == null) return false;
            if (Name != other.Name || LayerIndex != other.LayerIndex || ObjectColor != other.ObjectColor
                || ColorSource != other.ColorSource || Visible != other.Visible || Mode != other.Mode
                || _displayModeOverride != other._displayModeOverride || !_hideInDetail.SetEquals(other._hideInDetail)
                || _userStrings.Count != other._userStrings.Count)
                return false;
            foreach (string key in _userStrings.AllKeys)
                if (_userStrings[key] != other._userStrings[key]) return false;
            return true;
        }
    }

    public class RhinoObject : ModelComponent
    {
        static uint _nextSerial;
        ObjectAttributes _committed;
        Transform? _dynamicTransform;
        Mesh[] _renderMeshes;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            RuntimeSerialNumber = ++_nextSerial;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; }
        public RhinoDoc Document { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public bool IsDeleted { get; internal set; }
        public bool IsInstanceDefinitionGeometry { get; internal set; }
        internal int SelectionState { get; set; }

        public string Name => Attributes.Name;
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;

        public bool Visible
        {
            get
            {
                if (IsDeleted || !Attributes.Visible || IsHidden) return false;
                var layer = Document?.Layers[Attributes.LayerIndex];
                return layer == null || layer.IsVisible;
            }
        }

        internal void Commit() => _committed = Attributes.Duplicate();

        // Writes the edited Attributes back to the document (raises ModifyObjectAttributes when they changed).
        public bool CommitChanges()
        {
            if (Document == null || IsDeleted) return false;
            var old = _committed ?? new ObjectAttributes();
            if (old.SameAs(Attributes)) return true;
            Attributes.ObjectId = Id;
            Commit();
            var committedOld = old;
            var id = Id;
            Document.RecordUndoStep(() => Document.Objects.ModifyAttributes(id, committedOld, true));
            Document.RaiseModifyAttributes(this, old, Attributes);
            return true;
        }

        public int IsSelected(bool checkSubObjects) => IsDeleted ? 0 : SelectionState;

        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (IsDeleted || IsInstanceDefinitionGeometry || Attributes.Mode != ObjectMode.Normal || !Attributes.Visible) return false;
            if (!ignoreSelectionState && SelectionState > 0) return false;
            var layer = Document?.Layers[Attributes.LayerIndex];
            if (layer != null && !ignoreLayerVisibility && !layer.IsVisible) return false;
            if (layer != null && !ignoreLayerLocking && layer.IsLocked) return false;
            return true;
        }

        public int Select(bool on) => Select(on, true);
        public int Select(bool on, bool syncHighlight) => Select(on, syncHighlight, true, false, false, false);

        public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking,
            bool ignoreLayerVisibility)
        {
            if (Document == null || IsDeleted) return 0;
            if (!on)
            {
                if (SelectionState == 0) return 0;
                SelectionState = 0;
                Document.RaiseSelect(new[] { this }, false);
                return 0;
            }
            if (!IsSelectable(true, ignoreGripsState, ignoreLayerLocking, ignoreLayerVisibility)) return 0;
            int state = persistentSelect ? 2 : 1;
            if (SelectionState == state) return state;
            SelectionState = state;
            Document.RaiseSelect(new[] { this }, true);
            return state;
        }

        public bool HasDynamicTransform => _dynamicTransform.HasValue;

        public bool GetDynamicTransform(out Transform transform)
        {
            transform = _dynamicTransform ?? Transform.Identity;
            return _dynamicTransform.HasValue;
        }

        // Host side: the transform of an object being dragged (a test sets it to stand for a gumball drag).
        public void SetDynamicTransform(Transform? transform) => _dynamicTransform = transform;

        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            _renderMeshes = Geometry switch
            {
                Mesh m => new[] { m },
                Brep b => Mesh.CreateFromBrep(b, parameters),
                Extrusion e => Mesh.CreateFromBrep(e.ToBrep(), parameters),
                _ => null
            };
            return _renderMeshes?.Length ?? 0;
        }

        public Mesh[] GetMeshes(MeshType meshType) => _renderMeshes ?? (Geometry is Mesh m ? new[] { m } : Array.Empty<Mesh>());

        public BoundingBox GetBoundingBox() => Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;

        public override string ToString() => $"{ObjectType} {Id}";
    }

    public sealed class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceReferenceGeometry geometry, ObjectAttributes attributes) : base(geometry, attributes) { }

        internal Guid InstanceDefinitionId => ((InstanceReferenceGeometry)Geometry).ParentIdefId;
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
        public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(InstanceDefinitionId);
    }

    public sealed class DetailViewObject : RhinoObject
    {
        internal DetailViewObject(RhinoViewport viewport) : base(new Rhino.Geometry.Point(Point3d.Origin), null) { Viewport = viewport; }
        public RhinoViewport Viewport { get; }
    }

    public sealed class Layer : ModelComponent
    {
        internal Rhino.DocObjects.Tables.LayerTable Owner;
        readonly Dictionary<Guid, bool> _perViewportVisible = new Dictionary<Guid, bool>();

        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public Guid ParentLayerId { get; set; }
        public bool IsDeleted { get; internal set; }
        public string FullPath => Owner?.FullPathOf(this) ?? Name;

        public Layer Duplicate()
        {
            var copy = new Layer();
            copy.CopyFrom(this);
            copy.Id = Id;
            copy.Index = Index;
            copy.Owner = Owner;
            copy.IsDeleted = IsDeleted;
            return copy;
        }

        internal void CopyFrom(Layer other)
        {
            Name = other.Name;
            Color = other.Color;
            IsVisible = other.IsVisible;
            IsLocked = other.IsLocked;
            ParentLayerId = other.ParentLayerId;
            _perViewportVisible.Clear();
            foreach (var kv in other._perViewportVisible) _perViewportVisible[kv.Key] = kv.Value;
        }

        public bool HasPerViewportSettings(Guid viewportId) => _perViewportVisible.ContainsKey(viewportId);
        public bool PerViewportIsVisible(Guid viewportId) => _perViewportVisible.TryGetValue(viewportId, out var v) ? v : IsVisible;
        public void SetPerViewportVisible(Guid viewportId, bool visible) => _perViewportVisible[viewportId] = visible;
        public override string ToString() => FullPath;
    }

    public sealed class InstanceDefinition : InstanceDefinitionGeometry
    {
        readonly RhinoDoc _doc;

        internal InstanceDefinition(RhinoDoc doc, int index)
        {
            _doc = doc;
            Index = index;
            Id = Guid.NewGuid();
        }

        internal RhinoObject[] Members { get; set; } = Array.Empty<RhinoObject>();
        public bool IsDeleted { get; internal set; }

        public RhinoObject[] GetObjects() => Members.ToArray();
        public Guid[] GetObjectIds() => Members.Select(m => m.Id).ToArray();

        // wheretoLook: 0 = top level references, 1 = top level and nested, 2 = all (nested included).
        public InstanceObject[] GetReferences(int wheretoLook)
        {
            var direct = _doc.Objects.ReferencesTo(Id).ToList();
            if (wheretoLook == 0) return direct.ToArray();
            var result = new List<InstanceObject>(direct);
            foreach (var container in GetContainers())
                result.AddRange(container.GetReferences(wheretoLook));
            return result.Distinct().ToArray();
        }

        // The definitions whose geometry holds a reference to this one.
        public InstanceDefinition[] GetContainers() =>
            _doc.InstanceDefinitions.Where(d => d != this && d.Members.Any(m =>
                m is InstanceObject io && io.InstanceDefinitionId == Id)).ToArray();

        internal InstanceDefinitionGeometry Snapshot()
        {
            var s = new InstanceDefinitionGeometry { Name = Name, Description = Description };
            s.Id = Id;
            s.Index = Index;
            s.CopyUserStrings(this);
            return s;
        }
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    }

    public class ObjRef
    {
        readonly RhinoObject _object;
        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
        public Guid ObjectId => _object?.Id ?? Guid.Empty;
        public RhinoObject Object() => _object;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject newObj) { Document = doc; NewRhinoObject = newObj; }
        public RhinoDoc Document { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttrs, ObjectAttributes newAttrs)
        {
            Document = doc; RhinoObject = obj; OldAttributes = oldAttrs.Duplicate(); NewAttributes = newAttrs.Duplicate();
        }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Transform xform, bool copy)
        {
            Objects = objects; Transform = xform; ObjectsWillBeCopied = copy;
        }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
        public Transform Transform { get; }
        public bool ObjectsWillBeCopied { get; }
    }

    public class RhinoAfterTransformObjectsEventArgs : EventArgs
    {
        internal RhinoAfterTransformObjectsEventArgs(RhinoObject[] objects, Transform xform) { Objects = objects; Transform = xform; }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
        public Transform Transform { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects) { Document = doc; RhinoObjects = objects; }
        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}

namespace Rhino.Geometry
{
    public class InstanceDefinitionGeometry : ModelComponent
    {
        NameValueCollection _userStrings = new NameValueCollection();

        public string Name { get; internal set; }
        public string Description { get; internal set; }

        public string GetUserString(string key) => key == null ? null : _userStrings[key];

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }

        internal void CopyUserStrings(InstanceDefinitionGeometry other) => _userStrings = new NameValueCollection(other._userStrings);
    }

    public sealed class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);
        public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var def = RhinoDoc.OpenDocuments().Select(d => d.InstanceDefinitions.FindId(ParentIdefId)).FirstOrDefault(d => d != null);
            var box = BoundingBox.Empty;
            if (def == null) return box;
            foreach (var m in def.GetObjects())
            {
                var b = m.Geometry.GetBoundingBox(accurate);
                if (b.Transform(Xform)) box.Union(b);
            }
            return box;
        }
    }
}
