/*
 * Window that revokes the license through ApiInterface.RevokeLicense after an OK/Cancel
 * confirmation whose default button is Cancel. On success it clears the saved key, marks App
 * inactive, starts the app's own executable again with /revokeReboot and shuts the current process
 * down. On failure it re-enables the buttons so the user can try again. Closing the window hands
 * focus to the settings window, creating and showing one if none is open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Threading;

namespace USB_Encrypt_App
{
    public partial class LicenseRevoke : Window
    {
        /// <summary>
        /// Assigned in OnClosing when a new settings window is created; when App.SettingsShown is
        /// true, OnClosing focuses whatever this field already holds.
        /// </summary>
        public AppSettings Settings;

        public LicenseRevoke()
        {
            InitializeComponent();
            CancelButton.Focus();
        }

        private async void Button_Revoke_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("A-Cipherのサービスが利用できなくなりますが、\nよろしいでしょうか？", 
                                                      "A-Cipher - ライセンス解除", MessageBoxButton.OKCancel, MessageBoxImage.Question, 
                                                      MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly);
            if (result == MessageBoxResult.OK)
            {
                RevokeButton.IsEnabled = false;
                CancelButton.IsEnabled = false;
                bool revoked = await ApiInterface.RevokeLicense();
                if (revoked)
                {
                    MessageBox.Show("ライセンスを解除しました。", "A-Cipher - ライセンス解除", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    // The saved key and the active flag are cleared before the new process is
                    // started and the current one shuts down.
                    App.SaveLicenseKey(string.Empty);
                    App.IsActive = false;
                    Process.Start(Application.ResourceAssembly.Location, @"/revokeReboot");
                    Application.Current.Shutdown();
                }
                else
                {
                    MessageBox.Show("ライセンス解除で問題が発生しました。\nお手数ですが、再度実行してください。", "A-Cipher - ライセンス解除", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    CancelButton.IsEnabled = true;
                    RevokeButton.IsEnabled = true;
                    Thread.Sleep(100);
                    Focus();
                }
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // If showing or focusing settings throws, the exception is swallowed, and the App flag
            // resets and base.OnClosing are skipped.
            try
            {
                if (App.SettingsShown)
                {
                    Settings.Focus();
                }
                else
                {
                    Settings = new AppSettings(false);
                    App.settings = Settings;
                    Settings.Show();
                    Settings.Focus();
                    App.SettingsShown = true;
                }
                App.licenseRevoke = null;
                App.RevokeShown = false;
                base.OnClosing(e);
            }
            catch { }
        }
    }
}
