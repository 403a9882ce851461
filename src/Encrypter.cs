/*
 * Packs the chosen files and folders into one password-protected archive, records the password
 * against the archive's MD5 checksum, and later reopens archives it recognises. ZipFiles filters
 * the input with GetValidFiles and checks the total size on the WPF dispatcher. It then picks an
 * output path with MakeFilePath or the SetFileName dialog, gets a password from MakePassword, and
 * hands off to Zip. Zip saves the archive on one pool thread while a second waits on an event,
 * then records the checksum, may delete the sources, appends a history record with SaveKeyFile and
 * gives the password to the mailer or clipboard. The history lives in an AES-encrypted zip whose
 * password is derived per machine; Unzip and CheckForKnownFiles read it back and match records
 * through DecryptInfo. The static lists are shared by every Encrypter instance in the process.
 */
using ExtensionMethods;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using USB_Encrypt_App.Classes;
using USB_Encrypt_App.Properties;

namespace USB_Encrypt_App
{
    /// <summary>
    /// Holds no per-instance state apart from the two readonly strings, so the static lists and
    /// properties carry everything between calls.
    /// </summary>
    class Encrypter
    {
        /// <summary>
        /// File names (not full paths) of archives this process has produced; GetValidFiles drops
        /// any later input path with one of these names. Nothing in this class removes entries.
        /// </summary>
        private static List<string> fileList = new List<string>();
        private static List<string> extractFileList = new List<string>();
        /// <summary>
        /// Maps an archive's lowercase-hex MD5 to its password for the lifetime of the process;
        /// entries are added only after a save that ran to completion.
        /// </summary>
        private static Dictionary<string, string> checksumList = new Dictionary<string, string>();

        private static string OutputFormat { get; set; }
        public static string StatusReport { get; set; }
        /// <summary>
        /// Appended to the machine's unique id before hashing in CalculateMD5Hash; the result is
        /// the key-file password. If this value changes, the existing key file can no longer be
        /// opened, GetKeyFileContent returns null and the history starts over.
        /// </summary>
        private readonly string MainHash = "MAIN_HASH_PLACEHOLDER";
        /// <summary>
        /// Full path of the encrypted history archive under the roaming application data folder;
        /// SaveKeyFile also writes a plain "keydata.tmp" beside it while building the archive.
        /// </summary>
        private readonly string KeyFilePath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                App.SystemName, "keydata");

        /// <summary>
        /// Native clipboard calls used by AttachToClipboard; each returns false on failure, which
        /// lets that method chain them with &amp;&amp; and stop at the first one that fails.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        internal static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        internal static extern bool SetClipboardData(uint uFormat, IntPtr data);

        [DllImport("user32.dll")]
        internal static extern bool EmptyClipboard();

        public Encrypter()
        {
            // Each new instance overwrites this static value for all instances with the current
            // file-type setting.
            OutputFormat = App.appSettings.FileType;
        }

