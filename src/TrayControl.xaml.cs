/*
 * Runs the app's notification-area icon and its right-click menu, from which the user opens the
 * main, settings and license windows, pauses monitoring for a minute, or exits. The menu's items
 * are picked once in OnInitialized from App.IsActive: a licensed run gets pause, open, settings
 * and exit, otherwise only license entry and exit. The open handlers share App's static flags
 * (WindowShown, SettingsShown, LicenseShown) so a second click only focuses a window or does
 * nothing; this class only ever sets those flags to true. Pausing disposes App.Watcher and starts
 * a one-minute timer that calls App.StartBackgroundWorkers, with a balloon message at each end.
 * Closing the window hides and disposes the icon and clears App.TrayControlActive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.IO;


namespace USB_Encrypt_App
{
    /// <summary>
    /// TrayControl.xaml の相互作用ロジック
    /// </summary>
    public partial class TrayControl : Window
    {
        /// <summary>
        /// タスクトレイアイコン
        /// </summary>
        public NotifyIcon notifyIcon;
        /// <summary>
        /// Windows Forms menu, not WPF, because NotifyIcon.ContextMenu takes this type.
        /// </summary>
        private ContextMenu contextMenu;
        private MenuItem menuItemOpen;
        private MenuItem menuItemSettings;
        private MenuItem menuItemExit;
        private MenuItem menuItemPause;  // 監視を一時停止する項目
        private MenuItem menuSeparator;  // 一時停止するメニューが表示のとき区切り線を表示する
        private MenuItem menuItemLicense; // ライセンスウィンドウを開く
        /// <summary>
        /// タスクトレイアイコンのハンドルを保管する
        /// タスクトレイアイコンのハンドルをアイコンファイルから複数回読み込むと、hicon:invalid handleエラーがでてアイコンが表示されなくなる
        /// </summary>
        private Dictionary<string, Icon> IconHandles;

        /// <summary>
        /// Static, so one instance is shared by every TrayControl; OpenLicenseInput swaps in a new
        /// window each time it opens one.
        /// </summary>
        private static EnterLicense license = new EnterLicense();

        /// <summary>
        /// TrayWindowのコンストラクタ
        /// </summary>
        public TrayControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The tray icon and menu are built here rather than in the constructor, and
        /// base.OnInitialized runs only after they exist.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            // タスクトレイアイコンの表示設定
            this.contextMenu = new ContextMenu();
            this.notifyIcon = new NotifyIcon();
            this.menuItemOpen = new MenuItem() { Text = "開く" };
            this.menuItemOpen.Click += new System.EventHandler(this.OpenMainWindow);
            this.menuItemSettings = new MenuItem() { Text = "設定" };
            this.menuItemSettings.Click += new System.EventHandler(this.OpenSettings);
            this.menuItemExit = new MenuItem() { Text = "A-Cipherを終了する" };
            this.menuItemExit.Click += new System.EventHandler(this.ExitApplication);
            this.menuItemPause = new MenuItem() { Text = "検知を一時停止する" };
            this.menuItemPause.Click += new System.EventHandler(this.StopAutoEncryption);
            // The pause item and its separator start hidden; SetDisplayedItems shows them just
            // before each popup when a watcher exists.
            this.menuItemPause.Visible = false;
            this.menuSeparator = new MenuItem("-");
            this.menuSeparator.Visible = false;

            this.menuItemLicense = new MenuItem() { Text = "ライセンス入力" };
            this.menuItemLicense.Click += new System.EventHandler(this.OpenLicenseInput);

            // ライセンスが有効かによって表示するコンテキストメニュー項目を変える
            if (App.IsActive)
            {
                // Licensed layout: double-click opens the main window, and the Popup hook
                // refreshes the pause item's visibility each time the menu opens.
                this.contextMenu.MenuItems.AddRange(new MenuItem[] { this.menuItemPause, this.menuSeparator, this.menuItemOpen, this.menuItemSettings, this.menuItemExit });
                this.notifyIcon.DoubleClick += new System.EventHandler(this.OpenMainWindow);
                this.contextMenu.Popup += new System.EventHandler(this.SetDisplayedItems);
            }
            else
            {
                // Unlicensed layout has no Popup hook, so the hidden pause item and separator are
                // never added or shown.
                this.contextMenu.MenuItems.AddRange(new MenuItem[] { this.menuItemLicense, this.menuItemExit });
                this.notifyIcon.DoubleClick += new System.EventHandler(this.OpenLicenseInput);
            }

            // タスクトレイアイコンに設定画面表示用のコンテキストメニューを設定
            this.notifyIcon.ContextMenu = this.contextMenu;

            // アイコンファイルをハンドルに代入
            this.IconHandles = new Dictionary<string, Icon> { { "KeyIcon", new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.ico")) } };
            // key.ico is read from the executable's folder, whatever the working directory.
            this.notifyIcon.Icon = this.IconHandles["KeyIcon"];

            // タスクトレイアイコンを表示
            this.notifyIcon.Visible = true;

            base.OnInitialized(e);
            // Marks the tray as running only once the icon is visible and base initialization has
            // finished.
            App.TrayControlActive = true;
        }


        // コンテキストメニュー項目の表示
        private void SetDisplayedItems(object sender, EventArgs e)
        {
            // With no watcher there is nothing to pause, so StopAutoEncryption can only be reached
            // while App.Watcher is set.
            if (App.Watcher == null)
            {
                this.menuItemPause.Visible = false;
                this.menuSeparator.Visible = false;
                return;
            }

            this.menuItemPause.Visible = true;
            this.menuSeparator.Visible = true;
        }

        // メインウィンドウを開く
        private void OpenMainWindow(object sender, EventArgs e)
        {
            // First call creates and shows the window and sets the flag; every later call only
            // focuses the existing App.main.
            if (!App.WindowShown)
            {
                App.main = new MainWindow();
                App.main.Show();
                App.main.Focus();
                App.WindowShown = true;
                return;
            }

            App.main.Focus();
        }

        private void OpenLicenseInput(object sender, EventArgs e)
        {
            // While the flag is set, a click does nothing, not even focusing the open license
            // window.
            if (!App.LicenseShown)
            {
                license = new EnterLicense();
                license.Show();
                license.Focus();
                App.LicenseShown = true;
            }
        }

        // 設定ウィンドウを開く
        private void OpenSettings(object sender, EventArgs e)
        {
            if (!App.SettingsShown)
            {
                // The false argument is passed to AppSettings as given; like the license window, a
                // second click is ignored rather than focusing it.
                App.settings = new AppSettings(false);
                App.settings.Show();
                App.settings.Focus();
                App.SettingsShown = true;
            }
        }

        // アプリケーションを終了する
        private void ExitApplication(object sender, EventArgs e)
        {
            // Exits only on Yes; No leaves the app and the tray icon untouched.
            MessageBoxResult result = System.Windows.MessageBox.Show("A-Cipherを終了します。\n自動暗号化サービスが利用できなくなりますが、よろしいでしょうか？", "A-Cipher - 終了", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The icon is hidden before Environment.Exit so it does not linger in the tray,
                // since OnClosed does not run on this path.
                this.notifyIcon.Visible = false;
                Environment.Exit(0);
            }
        }

        // 監視を一時的に停止する
        private void StopAutoEncryption(object sender, EventArgs e)
        {
            // Stops monitoring at once; the timer below is the only thing that restarts it.
            App.Watcher.Dispose();

            // 1000 * 60 = 60000 ms, so monitoring resumes one minute after the click.
            System.Timers.Timer watcherBreak = new System.Timers.Timer(1000 * 60);
            // AutoReset is left at true, so the handler disposes the timer itself to keep it from
            // firing again every minute.
            watcherBreak.Elapsed += (object o, System.Timers.ElapsedEventArgs ev) => {
                this.ShowNotification("A-Cipher - 一時停止", "自動暗号化の検知を再開しました。");
                App.StartBackgroundWorkers();
                watcherBreak.Dispose();
            };
            watcherBreak.Start();
            this.ShowNotification("A-Cipher - 一時停止", "自動暗号化の検知を一時的に停止しています。\n1分後検知を再開します。");
        }

        /// <summary>
        /// Shows a one-off balloon through its own temporary NotifyIcon, leaving the main tray icon
        /// and its menu untouched.
        /// </summary>
        private void ShowNotification(string title, string message)
        {
            // Elapsed from System.Timers.Timer fires on a thread-pool thread, so the NotifyIcon is
            // created on the window's UI thread through the Dispatcher.
            this.Dispatcher.Invoke(() =>
            {
                NotifyIcon notify = new NotifyIcon()
                {
                    Visible = true,
                    Icon = System.Drawing.SystemIcons.Information,
                    BalloonTipText = message,
                    BalloonTipTitle = title,
                };
                // 3000 ms is only the requested display time; the close, click or balloon-click
                // handlers below remove the extra icon.
                notify.ShowBalloonTip(3000);
                // Each of the three handlers hides and disposes the temporary icon, so the first
                // of these events to fire removes it.
                notify.BalloonTipClicked += (object obj, EventArgs arg) =>
                {
                    NotifyIcon self = (NotifyIcon)obj;
                    self.Visible = false;
                    self.Dispose();
                };
                notify.Click += (object obj, EventArgs arg) =>
                {
                    NotifyIcon self = (NotifyIcon)obj;
                    self.Visible = false;
                    self.Dispose();
                };
                notify.BalloonTipClosed += (object obj, EventArgs arg) =>
                {
                    NotifyIcon self = (NotifyIcon)obj;
                    self.Visible = false;
                    self.Dispose();
                };
            });
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.notifyIcon.Visible = false;
            // Disposing removes the tray icon; after this the class's menu handlers can no longer
            // be reached.
            this.notifyIcon.Dispose();
            App.TrayControlActive = false;
        }
    }
}
