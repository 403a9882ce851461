/*
 * Holds the license server's JSON reply plus IsActive and ErrorMessage, which ApiInterface sets
 * itself, either after deserialising or by hand when the server gives no usable reply.
 */
namespace USB_Encrypt_App
{
    class ApiResponse
    {
        public string ExpireDate { get; set; }
        public int LicenseCurrent { get; set; }
        public int LicenseOpen { get; set; }
        public bool IsActive { get; set; }

        public int AddInt01 { get; set; }
        public int AddInt02 { get; set; }
        public int AddInt03 { get; set; }
        public int AddInt04 { get; set; }
        public int AddInt05 { get; set; }
        public string AddString01 { get; set; } = "";
        public string AddString02 { get; set; } = "";
        public string AddString03 { get; set; } = "";
        public string AddString04 { get; set; } = "";
        public string AddString05 { get; set; } = "";
        public bool AddBoolean01 { get; set; }
        public bool AddBoolean02 { get; set; }
        public bool AddBoolean03 { get; set; }
        public bool AddBoolean04 { get; set; }
        public bool AddBoolean05 { get; set; }
        /// <summary>
        /// Starts empty, so callers get a string even when no error was set.
        /// </summary>
        public string ErrorMessage { get; set; } = "";

        /// <summary>
        /// Formats LicenseCurrent over the sum of both counts; for example, LicenseCurrent 3 and
        /// LicenseOpen 2 give "3/5".
        /// </summary>
        public string GetLicenseMax()
        {
            return $"{LicenseCurrent}/{LicenseOpen + LicenseCurrent}";
        }

    }
}
