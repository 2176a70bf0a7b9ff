/*
 * Exposes the Workstation's per-user preferences as typed properties over the inherited settings
 * store. Most properties read or write one named entry through the settings indexer and cast the
 * stored object back to the declared type. The attributes on each property give its user scope and
 * the default text used when nothing has been saved. They also give the category, display name,
 * description and grid visibility used when the object is shown in a property grid. Password works
 * differently: it round-trips through EncryptedPassword using the inherited Encrypt and Decrypt.
 * RenderWireframe and RenderTransparent also differ, delegating to a RenderSettings object held in
 * a field, while SetCustomColors and GetCustomColors convert between Color arrays and the int
 * array kept in CustomColorData.
 */
using System;
using System.Configuration;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Selmevex Core user settings.
    /// </summary>
    public class CoreIdePreferences : CoreApplicationSettings, IGeneralApplicationPreferences
    {
        /// <summary>
        /// Category names shared by the Category attributes; attribute arguments must be
        /// compile-time constants, which is why these are const. Several properties below spell the
        /// same text ("Workstation", "Advanced") as literals, so renaming a constant here does not
        /// move those properties.
        /// </summary>
        const string CATEGORY_SERVER_CONNECTION = "Server Connection";
        const string CATEGORY_WORKSTATION = "Workstation";
        const string CATEGORY_ADVANCED = "Advanced";
        const string CATEGORY_APPEARANCE = "Appearance";
        const string CATEGORY_MOUSE = "Mouse";
        const string CATEGORY_PERFORMANCE = "Performance";

        #region Server Connection Settings

        /// <summary>
        /// Browsable(false) hides this from the property grid, so it can only be changed in code or
        /// in the saved settings. When nothing is saved, the default text is converted to a Uri.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://YOUR_SERVER_NAME/Automation/AutomationServiceInterface.asmx")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [Description("Location of the automation web service.")]
        [DisplayName("Automation Server URL")]
        [Browsable(false)]
        public Uri AutomationServerURL
        {
            get
            {
                // The indexer key is the same text as the property name, and every accessor in
                // this class follows that pairing; keep the key and the name in step when
                // renaming. The cast must match the declared type or it throws
                // InvalidCastException.
                return (Uri)this["AutomationServerURL"];
            }
            set
            {
                // Assigning through the indexer only changes the value held in memory; nothing in
                // this class saves it.
                this["AutomationServerURL"] = value;
            }
        }

        /// <summary>
        /// Base address of your Selmevex Core Server. This is needed in order to deploy recipes from Selmevex Core Workstation.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://YOUR_SERVER_NAME")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [Description("Base address of your Selmevex Core Server. This is needed in order to deploy recipes from Selmevex Core Workstation.")]
        [DisplayName("Selmevex Core Server URL")]
        public Uri SelmevexCoreServerUrl
        {
            get
            {
                // Unlike AutomationServerURL, this one is visible in the grid. A reference cast,
                // so a null stored value comes back as null rather than throwing.
                return (Uri)this["SelmevexCoreServerUrl"];
            }
            set
            {
                this["SelmevexCoreServerUrl"] = value;
            }
        }

        /// <summary>
        /// Indicates whether Workstation should use an X509 certificate to authenticate itself with the server.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("false")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [Description("Enable this to use an X509 client certificate to authenticate this client machine with Selmevex Core Server.")]
        [DisplayName("X509 Client Certificate Enable")]
        public bool UseX509ClientCertificate
        {
            get
            {
                // Unboxing cast: a null stored value would throw NullReferenceException here
                // rather than read as false. The same holds for every bool, float, enum, Point,
                // Size and Color accessor below.
                return (bool)this["UseX509ClientCertificate"];
            }
            set
            {
                this["UseX509ClientCertificate"] = value;
            }
        }

        /// <summary>
        /// X509 issuer name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [Description("Fully qualified Issuer Distinguished Name for the X509 certificate. This is used to select the correct certificate from the current user or local machine certificate store.")]
        [DisplayName("X509 Client Certificate Issuer Distinguished Name")]
        public string X509IssuerName
        {
            get
            {
                // Defaults to an empty string, so enabling UseX509ClientCertificate without
                // setting this leaves the issuer name empty.
                return (string)this["X509IssuerName"];
            }
            set
            {
                this["X509IssuerName"] = value;
            }
        }

        /// <summary>
        /// The user name used for domain authroization
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [Description("The domain user login for IIS Basic authentication.")]
        [DisplayName("User Login")]
        public string UserName
        {
            get
            {
                // Kept as plain text in the store, unlike the password, which only reaches the
                // store through EncryptedPassword.
                return (string)this["UserName"];
            }
            set
            {
                this["UserName"] = value;
            }
        }

        /// <summary>
        /// The encrypted user password.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("z41bMv0FeN5pC/werllZkg==")]
        [Browsable(false)]
        public string EncryptedPassword
        {
            get
            {
                // Holds the output of Encrypt that Password reads and writes. It is hidden from
                // the grid and has no category, so users reach it only through Password. Its
                // default is a fixed non-empty string, so Password returns whatever Decrypt makes
                // of that default when nothing has been saved.
                return (string)this["EncryptedPassword"];
            }
            set
            {
                this["EncryptedPassword"] = value;
            }
        }

        /// <summary>
        /// The user password used for domain authorization
        /// </summary>
        [UserScopedSetting]
        [Description("The user password for IIS Basic authentication.")]
        [Category(CATEGORY_SERVER_CONNECTION)]
        [DisplayName("User Password")]
        [PasswordPropertyText(true)]
        public string Password
        {
            get
            {
                // Decrypts on every read, so each access repeats the work, and the caller gets
                // exactly what Decrypt returns for the stored text.
                return this.Decrypt(this.EncryptedPassword);
            }
            set
            {
                // Writing Password replaces EncryptedPassword; neither accessor reads or writes an
                // indexer entry named Password, so only EncryptedPassword's entry carries the
                // value.
                this.EncryptedPassword = base.Encrypt(value);
            }
        }

        #endregion Server Connection Settings

        #region Workstation Settings

        /// <summary>
        /// The only property filed under the literal "Software Update" category, which has no
        /// constant above.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("true")]
        [Category("Software Update")]
        [Description("Check online for new Selmevex Core software updates when Core Workstation starts up.")]
        [DisplayName("Automatically Check For Updates")]
        public bool CheckForUpdates
        {
            get
            { 
                return (bool)this["CheckForUpdates"];
            }
            set
            {
                this["CheckForUpdates"] = value;
            }
        }


        /// <summary>
        /// The location of the Ide
        /// </summary>
        [Browsable(false)]
        [UserScopedSetting]
        [Category("Workstation")]
        [DefaultSettingValue("-21, -21")]
        [Description("The start location of the IDE.")]
        [DisplayName("Location")]
        public Point IdeLocation
        {
            get
            {
                // PointConverter parses the default text as X then Y, giving (-21, -21) before any
                // location has been saved.
                return (Point)this["IdeLocation"];
            }
            set
            {
                this["IdeLocation"] = value;
            }
        }

        /// <summary>
        /// The Ide window state
        /// </summary>
        [Browsable(false)]
        [UserScopedSetting]
        [Category("Workstation")]
        [DefaultSettingValue("Maximized")]
        [Description("The window state of the IDE.")]
        [DisplayName("WindowState")]
        public FormWindowState IdeWindowState
        {
            get
            {
                // Stored by enum name; the default text Maximized converts to
                // FormWindowState.Maximized.
                return (FormWindowState)this["IdeWindowState"];
            }
            set
            {
                this["IdeWindowState"] = value;
            }
        }

        /// <summary>
        /// The window state to use for the workstation window.
        /// </summary>
        [Browsable(false)]
        [UserScopedSetting]
        [Category("Workstation")]
        [DefaultSettingValue("Maximized")]
        [Description("The window state of the IDE.")]
        [DisplayName("WindowState")]
        public string IdeWindowState4
        {
            get
            {
                // Same display name, description and default as IdeWindowState but typed as
                // string, so Maximized comes back as plain text and any conversion to
                // FormWindowState is left to the caller.
                return (string)this["IdeWindowState4"];
            }
            set
            {
                this["IdeWindowState4"] = value;
            }
        }

        /// <summary>
        /// The Ide windows size
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("800, 600")]
        [Browsable(false)]
        [Category("Workstation")]
        [Description("The IDE window size.")]
        [DisplayName("Size")]
        public Size IdeSize
        {
            get
            {
                // The default text 800, 600 parses to width 800 and height 600.
                return (Size)this["IdeSize"];
            }
            set
            {
                this["IdeSize"] = value;
            }
        }

        /// <summary>
        /// Sets the color data from the specified value.
        /// </summary>
        /// <param name="value">Colors.</param>
        public void SetCustomColors(Color[] value)
        {
            // One int per color, with the same order and length as the input; a null array throws
            // at value.Length before anything is stored.
            int[] data = new int[value.Length];

            for (int i = 0; i < value.Length; i++)
            {
                // ToArgb packs alpha, red, green and blue into one 32-bit int, so each color is
                // kept as a single number.
                data[i] = value[i].ToArgb();
            }

            // Assigns a new array, so the whole stored list is replaced and nothing is merged with
            // earlier colors.
            this.CustomColorData = data;
        }

        /// <summary>
        /// Gets the color data as an array of Color values.
        /// </summary>
        /// <returns>Color values.</returns>
        public Color[] GetCustomColors()
        {
            // A null stored array is treated as empty, so this returns a zero-length array instead
            // of throwing.
            int[] colorData = this.CustomColorData == null ? new int[0] : this.CustomColorData;
            Color[] ret = new Color[colorData.Length];

            for (int i = 0; i < colorData.Length; i++)
            {
                // FromArgb rebuilds each color from its packed value, and a named color comes back
                // as an unnamed ARGB color. Equality with the original Color can therefore fail
                // even when every channel matches. Example: storing one color gives a one-element
                // int array, and reading it back gives a one-element Color array with the same
                // channels.
                ret[i] = Color.FromArgb(colorData[i]);
            }

            return ret;
        }

        /// <summary>
        /// User-specified color values that can be used to select colors
        /// </summary>
        [Browsable(false)]
        [UserScopedSetting]
        [DefaultSettingValue("")]
        [Category("Advanced")]
        [Description("User-specified color values that can be used to select colors.")]
        [DisplayName("Custom Color Data")]
        public int[] CustomColorData
        {
            get
            {
                // GetCustomColors copes with a null value here by treating it as an empty list;
                // SetCustomColors writes it.
                return (int[])this["CustomColorData"];
            }
            set
            {
                this["CustomColorData"] = value;
            }
        }


        /// <summary>
        /// The auto hide / dock state of barAndDock windows
        /// </summary>		
        [UserScopedSetting]
        [Browsable(false)]
        [DefaultSettingValue("")]
        [Category("Advanced")]
        [Description("The window layout information.")]
        [DisplayName("Bar and Dock Window Layout")]
        public string BarAndDockLayout5
        {
            get
            {
                // Layout kept as opaque text, empty by default; this class neither parses nor
                // checks it.
                return (string)this["BarAndDockLayout5"];
            }
            set
            {
                this["BarAndDockLayout5"] = value;
            }
        }

        /// <summary>
        /// If true, more memory will be used to store the mesh optimization data.
        /// This will improve interactive performance when changing the parameters.
        /// </summary>
        [UserScopedSetting]
        [Browsable(false)]
        [DefaultSettingValue("false")]
        [Category(CATEGORY_PERFORMANCE)]
        [Description("When this is enabled, more memory will be used to store the mesh optimization data, which will improve interactive performance when changing the mesh optimization parameters. Set this to false if you experience out of memory problems when optimizing the mesh data.")]
        [DisplayName("Cache Mesh Optimization Data")]
        public bool EnableMeshOptimizationCache
        {
            get
            {
                // Hidden from the grid, and the only property that uses the Performance category
                // constant.
                return (bool)this["EnableMeshOptimizationCache"];
            }
            set
            {
                this["EnableMeshOptimizationCache"] = value;
            }
        }

        /// <summary>
        /// Text height in millimetres.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("5.0")]
        [Browsable(true)]
        [Category("Annotations")]
        [Description("The text height in millimeters.")]
        [DisplayName("Text Height (mm)")]
        public float AnnotationTextHeight
        {
            get
            {
                // The default text 5.0 converts to the float 5. No range check is made, so zero or
                // negative heights are stored as given.
                return (float)this["AnnotationTextHeight"];
            }
            set
            {
                this["AnnotationTextHeight"] = value;
            }
        }


        /// <summary>
        /// Set to true to use disk based caching to enable handling of very large assemblies.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("true")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("When this is enabled, disk based storage will be used to enable loading of large assemblies. Core Workstation must be restarted before changes to this setting take effect.")]
        [DisplayName("Memory Management Enabled")]
        public bool CachingEnabled
        {
            get
            {
                // Setting this only records the flag; nothing in this class reacts to the change.
                return (bool)this["CachingEnabled"];
            }
            set
            {
                this["CachingEnabled"] = value;
            }
        }


        /// <summary>
        /// The columns that are visible in the product structure.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("PostDeleteUseCount")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("The columns that are visible in the product structure.")]
        [DisplayName("Visible Product Structure Columns")]
        public string ProductStructureColumns
        {
            get
            {
                // A single string whose default is PostDeleteUseCount; any splitting into separate
                // column names is not done here.
                return (string)this["ProductStructureColumns"];
            }
            set
            {
                this["ProductStructureColumns"] = value;
            }
        }



        /// <summary>
        /// If true, deleted items are hidden in the product structure.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("false")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("Hides items that have been deleted.")]
        [DisplayName("Hide Deleted Items")]
        public bool ProductStructureHideDeletedItems
        {
            get
            {
                // Both Hide flags default to false, so deleted and hidden items are listed until a
                // user turns these on.
                return (bool)this["ProductStructureHideDeletedItems"];
            }
            set
            {
                this["ProductStructureHideDeletedItems"] = value;
            }
        }

        /// <summary>
        /// If true, hidden items are hidden in the product structure.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("false")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("Hides items that have been hidden in the 3D view.")]
        [DisplayName("Hide Hidden Items")]
        public bool ProductStructureHideHiddenItems
        {
            get
            {
                return (bool)this["ProductStructureHideHiddenItems"];
            }
            set
            {
                this["ProductStructureHideHiddenItems"] = value;
            }
        }


        /// <summary>
        /// Stores the last used default when importing a file
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("The directory that will be used as the default location when importing files.")]
        [DisplayName("Default Import Directory")]
        public string DefaultImportDirectory
        {
            get
            {
                // Empty by default, and nothing here checks that the directory exists.
                return (string)this["DefaultImportDirectory"];
            }
            set
            {
                this["DefaultImportDirectory"] = value;
            }
        }

        /// <summary>
        /// Stores the last used default when exporting a file
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("The directory that will be used as the default location when exporting files.")]
        [DisplayName("Default Export Directory")]
        public string DefaultExportDirectory
        {
            get
            {
                // Separate from DefaultImportDirectory, so import and export locations are
                // remembered independently.
                return (string)this["DefaultExportDirectory"];
            }
            set
            {
                this["DefaultExportDirectory"] = value;
            }
        }

        /// <summary>
        /// A plain field, not a stored setting: it carries no setting attribute and is never read
        /// or written through the settings indexer.
        /// </summary>
        private RenderSettings _renderSettings;

        /// <summary>
        /// Assigning this swaps the object that RenderWireframe and RenderTransparent read and
        /// write.
        /// </summary>
        [Browsable(false)]
        public RenderSettings RenderSettings
        {
            get { return this._renderSettings; }
            set { this._renderSettings = value; }
        }

        /// <summary>
        /// True to show mesh tessellation
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("Render mesh tessellation.")]
        [DisplayName("View Facets")]
        public bool RenderWireframe
        {
            get
            {
                // The value comes from _renderSettings, not from the settings indexer, so it
                // reflects whatever object RenderSettings currently holds.
                return this._renderSettings.Wireframe;
            }
            set
            {
                this._renderSettings.Wireframe = value;
            }
        }

        /// <summary>
        /// True to show all parts transparently
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("Render all content as transparent.")]
        [DisplayName("Transparent")]
        public bool RenderTransparent
        {
            get
            {
                // Uses the same delegation to _renderSettings as RenderWireframe.
                return this._renderSettings.Transparent;
            }
            set
            {
                this._renderSettings.Transparent = value;
            }
        }

        /// <summary>
        /// The 3D view projection mode
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Parallel")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("The 3D view projection style.")]
        [DisplayName("View Projection Mode")]
        public EViewProjectionMode ViewProjectionMode
        {
            get
            {
                // The default text Parallel must name a member of EViewProjectionMode for the enum
                // conversion to succeed.
                return (EViewProjectionMode)this["ViewProjectionMode"];
            }
            set
            {
                this["ViewProjectionMode"] = value;
            }
        }

        /// <summary>
        /// Hidden from the grid, while PlacementWidgetSize further down is shown there.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [Description("If set to true, this shows the occurrence placement controls on selected occurrences.")]
        [DisplayName("Enable Placement Widgets")]
        [Category("Advanced")]
        [Browsable(false)]
        public bool EnablePlacementWidgets
        {
            get
            {
                return (bool)this["EnablePlacementWidgets"];
            }
            set
            {
                this["EnablePlacementWidgets"] = value;
            }
        }

        [UserScopedSetting, DefaultSettingValue("QueryCmd")]
        [Browsable(false)]
        [Description("The selected command type")]
        [Category("Advanced"), DisplayName("Selected Cad Command Name")]
        public string SelectedCadCommandName
        {
            get
            {
                // Kept as the name text, default QueryCmd; this class only stores it and does not
                // check it against any list of commands.
                return (string)this["SelectedCadCommandName"];
            }
            set
            {
                this["SelectedCadCommandName"] = value;
            }
        }

        /// <summary>
        /// Set to true to auto hide the annotation panel
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("true")]
        [Browsable(false)]
        [Category("Advanced")]
        [Description("Set to true to enable auto-hiding of the annotation panel when it is not docked and there is no annotation selected.")]
        [DisplayName("Auto hide annotation panel")]
        public bool AutoHideAnnotationPanel
        {
            get
            {
                return (bool)this["AutoHideAnnotationPanel"];
            }
            set
            {
                this["AutoHideAnnotationPanel"] = value;
            }
        }

        #endregion Workstation Settings

        #region Appearance Settings

        /// <summary>
        /// The Color defaults in this region are written as signed integers rather than color
        /// names. The returned Color is whatever the store produces from that text or from a saved
        /// value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("The color to use for gradient starting at top of 3D view.")]
        [DisplayName("3D Background Gradient Color from Top")]
        public Color SceneBackgroundGradientTopColor
        {
            get
            {
                return (Color)this["SceneBackgroundGradientTopColor"];
            }
            set
            {
                this["SceneBackgroundGradientTopColor"] = value;
            }
        }

        /// <summary>
        /// The color to use for gradient ending at bottom of 3D view.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-3613456")]
        [Category(CATEGORY_APPEARANCE)]
        [Browsable(true)]
        [Description("The color to use for gradient ending at bottom of 3D view.")]
        [DisplayName("3D Background Gradient Color to Bottom")]
        public Color SceneBackgroundGradientBottomColor
        {
            get
            {
                return (Color)this["SceneBackgroundGradientBottomColor"];
            }
            set
            {
                this["SceneBackgroundGradientBottomColor"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-32768")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("The color to use for selection.")]
        [DisplayName("Selection Color")]
        public Color SceneSelectionColor
        {
            get
            {
                return (Color)this["SceneSelectionColor"];
            }
            set
            {
                this["SceneSelectionColor"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-7876870")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("The color to use for cross-section caps.")]
        [DisplayName("Cross-section Cap Color")]
        public Color SceneCrossSectionCapColor
        {
            get
            {
                return (Color)this["SceneCrossSectionCapColor"];
            }
            set
            {
                this["SceneCrossSectionCapColor"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-10562817")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("Query results will be highlighted in this color when a query is selected.")]
        [DisplayName("Query Result Highlight Color")]
        public Color QueryHighlightColor
        {
            get
            {
                return (Color)this["QueryHighlightColor"];
            }
            set
            {
                this["QueryHighlightColor"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-16711936")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("The color to use for association.")]
        [DisplayName("Association Color")]
        public Color SceneAssociationColor
        {
            get
            {
                return (Color)this["SceneAssociationColor"];
            }
            set
            {
                this["SceneAssociationColor"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("5")]
        [Browsable(true)]
        [Category(CATEGORY_APPEARANCE)]
        [Description("The opacity to apply with the transparency hotkey Ctrl+T.")]
        [DisplayName("Hotkey Opacity")]
        public float HotkeyOpacity
        {
            get
            {
                // The default text 5 converts to the float 5; the value is returned unchanged,
                // with no clamping to any opacity range.
                return (float)this["HotkeyOpacity"];
            }
            set
            {
                this["HotkeyOpacity"] = value;
            }
        }
        #endregion Appearance Settings

        #region Mouse Settings

        /// <summary>
        /// Indiciates the direction to rotate the scroll wheel to zoom in the 3d view.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Down")]
        [Browsable(true)]
        [Category(CATEGORY_MOUSE)]
        [Description("This specifies the direction to rotate the mouse wheel to zoom the 3D scene closer.")]
        [DisplayName("Scroll Wheel Zoom In Direction")]
        public VerticalDirection MouseWheelZoomInDirection
        {
            get
            {
                // The default text Down must name a member of VerticalDirection. This only records
                // the chosen direction; turning wheel movement into zoom happens in the code that
                // reads it.
                return (VerticalDirection)this["MouseWheelZoomInDirection"];
            }
            set
            {
                this["MouseWheelZoomInDirection"] = value;
            }
        }

        #endregion Mouse Settings

        #region Template Development Settings

        /// <summary>
        /// Indicates whether the project exports will be automatically refreshed after their respective templates are modified.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [Browsable(true)]
        [Category("Template Development")]
        [Description("When this is enabled, project exports will be automatically refreshed when their respective template (if any) is modified. This makes it easier to develop templates.")]
        [DisplayName("Auto-refresh exports")]
        public bool AutoRefreshExports
        {
            get
            {
                // Off by default, so exports are only refreshed on request until this is enabled.
                return (bool)this["AutoRefreshExports"];
            }
            set
            {
                this["AutoRefreshExports"] = value;
            }
        }

        #endregion Template Development Settings

        /// <summary>
        /// The TypeConverter attribute makes the property grid use EnumDescriptionConverter for
        /// this enum instead of the default enum converter. The default text Hundred still has to
        /// convert to a PlacementWidgetScreenSize member.
        /// </summary>
        [UserScopedSetting]
        [TypeConverter(typeof(EnumDescriptionConverter))]
        [DefaultSettingValueAttribute("Hundred")]				
        [Browsable(true)]
        [Category("Placement Widget")]
        [Description("Controls the screen size of the placement widget.")]
        [DisplayName("Placement Widget Size (%)")]
        public PlacementWidgetScreenSize PlacementWidgetSize
        {
            get
            {
                return (PlacementWidgetScreenSize)this["PlacementWidgetSize"];
            }
            set
            {
                this["PlacementWidgetSize"] = value;
            }
        }

        #region Appearance Settings

        /// <summary>
        /// The three axis labels default to X, Y and Z. They are free text, so an empty label is
        /// stored as given.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("X")]
        [Browsable(true)]
        [Category("Axis Labels")]
        [Description("Label the X axis on the compass.")]
        [DisplayName("X Axis Label")]
        public string XAxisLabel
        {
            get
            {
                return (string)this["XAxisLabel"];
            }
            set
            {
                this["XAxisLabel"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Y")]
        [Browsable(true)]
        [Category("Axis Labels")]
        [Description("Label the Y axis on the compass.")]
        [DisplayName("Y Axis Label")]
        public string YAxisLabel
        {
            get
            {
                return (string)this["YAxisLabel"];
            }
            set
            {
                this["YAxisLabel"] = value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Z")]
        [Browsable(true)]
        [Category("Axis Labels")]
        [Description("Label the Z axis on the compass.")]
        [DisplayName("Z Axis Label")]
        public string ZAxisLabel
        {
            get
            {
                return (string)this["ZAxisLabel"];
            }
            set
            {
                this["ZAxisLabel"] = value;
            }
        }



        #endregion Appearance Settings

    }
}
