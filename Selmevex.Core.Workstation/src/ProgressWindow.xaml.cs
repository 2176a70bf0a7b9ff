namespace Selmevex.Core.Workstation
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Shows the message and percentage of a running job, asked for every 100 ms, and closes
    /// itself once the job reports 100 percent.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private readonly Func<Tuple<string, double>> getProgress;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        /// <param name="getProgress">Gives the current message and percentage (0 to 100).</param>
        public ProgressWindow(Func<Tuple<string, double>> getProgress)
        {
            InitializeComponent();
            this.getProgress = getProgress;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            Tuple<string, double> progress = getProgress();
            MessageText.Text = progress.Item1;
            Progress.Value = progress.Item2;
            if (progress.Item2 >= 100)
            {
                timer.Stop();
                Close();
            }
        }
    }
}
