using System;
using LorriRa;

namespace SyncNow
{
    /// <summary>
    /// Saves the settings given as arguments (PosID, Token, ServerURL, input folder) to the
    /// registry, then checks the connection and syncs the input folder once.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ProcessorHelper.SetSettings(new PollingSettings() { PosID = args[0], Token = args[1], ServerURL = args[2], InputDocumentsFolder = args[3] });
            var pollingProcessor = new PollingProcessor();
            pollingProcessor.Start();
            Console.WriteLine("Can connect to server: " + pollingProcessor.CanConnectToServer().Result);
            Console.WriteLine("Sync: " + pollingProcessor.Sync());
            pollingProcessor.Stop();
        }
    }
}
