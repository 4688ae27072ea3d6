using System.ServiceProcess;
using LorriRa;

namespace BellaVik
{
    class PollingService : ServiceBase
    {
        PollingProcessor pollingProcessor;

        public PollingService()
        {
            ServiceName = "Meldelix " + GlobalSettings.appName;
        }

        protected override void OnStart(string[] args)
        {
            // A new processor is created on every start, and OnStop stops the one the latest
            // OnStart created.
            pollingProcessor = new PollingProcessor();
            pollingProcessor.Start();
        }

        protected override void OnStop()
        {
            pollingProcessor.Stop();
        }
    }
}
