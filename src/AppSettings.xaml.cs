/*
 * A WPF settings window that shows an ApplicationSettings snapshot in its controls, lets the user
 * edit them, and saves a new snapshot through App.SaveUserSettings when Apply is pressed.
 * SetSettings fills the controls from the snapshot and ResetSettings fills them with fixed
 * defaults. Most input handlers end by calling ValidateSettings. That method first runs
 * SetChangedStatus, which compares the controls with the snapshot and toggles the Apply button,
 * and then checks the password and the watch path. The static SettingsChanged flag carries the
 * comparison result to OnClosing, which asks for confirmation before discarding edits, clears
 * App's tracking fields and, when the window was opened from the main window, brings that window
 * back.
 */
using ExtensionMethods;
using Json.Net;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace USB_Encrypt_App
{
    /// <summary>
    /// AppSettings.xaml の相互作用ロジック
    /// </summary>
    public partial class AppSettings : Window
    {
        /// <summary>
        /// 本ページが開かれた場所記録用
        /// </summary>
        public static bool OpenedFromMain;

        /// <summary>
        /// 設定変数のインスタンス
        /// </summary>
        public ApplicationSettings Settings;
        /// <summary>
        /// 設定変更時の変更を判定するための変数
        /// </summary>
        public static bool SettingsChanged;

        /// <summary>
        /// A-Cipher用の設定画面表示メソッド
        /// </summary>
        /// <param name="mainFlag">本ページが開かれた場所記録用（初期値：false）</param>
        public AppSettings(bool mainFlag = false)
        {
            InitializeComponent();
            // A new ApplicationSettings reads the stored values from Properties.Settings.Default
            // through its property initializers, so this snapshot is the saved state that
            // SetChangedStatus compares the controls against.
            Settings = new ApplicationSettings();
            SetSettings();
            ValidateSettings();
            // OpenedFromMain is static, so it is shared by every instance and the most recently
            // constructed window decides it; OnClosing reads it to decide whether to focus or
            // recreate the main window.
            OpenedFromMain = mainFlag;
            CloseButton.Focus(); //フォーカスを「戻る」ボタンに設定
        }

        /// <summary>
        /// アプリケーション保存設定から設定値を読み込みます
        /// </summary>
        public void SetSettings()
        {
            // Each snapshot value is copied into its control; options shown as radio pairs set
            // both buttons from the same flag, one negated, so exactly one of each pair is
            // checked.
            WatchPathText.Text = Settings.WatchPath;
            AutoEncryption.IsChecked = Settings.AutoEncryption;
            SetPasswordRadioTrue.IsChecked = Settings.SetPassword;
            SetPasswordRadioFalse.IsChecked = !Settings.SetPassword;
            // Both password controls get the same text; the plain TextBox and the masked
            // PasswordBox are kept equal by the key-up handlers, and only one of them is visible
            // at a time.
            UserPasswordText.Text = Settings.UserPassword;
            UserPasswordTextHidden.Password = Settings.UserPassword;
            // The window always starts with the masked box visible, whatever state the toggle was
            // in before a reload from Apply.
            UserPasswordText.Visibility = Visibility.Hidden;
            UserPasswordTextHidden.Visibility = Visibility.Visible;
            // The bool cast is safe here because SetPasswordRadioTrue.IsChecked was just assigned
            // a non-null bool from the snapshot.
            UserPasswordText.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            UserPasswordTextHidden.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            PasswordToggle.Content = "表示";
            SetNameManualTrue.IsChecked = Settings.SetNameManually;
            SetNameManualFalse.IsChecked = !Settings.SetNameManually;
            OpenMailerCheckTrue.IsChecked = Settings.StartMailer;
            OpenMailerCheckFalse.IsChecked = !Settings.StartMailer;
            DeleteOriginalCheck.IsChecked = Settings.DeleteOriginal;
            DeleteArchiveCheck.IsChecked = Settings.DeleteArchive;
            AutoUpdate.IsChecked = Settings.AutoUpdate;

            // These labels only display static values held by App and are not part of the change
            // comparison.
            ExpireDateString.Content = "有効期限：" + App.ExpireDate;
            LicenseUserString.Content = "インストール台数：" + App.LicenseUserString + "台";
            VersionLabel.Content = GetVersionString();
            ProcessorIdString.Content = "ユーザー識別ID：" + App.appSettings.UserId;

            // The encryption and file-type combos display each item's Key and select by its Value,
            // while the encoding combo uses Key for both, so a stored EncodingType is matched
            // against the list keys.
            EncryptionType.DisplayMemberPath = "Key";
            EncryptionType.SelectedValuePath = "Value";
            EncryptionType.ItemsSource = SettingResources.EncryptionTypeList;
            FileType.DisplayMemberPath = "Key";
            FileType.SelectedValuePath = "Value";
            // FileType starts with the zip-only list; SetChangedStatus later swaps its ItemsSource
            // depending on the selected encryption type.
            FileType.ItemsSource = SettingResources.FileTypeListZip;
            EncodingType.DisplayMemberPath = "Key";
            EncodingType.SelectedValuePath = "Key";
            EncodingType.ItemsSource = SettingResources.EncodingList;

            // An empty stored value leaves the combo without a selection; SetChangedStatus then
            // does nothing until all three combos have a value.
            if (!Settings.FileEncryption.Equals(string.Empty))
            {
                EncryptionType.SelectedValue = Settings.FileEncryption;
            }

            if (!Settings.FileType.Equals(string.Empty))
            {
                FileType.SelectedValue = Settings.FileType;
            }

            // An encoding that is not one of the list keys falls back to the first key, so the
            // encoding combo always ends with a selection.
            EncodingType.SelectedValue = SettingResources.EncodingList.Keys.Contains(Settings.EncodingType) ? Settings.EncodingType : SettingResources.EncodingList.First().Key;

            //設定をチェック
            ValidateSettings();
        }

        /// <summary>
        /// アプリケーションのバージョンを取得・返却
        /// </summary>
        /// <returns>アプリケーションのバージョン情報</returns>
        private string GetVersionString()
        {
            return "ver." + App.AppVersion.Major.ToString() + "." + App.AppVersion.Minor.ToString() + "." + App.AppVersion.Build.ToString();
        }

        /// <summary>
        /// 設定値を初期化
        /// </summary>
        private void ResetSettings()
        {
            // Only the controls change here; the snapshot in Settings keeps the stored values, so
            // SetChangedStatus enables Apply when these defaults differ from what is saved, and
            // nothing is persisted until Apply.
            WatchPathText.Text = String.Empty;
            UserPasswordText.Text = String.Empty;
            UserPasswordTextHidden.Password = String.Empty;
            UserPasswordText.Visibility = Visibility.Hidden;
            UserPasswordTextHidden.Visibility = Visibility.Visible;
            PasswordToggle.Content = "表示";
            SetPasswordRadioTrue.IsChecked = false;
            SetPasswordRadioFalse.IsChecked = true;
            OpenMailerCheckTrue.IsChecked = false;
            OpenMailerCheckFalse.IsChecked = true;
            DeleteOriginalCheck.IsChecked = false;
            DeleteArchiveCheck.IsChecked = false;
            // IsEnabled is computed after the radio was set to false just above, so the password
            // fields always end up disabled after a reset.
            UserPasswordText.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            UserPasswordTextHidden.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            AutoUpdate.IsChecked = true;
            SetNameManualTrue.IsChecked = true;
            SetNameManualFalse.IsChecked = false;
            AutoEncryption.IsChecked = true;

            // A default is applied only when the matching snapshot value is non-empty; otherwise
            // the combo keeps its current selection.
            if (!Settings.FileEncryption.Equals(string.Empty))
            {
                // "AES256" and ".exe" are the same fallbacks that the ApplicationSettings
                // initializers use when the stored value is null.
                EncryptionType.SelectedValue = "AES256";
            }

            if (!Settings.FileType.Equals(string.Empty))
            {
                FileType.SelectedValue = ".exe";
            }

            if (!Settings.EncodingType.Equals(string.Empty))
            {
                EncodingType.SelectedValue = SettingResources.EncodingList.First().Key;
            }

            //設定をチェック
            ValidateSettings();
        }

        /// <summary>
        /// 画面外クリック時の処理
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            //設定をチェック
            ValidateSettings();
        }

        /// <summary>
        /// 設定適用ボタンの有効・無効状態を設定
        /// </summary>
        private void SetChangedStatus()
        {
            // During InitializeComponent, or while a combo has no selection, the string casts and
            // Equals calls below would fail, so nothing runs until the window is initialized and
            // all three combos have a value.
            if (this.IsInitialized && EncryptionType.SelectedValue != null && FileType.SelectedValue != null && EncodingType.SelectedValue != null)
            {
                //現在の設定値を取得
                string crnt_EncType = (string)EncryptionType.SelectedValue;
                // These values are read before the branches below change any selection, so this
                // pass compares the old choices; for example, picking ".zip" while "AES256" is
                // selected forces the combo to "ZIP", but crnt_EncType still holds "AES256" until
                // the next call.
                string crnt_FileType = (string)FileType.SelectedValue;
                string crnt_EncodingType = (string)EncodingType.SelectedValue;

                //ファイル形式が「.zip」であれば、暗号化方式は「ZIP」で固定、「アーカイブを削除する」はチェックできなくする
                if (crnt_FileType.Equals(".zip"))
                {
                    // With .zip the encryption type is locked to ZIP, archive deletion is
                    // unchecked and disabled, and only then is the encoding choice enabled.
                    DeleteArchiveCheck.IsEnabled = false;
                    EncryptionType.IsEnabled = false;
                    EncryptionType.SelectedValue = "ZIP";
                    DeleteArchiveCheck.IsChecked = false;
                    EncodingType.IsEnabled = true;
                }
                else
                {
                    // For any other file type, the encoding is forced to the first list key and
                    // locked, so the encoding setting only matters for .zip output.
                    DeleteArchiveCheck.IsEnabled = true;
                    EncryptionType.IsEnabled = true;
                    EncodingType.SelectedValue = SettingResources.EncodingList.First().Key;
                    EncodingType.IsEnabled = false;
                }

                //暗号化方式を取得
                //暗号化方式が「ZIP」であれば、「.zip」のみの選択が可能
                if (crnt_EncType.Equals("ZIP"))
                {
                    // The file-type list follows the encryption type: ZIP offers the zip-only
                    // list, and every other type offers the full list.
                    FileType.ItemsSource = SettingResources.FileTypeListZip;
                }
                else
                {
                    FileType.ItemsSource = SettingResources.FileTypeList;
                }

                //現在の設定値が、呼出し時の設定値と同じであれば、「適用」ボタンを無効にする
                if (WatchPathText.Text.Equals(Settings.WatchPath) &&
                    UserPasswordText.Text.Equals(Settings.UserPassword) &&
                    SetPasswordRadioTrue.IsChecked == Settings.SetPassword &&
                    OpenMailerCheckTrue.IsChecked == Settings.StartMailer &&
                    DeleteOriginalCheck.IsChecked == Settings.DeleteOriginal &&
                    DeleteArchiveCheck.IsChecked == Settings.DeleteArchive &&
                    AutoUpdate.IsChecked == Settings.AutoUpdate &&
                    SetNameManualTrue.IsChecked == Settings.SetNameManually &&
                    SetNameManualFalse.IsChecked == !Settings.SetNameManually &&
                    AutoEncryption.IsChecked == Settings.AutoEncryption &&
                    crnt_EncType.Equals(Settings.FileEncryption) &&
                    crnt_FileType.Equals(Settings.FileType) &&
                    crnt_EncodingType.Equals(Settings.EncodingType))
                {
                    // Every control matches the snapshot, so there is nothing to apply; the
                    // password comparison uses the plain TextBox, which relies on it being
                    // mirrored from the PasswordBox.
                    SettingsChanged = false;
                    ButtonApply.IsEnabled = false;
                }
                //値が異なる状態であれば、「適用」ボタンを有効にする
                else
                {
                    // Any difference sets the shared flag read by OnClosing; ValidateSettings may
                    // still disable Apply afterwards for an invalid path or an empty password,
                    // while SettingsChanged stays true.
                    SettingsChanged = true;
                    ButtonApply.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// ウィンドウクローズ前の処理
        /// </summary>
        /// <param name="e">検知内容</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unsaved differences trigger a confirmation whose default is Cancel; cancelling
            // returns before the cleanup below, so App's tracking fields and the main window are
            // left untouched.
            if (SettingsChanged)
            {
                if (MessageBox.Show("設定が変更されていますが、閉じてもよろしいでしょうか？",
                      "A-Cipher - 設定",
                      MessageBoxButton.OKCancel,
                      MessageBoxImage.Exclamation,
                      MessageBoxResult.Cancel,
                      MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Cancel)
                {
                    e.Cancel = true; //クリックの場合キャンセル
                    return;
                }
            }

            //設定をチェック
            ValidateSettings();

            //必要な変数を初期化してウィンドウを閉じる
            ButtonApply.IsEnabled = false;
            // These App fields are reset only when the close goes ahead, mirroring how the license
            // windows below are tracked with a shown flag plus a reference held on App.
            App.SettingsShown = false;
            App.settings = null;

            // If the settings window came from the main window, an already shown main window is
            // focused; otherwise a new MainWindow is created and shown. App.WindowShown is set to
            // true in both cases.
            if (OpenedFromMain)
            {
                if (App.WindowShown)
                {
                    App.main.Focus();
                }
                else
                {
                    App.main = new MainWindow();
                    App.main.Show();
                    App.main.Focus();
                }
                App.WindowShown = true;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// 監視フォルダを変更した時のイベント
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void SettingsPathChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// 監視フォルダー選択画面の表示
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void SettingsPathFinder(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current text. An OK result is validated with messages
            // enabled, so an invalid folder shows its error and puts the saved WatchPath back into
            // the text box.
            Forms.FolderBrowserDialog fbd = new Forms.FolderBrowserDialog();
            fbd.SelectedPath = WatchPathText.Text;

            if (fbd.ShowDialog() == Forms.DialogResult.OK)
            {
                WatchPathText.Text = fbd.SelectedPath;
                ValidateSettings(true);
            }
            // Dispose runs whether or not the user confirmed a folder.
            fbd.Dispose();
        }

        /// <summary>
        /// ライセンス解除画面の呼出し
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Button_Revoke_Click(object sender, RoutedEventArgs e)
        {
            // Only one revoke window is opened while App.RevokeShown is true; later clicks just
            // bring the existing one to the front.
            if (!App.RevokeShown)
            {
                //渡す変数に自分自身を渡して遷移
                App.licenseRevoke = new LicenseRevoke();
                // The revoke window receives a reference to this settings window.
                App.licenseRevoke.Settings = this;
                App.licenseRevoke.Show();
                App.licenseRevoke.Focus();
                App.RevokeShown = true;
            }
            else
            {
                //画面が表示済みであれば、前面に表示
                App.licenseRevoke.Focus();
            }
        }

        /// <summary>
        /// ライセンスキー入力画面の呼出し
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Button_UpdateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Same single-instance pattern as the revoke window, using App.LicenseShown; isUpdate
            // is set to true before the window is shown.
            if (!App.LicenseShown)
            {
                App.license = new EnterLicense();
                App.license.isUpdate = true;
                App.license.Show();
                App.license.Focus();
                App.LicenseShown = true;
            }
            else
            {
                //画面が表示済みであれば、前面に表示
                App.license.Focus();
            }
        }

        /// <summary>
        /// 設定変更を保存
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Button_Apply_Click(object sender, RoutedEventArgs e)
        {
            // A new snapshot is built from the controls. LicenseKey and UserId are not assigned
            // here, so they keep the values their initializers read from
            // Properties.Settings.Default.
            Settings = new ApplicationSettings()
            {
                AutoEncryption = (bool)AutoEncryption.IsChecked,
                AutoUpdate = (bool)AutoUpdate.IsChecked,
                DeleteArchive = (bool)DeleteArchiveCheck.IsChecked,
                DeleteOriginal = (bool)DeleteOriginalCheck.IsChecked,
                FileEncryption = (string)EncryptionType.SelectedValue,
                FileType = (string)FileType.SelectedValue,
                EncodingType = (string)EncodingType.SelectedValue,
                StartMailer = (bool)OpenMailerCheckTrue.IsChecked,
                SetNameManually = (bool)SetNameManualTrue.IsChecked,
                SetPassword = (bool)SetPasswordRadioTrue.IsChecked,
                UserPassword = UserPasswordText.Text,
                WatchPath = WatchPathText.Text
            };

            App.SaveUserSettings(Settings, false);
            // Reloading from the saved snapshot makes the controls equal to Settings again, so
            // SetChangedStatus clears SettingsChanged and disables Apply. It also returns the
            // password display to masked mode.
            SetSettings();
            ValidateSettings();
        }

        /// <summary>
        /// 設定を初期化
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Button_Reset_Click(object sender, RoutedEventArgs e)
        {
            // A new instance re-reads the stored properties, so the reset is compared against what
            // is currently saved.
            Settings = new ApplicationSettings();
            ResetSettings();
            ValidateSettings();
        }

        /// <summary>
        /// 「戻る」ボタンの呼出し
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through OnClosing, so the unsaved-changes prompt also applies to this
            // button.
            Close();
        }

        /// <summary>
        /// パスワード有無選択ボタンクリック時の処理
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void SetPasswordRadio_Click(object sender, RoutedEventArgs e)
        {
            // The password fields are editable only while the "set password" radio is checked;
            // revalidation then flags an empty password.
            UserPasswordText.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            UserPasswordTextHidden.IsEnabled = (bool)SetPasswordRadioTrue.IsChecked;
            ValidateSettings();
        }

        /// <summary>
        /// パスワード入力用テキストの内容変更時
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void Text_KeyUp(object sender, KeyEventArgs e)
        {
            // Copies the visible TextBox into the PasswordBox so both hold the same password
            // before validation.
            UserPasswordTextHidden.Password = UserPasswordText.Text;
            ValidateSettings();
        }

        /// <summary>
        /// 隠し入力用パスワードの内容変更時
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void PasswordText_KeyUp(object sender, KeyEventArgs e)
        {
            // The reverse copy, keeping the plain TextBox in step with typing in the masked box,
            // because SetChangedStatus and the empty-password check read the TextBox.
            UserPasswordText.Text = UserPasswordTextHidden.Password;
            ValidateSettings();
        }

        /// <summary>
        /// 設定値のチェック
        /// </summary>
        /// <param name="showPathMessage">初期値はfalse。trueの時、不正な監視パスの入力時にメッセージを表示する。</param>
        private void ValidateSettings(bool showPathMessage = false)
        {
            //設定を変更
            SetChangedStatus();

            // SetChangedStatus ran first, so the checks below can only disable an Apply button it
            // enabled, never enable it. Each path detection sits in its own try/catch, and an
            // exception from DriveInfo, Uri or DirectoryInfo just leaves that flag false.
            string path = WatchPathText.Text;

            //UNCパスか否かを判定
            bool isNetDrive = false;
            bool isUncDrive = false;
            bool isSystemDrive = false;
            bool isCDDrive = false;

            try
            {
                // A CD-ROM drive type marks the path as an optical drive.
                DriveInfo di = new DriveInfo(path);
                if (di.DriveType == DriveType.CDRom)
                {
                    isCDDrive = true;
                }
            }
            catch
            {

            }

            //こちらの関数は「\\ドット文字\フォルダー名\」の形式しかパスを検出しない
            try
            {
                // IsUncDrive tests the DriveInfo's name; the Uri check below also catches UNC
                // forms this one misses.
                isNetDrive = new DriveInfo(path).IsUncDrive();
            }
            catch
            {
                
            }
            //こちらの関数は「\\ドット文字\フォルダー名\」と「\\フォルダー名」の形式も検出する
            try
            {
                // Uri throws for relative or empty text, which is swallowed, leaving isUncDrive
                // false.
                isUncDrive = new Uri(path).IsUnc;
            }
            catch
            {
                
            }

            //システムドライブが指定された場合、trueにする
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                // Takes the drive letter of the system folder, lower-cased; for example,
                // "C:\Windows\system32" gives "c".
                string drive_alphabet = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLower().Substring(0, 1);

                // A null Parent means the path is a drive root, so "C:\" is flagged when the
                // system lives on C, while "D:\" or "C:\Data" is not.
                if (di.Parent == null && path.ToLower().StartsWith(drive_alphabet))
                {
                    isSystemDrive = true;
                }
            }
            catch
            {
            }

            // The checks form an if/else chain, so only the first matching problem is reported;
            // the password is checked before any path rule.
            bool pathIsInvalid = false;
            string pathErrorMessage = "";

            //パスワードが空の時、エラー
            if ((bool)SetPasswordRadioTrue.IsChecked && UserPasswordText.Text.Length == 0)
            {
                pathIsInvalid = true;
                pathErrorMessage = "パスワードを入力してください。";
                // The password error is never shown as a popup, even when a path message was
                // requested, but Apply is still disabled.
                showPathMessage = false;
            }
            //CD/DVDドライブの場合、エラー
            else if (isCDDrive)
            {
                pathIsInvalid = true;
                pathErrorMessage = "光学ドライブ以外の検知パスを指定してください。";
            }
            //ドライブがシステムの場合、エラー
            else if (isSystemDrive)
            {
                pathIsInvalid = true;
                pathErrorMessage = "システムルート以外の検知パスを指定してください。";
            }
            //ドライブがネットワークドライブまたはUNCパスの場合、エラー
            else if (isNetDrive || isUncDrive)
            {
                pathIsInvalid = true;
                pathErrorMessage = "ネットワークパス以外の検知パスを指定してください。";
            }
            else if (path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.System).ToLower()) ||
                path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86).ToLower()) ||
                path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower()))
            {
                // Prefix matches on lower-cased text, so any folder below these is rejected too;
                // for example, "C:\Windows\Temp" matches the Windows folder.
                pathIsInvalid = true;
                pathErrorMessage = "システムフォルダー以外の検知パスを指定してください。";
            }
            else if (path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "").ToLower()) ||
                path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower()))
            {
                // " (x86)" is stripped so a 32-bit process, whose ProgramFiles points to the x86
                // folder, still blocks the 64-bit one. The shorter prefix also matches "Program
                // Files (x86)".
                pathIsInvalid = true;
                pathErrorMessage = "プログラムファイル以外の検知パスを指定してください。";
            }
            else if (path.ToLower().Equals(Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower()) || 
                path.ToLower().Equals((Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower() + @"\")))
            {
                // Unlike the prefix checks, the Desktop rule is an exact match with or without a
                // trailing backslash, so subfolders of the Desktop are allowed.
                pathIsInvalid = true;
                pathErrorMessage = "デスクトップ以外の検知パスを指定してください。";
            }
            else if (path.ToLower().StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToLower()))
            {
                // Any folder under the roaming application data folder is rejected by prefix.
                pathIsInvalid = true;
                pathErrorMessage = "アプリケーションデータフォルダー以外の検知パスを指定してください。";
            }

            //不正入力判定の場合、アラートを出して値を初期化
            if (pathIsInvalid)
            {
                // Only the Apply button is disabled; SettingsChanged keeps the value
                // SetChangedStatus gave it, so closing can still prompt.
                ButtonApply.IsEnabled = false;

                //showPathMessageがtrueの時は、実際にパス入力してエラーを検知した際に表示される
                if (showPathMessage)
                {
                    MessageBox.Show(pathErrorMessage,
                       "A-Cipher - 設定",
                       MessageBoxButton.OK,
                       MessageBoxImage.Hand,
                       MessageBoxResult.OK,
                       MessageBoxOptions.DefaultDesktopOnly);
                    // The text reverts to the saved path only when the message was shown. An
                    // invalid path typed without the message stays in the box, with Apply
                    // disabled.
                    WatchPathText.Text = Settings.WatchPath;
                }
            }
        }

        /// <summary>
        /// アプリケーションのアップデートを確認
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // When CheckForUpdates returns true the user is asked, with Yes as the default; when
            // it returns false an "already up to date" message is shown.
            if (await ApiInterface.CheckForUpdates())
            {
                if (MessageBox.Show("新しいバージョンがあります。\nA-Cipherを更新しますか？",
                   "A-Cipher - アップデート",
                   MessageBoxButton.YesNo,
                   MessageBoxImage.Asterisk,
                   MessageBoxResult.Yes,
                   MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Any exception from UpdateApplication is caught and reported in a message
                        // box instead of propagating out of the handler.
                        App.UpdateApplication();
                    }
                    catch
                    {
                        //アップデートに失敗時はメッセージを出力して終了
                        MessageBox.Show("アップデートに失敗しました。\nお手数ですが、ご確認の上、再度実行してください。",
                           "A-Cipher - 自動アップデート",
                           MessageBoxButton.OK,
                           MessageBoxImage.Hand,
                           MessageBoxResult.OK,
                           MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }
            else
            {
                //更新有無確認した際に、更新がなかった場合のメッセージ
                MessageBox.Show("既に最新の状態です。",
                   "A-Cipher - アップデート",
                   MessageBoxButton.OK,
                   MessageBoxImage.None,
                   MessageBoxResult.OK,
                   MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// パスワード表示・非表示切り替え
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void PasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle swaps which of the two synced boxes is visible, and its caption names the
            // action the next click will perform.
            if (UserPasswordText.IsVisible)
            {
                UserPasswordText.Visibility = Visibility.Hidden;
                UserPasswordTextHidden.Visibility = Visibility.Visible;
                PasswordToggle.Content = "表示";
            }

            else
            {
                UserPasswordText.Visibility = Visibility.Visible;
                UserPasswordTextHidden.Visibility = Visibility.Hidden;
                PasswordToggle.Content = "非表示";
            }
        }

        /// <summary>
        /// 監視フォルダ選択テキストボックスから離れた時のイベント（入力値チェック追加用）
        /// </summary>
        /// <param name="sender">イベント呼出し元</param>
        /// <param name="e">処理内容</param>
        private void WatchPathText_LostFocus(object sender, RoutedEventArgs e)
        {
            // The masked password is copied into the plain TextBox before validating, so the
            // comparison and the empty-password check see the latest typed value. Messages are
            // enabled because the user has just left the path box.
            UserPasswordText.Text = UserPasswordTextHidden.Password;
            ValidateSettings(true);
        }
    }
}
