// Stand-in for the JT toolkit's PMI model view (JtkPMIModelView).
using System.Collections.Generic;

/// <summary>
/// A saved view of a part or assembly: its id and name, the camera (eye point, view direction,
/// up vector) and the PMI entities shown in it.
/// </summary>
public class JtkPMIModelView
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public double[] Eye { get; set; } = { 0, 0, 1 };

    public double[] Direction { get; set; } = { 0, 0, -1 };

    public double[] Up { get; set; } = { 0, 1, 0 };

    public List<int> VisiblePmiIds { get; } = new List<int>();
}
