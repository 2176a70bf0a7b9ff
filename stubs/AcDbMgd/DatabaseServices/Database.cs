// Stand-in for the CAD system's database API: a drawing database, kept in a plain XML file of the
// stand-in's own (see DrawingFile).
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A drawing: a block table (model space and block definitions), a layer table, a viewport
    /// table, and the objects they own, each with a handle. It can be made only while RuntimeSystem runs.
    /// </summary>
    public class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;
        private FileStream input;

        /// <summary>
        /// With buildDefaultDrawing, the drawing starts with layer "0", an empty model space and the
        /// "*Active" viewport;
        /// otherwise it is empty until ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (!RuntimeSystem.IsInitialized)
            {
                throw new Runtime.Exception("eNotInitializedYet");
            }
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing)
            {
                CreateTables();
                var layerZero = new LayerTableRecord();
                layerZero.SetNameUnchecked("0");
                AddLayer(layerZero);
                var modelSpace = new BlockTableRecord();
                modelSpace.SetNameUnchecked(BlockTableRecord.ModelSpace);
                AddBlock(modelSpace);
                var activeViewport = new ViewportTableRecord();
                activeViewport.SetNameUnchecked(ViewportTable.ActiveViewportName);
                AddViewport(activeViewport);
            }
        }

        public ObjectId BlockTableId { get; private set; }

        public ObjectId LayerTableId { get; private set; }

        public ObjectId ViewportTableId { get; private set; }

        public TransactionManager TransactionManager { get; }

        /// <summary>
        /// The drawing's length unit, as kept in its header.
        /// </summary>
        public UnitsValue Insunits { get; internal set; }

        /// <summary>
        /// Reads a drawing file into this database, replacing what it held. The file stays open,
        /// shared with no one, until CloseInput or Dispose.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new Runtime.Exception("eFileNotFound");
            }
            CloseInput(true);
            try
            {
                input = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Runtime.Exception("eFileAccessErr");
            }
            objects.Clear();
            nextHandle = 1;
            CreateTables();
            DrawingFile.Read(this, input);
        }

        /// <summary>
        /// Closes the file that ReadDwgFile opened; everything is already read.
        /// </summary>
        public void CloseInput(bool closeFile)
        {
            input?.Dispose();
            input = null;
        }

        /// <summary>
        /// Writes the drawing to a file, replacing any file of that name.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            try
            {
                DrawingFile.Write(this, fileName, version);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Runtime.Exception("eFileAccessErr");
            }
        }

        public void Dispose()
        {
            CloseInput(true);
            if (HostApplicationServices.WorkingDatabase == this)
            {
                HostApplicationServices.WorkingDatabase = null;
            }
        }

        internal BlockTable BlockTable => (BlockTable)ObjectOf(BlockTableId);

        internal LayerTable LayerTable => (LayerTable)ObjectOf(LayerTableId);

        internal ObjectId AddObject(DBObject obj)
        {
            var id = new ObjectId(this, nextHandle);
            obj.AssignId(id);
            objects.Add(nextHandle, obj);
            nextHandle++;
            return id;
        }

        internal DBObject ObjectOf(ObjectId id)
        {
            if (id.Database != this || !objects.TryGetValue(id.Handle, out DBObject obj))
            {
                throw new Runtime.Exception("eInvalidObjectId");
            }
            return obj;
        }

        internal DBObject Open(ObjectId id, OpenMode mode)
        {
            DBObject obj = ObjectOf(id);
            obj.SetOpenMode(mode);
            return obj;
        }

        internal ObjectId AddLayer(LayerTableRecord layer)
        {
            LayerTable.UpgradeOpen();
            return LayerTable.Add(layer);
        }

        internal ViewportTable ViewportTable => (ViewportTable)ObjectOf(ViewportTableId);

        internal ObjectId AddViewport(ViewportTableRecord viewport)
        {
            ViewportTable.UpgradeOpen();
            return ViewportTable.Add(viewport);
        }

        internal ObjectId AddBlock(BlockTableRecord block)
        {
            BlockTable.UpgradeOpen();
            return BlockTable.Add(block);
        }

        private void CreateTables()
        {
            BlockTableId = AddObject(new BlockTable());
            LayerTableId = AddObject(new LayerTable());
            ViewportTableId = AddObject(new ViewportTable());
        }
    }
}
