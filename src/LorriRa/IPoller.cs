using System.Collections.Generic;
using System.Net.Http;
using Serilog;

namespace LorriRa
{
    /// <summary>
    /// A poller is configured with client, URL and credentials before each Run.
    /// </summary>
    interface IPoller
    {
        void Configure(HttpClient httpClient, string serverURL, string id, string token);

        /// <summary>
        /// Returns true only when every file was uploaded.
        /// </summary>
        bool Run(List<string> files);
    }
}
