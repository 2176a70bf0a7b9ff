namespace Selmevex.Core.Framework.Toolkits
{
    /// <summary>
    /// The helper program the daemon starts for a request. The web API's names are the same
    /// programs: a recipe (script) runs in CoreWrapper, PDF jobs in the PDF helper.
    /// </summary>
    public enum EProcessToExecute
    {
        CoreWrapper,
        PdfProcess,
        ScriptRunner = CoreWrapper,
        PdfGetField = PdfProcess
    }
}
