namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The kind of an NX entity that the NX translator names in the data it sends back (hide/show
    /// states, PMI associations, wireframe, custom names). The NXEntity* names are the
    /// translator's own; the short names are the same kinds as the format reads them.
    /// </summary>
    public enum NXEntityType
    {
        Unknown = 0,
        NXEntityComponent = 1,
        NXEntityBody = 2,
        NXEntityFace = 3,
        NXEntityEdge = 4,
        NXEntityCurve = 5,
        NXEntityPoint = 6,
        NXEntityFixedCsys = 7,
        NXEntityDatumAxis = 8,
        NXEntityDatumPlane = 9,
        NXEntityGdt = 10,
        SimpleComponent = 11,
        Sketch = 12,
        Dimension = 13,
        RemotePMI = 14,
        RemoteGeometry = 15,

        Component = NXEntityComponent,
        ASSEMBLY = NXEntityComponent,
        Body = NXEntityBody,
        BODY = NXEntityBody,
        Face = NXEntityFace,
        Edge = NXEntityEdge,
        Curve = NXEntityCurve,
        Point = NXEntityPoint,
        CSys = NXEntityFixedCsys,
        Axis = NXEntityDatumAxis,
        Datum = NXEntityDatumPlane,
        Annotation = NXEntityGdt
    }
}
