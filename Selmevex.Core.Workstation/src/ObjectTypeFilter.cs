using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The object types the find, query and inspector panels offer: with the 3D view shown,
    /// every type but documents and their pages; with a document or table shown, the workspace,
    /// documents and pages.
    /// </summary>
    public class ObjectTypeFilter : IDynamicObjectTypeProvider
    {
        private readonly MainWindow mainWindow;

        public ObjectTypeFilter(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        public IEnumerable<IDynamicObjectType> AllTypes
        {
            get
            {
                var documentTypes = new[] { StandardDynamicObjectTypes.DocumentType, StandardDynamicObjectTypes.DocumentPageType };
                if (mainWindow.ViewModel.Is3DContentVisible)
                {
                    return StandardDynamicObjectTypes.AllTypes.Where(type => !documentTypes.Contains(type)).ToList();
                }

                return new[] { StandardDynamicObjectTypes.WorkspaceType }.Concat(documentTypes).ToList();
            }
        }
    }
}
