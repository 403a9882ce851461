using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using Ionic.Zip;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Reflection;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading;
using USB_Encrypt_App.Classes;
using System.Xml.Linq;

namespace USB_Encrypt_App
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public class App : Application
    {
        public static string ExpireDate;
        public static string LicenseUserString;

        public static bool IsActive = false;
        public static bool WindowShown = false;
        public static bool SettingsShown = false;
        public static bool LicenseShown = false;
        public static bool RevokeShown = false;
        public static MainWindow main = null;
        public static AppSettings settings = null;
        public static ProgressWindow pwindow = null;
        public static ZipProgress prog;
        public static TrayControl trayControl;
        public static LicenseRevoke licenseRevoke = new LicenseRevoke();
        public static Version AppVersion;
        public static bool IsSendTo { get; set; } = false;

        protected override async void OnStartup(StartupEventArgs e)
        {
            CheckSettings();
            if (e.Args.Contains("/uninstallTryRevoke"))
            {
                Process process = Process.GetCurrentProcess();
                foreach (var item in Process.GetProcesses().Where((pr) => pr.ProcessName.ToLower().Contains("a-cipher")))
                {
                    if (item.Id != process.Id)
                    {
                        item.Kill();
                    }
                }

                bool success = false;
                
                if (!USB_Encrypt_App.Properties.Settings.Default.LicenseKey.Equals(string.Empty))
                {
                    success = await ApiInterface.RevokeLicense();
                }
                else
                {
                    success = true;
                }

                if (success)
                {
                    SaveLicenseKey(string.Empty);
                    ConfirmDataDelete();
                    DeleteLinks();
                    Environment.Exit(0);
                }
                else if (MessageBox.Show("インターネットに接続できません。アンインストールした際、ライセンス情報が残りますが、よろしいでしょうか？", "A-Cipherアンインストール", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.OK)
                {
                    DeleteLinks();
                    Environment.Exit(0);
                }
                else
                {
                    Environment.Exit(5);
                }
                
                

            }


            try
            {
                if (mutex.WaitOne(0, false) || e.Args.Contains("/context") || e.Args.Contains("/revokeReboot"))
                {
                    // Continue.
                }
                else
                {
                    MessageBox.Show("A-Cipherが既に起動しています。", "A-Cipher", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    Environment.Exit(0);
                }

            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }

            AssignVersion();
            App.IsActive = await CheckLicense();


            bool boot_success = false;

            if (!App.IsActive)
            {
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1)
                {
                    Environment.Exit(0);
                }
                if ((e.Args.Contains("/startMain") || e.Args.Contains("/context")) && !LicenseShown)
                {
                    license = new EnterLicense();
                    license.Show();
                    license.Focus();
                    LicenseShown = true;
                }
            }
            else
            {
                if (e.Args.Contains("/context"))
                {
                    IsSendTo = true;
                    var paths = e.Args.Where((q) => System.IO.File.Exists(q) || Directory.Exists(q)).ToArray();

                    if (paths.Count() > 0)
                    {
                        string parent = (Path.GetDirectoryName(paths[0]) ?? paths[0]).ToLower();
                        string watch = appSettings.WatchPath.ToLower();
                        bool watchedFolder = false;
                        if (!string.IsNullOrEmpty(appSettings.WatchPath) && !string.IsNullOrWhiteSpace(appSettings.WatchPath))
                        {
                            if (parent.Equals(watch) || (parent + "\\").Equals(watch))
                            {
                                if (appSettings.AutoEncryption)
                                {
                                    MessageBox.Show($"A-Cipherで検知中のフォルダー内のファイルを手動で暗号化できません。\nお手数ですが、別のフォルダーに移してから暗号化してください。", "A-Cipher - 暗号化", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                    CloseAfterSendTo();
                                    watchedFolder = true;
                                }
                            }
                        }
                        
                        if (!watchedFolder)
                        {
                            BlockSendto = true;
                            Encrypter encrypter = new Encrypter();
                            encrypter.ZipFiles(paths, parent, false);
                        }
                    }
                }
                else if (!e.Args.Contains("/noupdate") && USB_Encrypt_App.Properties.Settings.Default.AutoUpdate && (await ApiInterface.CheckForUpdates()))
                {
                    // Do Update stuff
                    try
                    {
                        UpdateApplication();
                    }
                    catch
                    {
                        MessageBox.Show($"アップデートに失敗しました。\nお手数ですが、ご確認の上、再度実行してください。", "A-Cipher - 自動アップデート", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        boot_success = true;
                    }
                }
                else if (e.Args.Contains("/startMain"))
                {
                    if (!WindowShown)
                    {
                        main = new MainWindow();
                        main.Show();
                        main.Focus();
                        WindowShown = true;
                    }
                    boot_success = true;
                }
                else
                {
                    boot_success = true;
                }
            }

            if (boot_success)
            {
                StartBackgroundWorkers();
                
            }
            InstallOnStartUp();
            LinkSendTo();
            
            base.OnStartup(e);

            // Forces tray to boot up after license dialog is closed
            StartupUri = new Uri("TrayControl.xaml", UriKind.Relative);
            trayControl = new TrayControl();
            if (IsSendTo)
            {
                try
                {
                    App.trayControl.notifyIcon.Visible = false;
                }
                catch { }
            }
        }

        public static void CloseAfterSendTo()
        {
            if (IsSendTo)
            {
                try
                {
                    App.trayControl.notifyIcon.Visible = false;
                }
                catch { }
                Environment.Exit(0);
            }
        }

        private Mutex mutex = new Mutex(true, "{EF110427-1E1B-4AAA-9A04-852698F56777}");
        public static ApplicationSettings appSettings = new ApplicationSettings();
        protected static readonly string UpdaterName = "A-Cipher updater.exe";
        public static readonly string SystemName = "A-Cipher";
        public static bool BlockSendto = false;
        public static EnterLicense license = new EnterLicense();
        public static bool TrayControlActive = false;

        /// <summary>
        /// Creates a shortcut in the user's startup folder
        /// </summary>
        private static void InstallOnStartUp()
        {
            Trace.WriteLine("Creating Link");

            IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("72C24DD5-D70A-438B-8A42-98424B88AFB8"))); //Windows Script Host Shell Object
            IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\A-Cipher.lnk") as IWshRuntimeLibrary.IWshShortcut; //Create Shortcut
            shortcut.TargetPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            shortcut.WindowStyle = 1;
            shortcut.Description = "A-Cipher起動";
            shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            shortcut.IconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.ico");

            shortcut.Save();
        }
        private static void LinkSendTo()
        {
            Trace.WriteLine("Creating Link");

            IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("72C24DD5-D70A-438B-8A42-98424B88AFB8"))); //Windows Script Host Shell Object
            IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.SendTo) + "\\A-Cipher.lnk") as IWshRuntimeLibrary.IWshShortcut; //Create Shortcut
            shortcut.Arguments = "/context";
            shortcut.TargetPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            shortcut.WindowStyle = 1;
            shortcut.Description = "A-Cipherで暗号化する";
            shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            shortcut.IconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.ico");

            shortcut.Save();
        }
        private static void ConfirmDataDelete()
        {
            if (MessageBox.Show("A-Cipherのユーザー設定と暗号化履歴を削除しますか？", "A-Cipher - アンインストール", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
            {
                DeleteData();
            }
        }
        private static void DeleteLinks()
        {
            try
            {
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\A-Cipher.lnk");
            }
            catch { }
            try
            {
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.SendTo) + "\\A-Cipher.lnk");
            }
            catch { }
        }
        private static void DeleteData()
        {
            try
            {
                string appFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A-Cipher");
                string[] files = Directory.GetFiles(appFolderPath);

                foreach (var file in files)
                {
                    File.Delete(file);
                }
                Directory.Delete(appFolderPath);
            }
            catch { }
        }
        
        private async static Task<bool> CheckLicense()
        {
            var response = await ApiInterface.CheckLicense();
            if (response.IsActive)
            {
                ExpireDate = response.ExpireDate;
                LicenseUserString = response.GetLicenseMax();
                return true;
            }
            App.IsActive = false;
            return false;
        }
        private static void AssignVersion()
        {
            AppVersion = typeof(App).Assembly.GetName().Version;
        }
        /// <summary>
        /// Asks the updater whether a newer version is available
        /// </summary>
        /// <returns>true if an update is available, otherwise false</returns>

        public static bool CheckForUpdates()
        {
            string username = Environment.UserName;
            string userdomain = Environment.UserDomainName;
            string arg = $"/check {AppVersion} \"{username}\" \"{userdomain}\"";

            Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterName),
                    Arguments = arg,
                    CreateNoWindow=true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,

                }
            };

            try
            {
                process.Start();
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    Trace.WriteLine(line);
                    if (line == "NU")
                        return false;
                    else if (line == "UA")
                        return true;
                }
                process.WaitForExit();
            }
            catch(Exception e)
            {
                WriteLog(e);
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Handles the allignment of our manual updater
        /// </summary>
        public static void UpdateApplication()
        {
            string username = Environment.UserName;
            string userdomain = Environment.UserDomainName;
            string arg = $"/update {AppVersion} \"{username}\" \"{userdomain}\"";
            new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterName),
                    Arguments = arg,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                }
            }.Start();
            Application.Current.Shutdown();
        }

        private static void CheckPath()
        {
            if (!Directory.Exists(USB_Encrypt_App.Properties.Settings.Default.WatchPath))
            {
                if (ActiveWorker != null)
                {
                    ActiveWorker.CancelAsync();
                    ActiveWorker = null;
                    Watcher?.Dispose();
                }
            }
            else
            {
                if (ActiveWorker == null)
                {
                    StartBackgroundWorkers();
                }

            }
            WatchTimer.Stop();
            WatchTimer.Start();
        }

        /// <summary>
        /// Starts the background file watcher
        /// </summary>
        private static BackgroundWorker ActiveWorker = new BackgroundWorker();
        public static List<string> HandledFiles = new List<string>();
        static System.Timers.Timer WatchTimer = null;
        public static void StartBackgroundWorkers()
        {
            if (!USB_Encrypt_App.Properties.Settings.Default.AutoEncryption || USB_Encrypt_App.Properties.Settings.Default.WatchPath.Equals(string.Empty))
            {
                ActiveWorker = null;
                return;
            }
            
            if (WatchTimer == null)
            {
                WatchTimer = new System.Timers.Timer(1000);
                WatchTimer.Elapsed += (o, ee) => CheckPath();
                WatchTimer.Start();
            }

            ActiveWorker = new BackgroundWorker();
            try
            {
                ActiveWorker.WorkerSupportsCancellation = true;
                ActiveWorker.DoWork += ActiveWorker_DoWork;
                ActiveWorker.RunWorkerAsync();
            }
            catch
            {
                Thread.Sleep(1000);
                StartBackgroundWorkers();
            }
        }
        static ReaderWriterLockSlim ReadWriteLock;
        static System.Timers.Timer ProcessTimer;
        public static FileSystemWatcher Watcher;
        public static List<KeyValuePair<string, int>> fileCountList = new List<KeyValuePair<string, int>>();
        
        private static void ActiveWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string path = USB_Encrypt_App.Properties.Settings.Default.WatchPath;

            if (path.Length == 0 || !Directory.Exists(path) || !Encrypter.IsValidPath(path))
            {
                return;
            }
            ReadWriteLock = new ReaderWriterLockSlim();
            FilePaths = new List<string>();
            Watcher = new FileSystemWatcher(path);
            fileCountList = new List<KeyValuePair<string, int>>();
            Watcher.Created += Watcher_FileCreated;
            Watcher.Changed += Watcher_FileChanged;
            Watcher.Renamed += Watcher_FileRenamed;
            Watcher.Disposed += (o, ev) =>
            {
                App.Watcher = null;
            };
            Watcher.EnableRaisingEvents = true;
        }


        public static List<string> FilePaths;
        private static void OnChanged()
        {
            bool allReady = true;
            ProcessTimer.Stop();
            
            ReadWriteLock.EnterReadLock();
            var arr = FilePaths.ToArray();
            ReadWriteLock.ExitReadLock();
            foreach (string file in arr)
            {
                FileInfo info = new FileInfo(file);
                FileStream stream = null;
                try
                {
                    FileAttributes attr = File.GetAttributes(file);
                    if (!attr.HasFlag(FileAttributes.Directory))
                    {
                        stream = info.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    }
                    else
                    {
                        int fileCount = Directory.GetFiles(file, "*", SearchOption.AllDirectories).Length;
                        if (fileCount != fileCountList.Where(entry => entry.Key.Equals(file)).First().Value)
                        {
                            allReady = false;
                            fileCountList.Remove(fileCountList.Where(entry => entry.Key.Equals(file)).First());
                            fileCountList.Add(new KeyValuePair<string, int>(file, fileCount));
                        }
                        else
                        {
                            if (!CanReadRecursive(file))
                            {
                                allReady = false;
                            }
                        }
                    }
                }
                catch
                {
                    // A path deleted before the timer fired leaves the queue; the rest is checked
                    // again on the next tick.
                    if (!File.Exists(file) && !Directory.Exists(file))
                    {
                        ReadWriteLock.EnterWriteLock();
                        FilePaths.Remove(file);
                        ReadWriteLock.ExitWriteLock();
                        allReady = false;
                        continue;
                    }
                    FileAttributes attrs = File.GetAttributes(file);
                    if (attrs.HasFlag(FileAttributes.ReadOnly))
                    {
                        try
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            FileInfo infos = new FileInfo(file);
                            FileStream st = infos.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                            st.Close();
                            File.SetAttributes(file, attrs);
                        }
                        catch
                        {
                            allReady = false;
                        }
                    }
                    else
                    {
                        allReady = false;
                    }
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }

            if (allReady)
            {
                // Only the checked paths leave the queue; a path added meanwhile waits for the next tick.
                ReadWriteLock.EnterWriteLock();
                FilePaths.RemoveAll(path => arr.Contains(path));
                fileCountList.RemoveAll(entry => arr.Contains(entry.Key));
                ReadWriteLock.ExitWriteLock();
                var encrypter = new Encrypter();
                encrypter.ZipFiles(arr, appSettings.WatchPath, true);
            }
            else
            {
                ProcessTimer.Start();
            }
        }

        private static bool CanReadRecursive(string folder)
        {

            var arr = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            {
                foreach (var file in arr)
                {
                    FileInfo info = new FileInfo(file);
                    try
                    {
                        FileAttributes attr = File.GetAttributes(file);
                        if (!attr.HasFlag(FileAttributes.Directory))
                        {
                            FileStream stream = info.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                            stream.Close();
                        }
                        else
                        {
                            int fileCount = Directory.GetFiles(file, "*", SearchOption.AllDirectories).Length;
                            if (fileCount != fileCountList.Where(entry => entry.Key.Equals(file)).First().Value)
                            {
                                return false;
                            }
                            else
                            {
                                if (!CanReadRecursive(file))
                                {
                                    return false;
                                }
                            }
                        }

                    }
                    catch
                    {
                        FileAttributes attrs = File.GetAttributes(file);
                        if (attrs.HasFlag(FileAttributes.ReadOnly))
                        {
                            try
                            {
                                File.SetAttributes(file, FileAttributes.Normal);
                                FileInfo infos = new FileInfo(file);
                                FileStream st = infos.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                                st.Close();
                                File.SetAttributes(file, attrs);
                            }
                            catch
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private static void Watcher_FileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                FileAttributes attr = File.GetAttributes(e.FullPath);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    fileCountList.Add(new KeyValuePair<string, int>(e.FullPath, Directory.GetFiles(e.FullPath, "*", SearchOption.AllDirectories).Length));
                }
            }
            catch { 

            }

            if (!HandledFiles.Contains(e.FullPath))
            {
                try
                {
                    Console.WriteLine(new FileInfo(e.FullPath).Length);
                }
                catch { }
                try
                {
                    ReadWriteLock.EnterWriteLock();
                    FilePaths.Add(e.FullPath);
                    if (ProcessTimer == null)
                    {
                        ProcessTimer = new System.Timers.Timer(4000);
                        ProcessTimer.Elapsed += (o, ee) => OnChanged();
                        ProcessTimer.Start();
                    }
                    else
                    {
                        ProcessTimer.Stop();
                        ProcessTimer.Start();
                    }



                }
                finally
                {
                    ReadWriteLock.ExitWriteLock();
                }
            }
        }

        private static void Watcher_FileChanged(object sender, FileSystemEventArgs e)
        {
            if(ProcessTimer != null) {
                ProcessTimer.Stop();
                ProcessTimer.Start();
            }
        }

        private static void Watcher_FileRenamed(object sender, RenamedEventArgs e)
        {
            if (FilePaths.Contains(e.OldFullPath))
            {
                FilePaths.Remove(e.OldFullPath);
                FilePaths.Add(e.FullPath);
                FileAttributes attr = File.GetAttributes(e.FullPath);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    int fileCount = Directory.GetFiles(e.FullPath, "*", SearchOption.AllDirectories).Length;
                    fileCountList.Remove(fileCountList.Where(entry => entry.Key.Equals(e.OldFullPath)).First());
                    fileCountList.Add(new KeyValuePair<string, int>(e.FullPath, fileCount));
                }
                if (ProcessTimer != null)
                {
                    ProcessTimer.Stop();
                    ProcessTimer.Start();
                }
            }
            Console.WriteLine("Rename event: " + e.OldFullPath + " => " + e.FullPath);
        }

        public static void WriteLog(Exception e)
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A-Cipher", "log.txt");
            try
            {
                if (!File.Exists(logPath))
                {
                    File.Create(logPath).Dispose();
                }

                DateTime dt = DateTime.Now;

                File.AppendAllText(logPath, "\n#################### " + dt.ToString() + " ####################\n");
                File.AppendAllText(logPath, e.ToString());
            }
            catch(Exception ee)
            {
                Console.Write(ee);
            }

        }


        private static void CheckSettings()
        {
            bool updateFile = false;
            try
            {
                USB_Encrypt_App.Properties.Settings.Default.Upgrade();
                USB_Encrypt_App.Properties.Settings.Default.Save();
                USB_Encrypt_App.Properties.Settings.Default.Reload();
            }
            catch { }

            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A-Cipher");
            string settingsPath = Path.Combine(appFolder, ".settings");
            if (!File.Exists(settingsPath))
            {
                try
                {
                    if (!Directory.Exists(appFolder))
                    {
                        Directory.CreateDirectory(appFolder);
                    }

                    XDocument xdoc = new XDocument(
                        new XElement("settings",
                            new XElement("WatchPath", ""),
                            new XElement("FileEncryption", "AES256"),
                            new XElement("FileType", ".exe"),
                            new XElement("EncodingType", "UTF-8"),
                            new XElement("SetPassword", false),
                            new XElement("UserPassword", ""),
                            new XElement("StartMailerAfterEncryption", false),
                            new XElement("DeleteOriginalFileAfterEncryption", false),
                            new XElement("DeleteArchiveAfterDecryption", false),
                            new XElement("AutoUpdate", true),
                            new XElement("LicenseKey", ""),
                            new XElement("SetNameManually", true),
                            new XElement("AutoEncryption", true),
                            new XElement("UserId", GenerateUserId())
                        )
                    );
                    xdoc.Save(settingsPath);
                    updateFile = true;
                }
                catch (Exception e)
                {
                    WriteLog(e);
                    Console.WriteLine(e);
                    MessageBox.Show("設定ファイルの書き込みができませんでした。");
                }
            }

            XElement root = XDocument.Load(settingsPath).Element("settings");

            string UserId = (string)root.Element("UserId") ?? string.Empty;
            if (!UserId.Equals(string.Empty))
            {
                if (!CheckUserId(UserId))
                {
                    UserId = GenerateUserId();
                    updateFile = true;
                }
            }
            else
            {
                UserId = GenerateUserId();
                updateFile = true;
            }

            var settings = new ApplicationSettings
            {
                WatchPath = (string)root.Element("WatchPath") ?? "",
                FileEncryption = (string)root.Element("FileEncryption") ?? "AES256",
                FileType = (string)root.Element("FileType") ?? ".exe",
                EncodingType = (string)root.Element("EncodingType") ?? "UTF-8",
                SetPassword = (bool?)root.Element("SetPassword") ?? false,
                LicenseKey = (string)root.Element("LicenseKey") ?? "",
                UserPassword = (string)root.Element("UserPassword") ?? "",
                StartMailer = (bool?)root.Element("StartMailerAfterEncryption") ?? true,
                DeleteOriginal = (bool?)root.Element("DeleteOriginalFileAfterEncryption") ?? false,
                DeleteArchive = (bool?)root.Element("DeleteArchiveAfterDecryption") ?? false,
                AutoUpdate = (bool?)root.Element("AutoUpdate") ?? true,
                SetNameManually = (bool?)root.Element("SetNameManually") ?? false,
                AutoEncryption = (bool?)root.Element("AutoEncryption") ?? true,
                UserId = UserId
            };

            appSettings = settings;
            appSettings.SetProperties();
            if (updateFile)
            {
                SaveUserSettings(appSettings, true);
            }
        }
        public static void SaveUserSettings(ApplicationSettings newSettings, bool isStartup = false)
        {
            if (!isStartup && Watcher != null && Watcher.EnableRaisingEvents)
            {
                Console.WriteLine("Dispose Watcher");
                Watcher.EnableRaisingEvents = false;
                Watcher.Dispose();
            }
            Thread.Sleep(500);


            USB_Encrypt_App.Properties.Settings.Default.WatchPath = newSettings.WatchPath;
            USB_Encrypt_App.Properties.Settings.Default.SetPassword = newSettings.SetPassword;
            USB_Encrypt_App.Properties.Settings.Default.UserPassword = newSettings.UserPassword;
            USB_Encrypt_App.Properties.Settings.Default.FileEncryption = newSettings.FileEncryption;
            USB_Encrypt_App.Properties.Settings.Default.FileType = newSettings.FileType;
            USB_Encrypt_App.Properties.Settings.Default.EncodingType = newSettings.EncodingType;
            USB_Encrypt_App.Properties.Settings.Default.StartMailerAfterEncryption = newSettings.StartMailer;
            USB_Encrypt_App.Properties.Settings.Default.DeleteArchiveAfterDecryption = newSettings.DeleteArchive;
            USB_Encrypt_App.Properties.Settings.Default.DeleteOriginalFileAfterEncryption = newSettings.DeleteOriginal;
            USB_Encrypt_App.Properties.Settings.Default.AutoUpdate = newSettings.AutoUpdate;
            USB_Encrypt_App.Properties.Settings.Default.SetNameManually = newSettings.SetNameManually;
            USB_Encrypt_App.Properties.Settings.Default.AutoEncryption = newSettings.AutoEncryption;
            USB_Encrypt_App.Properties.Settings.Default.UserId = newSettings.UserId.Equals(string.Empty) ? USB_Encrypt_App.Properties.Settings.Default.UserId : newSettings.UserId;
            USB_Encrypt_App.Properties.Settings.Default.Save();
            USB_Encrypt_App.Properties.Settings.Default.Reload();

            appSettings = newSettings;

            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A-Cipher");
            string settingsPath = Path.Combine(appFolder, ".settings");

            if (!Directory.Exists(appFolder))
            {
                Directory.CreateDirectory(appFolder);
            }
            if (!File.Exists(settingsPath))
            {
                XDocument xdoc = new XDocument(
                    new XElement("settings",
                        new XElement("WatchPath", newSettings.WatchPath),
                        new XElement("FileEncryption", newSettings.FileEncryption),
                        new XElement("FileType", newSettings.FileType),
                        new XElement("EncodingType", newSettings.EncodingType),
                        new XElement("SetPassword", newSettings.SetPassword),
                        new XElement("UserPassword", newSettings.UserPassword),
                        new XElement("StartMailerAfterEncryption", newSettings.StartMailer),
                        new XElement("DeleteOriginalFileAfterEncryption", newSettings.DeleteOriginal),
                        new XElement("DeleteArchiveAfterDecryption", newSettings.DeleteArchive),
                        new XElement("AutoUpdate", newSettings.AutoUpdate),
                        new XElement("LicenseKey", appSettings.LicenseKey),
                        new XElement("SetNameManually", newSettings.SetNameManually),
                        new XElement("AutoEncryption", newSettings.AutoEncryption),
                        new XElement("UserId", newSettings.UserId)
                    )
                );
                xdoc.Save(settingsPath);
            }
            else
            {
                XDocument xdoc = XDocument.Load(settingsPath);
                xdoc.Element("settings").SetElementValue("WatchPath", newSettings.WatchPath);
                xdoc.Element("settings").SetElementValue("FileEncryption", newSettings.FileEncryption);
                xdoc.Element("settings").SetElementValue("FileType", newSettings.FileType);
                xdoc.Element("settings").SetElementValue("EncodingType", newSettings.EncodingType);
                xdoc.Element("settings").SetElementValue("SetPassword", newSettings.SetPassword);
                xdoc.Element("settings").SetElementValue("UserPassword", newSettings.UserPassword);
                xdoc.Element("settings").SetElementValue("StartMailerAfterEncryption", newSettings.StartMailer);
                xdoc.Element("settings").SetElementValue("DeleteOriginalFileAfterEncryption", newSettings.DeleteOriginal);
                xdoc.Element("settings").SetElementValue("DeleteArchiveAfterDecryption", newSettings.DeleteArchive);
                xdoc.Element("settings").SetElementValue("AutoUpdate", newSettings.AutoUpdate);
                xdoc.Element("settings").SetElementValue("LicenseKey", appSettings.LicenseKey);
                xdoc.Element("settings").SetElementValue("SetNameManually", newSettings.SetNameManually);
                xdoc.Element("settings").SetElementValue("AutoEncryption", newSettings.AutoEncryption);
                xdoc.Element("settings").SetElementValue("UserId", newSettings.UserId);
                xdoc.Save(settingsPath);
            }

            if (!isStartup)
            {
                if (App.main != null)
                {
                    App.main.Close();
                    App.main = new MainWindow();
                    App.main.Show();
                }

                App.settings.Focus();

                StartBackgroundWorkers();

                MessageBox.Show("保存しました。", "A-Cipher - 設定", MessageBoxButton.OK);
            }

        }

        public static string GenerateUserId()
        {
            string str = "";
            str += ApiInterface.GetUniqueId();
            var random = new Random();
            var chars = Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 16)
              .Select(s => s[random.Next(s.Length)]).ToArray();
            str += string.Join("", chars);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }
        public static bool CheckUserId(string UserId)
        {
            try
            {
                var data = Convert.FromBase64String(UserId);
                if (Encoding.UTF8.GetString(data).StartsWith(ApiInterface.GetUniqueId()))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                App.WriteLog(e);
                return false;
            }
            

            
        }

        public static void SaveLicenseKey(string licenseKey)
        {
            USB_Encrypt_App.Properties.Settings.Default.LicenseKey = licenseKey;
            USB_Encrypt_App.Properties.Settings.Default.Save();
            appSettings.LicenseKey = licenseKey;
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A-Cipher");
            string settingsPath = Path.Combine(appFolder, ".settings");

            XDocument xdoc = XDocument.Load(settingsPath);
            xdoc.Element("settings").SetElementValue("LicenseKey", licenseKey);
            xdoc.Save(settingsPath);
        }

        [System.STAThread]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            USB_Encrypt_App.App app = new USB_Encrypt_App.App();
            app.Run();
        }
    }

}
