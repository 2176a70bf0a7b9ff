// Stand-in for the JT toolkit's PMI entity (JtkPMIEntity) and its references to part topology.
using System.Collections.Generic;

/// <summary>
/// A PMI annotation of a part or assembly: its id within the owner, its PMI type code, its name,
/// and the topology (faces, edges) or other PMI it refers to.
/// </summary>
public class JtkPMIEntity
{
    public int Id { get; set; }

    public int PmiType { get; set; }

    public string Name { get; set; } = "";

    public List<JtkPMIAssociation> Associations { get; } = new List<JtkPMIAssociation>();
}

/// <summary>
/// One reference of a PMI entity: the kind of entity referred to and its id.
/// </summary>
public class JtkPMIAssociation
{
    public JtkEntity.TypeID TargetType { get; set; }

    public int TargetId { get; set; }
}
