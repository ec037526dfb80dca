// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Render;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
        {
            FileName = fileName; Merge = merge; Reference = reference;
        }
        public string FileName { get; }
        public bool Merge { get; }
        public bool Reference { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    public sealed class RhinoDoc
    {
        static readonly List<RhinoDoc> _openDocs = new List<RhinoDoc>();
        static uint _nextSerial;
        static RhinoDoc _activeDoc;

        RhinoDoc(string name)
        {
            RuntimeSerialNumber = ++_nextSerial;
            Name = name;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Strings = new DocumentStringTable(this);
            Views = new ViewTable(this);
            Lights = new LightTable(this);
            Layers.AddDefault(new Layer { Name = "Default" });
        }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        public static RhinoDoc ActiveDoc
        {
            get => _activeDoc;
            set { if (value == null || _openDocs.Contains(value)) _activeDoc = value; }
        }

        public static RhinoDoc[] OpenDocuments() => _openDocs.ToArray();

        // Host side: a new, empty, active document (raises NewDocument).
        public static RhinoDoc Create(string modelTemplateFileName = null)
        {
            var doc = new RhinoDoc(null);
            _openDocs.Add(doc);
            _activeDoc = doc;
            NewDocument?.Invoke(doc, new DocumentEventArgs(doc));
            return doc;
        }

        // Host side: make this the document opened from a file (raises BeginOpenDocument/EndOpenDocument).
        // The file itself is not read; Path and Name take its name.
        public void Open(string path, bool merge = false, bool reference = false)
        {
            BeginOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this, path, merge, reference));
            if (!merge && !reference)
            {
                Path = path;
                Name = System.IO.Path.GetFileName(path);
                Modified = false;
            }
            EndOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this, path, merge, reference));
        }

        // Host side: raises BeginSaveDocument and takes the path as the document's path (nothing is written).
        public void Save(string path)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path));
            Path = path;
            Name = System.IO.Path.GetFileName(path);
            Modified = false;
        }

        // Host side: raises CloseDocument and removes the document from the open documents.
        public void Close()
        {
            if (!_openDocs.Contains(this)) return;
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            _openDocs.Remove(this);
            if (_activeDoc == this) _activeDoc = _openDocs.LastOrDefault();
        }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public bool Modified { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public bool InGetPoint => Rhino.Input.Custom.GetPoint.ActiveCount > 0;

        // The block editor: the instance whose definition is being edited and the objects the document held when it opened.
        internal (InstanceObject Instance, HashSet<Guid> Before) BlockEditing { get; set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public DocumentStringTable Strings { get; }
        public ViewTable Views { get; }
        public LightTable Lights { get; }

        // ---- undo ----
        sealed class UndoRecord
        {
            public uint Serial;
            public string Description;
            public readonly List<Action> Steps = new List<Action>();
        }

        readonly List<UndoRecord> _undo = new List<UndoRecord>();
        readonly List<UndoRecord> _redo = new List<UndoRecord>();
        UndoRecord _recording;
        int _recordDepth;
        uint _nextUndoSerial;

        public bool UndoRecordingEnabled { get; set; } = true;
        public bool UndoActive { get; private set; }
        public bool RedoActive { get; private set; }

        public uint BeginUndoRecord(string description)
        {
            if (!UndoRecordingEnabled) return 0;
            if (_recording == null)
            {
                _recording = new UndoRecord { Serial = ++_nextUndoSerial, Description = description };
                _recordDepth = 0;
            }
            _recordDepth++;
            return _recording.Serial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_recording == null || undoRecordSerialNumber != _recording.Serial) return false;
            if (--_recordDepth > 0) return true;
            var rec = _recording;
            _recording = null;
            if (rec.Steps.Count > 0)
            {
                _undo.Add(rec);
                if (!UndoActive && !RedoActive) _redo.Clear();
            }
            return true;
        }

        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoEvent, object tag)
        {
            if (undoEvent == null || _recording == null || !UndoRecordingEnabled) return false;
            _recording.Steps.Add(() => undoEvent(this, new CustomUndoEventArgs(this, tag)));
            return true;
        }

        // Called by the tables for every change they make while an undo record is open.
        internal void RecordUndoStep(Action undo)
        {
            if (_recording != null && UndoRecordingEnabled) _recording.Steps.Add(undo);
        }

        public bool Undo() => Replay(_undo, _redo, true);
        public bool Redo() => Replay(_redo, _undo, false);

        bool Replay(List<UndoRecord> from, List<UndoRecord> to, bool undo)
        {
            if (from.Count == 0 || _recording != null) return false;
            var rec = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            Command.RaiseUndoRedo(new UndoRedoEventArgs(this, undo ? UndoRedoEventArgs.Kind.BeginUndo : UndoRedoEventArgs.Kind.BeginRedo));
            if (undo) UndoActive = true; else RedoActive = true;
            var inverse = new UndoRecord { Serial = ++_nextUndoSerial, Description = rec.Description };
            _recording = inverse;
            _recordDepth = 1;
            try
            {
                for (int i = rec.Steps.Count - 1; i >= 0; i--) rec.Steps[i]();
            }
            finally
            {
                _recording = null;
                _recordDepth = 0;
                UndoActive = RedoActive = false;
            }
            if (inverse.Steps.Count > 0) to.Add(inverse);
            Command.RaiseUndoRedo(new UndoRedoEventArgs(this, undo ? UndoRedoEventArgs.Kind.EndUndo : UndoRedoEventArgs.Kind.EndRedo));
            Views.Redraw();
            return true;
        }

        // ---- event raising for the tables ----
        internal void RaiseAdd(RhinoObject o) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseDelete(RhinoObject o) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseUndelete(RhinoObject o) { Modified = true; UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseReplace(RhinoObject oldObj, RhinoObject newObj)
        {
            Modified = true;
            ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, newObj));
        }
        internal void RaiseModifyAttributes(RhinoObject o, ObjectAttributes oldAttrs, ObjectAttributes newAttrs)
        {
            Modified = true;
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttrs, newAttrs));
        }
        internal void RaiseBeforeTransform(RhinoObject[] objs, Transform xform, bool copy) =>
            BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(objs, xform, copy));
        internal void RaiseAfterTransform(RhinoObject[] objs, Transform xform, bool copy) =>
            AfterTransformObjects?.Invoke(this, new RhinoAfterTransformObjectsEventArgs(objs, xform));
        internal void RaiseSelect(RhinoObject[] objs, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(this, objs);
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }
        internal void RaiseDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void RaiseLayerEvent(LayerTableEventType type, int index, Layer oldState)
        {
            Modified = true;
            LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState));
        }
        internal void RaiseIdefEvent(InstanceDefinitionTableEventType type, int index, InstanceDefinitionGeometry oldState)
        {
            Modified = true;
            InstanceDefinitionTableEvent?.Invoke(this, new InstanceDefinitionTableEventArgs(this, type, index, oldState));
        }

        public override string ToString() => Name ?? "Untitled";
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
        Current = 5,
    }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState)
        {
            Document = doc; EventType = type; LayerIndex = index; OldState = oldState;
        }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState => LayerIndex >= 0 && LayerIndex < Document.Layers.Count ? Document.Layers[LayerIndex] : null;
    }

    public enum InstanceDefinitionTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4,
    }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, int index,
            InstanceDefinitionGeometry oldState)
        {
            Document = doc; EventType = type; InstanceDefinitionIndex = index; OldState = oldState;
        }
        public RhinoDoc Document { get; }
        public InstanceDefinitionTableEventType EventType { get; }
        public int InstanceDefinitionIndex { get; }
        public InstanceDefinitionGeometry OldState { get; }
        public InstanceDefinition NewState => Document.InstanceDefinitions[InstanceDefinitionIndex];
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        readonly List<Guid> _order = new List<Guid>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;

        // Active objects: not deleted and not the geometry of a block definition.
        IEnumerable<RhinoObject> Active => _order.Select(id => _byId[id]).Where(o => !o.IsDeleted && !o.IsInstanceDefinitionGeometry);

        public int Count => Active.Count();
        public IEnumerator<RhinoObject> GetEnumerator() => Active.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal Guid AddObject(RhinoObject obj, bool raise = true)
        {
            if (obj.Id == Guid.Empty || _byId.ContainsKey(obj.Id)) obj.Id = Guid.NewGuid();
            obj.Attributes.ObjectId = obj.Id;
            obj.Document = _doc;
            obj.Commit();
            _byId[obj.Id] = obj;
            _order.Add(obj.Id);
            if (!obj.IsInstanceDefinitionGeometry)
            {
                var id = obj.Id;
                _doc.RecordUndoStep(() => Delete(id, true));
            }
            if (raise) _doc.RaiseAdd(obj);
            return obj.Id;
        }

        static ObjectAttributes PrepareAttributes(ObjectAttributes attributes) =>
            attributes?.Duplicate() ?? new ObjectAttributes();

        public Guid Add(GeometryBase geometry) => Add(geometry, null);

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            return AddObject(new RhinoObject(geometry, PrepareAttributes(attributes)));
        }

        public Guid AddPointCloud(PointCloud cloud) => AddPointCloud(cloud, null);

        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes)
        {
            if (cloud == null) return Guid.Empty;
            return AddObject(new RhinoObject(cloud.Duplicate(), PrepareAttributes(attributes)));
        }


        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
            AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted || !instanceXform.IsValid) return Guid.Empty;
            var geometry = new InstanceReferenceGeometry(def.Id, instanceXform);
            return AddObject(new InstanceObject(geometry, PrepareAttributes(attributes)));
        }

        public RhinoObject FindId(Guid id) => id != Guid.Empty && _byId.TryGetValue(id, out var o) ? o : null;

        public RhinoObject[] FindByObjectType(ObjectType filter) =>
            Active.Where(o => (o.ObjectType & filter) != 0).ToArray();

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            Active.Where(o => (o.ObjectType & typeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings ??= new ObjectEnumeratorSettings();
            var list = new List<RhinoObject>();
            foreach (var id in _order)
            {
                var o = _byId[id];
                if (o.IsInstanceDefinitionGeometry) continue;
                if (o.IsDeleted && !settings.DeletedObjects) continue;
                var mode = o.Attributes.Mode;
                bool hidden = mode == ObjectMode.Hidden || !o.Attributes.Visible;
                if (hidden ? !settings.HiddenObjects : mode == ObjectMode.Locked ? !settings.LockedObjects : !settings.NormalObjects)
                    continue;
                if ((o.ObjectType & settings.ObjectTypeFilter) == 0) continue;
                list.Add(o);
            }
            return list;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            Active.Where(o => o.IsSelected(false) > 0).ToList();

        internal IEnumerable<InstanceObject> ReferencesTo(Guid defId) =>
            Active.OfType<InstanceObject>().Where(i => i.InstanceDefinitionId == defId);

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindId(objectId);
            return o != null && Delete(o, quiet);
        }

        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.IsDeleted || obj.Document != _doc || obj.IsInstanceDefinitionGeometry) return false;
            if (obj.IsSelected(false) > 0) obj.Select(false);
            obj.IsDeleted = true;
            var id = obj.Id;
            _doc.RecordUndoStep(() => Undelete(id));
            _doc.RaiseDelete(obj);
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));

        public bool Undelete(Guid objectId)
        {
            var o = FindId(objectId);
            if (o == null || !o.IsDeleted) return false;
            o.IsDeleted = false;
            _doc.RecordUndoStep(() => Delete(objectId, true));
            _doc.RaiseUndelete(o);
            return true;
        }

        // Replaces the geometry of an object: a new RhinoObject with the same id and attributes takes its place.
        internal bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old == null || old.IsDeleted || geometry == null) return false;
            if (old is InstanceObject && geometry is not InstanceReferenceGeometry) return false;
            var fresh = old is InstanceObject
                ? new InstanceObject((InstanceReferenceGeometry)geometry, old.Attributes.Duplicate())
                : new RhinoObject(geometry, old.Attributes.Duplicate());
            fresh.Id = old.Id;
            fresh.Document = _doc;
            fresh.IsInstanceDefinitionGeometry = old.IsInstanceDefinitionGeometry;
            fresh.SelectionState = old.SelectionState;
            fresh.Commit();
            _byId[objectId] = fresh;
            old.IsDeleted = true;
            var oldGeometry = old.Geometry;
            _doc.RecordUndoStep(() => ReplaceGeometry(objectId, oldGeometry));
            _doc.RaiseReplace(old, fresh);
            _doc.RaiseDelete(old);
            _doc.RaiseAdd(fresh);
            return true;
        }

        public bool Replace(Guid objectId, PointCloud pointcloud) => ReplaceGeometry(objectId, pointcloud?.Duplicate());
        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh?.Duplicate());
        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep?.Duplicate());
        public bool Replace(Guid objectId, Point3d point) => ReplaceGeometry(objectId, new Point(point));

        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var o = FindId(objectId);
            return o == null ? Guid.Empty : Transform(o, xform, deleteOriginal);
        }

        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.IsDeleted || !xform.IsValid) return Guid.Empty;
            var objs = new[] { obj };
            _doc.RaiseBeforeTransform(objs, xform, !deleteOriginal);
            var geometry = obj.Geometry.Duplicate();
            geometry.Transform(xform);
            Guid result;
            if (deleteOriginal)
                result = ReplaceGeometry(obj.Id, geometry) ? obj.Id : Guid.Empty;
            else
                result = AddObject(obj is InstanceObject
                    ? new InstanceObject((InstanceReferenceGeometry)geometry, obj.Attributes.Duplicate())
                    : new RhinoObject(geometry, obj.Attributes.Duplicate()));
            var after = FindId(result);
            _doc.RaiseAfterTransform(after != null ? new[] { after } : Array.Empty<RhinoObject>(), xform, !deleteOriginal);
            return result;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) =>
            ModifyAttributes(FindId(objectId), newAttributes, quiet);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null || obj.Document != _doc) return false;
            var copy = newAttributes.Duplicate();
            copy.ObjectId = obj.Id;
            obj.Attributes = copy;
            return obj.CommitChanges();
        }

        public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) =>
            ModifyAttributes(objref?.Object(), newAttributes, quiet);

        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) => Select(objectId, select, true);
        public bool Select(Guid objectId, bool select, bool syncHighlight) => FindId(objectId)?.Select(select, syncHighlight) > 0 || !select && FindId(objectId) != null;

        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));

        public int UnselectAll() => UnselectAll(false);

        public int UnselectAll(bool ignorePersistentSelections)
        {
            var selected = Active.Where(o => o.SelectionState > 0).ToArray();
            foreach (var o in selected) o.SelectionState = 0;
            if (selected.Length > 0) _doc.RaiseDeselectAll(selected.Length);
            return selected.Length;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);

        bool SetMode(Guid objectId, ObjectMode mode)
        {
            var o = FindId(objectId);
            if (o == null || o.IsDeleted) return false;
            if (mode != ObjectMode.Normal && o.IsSelected(false) > 0) o.Select(false);
            var attrs = o.Attributes.Duplicate();
            attrs.Mode = mode;
            return ModifyAttributes(o, attrs, true);
        }

        public ObjRef[] PickObjects(PickContext pickContext)
        {
            if (pickContext == null) return Array.Empty<ObjRef>();
            var hits = new List<(RhinoObject obj, double depth)>();
            foreach (var o in Active)
            {
                if (!o.Visible) continue;
                if (pickContext.Hit(o, out double depth)) hits.Add((o, depth));
            }
            return hits.OrderBy(h => h.depth).Select(h => new ObjRef(h.obj)).ToArray();
        }

        internal void AddDefinitionMember(RhinoObject obj) => AddObject(obj, false);

        internal void RemoveDefinitionMember(RhinoObject obj)
        {
            obj.IsDeleted = true;
        }

        internal void UndeleteDefinitionMember(RhinoObject obj)
        {
            obj.IsDeleted = false;
        }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal Layer FindIdInternal(Guid id) => _layers.FirstOrDefault(l => l.Id == id);

        internal string FullPathOf(Layer layer)
        {
            var parts = new List<string>();
            var l = layer;
            int guard = 0;
            while (l != null && guard++ < 64)
            {
                parts.Insert(0, l.Name);
                l = l.ParentLayerId == Guid.Empty ? null : FindIdInternal(l.ParentLayerId);
            }
            return string.Join("::", parts);
        }

        internal void AddDefault(Layer layer)
        {
            layer.Id = Guid.NewGuid();
            layer.Owner = this;
            layer.Index = 0;
            _layers.Add(layer);
        }

        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            var copy = layer.Duplicate();
            if (copy.Id == Guid.Empty || _layers.Any(l => l.Id == copy.Id)) copy.Id = Guid.NewGuid();
            if (copy.ParentLayerId != Guid.Empty && FindIdInternal(copy.ParentLayerId) == null) return -1;
            copy.Owner = this;
            string path = FullPathOf(copy);
            if (_layers.Any(l => !l.IsDeleted && string.Equals(l.FullPath, path, StringComparison.OrdinalIgnoreCase))) return -1;
            copy.Index = _layers.Count;
            _layers.Add(copy);
            int index = copy.Index;
            _doc.RecordUndoStep(() => Delete(index, true));
            _doc.RaiseLayerEvent(LayerTableEventType.Added, copy.Index, null);
            return copy.Index;
        }

        internal bool Delete(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted || layerIndex == 0) return false;
            if (_doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
            var old = layer.Duplicate();
            layer.IsDeleted = true;
            _doc.RecordUndoStep(() => Undelete(layerIndex));
            _doc.RaiseLayerEvent(LayerTableEventType.Deleted, layerIndex, old);
            return true;
        }

        internal bool Undelete(int layerIndex)
        {
            var layer = this[layerIndex];
            if (layer == null || !layer.IsDeleted) return false;
            var old = layer.Duplicate();
            layer.IsDeleted = false;
            _doc.RecordUndoStep(() => Delete(layerIndex, true));
            _doc.RaiseLayerEvent(LayerTableEventType.Undeleted, layerIndex, old);
            return true;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            var layer = _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return layer?.Index ?? notFoundReturnValue;
        }

        public Layer FindIndex(int index) => this[index];

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || newSettings == null) return false;
            var old = layer.Duplicate();
            layer.CopyFrom(newSettings);
            _doc.RecordUndoStep(() => Modify(old, layerIndex, true));
            _doc.RaiseLayerEvent(LayerTableEventType.Modified, layerIndex, old);
            return true;
        }
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _defs.Count;
        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;
        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.Where(d => !d.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        RhinoObject[] AddMembers(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes, Point3d basePoint)
        {
            var geoms = geometry?.ToArray() ?? Array.Empty<GeometryBase>();
            var attrs = attributes?.ToArray() ?? Array.Empty<ObjectAttributes>();
            var toBase = Transform.Translation(Point3d.Origin - basePoint);
            var members = new List<RhinoObject>();
            for (int i = 0; i < geoms.Length; i++)
            {
                if (geoms[i] == null) continue;
                var g = geoms[i].Duplicate();
                if (basePoint != Point3d.Origin) g.Transform(toBase);
                var a = i < attrs.Length && attrs[i] != null ? attrs[i].Duplicate() : new ObjectAttributes();
                a.ObjectId = Guid.Empty;
                var member = g is InstanceReferenceGeometry irg ? new InstanceObject(irg, a) : new RhinoObject(g, a);
                member.IsInstanceDefinitionGeometry = true;
                _doc.Objects.AddDefinitionMember(member);
                members.Add(member);
            }
            return members.ToArray();
        }

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null) return -1;
            var members = AddMembers(geometry, attributes, basePoint);
            if (members.Length == 0) return -1;
            var def = new InstanceDefinition(_doc, _defs.Count) { Name = name, Description = description };
            def.Members = members;
            _defs.Add(def);
            int index = def.Index;
            _doc.RecordUndoStep(() => Delete(index, true, true));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Added, index, null);
            return index;
        }

        public InstanceDefinition Find(string instanceDefinitionName) =>
            _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id);

        public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet) =>
            idef != null && Modify(idef.Index, newName, newDescription, quiet);

        public bool Modify(int idefIndex, string newName, string newDescription, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted || string.IsNullOrEmpty(newName)) return false;
            var other = Find(newName);
            if (other != null && other != def) return false;
            var old = def.Snapshot();
            string oldName = def.Name, oldDescription = def.Description;
            def.Name = newName;
            def.Description = newDescription;
            _doc.RecordUndoStep(() => Modify(idefIndex, oldName, oldDescription, true));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Modified, idefIndex, old);
            return true;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            var members = AddMembers(newGeometry, newAttributes, Point3d.Origin);
            if (members.Length == 0) return false;
            var old = def.Snapshot();
            var oldMembers = def.Members;
            foreach (var m in oldMembers) _doc.Objects.RemoveDefinitionMember(m);
            def.Members = members;
            _doc.RecordUndoStep(() => RestoreMembers(idefIndex, oldMembers));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Modified, idefIndex, old);
            return true;
        }

        void RestoreMembers(int idefIndex, RhinoObject[] members)
        {
            var def = this[idefIndex];
            if (def == null) return;
            var old = def.Snapshot();
            var current = def.Members;
            foreach (var m in current) _doc.Objects.RemoveDefinitionMember(m);
            foreach (var m in members) _doc.Objects.UndeleteDefinitionMember(m);
            def.Members = members;
            _doc.RecordUndoStep(() => RestoreMembers(idefIndex, current));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Modified, idefIndex, old);
        }

        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            var refs = _doc.Objects.ReferencesTo(def.Id).ToArray();
            if (refs.Length > 0 && !deleteReferences) return false;
            foreach (var r in refs) _doc.Objects.Delete(r, true);
            var old = def.Snapshot();
            def.IsDeleted = true;
            _doc.RecordUndoStep(() => Undelete(idefIndex));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Deleted, idefIndex, old);
            return true;
        }

        internal bool Undelete(int idefIndex)
        {
            var def = this[idefIndex];
            if (def == null || !def.IsDeleted) return false;
            var old = def.Snapshot();
            def.IsDeleted = false;
            _doc.RecordUndoStep(() => Delete(idefIndex, false, true));
            _doc.RaiseIdefEvent(InstanceDefinitionTableEventType.Undeleted, idefIndex, old);
            return true;
        }
    }

    // The document's user strings (RhinoDoc.Strings).
    public sealed class DocumentStringTable
    {
        readonly RhinoDoc _doc;
        readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        internal DocumentStringTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _entries.Count;

        int IndexOf(string key) => _entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public string GetValue(string key)
        {
            int i = IndexOf(key);
            return i >= 0 ? _entries[i].Value : null;
        }

        public string SetString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return null;
            int i = IndexOf(key);
            string old = i >= 0 ? _entries[i].Value : null;
            if (value == null)
            {
                if (i >= 0) _entries.RemoveAt(i);
            }
            else if (i >= 0) _entries[i] = new KeyValuePair<string, string>(_entries[i].Key, value);
            else _entries.Add(new KeyValuePair<string, string>(key, value));
            if (old != value)
            {
                _doc.Modified = true;
                _doc.RecordUndoStep(() => SetString(key, old));
            }
            return old;
        }

        public void Delete(string key) => SetString(key, null);
    }

    public sealed class LightTable
    {
        internal LightTable(RhinoDoc doc) { Sun = new Sun(); Skylight = new Skylight(); }
        public Sun Sun { get; }
        public Skylight Skylight { get; }
    }
}

// Krill imports this namespace; it calls nothing in it.
namespace Rhino.FileIO
{
    public class FileReadOptions
    {
    }
}
