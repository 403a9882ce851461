/*
 * Dialog that takes a license key and sends it to ApiInterface, activating it directly when no key
 * is saved yet, or updating the saved license first. Failures show error text under the input, or
 * a message box when there is no connection. On success it saves the key and copies the response's
 * expiry date and user limit into App's static state. It then replaces the tray control, refreshes
 * an open settings window, starts background workers unless isUpdate is set, and closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace USB_Encrypt_App
{
    public partial class EnterLicense : Window
    {
        /// <summary>
        /// Error code from the last failed API response, which SetErrorText turns into the text
        /// shown in ErrorText.
        /// </summary>
        public string LicenseErrorMessage = "";

        public EnterLicense()
        {
            InitializeComponent();
            LicenseKey.Focus();
        }

        public bool isUpdate = false;

        protected override void OnClosing(CancelEventArgs e)
        {
            // Clears App.LicenseShown on every close, whether from Cancel or from the Close after
            // a successful submit.
            App.LicenseShown = false;
            base.OnClosing(e);
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SetErrorText()
        {
            // Only "no such license", "expired" and "too many users" get their own text; any other
            // code, including an empty one, falls back to the invalid-key message.
            if (LicenseErrorMessage.Equals("no such license"))
            {
                ErrorText.Text = "入力したライセンスキーが不正です。";
            }
            else if (LicenseErrorMessage.Equals("expired"))
            {
                ErrorText.Text = "ライセンスの有効期限が切れています。";
            }
            else if (LicenseErrorMessage.Equals("too many users"))
            {
                ErrorText.Text = "ライセンスの最大利用台数を超えています。";
            }
            else
            {
                ErrorText.Text = "入力したライセンスキーが不正です。";
            }
        }

        private async void SubmitKey_Click(object sender, RoutedEventArgs e)
        {
            bool success = false;
            string licenseKey = LicenseKey.Text;
            // The input and both buttons stay disabled while the awaits run, so the key can't be
            // submitted twice; they are enabled again only when the submit fails.
            LicenseKey.IsEnabled = false;
            CancelButton.IsEnabled = false;
            SubmitKey.IsEnabled = false;
            ErrorText.Text = string.Empty;

            ApiResponse response = new ApiResponse();

            if (licenseKey.Equals(string.Empty))
            {
                ErrorText.Text = "ライセンスキーを入力してください。";
            }
            else if (Properties.Settings.Default.LicenseKey.Equals(string.Empty))
            {
                response = await ApiInterface.ActivateLicense(licenseKey);
                if (response.IsActive)
                {
                    success = true;
                }
                else
                {
                    LicenseErrorMessage = response.ErrorMessage;
                    SetErrorText();
                }
            }
            else
            {
                ApiResponse updateResponse = await ApiInterface.UpdateLicense(licenseKey, isUpdate);
                if (updateResponse.IsActive)
                {
                    // This second response, not updateResponse, supplies the expiry date and user
                    // limit stored below; its IsActive is not checked.
                    response = await ApiInterface.ActivateLicense(licenseKey);
                    success = true;
                }
                else if (updateResponse.ErrorMessage == "no connection")
                {
                    // A "no connection" result asks the user to retry in a message box and leaves
                    // ErrorText empty.
                    MessageBox.Show("ライセンス変更で問題が発生しました。\nお手数ですが、再度実行してください。", "A-Cipher - ライセンス変更", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    LicenseErrorMessage = updateResponse.ErrorMessage;
                    SetErrorText();
                }
            }

            if (success)
            {
                App.SaveLicenseKey(licenseKey);
                App.IsActive = true;
                App.ExpireDate = response.ExpireDate;
                App.LicenseUserString = response.GetLicenseMax();
                // Creates the new tray control only after App.TrayControlActive reports false.
                App.trayControl.Close();
                do { } while (App.TrayControlActive);
                App.trayControl = new TrayControl();
                if (App.SettingsShown)
                {
                    App.settings.Settings = new ApplicationSettings();
                    App.settings.SetSettings();
                }
                // Background workers are started only when isUpdate is false.
                if (!isUpdate)
                {
                    App.StartBackgroundWorkers();
                }
                Close();
            }
            else
            {
                LicenseKey.IsEnabled = true;
                CancelButton.IsEnabled = true;
                SubmitKey.IsEnabled = true;
                Focus();
            }
        }
    }
}
