/*
 * Borderless progress form that polls an IProgressItem every 100 ms on a timer. Each tick copies
 * the item's status to the progress box and advances the animation. The form stops the timer and
 * closes itself once PercentComplete reaches 100 or more.
 */
using System;
using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
	public partial class SmallProgressForm : Form
	{
		private readonly IProgressItem progressItem;

		public SmallProgressForm(IProgressItem progressItem)
		{
			this.progressItem = progressItem;
			InitializeComponent();

			animationTimer.Tick += CheckProgress;
			animationTimer.Interval = 100;
			animationTimer.Start();
		}

		private void CheckProgress(object sender, EventArgs e)
		{
			if (progressItem.PercentComplete >= 100)
			{
				animationTimer.Stop();
				Close();
			}
			smallCoreProgressBox.Status = progressItem.Status;
			smallCoreProgressBox.Animate();
		}
	}

	public interface IProgressItem
	{
		ushort PercentComplete { get; }

		string Status { get; }
	}
}
