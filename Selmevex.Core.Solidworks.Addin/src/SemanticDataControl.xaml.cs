/*
 * Code-behind that only loads the control's markup-defined content.
 */
using System.Windows.Controls;

namespace Selmevex.Core.Solidworks.Addin
{
	public partial class SemanticDataControl
	{
		public SemanticDataControl()
		{
			InitializeComponent();
		}
	}
}
