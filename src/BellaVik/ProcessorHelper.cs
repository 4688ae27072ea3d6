using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System;
using Microsoft.Win32;
using Serilog;
using LorriRa;

namespace BellaVik
{
    /// <summary>
    /// appName is part of the registry key and the data folder name.
    /// </summary>
    internal static class GlobalSettings
    {
        internal static string appName = "SpeedLine";
        internal static string globalEventWaitHandleName = "B9D62647-38F5-4732-B966-87CC96E4847E";
    }
}

namespace LorriRa
{
    public static class ProcessorHelper
    {
        const string PosID_Name = "PosID";
        const string Token_Name = "Token";
        const string ServerURL_Name = "ServerURL";
        const string DocumentsFolder_Name = "DocumentsFolder";

        /// <summary>
        /// Concatenated without a separator, giving the key name ending in "MeldelixSpeedLine".
        /// </summary>
        static string RegKeyName { get { return "SOFTWARE\\Meldelix\\Meldelix" + BellaVik.GlobalSettings.appName; } }
        internal static string ProcessedDocumentsFolderName { get { return "Archive"; } }
        static string ApplicationName { get { return "Meldelix " + BellaVik.GlobalSettings.appName; } }

        public static string GetProcessedDocumentsPath()
        {
            // Not used by the processor, which archives into a subfolder of the input folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationName, ProcessedDocumentsFolderName);
        }

        public static string GetInputDocumentsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ApplicationName);
        }

        /// <summary>
        /// Returns null if the registry key cannot be opened or read; callers then fail on first
        /// use of the settings.
        /// </summary>
        public static PollingSettings GetSettings()
        {
            try
            {
                // CreateSubKey opens the key, creating it if absent, so a first run gets an empty
                // key rather than an error.
                var regKey = Registry.CurrentUser.CreateSubKey(RegKeyName);
                var pollingSettings = new PollingSettings() { 
                    PosID = regKey.GetValue(PosID_Name)?.ToString(), 
                    Token = regKey.GetValue(Token_Name)?.ToString(), 
                    ServerURL = regKey.GetValue(ServerURL_Name)?.ToString()
                };
                if (String.IsNullOrEmpty(pollingSettings.ServerURL)) 
                {
                    // Default used when the registry has no server address.
                    pollingSettings.ServerURL = "https://app.polling.example";
                }
                var documentsFolder = regKey.GetValue(DocumentsFolder_Name)?.ToString();
                regKey.Close();

                // An empty or missing folder setting falls back to the shared application data
                // folder.
                if (String.IsNullOrEmpty(documentsFolder)) 
                {
                    documentsFolder = GetInputDocumentsPath();
                }

                try 
                {
                    if (!Directory.Exists(documentsFolder))
                    {
                        Directory.CreateDirectory(documentsFolder);
                    }
                }
                catch (Exception ex) 
                {
                    // A failure to create the folder is only logged; the folder is still returned
                    // and GetInputFiles later reports it missing.
                    try 
                    {
                        if (HasFullAccess(documentsFolder)) 
                        {
                            Log.Information(ex, "Service has full access to this folder: " + documentsFolder);
                        }
                        else 
                        {
                            Log.Warning(ex, "Service doesn't full access to this folder '" + documentsFolder + "' under account " + Environment.UserName);
                        }
                    }
                    catch (UnauthorizedAccessException) 
                    {
                        Log.Error(ex, "Failed to determine access rights to the folder " + documentsFolder + " under account " + Environment.UserName);
                    }
                    Log.Error(ex, "Can't create document directory: " + documentsFolder);
                }
                pollingSettings.InputDocumentsFolder = documentsFolder;
                return pollingSettings;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Can't get settings");
                return null;
            }
        }

        /// <summary>
        /// Checks only rules granting or denying FullControl as a whole, for any account, not the
        /// current user's effective rights.
        /// </summary>
        public static bool HasFullAccess(string path) 
        {
            bool allow = false;
            bool deny = false;

            var dSecurity = Directory.GetAccessControl(path);
            if (dSecurity == null)
                return false;
            // Both explicit and inherited rules are read, with identities as SIDs.
            var rules = dSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
            if (rules == null)
                return false;

            foreach (FileSystemAccessRule rule in rules)
            {
                if ((FileSystemRights.FullControl & rule.FileSystemRights) == FileSystemRights.FullControl)
                {
                    if (rule.AccessControlType == AccessControlType.Allow)
                        allow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        deny = true;
                }
            }

            // Any Deny FullControl rule overrides all Allow rules.
            return allow && !deny;
        }

        /// <summary>
        /// Values are written as given; a null value makes SetValue throw, and the error is only
        /// logged.
        /// </summary>
        public static void SetSettings(PollingSettings pollingSettings)
        {
            try
            {
                var regKey = Registry.CurrentUser.CreateSubKey(RegKeyName);
                regKey.SetValue(PosID_Name, pollingSettings.PosID);
                regKey.SetValue(Token_Name, pollingSettings.Token);
                regKey.SetValue(ServerURL_Name, pollingSettings.ServerURL);
                regKey.SetValue(DocumentsFolder_Name, pollingSettings.InputDocumentsFolder);
                regKey.Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Can't write settings");
            }
        }
    }
}
