using Microsoft.Win32;
using Serilog;

namespace LorriRa
{
    /// <summary>
    /// Values loaded from and saved to the current user's registry key by ProcessorHelper.
    /// </summary>
    public class PollingSettings
    {
        public string PosID { get; set; }
        public string Token { get; set; }
        public string ServerURL { get; set; }
        public string InputDocumentsFolder { get; set; }
    }
}
