/*
 * Kind flags are stored as a long so that bits above 31 fit; the group values at the end are
 * unions of those bits, and one value may hold any mix of kinds. Where several names share a
 * value, Enum.ToString may print any of them.
 */
using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Kinds of document entities, one bit per kind, so that a set of kinds can be passed as one
    /// value. Upper-case and other alternative names are the same bits under the names that
    /// different parts of the suite use. The combined values at the end select groups of kinds.
    /// </summary>
    [Flags]
    public enum EntityType : long
    {
        /// <summary>
        /// None has no bits, so x &amp; None is 0 for every x and x.HasFlag(None) is always true;
        /// test for None with ==.
        /// </summary>
        None = 0,

        /// <summary>
        /// The L suffix keeps the shift in 64 bits; on an int, 1 &lt;&lt; 32 would wrap to 1 and
        /// collide with Workspace.
        /// </summary>
        Workspace = 1L << 0,
        Part = 1L << 1,
        Document = 1L << 2,
        Assembly = 1L << 3,
        DocumentPage = 1L << 4,
        Body = 1L << 5,
        BodyOccurrence = 1L << 6,
        View = 1L << 7,
        ViewOccurrence = 1L << 8,
        GdtOccurrence = 1L << 9,
        Instance = 1L << 10,
        SupplementalGeometryOccurrence = 1L << 11,
        AssemblyOccurrence = 1L << 12,
        PartOccurrence = 1L << 13,
        RootOccurrence = 1L << 14,
        OverlayTextBox = 1L << 15,
        OverlayTextBoxOccurrence = 1L << 16,
        Face = 1L << 17,
        Edge = 1L << 18,
        ChildOccurrence = 1L << 19,
        Gdt = 1L << 20,
        ChildDataOccurrence = 1L << 21,
        EndPointOccurrence = 1L << 22,
        DimensionOccurrence = 1L << 23,
        AuxiliarySectionDimensionOccurrence = 1L << 24,
        TABLE = 1L << 25,
        SupplementalGeometry = 1L << 26,
        GENERIC_FILE = 1L << 27,
        Balloon = 1L << 28,
        Query = 1L << 29,
        PropertyValue = 1L << 30,
        /// <summary>
        /// Bit 31 is unused, so ExportDocument is 1L &lt;&lt; 32, which is 4294967296.
        /// </summary>
        ExportDocument = 1L << 32,
        BodyBeforeCut = 1L << 33,
        BodyAfterCut = 1L << 34,
        Component = 1L << 35,
        ConnectingEntity = 1L << 36,
        DatumEntity = 1L << 37,
        Otem = 1L << 38,

        // Other names for the same kinds.
        CADWorkspace = Workspace,
        /// <summary>
        /// Each alias shares its kind's bit, so PART == Part and PID_PART == Part.
        /// </summary>
        PART = Part,
        PID_PART = Part,
        ASSEMBLY = Assembly,
        CADInstance = Instance,
        GEOMETRIC_INSTANCE = Instance,
        EEtInstance = Instance,
        GDT = Gdt,
        CADGDT = Gdt,
        GdtAnnotation = Gdt,
        EntityGdt = Gdt,
        ANNOTATION = Gdt,
        GDTOccurrence = GdtOccurrence,
        gdtOcc = GdtOccurrence,
        compOcc = AssemblyOccurrence,
        partOcc = PartOccurrence,
        SUPPLEMENTAL_GEOMETRY = SupplementalGeometry,
        SupplementalGeometryOccurrenceType = SupplementalGeometryOccurrence,
        ViewOccurrenceType = ViewOccurrence,
        ImportDocument = Document,
        ImportedFile = GENERIC_FILE,
        CadFace = Face,
        PID_BODY_FACE = Face,
        CadEdge = Edge,
        PID_BODY_EDGE = Edge,

        // Groups of kinds.
        Occurrence = AssemblyOccurrence | PartOccurrence | RootOccurrence | BodyOccurrence | GdtOccurrence
            | SupplementalGeometryOccurrence | ViewOccurrence | OverlayTextBoxOccurrence | ChildOccurrence
            | ChildDataOccurrence | EndPointOccurrence | DimensionOccurrence | AuxiliarySectionDimensionOccurrence,
        /// <summary>
        /// Test group membership with (x &amp; ANY_PART) != 0. ANY_PART is 2 | 8192 = 8194, and
        /// Part.HasFlag(ANY_PART) is false because HasFlag requires every bit.
        /// </summary>
        ANY_PART = Part | PartOccurrence,
        /// <summary>
        /// Unlike ActionableAssemblyEntities, this group also holds the Assembly bit, and it
        /// includes RootOccurrence.
        /// </summary>
        ANY_ASSEMBLY = Assembly | AssemblyOccurrence | RootOccurrence,
        ANY_ANNOTATION = Gdt | GdtOccurrence | SupplementalGeometry | SupplementalGeometryOccurrence
            | OverlayTextBox | OverlayTextBoxOccurrence,
        ANY_VIEW = View | ViewOccurrence,
        AnyViewObject = ANY_VIEW,
        /// <summary>
        /// These are the occurrence bits of ANY_ASSEMBLY plus PartOccurrence, without the Assembly
        /// and Part bits.
        /// </summary>
        ActionableAssemblyEntities = AssemblyOccurrence | PartOccurrence | RootOccurrence,
        /// <summary>
        /// Holds Part, Body, Face and Edge, but no occurrence kinds.
        /// </summary>
        GeometryEntitiesMask = Part | Body | Face | Edge,
        /// <summary>
        /// Occurrences appear here only as AssemblyOccurrence and PartOccurrence; Workspace, Query,
        /// PropertyValue and the other occurrence kinds are outside it.
        /// </summary>
        ALL_FILE_CONTENT = Part | Assembly | Instance | AssemblyOccurrence | PartOccurrence | Body | Gdt
            | SupplementalGeometry | View | Document | DocumentPage | TABLE | GENERIC_FILE
    }
}
