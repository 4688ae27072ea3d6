using System.IO;
using System.ServiceProcess;
using Serilog;
using LorriRa;

namespace BellaVik
{
    static class Program
    {
        /// <summary>
        /// The log goes to a subfolder, since every top-level file of the input folder is uploaded.
        /// </summary>
        static void Main()
        {
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(ProcessorHelper.GetInputDocumentsPath(), "Logs", "service.log"))
                .CreateLogger();
            ServiceBase.Run(new PollingService());
        }
    }
}
