/*
 * Shows updater progress: each report replaces the status text, and a percentage makes the bar
 * determinate, while null makes it indeterminate and clears the percent text.
 */
using System;
using System.Windows;

namespace JalriZa
{
    public partial class LauncherUpdateWindow : Window
    {
        public LauncherUpdateWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The bar is clamped to 0–100, while the text shows the unclamped value rounded, so 42.6
        /// displays as "43%".
        /// </summary>
        internal void ReportProgress(LauncherUpdateProgress progress)
        {
            StatusText.Text = progress.Status;
            if (progress.Percentage.HasValue)
            {
                var percentage = progress.Percentage.Value;
                UpdateProgressBar.IsIndeterminate = false;
                UpdateProgressBar.Value = Math.Clamp(percentage, 0, 100);
                PercentageText.Text = $"{percentage:0}%";
            }
            else
            {
                UpdateProgressBar.IsIndeterminate = true;
                PercentageText.Text = string.Empty;
            }
        }
    }
}
