/*
 * User control showing a status line and a progress animation; Status reads and writes the text
 * box directly, and Animate delegates to the embedded progress control.
 */
using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
	public partial class SmallCoreProgressBox : UserControl
	{
		public SmallCoreProgressBox()
		{
			InitializeComponent();
		}

		public string Status
		{
			get { return statusText.Text; }
			set { statusText.Text = value; }
		}

		public void Animate()
		{
			coreProgress.Animate();
		}
	}
}
