// Stand-in for the JT toolkit's length units enumeration (JtkUnits).

/// <summary>
/// The length unit a JT part or assembly is modelled in.
/// </summary>
public enum JtkUnits
{
    JtkUNKNOWN,
    JtkMICROMETERS,
    JtkMILLIMETERS,
    JtkCENTIMETERS,
    JtkDECIMETERS,
    JtkMETERS,
    JtkKILOMETERS,
    JtkINCHES,
    JtkFEET,
    JtkYARDS,
    JtkMILES,
    JtkMILS
}
