/*
 * Downloads a database file from an FTP server into the folder that holds the running executable.
 * Before the download it writes two diagnostics to a daily log file: a snapshot of the machine's
 * network interfaces and a ping summary for the server. Main reads the server address from the app
 * settings, builds the FTP URIs and runs the three steps in order on one Program instance.
 * DownloadDatabaseFile stores the credentials in instance fields that GetWebRequest reads, so the
 * fields must be set before the request is built. The file is streamed to a temporary name and
 * only then renamed over any existing copy, and every step logs through the static LogText.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Configuration;


namespace NewDBDownload
{
    class Program
    {
        /// <summary>
        /// Folder of the running executable. Main fills it before the first LogText call, and every
        /// method passes it as the log folder, so all log files land next to the program.
        /// </summary>
        static string strAppDirectory = string.Empty;
        static void Main(string[] args)
        {
            // Only the ping step needs this setting to be a literal IP address, because Ping
            // parses it with IPAddress.Parse.
            string strFtpServerIP = ConfigurationManager.AppSettings["FtpServerIP"];
            string strFtpaddress = "ftp://" + strFtpServerIP + "/MELRONIXRepository/";
            string strFileName = "MelronixPro.mdb";
            string strFtpUserName = "downloaduser";
            string strFtpPassword = "FTP_PASSWORD";
            
            // Any exception escaping the steps below ends up here and is logged rather than
            // propagated. This includes a WebException rethrown by the download, so that error is
            // logged twice.
            try
            {
                //Application Directory Path
                strAppDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                // An instance is needed because the download keeps the FTP credentials in instance
                // fields.
                Program pg = new Program();
                
                //Test Code Starts

                LogText("/*******************Network Configuration*********************/", strAppDirectory);
                string strNetworkConfig = pg.GetNetWorkConfiguration();
                LogText(strNetworkConfig, strAppDirectory);
                LogText("/*******************Network Configuration End*********************/", strAppDirectory);

                LogText("/*******************Trace Route*********************/", strAppDirectory);
                // If the setting is not a literal IP, Ping logs the parse error and returns an
                // empty string, so the trace section here is empty.
                string trace = pg.Ping(strFtpServerIP);
                LogText(trace, strAppDirectory);
                LogText("/*******************Trace Route End*********************/", strAppDirectory);

                //Test Code Ends
                //New FTP Server

                LogText("Calling Database Download Funtion", strAppDirectory);
                Console.WriteLine("Starting Downloading at: " +DateTime.Now.ToString());
                // The local path ends with a separator because DownloadDatabaseFile joins it to
                // file names by plain string concatenation.
                pg.DownloadDatabaseFile(strAppDirectory + Path.DirectorySeparatorChar, strFileName, strFtpaddress + "DatabaseFile/" + strFileName, strFtpaddress, strFtpUserName, strFtpPassword);
                // This is printed only after DownloadDatabaseFile returns, which includes waiting
                // inside it for the user to press Enter.
                Console.WriteLine("File Downloaded at: " + DateTime.Now.ToString());
                LogText("Calling Database Download Ends", strAppDirectory);
            }
            catch (Exception ex)
            {
                LogText("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source, strAppDirectory);
            }
        }


        /// <summary>
        /// These are set by DownloadDatabaseFile on each call. GetWebRequest reads the user and
        /// password fields when it builds credentials, so a request built earlier would not carry
        /// the caller's credentials.
        /// </summary>
        string _ftpServerIP = string.Empty;
        string _ftpUserID = string.Empty;
        string _ftpPassword = string.Empty;
        /// <summary>
        /// Builds a binary, passive-mode FTP request with no proxy and a keep-alive control
        /// connection for the given method and URI. It returns null when the URI scheme is not ftp.
        /// Any other failure, such as a malformed URI, is logged and rethrown.
        /// </summary>
        FtpWebRequest GetWebRequest(string method, string uri)
        {
            LogText("/************Function:GetWbRequest Starts*******************************/ ", strAppDirectory);
            LogText("Info:FunctionName GetWebRequest ", strAppDirectory);
            try
            {
                Uri serverUri = new Uri(uri);

                
                if (serverUri.Scheme != Uri.UriSchemeFtp)
                {
                    return null;
                }

                LogText("Info:Creating Server URI :" + uri, strAppDirectory);
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(serverUri);
                LogText("Info:Successfully created Server URI :" + uri, strAppDirectory);
                //1.2.1
                reqFTP.Method = method; 
                reqFTP.UseBinary = true;
                reqFTP.Credentials = new NetworkCredential(_ftpUserID, _ftpPassword);
                reqFTP.Proxy = null;
                reqFTP.KeepAlive = true;
                reqFTP.UsePassive = true;
                reqFTP.Timeout = 420000; //7 min
                LogText("Info:Return server request :" + uri, strAppDirectory);
                LogText("/************Function:GetWbRequest Ends*******************************/ ", strAppDirectory);
                return reqFTP;
                //1.2.1
            }
            catch (Exception ex)
            {

                LogText("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source, strAppDirectory);
                throw ex;
            }
        }

        /// <summary>
        /// Downloads uri to FilePath plus the file name. It first writes a copy prefixed with
        /// "Temp", then replaces any existing file by deleting it and renaming the temporary copy.
        /// FilePath must end with a directory separator. A non-ftp URI returns silently. Only
        /// WebException is caught: it is logged with the byte count so far, the console waits for
        /// Enter, and the exception is rethrown. File errors propagate to the caller.
        /// </summary>
        public void DownloadDatabaseFile(string FilePath, string strDatabaseFileName, string uri, string strFTPServer, string strFtpUser, string strFTPPass)
        {

            Console.WriteLine("Downloading in Progress.....");
            LogText("/************Function:DownloadDatabaseFile Starts*******************************/ ", strAppDirectory);
            LogText("Info:FunctionName DownloadDatabaseFile ", strAppDirectory);
            // These assignments must come before GetWebRequest, which reads the user and password
            // fields.
            _ftpServerIP = strFTPServer;
            _ftpUserID = strFtpUser;
            _ftpPassword = strFTPPass;
            // Bytes is declared outside the try so the WebException handler can report how many
            // bytes arrived before the failure.
            int intBytesRead = 0;
            int Bytes = 0;
            try
            {
                Uri serverUri = new Uri(uri);

                // This check ends the method before any timing or file work when the URI is not
                // ftp.
                if (serverUri.Scheme != Uri.UriSchemeFtp)
                {
                    return;
                }
                LogText("Info:Sending Request to Ftp Server: "+uri, strAppDirectory);
                Console.WriteLine("Downloading in Progress.....");

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                //1.2.4Start
                FtpWebRequest reqFTP = GetWebRequest(WebRequestMethods.Ftp.DownloadFile, uri);
                // This times only the creation of the request object; the network transfer starts
                // at GetResponse.
                stopWatch.Stop();
                TimeSpan ts = stopWatch.Elapsed;
                Console.WriteLine("Request Successfull with Time Elapsed:" + ts.ToString() + " from server");
                LogText("Info:Request Successfull with Time Elapsed:" + ts.ToString()+" from server", strAppDirectory);
                //1.2.4End

                //1.2.1
                LogText("Info:Waiting for Response from Ftp Server: " + uri, strAppDirectory);
                // Start resumes the same stopwatch without a reset, so tsResponse is the creation
                // time plus the wait for the response.
                stopWatch.Start();
                // GetResponse connects, logs in and starts the transfer. Server errors such as a
                // missing file or a rejected login surface here as a WebException.
                FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                stopWatch.Stop();
                TimeSpan tsResponse = stopWatch.Elapsed;
                Console.WriteLine("Response Successfull with Time Elapsed:" + tsResponse.ToString() + " from server");
                LogText("Info:Response Successfull with Time Elapsed:" + tsResponse.ToString() + " from server", strAppDirectory);
                //1.2.1

                Stream responseStream = response.GetResponseStream();
                LogText("Info:Getting Stream from Ftp Server Response: " + uri, strAppDirectory);
                // FileMode.Create truncates any temporary file left from an earlier run, so the
                // file holds only this download.
                FileStream writeStream = new FileStream(FilePath + "Temp" + strDatabaseFileName, FileMode.Create);
                int pageSize = 4096;
                byte[] contents = new byte[pageSize];

                // Read returns up to 4096 bytes, and 0 only at end of stream. The loop below
                // copies each chunk until then; a 10,000-byte file could arrive as 4096, 4096 and
                // 1808, though any read may return fewer bytes.
                intBytesRead = responseStream.Read(contents, 0, pageSize);
                LogText("Info:Start Writing Bytes to DB File: " + FilePath + "Temp" + strDatabaseFileName, strAppDirectory);

                Console.WriteLine("Start Writing Bytes at:" + DateTime.Now.ToString());
                while (intBytesRead > 0)
                {
                    // Bytes is an int, so the running total only counts correctly up to
                    // int.MaxValue, about 2 GB.
                    Bytes = Bytes + intBytesRead;
                    Console.WriteLine("Currently writing Bytes:"+intBytesRead.ToString() + " Total Bytes Written"+Bytes.ToString());
                    // Each chunk also opens, appends to and closes the log file, giving one log
                    // entry per read.
                    LogText("Currently writing Bytes:" + intBytesRead.ToString()+" Total Bytes Written"+Bytes.ToString(), strAppDirectory);
                    writeStream.Write(contents, 0, intBytesRead);
                    intBytesRead = responseStream.Read(contents, 0, pageSize);
                }


                Console.WriteLine("Writing Bytes ends at:" + DateTime.Now.ToString());
                LogText("Info:Bytes written successfully to DB File: " + FilePath + "Temp" + strDatabaseFileName, strAppDirectory);

                // The write handle must be released and its data flushed before the temporary file
                // is moved.
                writeStream.Close();
                response.Close();
                LogText("Info:FileStream and FTP Server Response Closed: " + FilePath + "Temp" + strDatabaseFileName, strAppDirectory);
                //Application filepath
                LogText("Info:Renaming MDB File: " + FilePath + "Temp" + strDatabaseFileName, strAppDirectory);
                if (File.Exists(FilePath + "Temp" + strDatabaseFileName))
                {
                    // The two-argument File.Move throws if the target exists, so the old database
                    // is deleted first. Between the delete and the move, no file exists under the
                    // final name.
                    if (File.Exists(FilePath + strDatabaseFileName))
                        File.Delete(FilePath + strDatabaseFileName);                    
                    File.Move(FilePath + "Temp" + strDatabaseFileName, FilePath + strDatabaseFileName);
                    LogText("Info:Renaming MDB File Successfull: " + FilePath + strDatabaseFileName, strAppDirectory);
                    LogText("File Generated at :" + DateTime.Now.ToString(), strAppDirectory);
                    Console.WriteLine("File Generated at :" + DateTime.Now.ToString());                   
                }
                else
                {
                    LogText("Info:MDB File Not Generated at : " + FilePath + "Temp" + strDatabaseFileName, strAppDirectory);
                    Console.WriteLine("File not Generated");                    
                }
            }
            catch (WebException ex)
            {
                LogText("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source + " Bytes Written:" + Bytes, strAppDirectory);
                //Copy Message in the console as well
                Console.WriteLine("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source + " Bytes Written:" + Bytes);
                // Blocks until Enter is pressed so the error stays on the console. The exception
                // is then rethrown to Main, which logs it again.
                Console.ReadLine();
                throw ex;
            }
            // On success the method also waits for Enter, so the closing log line and Main's final
            // messages appear only after a key press.
            Console.ReadLine();
            LogText("/************Function:DownloadDatabaseFile Starts*******************************/ ", strAppDirectory);
        }

        /// <summary>
        /// Appends a timestamped entry to a per-day file named NewTextlog plus the date in
        /// dd-MMM-yyyy form, creating the file on the first write of that day. Each call opens and
        /// closes the file, so a run that passes midnight splits its entries across two files.
        /// Errors such as an unwritable folder propagate to the caller, and the writer is still
        /// closed.
        /// </summary>
        public static void LogText(string Str,string strFilePath)
        {
            StreamWriter objWriter = null;
            string strName = string.Empty;
            try
            {
                strName = strFilePath + Path.DirectorySeparatorChar + "NewTextlog" + DateTime.Now.ToString("dd-MMM-yyyy") + ".txt";
                 if (!File.Exists(strName))
                {
                    objWriter = File.CreateText(strName);
                }
                else
                {
                    objWriter = File.AppendText(strName);
                }
                //Date
                StringBuilder strLog = new StringBuilder();
                strLog.Append("Time: " + DateTime.Now + Environment.NewLine);
                strLog.Append(Str);
                // Each entry is a time line, the message, then a blank line that separates it from
                // the next entry.
                objWriter.WriteLine(strLog);
                objWriter.WriteLine();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (objWriter != null) objWriter.Close();
           }
        }


        /// <summary>
        /// Sends four 32-byte echo requests, each with a one-second timeout, and returns a report
        /// like the ping console command's. It has one line per reply or failure status, then the
        /// sent, received and lost counts and the minimum and maximum round-trip times. If Parse
        /// fails, sb is still null and the method returns an empty string. If a later send throws,
        /// it returns the partial report.
        /// </summary>
        public string Ping(string strIpAddress)
        {
            System.Text.StringBuilder sb = null;
            try
            {
                using (Ping pingSender = new Ping())
                {
                    PingOptions options = null;
                    PingReply reply = null;
                    IPAddress address=null;
                    //Set Ping echo parameters
                    int attempts = 4;
                    int timeout = 1000;
                    int bufferSize = 32;

                    byte[] buffer = new byte[bufferSize];

                    int sentCount = 0;
                    int receiveCount = 0;
                    int lostCount = 0;
                    long minPingTime = 0;
                    long maxPingTime = 0;


                  
                    // Create an instance of the ping options
                    options = new PingOptions();
                    
                    // Convert the given text to an address
                    address = IPAddress.Parse(strIpAddress);

                    sb = new System.Text.StringBuilder();

                    sb.AppendLine(string.Format("Pinging {0} with {1} bytes of data:", address, bufferSize));
                    sb.AppendLine();
                    for (int tried = 0; tried < attempts; tried++)
                    {

                        sentCount++;
                        reply = pingSender.Send(address, timeout, buffer, options);

                        if (reply.Status == IPStatus.Success)
                        {
                            sb.AppendLine(string.Format("Reply from {0}: bytes={1} time={2}ms TTL={3}",
                                               address, bufferSize, reply.RoundtripTime, reply.Options.Ttl));

                            // The first success sets both the minimum and the maximum, and each
                            // later reply can change one of them. For 20, 10 and 30 ms: both start
                            // at 20, 10 lowers the minimum, and 30 raises the maximum. If no reply
                            // succeeds, both stay 0.
                            if (receiveCount == 0)
                            {
                                minPingTime = reply.RoundtripTime;
                                maxPingTime = minPingTime;
                            }
                            else if (reply.RoundtripTime < minPingTime)
                                minPingTime = reply.RoundtripTime;
                            else if (reply.RoundtripTime > maxPingTime)
                                maxPingTime = reply.RoundtripTime;


                            receiveCount++;
                        }
                        else
                        {
                            // A failed attempt appends only the status name, such as TimedOut, and
                            // still counts as sent.
                            sb.AppendLine(reply.Status.ToString());
                            lostCount++;
                        }
                    }

                    sb.AppendLine();
                    sb.AppendLine(string.Format("Ping statistics for {0}:",address));
                    sb.AppendLine(string.Format("\tPackets: Sent = {0}, Received = {1}, Lost = {2}",
                                    sentCount, receiveCount, lostCount));
                    sb.AppendLine("Approximate round trip times in milli-seconds:");
                    sb.AppendLine(string.Format("\tMinimum = {0}ms, Maximum = {1}ms", minPingTime, maxPingTime));
                }
            }
            catch (Exception ex)
            {
                LogText("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source, strAppDirectory);
            }
            return Convert.ToString(sb);
        }


        //Network Configuration1.2.1
        public string GetNetWorkConfiguration()
        {
            // Lists every interface the system reports with its name, address, statistics, IP
            // properties, status, speed, type and description, ending each line with \r\n. Each
            // entry is followed by a blank line. On failure it logs the error and returns whatever
            // text was built so far.
            StringBuilder sb = new StringBuilder();
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] objNIC = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                sb.Append("/****Network Configuration***/\r\n");
                sb.Append("Total Connections: " + objNIC.Length + "\r\n");
                for (int i = 0; i < objNIC.Length; i++)
                {
                    sb.Append("Connection " + (i + 1).ToString() + " Status\r\n");
                    sb.Append("Name: " + objNIC[i].Name + "\r\n");
                    // The statistics and properties objects on the next lines show whatever their
                    // ToString returns.
                    sb.Append("PhysicalAddress: " + Convert.ToString(objNIC[i].GetPhysicalAddress()) + "\r\n");
                    sb.Append("IPv4Statistics: " + Convert.ToString(objNIC[i].GetIPv4Statistics()) + "\r\n");
                    sb.Append("IPProperties: " + Convert.ToString(objNIC[i].GetIPProperties()) + "\r\n");
                    sb.Append("OperationalStatus: " + objNIC[i].OperationalStatus + "\r\n");
                    sb.Append("Speed: " + objNIC[i].Speed + "\r\n");
                    sb.Append("NetworkInterfaceType: " + objNIC[i].NetworkInterfaceType + "\r\n");
                    sb.Append("IsReceiveOnly: " + objNIC[i].IsReceiveOnly.ToString() + "\r\n");
                    sb.Append("Description: " + objNIC[i].Description + "\r\n");
                    sb.Append("SupportsMulticast: " + Convert.ToString(objNIC[i].SupportsMulticast) + "\r\n");
                    sb.Append("\r\n");
                }
                sb.Append("/****Network Configuration Ends***/\r\n");
            }
            catch (Exception ex)
            {
                LogText("Error:" + ex.Message + ", StackTrace:" + ex.StackTrace + ", Exception:" + ex.ToString() + ",Source:" + ex.Source, strAppDirectory);
            }
            return sb.ToString();
        }
        //1.2.1
   }
}
