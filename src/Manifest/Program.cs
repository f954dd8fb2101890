/*
 * Updates local files from a manifest. The manifest path, download base address, network share and
 * working folder come from command-line key=value arguments. Main reads the manifest one line at a
 * time and passes each line to getFile. getFile decides whether the named file is missing or out
 * of date, moves an existing copy to backup and fetches a new one from a zip archive, the share or
 * the web. Archive names already handled are kept in a shared list across manifest lines.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.IO.Compression;
using Library;

namespace Manifest
{
    class Program
    {
        /// <summary>
        /// Logger and service controller shared by Main and getFile; its filepath is switched when
        /// a path argument is given.
        /// </summary>
        static ChannelManagerHelper helper;

        static string list;
        static string web;
        static string source;

        /// <summary>
        /// Working folder, always ending in a backslash; zip archives are downloaded into and
        /// opened from here.
        /// </summary>
        static string path;

        /// <summary>
        /// Maps a replaced file name to the full path it was moved from; keyed by name only, so a
        /// later line for the same name overwrites the entry.
        /// </summary>
        static Dictionary<string, string> uninstall;
        
        public static string[] directives = { "#UNKNOWN", "#SECTION", "#GET", "#IF", "#ENDIF", "#EXISTS", "#EXEC", "#NEXISTS", "#EOF" };
        public enum Directives
        {
            Unknown = 0,
            Section,
            Get,
            If,
            Endif,
            Exists,
            Nexists,
            EOF
        }

        /// <summary>
        /// Lower-cased zip names already used in this run, so an archive is downloaded at most once
        /// even when many manifest lines draw from it.
        /// </summary>
        public static List<string> zips = new List<string>();

        static string legalDirectivechars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        static string section = "";
        static bool currentState = true;

        static Stack<Boolean> ifblock;

        static void Main(string[] args)
        {
            // Default is the executable's folder; a path argument parsed below overrides it.
            path = ChannelManagerHelper.getExecutablePath() + "\\";
            helper = new ChannelManagerHelper("Manifest", "manifest.log", ChannelManagerHelper.getExecutablePath());
            ifblock = new Stack<Boolean>();
            uninstall = new Dictionary<string, string>();

            // Process command line args
            for(int x = 0; x < args.Length; x++)
            {
                // Splits on every '=', so an argument whose value itself contains '=' yields more
                // than two parts and is silently ignored.
                string[] parm = args[x].Split(new char[] { '=' });
                if(parm.Length == 2)
                {
                    switch(parm[0].ToLower())
                    {
                        case "list":
                            list = parm[1];
                            break;
                        case "web":
                            web = parm[1];
                            if (!web.ToLower().StartsWith("http://") && !web.ToLower().StartsWith("https://")) web = "http://" + web;
                            break;
                        case "source":
                            source = parm[1];
                            break;
                        case "path":
                            path = parm[1];
                            // Ensures later concatenation works: "path=C:\apps" becomes "C:\apps\"
                            // before "backup" or an archive name is appended.
                            if (!path.EndsWith("\\")) path += "\\";
                            helper.filepath = path;
                            break;
                        default:
                            break;
                    }
                }
            }
            
            // Check paths are in place
            if (!Directory.Exists(path + "backup"))
                Directory.CreateDirectory(path + "backup");
            if (!Directory.Exists(path + "temp"))
                Directory.CreateDirectory(path + "temp");

            // Check Manifest File
            if (!File.Exists(list))
            {
                // Nothing else runs without a manifest, but the backup and temp folders above have
                // already been created.
                helper.WriteLog("list file [" + list + "] does not exist", -100);
                return;
            }

            // Process Manifest File
            helper.WriteLog("Opening manifest file " + list);
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(File.Open(list, FileMode.Open));
            }
            catch (Exception e)
            {
                helper.WriteLog("Error opening manifest file " +e.Message, -101);
                return;
            }

            // Each line is handled fully, including any downloads and service restarts, before the
            // next one is read.
            while (sr.Peek() >= 0)
            {
                // read files
                getFile(sr.ReadLine());
            }
            sr.Close();
        }

        public static void getFile(string parameter)
        {
            // file parameters
            string version = "";
            string file = "";
            DateTime mindate = new DateTime(1970, 1, 1);
            string folder = ".\\";
            string storage = "";
            bool service = false;
            long size = 0;
            // process parameters
            string[] parms = parameter.Split(new char[] { '|' });
            foreach(string parm in parms)
            {
                string[] parmdata = parm.Split(new char[] { '=' });
                switch (parmdata[0])
                {
                    case "version":
                        if(parmdata.Length == 2)
                            version = parmdata[1];
                        break;
                    case "file":
                        if (parmdata.Length == 2)
                            file = parmdata[1];
                        break;
                    // The default of 1970-01-01 means no date was given. If parsing fails,
                    // TryParse sets mindate to DateTime.MinValue, so the date branch is taken but
                    // can never ask for replacement.
                    case "min-date":
                        if (parmdata.Length == 2)
                            if(!DateTime.TryParse(parmdata[1], out mindate))
                                helper.WriteLog("Cannot parse date " + parmdata[1], -4);
                        break;
                    case "folder":
                        if (parmdata.Length == 2)
                            folder = parmdata[1];
                        break;
                    case "storage":
                        if (parmdata.Length == 2)
                            storage = parmdata[1];
                        break;
                    // A size of 0, whether from the default or a failed parse, turns the size
                    // check off.
                    case "size":
                        if (parmdata.Length == 2)
                            if (!long.TryParse(parmdata[1], out size))
                                helper.WriteLog("Cannot parse number " + parmdata[1], -5);
                        break;
                    // Only "true" or "yes", in any case, turn the flag on; any other value leaves
                    // it false.
                    case "service":
                        if (parmdata.Length == 2)
                            if (parmdata[1].ToLower() == "true" || parmdata[1].ToLower() == "yes")
                                service = true;
                        break;
                    default:
                        break;
                }
            }
            helper.WriteLog("==========================================");
            helper.WriteLog("File to check ->" + file);
            
            bool replace = false;
            
            bool exists = false;
            // Missing separator is added, so "C:\bin" with "a.dll" gives "C:\bin\a.dll".
            if (!folder.EndsWith("\\")) folder += "\\";
            string fp = folder + file;
            if (File.Exists(fp))
            {
                exists = true;
                // Only one test applies, in order version, then date, then size. The version test
                // is a plain string inequality, so an older or differently formatted version also
                // triggers replacement.
                if(version != "")
                {
                    helper.WriteLog("store version: " + version + " current version: " + FileVersionInfo.GetVersionInfo(fp).FileVersion);
                    if( FileVersionInfo.GetVersionInfo(fp).FileVersion != version)
                        replace = true;
                }
                else if(mindate != DateTime.Parse("1970-01-01"))
                {
                    helper.WriteLog("store date: " + mindate.ToShortDateString() + " current date: " + File.GetCreationTime(fp).ToShortDateString());
                    if (mindate > File.GetCreationTime(fp))
                        replace = true;
                }
                else if(size != 0)
                {
                    FileInfo fi = new FileInfo(fp);
                    helper.WriteLog("Store size: " + size.ToString() + " Current size: " + fi.Length.ToString());
                    if (fi.Length != size)
                        replace = true;
                }
            }
            else
            {
                exists = false;
                replace = true;
            }

            if (exists && replace) // move file to backup
            {
                // This backup folder is resolved against the current working directory, not
                // against path.
                if (!Directory.Exists(".\\backup"))
                    Directory.CreateDirectory(".\\backup");
                if (File.Exists(".\\backup\\" + file))
                    File.Delete(".\\backup\\" + file);
                File.Move(fp, ".\\backup\\" + file);
                // The entry is recorded only once the move has succeeded, since File.Move throws
                // otherwise.
                uninstall[file] = fp;
            }
            
            if (replace)
            {
                // stop service if required
                helper.WriteLog("File will be replaced/inserted");

                // The file name is passed as the service name: false before the file is touched,
                // true after it is written.
                if(service)
                    helper.ServiceControl(file, false);
                
                // does the source file come from a zip
                if (storage.ToLower().IndexOf(".zip") != -1)
                {
                    // make sure we have the zip file
                    if (!File.Exists(path + storage) && !zips.Contains(storage.ToLower()))
                    {
                        // The archive is saved under path, not fp; the wanted file is extracted
                        // from it below.
                        WebClient webget = new WebClient();
                        try
                        {
                            if (!web.EndsWith("/")) web += "/";
                            webget.DownloadFile(web + storage, path + storage);
                        }
                        catch (Exception e)
                        {
                            helper.WriteLog("Error downloading file from web..." + e.Message);
                            if (exists) File.Move(".\\backup\\" + file, fp);
                            if (service) helper.ServiceControl(file, true);
                            return;
                        }
                    }
                    // Added even when the archive was already listed, which is harmless because
                    // only Contains is checked.
                    zips.Add(storage.ToLower());

                    ZipStorer zf = ZipStorer.Open(path + storage, FileAccess.Read);
                    List<ZipStorer.ZipFileEntry> zfd = zf.ReadCentralDir();
                    foreach (ZipStorer.ZipFileEntry entry in zfd)
                    {
                        // Matches by bare file name, ignoring folders inside the archive, and
                        // extracts only the first match. If nothing matches, nothing is written to
                        // fp and the old file stays in backup.
                        if (Path.GetFileName(entry.FilenameInZip) == file)
                        {
                            zf.ExtractFile(entry, fp);
                            break;
                        }
                    }
                    zf.Close();
                }
                else
                {
                    // source is on lan
                    if (!File.Exists(source + storage))
                    {
                        // source is on the web
                        helper.WriteLog("Downloading " + storage);
                        // The share copy is preferred; the web is tried only when source+storage
                        // is absent.
                        WebClient webget = new WebClient();
                        try
                        {
                            if (!web.EndsWith("/")) web += "/";
                            webget.DownloadFile(web + storage, fp);
                        }
                        catch(Exception e)
                        {
                            helper.WriteLog("Error downloading file from web..." + e.Message);
                            // Unlike the zip branch, this failure does not return, so a flagged
                            // service is still restarted below.
                            if (exists) File.Move(".\\backup\\" + file, fp);
                        }
                    }
                    else
                    {
                        // Overwrites any file at fp, though an existing one has normally been
                        // moved to backup already.
                        File.Copy(source + storage, fp, true);
                    }
                }
                // restart service if required
                if (service)
                {
                    // Runs after every replacement attempt on this branch, including a failed
                    // download.
                    helper.WriteLog("Starting Service");
                    helper.ServiceControl(file, true);
                }
            }
            else
            {
                helper.WriteLog("File not replaced");
            }
        }
    }
}
