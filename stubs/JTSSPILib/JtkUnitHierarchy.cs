// Stand-in for the JT toolkit's unit hierarchy node (JtkUnitHierarchy): an assembly or part that
// carries its length units, its PMI and its model views.
using System.Collections.Generic;
using JTSSPILib;

/// <summary>
/// An assembly or part node with units, PMI entities and model views.
/// </summary>
public struct JtkUnitHierarchy
{
    internal int handle;

    public JtkUnits GetUnits()
    {
        return JtkStore.Node(handle).Units;
    }

    public void SetUnits(JtkUnits units)
    {
        JtkStore.Node(handle).Units = units;
    }

    public void AddPMIEntity(JtkPMIEntity pmi)
    {
        JtkStore.Node(handle).Pmi.Add(pmi);
    }

    public IList<JtkPMIEntity> GetPMIEntities()
    {
        return JtkStore.Node(handle).Pmi.AsReadOnly();
    }

    public void AddModelView(JtkPMIModelView view)
    {
        JtkStore.Node(handle).Views.Add(view);
    }

    public IList<JtkPMIModelView> GetModelViews()
    {
        return JtkStore.Node(handle).Views.AsReadOnly();
    }
}
