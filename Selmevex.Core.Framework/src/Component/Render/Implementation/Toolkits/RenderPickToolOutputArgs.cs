using Selmevex.Core.Framework;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>One object hit by a pick in the scene.</summary>
    public class RenderPickToolOutputArgs : IRenderPickToolOutputArgs
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public PickType Type { get; set; }
        /// <summary>The occurrence (or child) picked.</summary>
        public int ObjectId { get; set; }
        /// <summary>The occurrence that owns a picked child (GD&amp;T, text box, supplemental geometry).</summary>
        public int OwnerId { get; set; }
        public int Pid { get; set; }
        /// <summary>The face picked, -1 for none.</summary>
        public int FacePid { get; set; }
    }
}
