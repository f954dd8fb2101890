/*
 * Reads a list file of directives, each a '#' followed by letters and a parenthesised parameter,
 * and runs them one at a time until an end marker. Mainly parses key=value arguments, loads the
 * whole list into memory and alternates getCommand, which consumes text from the front of the
 * buffer, with executeCommand. All state is held in static fields shared by every method,
 * including the logger, the current section, the uninstall map and the condition state. Mainly
 * must run first, because getCommand and executeCommand use the helper and ifblock objects it
 * creates.
 */
using Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Manifest
{
    class backup
    {
        /// <summary>
        /// Command turns a name's position in this array into a Directives value by casting the
        /// index, so the order of entries decides the enum value each name receives: "#GET" at
        /// index 2 becomes Directives.Get.
        /// </summary>
        public static string[] directives = new string[]{
                                          "#UNKNOWN", "#SECTION", "#GET", "#IF", "#ENDIF",
                                          "#EXISTS", "#EXEC", "#NEXISTS", "#EOF"};

        /// <summary>
        /// The comparison uppercases the data, so lowercase letters also extend a name. Any other
        /// character, such as '(' or a space, ends it: "#get(x)" yields "#get".
        /// </summary>
        private static string legalDirectivechars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Created in Mainly. getCommand, getFile and executeCommand log through it, so it must
        /// exist before any of them is called.
        /// </summary>
        private static ChannelManagerHelper helper;

        private static string list;

        private static string web;

        private static string source;

        private static string target;

        /// <summary>
        /// Starts as the executable's path. A path= argument replaces it and gets a trailing
        /// backslash.
        /// </summary>
        private static string path;

        /// <summary>
        /// Holds the parameter text of the most recent #SECTION.
        /// </summary>
        private static string section = "";

        public enum Directives
        {
            Unknown = 0,
            Section = 1,
            Get = 2,
            If = 3,
            Endif = 4,
            Exists = 5,
            Nexists = 6,
            EOF = 7
        }

        /// <summary>
        /// Holds the uppercased command text, its raw parameter text and the resolved directive.
        /// The directive stays Unknown when the text matches no entry in directives.
        /// </summary>
        public class Command
        {
            public Directives directive = Directives.Unknown;

            public string command;

            public string parameters;
            
            /// <summary>
            /// getCommand returns this when no '(' follows a name. Its Unknown directive makes
            /// executeCommand do nothing.
            /// </summary>
            public Command()
            {
                command = "#UNKNOWN";
                parameters = "";
            }

            public Command(string _command, string _parameters)
            {
                command = _command.ToUpper();
                parameters = _parameters;
                // A linear search over the directives table. The first match sets the directive
                // and stops the search.
                for(int i = 0; i < directives.Length; i++)
                    if (command.ToUpper() == directives[i])
                    {
                        directive = (Directives)i;
                        return;
                    }
            }
        }

        /// <summary>
        /// Maps a file name to the path it was moved from. It is recreated at every #SECTION, so it
        /// is null until the first one, and Add throws when the same file name is added twice in a
        /// section.
        /// </summary>
        private static Dictionary<string,string> uninstall;

        /// <summary>
        /// Condition state used by #GET and #EXISTS. Starts true and is restored by #ENDIF.
        /// </summary>
        private static bool currentState = true;

        /// <summary>
        /// Reads the list file and executes its directives one after another until #EOF.
        /// Directives are compared without regard to upper and lowercase.
        /// </summary>
        /// <param name="args"></param>
        /// Parameters:
        /// list=filename <file to use as list>
        /// web=<url where files are to be stored>
        /// source=<directory which is base directory for all the files>
        /// target=<target directory>
        /// path=<folder for the log>
        
        static void Mainly(string[] args)
        {
            path = ChannelManagerHelper.getExecutablePath();
            // The logger is built before the arguments are read, so a path= argument later
            // redirects it through helper.filepath.
            helper = new ChannelManagerHelper("Manifest","manifest.log",ChannelManagerHelper.getExecutablePath());
            ifblock = new Stack<bool>();
            foreach(string s in args)
            {
                // Only arguments that split into exactly two parts are used, so "list=a=b" is
                // ignored. Keys are matched in lowercase.
                string[] commands = s.Split('=');
                if (commands.Length == 2)
                {
                    switch (commands[0].ToLower())
                    {
                        case "list": list = commands[1]; break;
                        case "web": web = commands[1]; break;
                        case "source": source = commands[1]; break;
                        case "target": target = commands[1]; break;
                        case "path": path = commands[1]; if (!path.EndsWith("\\")) path += "\\";
                                     helper.filepath = path; break;
                    }
                }
            }
            // Without a list= argument, list is null and File.Exists returns false, so the run
            // stops with code -100.
            if (!File.Exists(list))
            {
                helper.WriteLog("list file [" + list + "] does not exist", -100);
                return;
            }
            StreamReader f = null;
            try
            {
                f = new StreamReader(File.Open(list, FileMode.Open));
            }
            catch(Exception e)
            {
                helper.WriteLog("Error opening manifest file " + e.Message, -101);
                return;
            }
            // The whole list is read into body, and each getCommand call shortens it through the
            // ref parameter.
            string body = f.ReadToEnd();
            Command command = getCommand(ref body);
            executeCommand(command);
            // The loop ends only when a command's text is "#EOF". That comes from running out of
            // '#', from an unclosed parameter, or from an explicit "#eof(...)"; a bare "#EOF"
            // without '(' comes back as #UNKNOWN.
            while (command.command != "#EOF")
            {
                command = getCommand(ref body);
                executeCommand(command);
            }
        }

        /// <summary>
        /// Checks a file against the required version, minimum date or size. A file that needs to be
        /// replaced is moved into the backup folder and noted for uninstall, then the storage location
        /// is prepared for the download.
        /// </summary>
        /// <param name="parameter"></param>
        public static void getFile(string parameter)
        {
            string version = "";
            string file = "";
            // 1970-01-01 and a size of 0 serve as markers that no date or size was given.
            DateTime mindate = new DateTime(1970, 1, 1);
            string folder = "";
            string storage = "";
            long size = 0;
            bool service=false;
            // Parameters use the form "key=value|key=value". Keys are case-sensitive, unknown keys
            // are skipped, and a value containing '=' is dropped because the split then has more
            // than two parts.
            foreach (string p in parameter.Split('|'))
            {
                string[] cmd = p.Split('=');
                switch (cmd[0])
                {
                    case "version": if (cmd.Length == 2) version = cmd[1]; break;
                    case "file": if (cmd.Length == 2) file = cmd[1]; break;
                    case "min-date": if (cmd.Length == 2)
                            if (!DateTime.TryParse(cmd[1], out mindate)) helper.WriteLog("Cannot parse date " + cmd[1], -4);
                        break;
                    case "folder": if (cmd.Length == 2) folder = cmd[1]; break;
                    case "storage": if (cmd.Length == 2) storage = cmd[1]; break;
                    case "size": if (cmd.Length == 2) if (!long.TryParse(cmd[1],out size)) helper.WriteLog("Cannot parse number " + cmd[1], -5);break;
                    case "service": if (cmd.Length == 2 && (cmd[1].ToLower() == "true" || cmd[1].ToLower() == "yes")) service = true; break;          
                }
            }
            bool copyfile = true;
            bool exists = false;
            string from = file;
            if (folder != "")
            {
                if (!folder.EndsWith("\\")) folder += "\\";
                // For example, folder "C:\app" and file "x.dll" give "C:\app\x.dll".
                from = folder + file;
            }
            if (File.Exists(from))
            {
                // Only the first criterion given is checked, in the order version, then min-date,
                // then size. Versions are compared as exact strings.
                if (version != "")
                {
                    helper.WriteLog("file version required: " + version + " File actual version " + FileVersionInfo.GetVersionInfo(from).FileVersion);
                    if (FileVersionInfo.GetVersionInfo(from).FileVersion != version) copyfile = true;
                }
                else if (mindate != DateTime.Parse("1970-01-01"))
                {
                    helper.WriteLog("file datetime required: " + mindate.ToShortDateString() + " actual datetime: " + File.GetLastWriteTime(from).ToShortDateString());
                    if ( mindate > File.GetLastWriteTime(from))
                        copyfile= true;
                }
                else if ( size != 0)
                {
                    FileInfo fi = new FileInfo(from);
                    helper.WriteLog("File size required: " + size.ToString() + " actual size: " + fi.Length.ToString());
                    if ( fi.Length != size)
                        copyfile = true;
                }
            }
            else 
            {
                exists = false;
                copyfile = true;
            }
            if (exists && copyfile)
            {
                // The backup folder is relative to the current working directory. An old copy is
                // deleted first because File.Move throws when the destination exists.
                if (!Directory.Exists(".\\backup")) Directory.CreateDirectory(".\\backup");
                if (File.Exists(".\\backup\\" + file)) File.Delete(".\\backup\\" + file);
                File.Move(from, ".\\backup\\" + file);
                uninstall.Add(file, from);
            }
            if (copyfile)
            {
                ftp f = new ftp(storage, "anonymous", "anonymous@ftp.example");
            }
        }

        /// <summary>
        /// This routine handles one command and will return the next available command with it parameters which also includes a nested '('. 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Command getCommand(ref string data)
        {
            // Any text before the first '#' is skipped.
            int pos = data.IndexOf('#');
            if (pos == -1)
                return new Command("#EOF", "");
            int i = pos + 1;
            while (legalDirectivechars.IndexOf(data.ToUpper()[i]) != -1) i++;
            string command = data.Substring(pos, i - pos);
            // The name is removed from data even when no parameters follow, so the next call moves
            // past it.
            data = data.Substring(i);
            // The '(' may appear anywhere after the name, not only directly after it.
            pos = data.IndexOf('(');
            if (pos == -1)
            {
                helper.WriteLog("Command " + command + " has no parameters ", -1);
                return new Command();
            }
            // Counts nesting until the closing parenthesis drives it to -1. For "(a(b)c)", the
            // loop stops with i at 7, and Substring(1, 5) gives "a(b)c".
            int nested = 0;
            i = pos + 1;
            while (nested != -1)
            {
                if (data[i] == '(') nested++;
                else if (data[i] == ')') nested--;
                i++;
                // Reaching the end of the text before the closing parenthesis returns #EOF, which
                // ends the run.
                if (i == data.Length && nested != -1)
                {
                    helper.WriteLog("Command " + command + " parameter is not completed properly ");
                    return new Command("#EOF", "");
                }
            }
            string parameter = data.Substring(pos + 1, i - pos - 2);
            return new Command(command, parameter);
        }

        /// <summary>
        /// Stack of condition states for nested blocks. #ENDIF pops one and restores the enclosing
        /// state, or true at the top level.
        /// </summary>
        static Stack<bool> ifblock;


        /// <summary>
        /// Directives without a case here, such as If, Nexists and Unknown, have no effect.
        /// </summary>
        public static void executeCommand(Command command)
        {
            switch (command.directive)
            {
                case Directives.Section: section = command.parameters; uninstall = new Dictionary<string, string>(); break;
                case Directives.Endif: if (ifblock.Count == 0)
                        helper.WriteLog("Error #ENDIF without matching #IF", -3);
                    else
                    {
                        ifblock.Pop();
                        if (ifblock.Count > 0)
                            currentState = ifblock.Peek();
                        else currentState = true;
                    }
                    break;
                case Directives.EOF: break;
                // Get and Exists share this test, which treats the parameters as a file path. It
                // runs only while the state is true, so once a check fails, later checks are
                // skipped until #ENDIF resets the state.
                case Directives.Get:
                case Directives.Exists: 
                    if (currentState)
                        if (File.Exists(command.parameters))
                            currentState = true; 
                        else 
                            currentState = false; 
                    break;
            }
        }
    }
}
