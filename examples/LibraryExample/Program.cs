/*
 * Exercises ChannelManagerHelper end to end against one folder: logging, config values, the ID
 * counter, an interface record, site data and version. It prints each result so the effects on
 * disk can be checked by hand.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Library;

namespace LibraryExample
{
    // Calls ChannelManagerHelper on the folder given on the command line and prints what comes back.
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument the helper works in the current directory. The third argument is
            // the folder that holds the log, the config file and the interface folder.
            ChannelManagerHelper helper = new ChannelManagerHelper("LibraryExample", "example.log", args.Length > 0 ? args[0] : ".");

            helper.WriteLog("example started");
            helper.WriteLog("example alert", -1);
            Console.WriteLine("LastError: " + helper.getConfigValue("LastError"));

            helper.setConfigValue("greeting", "hello");
            Console.WriteLine("getConfigValue(greeting): " + helper.getConfigValue("greeting"));
            Console.WriteLine("getConfigValue(missing): " + helper.getConfigValue("missing"));
            Console.WriteLine("GetNextID(): " + helper.GetNextID());

            // writeInfile puts its record in the interface folder under filepath, so that folder
            // is made first.
            Directory.CreateDirectory(helper.filepath + @"interface");
            helper.writeInfile("OK", "example message");
            foreach (string name in Directory.GetFiles(helper.filepath + @"interface"))
                Console.WriteLine("writeInfile: " + Path.GetFileName(name) + " [" + File.ReadAllText(name).TrimEnd() + "]");

            Hashtable site = new Hashtable();
            Console.WriteLine("getSiteData: " + helper.getSiteData(site));
            foreach (DictionaryEntry entry in site)
                Console.WriteLine("  " + entry.Key + " = " + entry.Value);

            Console.WriteLine("getVersion(): " + helper.getVersion());
            // PriorProcess is static and can return null, which is printed as none.
            Process prior = ChannelManagerHelper.PriorProcess();
            Console.WriteLine("PriorProcess(): " + (prior == null ? "none" : prior.Id.ToString()));
        }
    }
}
