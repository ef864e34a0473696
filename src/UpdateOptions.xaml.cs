/*
 * Drives a first-run settings window where the user picks an update install level and a weekly
 * scan day and hour, all saved straight into SharedCommon. The constructor fills the three combo
 * boxes from translated strings and then selects the saved values, which runs the selection
 * handlers; those handlers write the values back and refresh the next-scan date text. Continuing
 * hides this window and opens MainWindow as the application's main window.
 */
using MitaLia.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for UpdateOptions.xaml
    /// </summary>
    public partial class UpdateOptions : Window
    {
        public UpdateOptions()
        {
            // Flow direction is set before InitializeComponent so the loaded content is built
            // right-to-left.
            if(SharedCommon.IsBidirectionalLanguage)
            {
                this.FlowDirection = FlowDirection.RightToLeft;
            }
            Topmost = true;
            InitializeComponent();
            Translations translater= Translations.Instance;
            // Keys are the level codes stored in SharedCommon.InstallLevel, and the values are the
            // translated captions shown in the list.
            var dicOptions = new Dictionary<string, string>();
            dicOptions.Add("2", translater.GetTranslationFromKey("SET_Update_option_Install_important"));
            dicOptions.Add("3", translater.GetTranslationFromKey("SET_Update_option_Install_auto"));
            dicOptions.Add("1", translater.GetTranslationFromKey("SET_Update_option_Check"));
            dicOptions.Add("0", translater.GetTranslationFromKey("SET_Update_option_Never"));
            cbOptions.ItemsSource = dicOptions;
            cbOptions.DisplayMemberPath = "Value";
            cbOptions.SelectedValuePath = "Key";
            // Selecting by key here runs cbOptions_SelectionChanged, so the Continue button and
            // the schedule panel match the saved level from the start.
            cbOptions.SelectedValue = SharedCommon.InstallLevel;


            //for schedule setting
            cbDay.ItemsSource = translater.GetTranslationFromKey("SET_ANAL_Days").Split(',').ToList(); 
            cbTime.ItemsSource = translater.GetTranslationFromKey("TIME_Ranges").Split(',').ToList();

            // Setting these indexes fires the selection handlers, which store the same day and time
            // again.
            cbDay.SelectedIndex = SharedCommon.ScanDayofWeekSetting;
            cbTime.SelectedIndex = SharedCommon.ScanTimeSetting;

            // Upper-cased with the invariant culture, so the caption does not change with the
            // user's culture.
            tbContinue.Text = translater.GetTranslationFromKey("GLB_DashboardItemCaption_RefreshTips").ToUpperInvariant();

            // Dragging inside the viewer overlay moves this whole window.
            olViewer.DragMove += OlViewer_DragMove;

            SetNextScanDate();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Hidden rather than closed, then MainWindow is made the application's main window
            // before it is shown.
            this.Hide();
            var mainWindow = new MainWindow();
            System.Windows.Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void cbOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = (KeyValuePair<string, string>)cbOptions.SelectedItem;
            // Key "0" is the "never" option, which disables Continue and hides the schedule
            // controls.
            btnContinue.IsEnabled = selectedItem.Key != "0";
            //if selected never, schedule setting not visible
            spScheduleSetting.Visibility = (selectedItem.Key != "0") ? Visibility.Visible : Visibility.Collapsed;
        

            SharedCommon.InstallLevel = selectedItem.Key;
        }

        private void btnPrivacy_Click(object sender, RoutedEventArgs e)
        {
            // A locale such as "en-US" becomes ["en", "us"], and the region part comes first in
            // the page path.
            string[] locale = SharedCommon.Locale.ToLower().Split(new char[] { '-' });
            Process.Start("http://www8.vendor.example/" + locale[1] + "/" + locale[0] + "/privacy/privacy.html");
        }
    
        private void cbDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SharedCommon.ScanDayofWeekSetting =cbDay.SelectedIndex;
            SetNextScanDate();
        }

        private void cbTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SharedCommon.ScanTimeSetting = cbTime.SelectedIndex;      
            SetNextScanDate();
        }

        /// <summary>
        /// Starts from midnight on this week's Sunday, adds the saved day index, and uses the time
        /// index as hours. For example, on Wednesday at 10:00 with day 1 and time 14, this gives
        /// Monday 14:00. That time has passed, so next Monday is shown.
        /// </summary>
        private void SetNextScanDate()
        {
            DateTime thisScanDate;
            DateTime nextScanDate = DateTime.Now;
            nextScanDate = nextScanDate.AddDays(-(int)DateTime.Now.DayOfWeek); // this week's Sunday
            nextScanDate = nextScanDate.Date;
            nextScanDate = nextScanDate.AddDays(SharedCommon.ScanDayofWeekSetting);
            thisScanDate = nextScanDate.AddHours(SharedCommon.ScanTimeSetting);
            if (thisScanDate < DateTime.Now) //this week's scan time has passed
            {
                nextScanDate = thisScanDate.AddDays(7);//then move to next week
            }
            else
            {
                nextScanDate = thisScanDate;
            }
            tbNextScanDate.Text = string.Format(Translations.Instance.GetTranslationFromKey("SET_Next_HP_updates_are_scheduled"), nextScanDate.ToShortDateString());
        }

        private void btnViewData_Click(object sender, RoutedEventArgs e)
        {
            olViewer.Visibility = Visibility.Visible;
            olViewer.Open();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left mouse button is not down, so that case is ignored.
                DragMove();
            }
            catch
            { }
        }

        void OlViewer_DragMove(object sender, EventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            { }
        }
    }
}
