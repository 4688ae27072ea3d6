using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Serilog;
using BellaVik;

namespace LorriRa
{
    /// <summary>
    /// Every caller gets a SpeedLinePoller; the type and HttpClient arguments are not used here.
    /// </summary>
    internal static class PollerFactory
    {
        internal static IPoller CreatePoller(Type pollerType, HttpClient httpClient)
        {
            return new Pollers.SpeedLinePoller();
        }
    }

    /// <summary>
    /// Poll events from service and process them
    /// </summary>
    public class PollingProcessor
    {
        /// <summary>
        /// One hour in milliseconds (60 * 60 * 1000 = 3600000), used both as the first delay and
        /// the period.
        /// </summary>
        const int timerPeriod = 3600000;
        HttpClient httpClient = null;
        IPoller poller = null;
        TimerCallback timerCallback;
        Timer timer;
        public PollingSettings pollingSettings = null;
        /// <summary>
        /// Static, so every PollingProcessor instance in the process shares one lock and syncs
        /// never overlap, timer or manual.
        /// </summary>
        static readonly object locker = new object(); // объект для блокировки

        public PollingProcessor()
        {
        }

        /// <summary>
        /// Start monitoring, called when service be started
        /// </summary>
        public void Start()
        {
            httpClient = new HttpClient();
            pollingSettings = ProcessorHelper.GetSettings();
            poller = PollerFactory.CreatePoller(typeof(Pollers.SpeedLinePoller), httpClient);
            timerCallback = new TimerCallback(ProcessOnTimer);
            // The first timer sync runs an hour after Start, not at once; Sync can be called for
            // an immediate run.
            timer = new Timer(timerCallback, null, timerPeriod, timerPeriod);
        }

        /// <summary>
        /// Stop monitoring, called when service be stopped
        /// </summary>
        public void Stop()
        {
            // Taking the sync lock waits for a running sync to end before the poller and HttpClient
            // are released.
            lock (locker)
            {
                timer?.Dispose();
                timer = null;
                poller = null;
                pollingSettings = null;
                httpClient?.Dispose();
                httpClient = null;
            }
        }

        /// <summary>
        /// Needs Start to have run first, since pollingSettings and httpClient are null before it
        /// and after Stop.
        /// </summary>
        public async Task<bool> CanConnectToServer()
        {
            var data = new Dictionary<string, string>
            {
                { "id", pollingSettings.PosID },
                { "token", pollingSettings.Token }
            };
            var content = new FormUrlEncodedContent(data);

            HttpResponseMessage response = null;
            try
            {
                response = await httpClient.PostAsync($"{pollingSettings.ServerURL}/polling/validate", content);
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Failed sending Post request");
                return false;
            }

            string res;
            try
            {
                dynamic answer = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                res = answer.success;
            }
            catch(Exception ex)
            {
                // An empty, "null" or non-JSON body reports as a rejected connection.
                Log.Error(ex, "Failed reading json answer");
                return false;
            }
            // When "success" is missing or not "true"/"false", TryParse leaves result false, so a
            // parse failure reports as a rejected connection.
            if(!Boolean.TryParse(res, out bool result))
            {
                Log.Error("Failed parsing json result");
            }
            return result;
        }
        
        /// <summary>
        /// Run transfer documents to the servers
        /// </summary>
        public bool Sync()
        {
            return SyncFiles();
        }

        /// <summary>
        /// Called by timer
        /// </summary>
        void ProcessOnTimer(Object obj)
        {
            SyncFiles();
        }

        /// <summary>
        /// Returns true only when the folder is empty or every file was both uploaded and moved; a
        /// missing folder returns false.
        /// </summary>
        bool SyncFiles()
        {
            bool wasUploadAllFiles = false;
            lock (locker)
            {
                var files = GetInputFiles();
                // Null means the input folder does not exist.
                if (files != null)
                {
                    if (files.Count > 0)
                    {
                        // Files are moved only after the whole upload succeeds, so a failed upload
                        // leaves them all in place for the next run.
                        if (UploadFiles(files))
                        {
                            wasUploadAllFiles = MoveFiles(files);
                        }
                    }
                    else
                    {
                        Log.Information("Input folder is empty");
                        wasUploadAllFiles = true;
                    }
                }
            }
            return wasUploadAllFiles;
        }

        //Получить список файлов из папки для входных документов
        List<string> GetInputFiles()
        {
            if (Directory.Exists(pollingSettings.InputDocumentsFolder))
            {
                // Only the top level is listed, so the Archive subfolder and its files are not
                // picked up again.
                return Directory.GetFiles(pollingSettings.InputDocumentsFolder).ToList();
            }
            else
            {
                Log.Information("Folder for input documents doesn't exist: " + pollingSettings.InputDocumentsFolder);
            }
            return null;
        }

        bool UploadFiles(List<string> files)
        {
            // The credentials request goes to ServerURL plus this path; the poller then uploads
            // with what comes back.
            var url = $"{pollingSettings.ServerURL}/polling/phoneHome";
            poller.Configure(httpClient, url, pollingSettings.PosID, pollingSettings.Token);
            return poller.Run(files);
        }

        bool MoveFiles(List<string> files)
        {
            var wasMovedAllFiles = true;

            //Переместить загруженные файлы в папку для обработанных документов
            var folderForMove = Path.Combine(pollingSettings.InputDocumentsFolder, ProcessorHelper.ProcessedDocumentsFolderName);
            try 
            {
                if (!Directory.Exists(folderForMove))
                {
                    Directory.CreateDirectory(folderForMove);
                }
            }
            catch (Exception ex) 
            {
                Log.Error(ex, "Can't create output directory: " + folderForMove);
                return false;
            }
            
            foreach (var file in files)
            {
                string fileName = "";
                string fullTargetName = "";
                try 
                {
                    fileName = Path.GetFileName(file);
                    fullTargetName = Path.Combine(folderForMove, fileName);
                    // An older archived file of the same name is replaced, since File.Move fails
                    // when the target exists.
                    if (File.Exists(fullTargetName)) 
                    {
                        File.Delete(fullTargetName);
                    }
                    File.Move(file, fullTargetName);
                }
                catch (Exception ex) 
                {
                    Log.Error(ex, "Failed moving file '" + fileName + "' to '" + fullTargetName + "'");
                    wasMovedAllFiles = false;
                }
            }
            return wasMovedAllFiles;
        }
    }

}
