/*
 * Each run builds a fresh temporary folder holding an FTP root and an app folder copied from the
 * test output, starts an FTP server on it, and runs the program to completion. The tests then
 * check the database file and the dated log that the run leaves behind. ServedRun shares one
 * successful run among three facts, so the program runs only once for them. The missing-file and
 * host-name cases each make their own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace NewDBDownload.Tests
{
    // Runs the built NewDBDownload as its users do, against pyftpdlib on 127.0.0.1:21 (needs root).
    public class ProgramTests
    {
        static readonly byte[] ServedBytes = { 1, 2, 3, 0, 255, 77 };
        static readonly byte[] OlderBytes = { 9, 9, 9 };
        /// <summary>
        /// Lazy runs the program on first access only, and every fact reading Value gets that same
        /// app folder.
        /// </summary>
        static readonly Lazy<string> ServedRun = new Lazy<string>(() => RunProgram(true));

        static string RunProgram(bool serveFile, string strServer = "127.0.0.1")
        {
            string strRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string strServed = Path.Combine(strRoot, "ftp", "MELRONIXRepository", "DatabaseFile");
            string strApp = Path.Combine(strRoot, "app");
            Directory.CreateDirectory(strServed);
            Directory.CreateDirectory(strApp);
            if (serveFile)
                File.WriteAllBytes(Path.Combine(strServed, "MelronixPro.mdb"), ServedBytes);
            foreach (string strFile in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(strFile, Path.Combine(strApp, Path.GetFileName(strFile)));
            // Distinct older bytes beside the program let each test tell by content whether the
            // file was replaced or kept.
            File.WriteAllBytes(Path.Combine(strApp, "MelronixPro.mdb"), OlderBytes);
            string strConfig = Path.Combine(strApp, "NewDBDownload.dll.config");
            File.WriteAllText(strConfig, File.ReadAllText(strConfig).Replace("127.0.0.1", strServer));

            using Process ftp = Process.Start("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p 21 -u downloaduser -P FTP_PASSWORD -d " + Path.Combine(strRoot, "ftp"));
            try
            {
                WaitForPort21();
                var start = new ProcessStartInfo(Path.Combine(strApp, "NewDBDownload"))
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = strRoot,
                };
                using Process program = Process.Start(start);
                // Closing stdin means any read the program makes from it sees end of input instead
                // of waiting.
                program.StandardInput.Close();
                // Draining stdout before WaitForExit keeps the child from stalling on a full
                // output pipe.
                program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
            }
            finally
            {
                // Killing the server in finally frees port 21 for the next run even when an
                // assertion throws.
                ftp.Kill();
                ftp.WaitForExit();
            }
            return strApp;
        }

        static void WaitForPort21()
        {
            // Connect attempts are 100 ms apart. Once intTry reaches 50 the filter fails and the
            // SocketException propagates, so there are 51 attempts, about five seconds.
            for (int intTry = 0; ; intTry++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", 21);
                    return;
                }
                catch (SocketException) when (intTry < 50)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The name uses the current local date in dd-MMM-yyyy form, which must match the day the
        /// program wrote the log.
        /// </summary>
        static string ReadLog(string strApp) =>
            File.ReadAllText(Path.Combine(strApp, "NewTextlog" + DateTime.Now.ToString("dd-MMM-yyyy") + ".txt"));

        [Fact]
        public void DownloadReplacesOlderDatabaseBesideProgram()
        {
            string strApp = ServedRun.Value;
            Assert.Equal(ServedBytes, File.ReadAllBytes(Path.Combine(strApp, "MelronixPro.mdb")));
            Assert.False(File.Exists(Path.Combine(strApp, "TempMelronixPro.mdb")));
        }

        [Fact]
        public void LogHoldsNetworkConfiguration()
        {
            int intCount = NetworkInterface.GetAllNetworkInterfaces().Length;
            Assert.Contains("Total Connections: " + intCount, ReadLog(ServedRun.Value));
        }

        [Fact]
        public void LogHoldsPingStatistics()
        {
            Assert.Contains("Packets: Sent = 4, Received = 4, Lost = 0", ReadLog(ServedRun.Value));
        }

        [Fact]
        public void FtpErrorKeepsOlderDatabaseAndIsLogged()
        {
            // Nothing is served, so the FTP download fails with reply 550, and the older bytes
            // must survive.
            string strApp = RunProgram(false);
            Assert.Equal(OlderBytes, File.ReadAllBytes(Path.Combine(strApp, "MelronixPro.mdb")));
            Assert.Contains("(550)", ReadLog(strApp));
        }

        [Fact]
        public void HostNameSettingStillDownloads()
        {
            string strApp = RunProgram(true, "localhost");
            Assert.Equal(ServedBytes, File.ReadAllBytes(Path.Combine(strApp, "MelronixPro.mdb")));
        }
    }
}
