/*
 * Holds the bindable state for a WPF workstation main window: titles, displayed document and table
 * info, tab and 3D-pane visibility, cross-section, render and camera toggles, tool popups, and
 * command objects handed in from outside. Every change notice goes through OnPropertyChanged, and
 * most setters skip it when the value is unchanged. Placement, rich-text and text-box style
 * properties form a two-way bridge: setters driven by the UI convert the bound string and push it
 * out through public delegate fields the owner must assign. The matching *Changed methods and
 * PlacementPropertiesChanged take values from the other side, store them without calling those
 * delegates, and raise the notice. Combo-box style values show the UI an index string while a name
 * is kept inside, and color values show ARGB while RGBA is stored.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Workstation.Commands;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Annotations;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Workstation
{
  /// <summary>
  /// Creates none of its commands or delegates itself, so the owner has to assign each one before
  /// any setter that invokes it runs.
  /// </summary>
  public class MainWindowViewModel : INotifyPropertyChanged
  {
    private DisplayedDocumentInfo displayedDocumentInfo;
    private DisplayedTableInfo displayedTableInfo;
    private string displayedTableTitle = "Table Viewer";
    private string displayedDocumentTitle = "Document Viewer";
    private string productStructureTitle;
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Visibility fields start at default(Visibility), which is Visibility.Visible, so every tab
    /// and the 3D pane begin visible until set otherwise.
    /// </summary>
    private Visibility queryTabVisibility;
    private Visibility reorganizeTabVisibility;
    private Visibility attributesTabVisibility;
    private Visibility simplifyTabVisibility;
    private Visibility processTabVisibility;
    private Visibility threeDVisibility;
    private ICommand resetLayoutCommand;
    /// <summary>
    /// Built once here and readonly, so the DocumentStructureViewModel property never changes and
    /// needs no change notice.
    /// </summary>
    private readonly DocumentStructureViewModel documentStructureViewModel = new DocumentStructureViewModel();
    private string documentStructureTitle = "Document Structure";
    private int selectedDocumentPageNumber;
    private CoreCommandWrapper addPlugInsCommand;

    private bool placementToolIsVisible;
    private ICommand addArrowCharmCommand;
    private string arrowCharmSizeText;
    private ICommand setArrowCharmSizeCommand;
    private ICommand addOverlayTextBoxCommand;
    private bool disableCrossSectionToolsButtonIsEnabled;
    private bool enableCrossSectionToolsButtonIsEnabled;
    private bool boxCrossSectionIsVisible;
    /// <summary>
    /// Starts Collapsed while boxCrossSectionIsVisible starts false; these are separate properties
    /// and nothing in this class keeps them in step.
    /// </summary>
    private Visibility boxCrossSectionVisibility = Visibility.Collapsed;
    /// <summary>
    /// All cross-section buttons start checked, the enable and disable buttons included; the class
    /// does not force only one of that pair to be checked.
    /// </summary>
    private bool disableCrossSectionToolsButtonIsChecked = true;
    private bool enableCrossSectionToolsButtonIsChecked = true;
    private bool xPosCrossSectionButtonIsChecked = true;
    private bool xNegCrossSectionButtonIsChecked = true;
    private bool yPosCrossSectionButtonIsChecked = true;
    private bool yNegCrossSectionButtonIsChecked = true;
    private bool zPosCrossSectionButtonIsChecked = true;
    private bool zNegCrossSectionButtonIsChecked = true;
    private bool setAsPrimaryClippingPlaneContextMenuItemIsEnabled = false;
    private ICommand toggleCrossSectionToolsCommand;
    private ICommand xPosCrossSectionCommand;
    private ICommand xNegCrossSectionCommand;
    private ICommand yPosCrossSectionCommand;
    private ICommand yNegCrossSectionCommand;
    private ICommand zPosCrossSectionCommand;
    private ICommand zNegCrossSectionCommand;
    private string boxCrossSectionMarginEditValue = "";
    private ICommand boxCrossSectionMarginCommand;
    private ICommand renderTransparentCommand;
    private ICommand renderWireframeCommand;
    private ICommand renderModeSolidCommand;
    private ICommand renderModeIllustrationCommand;
    private bool viewTransparentButtonIsChecked;
    private bool viewWireframeButtonIsChecked;
    private bool renderStyleSolidButtonIsChecked;
    private bool renderStyleIllustrationButtonIsChecked;
    private bool colorToolPopupIsOpen;
    private Color colorToolSelectedColor;
    private DumbCommand colorToolSelectedColorCommand;
    private bool opacityToolPopupIsOpen;
    private float opacityToolSelectedOpacity;
    private DumbCommand opacityToolSelectedOpacityCommand;
    private CameraModeCommand panCameraModeCommand;
    private CameraModeCommand rotateCameraModeCommand;
    private CameraModeCommand marqueeCameraModeCommand;
    private CameraProjectionCommand toggleProjectionCommand;
    private bool perspectiveButtonIsChecked;
    private RenderController renderController;
    private bool canEditAttributes = true;
    private bool canClearActions = true;

    private string placementX;
    private string placementY;
    private string placementZ;
    private string placementRoll;
    private string placementPitch;
    private string placementYaw;
    /// <summary>
    /// Decimal places used when PlacementPropertiesChanged formats the transform, so 0.1234567891
    /// becomes "0.12345679".
    /// </summary>
    private const int placementPrecision = 8;

    /// <summary>
    /// GetSingleSelection must return the transform of the one selected item and SetSingleSelection
    /// applies an edited one; both are called with no null check, so they must be assigned before
    /// the placement members are used.
    /// </summary>
    public delegate WorldTransformValues WorldTransformValuesProvider();
    public delegate void WorldTransformValuesChanger(WorldTransformValues v);
    public WorldTransformValuesProvider GetSingleSelection;
    public WorldTransformValuesChanger SetSingleSelection;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters pass nothing; members that
    /// pass a name string must spell the property exactly, or bindings won't refresh. With no
    /// subscribers, the ?. call does nothing.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public int SelectedDocumentPageNumber
    {
      get => selectedDocumentPageNumber;
      set
      {
        // The equality guard stops a duplicate notice when a two-way binding writes back the value
        // it just read.
        if (selectedDocumentPageNumber == value) return;
        selectedDocumentPageNumber = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// No equality guard here, so assigning even the same object raises the notice and makes bound
    /// views read it again.
    /// </summary>
    public DisplayedDocumentInfo DisplayedDocumentInfo
    {
      get => displayedDocumentInfo;
      set
      {
        displayedDocumentInfo = value;
        OnPropertyChanged();
      }
    }

    public DisplayedTableInfo DisplayedTableInfo
    {
      get => displayedTableInfo;
      set
      {
        displayedTableInfo = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Title setters without a guard raise the notice on every assignment, including an unchanged
    /// string.
    /// </summary>
    public string DisplayedTableTitle
    {
      get => displayedTableTitle;
      set
      {
        displayedTableTitle = value;
        OnPropertyChanged();
      }
    }

    public string DisplayedDocumentTitle
    {
      get => displayedDocumentTitle;
      set
      {
        displayedDocumentTitle = value;
        OnPropertyChanged();
      }
    }

    public string ProductStructureTitle
    {
      get => productStructureTitle;
      set
      {
        productStructureTitle = value;
        OnPropertyChanged();
      }
    }

    public Visibility QueryTabVisibility
    {
      get => queryTabVisibility;
      set
      {
        if (queryTabVisibility == value) return;
        queryTabVisibility = value;
        OnPropertyChanged();
      }
    }

    public Visibility ReorganizeTabVisibility
    {
      get => reorganizeTabVisibility;
      set
      {
        if (reorganizeTabVisibility == value) return;
        reorganizeTabVisibility = value;
        OnPropertyChanged();
      }
    }

    public Visibility AttributesTabVisibility
    {
      get => attributesTabVisibility;
      set
      {
        if (attributesTabVisibility == value) return;
        attributesTabVisibility = value;
        OnPropertyChanged();
      }
    }

    public Visibility SimplifyTabVisibility
    {
      get => simplifyTabVisibility;
      set
      {
        if (simplifyTabVisibility == value) return;
        simplifyTabVisibility = value;
        OnPropertyChanged();
      }
    }

    public Visibility ProcessTabVisibility
    {
      get => processTabVisibility;
      set
      {
        if (processTabVisibility == value) return;
        processTabVisibility = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Besides its own name, the setter raises the two computed properties below, because they have
    /// no field of their own and would otherwise never refresh.
    /// </summary>
    public Visibility ThreeDVisibility
    {
      get => threeDVisibility;
      set
      {
        if (threeDVisibility == value) return;
        threeDVisibility = value;
        OnPropertyChanged();
        OnPropertyChanged("Is3DContentVisible");
        OnPropertyChanged("IsNon3DContentVisible");
      }
    }

    /// <summary>
    /// Only Visible counts as shown; Hidden and Collapsed both give false here and true for
    /// IsNon3DContentVisible. With the field's default this starts true.
    /// </summary>
    public bool Is3DContentVisible => ThreeDVisibility == Visibility.Visible;
    public bool IsNon3DContentVisible => !Is3DContentVisible;

    public ICommand ResetLayoutCommand
    {
      get => resetLayoutCommand;
      set
      {
        resetLayoutCommand = value;
        OnPropertyChanged();
      }
    }

    public string DocumentStructureTitle
    {
      get => documentStructureTitle;
      set
      {
        if (documentStructureTitle == value) return;
        documentStructureTitle = value;
        OnPropertyChanged();
      }
    }

    public DocumentStructureViewModel DocumentStructureViewModel => documentStructureViewModel;

    /// <summary>
    /// Guarded by reference equality, so setting the same wrapper instance raises no notice.
    /// </summary>
    public CoreCommandWrapper AddPlugInsCommand
    {
      get => addPlugInsCommand;
      set
      {
        if (addPlugInsCommand == value) return;
        addPlugInsCommand = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// The setter raises no notice, so a binding sees only the controller present when it last read
    /// the property.
    /// </summary>
    public RenderController RenderController
    {
      get => renderController;
      set => renderController = value;
    }

    public ICommand AddArrowCharmCommand
    {
      get => addArrowCharmCommand;
      set
      {
        if (addArrowCharmCommand == value) return;
        addArrowCharmCommand = value;
        OnPropertyChanged();
      }
    }

    public string ArrowCharmSizeText
    {
      get => arrowCharmSizeText;
      set
      {
        if (arrowCharmSizeText == value) return;
        arrowCharmSizeText = value;
        OnPropertyChanged();
      }
    }

    public ICommand SetArrowCharmSizeCommand
    {
      get => setArrowCharmSizeCommand;
      // No change notice, unlike the other command properties, so a command assigned after binding
      // is not seen by the view.
      set => setArrowCharmSizeCommand = value;
    }

    public bool PlacementToolIsVisible
    {
      get => placementToolIsVisible;
      set
      {
        if (placementToolIsVisible == value) return;
        placementToolIsVisible = value;
        OnPropertyChanged();
      }
    }

    public ICommand AddOverlayTextBoxCommand
    {
      get => addOverlayTextBoxCommand;
      set
      {
        if (addOverlayTextBoxCommand == value) return;
        addOverlayTextBoxCommand = value;
        OnPropertyChanged();
      }
    }

    public bool DisableCrossSectionToolsButtonIsEnabled
    {
      get => disableCrossSectionToolsButtonIsEnabled;
      set
      {
        if (disableCrossSectionToolsButtonIsEnabled == value) return;
        disableCrossSectionToolsButtonIsEnabled = value;
        OnPropertyChanged();
      }
    }

    public bool EnableCrossSectionToolsButtonIsEnabled
    {
      get => enableCrossSectionToolsButtonIsEnabled;
      set
      {
        if (enableCrossSectionToolsButtonIsEnabled == value) return;
        enableCrossSectionToolsButtonIsEnabled = value;
        OnPropertyChanged();
      }
    }

    public bool BoxCrossSectionIsVisible
    {
      get => boxCrossSectionIsVisible;
      set
      {
        if (boxCrossSectionIsVisible == value) return;
        boxCrossSectionIsVisible = value;
        OnPropertyChanged();
      }
    }

    public Visibility BoxCrossSectionVisibility
    {
      get => boxCrossSectionVisibility;
      set
      {
        if (boxCrossSectionVisibility == value) return;
        boxCrossSectionVisibility = value;
        OnPropertyChanged();
      }
    }

    public bool DisableCrossSectionToolsButtonIsChecked
    {
      get => disableCrossSectionToolsButtonIsChecked;
      set
      {
        if (disableCrossSectionToolsButtonIsChecked == value) return;
        disableCrossSectionToolsButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool EnableCrossSectionToolsButtonIsChecked
    {
      get => enableCrossSectionToolsButtonIsChecked;
      set
      {
        if (enableCrossSectionToolsButtonIsChecked == value) return;
        enableCrossSectionToolsButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool XPosCrossSectionButtonIsChecked
    {
      get => xPosCrossSectionButtonIsChecked;
      set
      {
        if (xPosCrossSectionButtonIsChecked == value) return;
        xPosCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool XNegCrossSectionButtonIsChecked
    {
      get => xNegCrossSectionButtonIsChecked;
      set
      {
        if (xNegCrossSectionButtonIsChecked == value) return;
        xNegCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool YPosCrossSectionButtonIsChecked
    {
      get => yPosCrossSectionButtonIsChecked;
      set
      {
        if (yPosCrossSectionButtonIsChecked == value) return;
        yPosCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool YNegCrossSectionButtonIsChecked
    {
      get => yNegCrossSectionButtonIsChecked;
      set
      {
        if (yNegCrossSectionButtonIsChecked == value) return;
        yNegCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool ZPosCrossSectionButtonIsChecked
    {
      get => zPosCrossSectionButtonIsChecked;
      set
      {
        if (zPosCrossSectionButtonIsChecked == value) return;
        zPosCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool ZNegCrossSectionButtonIsChecked
    {
      get => zNegCrossSectionButtonIsChecked;
      set
      {
        if (zNegCrossSectionButtonIsChecked == value) return;
        zNegCrossSectionButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool SetAsPrimaryClippingPlaneContextMenuItemIsEnabled
    {
      get => setAsPrimaryClippingPlaneContextMenuItemIsEnabled;
      set
      {
        if (setAsPrimaryClippingPlaneContextMenuItemIsEnabled == value) return;
        setAsPrimaryClippingPlaneContextMenuItemIsEnabled = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Command setters without a guard notify on every assignment so buttons re-read CanExecute
    /// through the new instance.
    /// </summary>
    public ICommand ToggleCrossSectionToolsCommand
    {
      get => toggleCrossSectionToolsCommand;
      set { toggleCrossSectionToolsCommand = value; OnPropertyChanged(); }
    }

    public ICommand XPosCrossSectionCommand
    {
      get => xPosCrossSectionCommand;
      set { xPosCrossSectionCommand = value; OnPropertyChanged(); }
    }

    public ICommand XNegCrossSectionCommand
    {
      get => xNegCrossSectionCommand;
      set { xNegCrossSectionCommand = value; OnPropertyChanged(); }
    }

    public ICommand YPosCrossSectionCommand
    {
      get => yPosCrossSectionCommand;
      set { yPosCrossSectionCommand = value; OnPropertyChanged(); }
    }

    public ICommand YNegCrossSectionCommand
    {
      get => yNegCrossSectionCommand;
      set { yNegCrossSectionCommand = value; OnPropertyChanged(); }
    }

    public ICommand ZPosCrossSectionCommand
    {
      get => zPosCrossSectionCommand;
      set { zPosCrossSectionCommand = value; OnPropertyChanged(); }
    }

    public ICommand ZNegCrossSectionCommand
    {
      get => zNegCrossSectionCommand;
      set { zNegCrossSectionCommand = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Holds the raw margin text as typed; it is not parsed here and BoxCrossSectionMarginCommand
    /// decides what to do with it.
    /// </summary>
    public string BoxCrossSectionMarginEditValue
    {
      get => boxCrossSectionMarginEditValue;
      set
      {
        if (boxCrossSectionMarginEditValue == value) return;
        boxCrossSectionMarginEditValue = value;
        OnPropertyChanged();
      }
    }

    public ICommand BoxCrossSectionMarginCommand
    {
      get => boxCrossSectionMarginCommand;
      set { boxCrossSectionMarginCommand = value; OnPropertyChanged(); }
    }

    public ICommand RenderTransparentCommand
    {
      get => renderTransparentCommand;
      set { renderTransparentCommand = value; OnPropertyChanged(); }
    }

    public ICommand RenderWireframeCommand
    {
      get => renderWireframeCommand;
      set { renderWireframeCommand = value; OnPropertyChanged(); }
    }

    public ICommand RenderModeSolidCommand
    {
      get => renderModeSolidCommand;
      set { renderModeSolidCommand = value; OnPropertyChanged(); }
    }

    public ICommand RenderModeIllustrationCommand
    {
      get => renderModeIllustrationCommand;
      set { renderModeIllustrationCommand = value; OnPropertyChanged(); }
    }

    public bool ViewTransparentButtonIsChecked
    {
      get => viewTransparentButtonIsChecked;
      set
      {
        if (viewTransparentButtonIsChecked == value) return;
        viewTransparentButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool ViewWireframeButtonIsChecked
    {
      get => viewWireframeButtonIsChecked;
      set
      {
        if (viewWireframeButtonIsChecked == value) return;
        viewWireframeButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    public bool RenderStyleSolidButtonIsChecked
    {
      get => renderStyleSolidButtonIsChecked;
      set
      {
        if (renderStyleSolidButtonIsChecked == value) return;
        renderStyleSolidButtonIsChecked = value;
        OnPropertyChanged();
        // Making Solid true clears Transparent and Illustration; Illustration's setter then sees
        // false, so it clears nothing further and the recursion stops after one step. Setting
        // Solid false leaves both others as they are, so all can be false at once.
        if (value == true)
        {
          ViewTransparentButtonIsChecked = false;
          RenderStyleIllustrationButtonIsChecked = false;
        }
      }
    }

    public bool RenderStyleIllustrationButtonIsChecked
    {
      get => renderStyleIllustrationButtonIsChecked;
      set
      {
        if (renderStyleIllustrationButtonIsChecked == value) return;
        renderStyleIllustrationButtonIsChecked = value;
        OnPropertyChanged();
        // Mirror of the Solid setter: true clears Transparent and Solid, and the equality guard in
        // Solid's setter ends the chain.
        if (value == true)
        {
          ViewTransparentButtonIsChecked = false;
          RenderStyleSolidButtonIsChecked = false;
        }
      }
    }

    public bool ColorToolPopupIsOpen
    {
      get => colorToolPopupIsOpen;
      set
      {
        if (colorToolPopupIsOpen == value) return;
        colorToolPopupIsOpen = value;
        // Opening the popup writes the color field directly, so the color command is not run; the
        // color notice is raised before the IsOpen notice. Closing leaves the color unchanged.
        if (value)
        {
          colorToolSelectedColor = Color.FromArgb(255, 1, 0, 0);
          OnPropertyChanged("ColorToolSelectedColor");
        }

        OnPropertyChanged();
      }
    }

    public bool OpacityToolPopupIsOpen
    {
      get => opacityToolPopupIsOpen;
      set
      {
        if (opacityToolPopupIsOpen == value) return;
        opacityToolPopupIsOpen = value;
        OnPropertyChanged();
      }
    }

    public Color ColorToolSelectedColor
    {
      get => colorToolSelectedColor;
      set
      {
        colorToolSelectedColor = value;
        // No equality guard, so picking the same color runs the command again. The command runs
        // before the notice and can already read the new value through the getter;
        // ColorToolSelectedColorCommand must be assigned first.
        ColorToolSelectedColorCommand.Execute(null);
        OnPropertyChanged();
      }
    }

    public DumbCommand ColorToolSelectedColorCommand
    {
      get => colorToolSelectedColorCommand;
      set
      {
        colorToolSelectedColorCommand = value;
        OnPropertyChanged();
      }
    }

    public float OpacityToolSelectedOpacity
    {
      get => opacityToolSelectedOpacity;
      set
      {
        // Exact float comparison: an identical value skips both the command and the notice, any
        // other value runs the command before notifying.
        if (opacityToolSelectedOpacity == value) return;
        opacityToolSelectedOpacity = value;
        OpacityToolSelectedOpacityCommand.Execute(null);
        OnPropertyChanged();
      }
    }

    public DumbCommand OpacityToolSelectedOpacityCommand
    {
      get => opacityToolSelectedOpacityCommand;
      set
      {
        opacityToolSelectedOpacityCommand = value;
        OnPropertyChanged();
      }
    }

    public CameraModeCommand PanCameraModeCommand
    {
      get => panCameraModeCommand;
      set
      {
        panCameraModeCommand = value;
        OnPropertyChanged();
      }
    }

    public CameraModeCommand RotateCameraModeCommand
    {
      get => rotateCameraModeCommand;
      set
      {
        rotateCameraModeCommand = value;
        OnPropertyChanged();
      }
    }

    public CameraModeCommand MarqueeCameraModeCommand
    {
      get => marqueeCameraModeCommand;
      set
      {
        marqueeCameraModeCommand = value;
        OnPropertyChanged();
      }
    }

    public CameraProjectionCommand ToggleProjectionCommand
    {
      get => toggleProjectionCommand;
      set
      {
        toggleProjectionCommand = value;
        OnPropertyChanged();
      }
    }

    public bool PerspectiveButtonIsChecked
    {
      get => perspectiveButtonIsChecked;
      set
      {
        if (perspectiveButtonIsChecked == value) return;
        perspectiveButtonIsChecked = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Only one member, CameraMode, whose value is 0.
    /// </summary>
    public enum ButtonGroup
    {
      CameraMode
    }

    /// <summary>
    /// Gives bindings the camera-mode group number as an int, which is 0 from the enum cast.
    /// </summary>
    public int CameraModeGroup
    {
      get => (int)ButtonGroup.CameraMode;
    }

    public bool CanEditAttributes
    {
      get => canEditAttributes;
      set
      {
        if (canEditAttributes == value) return;
        canEditAttributes = value;
        OnPropertyChanged();
      }
    }

    public bool CanClearActions
    {
      get => canClearActions;
      set
      {
        if (canClearActions == value) return;
        canClearActions = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// When the text parses (Double.TryParse with the current culture), the selection's transform
    /// is read, its X origin replaced and the whole transform written back. Text that fails to
    /// parse is still stored but changes nothing. No change notice is raised here.
    /// </summary>
    public string PlacementX
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          // Reading the full transform and writing it back passes the other five components on as
          // the selection currently holds them.
          var wt = GetSingleSelection();
          wt.origin.X = x;
          System.Console.WriteLine("setting X: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementX = value;
      }
      get => placementX;
    }
    /// <summary>
    /// Same parse, read, edit and write-back flow as PlacementX, acting on the Y origin.
    /// </summary>
    public string PlacementY
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          var wt = GetSingleSelection();
          wt.origin.Y = x;
          System.Console.WriteLine("setting Y: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementY = value;
      }
      get => placementY;
    }
    /// <summary>
    /// Same flow as PlacementX, acting on the Z origin.
    /// </summary>
    public string PlacementZ
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          var wt = GetSingleSelection();
          wt.origin.Z = x;
          System.Console.WriteLine("setting Z: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementZ = value;
      }
      get => placementZ;
    }
    /// <summary>
    /// Same flow as PlacementX; the parsed number goes into roll as entered, with no unit
    /// conversion here.
    /// </summary>
    public string PlacementRoll
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          var wt = GetSingleSelection();
          wt.roll = x;
          System.Console.WriteLine("setting Roll: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementRoll = value;
      }
      get => placementRoll;
    }
    /// <summary>
    /// Same flow as PlacementX, writing pitch.
    /// </summary>
    public string PlacementPitch
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          var wt = GetSingleSelection();
          wt.pitch = x;
          System.Console.WriteLine("setting Pitch: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementPitch = value;
      }
      get => placementPitch;
    }
    /// <summary>
    /// Same flow as PlacementX, writing yaw.
    /// </summary>
    public string PlacementYaw
    {
      set 
      {
        double x;
        if (Double.TryParse(value, out x))
        {
          var wt = GetSingleSelection();
          wt.yaw = x;
          System.Console.WriteLine("setting Yaw: "+x.ToString());
          SetSingleSelection(wt);
        }
        placementYaw = value;
      }
      get => placementYaw;
    }

    /// <summary>
    /// Pulls the selection's transform and writes the six text fields directly, skipping the
    /// setters so no SetSingleSelection round trip happens. Each value is rounded to
    /// placementPrecision and formatted with the current culture, so an X of 2.000000004 shows as
    /// "2".
    /// </summary>
    public void PlacementPropertiesChanged()
    {
      var wt = GetSingleSelection();
      this.placementX = Math.Round(wt.origin.X, placementPrecision).ToString();
      this.placementY = Math.Round(wt.origin.Y, placementPrecision).ToString();
      this.placementZ = Math.Round(wt.origin.Z, placementPrecision).ToString();
      this.placementRoll = Math.Round(wt.roll, placementPrecision).ToString();
      this.placementPitch = Math.Round(wt.pitch, placementPrecision).ToString();
      this.placementYaw = Math.Round(wt.yaw, placementPrecision).ToString();
      // Notices are raised only after all six fields are set, so every binding reads already
      // refreshed text.
      OnPropertyChanged("PlacementX");
      OnPropertyChanged("PlacementY");
      OnPropertyChanged("PlacementZ");
      OnPropertyChanged("PlacementRoll");
      OnPropertyChanged("PlacementPitch");
      OnPropertyChanged("PlacementYaw");
    }

    /// <summary>
    /// Maps a font name to the combo-box index string; any name not listed, null included, gives
    /// "0".
    /// </summary>
    private string ParseToIndex(string value)
    {
      switch (value)
      {
        case "Arial":
          return "0";
        case "Times":
          return "1";
        case "Courier":
          return "2";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string back to font name; an index not listed gives "Arial", so "7" is stored as Arial
    /// and then reads back as "0".
    /// </summary>
    private string ParseToValue(string value)
    {
      switch (value)
      {
        case "0":
          return "Arial";
        case "1":
          return "Times";
        case "2":
          return "Courier";
        default:
          return "Arial";
      }
    }

    /// <summary>
    /// Owner-assigned callback that applies the chosen font; the setter below invokes it with no
    /// null check.
    /// </summary>
    public delegate void RichTextStyleFontChanger(string font);
    public RichTextStyleFontChanger SetRichTextStyleFont;
    private string richTextStyleFont = "Arial";
    
    /// <summary>
    /// The setter turns the index into a name, stores it and pushes it out, raising no notice
    /// itself; the getter turns it back, so setting "2" stores "Courier" and reads back "2".
    /// </summary>
    public string RichTextStyleFont
    {
      set
      {
        this.richTextStyleFont = ParseToValue(value);
        this.SetRichTextStyleFont(richTextStyleFont);
      }
      get => ParseToIndex(this.richTextStyleFont);
    }
    
    /// <summary>
    /// Stores a font name coming from the other side without calling SetRichTextStyleFont, so
    /// nothing echoes back; a name outside the list reads as index "0".
    /// </summary>
    public void RichTextStyleFontChanged(string font)
    {
      this.richTextStyleFont = font;
      OnPropertyChanged("RichTextStyleFont");
    }

    /// <summary>
    /// Size name to index string; unlisted names give "0". The field's default "Medium" reads as
    /// "1".
    /// </summary>
    private string ParseToIndexSize(string value)
    {
      switch (value)
      {
        case "Small":
          return "0";
        case "Medium":
          return "1";
        case "Large":
          return "2";
        case "XLarge":
          return "3";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string to size name; unlisted indexes fall back to "Small".
    /// </summary>
    private string ParseToValueSize(string value)
    {
      switch (value)
      {
        case "0":
          return "Small";
        case "1":
          return "Medium";
        case "2":
          return "Large";
        case "3":
          return "XLarge";
        default:
          return "Small";
      }
    }

    public delegate void RichTextStyleFontSizeChanger(string size);
    public RichTextStyleFontSizeChanger SetRichTextStyleFontSize;
    private string richTextStyleFontSize = "Medium";
    
    /// <summary>
    /// Same index-to-name flow as RichTextStyleFont, using the size mapping and
    /// SetRichTextStyleFontSize.
    /// </summary>
    public string RichTextStyleFontSize
    {
      set
      {
        this.richTextStyleFontSize = ParseToValueSize(value);
        this.SetRichTextStyleFontSize(richTextStyleFontSize);
      }
      get => ParseToIndexSize(this.richTextStyleFontSize);
    }
    
    /// <summary>
    /// Takes a size name from the other side, stores it without calling the setter delegate, and
    /// notifies the binding.
    /// </summary>
    public void RichTextStyleFontSizeChanged(string size)
    {
      this.richTextStyleFontSize = size;
      OnPropertyChanged("RichTextStyleFontSize");
    }

    public delegate void RichTextStyleColorChanger(string color);
    public RichTextStyleColorChanger SetRichTextStyleColor;
    private string richTextStyleColor = "#00000000";
    
    /// <summary>
    /// Expects "#" plus eight characters; for "#80FF0000" the parts are A="80", R="FF", G="00",
    /// B="00", stored as "#FF000080". Text shorter than nine characters makes Substring throw
    /// ArgumentOutOfRangeException before anything is stored.
    /// </summary>
    public string RichTextStyleColor
    {
      set
      {
        // Reorder the ARGB to RGBA for the cross-platform implementation
        var colorPartA = value.Substring(1, 2);
        var colorPartR = value.Substring(3, 2);
        var colorPartG = value.Substring(5, 2);
        var colorPartB = value.Substring(7, 2);
        this.richTextStyleColor = "#" + colorPartR + colorPartG + colorPartB + colorPartA;

        // Report back no matter what
        this.SetRichTextStyleColor(richTextStyleColor);
      }
      // For the stored "#FF000080" this returns "#80FF0000"; the getter assumes the field already
      // holds RGBA, so RichTextStyleColorChanged must supply that order.
      get
      {
        // Reorder the RGBA to ARGB for the xplat implementation
        var colorPartR = this.richTextStyleColor.Substring(1, 2);
        var colorPartG = this.richTextStyleColor.Substring(3, 2);
        var colorPartB = this.richTextStyleColor.Substring(5, 2);
        var colorPartA = this.richTextStyleColor.Substring(7, 2);
        return "#" + colorPartA + colorPartR + colorPartG + colorPartB;
      }
    }

    /// <summary>
    /// Stores the color exactly as given, RGBA order expected, without calling
    /// SetRichTextStyleColor.
    /// </summary>
    public void RichTextStyleColorChanged(string color)
    {
      this.richTextStyleColor = color;
      OnPropertyChanged("RichTextStyleColor");
    }

    public delegate void RichTextStyleBoldChanger(bool bold);
    public RichTextStyleBoldChanger SetRichTextStyleBold;
    private string richTextStyleBold;
    
    /// <summary>
    /// bool.Parse accepts "True" or "False" in any case; other text throws FormatException, and
    /// null throws ArgumentNullException, before the delegate runs. The delegate runs before the
    /// field is stored, so if it throws the old text stays. The text is kept as passed in, e.g.
    /// "true" stays lower case, and the field starts null.
    /// </summary>
    public string RichTextStyleBold
    {
      set
      {
        bool val = bool.Parse(value);
        this.SetRichTextStyleBold(val);
        this.richTextStyleBold = value;
      }
      get => this.richTextStyleBold;
    }

    /// <summary>
    /// Normalises the incoming flag to "True" or "False" so the binding gets a form bool.Parse
    /// accepts if it is written back.
    /// </summary>
    public void RichTextStyleBoldChanged(bool bold)
    {
      this.richTextStyleBold = bold ? "True" : "False";
      OnPropertyChanged("RichTextStyleBold");
    }

    public delegate void RichTextStyleItalicChanger(bool italic);
    public RichTextStyleItalicChanger SetRichTextStyleItalic;
    private string richTextStyleItalic;
    
    /// <summary>
    /// Same parse, push and store order as RichTextStyleBold, using SetRichTextStyleItalic.
    /// </summary>
    public string RichTextStyleItalic
    {
      set
      {
        bool val = bool.Parse(value);
        this.SetRichTextStyleItalic(val);
        this.richTextStyleItalic = value;
      }
      get => this.richTextStyleItalic;
    }

    /// <summary>
    /// Stores "True" or "False" without calling the delegate, then notifies.
    /// </summary>
    public void RichTextStyleItalicChanged(bool italic)
    {
      this.richTextStyleItalic = italic ? "True" : "False";
      OnPropertyChanged("RichTextStyleItalic");
    }

    /// <summary>
    /// Alignment name to index string; unlisted names give "0", so the default "Left" reads as "0".
    /// </summary>
    private string ParseToIndexAlignment(string value)
    {
      switch (value)
      {
        case "Left":
          return "0";
        case "Center":
          return "1";
        case "Right":
          return "2";
        case "Justify":
          return "3";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string to alignment name; unlisted indexes fall back to "Left".
    /// </summary>
    private string ParseToValueAlignment(string value)
    {
      switch (value)
      {
        case "0":
          return "Left";
        case "1":
          return "Center";
        case "2":
          return "Right";
        case "3":
          return "Justify";
        default:
          return "Left";
      }
    }

    public delegate void RichTextStyleAlignmentChanger(string alignment);
    public RichTextStyleAlignmentChanger SetRichTextStyleAlignment;
    private string richTextStyleAlignment = "Left";
    
    /// <summary>
    /// Same index-to-name flow as the other combo-box properties, through
    /// SetRichTextStyleAlignment.
    /// </summary>
    public string RichTextStyleAlignment
    {
      set
      {
        this.richTextStyleAlignment = ParseToValueAlignment(value);
        this.SetRichTextStyleAlignment(richTextStyleAlignment);
      }
      get => ParseToIndexAlignment(this.richTextStyleAlignment);
    }
    
    public void RichTextStyleAlignmentChanged(string alignment)
    {
      this.richTextStyleAlignment = alignment;
      OnPropertyChanged("RichTextStyleAlignment");
    }

    /// <summary>
    /// Box-type name to index string, "0" to "4"; unlisted names give "0".
    /// </summary>
    private string ParseToIndexBoxType(string value)
    {
      switch (value)
      {
        case "Rectangle":
          return "0";
        case "Arrow":
          return "1";
        case "PointedRectangle":
          return "2";
        case "PointedRectangleWithDogEar":
          return "3";
        case "PointedRectangleWithDogNose":
          return "4";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string to box-type name; unlisted indexes fall back to "Rectangle".
    /// </summary>
    private string ParseToValueBoxType(string value)
    {
      switch (value)
      {
        case "0":
          return "Rectangle";
        case "1":
          return "Arrow";
        case "2":
          return "PointedRectangle";
        case "3":
          return "PointedRectangleWithDogEar";
        case "4":
          return "PointedRectangleWithDogNose";
        default:
          return "Rectangle";
      }
    }

    public delegate void TextBoxStyleBoxTypeChanger(string boxType);
    public TextBoxStyleBoxTypeChanger SetTextBoxStyleBoxType;
    private string textBoxStyleBoxType = "Rectangle";
    
    /// <summary>
    /// Stores the box-type name and pushes it to SetTextBoxStyleBoxType; no notice is raised by the
    /// setter.
    /// </summary>
    public string TextBoxStyleBoxType
    {
      set
      {
        this.textBoxStyleBoxType = ParseToValueBoxType(value);
        this.SetTextBoxStyleBoxType(textBoxStyleBoxType);
      }
      get => ParseToIndexBoxType(this.textBoxStyleBoxType);
    }
    
    /// <summary>
    /// Stores a box-type name from the other side without calling the delegate, then notifies.
    /// </summary>
    public void TextBoxStyleBoxTypeChanged(string boxType)
    {
      this.textBoxStyleBoxType = boxType;
      OnPropertyChanged("TextBoxStyleBoxType");
    }

    /// <summary>
    /// Leader-line name to index string; the default "LineWithArrow" reads as "1", and an unlisted
    /// name reads as "0".
    /// </summary>
    private string ParseToIndexLeaderLine(string value)
    {
      switch (value)
      {
        case "Line":
          return "0";
        case "LineWithArrow":
          return "1";
        case "None":
          return "2";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string to leader-line name; unlisted indexes become "Line", so an unknown index set
    /// from the UI is stored as Line.
    /// </summary>
    private string ParseToValueLeaderLine(string value)
    {
      switch (value)
      {
        case "0":
          return "Line";
        case "1":
          return "LineWithArrow";
        case "2":
          return "None";
        default:
          return "Line";
      }
    }

    public delegate void TextBoxStyleLeaderLineTypeChanger(string leaderLineType);
    public TextBoxStyleLeaderLineTypeChanger SetTextBoxStyleLeaderLineType;
    private string textBoxStyleLeaderLineType = "LineWithArrow";
    
    /// <summary>
    /// Same index-to-name flow, through SetTextBoxStyleLeaderLineType.
    /// </summary>
    public string TextBoxStyleLeaderLineType
    {
      set
      {
        this.textBoxStyleLeaderLineType = ParseToValueLeaderLine(value);
        this.SetTextBoxStyleLeaderLineType(textBoxStyleLeaderLineType);
      }
      get => ParseToIndexLeaderLine(this.textBoxStyleLeaderLineType);
    }
    
    public void TextBoxStyleLeaderLineTypeChanged(string leaderLineType)
    {
      this.textBoxStyleLeaderLineType = leaderLineType;
      OnPropertyChanged("TextBoxStyleLeaderLineType");
    }

    /// <summary>
    /// Border-width name to index string, one less than the width's digit, e.g. "Width3" gives "2";
    /// unlisted names give "0".
    /// </summary>
    private string ParseToIndexBorderWidth(string value)
    {
      switch (value)
      {
        case "Width1":
          return "0";
        case "Width2":
          return "1";
        case "Width3":
          return "2";
        case "Width4":
          return "3";
        case "Width5":
          return "4";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Index string to border-width name; unlisted indexes fall back to "Width1".
    /// </summary>
    private string ParseToValueBorderWidth(string value)
    {
      switch (value)
      {
        case "0":
          return "Width1";
        case "1":
          return "Width2";
        case "2":
          return "Width3";
        case "3":
          return "Width4";
        case "4":
          return "Width5";
        default:
          return "Width1";
      }
    }

    public delegate void TextBoxStyleBorderWidthChanger(string borderWidth);
    public TextBoxStyleBorderWidthChanger SetTextBoxStyleBorderWidth;
    private string textBoxStyleBorderWidth = "Width1";
    
    /// <summary>
    /// Same index-to-name flow, through SetTextBoxStyleBorderWidth.
    /// </summary>
    public string TextBoxStyleBorderWidth
    {
      set
      {
        this.textBoxStyleBorderWidth = ParseToValueBorderWidth(value);
        this.SetTextBoxStyleBorderWidth(textBoxStyleBorderWidth);
      }
      get => ParseToIndexBorderWidth(this.textBoxStyleBorderWidth);
    }
    
    public void TextBoxStyleBorderWidthChanged(string borderWidth)
    {
      this.textBoxStyleBorderWidth = borderWidth;
      OnPropertyChanged("TextBoxStyleBorderWidth");
    }

    public delegate void TextBoxStyleBorderColorChanger(string borderColor);
    public TextBoxStyleBorderColorChanger SetTextBoxStyleBorderColor;
    private string textBoxStyleBorderColor = "#00000000";
    
    /// <summary>
    /// Same ARGB-to-RGBA reorder as RichTextStyleColor: "#FF112233" is stored and sent as
    /// "#112233FF", and text shorter than nine characters throws from Substring.
    /// </summary>
    public string TextBoxStyleBorderColor
    {
      set
      {
        // Reorder the ARGB to RGBA for the cross-platform implementation
        var colorPartA = value.Substring(1, 2);
        var colorPartR = value.Substring(3, 2);
        var colorPartG = value.Substring(5, 2);
        var colorPartB = value.Substring(7, 2);
        this.textBoxStyleBorderColor = "#" + colorPartR + colorPartG + colorPartB + colorPartA;

        // Report back no matter what
        this.SetTextBoxStyleBorderColor(textBoxStyleBorderColor);
      }
      get
      {
        // Reorder the RGBA to ARGB for the xplat implementation
        var colorPartR = this.textBoxStyleBorderColor.Substring(1, 2);
        var colorPartG = this.textBoxStyleBorderColor.Substring(3, 2);
        var colorPartB = this.textBoxStyleBorderColor.Substring(5, 2);
        var colorPartA = this.textBoxStyleBorderColor.Substring(7, 2);
        return "#" + colorPartA + colorPartR + colorPartG + colorPartB;
      }
    }

    /// <summary>
    /// Stores the border color as given, expected in RGBA order, without calling the delegate.
    /// </summary>
    public void TextBoxStyleBorderColorChanged(string borderColor)
    {
      this.textBoxStyleBorderColor = borderColor;
      OnPropertyChanged("TextBoxStyleBorderColor");
    }

    public delegate void TextBoxStyleBackgroundColorChanger(string backgroundColor);
    public TextBoxStyleBackgroundColorChanger SetTextBoxStyleBackgroundColor;
    private string textBoxStyleBackgroundColor = "#00000000";
    
    /// <summary>
    /// Same reorder as the border color; the default "#00000000" reads the same in both orders.
    /// </summary>
    public string TextBoxStyleBackgroundColor
    {
      set
      {
        // Reorder the ARGB to RGBA for the cross-platform implementation
        var colorPartA = value.Substring(1, 2);
        var colorPartR = value.Substring(3, 2);
        var colorPartG = value.Substring(5, 2);
        var colorPartB = value.Substring(7, 2);
        this.textBoxStyleBackgroundColor = "#" + colorPartR + colorPartG + colorPartB + colorPartA;

        // Report back no matter what
        this.SetTextBoxStyleBackgroundColor(textBoxStyleBackgroundColor);
      }
      get
      {
        // Reorder the RGBA to ARGB for the xplat implementation
        var colorPartR = this.textBoxStyleBackgroundColor.Substring(1, 2);
        var colorPartG = this.textBoxStyleBackgroundColor.Substring(3, 2);
        var colorPartB = this.textBoxStyleBackgroundColor.Substring(5, 2);
        var colorPartA = this.textBoxStyleBackgroundColor.Substring(7, 2);
        return "#" + colorPartA + colorPartR + colorPartG + colorPartB;
      }
    }

    /// <summary>
    /// Stores the background color as given, RGBA order expected, without calling the delegate,
    /// then notifies.
    /// </summary>
    public void TextBoxStyleBackgroundColorChanged(string backgroundColor)
    {
      this.textBoxStyleBackgroundColor = backgroundColor;
      OnPropertyChanged("TextBoxStyleBackgroundColor");
    }
  }
}
