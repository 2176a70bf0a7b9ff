using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A file format offered for a workspace item, with its popular name.</summary>
    public class WorkspaceFormat
    {
        public WorkspaceFormat(ICadFileFormat format, string name)
        {
            Format = format;
            Name = name;
        }

        public ICadFileFormat Format { get; private set; }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
