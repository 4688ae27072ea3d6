using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace LorriRa.Pollers
{
    internal class SpeedLinePoller : IPoller
    {
        HttpClient httpClient;
        string id = "";
        string token = "";
        string serverURL = "";

        public void Configure(HttpClient httpClient, string serverURL, string id, string token)
        {
            this.httpClient = httpClient;
            this.serverURL = serverURL;
            this.id = id;
            this.token = token;
        }

        /// <summary>
        /// Returns false when credentials cannot be fetched, so no file is touched.
        /// </summary>
        public bool Run(List<string> files)
        {
            bool wasUploadAllFiles = false;
            if (GetServerOptions(out var username, out var password, out var destination, out var folder))
            {
                wasUploadAllFiles = UploadFilesSFTP(files, username, password, destination, folder);
            }
            else 
            {
                Log.Error("Can't get credentials");
            }

            return wasUploadAllFiles;
        }

        /// <summary>
        /// Not called by Run.
        /// </summary>
        void CorrectDestination(ref string destination)
        {
            if (!destination.ToLower().StartsWith("ftp://") && !destination.ToLower().StartsWith("sftp://"))
            {
                destination = "sftp://" + destination;
            }
        }


        bool GetServerOptions(out string username, out string password, out string destination, out string folder)
        {
            bool result = false;
            destination = "";
            username = "";
            password = "";
            folder = "";
            try
            {
                var data = new Dictionary<string, string>
                {
                    { "id", id },
                    { "token", token }
                };
                var content = new FormUrlEncodedContent(data);

                // Running PostAsync on the thread pool and blocking avoids waiting on the caller's
                // synchronization context; this thread stays blocked.
                var task = Task.Run(() => httpClient.PostAsync(serverURL, content));
                task.Wait();
                HttpResponseMessage response = task.Result;
                var text = response.Content.ReadAsStringAsync().Result;
                // A body of "null" deserializes to null, so it is rejected like an empty one.
                if (String.IsNullOrEmpty(text) || text == "null")
                {
                    Log.Error("JSON answer is empty. ServerURL: " + serverURL + ", id: " + id);
                    return false;
                }
                dynamic answer = JsonConvert.DeserializeObject(text);
                try 
                {
                    destination = answer.destination;
                    username = answer.username;
                    password = answer.password;
                    folder = answer.folder;
                }
                catch(Exception ex) 
                {
                    Log.Error(ex, "Failed deserializng JSON. URL: " + destination + ", user: " + username + ", serverURL: " + serverURL);
                    return false;
                }
                // The folder may be empty; then ChangeDirectory receives an empty path.
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password) && !String.IsNullOrEmpty(destination)) 
                {
                    result = true;
                }
            }
            catch(Exception ex) 
            {
                Log.Error(ex, "Failed gettings credentials. URL: " + destination + ", user: " + username);
            }
            return result;
        }

        public bool UploadFilesSFTP(List<string> files, string username, string password, string destination, string folder)
        {
            bool wasUploadAllFiles = false;
            try
            {
                // The destination is passed as the host name with port 22, so it must have no
                // scheme prefix.
                using (var sftp = new Renci.SshNet.SftpClient(destination, 22, username, password))
                {
                    sftp.Connect();
                    sftp.ChangeDirectory(folder);
                    if(sftp.IsConnected) {
                        foreach(var file in files)
                        {
                            using (var fileStream = File.OpenRead(file))
                            {
                                // Set per file though it applies to the whole client; 4 KB chunks.
                                sftp.BufferSize = 4 * 1024;
                                sftp.UploadFile(fileStream, Path.GetFileName(file));
                                // Any exception leaves the loop for the catch, so reaching the
                                // last file means all earlier ones uploaded.
                                if (file == files.Last())
                                {
                                    wasUploadAllFiles = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                Log.Error(ex, "Failed uploading files to the FTP");
                wasUploadAllFiles = false;
            }
            return wasUploadAllFiles;
        }
        
        /// <summary>
        /// Not called by Run, and always returns false because wasUploadAllFiles is never set.
        /// </summary>
        private bool UploadFilesFTP(List<string> files, string username, string password, string destination)
        {
            bool wasUploadAllFiles = false;
            foreach (var file in files)
            {
                string fileName = "";
                try 
                {
                    fileName = Path.GetFileName(file);
                
                    var request = (FtpWebRequest)WebRequest.Create($"{destination}/{fileName}");
                    request.Credentials = new NetworkCredential(username, password);
                    request.Method = WebRequestMethods.Ftp.UploadFile;
                    request.KeepAlive = false;
                    request.UsePassive = true;

                    using (Stream fileStream = File.OpenRead(file))
                    using (Stream ftpStream = request.GetRequestStream())
                    {
                        fileStream.CopyTo(ftpStream);
                    }
                }
                catch (Exception ex) 
                {
                    Log.Error(ex, "Failed upload file " + fileName);
                }
            }
            return wasUploadAllFiles;
        }
    }

}
