// Stand-in for the JT toolkit's file reader (JtkCADImporter).
using System;
using System.IO;
using System.Xml;
using JTSSPILib;

/// <summary>
/// Reads a JT file written by <see cref="JtkCADExporter"/> into the current session.
/// </summary>
public static class JtkCADImporter
{
    /// <summary>
    /// The root node of the file; null with a message when the file is missing or not a JT file.
    /// </summary>
    public static unsafe JtkHierarchy* Import(string fileName, out string errorMessage)
    {
        if (!File.Exists(fileName))
        {
            errorMessage = "JT file not found: " + fileName;
            return null;
        }
        try
        {
            errorMessage = null;
            return JtkStore.Pointer(JtkFile.Read(fileName));
        }
        catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is InvalidDataException)
        {
            errorMessage = "Not a readable JT file: " + fileName + " (" + ex.Message + ")";
            return null;
        }
    }
}
