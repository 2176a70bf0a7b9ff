// Stand-in for the members of the CAD system's documents that an add-in uses (IModelDoc2, PartDoc,
// AssemblyDoc, IModelDocExtension): the document events (destroy, selection), the selection
// manager, the save flag, the length unit, the list of open documents, bodies by enumerator, and
// OLE objects placed in the document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public partial interface IModelDoc2
    {
        object SelectionManager { get; }
        int LengthUnit { get; }
        void SetSaveFlag();
        bool GetSaveFlag();
        bool Save3(int options, ref int errors, ref int warnings);
        void ViewZoomToSelection();
        bool EditCopy();
        object GetNext();
    }

    public partial interface IPartDoc
    {
        IEnumBodies2 EnumBodies3(int bodyType, bool visibleOnly);
    }

    /// <summary>A part document (the class interface) with its events.</summary>
    public interface PartDoc : IPartDoc, ModelDoc2
    {
        event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        event DPartDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
    }

    public partial interface AssemblyDoc
    {
        event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        event DAssemblyDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
    }

    public partial interface IModelDocExtension
    {
        int GetOLEObjectCount(int options);
        object GetOLEObjects(int options);
        ISwOLEObject InsertObjectFromFile(string fileName, bool linked, int aspect, double x, double y, double z);
        bool DeleteSelection2(int options);
    }

    public abstract partial class SwDocument
    {
        private SwSelectionManager selectionManager;

        /// <summary>The length unit (swLengthUnit_e; millimetres unless the file says otherwise).</summary>
        public int LengthUnit { get; set; }

        /// <summary>The OLE objects placed in the document.</summary>
        public List<SwOLEObject> OleObjects { get; } = new List<SwOLEObject>();

        /// <summary>What was copied to the clipboard last (EditCopy).</summary>
        public List<object> Clipboard { get; } = new List<object>();

        public object SelectionManager => selectionManager ?? (selectionManager = new SwSelectionManager(this));

        public void SetSaveFlag()
        {
            Dirty = true;
        }

        public bool GetSaveFlag() => Dirty;

        /// <summary>
        /// Saves the document. The stand-in reads its model files but does not write them back, so
        /// a document changed since it was opened reports swGenericSaveError (1) and stays unsaved;
        /// an unchanged one is already on disk.
        /// </summary>
        public bool Save3(int options, ref int errors, ref int warnings)
        {
            warnings = 0;
            if (!Dirty && File.Exists(PathName))
            {
                errors = 0;
                return true;
            }
            errors = 1;
            return false;
        }

        /// <summary>Zooms to the selection: the view is centred on the selected objects' middle and scaled up twice.</summary>
        public void ViewZoomToSelection()
        {
            if (!(ActiveView is SwModelView view) || Application == null || Application.Selection.Count == 0)
            {
                return;
            }
            var boxes = Application.Selection.OfType<SwOLEObject>().Select(o => (double[])o.Boundaries).Where(b => b != null).ToList();
            if (boxes.Count == 0)
            {
                return;
            }
            var centre = new[] { boxes.Average(b => (b[0] + b[3]) / 2), boxes.Average(b => (b[1] + b[4]) / 2), boxes.Average(b => (b[2] + b[5]) / 2) };
            view.Translation3 = new SwMathVectorClass(new[] { -centre[0], -centre[1], -centre[2] });
            view.Scale2 *= 2;
        }

        /// <summary>Copies the selection to the document's clipboard.</summary>
        public bool EditCopy()
        {
            Clipboard.Clear();
            if (Application == null || Application.Selection.Count == 0)
            {
                return false;
            }
            Clipboard.AddRange(Application.Selection);
            return true;
        }

        /// <summary>The next open document.</summary>
        public object GetNext() => Application?.NextDocument(this);

        /// <summary>The document is closing: its views and then the document itself say so.</summary>
        internal void Destroyed()
        {
            foreach (var view in ModelViews.ToList())
            {
                view.Destroyed();
            }
            OnDestroyed();
        }

        /// <summary>Raises the document's own destroy event.</summary>
        protected virtual void OnDestroyed()
        {
        }

        /// <summary>The user selected something: the document's selection events fire.</summary>
        internal virtual void UserSelected()
        {
        }
    }

    public partial class SwPartDocument : PartDoc
    {
        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DPartDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        public event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;

        public IEnumBodies2 EnumBodies3(int bodyType, bool visibleOnly)
        {
            var bodies = (object[])GetBodies2(bodyType, visibleOnly);
            return new SwEnumBodies(bodies == null ? new SwBody[0] : bodies.Cast<SwBody>());
        }

        protected override void OnDestroyed() => DestroyNotify2?.Invoke(1);

        internal override void UserSelected()
        {
            NewSelectionNotify?.Invoke();
            UserSelectionPostNotify?.Invoke();
        }
    }

    public partial class SwAssemblyDocument
    {
        public event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;
        public event DAssemblyDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;

        protected override void OnDestroyed() => DestroyNotify2?.Invoke(1);

        internal override void UserSelected() => UserSelectionPostNotify?.Invoke();
    }

    public partial class SwModelDocExtension
    {
        public int GetOLEObjectCount(int options) => document.OleObjects.Count;

        public object GetOLEObjects(int options) => document.OleObjects.Cast<object>().ToArray();

        /// <summary>Places the file as an OLE object (its data is the file's bytes); null when the file is missing.</summary>
        public ISwOLEObject InsertObjectFromFile(string fileName, bool linked, int aspect, double x, double y, double z)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            var ole = new SwOLEObject(document)
            {
                FileName = fileName,
                IsLinked = linked,
                Aspect = aspect,
                Buffer = File.ReadAllBytes(fileName),
                Boundaries = new[] { x, y, z, x, y, z }
            };
            document.OleObjects.Add(ole);
            return ole;
        }

        /// <summary>Deletes the selected OLE objects (the only deletable objects of the stand-in).</summary>
        public bool DeleteSelection2(int options)
        {
            var selected = document.Application?.Selection.OfType<SwOLEObject>().ToList() ?? new List<SwOLEObject>();
            foreach (var ole in selected)
            {
                document.OleObjects.Remove(ole);
                document.Application.Selection.Remove(ole);
            }
            return selected.Count > 0;
        }
    }
}
