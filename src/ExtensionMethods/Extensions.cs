/*
 * Extension that reports whether a DriveInfo's Name parses as an absolute URI flagged as UNC; a
 * name that fails to parse returns false instead of throwing.
 */
using System.IO;

namespace ExtensionMethods
{
    /// <summary>
    /// 汎用メソッド用クラス
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// ドライブがネットワークパスまたはUNCパスかどうかのチェック
        /// </summary>
        /// <param name="info">DriveInfoオブジェクト</param>
        /// <returns>ネットワークパスまたはUNCパスであれば「True」、そうでない場合は「False」</returns>
        public static bool IsUncDrive(this DriveInfo info)
        {
            System.Uri locationUri;
            if (!System.Uri.TryCreate(info.Name, System.UriKind.Absolute, out locationUri))
            {
                return false;
            }
            else
            {
                return locationUri.IsUnc;
            }
        }
    }
}
