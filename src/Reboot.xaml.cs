using System;
using System.Diagnostics;
using System.Windows;

namespace MitaLia
{
    /// <summary>
    /// Asks to restart Windows to finish installing; closing it ends the program with exit code 1.
    /// </summary>
    public partial class Reboot : Window
    {
        public Reboot()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
        }

        private void btnNow_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false });
            Close();
        }

        /// <summary>
        /// Asks again in an hour, through the restart task.
        /// </summary>
        private void btnLater_Click(object sender, RoutedEventArgs e)
        {
            if (ScheduledTaskUtil.DoesHPSATaskExist(SharedCommon.REBOOT_TASK_NAME))
            {
                ScheduledTaskUtil.PostponeTask(SharedCommon.REBOOT_TASK_NAME, new TimeSpan(1, 0, 0));
            }
            else
            {
                ScheduledTaskUtil.CreateRebootTask(1);
            }
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown(1);
        }
    }
}
