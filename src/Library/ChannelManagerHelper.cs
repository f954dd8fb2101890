/*
 * Provides file logging, error alerting, an XML key/value settings store, sequential IDs and
 * process/service helpers, all rooted at the folder passed to the constructor. WriteLog appends
 * timestamped lines under a log subfolder; a negative level also copies the line to error.txt and
 * emails it with the log attached, using getSiteData for the sender and site name. getConfigValue
 * and setConfigValue read and rewrite cm-config.xml on every call, and setConfigValue logs each
 * change through WriteLog. GetID builds on that store to keep a six-digit counter, which
 * writeInfile uses to name and number fixed-width records in the interface subfolder.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Mail;
using System.Net;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Reflection;

namespace Library
{
    /// <summary>
    /// Holds no cached state besides its fields, so each settings or site-data read goes back to
    /// disk.
    /// </summary>
    public class ChannelManagerHelper
    {
        /// <summary>
        /// Written into every log line and into the error email body.
        /// </summary>
        public string Source;
        public string filepath;
        public string logFileName = "common.txt";
        /// <summary>
        /// Only appears in the error email body; callers may set it to describe the current work.
        /// </summary>
        public string process = " ";

        public ChannelManagerHelper(string source, string logfilename, string Filepath)
        {
            Source = source;
            logFileName = logfilename;
            filepath = Filepath;
            // Paths below are built by plain concatenation such as filepath + "log\", so the
            // trailing backslash must be present; a null Filepath throws here.
            if (!filepath.EndsWith(@"\"))
                filepath += @"\";
        }

        /// <summary>
        /// Reports the version of the assembly containing this class, not of the calling program.
        /// </summary>
        public string getVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public void WriteLog(string message)
        {
            WriteLog(message, 0);
        }

        /// <summary>
        /// ErrorLevel 0 or above only appends to the named log; any negative value also triggers
        /// error.txt and the email.
        /// </summary>
        public void WriteLog(string message, int ErrorLevel)
        {
            StreamWriter oPMSLog = null;
            string msg, LogMsg, LastError;
            DateTime MessageDate;
            Hashtable SiteData;
            MailMessage oMsg;
            SmtpClient SmtpServer;
            DateTime t;

            // catch any errors writing to log
            try
            {
                // Repeated because filepath is a public field and may have been reassigned after
                // construction.
                if (!filepath.EndsWith(@"\"))
                    filepath += @"\";

                if (!Directory.Exists(filepath + @"log")) Directory.CreateDirectory(filepath + @"log");
                t = DateTime.Now;
                msg = t.ToString("yyyy/MM/dd HH:mm:ss");

                // With Source "cm", level -1 and message "x" the line reads as the timestamp, then
                // "cm! [-1] x".
                LogMsg = msg + " " + Source + "! [" + ErrorLevel.ToString() + "] " + message;
                oPMSLog = new StreamWriter(File.Open(filepath + @"log\" + logFileName, FileMode.Append));
                oPMSLog.WriteLine(LogMsg);
                Console.WriteLine(LogMsg);

                // Closed before the email step so the same file can be opened again as the
                // attachment.
                oPMSLog.Close();

                if (ErrorLevel < 0) // Write error to error log and email error log
                {
                    oPMSLog = new StreamWriter(File.Open(filepath + @"log\error.txt", FileMode.Append));
                    oPMSLog.WriteLine(LogMsg);
                    Console.WriteLine(LogMsg);
                    oPMSLog.Close();

                    // Read before the email is built; the write to this key happens only when
                    // sending fails.
                    LastError = getConfigValue("LastError");
                    MessageDate = DateTime.Now;
                    SiteData = new Hashtable();
                    oMsg = null;

                    // getSiteData fills SiteData from the site-id file; if that file is missing,
                    // unreadable or empty the second branch sends a generic Unknown Site message
                    // instead.
                    if (getSiteData(SiteData))
                    {
                        oMsg = new MailMessage();
                        oMsg.From = new MailAddress((string)SiteData["site email"] ?? "alerts.sender@mail.example");
                        oMsg.To.Add("support1@vendor.example");
                        oMsg.To.Add("support2@vendor.example");
                        oMsg.To.Add("support3@vendor.example");

                        oMsg.Subject = "[channel-manager] " + SiteData["site name"] + " error";
                        oMsg.Body = "source: " + Source + "\nprocess: " + process
                            + "\nversion: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()
                            + "\ncommand line:" + System.Environment.CommandLine
                            + "\nerror: " + LogMsg;
                    }
                    else
                    {
                        oMsg = new MailMessage();
                        oMsg.From = new MailAddress("alerts.sender@mail.example");
                        oMsg.To.Add("support1@vendor.example");
                        oMsg.To.Add("support2@vendor.example");
                        oMsg.To.Add("support3@vendor.example");

                        oMsg.Subject = "[channel-manager] Unknown Site error";
                        oMsg.Body = "source: " + Source + "\nprocess: " + process
                            + "\nversion: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()
                            + "\ncommand line:" + System.Environment.CommandLine
                            + "\nerror: " + LogMsg;
                    }

                    try
                    {
                        // A failure to attach the log is ignored so the alert still goes out
                        // without it.
                        oMsg.Attachments.Add(new Attachment(filepath + @"log\" + logFileName));
                    }
                    catch
                    { }

                    SmtpServer = new SmtpClient("outbound.mailhop.org", 2525);
                    SmtpServer.Credentials = new NetworkCredential("SMTP_USERNAME", "SMTP_PASSWORD");
                    try
                    {
                        SmtpServer.Send(oMsg);
                        // Disposing the message also releases the attachment's handle on the log
                        // file.
                        oMsg.Dispose();
                    }
                    catch
                    {
                        // Releases the log file handle when sending fails, then records the
                        // current time shifted back 11 hours under LastError.
                        oMsg.Attachments.Dispose();
                        t = DateTime.Now;
                        t = t.AddHours(-11);
                        setConfigValue("LastError", t.ToString("dd-MMM-yyyy HH:mm:ss"));
                    }
                }
            }
            catch (Exception e) // most likely an error when writing the log file
            {
                // Panic.txt is a relative path, so it lands in the process's current directory,
                // not under filepath.
                oPMSLog = new StreamWriter(File.Open("Panic.txt", FileMode.Append));
                t = DateTime.Now;
                oPMSLog.WriteLine(t.ToString("yyyy/MM/dd HH:mm:ss") + " Error writing to logfile " + e.Message);
                t = DateTime.Now;
                oPMSLog.WriteLine(t.ToString("yyyy/MM/dd HH:mm:ss") + " " + message);
                Console.WriteLine("Error writing to logfile " + e.Message);
                oPMSLog.Close();
            }
        }

        /// <summary>
        /// A missing or unreadable pmsid comes back as "***" and starts the count at zero. With
        /// "000041" stored, GetID(true) saves and returns "000042", while GetID(false) returns
        /// "000041" and writes nothing. A non-numeric stored value makes Convert.ToInt32 throw.
        /// </summary>
        public string GetID(bool increment)
        {
            string s = getConfigValue("pmsid");
            if (s == "***")
            {
                s = "000000";
            }
            int iid = Convert.ToInt32(s);
            if (increment) iid++;
            string sid = iid.ToString("000000");
            if (increment) setConfigValue("pmsid", sid);
            return sid;
        }

        public string GetNextID()
        {
            return GetID(true);
        }

        //
        // Get path of executing assembly, MUST NOT rely on other code, MUST BE standlone because its used in other code!
        //   Path does not end with \
        //
        public static string getExecutablePath()
        {
            string path;
            int i;

            // Location is the full path of this assembly's file; cutting at the last separator
            // leaves its folder.
            path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            i = path.LastIndexOf(Path.DirectorySeparatorChar);

            return path.Substring(0, i);
        }

        public string getConfigValue(string Field)
        {
            string retValue;
            DataSet config = new DataSet();

            try
            {
                // The file is parsed afresh on every call, so values written by setConfigValue are
                // seen immediately.
                config.ReadXml(filepath + @"cm-config.xml");

                DataTable dt1 = config.Tables["Settings"];
                DataView Vw = new DataView(dt1);
                Vw.Sort = "FieldName";
                string[] aryFind = new string[] { Field };

                // Find needs the view sorted on the searched column, hence the Sort set just
                // above; -1 means no row has that name.
                int FieldIx = Vw.Find(aryFind);

                if (FieldIx != -1)
                    retValue = Vw[FieldIx]["FieldValue"].ToString();
                else
                    retValue = "***";
            }
            catch (Exception ex)
            {
                WriteLog("getConfigValue error: " + ex.Message);
                // "***" is the shared marker for both a missing key and an unreadable file, which
                // GetID relies on.
                retValue = "***";
            }

            return retValue;
        }
        public void setConfigValue(string Field, string Value)
        {
            DataSet config = new DataSet();

            try
            {
                // A failed read is treated as a missing file, and a new empty settings table is
                // written before the value is added.
                config.ReadXml(filepath + @"cm-config.xml");
            }
            catch // Configuration file does not exist, so it is create here!
            {
                WriteLog("Creating cm-configuration file");
                DataTable settings = new DataTable("settings");
                DataColumn dc1 = new DataColumn("fieldname", System.Type.GetType("System.String"));
                settings.Columns.Add(dc1);
                dc1 = new DataColumn("fieldvalue", System.Type.GetType("System.String"));
                settings.Columns.Add(dc1);
                config.Tables.Add(settings);
                config.WriteXml(filepath + @"cm-config.xml");
            }

            string retValue = Value;
            if (Field == "pmsid")
            {
                // pmsid is always stored as six zero-padded digits, so 42 becomes "000042"; a
                // non-numeric value throws here.
                retValue = Convert.ToInt32(Value).ToString("000000");
            }

            DataTable dt = config.Tables["settings"];
            DataView Vw = new DataView(dt);
            Vw.Sort = "fieldName";
            string[] aryFind = new string[] { Field };

            int FieldIx = Vw.Find(aryFind);

            // An existing name is overwritten in place; otherwise a new row is appended, so each
            // name keeps one row.
            if (FieldIx != -1)
            {
                DataRowView Rw = Vw[FieldIx];
                Rw.BeginEdit();
                Rw["fieldvalue"] = retValue;
                Rw.EndEdit();
                dt.AcceptChanges();

                WriteLog("updated " + Field + " = " + retValue);
            }
            else
            {
                DataRow NewRow = dt.NewRow();
                NewRow.BeginEdit();
                NewRow["fieldname"] = Field;
                NewRow["fieldvalue"] = retValue;
                NewRow.EndEdit();

                dt.Rows.Add(NewRow);
                dt.AcceptChanges();

                WriteLog("created " + Field + " = " + retValue);
            }

            // The whole DataSet is written back, replacing the file contents.
            config.WriteXml(filepath + @"cm-config.xml");
            config.Dispose();
        }

        public void writeInfile(string Status, string Message)
        {
            string strFilename;
            string strMsg;

            // Each call consumes a new ID, so every record goes to its own file, e.g. ID "000042"
            // gives in-cm-put-000042.txt.
            strFilename = GetID(true);

            TextWriter outFile = new StreamWriter(filepath + @"interface\in-cm-put-" + strFilename + ".txt");

            // The same ID is repeated as nine digits, so 42 becomes "000000042".
            strMsg = (Convert.ToInt32(strFilename).ToString("000000000") + " " + System.DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ");
            // Status is padded or cut to exactly 10 characters to keep the columns fixed.
            strMsg += Status.PadRight(10, ' ').Substring(0, 10);
            // The spaces in the format string are copied literally, so a 5-character message gives
            // "005" followed by seven spaces.
            strMsg += Message.Length.ToString("000       ");
            string filler = " ";
            // Builds a 40-space filler: one initial space plus 39 more.
            for (int L = 0; L < 39; L++)
                filler += " ";
            strMsg += filler;

            // PadRight only pads, so messages longer than 200 characters are written whole and the
            // record grows.
            strMsg += Message.PadRight(200, ' ');

            outFile.WriteLine(strMsg);
            outFile.Close();
        }

        static public Process PriorProcess()
        // Returns a System.Diagnostics.Process pointing to
        // a pre-existing process with the same name as the
        // current one, if any; or null if the current process
        // is unique.
        {
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                // Comparing the executable path as well as the name skips same-named programs
                // started from another folder.
                if ((p.Id != curr.Id) &&
                (p.MainModule.FileName == curr.MainModule.FileName))
                    return p;
            }
            return null;
        }

        public bool getSiteData(Hashtable sitedata)
        {
            StreamReader objReader = null;

            try
            {
                // Each line of the form key=value becomes one entry; WriteLog reads the keys "site
                // email" and "site name".
                objReader = new StreamReader(File.Open(filepath + @"External\satin-site-id.txt", FileMode.Open));

                while (!objReader.EndOfStream)
                {
                    string sLine = objReader.ReadLine();
                    string[] keyValue = sLine.Split('=');
                    // Lines without '=' are skipped, and only the text between the first and
                    // second '=' becomes the value.
                    if (keyValue.Length > 1)
                        sitedata.Add(keyValue[0].Trim(), keyValue[1].Trim());
                }
                objReader.Close();
            }
            catch
            {
                if (objReader != null) objReader.Close();
                return false;
            }
            // An existing file with no usable lines counts as failure, so WriteLog falls back to
            // the generic sender.
            if (sitedata.Count == 0) return false;
            return true;
        }

        public bool ServiceControl(string Filename, bool Start)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // ServiceController does not expose the executable path, so it is read from each
                // service's ImagePath value in the registry.
                string sRegistryServicePath = @"SYSTEM\CurrentControlSet\Services\" + service.ServiceName;
                RegistryKey regKeyLocalMachine = Registry.LocalMachine;
                RegistryKey regKeyAppRoot = regKeyLocalMachine.OpenSubKey(sRegistryServicePath);
                string sPathToExe = regKeyAppRoot.GetValue("ImagePath").ToString();
                regKeyAppRoot.Close();

                // The match is a case-insensitive substring test, so every service whose image
                // path contains Filename is started or stopped, unless it already is. The result is
                // always true.
                if (sPathToExe.ToLower().Contains(Filename.ToLower()))
                {
                    if (Start && service.Status != ServiceControllerStatus.Running)
                        service.Start();
                    else if (!Start && service.Status != ServiceControllerStatus.Stopped)
                        service.Stop();
                }
            }
            return true;
        }

        static public Process PriorProcess(bool includeParameters)
        {
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                // With includeParameters false, returns the first other same-named process whose
                // main window title contains "satin".
                if ((p.Id != curr.Id) && p.MainWindowTitle.Contains("satin"))
                    if (!includeParameters)
                        return p;
            }
            return null;
        }
    }
}
