// Stand-in for the JT toolkit's entity base and its type ids (JtkEntity, JtkEntity::TypeID).

/// <summary>
/// The JT entity kinds: hierarchy nodes, the topology PMI refers to, and supplemental geometry.
/// </summary>
public static class JtkEntity
{
    public enum TypeID
    {
        JtkNONE,
        JtkASSEMBLY,
        JtkPART,
        JtkINSTANCE,
        JtkFACE,
        JtkEDGE,
        JtkPMI,
        JTK_GEOMETRY_TYPE_GEOM_POINT,
        JTK_GEOMETRY_TYPE_GEOM_LINE,
        JTK_GEOMETRY_TYPE_GEOM_ELLIPSE,
        JTK_GEOMETRY_TYPE_GEOM_HYPERBOLA,
        JTK_GEOMETRY_TYPE_GEOM_PARABOLA
    }
}
