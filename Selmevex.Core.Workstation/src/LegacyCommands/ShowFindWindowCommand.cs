using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Manages the visibility of the Find Window
    /// </summary>
    public class ShowFindWindowCommand : WindowManipulator
    {
        public override string CommandName => "ShowFindWindow";

        public ShowFindWindowCommand()
            : base("Find...", "Show the Find window", WindowOperation.Show, "Find")
        {
        }

        /// <summary>
        /// Opens the "Find" window and then gives it focus, so the user can type right away.
        /// </summary>
        protected override void DoCommand()
        {
            base.DoCommand();
            windowManager.FocusWindow("Find");
        }

        protected override void EvaluateCanExecute()
        {
            // Always enabled, because finding does not depend on a loaded document.
            CanExecute = true;
        }
    }

    /// <summary>
    /// Manages the visibility of the Polygon column in the part list
    /// </summary>
    public class HidePolygonColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "HidePolygonsColumn";

        public HidePolygonColumnCommand()
          : base("Hide Polygons Column", "Hide the polygons column in the assembly view", "PolygonCount", false)
        { }
    }

    /// <summary>
    /// Manages the visibility of the Polygon column in the part list
    /// </summary>
    public class ShowPolygonColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "ShowPolygonsColumn";

        public ShowPolygonColumnCommand()
          : base("Show Polygons Column", "Show the polygons column in the assembly view", "PolygonCount", true)
        { }
    }

    /// <summary>
    /// Manages the visibility of the Faces column in the part list
    /// </summary>
    public class HideFacesColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "HideFacesColumn";

        public HideFacesColumnCommand()
          : base("Hide Faces Column", "Hide the faces column in the assembly view", "FaceCount", false)
        { }
    }

    /// <summary>
    /// Manages the visibility of the Faces column in the part list
    /// </summary>
    public class ShowFacesColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "ShowFacesColumn";

        public ShowFacesColumnCommand()
          : base("Show Faces Column", "Show the faces column in the assembly view", "FaceCount", true)
        { }
    }

    /// <summary>
    /// Manages the visibility of the Use Count column in the part list
    /// </summary>
    public class HideUseCountColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "HideUseCountColumn";

        /// <summary>
        /// The use count column uses the "PostDeleteUseCount" key.
        /// </summary>
        public HideUseCountColumnCommand()
          : base("Hide Use Count Column", "Hide the use count column in the assembly view", "PostDeleteUseCount", false)
        { }
    }

    /// <summary>
    /// Manages the visibility of the Use Count column in the part list
    /// </summary>
    public class ShowUseCountColumnCommand : TreeColumnVisibilityChanger
    {
        public override string CommandName => "ShowUseCountColumn";

        public ShowUseCountColumnCommand()
          : base("Show Use Count Column", "Show the use count column in the assembly view", "PostDeleteUseCount", true)
        { }
    }

    /// <summary>
    /// Manages the visibility of an individual instance
    /// </summary>
    public class ShowInstanceCommand : EntityVisibilityChanger
    {
        public override string CommandName => "ShowInstance";

        /// <summary>
        /// EOnlyShowMyFlags is the mode passed to EntityVisibilityChanger for showing entities.
        /// </summary>
        public ShowInstanceCommand()
          : base(Core.Framework.Utility.EHideShowMode.EOnlyShowMyFlags, "Show", "Show the selected entities")
        {
        }
    }
}
