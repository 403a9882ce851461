/*
 * Main window: at startup it records whether the user is an administrator, disables the
 * open-folder button when no watch folder exists, and adjusts the drop area for administrators.
 * Dropped items go through CheckDropFile, which checks total size and offers to decrypt recognised
 * files. It stops when nothing encryptable remains, refuses the watched folder while
 * auto-encryption is on, and otherwise encrypts beside the originals through Encrypter. Closing
 * clears the App's window references, and the settings button opens or focuses the shared settings
 * window before closing this one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WF = System.Windows.Forms;

namespace USB_Encrypt_App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; a failed role check counts as not administrator.
        /// </summary>
        private static bool IsAdmin;

        public MainWindow()
        {
            InitializeComponent();

            //If User is not administrator, Check if User can drop files safely
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var principal = new WindowsPrincipal(identity);
                try
                {
                    IsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    IsAdmin = false;
                }
            }

            //Check if path exists
            var WatchPath = Properties.Settings.Default.WatchPath;
            // An empty or missing watch folder disables the open button, since Open_Click would
            // have no folder to show.
            if (WatchPath.Length == 0 || !Directory.Exists(WatchPath) ||
                WatchPath.Equals(string.Empty))
            {
                PathOpen.IsEnabled = false;
            }

            if (IsAdmin)
            {
                //User can drop safety, If User is administrator
                FileDrop.Background = new SolidColorBrush(Colors.WhiteSmoke);

                //Check OS is Windows 7
                var os = Environment.OSVersion;
                var ver = os.Version;
                // Major 6 with Minor 1 on Win32NT identifies Windows 7; administrators on any
                // other version see a message asking them to start the app as a non-administrator.
                if ((os.Platform != PlatformID.Win32NT) || (ver.Major != 6) || (ver.Minor != 1))
                {
                    //Except OS is Windows 7 and Administrator User, just display warning
                    DropText.Text = "ファイルドロップをするには、A-Cipherを管理者以外のユーザーで起動してください。";
                }
            }
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            // Clears the App's flags so a new main window is created next time.
            App.WindowShown = false;
            App.main = null;
            base.OnClosing(e);
        }


        private void CheckDropFile(object sender, DragEventArgs e)
        {
            //Exist File
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            var fileArr = (string[])e.Data.GetData(DataFormats.FileDrop);

            //Check Encryption File Size
            long dataSize = 0;
            // Files add their own length, and folders add every file beneath them recursively; an
            // item that cannot be read is logged and counts as zero.
            foreach (var file in fileArr)
            {
                try
                {
                    var atts = File.GetAttributes(file);
                    var isFile = !atts.HasFlag(FileAttributes.Directory);
                    if (isFile)
                    {
                        var fi = new FileInfo(file);
                        dataSize += fi.Length;
                    }
                    else
                    {
                        var di = new DirectoryInfo(file);
                        var allFiles = di.EnumerateFiles("*", SearchOption.AllDirectories);
                        dataSize += allFiles.Sum(d => d.Length);
                    }
                }
                catch (Exception ex)
                {
                    App.WriteLog(ex);
                }
            }

            //Over 3.5GB = 3.5*1024^3 = 3758096384bytes
            if (dataSize > 3758096384)
            {
                // The 3.5 GiB limit applies to the combined size of all dropped items, not to each
                // one.
                WF.MessageBox.Show(
                    "安全に暗号化を行うことができるファイルサイズは3.5GBまでです。" +
                    "\n指定したファイルの合計ファイルサイズが3.5GBを超えているので、処理を中断します。",
                    "A-Cipher - 暗号化",
                    WF.MessageBoxButtons.OK,
                    WF.MessageBoxIcon.Warning,
                    WF.MessageBoxDefaultButton.Button1,
                    WF.MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            //Check file extents
            var ec = new Encrypter();

            //Exists A-Cipher Known File
            if (ec.CheckForKnownFiles(fileArr) &&
                MessageBox.Show(
                    "A-Cipherで暗号化したファイルを確認しました。復号しますか？",
                    "A-Cipher - 暗号化",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No,
                        MessageBoxOptions.DefaultDesktopOnly)
                        == MessageBoxResult.Yes)
            {
                // Only the first dropped path is decrypted, even when several were dropped.
                ec.Unzip(fileArr[0]);
                return;
            }

            //Check already encrypted
            var validfiles = ec.GetValidFiles(fileArr);
            // Empty when every dropped item was already encrypted, in which case nothing is
            // processed.
            if (validfiles.Length == 0)
            {
                MessageBox.Show(
                    "既に暗号化したファイルを改めて暗号化することができません。",
                    "A-Cipher - 暗号化",
                    MessageBoxButton.OK,
                    MessageBoxImage.Question,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            //Check if auto-encryption before encrypting
            // A dropped drive root has no parent folder, so the root itself is the target.
            var target = Path.GetDirectoryName(fileArr[0]) ?? fileArr[0];
            // Paths are lowercased so the comparison with the watch folder ignores case.
            var dir = target.ToLower();
            var watchDir = App.appSettings.WatchPath.ToLower();
            if (!string.IsNullOrEmpty(App.appSettings.WatchPath) &&
                !string.IsNullOrWhiteSpace(App.appSettings.WatchPath))
            {
                // The second test matches a watch path stored with a trailing backslash, such as
                // "d:\data\" against "d:\data".
                if (dir.Equals(watchDir) || (dir + "\\").Equals(watchDir))
                {
                    // The watched folder is refused only while auto-encryption is on; otherwise
                    // the drop falls through to manual encryption.
                    if (App.appSettings.AutoEncryption)
                    {
                        MessageBox.Show(
                            "A-Cipherで検知中のフォルダー内のファイルを手動で暗号化できません。\n" +
                            "お手数ですが、別のフォルダーに移してから暗号化してください。",
                            "A-Cipher - 暗号化",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand,
                            MessageBoxResult.OK,
                            MessageBoxOptions.DefaultDesktopOnly);
                        App.CloseAfterSendTo();
                        return;
                    }
                }
            }

            //Encryption without auto-encryption is done in the same directory as the original file.
            ec.ZipFiles(fileArr, target, false);
        }

        //Event from button in this page
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            string FolderName = Properties.Settings.Default.WatchPath;
            string windirfull = Environment.GetEnvironmentVariable("WINDIR");
            if (windirfull == null)
            {
                // Used only when WINDIR is not set.
                windirfull = @"c:\windows";
            }

            try
            {
                // Failures to start Explorer are ignored, so the button does nothing in that case.
                System.Diagnostics.Process.Start(Path.Combine(windirfull, "explorer.exe"), FolderName);
            }
            catch
            {
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // An existing settings window is reused and only focused, and this window then closes.
            if (!App.SettingsShown)
            {
                App.settings = new AppSettings(true);
                App.settings.Show();
            }
            App.settings.Focus();
            App.SettingsShown = true;

            Close();
        }
    }
}
