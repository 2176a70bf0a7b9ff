namespace Selmevex.Core.Workstation
{
  using System.Windows;

  /// <summary>
  /// Interaction logic for MBEWebPublishingWindow.xaml
  /// </summary>
  public partial class MBEWebPublishingWindow : Window, IMBEWebPublishingWindow
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="MBEWebPublishingWindow" /> class.
    /// </summary>
    public MBEWebPublishingWindow()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Gets or sets the data context for the View.
    /// </summary>
    object IMBEWebPublishingWindow.DataContext
    {
      get { return this.DataContext; }
      set { this.DataContext = value; }
    }

    /// <summary>
    /// Gets or sets the dialog result.
    /// </summary>
    bool? IMBEWebPublishingWindow.DialogResult
    {
      get { return this.DialogResult; }
      set { this.DialogResult = value; }
    }

    /// <summary>
    /// Blocks until the window closes. The result is the DialogResult that was set, or null when
    /// the window was closed without one.
    /// </summary>
    bool? IMBEWebPublishingWindow.ShowDialog()
    {
      return this.ShowDialog();
    }

    void IMBEWebPublishingWindow.Close()
    {
      this.Close();
    }
  }
}
