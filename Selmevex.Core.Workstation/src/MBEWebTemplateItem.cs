namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// A publication template offered by the MBE web server.
    /// </summary>
    public class MBEWebTemplateItem
    {
        public string TemplateId { get; set; }

        public string TemplateName { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(TemplateName) ? TemplateId : $"{TemplateName} ({TemplateId})";
        }
    }
}
