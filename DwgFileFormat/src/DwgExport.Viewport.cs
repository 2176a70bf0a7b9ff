using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Vector3d = Selmevex.Core.Framework.Utility.Math.Vector3d;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    internal partial class DwgExport
    {
        const string ActiveViewportName = "*Active";

        /// <summary>
        /// Points the drawing's active viewport at what was exported: it looks at the centre of
        /// the exported box, along the product's default view when there is one and down the Z
        /// axis otherwise, and is as high and wide as the box's diagonal. Nothing changes when no
        /// geometry was written.
        /// </summary>
        void AddViewport(Database database, ICadDocument inCadDocument, DwgExportOptions exportOptions)
        {
            if (bbox.IsEmpty())
                return;

            // The viewport direction points from the target towards the viewer, the opposite of
            // the camera's view direction.
            Vector3d towardsViewer = new Vector3d(0, 0, 1.0);
            INamedView defaultView = inCadDocument.GetProduct().Views.FirstOrDefault(view => view.IsDefault && !view.IsDeleted);
            if (defaultView != null && defaultView.ViewDirection != null && defaultView.ViewDirection.Length() > 0.0)
            {
                towardsViewer = defaultView.ViewDirection.Scale(-1.0).Normalize();
                // The box is in the rotated space when the model was turned to Z up, so the view
                // is turned with it.
                if (exportOptions.Rotate90AboutX)
                    towardsViewer = rotateUp.TransformNormal(towardsViewer);
            }

            // The box diagonal bounds the model from any direction; a flat or single-point box
            // still gets a visible window.
            double size = bbox.DiagonalSize > 0.0 ? bbox.DiagonalSize : 1.0;

            TransactionManager transactionManager = database.TransactionManager;
            Transaction transaction = transactionManager.StartTransaction();
            try
            {
                ViewportTable viewportTable = (ViewportTable)transactionManager.GetObject(database.ViewportTableId, OpenMode.ForRead);
                ViewportTableRecord activeViewport = (ViewportTableRecord)transactionManager.GetObject(viewportTable[ActiveViewportName], OpenMode.ForWrite);
                activeViewport.Target = ConvertPoint(bbox.Center());
                activeViewport.ViewDirection = TransformToAutoCADVector3d(towardsViewer, 1.0);
                activeViewport.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(0.0, 0.0);
                activeViewport.Height = size;
                activeViewport.Width = size;
                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
            }
        }
    }
}
