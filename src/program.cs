/*
 * MainWindow runs a wizard whose steps are tabs with hidden headers, so only code moves between
 * them: language, license, port-type choice, then the report. RefreshSystemInfo tries to build a
 * ReportGen report. If no controllers are found and TbPowerManUtil reports itself installed, it
 * shows a detecting tab and runs EnablePower on a background thread. EnablePowerCallback then goes
 * back to the UI thread to retry the report or show an error tab. uiStrings must be loaded by
 * NextSelectLanguage_Click before any handler that reads a message from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Spycheck
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until PopulateSystemInfo completes a report; the JSON export reads the last
        /// report built here.
        /// </summary>
        ReportGen reportGen;
        /// <summary>
        /// Null until a language is chosen, so every lookup by key depends on the language step
        /// having run first.
        /// </summary>
        ResourceDictionary uiStrings;
        /// <summary>
        /// Starts false, so the first Navigating event, raised by NavigateToString, is let through
        /// and sets it.
        /// </summary>
        static bool wbBrowserWillNavigate;
        /// <summary>
        /// Remembers which tab was showing when power enabling began, so the failure paths can
        /// return the user there.
        /// </summary>
        object tabBeforeEnablingPower;

        [DllImport("user32.dll")]
        private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        public MainWindow()
        {
            // Counts processes with the entry assembly's executable name; a count above one means
            // this process plus at least one other.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length > 1)
            {
                MessageBox.Show("Another instance of Spycheck is already running.", "Spycheck");
                Application.Current.Shutdown();
            }

            InitializeComponent();

            // Each key becomes a combo item, and the selected text is later used as the key into
            // the same table.
            foreach (KeyValuePair<string, Uri> lang in LangSupport.Languages) {
                this.cmbLanguage.Items.Add(lang.Key);                
            }
            this.cmbLanguage.SelectedItem = "English";
            txbLicense.Text = Properties.Resources.LICENSE;

            //uiStrings Source should be set here, but we want to show language select dialog first

            Style style = new Style();
            // Collapsing every tab header hides the tab strip, leaving SelectedItem assignments as
            // the only navigation.
            style.Setters.Add(new Setter(TabControl.VisibilityProperty, Visibility.Collapsed));
            tabControl.ItemContainerStyle = style;

            // Turns the native icon handle into a WPF bitmap at the system small-icon size.
            imgBtnInstallDriver.Source = Imaging.CreateBitmapSourceFromHIcon(LoadImage(IntPtr.Zero, "#106", 1, (int)SystemParameters.SmallIconWidth, (int)SystemParameters.SmallIconHeight, 0),
                                                                             System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        void RdbTbPorts_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the two port-type radio buttons mutually exclusive, along with the handler
            // below and the image click handlers.
            rdbOtherPorts.IsChecked = false;
        }

        void RdbOtherPorts_Checked(object sender, RoutedEventArgs e)
        {
            rdbTbPorts.IsChecked = false;
        }

        void BtnIntroNext_Click(object sender, RoutedEventArgs e)
        {
            // One port type must be chosen before the report is attempted.
            if (rdbOtherPorts.IsChecked == false && rdbTbPorts.IsChecked == false)
            {
                MessageBox.Show(uiStrings["MsgBoxChoosePortType"].ToString(), "Spycheck", MessageBoxButton.OK);
                return;
            }

            RefreshSystemInfo();
        }

        void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        void PopulateSystemInfo()
        {
            // The other-ports choice is passed to ReportGen; if the nullable IsChecked has no
            // value, .Value throws and the callers' general catch shows the report error.
            reportGen = new ReportGen(uiStrings, rdbOtherPorts.IsChecked.Value);
            wbReport.NavigateToString(reportGen.ReportOutputHtml);
            txbSysInfo.Text = reportGen.SysInfo + reportGen.ReportOutputPlain;
            // Reached only if ReportGen did not throw; NoTbControllersFoundException propagates so
            // each caller can choose its own recovery.
            tabControl.SelectedItem = tabSummary;
        }

        private delegate bool enablePowerDelegate();

        /// <summary>
        /// Runs on a thread-pool thread, so every UI change is sent through Dispatcher.Invoke.
        /// EndInvoke rethrows whatever EnablePower threw, and EnablePower's return value is
        /// discarded.
        /// </summary>
        void EnablePowerCallback(IAsyncResult ar)
        {
            enablePowerDelegate del = (enablePowerDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;

            try
            {
                del.EndInvoke(ar);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // Second report attempt after power was enabled; if controllers are still
                        // missing, it goes to the no-controller tab instead of retrying again.
                        PopulateSystemInfo();
                    }
                    catch (NoTbControllersFoundException)
                    {
                        tabControl.SelectedItem = tabTbNoControllerFound;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(uiStrings["MsgBoxReportGenError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Error);
                        tabControl.SelectedItem = tabBeforeEnablingPower;
                    }
                }));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A Win32Exception means power could not be enabled, so the user returns to the
                // tab saved before detection.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(uiStrings["MsgBoxEnablePowerError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Error);
                    tabControl.SelectedItem = tabBeforeEnablingPower;
                }));
            }
            catch (WinRestartPendingException)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // A pending restart and, below, an unsupported controller are shown as
                    // information, not errors, and both lead to the no-controller tab.
                    MessageBox.Show(uiStrings["DetectingRestartPendingError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tabControl.SelectedItem = tabTbNoControllerFound;
                }));
            }
            catch (TbPowerManControllerNotSupportedException)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(uiStrings["DetectingControllerNotSupportedError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tabControl.SelectedItem = tabTbNoControllerFound;
                }));
            }
            catch (Exception)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(uiStrings["MsgBoxReportGenError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Error);
                    tabControl.SelectedItem = tabBeforeEnablingPower;
                }));
            }
        }

        void RefreshSystemInfo()
        {
            // Queried before the report attempt so the catch below can choose between enabling
            // power and asking for installation.
            bool installed = TbPowerManUtil.IsInstalled();

            try
            {
                PopulateSystemInfo();
            }
            catch (NoTbControllersFoundException)
            {
                if (installed)
                {
                    // Save the current tab, show the detecting tab and hand off to the background
                    // call; returning here leaves the outcome to EnablePowerCallback.
                    tabBeforeEnablingPower = tabControl.SelectedItem;
                    tabControl.SelectedItem = tabDetecting;
                    var del = new enablePowerDelegate(TbPowerManUtil.EnablePower);
                    del.BeginInvoke(EnablePowerCallback, null);

                    return;
                }

                // Without TbPowerMan, only the intro tab moves to the install tab; other tabs stay
                // put, which lets the retry handlers detect the failure.
                if (tabControl.SelectedItem == tabIntro)
                    tabControl.SelectedItem = tabInstallTbPowerMan;
            }
            catch (Exception)
            {
                MessageBox.Show(uiStrings["MsgBoxReportGenError"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void ImgTbPorts_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            rdbTbPorts.IsChecked = true;
            rdbOtherPorts.IsChecked = false;
        }

        void ImgOtherPorts_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            rdbTbPorts.IsChecked = false;
            rdbOtherPorts.IsChecked = true;
        }

        void TxbVersion_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process.Start("https://project.example/#spycheck-changelog");
        }

        private void CopySysInfo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            txbSysInfo.Focus();
            txbSysInfo.SelectAll();
            Clipboard.SetText(txbSysInfo.Text);
        }
    
        private void BtnAdvancedReport_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = tabSysInfo;
        }

        private void BtnNoControllersBack_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = tabIntro;
        }

        private void BtnNoControllersTryAgain_Click(object sender, RoutedEventArgs e)
        {
            RefreshSystemInfo();

            // Checked right after the synchronous refresh; if background power enabling started,
            // the tab is tabDetecting and no message appears.
            if (tabControl.SelectedItem == tabTbNoControllerFound)
                MessageBox.Show(uiStrings["MsgBoxNoControllersTryAgain"].ToString(), "Spycheck");
        }

        private void BtnTbAdvancedReportBack_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = tabSummary;
        }

        void TxbNoTbDevice_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBox.Show(uiStrings["MsgBoxNoTbDevices"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        void BtnAccept_Click(object sender, RoutedEventArgs e) {
            tabControl.SelectedItem = tabIntro;
        }

        void WbReport_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // HACK to work around a bug in the WebBrowser control that triggers the Navigating event
            // when we navigate to the webpage, but doesn't when we click on an external link.
            if (wbBrowserWillNavigate == false)
            {
                // Lets the first navigation through so the generated report can load.
                wbBrowserWillNavigate = true;
                return;
            }

            // Every later navigation, such as a clicked link, is cancelled in the control and its
            // URI is handed to the shell to open.
            e.Cancel = true;
            Process.Start(new ProcessStartInfo { FileName = e.Uri.ToString() });
        }

        void BtnAdvReportBack_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = tabSummary;
        }

        void NextSelectLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Merging into the window's resources makes the XAML resource lookups resolve to this
            // language; the same dictionary serves message-box text by key.
            uiStrings = new ResourceDictionary();
            uiStrings.Source = LangSupport.Languages[this.cmbLanguage.SelectedItem.ToString()];
            this.Resources.MergedDictionaries.Add(uiStrings);
            tabControl.SelectedItem = tabLicense;
        }

        void BtnInstallTbPowerManTryAgain_Click(object sender, RoutedEventArgs e)
        {
            RefreshSystemInfo();

            if (tabControl.SelectedItem == tabInstallTbPowerMan)
                MessageBox.Show(uiStrings["MsgBoxNoControllersTryAgain"].ToString(), "Spycheck");
        }

        void BtnInstallDriver_Click(object sender, RoutedEventArgs e)
        {
            // After a successful driver install the app shuts down; on failure the user stays on
            // the current tab.
            if (TbPowerManUtil.InstallDriver())
            {
                MessageBox.Show(uiStrings["MsgBoxInstallDriverOK"].ToString(), "Spycheck");
                Application.Current.Shutdown();
            }
            else
            {
                MessageBox.Show(uiStrings["MsgBoxInstallDriverError"].ToString(), "Spycheck");
            }
        }

        private void CopyJsonInfo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "JSON|*.json";
            sfd.Title = "Export report to JSON";
            // The dialog result is not read; cancelling leaves FileName empty, and the check below
            // skips the write.
            sfd.ShowDialog();

            // If the file name is not an empty string open it for saving.
            if (sfd.FileName != "") { 
                try { 
                    // Any exception here, including a write failure, falls through to the
                    // localized error message.
                    File.WriteAllText(sfd.FileName, reportGen.ReportOutputJson);
                }
                catch
                {
                    MessageBox.Show(uiStrings["CannotSaveJsonReport"].ToString(), "Spycheck", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
