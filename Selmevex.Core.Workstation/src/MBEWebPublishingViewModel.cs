namespace Selmevex.Core.Workstation
{
  using System;
  using System.Collections.ObjectModel;
  using System.Runtime.CompilerServices;
  using System.Security;
  using System.Windows.Input;
  using System.ComponentModel;
  using System.Windows.Media;
  using Selmevex.Core.Component.Cad.Implementation.Formats.MBEWebFormat;
  using Selmevex.Core.Component.UI.Interfaces.DataObjects;
  using Selmevex.Core.Framework.CommandSets;
  using Selmevex.Core.Framework.Factory;
  using Selmevex.Core.Framework.Formats;
  using Selmevex.Core.Framework.Primitives;
  using Selmevex.Core.Framework.Utility;
  using System.Linq;
  using ICommand = System.Windows.Input.ICommand;

  /// <summary>
  /// This class represents the ViewModel for MBEWebPublishingWindow
  /// </summary>
  public class MBEWebPublishingViewModel : INotifyPropertyChanged
  {
    private Uri serverUrl;

    private string uploadLogin;

    private string xAxisLabel;

    private string yAxisLabel;

    private string zAxisLabel;

    private UnitOfMeasurement unitOfMeasurement;

    private bool removeUndesiredIllustrationLines;

    private string popupCalloutAttributes;

    private bool popupCalloutAssembly;

    /// <summary>
    /// Kept as a SecureString. It is turned into plain text only when it is copied into the export
    /// preferences to look up a template.
    /// </summary>
    private SecureString uploadPassword;

    private bool has3DData;

    private bool hasNon3DData;

    /// <summary>
    /// The publish command
    /// </summary>
    private ICommand publishCommand;

    /// <summary>
    /// The cancel command
    /// </summary>
    private ICommand cancelCommand;

    private bool saveSettings = true;

    /// <summary>
    /// These collections are read-only references, so bindings keep the same instance. Change their
    /// contents, never the reference.
    /// </summary>
    private readonly ObservableCollection<NameValuePair> contentProperties = new ObservableCollection<NameValuePair>();

    private string contentName;

    private string contentDescription;

    private int serverTimeout;

    private bool enableFullCertificateValidation;

    private string templateId;

    private string templateNameAndId;

    private readonly ObservableCollection<string> attachments = new ObservableCollection<string>();

    private string attachmentsText;

    private Color crossSectionCapColor;

    private int minimumPacketDownloadSizeInKilobytes;

    private bool usePartOccurrenceColor;

    private int imageQuality;

    private ReducedPointFont pointFont;

    private bool connectionGood;

    private string connectionStatus;

    private bool checkingConnectionStatus;

    /// <summary>
    /// The template selection command
    /// </summary>
    private ICommand selectTemplateCommand;

    /// <summary>
    /// The chooseAttachment command
    /// </summary>
    private ICommand chooseAttachmentsCommand;

    private bool isSchemaLoading;

    /// <summary>
    /// The GetSchema command
    /// </summary>
    private ICommand getSchemaCommand;

    /// <summary>
    /// if true, the save settings checkbox is displayed
    /// </summary>
    private bool showSaveSettings;

    private string publishButtonText;

    private bool appendWhenRepublishing;

    /// <summary>
    /// Event raised when a property value changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
    {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Gets or sets the server URL.
    /// </summary>
    public Uri ServerUrl
    {
      get => this.serverUrl;

      set
      {
        this.serverUrl = value;
        this.NotifyPropertyChanged(nameof(this.ServerUrl));
      }
    }

    /// <summary>
    /// Gets or sets the UploadLogin
    /// </summary>
    /// <value>
    /// The UploadLogin
    /// </value>
    public string UploadLogin
    {
      get => this.uploadLogin;

      set
      {
        this.uploadLogin = value;
        this.NotifyPropertyChanged(nameof(this.UploadLogin));
      }
    }

    /// <summary>
    /// Gets or sets the PopupCalloutAttributes
    /// </summary>
    /// <value>
    /// The PopupCalloutAttributes
    /// </value>
    public string PopupCalloutAttributes
    {
      get => this.popupCalloutAttributes;

      set
      {
        this.popupCalloutAttributes = value;
        this.NotifyPropertyChanged(nameof(this.PopupCalloutAttributes));
      }
    }

    /// <summary>
    /// Gets or sets the PopupCalloutAssembly
    /// </summary>
    /// <value>
    /// The PopupCalloutAssembly
    /// </value>
    public bool PopupCalloutAssembly
    {
      get => this.popupCalloutAssembly;

      set
      {
        this.popupCalloutAssembly = value;
        this.NotifyPropertyChanged(nameof(this.PopupCalloutAssembly));
      }
    }

    /// <summary>
    /// Get the XAxisLabel
    /// </summary>
    public string XAxisLabel
    {
      get => this.xAxisLabel;

      set
      {
        this.xAxisLabel = value;
        this.NotifyPropertyChanged(nameof(this.XAxisLabel));
      }
    }

    /// <summary>
    /// Get the YAxisLabel
    /// </summary>
    public string YAxisLabel
    {
      get => this.yAxisLabel;

      set
      {
        this.yAxisLabel = value;
        this.NotifyPropertyChanged(nameof(this.YAxisLabel));
      }
    }

    /// <summary>
    /// Get the ZAxisLabel
    /// </summary>
    public string ZAxisLabel
    {
      get => this.zAxisLabel;

      set
      {
        this.zAxisLabel = value;
        this.NotifyPropertyChanged(nameof(this.ZAxisLabel));
      }
    }

    /// <summary>
    /// Gets or sets the UnitOfMeasurement
    /// </summary>
    public UnitOfMeasurement UnitOfMeasurement
    {
      get => this.unitOfMeasurement;

      set
      {
        this.unitOfMeasurement = value;

        this.NotifyPropertyChanged(nameof(this.UnitOfMeasurement));
      }
    }

    /// <summary>
    /// Get or set the RemoveUndesiredIllustrationLines.
    /// </summary>
    public bool RemoveUndesiredIllustrationLines
    {
      get => this.removeUndesiredIllustrationLines;

      set
      {
        this.removeUndesiredIllustrationLines = value;
        this.NotifyPropertyChanged(nameof(this.RemoveUndesiredIllustrationLines));
      }
    }

    /// <summary>
    /// Gets or sets the UploadPassword
    /// </summary>
    /// <value>
    /// The UploadPassword
    /// </value>
    public SecureString UploadPassword
    {
      get => this.uploadPassword;

      set
      {
        this.uploadPassword = value;
        this.NotifyPropertyChanged(nameof(this.UploadPassword));
      }
    }

    /// <summary>
    /// Get or sets Has3DData.
    /// </summary>
    public bool Has3DData
    {
      get => this.has3DData;

      set
      {
        this.has3DData = value;
        this.NotifyPropertyChanged(nameof(this.Has3DData));
      }
    }

    /// <summary>
    /// Get or sets HasNon3DData.
    /// </summary>
    public bool HasNon3DData
    {
      get => this.hasNon3DData;

      set
      {
        this.hasNon3DData = value;
        this.NotifyPropertyChanged(nameof(this.HasNon3DData));
      }
    }

    /// <summary>
    /// Gets or sets the publish command.
    /// </summary>
    public ICommand PublishCommand
    {
      get => this.publishCommand;

      set
      {
        this.publishCommand = value;
        this.NotifyPropertyChanged(nameof(this.PublishCommand));
      }
    }

    /// <summary>
    /// Gets or sets the cancel command.
    /// </summary>
    public ICommand CancelCommand
    {
      get => this.cancelCommand;

      set
      {
        this.cancelCommand = value;
        this.NotifyPropertyChanged(nameof(this.CancelCommand));
      }
    }

    /// <summary>
    /// Gets or sets the Template Select command.
    /// </summary>
    public ICommand SelectTemplateCommand
    {
      get => this.selectTemplateCommand;

      set
      {
        this.selectTemplateCommand = value;
        this.NotifyPropertyChanged(nameof(this.SelectTemplateCommand));
      }
    }

    /// <summary>
    /// Gets or sets the Attaching Attachments command.
    /// </summary>
    public ICommand ChooseAttachmentsCommand
    {
      get => chooseAttachmentsCommand;

      set
      {
        chooseAttachmentsCommand = value;
        this.NotifyPropertyChanged(nameof(this.ChooseAttachmentsCommand));
      }
    }

    /// <summary>
    /// Gets or sets the GetSchema command.
    /// </summary>
    public ICommand GetSchemaCommand
    {
      get => this.getSchemaCommand;

      set
      {
        this.getSchemaCommand = value;
        this.NotifyPropertyChanged(nameof(this.GetSchemaCommand));
      }
    }

    /// <summary>
    /// Get or set whether settings to be saved
    /// </summary>
    public bool SaveSettings
    {
      get => saveSettings;

      set
      {
        this.saveSettings = value;
        this.NotifyPropertyChanged(nameof(this.SaveSettings));
      }
    }

    /// <summary>
    /// Get list of Name/Value pair
    /// </summary>
    public ObservableCollection<NameValuePair> ContentProperties => this.contentProperties;

    /// <summary>
    /// Gets or sets the content name.
    /// </summary>
    public string ContentName
    {
      get => contentName;

      set
      {
        this.contentName = value;
        this.NotifyPropertyChanged(nameof(this.ContentName));
      }
    }

    /// <summary>
    /// Gets or sets the content description
    /// </summary>
    public string ContentDescription
    {
      get => contentDescription;

      set
      {
        this.contentDescription = value;
        this.NotifyPropertyChanged(nameof(this.ContentDescription));
      }
    }

    /// <summary>
    /// Gets or sets the server timeout.
    /// </summary>
    public int ServerTimeout
    {
      get => serverTimeout;

      set
      {
        this.serverTimeout = value;
        this.NotifyPropertyChanged(nameof(this.ServerTimeout));
      }
    }

    /// <summary>
    /// Gets or sets a value for enforcing all certificates to be valid
    /// </summary>
    public bool EnableFullCertificateValidation
    {
      get => enableFullCertificateValidation;

      set
      {
        this.enableFullCertificateValidation = value;
        this.NotifyPropertyChanged(nameof(this.EnableFullCertificateValidation));
      }
    }

    /// <summary>
    /// Gets or sets the template id.
    /// </summary>
    public string TemplateId
    {
      get => templateId;

      // Setting the id calls the server synchronously on the caller's thread to resolve the
      // template name, so every assignment costs a round trip.
      set
      {
        this.templateId = value;
        this.NotifyPropertyChanged(nameof(this.TemplateId));
        // This runs after the change notification, so bindings first see the raw id and then the
        // combined text.
        this.SetTemplateNameAndId();
      }
    }

    /// <summary>
    /// Gets or sets the template name and id of the current template.
    /// </summary>
    public string TemplateNameAndId
    {
      get => templateNameAndId;

      set
      {
        this.templateNameAndId = value;
        this.NotifyPropertyChanged(nameof(this.TemplateNameAndId));
      }
    }

    /// <summary>
    /// Below method sets the template name using the id
    /// </summary>
    private void SetTemplateNameAndId()
    {
      IOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;
      MBEWebTemplateItem template = null;

      try
      {
        // This changes the preferences object held by the format provider, so the previous values
        // are restored after the lookup.
        var exportPreferences = (IMBEWebExportPreferences)CoreToolkitFactory.Instance.GetFormat(FormatIds.MBEWebFormat).ExportPreferences;

        var originalTemplateId = exportPreferences.TemplateId;
        var originalEnableFullCertificateValidation = exportPreferences.EnableFullCertificateValidation;
        var originalServerTimeout = exportPreferences.ServerTimeout;
        var originalServerUsername = exportPreferences.ServerUsername;
        var originalServerPassword = exportPreferences.ServerPassword;
        var originalServerBaseUrl = exportPreferences.ServerBaseUrl;

        try
        {
          exportPreferences.TemplateId = this.TemplateId;
          exportPreferences.EnableFullCertificateValidation = this.EnableFullCertificateValidation;
          // The cast to ushort keeps only the low 16 bits, so 70000 becomes 4464 and -1 becomes
          // 65535.
          exportPreferences.ServerTimeout = (ushort)this.ServerTimeout;
          exportPreferences.ServerUsername = this.UploadLogin;
          // This throws when UploadPassword or serverUrl is null. The exception is caught below and
          // leads to the bare id fallback.
          exportPreferences.ServerPassword = this.UploadPassword.ConvertToUnsecureString();
          exportPreferences.ServerBaseUrl = this.serverUrl.ToString();

          template = new ObservableCollection<MBEWebTemplateItem>(
            new MBEWebServices().GetListOfTemplates(exportPreferences, outputArgs)).FirstOrDefault(p => p.TemplateId == this.TemplateId);
        }
        finally
        {
          exportPreferences.TemplateId = originalTemplateId;
          exportPreferences.EnableFullCertificateValidation = originalEnableFullCertificateValidation;
          exportPreferences.ServerTimeout = originalServerTimeout;
          exportPreferences.ServerUsername = originalServerUsername;
          exportPreferences.ServerPassword = originalServerPassword;
          exportPreferences.ServerBaseUrl = originalServerBaseUrl;
        }
      }
      catch (Exception e)
      {
        // Lookup errors are only written to the console, and the id is still shown.
        Console.WriteLine(e);
      }

      if (!outputArgs.Success || template == null || string.IsNullOrEmpty(template.TemplateName))
      {
        this.TemplateNameAndId = this.TemplateId;
      }
      else
      {
        // For example, name "Default" with id "42" is shown as "Default (42)".
        this.TemplateNameAndId = $"{template.TemplateName} ({this.TemplateId})";
      }
    }

    /// <summary>
    /// Gets or sets the attachments.
    /// </summary>
    public ObservableCollection<string> Attachments => this.attachments;

    /// <summary>
    /// Gets or sets the attachments text.
    /// </summary>
    public string AttachmentsText
    {
      get => attachmentsText;

      set
      {
        this.attachmentsText = value;
        this.NotifyPropertyChanged(nameof(this.AttachmentsText));
      }
    }

    /// <summary>
    /// Gets or sets the preselected color
    /// </summary>
    public Color CrossSectionCapColor
    {
      get => crossSectionCapColor;

      set
      {
        this.crossSectionCapColor = value;
        this.NotifyPropertyChanged(nameof(this.CrossSectionCapColor));
      }
    }

    /// <summary>
    /// Gets or set the minimum size of data packet download
    /// </summary>
    public int MinimumPacketDownloadSizeInKilobytes
    {
      get => minimumPacketDownloadSizeInKilobytes;

      set
      {
        this.minimumPacketDownloadSizeInKilobytes = value;
        this.NotifyPropertyChanged(nameof(this.MinimumPacketDownloadSizeInKilobytes));
      }
    }

    /// <summary>
    /// Gets or sets whether or not to use Part or Occurrence color
    /// </summary>
    public bool UsePartOccurrenceColor
    {
      get => usePartOccurrenceColor;

      set
      {
        this.usePartOccurrenceColor = value;
        this.NotifyPropertyChanged(nameof(this.UsePartOccurrenceColor));
      }
    }

    /// <summary>
    /// Gets or sets the image quality.
    /// </summary>
    public int ImageQuality
    {
      get => imageQuality;

      set
      {
        this.imageQuality = value;
        this.NotifyPropertyChanged(nameof(this.ImageQuality));
      }
    }

    /// <summary>
    /// Gets or sets the point size
    /// </summary>
    public ReducedPointFont PointFont
    {
      get => pointFont;

      set
      {
        this.pointFont = value;
        this.NotifyPropertyChanged(nameof(this.PointFont));
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether server connection is found to be good or not
    /// </summary>
    public bool ConnectionGood
    {
      get => this.connectionGood;
      set
      {
        // Only this property skips the notification when the value is unchanged, so re-checking
        // the connection raises no extra events.
        if (this.connectionGood != value)
        {
          this.connectionGood = value;
          this.NotifyPropertyChanged(nameof(this.ConnectionGood));
        }
      }
    }

    /// <summary>
    /// Get/Set connection status
    /// </summary>
    public string ConnectionStatus
    {
      get => this.connectionStatus;

      set
      {
        this.connectionStatus = value;
        this.NotifyPropertyChanged(nameof(this.ConnectionStatus));
      }
    }

    /// <summary>
    /// Get/Set whether the connection status is being checked
    /// </summary>
    public bool CheckingConnectionStatus
    {
      get => this.checkingConnectionStatus;

      set
      {
        this.checkingConnectionStatus = value;
        this.NotifyPropertyChanged(nameof(this.CheckingConnectionStatus));
      }
    }

    /// <summary>
    /// Get/Set whether the schema is loading
    /// </summary>
    public bool IsLoadingSchema
    {
      get => this.isSchemaLoading;

      set
      {
        this.isSchemaLoading = value;
        this.NotifyPropertyChanged(nameof(this.IsLoadingSchema));
      }
    }

    /// <summary>
    /// Gets or sets whether the 'save settings' checkbox is visible
    /// </summary>
    public bool ShowSaveSettings
    {
      get => showSaveSettings;

      set
      {
        this.showSaveSettings = value;
        this.NotifyPropertyChanged(nameof(this.ShowSaveSettings));
      }
    }

    /// <summary>
    /// Gets or sets text for the Publish/Update button
    /// </summary>
    public string PublishButtonText
    {
      get => this.publishButtonText;
      set
      {
        this.publishButtonText = value;
        this.NotifyPropertyChanged(nameof(this.PublishButtonText));
      }
    }

    /// <summary>
    /// Gets or sets whether content is appended when publishing again instead of being replaced, as
    /// the name states.
    /// </summary>
    public bool AppendWhenRepublishing
    {
      get { return this.appendWhenRepublishing; }

      set
      {
        this.appendWhenRepublishing = value;
        this.NotifyPropertyChanged(nameof(this.AppendWhenRepublishing));
      }
    }
  }
}