        /// <summary>
        /// ファイルリストのファイルを一つのファイルに暗号化し、出力先に保存します。
        /// </summary>
        /// <param name="files">圧縮対象ファイルのパスリスト</param>
        /// <param name="targetPath">出力先フォルダーパス</param>
        public void ZipFiles(string[] files, string targetPath, bool isWatchPath = false)
        {
            // Inputs whose file name is one this process already produced are removed; if nothing
            // remains, the app closes without showing any window.
            files = GetValidFiles(files);
            if (files.Length == 0)
            {
                App.CloseAfterSendTo();
                return;
            }

            // The whole body runs synchronously on the UI thread, because it shows a message box,
            // a dialog and the progress window; Invoke returns once Zip has queued its background
            // work, not when the archive is finished.
            System.Windows.Application.Current.Dispatcher.Invoke(
                (Action)(() =>
                {
                    // Byte total of all inputs, with folders counted recursively, compared against
                    // the limit below.
                    long totalFileLength = 0;
                    // ファイルサイズ確認（暗号化は3.5GBまで)
                    foreach (string file in files)
                    {
                        // An input that cannot be read is logged and counts as zero bytes, so one
                        // bad path does not stop the size check.
                        try
                        {
                            var attr = File.GetAttributes(file);

                            //detect whether its a directory or file
                            if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                            {
                                FileInfo finfo = new FileInfo(file);
                                totalFileLength += finfo.Length;
                            }
                            else
                            {
                                // get the total file length of this directory

                                DirectoryInfo dirinfo = new DirectoryInfo(file);

                                // If enumeration fails part-way through, Sum throws before the +=
                                // stores anything, so that whole folder counts as zero.
                                totalFileLength += dirinfo.EnumerateFiles("*", SearchOption.AllDirectories)
                                        .Sum(d => d.Length);
                            }
                        }
                        catch (Exception ee)
                        {
                            App.WriteLog(ee);
                        }
                    }

                    // 3758096384 is 3.5 × 1024 × 1024 × 1024 bytes; exactly that size passes. For
                    // example, a 3 GiB file plus a 600 MiB folder gives 3,850,371,072 bytes, so
                    // the warning shows and the app closes.
                    if (totalFileLength > 3758096384)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "安全に暗号化を行うことができるファイルサイズは3.5GBまでです。\n指定したファイルの合計ファイルサイズが3.5GBを超えているので、処理を中断します。",
                            App.SystemName + " - 暗号化",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning,
                            System.Windows.Forms.MessageBoxDefaultButton.Button1,
                            System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                        );
                        App.CloseAfterSendTo();
                        return;
                    }

                    string newPath = "";
                    if (!Settings.Default.SetNameManually)
                    {
                        // The name comes from the first input only, for example
                        // "D:\docs\report.docx" with target "D:\out" and type ".exe" gives
                        // "D:\out\report.exe", or "report_1.exe" if that already exists.
                        newPath = MakeFilePath(files[0], targetPath);
                    }
                    else
                    {
                        var win = new SetFileName(targetPath, files[0], isWatchPath);
                        if (win.ShowDialog() == true)
                        {
                            // A dialog closed with a true result but no valid name ends the run,
                            // the same as a cancelled dialog.
                            if (!win.HasValidName)
                            {
                                App.CloseAfterSendTo();
                                return;
                            }
                            // With IsAutoEncrypt, the dialog's FileName is a bare name joined to
                            // the target folder and the configured extension; otherwise FileName
                            // is used as given, as the full output path.
                            newPath = (win.IsAutoEncrypt) ? System.IO.Path.Combine(targetPath, win.FileName + App.appSettings.FileType) : win.FileName;
                        }
                        else
                        {
                            App.CloseAfterSendTo();
                            return;
                        }
                    }

                    // The name is recorded before saving so that the archive, once written, is
                    // ignored if it is later passed back in; HandledFiles gets the full path.
                    fileList.Add(Path.GetFileName(newPath));
                    App.HandledFiles.Add(newPath);

                    string pass = MakePassword();

                    Zip(files, pass, newPath);
                })
            );
        }

        /// <summary>
        /// 対象ファイルをパスワード付きで圧縮し、暗号化ファイルを作成する。
        /// </summary>
        /// <param name="files">対象ファイルのパスリスト</param>
        /// <param name="pass">暗号化実施時に使用するパスワード</param>
        /// <param name="newPath">暗号化ファイルのパス</param>
        private void Zip(string[] files, string pass, string newPath)
        {
            // Not a using block: the save runs on a pool thread after Zip returns, and that thread
            // disposes the archive object once the save is over.
            ZipFile zipper = new ZipFile();
            {
                // AES-256 is chosen only when the setting asks for it and the output is not a
                // plain ".zip"; in every other case the library's own default password encryption
                // applies.
                if (App.appSettings.FileEncryption == "AES256" && App.appSettings.FileType != ".zip")
                {
                    zipper.Encryption = EncryptionAlgorithm.WinZipAes256;
                }

                // 安定的な動作のための各種設定
                zipper.ParallelDeflateThreshold = -1;
                // The archive-level password is set before any AddItem call, because the library
                // applies it to entries added after it is set.
                zipper.Password = pass;

                // Looks up the configured encoding by key and falls back to the first list entry
                // when none matches; the same key is written to the history so that Unzip can
                // reopen the archive with it.
                zipper.AlternateEncoding = SettingResources.EncodingList.Where(
                    enc => enc.Key.Equals(App.appSettings.EncodingType)
                ).DefaultIfEmpty(
                    SettingResources.EncodingList.First()
                ).First().Value;
                // Forces the chosen encoding for every entry name and comment, not only for names
                // that need it.
                zipper.AlternateEncodingUsage = ZipOption.Always;

                foreach (var file in files)
                {
                    // Reassigning files in the catch block does not disturb this loop, because
                    // foreach keeps enumerating the original array.
                    try
                    {
                        var attr = File.GetAttributes(file);
                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            // A folder goes into the archive under its own name: "C:\data\photos\"
                            // trims to "C:\data\photos", the last segment is "photos", and its
                            // contents sit under "photos/". Plain files go to the archive root.
                            string fileBasePath = Path.GetFullPath(file).TrimEnd(Path.DirectorySeparatorChar);
                            string folderName = fileBasePath.Split(Path.DirectorySeparatorChar).Last();
                            zipper.AddItem(file, folderName);
                        }
                        else
                        {
                            zipper.AddItem(file, "");
                        }

                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(file);
                        App.WriteLog(ex);
                        // Not in the archive, so it is not deleted afterwards either.
                        files = files.Where(f => f != file).ToArray();
                    }
                }

                // The library stages its temporary output in the user's temp folder rather than
                // beside the target.
                zipper.TempFileFolder = Path.GetTempPath();
                // Entry times are stored in Windows format as well.
                zipper.EmitTimesInWindowsFormatWhenSaving = true;

                // IconFile is read from the executable's folder.
                SelfExtractorSaveOptions options = new SelfExtractorSaveOptions
                {
                    Description = App.SystemName + "暗号化ファイル",
                    SfxExeWindowTitle = App.SystemName,
                    RemoveUnpackedFilesAfterExecute = Settings.Default.DeleteArchiveAfterDecryption,
                    DeleteArchive = Settings.Default.DeleteArchiveAfterDecryption,
                    DefaultExtractDirectory = ".\\",
                    IconFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "archive.ico"),
                    Flavor = SelfExtractorFlavor.WinFormsApplication,
                    Quiet = false,
                    ProductName = App.SystemName,
                    ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently,
                };

                // Created here on the UI thread, since Zip is called from inside the dispatcher
                // callback in ZipFiles; the workers reach it only through the dispatcher.
                ProgressWindow pwindow = new ProgressWindow();
                ZipProgress prog = new ZipProgress();

                pwindow.ShowInTaskbar = false;
                pwindow.Show();
                pwindow.Focus();

                // The returned task is started by the first worker with Start, and that worker
                // then waits on it.
                Task zipProg = pwindow.ZipProcess(zipper, newPath, options, prog);

                // Set when the archive task ends. On failure the task has not run to completion, so
                // the checksum record, source deletion, history entry and password hand-off are all
                // skipped.
                var saveEnded = new ManualResetEvent(false);
                // First worker: runs the save and blocks until it ends; Wait rethrows any failure,
                // which the catch block reports.
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                    (sender) =>
                    {
                        try
                        {
                            zipProg.Start();
                            zipProg.Wait();
                            zipProg.Dispose();
                        }
                        catch (Exception error)
                        {
                            System.Console.WriteLine(error);
                            App.WriteLog(error);
                            // The progress window belongs to the UI thread, so closing it has to
                            // go through the dispatcher.
                            System.Windows.Application.Current.Dispatcher.Invoke(
                                (Action)(() =>
                                {
                                    pwindow.ForceEnd();
                                })
                            );

                            // Shown directly from the pool thread; the DefaultDesktopOnly option
                            // puts the box on the active desktop without an owner window.
                            System.Windows.Forms.MessageBox.Show(
                                "暗号化時問題が発生しました。お手数ですが、ご確認の上再度実施してください。",
                                App.SystemName + " - 暗号化",
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Error,
                                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                            );
                            App.CloseAfterSendTo();
                        }
                        finally
                        {
                            // The event is set before the archive object is disposed; the second
                            // worker only reads the task status and the saved file, never the
                            // archive object.
                            saveEnded.Set();
                            zipper.Dispose();
                        }
                    }
                ));

                // Second worker: everything that needs a finished archive runs here after the save
                // thread signals.
                ThreadPool.QueueUserWorkItem(new WaitCallback(
                    (sender) =>
                    {
                        saveEnded.WaitOne();
                        // A faulted or cancelled save has already been reported by the first
                        // worker, so nothing else happens here.
                        if (zipProg.Status != TaskStatus.RanToCompletion)
                        {
                            return;
                        }

                        // 暗号化ファイルのチェックサムを取得
                        string checksum = GetFileChecksum(newPath);
                        checksumList.Add(checksum, pass);

                        // 暗号化したファイルの削除
                        if (Settings.Default.DeleteOriginalFileAfterEncryption)
                        {
                            List<string> deleteFolder = new List<string>();
                            List<string> cantDelete = new List<string>();
                            foreach (string file in files)
                            {
                                // 同じドライブ内のファイルの場合、削除
                                if (file.Substring(0, 1).ToUpper().Equals(newPath.Substring(0, 1).ToUpper()))
                                {
                                    try
                                    {
                                        // Folders are only collected here and are removed after
                                        // all files are gone.
                                        var attr = File.GetAttributes(file);
                                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                                        {
                                            deleteFolder.Add(file);
                                        }
                                        else if (File.Exists(file))
                                        {
                                            // Clearing the attributes removes read-only, which
                                            // would otherwise make File.Delete fail.
                                            File.SetAttributes(file, FileAttributes.Normal);
                                            File.Delete(file);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        cantDelete.Add(file);
                                        App.WriteLog(e);
                                        continue;
                                    }
                                }
                            }

                            // Waits 500 ms before removing folders; a folder that fails gets one
                            // more try after a further 500 ms, and only a second failure puts it
                            // on the list.
                            Thread.Sleep(500);
                            foreach (string dir in deleteFolder)
                            {
                                try
                                {
                                    Directory.Delete(dir, true);
                                }
                                catch (Exception e)
                                {
                                    App.WriteLog(e);
                                    Thread.Sleep(500);
                                    try
                                    {
                                        Directory.Delete(dir, true);
                                    }
                                    catch (Exception f)
                                    {
                                        cantDelete.Add(dir);
                                        App.WriteLog(f);
                                        continue;
                                    }

                                }
                            }


                            // Paths that could not be deleted are listed in a single warning; the
                            // run still goes on to record the history and hand over the password.
                            if (cantDelete.Count() > 0)
                            {
                                System.Windows.Forms.MessageBox.Show(
                                    "以下のファイルが削除できませんでした。\n\n" + string.Join("\n", cantDelete.ToArray()),
                                    App.SystemName + " - 暗号化",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Warning,
                                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                                );
                            }
                        }

                        // The history write, closing the progress window and the password hand-off
                        // run on the UI thread, in that order.
                        System.Windows.Application.Current.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                SaveKeyFile(pass, newPath);
                                pwindow.ForceEnd();
                                if (Settings.Default.StartMailerAfterEncryption)
                                {
                                    // メーラーへの復号キー添付
                                    AttachToMail(pass);
                                }
                                else
                                {
                                    // クリップボードへの復号キー添付
                                    AttachToClipboard(pass);
                                }
                                saveEnded.Set();

                            })
                        );
                    }
                ));
            }
        }

        /// <summary>
        /// 暗号化を行ったときの情報を保存する。
        /// 暗号化を行ったファイルに関する情報を保存し、
        /// 暗号化を行ったファイルであれば自動復号する地とができる。
        /// </summary>
        /// <param name="pass">暗号化パスワード</param>
        /// <param name="newPath">暗号化ファイルのパス</param>
        private void SaveKeyFile(string pass, string newPath)
        {
            // Same per-machine password that GetKeyFileContent uses, so the history can be read
            // back only on a machine that returns the same unique id.
            string hash = CalculateMD5Hash(ApiInterface.GetUniqueId() + MainHash);
            var keyfile = GetKeyFileContent();
            var keydata = "";
            // A null result means the existing history could not be read; starting from an empty
            // list means the unreadable records are replaced when the file is rewritten below.
            if(keyfile == null)
            {
                // keyfileの破損を検知
                keyfile = new List<string>();
            }
            // One record is checksum, full path, password and encoding key joined by "|@|", the
            // field order DecryptInfo expects.
            keyfile.Add(GetFileChecksum(newPath) + "|@|" + newPath + "|@|" + pass + "|@|" + App.appSettings.EncodingType);
            // Records are joined by "||@||". Because that separator contains "|@|", readers must
            // split on "||@||" first and only then split each record. Since reads keep at most 10
            // records, at most 11 are written.
            keydata = string.Join("||@||", keyfile.ToArray());
            // The history is written in plain text to the temp file, packed with AES-256 into
            // KeyFilePath, and the temp file is then deleted.
            File.WriteAllText(KeyFilePath + ".tmp", keydata);
            using (ZipFile zipKey = new ZipFile())
            {
                zipKey.Encryption = EncryptionAlgorithm.WinZipAes256;
                zipKey.Password = hash;
                // The empty directory argument stores the entry at the archive root.
                zipKey.AddFile(KeyFilePath + ".tmp", "");
                // Overwrites any existing history archive at that path.
                zipKey.Save(KeyFilePath);
                File.Delete(KeyFilePath + ".tmp");
            }
        }

        /// <summary>
        /// 暗号化後に保存しているメタ情報を取得する
        /// </summary>
        /// <returns>メタファイルの内容</returns>
        private List<string> GetKeyFileContent()
        {
            string hash = CalculateMD5Hash(ApiInterface.GetUniqueId() + MainHash);
            List<string> keyfile = new List<string>();
            // A missing file gives an empty list, not null; null is returned only when an existing
            // file cannot be opened, decrypted or parsed.
            if (File.Exists(KeyFilePath))
            {
                List<byte[]> keydatas = new List<byte[]>();
                try
                {
                    using (ZipFile readKey = ZipFile.Read(KeyFilePath))
                    {
                        // The password has to be set before Extract, or the AES entries cannot be
                        // read.
                        readKey.Password = hash;
                        foreach (ZipEntry entry in readKey)
                        {
                            // Every entry is extracted into memory, but only the first one is
                            // parsed below.
                            MemoryStream memstream = new MemoryStream();
                            entry.Extract(memstream);
                            keydatas.Add(memstream.ToArray());
                        }
                    }

                    // File.WriteAllText wrote UTF-8, so the same encoding decodes it. An archive
                    // with no entries makes First throw, which also leads to null.
                    keyfile = Encoding.UTF8.GetString(keydatas.First()).Split(new string[] { "||@||" }, StringSplitOptions.None).ToList();
                    keyfile = keyfile.Where(s => !String.IsNullOrWhiteSpace(s)).ToList();
                    // Drops the oldest records from the front until 10 remain; for example, 13
                    // records lose the first 3.
                    while(keyfile.Count > 10)
                    {
                        keyfile.RemoveAt(0);
                    }
                }
                catch(Exception e)
                {
                    // Any failure, including a wrong password after a change of machine id or
                    // MainHash, is logged and returned as null.
                    App.WriteLog(e);
                    // 履歴情報が破損している場合は、Recreateを行う
                    return null;
                }
            }
            return keyfile;
        }

        /// <summary>
        /// 文字列をmd5することで、PCごとに異なるハッシュ化文字列を生成する
        /// </summary>
        /// <param name="input">md5化したい文字列（ID情報+任意文字列を指定）</param>
        private string CalculateMD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = MD5.Create();
            // Characters outside ASCII are turned into '?' before hashing, so the input should be
            // ASCII.
            byte[] inputBytes = Encoding.ASCII.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, so the result is always 32
                // characters, unlike the lowercase form from GetFileChecksum.
                sb.Append(hashBytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// メーラーを起動し、復号キーを本文に設定する
        /// </summary>
        /// <param name="password">暗号化したファイルを解凍するパスワード</param>
        private void AttachToMail(string password)
        {
            try
            {
                string extext = "";
                // For the ".ex" output type, the message adds a note telling the recipient to
                // rename the file to ".exe" before running it.
                if (App.appSettings.FileType == ".ex")
                {
                    extext = "\n\n※ファイルを解凍するには、拡張子を「.exe」に変更した上、\n実行してください。";
                }

                // The user confirms this box before the mail client is opened.
                System.Windows.Forms.MessageBox.Show(
                   "ファイルの暗号化を完了しました。\n復号キーをメーラーにコピーします。" + extext,
                   App.SystemName + " - 暗号化",
                   System.Windows.Forms.MessageBoxButtons.OK,
                   System.Windows.Forms.MessageBoxIcon.Information,
                   System.Windows.Forms.MessageBoxDefaultButton.Button1,
                   System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                );
                // The password is escaped for the mailto body. If Process.Start throws, the
                // clipboard path runs with the failure message.
                Process.Start("mailto:?subject=" + App.SystemName + " Password&body=" + Uri.EscapeDataString(password));
                // The app closes only after the mailer was launched; the catch path closes it
                // through AttachToClipboard instead.
                App.CloseAfterSendTo();
            }
            catch (Exception e)
            {
                App.WriteLog(e);
                AttachToClipboard(password, true);
            }
        }

        /// <summary>
        /// クリップボードに復号キーをコピーし、ユーザに通知する
        /// </summary>
        /// <param name="password">暗号化したファイルを解凍するパスワード</param>
        private void AttachToClipboard(string password, bool afterfail = false)
        {
            // A zero owner handle opens the clipboard for the current task without a window.
            // The buffer from StringToHGlobalUni is UTF-16, and format 13 must match it. After a
            // successful SetClipboardData the system owns that memory.
            bool copied = OpenClipboard(IntPtr.Zero) && EmptyClipboard() && SetClipboardData(13, Marshal.StringToHGlobalUni(password));
            // Called whatever the outcome above, so a clipboard that was opened is released even
            // when a later call failed.
            CloseClipboard();

            string extext = "";
            if (App.appSettings.FileType == ".ex")
            {
                extext = "\n\n※ファイルを解凍するには、拡張子を「.exe」に変更した上、\n実行してください。";
            }
            string message = "ファイルの暗号化を完了しました。\n復号キーをクリップボードに保存しましたので、ご注意ください。" + extext;

            // The message checks run in order, so a failed copy replaces the mail-failure text as
            // well as the normal text.
            if (afterfail)
            {
                message = "メーラーが起動できませんでした。\n復号キーをクリップボードに保存しますので、ご注意ください。";
            }
            if (!copied)
            {
                message = "ファイルの暗号化を完了しました。\n復号キーをクリップボードに保存できませんでした。";
            }

            System.Windows.Forms.MessageBox.Show(
                message,
                App.SystemName + " - 暗号化",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
            );

            // Every path through this method ends by closing the app.
            App.CloseAfterSendTo();
        }

        /// <summary>
        /// 暗号化されたzipファイルを解凍して、もとのファイルに戻す
        /// </summary>
        /// <param name="file"></param>
        public void Unzip(string file)
        {
            // The balloon is shown on the UI thread first; the decryption itself runs on a new
            // thread, so Unzip returns at once.
            ShowProcessNotification();
            new Thread(new ThreadStart(
                () =>
                {

                    // 暗号化ファイルのパスワードを取得
                    List<DecryptInfo> decryptFiles = new List<DecryptInfo>();
                    List<string> keyfile = GetKeyFileContent();
                    foreach (var key in keyfile)
                    {
                        decryptFiles.Add(new DecryptInfo(key));
                    }
                    // The archive's current checksum; it has to equal the one stored at encryption
                    // time for a record to match.
                    string fchecksum = GetFileChecksum(file);

                    // When no record matches, info stays empty: the encoding lookup falls back to
                    // the first list entry and the password is null.
                    DecryptInfo info = new DecryptInfo();
                    // The first matching record wins, and records are stored oldest first.
                    foreach (var dfile in decryptFiles)
                    {
                        if (dfile.IsFile(file, fchecksum))
                        {
                            info = dfile;
                            break;
                        }
                    }

                    var encoding = SettingResources.EncodingList.Where(
                        enc => enc.Key.Equals(info.encoding)
                    ).DefaultIfEmpty(
                        SettingResources.EncodingList.First()
                    ).First().Value;

                    // Opens the archive with the encoding recorded for it, so entry names decode
                    // the same way they were written.
                    using (ZipFile unzipper = new ZipFile(file, encoding))
                    {
                        // Extracts into a folder beside the archive named after it without its
                        // extension: "D:\out\report.exe" goes to "D:\out\report".
                        string unzipPath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
                        App.HandledFiles.Add(unzipPath);
                        if (!Directory.Exists(unzipPath))
                        {
                            try
                            {
                                // A failure here is only logged; ExtractAll then meets the missing
                                // folder and reports through the error branch.
                                Directory.CreateDirectory(unzipPath);
                            }
                            catch (Exception e)
                            {
                                App.WriteLog(e);
                            }
                        }

                        try
                        {
                            unzipper.Password = info.password;
                            unzipper.ExtractAll(unzipPath);
                        }
                        catch (Exception e)
                        {
                            App.WriteLog(e);

                            System.Windows.Forms.MessageBox.Show(
                                "復号化時問題が発生しました。お手数ですが、ご確認の上再度実施してください。",
                                App.SystemName + " - 暗号化",
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Error,
                                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                                System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                            );

                            App.CloseAfterSendTo();
                            return;
                        }

                        App.HandledFiles.Remove(unzipPath);
                    }

                    // Runs after the using block has disposed the archive object, so the archive
                    // file is no longer held open when it is deleted.
                    if (Settings.Default.DeleteArchiveAfterDecryption)
                    {
                        File.Delete(file);
                    }

                    System.Windows.Forms.MessageBox.Show(
                        "ファイルの復号を完了しました。",
                        App.SystemName + " - 復号完了",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information,
                        System.Windows.Forms.MessageBoxDefaultButton.Button1,
                        System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                    );
                }
            )).Start();
        }

        /// <summary>
        /// 引数のファイルのチェックサムを取得
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string GetFileChecksum(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                try
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        // Gives the MD5 as 32 lowercase hex characters without dashes, the format
                        // stored in the history records.
                        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
                catch (Exception e)
                {
                    App.WriteLog(e);
                    // Any read failure returns this fixed text instead of throwing, and callers
                    // compare it like any other checksum.
                    return "file_not_found";
                }
            }
        }

        private void ShowProcessNotification()
        {
            // A NotifyIcon must be created on the UI thread, hence the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(
                (Action)(() =>
                {
                    var notifyIcon = new NotifyIcon()
                    {
                        Visible = true,
                        Icon = System.Drawing.SystemIcons.Information,
                        BalloonTipText = "指定ファイルを" + App.SystemName + "で復号します。しばらくお待ちください。",
                        BalloonTipIcon = ToolTipIcon.None
                    };
                    // The icon is hidden and disposed whether the balloon is clicked, the icon is
                    // clicked or the balloon closes.
                    notifyIcon.BalloonTipClicked += (obj, arg) =>
                    {
                        var sIcon = (NotifyIcon)obj;
                        sIcon.Visible = false;
                        sIcon.Dispose();
                    };
                    notifyIcon.Click += (obj, arg) =>
                    {
                        var sIcon = (NotifyIcon)obj;
                        sIcon.Visible = false;
                        sIcon.Dispose();
                    };
                    notifyIcon.BalloonTipClosed += (obj, arg) =>
                    {
                        var sIcon = (NotifyIcon)obj;
                        sIcon.Visible = false;
                        sIcon.Dispose();
                    };
                    // 3000 is the requested balloon timeout in milliseconds.
                    notifyIcon.ShowBalloonTip(3000);
                })
            );
        }

        public string[] GetValidFiles(string[] input)
        {
            List<string> ret = new List<string>();
            foreach (var path in input)
            {
                // Only file names are compared, not full paths. A name found in extractFileList
                // skips this input once and is removed, so the same name passes next time unless
                // fileList also has it.
                if (extractFileList.Contains(System.IO.Path.GetFileName(path)))
                {
                    extractFileList.Remove(System.IO.Path.GetFileName(path));
                }
                else if (!fileList.Contains(System.IO.Path.GetFileName(path)))
                {
                    ret.Add(path);
                }
            }
            return ret.ToArray();
        }

        public bool CheckForKnownFiles(string[] files)
        {
            // Only a single selected file can be recognised; any other count returns false
            // straight away.
            if (files.Count() == 1)
            {
                // 暗号化ファイルのパスワードを取得
                List<DecryptInfo> decryptFiles = new List<DecryptInfo>();
                List<string> keyfile = GetKeyFileContent();
                // An unreadable history is reported as auto-repaired; the next SaveKeyFile writes
                // a fresh list over it.
                if(keyfile == null)
                {
                    System.Windows.Forms.MessageBox.Show(
                    "履歴情報ファイルが壊れているため、\n履歴情報ファイルを自動修復します。\n履歴情報ファイルを修復した場合\n履歴情報はリセットされます。",
                    App.SystemName + " - 暗号化",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1,
                    System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly
                    );
                    return false;
                }
                foreach (var key in keyfile)
                {
                    decryptFiles.Add(new DecryptInfo(key));
                }
                string fchecksum = GetFileChecksum(files[0]);
                foreach (var dfile in decryptFiles)
                {
                    // True only when both the file name and the checksum match a record, so a
                    // renamed archive or an altered archive is not recognised.
                    if (dfile.IsFile(files[0], fchecksum))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 暗号化したファイルの保存先パスを生成する。
        /// Windowsでは、同じファイル名が使えないため、同一ディレクトリに同じファイル名
        /// が使われているかをチェックする。
        /// もし、同一ディレクトリに同一ファイル名のものがある場合は、ファイル名の後ろに
        /// _1, _2, _3,・・・を付与する。
        /// </summary>
        /// <param name="fullPath">元ファイルのパス</param>
        /// <param name="directory">元ファイル所属に案ディレクトリ or 新規で作成するファイルの元ディレクトクリ</param>
        /// <returns></returns>
        private static string MakeFilePath(string fullPath, string directory)
        {
            // ファイルの末尾につける数値
            int counter = 0;
            string ret = "";
            string filename = Path.GetFileNameWithoutExtension(fullPath);
            // ディレクトリ内のファイルリストを取得
            var existingFiles = System.IO.Directory.GetFiles(directory);
            String after = "";

            do
            {
                // ファイルパスは、ディレクトリ+ファイル名+拡張子からなる
                ret = Path.Combine(directory, filename) + after + App.appSettings.FileType;
                // The first pass tries the bare name; if "report.exe" exists, counter becomes 1
                // and the next pass tries "report_1.exe", then "report_2.exe", and so on.
                counter++;
                after = "_" + counter.ToString();

                // 既にファイル名が存在してなければ、whileを抜け、ファイルパスを返す
                // ファイル名がかぶっていれば、_1をつけてなければ後ろに通し番号を追加している
            } while (existingFiles.Contains(ret));


            return ret;
        }

        /// <summary>
        /// ファイル出力先パスが有効かどうか
        /// UNCパスでない、リムーバブルディスク／CDドライブでない、
        /// システムフォルダーでない、などをチェック
        /// </summary>
        /// <param name="path">出力予定のフォルダーパス</param>
        /// <returns>出力が可能かどうかのチェック結果（true: 有効、false:無効）</returns>
        public static bool IsValidPath(string path)
        {
            // UNCドライブかどうか
            bool isNetDrive = false;
            bool isUncFile = false;
            bool isBaseRootPath = false;
            bool isCDDrive = false;
            // ドライブ情報が记入されているかのチェック
            try
            {
                // Each probe below has its own try block; a probe that throws leaves its flag
                // false, so that test simply does not apply.
                DriveInfo info = new DriveInfo(path);
                isCDDrive = info.DriveType == DriveType.CDRom;
            }
            catch
            {
                // ドライブ記入なしの場合はダミーの値を返却
            }

            // UNCドライブかどうか
            try
            {
                // Uses the IsUncDrive extension from ExtensionMethods on the drive built from the
                // path.
                isNetDrive = new DriveInfo(path).IsUncDrive();
            }
            catch
            {
                // ドライブの情報が取得できない場合（ネットワーク断など）もダミーの値を返却
            }

            // UNC ファイルかどうか
            try
            {
                isUncFile = (new Uri(path)).IsUnc;
            }
            catch
            {

            }

            // フォルダーの情報が記入されているかどうかのチェック
            try
            {
                DirectoryInfo info = new DirectoryInfo(path);
                // Only the system drive letter is kept, lowercased, for example "c".
                string sysPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower().Substring(0, 1);
                // A drive root on the system drive is refused: "C:\" is refused when Windows is on
                // C, but "D:\" passes this check.
                if (info.Parent == null &&
                    path.ToLower().StartsWith(sysPath)
                   )
                {
                    isBaseRootPath = true;
                }
            }
            catch
            {
                // フォルダー情報無の場合、isBaseRootPathはfalseになる。
            }
            // The checks below run in a fixed order and only the first matching reason is written
            // to the console; the caller gets only the boolean.
            bool isInvalid = false;

            //　CD/DVD/光学ドライブ出ないかどうかを検知
            if (isCDDrive)
            {
                isInvalid = true;
                Console.WriteLine("CD/DVD/光学ドライブ以外の検知パスを指定してください。");
            }
            // ドライブ直下でないかどうかを検知
            else if (isBaseRootPath)
            {
                isInvalid = true;
                Console.WriteLine("システムルート以外の検知パスを指定してください。");
            }
            // UNCパスかどうかを検知
            else if (isNetDrive || isUncFile)
            {
                isInvalid = true;
                Console.WriteLine("ネットワークパス以外の検知パスを指定してください。");
            }
            // windowsディレクトリ
            // windowsディレクトリ会の特定ディレクトリ会どうか
            // システムファイルの場所でないかどうかを検知
            else if (
                path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System).ToLower()) ||
                path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86).ToLower()) ||
                path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows).ToLower())
              )
            {
                isInvalid = true;
                Console.WriteLine("システムフォルダー以外の検知パスを指定してください。");
            }
            // プログラムファイルの場所でないかどうかを検知
            else if (
                path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", "").ToLower()) ||
                path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86).ToLower())
              )
            {
                isInvalid = true;
                Console.WriteLine("プログラムファイル以外の検知パスを指定してください。");
            }
            // デスクトップの場所でないかどうかを検知
            else if (path.ToLower().Equals(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop).ToLower()) ||
                path.ToLower().Equals(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop).ToLower() + "\\")
               )
            {
                isInvalid = true;
                Console.WriteLine("デスクトップ以外の検知パスを指定してください。");
            }
            // ソフトウェアのデータを保存しているフォルダの場所でないかどうかを検知
            else if (path.ToLower().StartsWith(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData).ToLower()))
            {
                isInvalid = true;
                Console.WriteLine("アプリケーションデータフォルダー以外の検知パスを指定してください。");
            }
            return !isInvalid;
        }

        /// <summary>
        /// アプリケーションユーザが暗号化パスワードを生成して、返す。
        /// Settings値を読み込んだ上で、乱数処理を行うので注意。
        /// </summary>
        /// <returns>生成した暗号化パスワード</returns>
        private static string MakePassword()
        {
            // A stored user password is used only when it is non-empty and the SetPassword option
            // is on; otherwise a new random one is made for every archive.
            if (Settings.Default.UserPassword != string.Empty && Settings.Default.SetPassword)
            {
                return Settings.Default.UserPassword;
            }

            string ret = "";
            //任意の文字列をchar型の配列に格納
            char[] charArray = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();

            //暗号論的乱数で暗号生成の桁数分文字列を追加する（ここではこの回数は「8」）
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < 8; i++)
                {
                    rng.GetBytes(buffer);
                    // Each character takes four random bytes read as a UInt32, reduced modulo the
                    // 62-character alphabet; for example, 125 % 62 = 1 picks 'B'. Eight rounds
                    // give an 8-character password.
                    ret += charArray[BitConverter.ToUInt32(buffer, 0) % (uint)charArray.Length];
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// One parsed history record; Unzip and CheckForKnownFiles build one per record and ask each
    /// whether it matches a given file.
    /// </summary>
    public class DecryptInfo
    {
        public string password;
        private string checksum;
        private string filename;
        public string encoding;

        public DecryptInfo() { }
        public DecryptInfo(string keydata)
        {
            // Field order follows SaveKeyFile; a record with fewer than three fields throws
            // IndexOutOfRangeException here.
            var split = keydata.Split(new string[] { "|@|" }, StringSplitOptions.None);
            Console.WriteLine(split[0]);
            checksum = split[0];
            // Only the file name of the stored path is kept, so an archive moved to another folder
            // still matches by name.
            filename = Path.GetFileName(split[1]);
            password = split[2];
            // Records with only three fields get "UTF-8" as their encoding key.
            encoding = (split.Length > 3) ? split[3] : "UTF-8";
        }

        public bool IsFile(string path, string fchecksum)
        {
            try
            {
                var attr = File.GetAttributes(path);
                // A directory never matches; if the attributes cannot be read, the check goes on
                // to compare the name and the checksum.
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    return false;
                }
            }
            catch
            {

            }
            string fname = Path.GetFileName(path);
            Console.WriteLine(fname + " - " + fchecksum);
            // Both comparisons are ordinal and case-sensitive.
            if (fname.Equals(filename) && fchecksum.Equals(checksum))
            {
                return true;
            }
            return false;
        }
    }
}
