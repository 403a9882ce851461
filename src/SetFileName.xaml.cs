/*
 * Dialog that asks for the output name of an encrypted file. In watch-path mode the user edits
 * only a bare name that will sit in App.appSettings.WatchPath. Otherwise the input holds a full
 * path ending in the configured file type, and a button opens a SaveFileDialog to pick it.
 * Confirm_Click rejects the watched folder when auto-encryption is on, validates the name, forces
 * the extension and refuses existing files. Every close sets DialogResult to true, so the outcome
 * is read from FileName and HasValidName.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace USB_Encrypt_App
{
    public partial class SetFileName : Window
    {
        /// <summary>
        /// Left empty after a cancel or any rejected confirm; it holds text only once a name is
        /// accepted.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public bool HasValidName;
        public bool IsAutoEncrypt = false;

        public SetFileName(string targetPath, string fileName, bool isWatchPath)
        {
            InitializeComponent();
            if (isWatchPath)
            {
                FilePathButton.Visibility = Visibility.Hidden;
                NameInput.SetValue(Grid.ColumnSpanProperty, 2);
                // Watch-path mode hides the path button and widens the text box across both
                // columns, since only the base name is edited.
                NameInput.Text = Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                FilePathButton.Visibility = Visibility.Visible;
                NameInput.SetValue(Grid.ColumnSpanProperty, 1);
                NameInput.Text = Path.Combine(targetPath, Path.GetFileNameWithoutExtension(fileName)) + App.appSettings.FileType;
            }
            IsAutoEncrypt = isWatchPath;
            Focus();
            Loaded += (object sender, RoutedEventArgs e) => NameInput.Focus();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var currentText = NameInput.Text.ToLower();
            var watchPath = App.appSettings.WatchPath.ToLower();
            if (!IsAutoEncrypt)
            {
                try
                {
                    // In path mode only the directory is compared with the watch path; if
                    // GetDirectoryName throws, the error is logged and the lowered full text is
                    // compared instead.
                    currentText = Path.GetDirectoryName(NameInput.Text).ToLower();
                    watchPath = App.appSettings.WatchPath.ToLower();
                }
                catch (Exception ex) 
                {
                    App.WriteLog(ex); 
                }
            }
            if (!IsAutoEncrypt && !string.IsNullOrEmpty(App.appSettings.WatchPath) && !string.IsNullOrWhiteSpace(App.appSettings.WatchPath))
            {
                // The comparison ignores case and a trailing backslash, so a directory of c:\watch
                // matches a WatchPath of C:\Watch\.
                if (currentText.Equals(watchPath) || (currentText + "\\").Equals(watchPath))
                {
                    if (App.appSettings.AutoEncryption)
                    {
                        MessageBox.Show("A-Cipherで検知中のフォルダーをファイルの保存先として指定できません。\nお手数ですが、別のフォルダーを指定してください。", "A-Cipher - 暗号化", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        FileName = string.Empty;
                        return;
                    }
                }
            }
            if (IsValidFileName(NameInput.Text))
            {
                // The extension is forced to the configured type; ChangeExtension accepts it with
                // or without the dot, so with FileType ".exe" the path C:\out\a.txt becomes
                // C:\out\a.exe.
                if (!IsAutoEncrypt && Path.GetExtension(NameInput.Text).Replace(".", "") != App.appSettings.FileType)
                {
                    NameInput.Text = Path.ChangeExtension(NameInput.Text, App.appSettings.FileType);
                }
                FileName = NameInput.Text;
                bool fileExists = false;
                if (IsAutoEncrypt)
                {
                    // In watch-path mode FileName is a bare name, so the existence check rebuilds
                    // the full path from WatchPath and the file type.
                    if (File.Exists(Path.Combine(App.appSettings.WatchPath, FileName + App.appSettings.FileType)))
                    {
                        fileExists = true;
                    }
                }
                else
                {
                    if (File.Exists(FileName))
                    {
                        fileExists = true;
                    }
                }
                if (fileExists)
                {
                    MessageBox.Show("指定したファイル名のファイルが既に存在しています。ご確認の上再度入力してください。", "A-Cipher - 暗号化", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    FileName = string.Empty;
                    return;
                }
                HasValidName = true;
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("指定したファイル名が不正です。ご確認の上再度入力してください。", "A-Cipher - 暗号化", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                FileName = string.Empty;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            FileName = string.Empty;
            // Cancel also closes with DialogResult true; only the empty FileName and the unset
            // HasValidName distinguish it from a confirm.
            DialogResult = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every close, including the title-bar button, reports true, so ShowDialog's result
            // does not say whether a name was accepted.
            DialogResult = true;
        }

        private bool IsValidFileName(string name)
        {
            if (IsAutoEncrypt)
            {
                try
                {
                    // The backslash is added only when WatchPath lacks one; the full path,
                    // extension included, must not exceed 255 characters.
                    string path = (App.appSettings.WatchPath.EndsWith("\\") ? App.appSettings.WatchPath : App.appSettings.WatchPath + "\\") + name + App.appSettings.FileType;
                    if (path.ToCharArray().Length > 255)
                    {
                        return false;
                    }

                    var fileName = Path.GetFileNameWithoutExtension(path);
                    // Characters that are invalid in either file names or paths are escaped into
                    // one regex character class; a single match rejects the name.
                    var invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    Regex containsABadCharacter = new Regex("[" + Regex.Escape(invalidChars) + "]");

                    if (fileName.Equals(string.Empty) || containsABadCharacter.IsMatch(fileName) || containsABadCharacter.IsMatch(name))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    if (name.ToCharArray().Length > 255)
                    {
                        return false;
                    }
                    var fileName = Path.GetFileNameWithoutExtension(name);
                    var invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    Regex containsABadCharacter = new Regex("[" + Regex.Escape(invalidChars) + "]");

                    // In path mode the character test covers only the base name, since the
                    // directory part contains separators; a path with more than one colon is also
                    // rejected.
                    if (fileName.Equals(string.Empty) || containsABadCharacter.IsMatch(fileName) || name.Count(f => f == ':') > 1)
                    {
                        return false;
                    }

                    string directory = Path.GetDirectoryName(name);
                    // The target directory must already exist, because nothing here creates it.
                    if (!Directory.Exists(directory))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The picked path replaces the input text but is not validated until Confirm is
            // clicked.
            Forms.SaveFileDialog dialog = new Forms.SaveFileDialog
            {
                CheckFileExists = false,
                Filter = "自己解凍ファイル（*" + App.appSettings.FileType + "）|*" + App.appSettings.FileType,
                AddExtension = true
            };
            if (dialog.ShowDialog() == Forms.DialogResult.OK)
            {
                NameInput.Text = dialog.FileName;
            }
            dialog.Dispose();
        }
    }
}
