/*
 * Fixed display-name/value pairs for the settings choices: encryption types, output file types
 * (one list also offering .zip), and text encodings by name.
 */
using System.Collections.Generic;
using System.Text;

namespace USB_Encrypt_App
{
    public static class SettingResources
    {
        public static readonly KeyValuePair<string, string>[] EncryptionTypeList = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("ZipCrypto", "ZIP"),
            new KeyValuePair<string, string>("AES-256", "AES256")
        };
        public static readonly KeyValuePair<string, string>[] FileTypeList = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>(".exeファイル", ".exe"),
            new KeyValuePair<string, string>(".exファイル", ".ex")
        };
        /// <summary>
        /// Same entries as FileTypeList, plus a .zip choice.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] FileTypeListZip = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>(".exeファイル", ".exe"),
            new KeyValuePair<string, string>(".exファイル", ".ex"),
            new KeyValuePair<string, string>(".zipファイル", ".zip")
        };
        /// <summary>
        /// Code page 932 is the Windows Japanese Shift-JIS code page; on .NET Core,
        /// GetEncoding(932) throws unless the code-pages encoding provider is registered first.
        /// </summary>
        public static readonly Dictionary<string, Encoding> EncodingList = new Dictionary<string, Encoding>
        {
            { "UTF-8", Encoding.GetEncoding("UTF-8") },
            { "Shift-JIS", Encoding.GetEncoding(932) }
        };
    }
}
