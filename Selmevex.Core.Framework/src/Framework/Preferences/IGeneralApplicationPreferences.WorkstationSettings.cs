using System.Drawing;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// The workstation's own settings: its window, panels, 3D view colours and folders, stored
    /// with the other application settings.
    /// </summary>
    public partial interface IGeneralApplicationPreferences : ICoreApplicationSettings
    {
        bool CheckForUpdates { get; }

        /// <summary>The window's position; -21,-21 when no settings were stored yet.</summary>
        Point IdeLocation { get; set; }

        /// <summary>The window state's name (Normal, Maximized...).</summary>
        string IdeWindowState4 { get; set; }

        Size IdeSize { get; set; }

        Color[] GetCustomColors();

        void SetCustomColors(Color[] value);

        /// <summary>The docking layout of the window's panels.</summary>
        string BarAndDockLayout5 { get; set; }

        bool EnableMeshOptimizationCache { get; }

        float AnnotationTextHeight { get; }

        bool CachingEnabled { get; }

        string ProductStructureColumns { get; set; }

        bool ProductStructureHideDeletedItems { get; set; }

        bool ProductStructureHideHiddenItems { get; set; }

        string DefaultImportDirectory { get; set; }

        string DefaultExportDirectory { get; set; }

        RenderSettings RenderSettings { get; set; }

        EViewProjectionMode ViewProjectionMode { get; set; }

        bool EnablePlacementWidgets { get; set; }

        string SelectedCadCommandName { get; set; }

        Color SceneBackgroundGradientTopColor { get; }

        Color SceneBackgroundGradientBottomColor { get; }

        Color SceneSelectionColor { get; }

        Color SceneCrossSectionCapColor { get; }

        Color QueryHighlightColor { get; }

        Color SceneAssociationColor { get; }

        float HotkeyOpacity { get; }

        VerticalDirection MouseWheelZoomInDirection { get; }

        bool AutoRefreshExports { get; }

        PlacementWidgetScreenSize PlacementWidgetSize { get; }

        string XAxisLabel { get; }

        string YAxisLabel { get; }

        string ZAxisLabel { get; }
    }
}
