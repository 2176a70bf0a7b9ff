// Stand-in for the JT toolkit's file writer (JtkCADExporter).
using System;
using JTSSPILib;

/// <summary>
/// Writes a hierarchy to a JT file (the stand-in's own plain XML form).
/// </summary>
public static class JtkCADExporter
{
    /// <summary>
    /// Writes the root and every node under it; false with a message when the file cannot be
    /// written.
    /// </summary>
    public static unsafe bool Export(JtkHierarchy* root, string fileName, out string errorMessage)
    {
        try
        {
            JtkFile.Write(root->handle, fileName);
            errorMessage = null;
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            errorMessage = ex.Message;
            return false;
        }
    }
}
