// Stand-in for the CAD system's selection (ISelectionMgr, ISelectData, IEntity.Select4): the
// application's selected objects with their marks. SelectByUser plays the user clicking in a view.
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The selection of a document.</summary>
    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int mark);
        object GetSelectedObject6(int index, int mark);
        object CreateSelectData();
    }

    /// <summary>How an object is selected.</summary>
    public interface ISelectData
    {
        int Mark { get; set; }
    }

    /// <summary>How an object is selected (the class interface).</summary>
    public interface SelectData : ISelectData
    {
    }

    public partial interface IEntity
    {
        bool Select4(bool append, SelectData data);
    }

    /// <summary>The selection manager of a stand-in document.</summary>
    public class SwSelectionManager : ISelectionMgr
    {
        private readonly SwDocument document;

        public SwSelectionManager(SwDocument document)
        {
            this.document = document;
        }

        private List<object> Selection => document.Application?.Selection ?? new List<object>();

        /// <summary>The marks of selected objects (0 unless selected with one).</summary>
        internal Dictionary<object, int> Marks { get; } = new Dictionary<object, int>();

        private IEnumerable<object> Marked(int mark) =>
            Selection.Where(o => mark == -1 || (Marks.TryGetValue(o, out int m) ? m : 0) == mark);

        public int GetSelectedObjectCount2(int mark) => Marked(mark).Count();

        /// <summary>The selected object at a 1-based index among those with the mark (-1: any).</summary>
        public object GetSelectedObject6(int index, int mark) => Marked(mark).ElementAtOrDefault(index - 1);

        public object CreateSelectData() => new SwSelectData(this);

        /// <summary>Selects an object (appending or replacing the selection).</summary>
        internal bool Select(object entity, bool append, int mark)
        {
            if (document.Application == null || entity == null)
            {
                return false;
            }
            if (!append)
            {
                Selection.Clear();
            }
            if (!Selection.Contains(entity))
            {
                Selection.Add(entity);
            }
            Marks[entity] = mark;
            return true;
        }

        /// <summary>The user clicks an object in the document's view: it alone is selected and the document's selection events fire.</summary>
        public void SelectByUser(object entity)
        {
            Select(entity, false, 0);
            document.UserSelected();
        }
    }

    /// <summary>Selection data of the stand-in, tied to the selection manager that made it.</summary>
    public class SwSelectData : SelectData
    {
        public SwSelectData(SwSelectionManager manager)
        {
            Manager = manager;
        }

        public SwSelectionManager Manager { get; }

        public int Mark { get; set; }
    }

    public partial class SwFace
    {
        /// <summary>Selects the face with the data's mark in the data's document (the face's feature's document without data).</summary>
        public bool Select4(bool append, SelectData data)
        {
            var manager = (data as SwSelectData)?.Manager ?? Feature?.Document?.SelectionManager as SwSelectionManager;
            return manager != null && manager.Select(this, append, data?.Mark ?? 0);
        }
    }
}
