/*
 * Holds one snapshot of the user's preferences. Each property initializer reads
 * Properties.Settings.Default when an instance is constructed, so new ApplicationSettings() always
 * reflects the currently stored values. FileEncryption, FileType, EncodingType and LicenseKey fall
 * back to fixed values when the stored value is null, while WatchPath, UserPassword and UserId
 * carry whatever the store holds, including null. SetProperties writes all fourteen properties
 * back to the store and then saves it, so a caller can change a snapshot freely and persist it in
 * a single call.
 */
namespace USB_Encrypt_App
{
    /// <summary>
    /// ユーザー環境設定クラス
    /// </summary>
    public class ApplicationSettings
    {
        /// <summary>
        /// 監視パス
        /// </summary>
        public string WatchPath { get; set; } = Properties.Settings.Default.WatchPath;

        /// <summary>
        /// 自動暗号化フラグ
        /// </summary>
        public bool AutoEncryption { get; set; } = Properties.Settings.Default.AutoEncryption;

        /// <summary>
        /// 自動更新フラグ
        /// </summary>
        public bool AutoUpdate { get; set; } = Properties.Settings.Default.AutoUpdate;

        /// <summary>
        /// 復号時アーカイブ削除フラグ
        /// </summary>
        public bool DeleteArchive { get; set; } = Properties.Settings.Default.DeleteArchiveAfterDecryption;

        /// <summary>
        /// 暗号化後オリジナル削除フラグ
        /// </summary>
        public bool DeleteOriginal { get; set; } = Properties.Settings.Default.DeleteOriginalFileAfterEncryption;

        /// <summary>
        /// ファイル暗号種別
        /// </summary>
        public string FileEncryption { get; set; } = Properties.Settings.Default.FileEncryption ?? "AES256";

        /// <summary>
        /// ファイル形式
        /// </summary>
        public string FileType { get; set; } = Properties.Settings.Default.FileType ?? ".exe";

        /// <summary>
        /// 文字エンコード
        /// </summary>
        public string EncodingType { get; set; } = Properties.Settings.Default.EncodingType ?? "UTF-8";

        /// <summary>
        /// ライセンスキーコード
        /// </summary>
        public string LicenseKey { get; set; } = Properties.Settings.Default.LicenseKey ?? "";

        /// <summary>
        /// 暗号化後メーラー起動フラグ
        /// </summary>
        public bool StartMailer { get; set; } = Properties.Settings.Default.StartMailerAfterEncryption;

        /// <summary>
        /// 暗号化時ファイル名手入力フラグ
        /// </summary>
        public bool SetNameManually { get; set; } = Properties.Settings.Default.SetNameManually;

        /// <summary>
        /// 暗号化時パスワード入力フラグ
        /// </summary>
        public bool SetPassword { get; set; } = Properties.Settings.Default.SetPassword;

        /// <summary>
        /// ユーザーパスワード
        /// </summary>
        public string UserPassword { get; set; } = Properties.Settings.Default.UserPassword;

        /// <summary>
        /// ユーザー識別子
        /// </summary>
        public string UserId { get; set; } = Properties.Settings.Default.UserId;

        /// <summary>
        /// アプリケーション設定保存メソッド
        /// </summary>
        public void SetProperties()
        {
            // Some store names differ from the property names: DeleteArchive maps to
            // DeleteArchiveAfterDecryption, DeleteOriginal to DeleteOriginalFileAfterEncryption
            // and StartMailer to StartMailerAfterEncryption. Renaming a property must keep both
            // the initializer and this mapping in step.
            Properties.Settings.Default.AutoEncryption = AutoEncryption;
            Properties.Settings.Default.AutoUpdate = AutoUpdate;
            Properties.Settings.Default.DeleteArchiveAfterDecryption = DeleteArchive;
            Properties.Settings.Default.DeleteOriginalFileAfterEncryption = DeleteOriginal;
            Properties.Settings.Default.FileEncryption = FileEncryption;
            Properties.Settings.Default.FileType = FileType;
            Properties.Settings.Default.EncodingType = EncodingType;
            Properties.Settings.Default.LicenseKey = LicenseKey;
            Properties.Settings.Default.StartMailerAfterEncryption = StartMailer;
            Properties.Settings.Default.SetNameManually = SetNameManually;
            Properties.Settings.Default.SetPassword = SetPassword;
            Properties.Settings.Default.UserPassword = UserPassword;
            Properties.Settings.Default.WatchPath = WatchPath;
            Properties.Settings.Default.UserId = UserId;
            // Without Save, the assignments above change only the in-memory store for this process
            // and are lost at exit.
            Properties.Settings.Default.Save();
        }
    }
}
