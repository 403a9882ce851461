/*
 * Talks to a remote license service over HTTP to check for updates and to activate, update, check
 * and revoke a license. The base path, the current license key and the user id are kept in shared
 * static state. Every public call first runs SetPath, which may replace the base path from a file
 * next to the executable. Each call then builds a request carrying the key, the user id from
 * App.appSettings and a machine description made once by GetMachineInfo. Successful replies are
 * parsed from JSON into ApiResponse, and when the connection fails most calls fall back to
 * LicenseKeyLogic.CheckLocal so the license can still be judged offline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using USB_Encrypt_App.Classes;

namespace USB_Encrypt_App
{
    internal class ApiInterface
    {
        /// <summary>
        /// Base address that every endpoint name is appended to; SetPath may overwrite it, so
        /// requests read it only after SetPath has run.
        /// </summary>
        private static string ApiPath = "https://license-server.example/api/A-Cipher/";
        private static string CheckUrl = "https://license-server.example/api/A-Cipher/checkUpdate";
        /// <summary>
        /// Initialised from App.appSettings when the class is first used; each license call
        /// re-reads UserId so later changes to the settings are picked up.
        /// </summary>
        static string LicenseNumber { get; set; } = App.appSettings.UserId;
        /// <summary>
        /// Computed once per process, so the date inside it is the time the class was first used,
        /// not the time of each request.
        /// </summary>
        static string ClientInfo { get; } = GetMachineInfo();
        /// <summary>
        /// Key sent with update, check and revoke calls; ActivateLicense and UpdateLicense replace
        /// it on success, and CheckLicense clears it when the server rejects it.
        /// </summary>
        static string LicenseKey { get; set; } = App.appSettings.LicenseKey;

        /// <summary>
        /// Reads a base address from AdditionalSettings.conf beside the executable and rebuilds
        /// both URLs from it, so file text T gives T followed by the same API path segments, used
        /// exactly as read with no trimming. Everything up to the first await runs synchronously,
        /// so the URLs are already replaced when a caller continues after SetPath().
        /// </summary>
        static async void SetPath()
        {
            string strExePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string strFolderPath = System.IO.Path.GetDirectoryName(strExePath);
            string strFileName = "AdditionalSettings.conf";
            string configFilePath = System.IO.Path.Combine(strFolderPath, strFileName);
            // Without the file the compiled-in addresses stay and no probe request is made.
            if (!System.IO.File.Exists(configFilePath)) return;
            string path = System.IO.File.ReadAllText(configFilePath);
            ApiPath = path + "/api/A-Cipher/";
            CheckUrl = path + "/api/A-Cipher/checkUpdate";

            // Sends the app version to the update endpoint as a reachability probe; only a
            // connection failure leads to any action here.
            using (var client = new HttpClient())
            {
                var uriBuilder = new UriBuilder(CheckUrl);
                System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["version"] = App.AppVersion.ToString();
                uriBuilder.Query = query.ToString();
                string url = uriBuilder.ToString();

                // APIにリクエストを送信
                try
                {
                    var response = await client.GetAsync(url);
                    Console.WriteLine("aaa");
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    MessageBox.Show("デバッグサーバーに接続できませんでした。A-Cipherを終了します。", "A-Cipher");

                    // A connection failure against the configured server ends the whole process
                    // with exit code 1 once the modal message box is closed.
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Returns true only when the server answers with a success status and a body of exactly
        /// "true"; any other body, a failure status or a connection error gives false.
        /// </summary>
        public static async Task<bool> CheckForUpdates()
        {
            SetPath();
            using (var client = new HttpClient())
            {
                var uriBuilder = new UriBuilder(CheckUrl);
                // ParseQueryString keeps any query already in CheckUrl and adds or replaces the
                // version parameter, which is then encoded back into the address.
                System.Collections.Specialized.NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["version"] = App.AppVersion.ToString();
                uriBuilder.Query = query.ToString();
                string url = uriBuilder.ToString();

                // APIにリクエストを送信

                try
                {
                    var response = await client.GetAsync(url);
                    return response.IsSuccessStatusCode &&
                           await response.Content.ReadAsStringAsync() == "true";
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    Trace.WriteLine("Could not connect to API.");
                    Trace.WriteLine(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Posts the given key with the user id and machine info as a form; on success the JSON
        /// body becomes the result, IsActive is forced to true and the key becomes the shared
        /// LicenseKey used by later calls.
        /// </summary>
        public static async Task<ApiResponse> ActivateLicense(string licenseKey)
        {
            SetPath();
            LicenseNumber = App.appSettings.UserId;
            using (var client = new HttpClient())
            {
                ApiResponse response = new ApiResponse();
                var parameters = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("license_key", licenseKey),
                    new KeyValuePair<string, string>("license_number", LicenseNumber),
                    new KeyValuePair<string, string>("client_info", ClientInfo)
                };
                var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiPath}activateLicense")
                {
                    Content = new FormUrlEncodedContent(parameters)
                };

                // APIにリクエストを送信

                try
                {
                    var responseBody = await client.SendAsync(request);
                    if (responseBody.IsSuccessStatusCode)
                    {
                        var value = await responseBody.Content.ReadAsStringAsync();
                        Trace.WriteLine(value);
                        response = Json.Net.JsonNet.Deserialize<ApiResponse>(value);
                        response.IsActive = true;
                        LicenseKey = licenseKey;
                    }
                    else
                    {
                        // On a failure status the raw body is passed back as the error text and no
                        // shared state changes.
                        response.ErrorMessage = await responseBody.Content.ReadAsStringAsync();
                        response.IsActive = false;
                    }
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    Trace.WriteLine("Could not connect to API.");
                    Trace.WriteLine(ex);
                    // When the server can't be reached, the local check of the given key decides
                    // IsActive, and the key is not stored.
                    response.IsActive = LicenseKeyLogic.CheckLocal(licenseKey);
                }

                return response;
            }
        }

        /// <summary>
        /// Swaps the stored key for licenseKeyNew on the server. isUpdate only affects the offline
        /// case: true reports inactive with the error "no connection", while false falls back to
        /// the local check of the new key.
        /// </summary>
        public static async Task<ApiResponse> UpdateLicense(string licenseKeyNew, bool isUpdate = false)
        {
            SetPath();
            LicenseNumber = App.appSettings.UserId;
            using (var client = new HttpClient())
            {
                ApiResponse response = new ApiResponse();
                var parameters = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("license_key_new", licenseKeyNew),
                    new KeyValuePair<string, string>("license_key", LicenseKey),
                    new KeyValuePair<string, string>("license_number", LicenseNumber),
                    new KeyValuePair<string, string>("client_info", ClientInfo)
                };
                var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiPath}updateLicense")
                {
                    Content = new FormUrlEncodedContent(parameters)
                };

                // APIにリクエストを送信

                try
                {
                    var responseBody = await client.SendAsync(request);
                    if (responseBody.IsSuccessStatusCode)
                    {
                        var value = await responseBody.Content.ReadAsStringAsync();
                        Trace.WriteLine(value);
                        response = Json.Net.JsonNet.Deserialize<ApiResponse>(value);
                        // On success IsActive is whatever the JSON carried, unlike
                        // ActivateLicense, which forces it to true; the expiry goes to App and the
                        // new key is stored and saved.
                        App.ExpireDate = response.ExpireDate;
                        LicenseKey = licenseKeyNew;

                        App.SaveLicenseKey(LicenseKey);
                        return response;
                    }
                    else
                    {
                        response.ErrorMessage = await responseBody.Content.ReadAsStringAsync();
                        // The failure body is kept on App.license.LicenseErrorMessage as well as
                        // in the returned result.
                        App.license.LicenseErrorMessage = await responseBody.Content.ReadAsStringAsync();
                    }
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    Trace.WriteLine("Could not connect to API.");
                    Trace.WriteLine(ex);
                    response.IsActive = isUpdate ? false : LicenseKeyLogic.CheckLocal(licenseKeyNew);
                    if (isUpdate)
                    {
                        response.ErrorMessage = "no connection";
                    }
                    return response;
                }
                // Only a failure status reaches this point; it always reports inactive.
                response.IsActive = false;
                return response;
            }
        }

        /// <summary>
        /// Asks the server whether the stored key is valid for this user and machine. A success
        /// parses the JSON and forces the license active. A 404 is treated like a lost connection
        /// and stays active with a placeholder expiry text. Any other failure status clears the key
        /// in memory and in Properties.Settings and reports it inactive.
        /// </summary>
        public static async Task<ApiResponse> CheckLicense()
        {
            SetPath();
            LicenseNumber = App.appSettings.UserId;
            using (var client = new HttpClient())
            {
                ApiResponse response = new ApiResponse();
                // API エンドポイントの URL
                try
                {
                    var url = $"{ApiPath}checkLicense?license_key={LicenseKey}&license_number={LicenseNumber}&client_info={ClientInfo}";
                    var responseBody = await client.GetAsync(url);
                    if (responseBody.IsSuccessStatusCode)
                    {
                        var value = await responseBody.Content.ReadAsStringAsync();
                        Trace.WriteLine(value);
                        response = Json.Net.JsonNet.Deserialize<ApiResponse>(value);

                        response.IsActive = true;
                    }
                    else if (responseBody.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        Trace.WriteLine("Could not connect to API.");
                        response = new ApiResponse();
                        // A fixed text takes the place of a date so the caller can show that the
                        // server was not reached.
                        response.ExpireDate = "接続不可";
                        response.IsActive = true;
                    }
                    else
                    {
                        LicenseKey = string.Empty;
                        Properties.Settings.Default.LicenseKey = string.Empty;
                        Properties.Settings.Default.Save();
                        response.IsActive = false;
                    }
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    Trace.WriteLine("Could not connect to API.");
                    Trace.WriteLine(ex);
                    response = new ApiResponse();
                    response.ExpireDate = "接続不可";
                    // Offline, the local check of the stored key decides, with the same
                    // placeholder expiry text as the 404 branch.
                    response.IsActive = LicenseKeyLogic.CheckLocal(LicenseKey);
                }
                return response;
            }
        }

        /// <summary>
        /// Returns true only on a success status, without reading the body, and a connection error
        /// gives false; shared state is left unchanged either way.
        /// </summary>
        public static async Task<bool> RevokeLicense()
        {
            SetPath();
            LicenseNumber = App.appSettings.UserId;
            using (var client = new HttpClient())
            {
                ApiResponse response = new ApiResponse();
                var parameters = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("license_key", LicenseKey),
                    new KeyValuePair<string, string>("license_number", LicenseNumber),
                    new KeyValuePair<string, string>("client_info", ClientInfo)
                };
                var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiPath}revokeLicense")
                {
                    Content = new FormUrlEncodedContent(parameters)
                };

                // APIにリクエストを送信

                try
                {
                    var responseBody = await client.SendAsync(request);
                    return responseBody.IsSuccessStatusCode;
                }
                catch (HttpRequestException ex)
                {
                    App.WriteLog(ex);
                    Trace.WriteLine("Could not connect to API.");
                    Trace.WriteLine(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the processorID of the first processor instance WMI lists, or an empty string
        /// when it lists none; later instances are never read.
        /// </summary>
        public static string GetUniqueId()
        {
            #region Get Processor Id

            string cpuInfo = string.Empty;
            var mc = new ManagementClass("win32_processor");
            var moc = mc.GetInstances();

            foreach (var o in moc)
            {
                if (cpuInfo != string.Empty) continue;
                var mo = (ManagementBaseObject) o;
                cpuInfo = mo.Properties["processorID"].Value.ToString();
                break;
            }

            #endregion

            return cpuInfo;
        }

        /// <summary>
        /// Builds one line of "date|user|OS", for example the local time in the current culture's
        /// format, then the Windows account name, then the OS caption. A failed or empty WMI query
        /// gives "Unknown" for the OS part instead of throwing.
        /// </summary>
        public static string GetMachineInfo()
        {
            string osVersion = "";
            string loginUser = "";
            string date = "";
            try
            {
                object obj = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                osVersion = obj != null ? obj.ToString() : "Unknown";
            }
            catch
            {
                osVersion = "Unknown";
            }
            loginUser = WindowsIdentity.GetCurrent().Name;
            date = DateTime.Now.ToString();

            return date + "|" + loginUser + "|" + osVersion;
        }
    }
}
