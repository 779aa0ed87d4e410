// Stand-in for the Rhino host: document objects, layers, views and the tables that hold them.
// The renderer is not rebuilt, so a captured view is a plain white bitmap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// These flag values differ from RhinoCommon's, where Curve is 4, Brep 16 and Mesh 32.
    /// </summary>
    [Flags]
    public enum ObjectType : uint { None = 0, Curve = 1, Brep = 2, Mesh = 4, AnyObject = uint.MaxValue }

    public sealed class ObjectAttributes
    {
        public int LayerIndex { get; internal set; }
    }

    public class RhinoObject
    {
        private readonly bool _hasHistory;

        internal RhinoObject(GeometryBase geometry, int layerIndex, bool hasHistory)
        {
            Geometry = geometry;
            Attributes.LayerIndex = layerIndex;
            _hasHistory = hasHistory;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; } = new ObjectAttributes();
        public ObjectType ObjectType => Geometry is Curve ? ObjectType.Curve : Geometry is Brep ? ObjectType.Brep : Geometry is Mesh ? ObjectType.Mesh : ObjectType.None;
        public bool IsDeleted { get; internal set; }
        /// <summary>
        /// IsHidden and IsLocked are never set, so they stay false here. In Rhino they follow the
        /// object's state.
        /// </summary>
        public bool IsHidden { get; }
        public bool IsLocked { get; }
        internal bool Selected { get; set; }

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

        public bool HasHistoryRecord() => _hasHistory;
    }

    public sealed class Layer
    {
        internal Layer(string name, string fullPath)
        {
            Name = name;
            FullPath = fullPath;
        }

        public string Name { get; }
        /// <summary>"Parent::Child" for a child layer.</summary>
        public string FullPath { get; }
        /// <summary>
        /// Never set, so it is always false in this stub.
        /// </summary>
        public bool IsDeleted { get; }
    }

    public sealed class ObjectTable : FileIO.CommonComponentTable<RhinoObject>
    {
        private readonly RhinoDoc _doc;

        internal ObjectTable(RhinoDoc doc) : base(o => o.Id) { _doc = doc; }

        public int HistoryRecordCount => Live.Count(o => o.HasHistoryRecord());

        private IEnumerable<RhinoObject> Live => Items.Where(o => !o.IsDeleted);

        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => Live.Where(o => (o.ObjectType & filter) != 0).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live.Where(o => o.Selected).ToArray();

        public void UnselectAll()
        {
            foreach (var obj in Items) obj.Selected = false;
        }

        /// <summary>True only when the object's selection changed.</summary>
        public bool Select(Guid id, bool select)
        {
            var obj = FindId(id);
            if (obj == null || obj.IsDeleted || obj.Selected == select) return false;
            obj.Selected = select;
            return true;
        }

        /// <summary>Adds geometry on the current layer; it has a history record while history is recorded.</summary>
        internal void Add(GeometryBase geometry)
        {
            bool history = ApplicationSettings.HistorySettings.RecordingEnabled || ApplicationSettings.HistorySettings.RecordNextCommand;
            ApplicationSettings.HistorySettings.RecordNextCommand = false;
            Items.Add(new RhinoObject(geometry, _doc.Layers.CurrentLayerIndex, history));
            _doc.Modified = true;
        }

        /// <summary>Deletes the selected objects and returns how many there were.</summary>
        internal int DeleteSelected()
        {
            var selected = GetSelectedObjects(false, false).ToArray();
            foreach (var obj in selected)
            {
                obj.Selected = false;
                obj.IsDeleted = true;
            }
            if (selected.Length > 0) _doc.Modified = true;
            return selected.Length;
        }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer> { new Layer("Default", "Default") };

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];
        internal int CurrentLayerIndex { get; private set; }

        /// <summary>Creates the layer and its parents when they are missing, and makes it current.</summary>
        internal void MakeCurrent(string fullPath)
        {
            string path = null;
            foreach (string name in fullPath.Split(new[] { "::" }, StringSplitOptions.None))
            {
                path = path == null ? name : path + "::" + name;
                CurrentLayerIndex = _layers.FindIndex(l => string.Equals(l.FullPath, path, StringComparison.OrdinalIgnoreCase));
                if (CurrentLayerIndex >= 0) continue;
                _layers.Add(new Layer(name, path));
                CurrentLayerIndex = _layers.Count - 1;
            }
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();

        /// <summary>
        /// Does nothing here, where Rhino redraws its views.
        /// </summary>
        public void Redraw() { }
    }

    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        public Bitmap CaptureToBitmap(Size size)
        {
            // Always a blank white image of the requested size. Rhino renders the view into it.
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.White);
            return bitmap;
        }
    }

    public sealed class RhinoViewport
    {
        /// <summary>
        /// Always "Perspective", where Rhino gives the viewport's own name.
        /// </summary>
        public string Name { get; } = "Perspective";
    }
}

namespace Rhino.FileIO
{
    public class CommonComponentTable<T> where T : class
    {
        private readonly Func<T, Guid> _id;
        internal readonly List<T> Items = new List<T>();

        internal CommonComponentTable(Func<T, Guid> id) { _id = id; }

        /// <summary>Null when no component has the id.</summary>
        public T FindId(Guid id) => Items.FirstOrDefault(item => _id(item) == id);
    }

    public sealed class FileWriteOptions
    {
        public bool UpdateDocumentPath { get; set; }
        public bool WriteSelectedObjectsOnly { get; set; }
        public bool IncludeRenderMeshes { get; set; }
        public bool IncludePreviewImage { get; set; }
        public bool IncludeBitmapTable { get; set; }
        public bool IncludeHistory { get; set; }
        public bool WriteGeometryOnly { get; set; }
        public bool WriteUserData { get; set; }
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }
    }
}
