// Stand-in for a SelfExtractorSaveOptions with a DeleteArchive flag, which the served DotNetZip
// (1.16.0) lacks. It adds that one property to the library's options; Encrypter and ProgressWindow
// bind to this class by name. The library's self-extractor cannot delete itself after extracting,
// so the flag is carried, not acted on.
namespace USB_Encrypt_App
{
    public class SelfExtractorSaveOptions : Ionic.Zip.SelfExtractorSaveOptions
    {
        public bool DeleteArchive { get; set; }
    }
}
