// Stand-in for the CAD system's annotations (IAnnotation / Annotation) and the specific annotation
// objects behind them (INote, IGtol, IDisplayDimension, IDatumTag, IDatumTargetSym, ISFSymbol,
// IWeldSymbol, ICThread, ITableAnnotation, IBalloonStack). An annotation has a swAnnotationType_e
// type, a name, a position, visibility, the annotation view it lies in, its attached faces and
// its display data; its specific object keeps its texts by index and the values of its kind.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>An annotation.</summary>
    public interface IAnnotation
    {
        AnnotationView AnnotationView { get; set; }
        int Visible { get; set; }
        string GetName();
        int GetType();
        object GetSpecificAnnotation();
        object GetPosition();
        bool SetPosition(double x, double y, double z);
        object GetDisplayData();
        bool IsDimXpert();
        object GetDimXpertFeature();
        int GetAttachedEntityCount3();
        object GetAttachedEntities3();
        object GetAttachedEntityTypes();
        bool Select3(bool append, object data);
    }

    /// <summary>An annotation (the class interface).</summary>
    public interface Annotation : IAnnotation
    {
        bool CanShowInAnnotationView(string annotationViewName);
    }

    /// <summary>A note or balloon.</summary>
    public interface INote
    {
        string GetText();
        bool SetText(string text);
        int GetTextCount();
        string GetTextAtIndex(int index);
        int GetCompoundTextCount();
        bool IsCompoundNote();
        bool IsBomBalloon();
        string GetBomBalloonText(bool whichText);
        bool IsStackedBalloon();
        IBalloonStack GetBalloonStack();
    }

    /// <summary>A stack of balloons.</summary>
    public interface IBalloonStack
    {
        object Master { get; }
        object Stack { get; }
    }

    /// <summary>A geometric tolerance frame.</summary>
    public interface IGtol
    {
        int GetFrameCount();
        object GetFrameValues(short frameNumber);
        object GetFrameSymbols2(short frameNumber);
        bool SetFrameValues(short frameNumber, string tol1, string tol2, string datum1, string datum2, string datum3);
        bool GetCompositeFrame();
        string GetDatumIdentifier();
        string GetPTZHeight();
        int GetTextCount();
        string GetTextAtIndex(int index);
    }

    /// <summary>A datum feature symbol.</summary>
    public interface IDatumTag
    {
        string GetLabel();
        bool SetText(int index, string text);
        int GetTextCount();
        string GetTextAtIndex(int index);
    }

    /// <summary>A datum target symbol.</summary>
    public interface IDatumTargetSym
    {
        string GetDatumReferenceLabel(int index);
        bool SetDatumReferenceLabel(int index, string label);
        string GetTargetAreaSize(int index);
        int GetTargetShape();
        int GetTextCount();
        string GetTextAtIndex(int index);
    }

    /// <summary>A surface finish symbol.</summary>
    public interface ISFSymbol
    {
        int GetSymbol();
        bool GetSymbolAllAround();
        int GetSymbolSurfaceTexture();
        int GetDirectionOfLay();
        string GetText(int whichText);
        bool SetText(int whichText, string text);
        int GetTextCount();
        string GetTextAtIndex(int index);
    }

    /// <summary>A weld symbol.</summary>
    public interface IWeldSymbol
    {
        int GetContour(bool top);
        int GetFieldWeld();
        bool GetPeripheral();
        string GetProcess();
        bool GetStagger();
        int GetSymmetric();
        string GetText(int whichText);
        bool SetText(bool top, string left, string symbol, string right, string stagger, int contour);
    }

    /// <summary>A cosmetic thread.</summary>
    public interface ICThread
    {
        INote ThreadCallout { get; }
    }

    /// <summary>A table.</summary>
    public interface ITableAnnotation
    {
        int Type { get; }
        string Title { get; }
        int ColumnCount { get; }
        int RowCount { get; }
        int GetHeaderCount();
        int GetHeaderStyle();
        string GetColumnTitle(int index);
        string get_DisplayedText(int row, int column);
        bool SaveAsPDF(string fileName);
    }

    /// <summary>An annotation of the stand-in.</summary>
    public class SwAnnotation : Annotation
    {
        public SwAnnotation(int type, string name)
        {
            Type = type;
            Name = name;
            Data = new SwAnnotationData(this);
        }

        public int Type { get; }

        public string Name { get; set; }

        public AnnotationView AnnotationView { get; set; }

        /// <summary>swAnnotationVisibilityState_e: 1 visible, 0 hidden.</summary>
        public int Visible { get; set; } = 1;

        public double[] Position { get; set; } = new double[3];

        public SwDisplayData DisplayData { get; } = new SwDisplayData();

        /// <summary>The specific object of the annotation's kind (a display dimension for dimensions).</summary>
        public object Specific { get; set; }

        public SwAnnotationData Data { get; }

        public List<SwFace> AttachedFaces { get; } = new List<SwFace>();

        /// <summary>The DimXpert annotation and feature of a DimXpert annotation.</summary>
        public object DimXpertAnnotation { get; set; }

        public object DimXpertFeature { get; set; }

        /// <summary>Annotation views by name that the annotation may be shown in; empty for any.</summary>
        public HashSet<string> AllowedViews { get; } = new HashSet<string>();

        public string GetName() => Name;

        public int GetType() => Type;

        public object GetSpecificAnnotation() => Specific ?? Data;

        public object GetPosition() => Position.Clone();

        public bool SetPosition(double x, double y, double z)
        {
            Position = new[] { x, y, z };
            return true;
        }

        public object GetDisplayData() => DisplayData;

        public bool IsDimXpert() => DimXpertAnnotation != null;

        public object GetDimXpertFeature() => DimXpertFeature;

        public int GetAttachedEntityCount3() => AttachedFaces.Count;

        public object GetAttachedEntities3() => AttachedFaces.Count == 0 ? null : AttachedFaces.Cast<object>().ToArray();

        /// <summary>swAttachableEntityTypes_e of each attached entity (all faces).</summary>
        public object GetAttachedEntityTypes() => AttachedFaces.Count == 0 ? null : AttachedFaces.Select(f => 0).ToArray();

        public bool Select3(bool append, object data)
        {
            var application = (AnnotationView as SwAnnotationView)?.Document?.Application;
            if (application == null)
            {
                return false;
            }
            if (!append)
            {
                application.Selection.Clear();
            }
            application.Selection.Add(this);
            return true;
        }

        public bool CanShowInAnnotationView(string annotationViewName) => AllowedViews.Count == 0 || AllowedViews.Contains(annotationViewName);
    }

    /// <summary>The specific object of a stand-in annotation: its texts by index and the values of its kind.</summary>
    public class SwAnnotationData : INote, IGtol, IDatumTag, IDatumTargetSym, ISFSymbol, IWeldSymbol, ICThread, ITableAnnotation, IBalloonStack
    {
        private readonly SwAnnotation annotation;

        internal SwAnnotationData(SwAnnotation annotation)
        {
            this.annotation = annotation;
        }

        /// <summary>Texts by index (text parts of dimensions, surface finishes, weld symbols; lines of notes).</summary>
        public Dictionary<int, string> Texts { get; } = new Dictionary<int, string>();

        /// <summary>Named values of the annotation's kind (symbol, lay, contour, label, callout...).</summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        /// <summary>Frames of a geometric tolerance: values (tol1, tol2, datum1..3) and symbols per frame.</summary>
        public List<string[]> FrameValues { get; } = new List<string[]>();

        public List<string[]> FrameSymbols { get; } = new List<string[]>();

        /// <summary>Rows of a table, the first HeaderCount of them headers.</summary>
        public List<string[]> Rows { get; } = new List<string[]>();

        public List<SwAnnotation> Balloons { get; } = new List<SwAnnotation>();

        private string Value(string name) => Values.TryGetValue(name, out string value) ? value : string.Empty;

        private int IntValue(string name) => int.TryParse(Value(name), out int value) ? value : 0;

        private bool BoolValue(string name) => Value(name) == "true" || Value(name) == "1";

        public string GetText() => string.Join(Environment.NewLine, Texts.OrderBy(t => t.Key).Select(t => t.Value));

        /// <summary>Sets a note's text, as one step the document can undo.</summary>
        public bool SetText(string text)
        {
            var old = Texts.ToList();
            (annotation.AnnotationView as SwAnnotationView)?.Document?.UndoSteps.Push(() =>
            {
                Texts.Clear();
                old.ForEach(t => Texts[t.Key] = t.Value);
            });
            Texts.Clear();
            Texts[0] = text;
            return true;
        }

        public int GetTextCount() => Texts.Count;

        public string GetTextAtIndex(int index) => Texts.TryGetValue(index, out string text) ? text : string.Empty;

        public int GetCompoundTextCount() => IsCompoundNote() ? Texts.Count : 1;

        public bool IsCompoundNote() => BoolValue("compound");

        public bool IsBomBalloon() => BoolValue("bomBalloon");

        public string GetBomBalloonText(bool whichText) => Value(whichText ? "upperText" : "lowerText");

        public bool IsStackedBalloon() => Balloons.Count > 0;

        public IBalloonStack GetBalloonStack() => Balloons.Count > 0 ? this : null;

        public object Master => annotation.Data;

        public object Stack => Balloons.Count == 0 ? null : Balloons.Select(b => (object)b.Data).ToArray();

        public int GetFrameCount() => FrameValues.Count;

        /// <summary>The values of frame 1 or 2 (frame numbers start at 1); null for a frame the tolerance does not have.</summary>
        public object GetFrameValues(short frameNumber) => frameNumber >= 1 && frameNumber <= FrameValues.Count ? FrameValues[frameNumber - 1].Clone() : null;

        public object GetFrameSymbols2(short frameNumber) => frameNumber >= 1 && frameNumber <= FrameSymbols.Count ? FrameSymbols[frameNumber - 1].Clone() : null;

        public bool SetFrameValues(short frameNumber, string tol1, string tol2, string datum1, string datum2, string datum3)
        {
            if (frameNumber < 1 || frameNumber > FrameValues.Count)
            {
                return false;
            }
            FrameValues[frameNumber - 1] = new[] { tol1, tol2, datum1, datum2, datum3 };
            return true;
        }

        public bool GetCompositeFrame() => BoolValue("composite");

        public string GetDatumIdentifier() => Value("datumIdentifier");

        public string GetPTZHeight() => Value("ptzHeight");

        public string GetLabel() => Value("label");

        public bool SetText(int index, string text)
        {
            Texts[index] = text;
            return true;
        }

        public string GetDatumReferenceLabel(int index) => Value("datumReference" + index);

        public bool SetDatumReferenceLabel(int index, string label)
        {
            Values["datumReference" + index] = label;
            return true;
        }

        public string GetTargetAreaSize(int index) => Value("targetAreaSize" + index);

        public int GetTargetShape() => IntValue("targetShape");

        public int GetSymbol() => IntValue("symbol");

        public bool GetSymbolAllAround() => BoolValue("allAround");

        public int GetSymbolSurfaceTexture() => IntValue("surfaceTexture");

        public int GetDirectionOfLay() => IntValue("lay");

        public string GetText(int whichText) => GetTextAtIndex(whichText);

        public int GetContour(bool top) => IntValue(top ? "contourTop" : "contourBottom");

        public int GetFieldWeld() => IntValue("fieldWeld");

        public bool GetPeripheral() => BoolValue("peripheral");

        public string GetProcess() => Value("process");

        public bool GetStagger() => BoolValue("stagger");

        public int GetSymmetric() => IntValue("symmetric");

        /// <summary>Sets one side of a weld symbol: texts left (index 1/5), symbol (2/6), right (3/7), stagger (4/8).</summary>
        public bool SetText(bool top, string left, string symbol, string right, string stagger, int contour)
        {
            int first = top ? 1 : 5;
            Texts[first] = left;
            Texts[first + 1] = symbol;
            Texts[first + 2] = right;
            Texts[first + 3] = stagger;
            Values[top ? "contourTop" : "contourBottom"] = contour.ToString();
            return true;
        }

        /// <summary>The thread's callout note (its texts).</summary>
        public INote ThreadCallout => this;

        public int Type => IntValue("tableType");

        public string Title => Value("title");

        public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Length);

        public int RowCount => Rows.Count;

        public int GetHeaderCount() => IntValue("headerCount");

        /// <summary>swTableHeaderPosition_e: where the header rows are.</summary>
        public int GetHeaderStyle() => GetHeaderCount() == 0 ? 0 : (Value("header") == "bottom" ? 2 : 1);

        public string GetColumnTitle(int index) => GetHeaderCount() > 0 && index < Rows[0].Length ? Rows[0][index] : string.Empty;

        public string get_DisplayedText(int row, int column) => row < Rows.Count && column < Rows[row].Length ? Rows[row][column] : string.Empty;

        /// <summary>
        /// Exporting a table as PDF needs the CAD system's own printer, which the stand-in does not
        /// have: it reports that the file could not be written.
        /// </summary>
        public bool SaveAsPDF(string fileName) => false;
    }
}
