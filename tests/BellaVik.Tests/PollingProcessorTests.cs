using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorriRa;
using Xunit;

// All tests share one registry key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BellaVik.Tests
{
    /// <summary>
    /// Needs stubs/start.sh: the stand-in polling web service and the OpenSSH server with the
    /// upload account of stubs/accounts.json.
    /// </summary>
    public class PollingProcessorTests
    {
        const string PosID = "1001";
        const string Token = "local-token";
        const string ServerURL = "http://127.0.0.1:8089";
        /// <summary>
        /// The tests read this path from the local disk, so the stub SSH server must write its
        /// uploads on this machine.
        /// </summary>
        const string UploadFolder = "/home/speedline/upload";

        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own input
        /// folder.
        /// </summary>
        readonly string input = Path.Combine(Path.GetTempPath(), "BellaVikTests", Guid.NewGuid().ToString());

        void SaveSettings(string token)
        {
            ProcessorHelper.SetSettings(new PollingSettings() { PosID = PosID, Token = token, ServerURL = ServerURL, InputDocumentsFolder = input });
        }

        PollingProcessor Start(string token)
        {
            SaveSettings(token);
            var pollingProcessor = new PollingProcessor();
            pollingProcessor.Start();
            return pollingProcessor;
        }

        string[] AddFiles(int count)
        {
            Directory.CreateDirectory(input);
            return Enumerable.Range(0, count).Select(i =>
            {
                var file = Path.Combine(input, Guid.NewGuid() + ".txt");
                File.WriteAllText(file, "document " + i);
                return file;
            }).ToArray();
        }

        [Fact]
        public void SettingsAreSavedAndEmptyOnesFallBackToDefaults()
        {
            SaveSettings(Token);
            var settings = ProcessorHelper.GetSettings();
            Assert.Equal(new[] { PosID, Token, ServerURL, input }, new[] { settings.PosID, settings.Token, settings.ServerURL, settings.InputDocumentsFolder });
            // SetSettings itself creates the input folder.
            Assert.True(Directory.Exists(input));

            // Empty strings count as unset: ServerURL falls back to the default and the folder to
            // GetInputDocumentsPath().
            ProcessorHelper.SetSettings(new PollingSettings() { PosID = PosID, Token = Token, ServerURL = "", InputDocumentsFolder = "" });
            settings = ProcessorHelper.GetSettings();
            Assert.Equal("https://app.polling.example", settings.ServerURL);
            Assert.Equal(ProcessorHelper.GetInputDocumentsPath(), settings.InputDocumentsFolder);
        }

        [Fact]
        public void SyncUploadsEveryFileAndArchivesIt()
        {
            var files = AddFiles(2);
            var pollingProcessor = Start(Token);

            Assert.True(pollingProcessor.Sync());
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                // The archived copy must match what reached the server, and the original must have
                // left the input folder.
                Assert.Equal(File.ReadAllText(Path.Combine(input, "Archive", name)), File.ReadAllText(Path.Combine(UploadFolder, name)));
                Assert.False(File.Exists(file));
            }
            pollingProcessor.Stop();
        }

        [Fact]
        public void SyncWithRefusedTokenLeavesFilesInPlace()
        {
            var files = AddFiles(2);
            var pollingProcessor = Start("wrong-token");

            Assert.False(pollingProcessor.Sync());
            Assert.All(files, file => Assert.True(File.Exists(file)));
            // A refused token means nothing is uploaded and no file is moved.
            Assert.False(File.Exists(Path.Combine(UploadFolder, Path.GetFileName(files[0]))));
            pollingProcessor.Stop();
        }

        [Fact]
        public void SyncIsFalseWhenAFileCannotBeArchived()
        {
            AddFiles(3);
            var listed = Directory.GetFiles(input);
            // A directory at the archive path blocks archiving only that file. The other two are
            // still archived, yet Sync reports false.
            Directory.CreateDirectory(Path.Combine(input, "Archive", Path.GetFileName(listed[0])));
            var pollingProcessor = Start(Token);

            Assert.False(pollingProcessor.Sync());
            Assert.True(File.Exists(listed[0]));
            Assert.All(listed.Skip(1), file => Assert.True(File.Exists(Path.Combine(input, "Archive", Path.GetFileName(file)))));
            pollingProcessor.Stop();
        }

        [Fact]
        public void SyncOfEmptyFolderIsTrueAndOfMissingFolderFalse()
        {
            var pollingProcessor = Start(Token);
            Assert.True(pollingProcessor.Sync());

            // Directory.Delete without recursion throws if the folder still holds anything.
            Directory.Delete(input);
            Assert.False(pollingProcessor.Sync());
            pollingProcessor.Stop();
        }

        [Fact]
        public async Task ConnectionCheckAsksTheServerURL()
        {
            var pollingProcessor = Start(Token);
            Assert.True(await pollingProcessor.CanConnectToServer());
            pollingProcessor.Stop();

            pollingProcessor = Start("wrong-token");
            Assert.False(await pollingProcessor.CanConnectToServer());
            pollingProcessor.Stop();

            // A ServerURL that serves no polling API answers with a page that is not JSON.
            pollingProcessor = Start(Token);
            // The change is made after Start, on the running processor's own settings.
            pollingProcessor.pollingSettings.ServerURL += "/missing";
            Assert.False(await pollingProcessor.CanConnectToServer());
            pollingProcessor.Stop();
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceAndStops()
        {
            SaveSettings(Token);
            var logFile = Path.Combine(ProcessorHelper.GetInputDocumentsPath(), "Logs", "service.log");
            // File.Delete ignores a missing file, so a log found later was written by this run.
            File.Delete(logFile);
            // --no-daemon keeps mono-service in the foreground so it can be killed by Id. The lock
            // file is named after this test's unique folder.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{input}.lock \"{typeof(ProcessorHelper).Assembly.Location}\"") { UseShellExecute = false });
            try
            {
                // OnStart has run once Start() has created the input folder.
                for (int i = 0; i < 100 && !Directory.Exists(input); i++)
                {
                    // 100 tries of 100 ms give the service up to 10 seconds.
                    System.Threading.Thread.Sleep(100);
                }
                Assert.True(Directory.Exists(input));
                Assert.True(File.Exists(logFile));
            }
            finally
            {
                // kill sends SIGTERM by default, and the assert after it waits up to 10 seconds
                // for the exit.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
            }
            Assert.True(service.WaitForExit(10000));
        }
    }
}
