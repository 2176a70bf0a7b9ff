namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A recipe sent to or from the web API: its XML text.
    /// </summary>
    public class RecipeTransmission
    {
        public string Contents { get; set; }
    }
}
