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
            ChannelManagerHelper G = new ChannelManagerHelper("LibraryExample", "example.log", args.Length > 0 ? args[0] : ".");

            G.WriteLog("example started");
            G.WriteLog("example alert", -1);
            Console.WriteLine("LastError: " + G.getConfigValue("LastError"));

            G.setConfigValue("greeting", "hello");
            Console.WriteLine("getConfigValue(greeting): " + G.getConfigValue("greeting"));
            Console.WriteLine("getConfigValue(missing): " + G.getConfigValue("missing"));
            Console.WriteLine("GetNextID(): " + G.GetNextID());

            Directory.CreateDirectory(G.filepath + @"interface");
            G.writeInfile("OK", "example message");
            foreach (string name in Directory.GetFiles(G.filepath + @"interface"))
                Console.WriteLine("writeInfile: " + Path.GetFileName(name) + " [" + File.ReadAllText(name).TrimEnd() + "]");

            Hashtable site = new Hashtable();
            Console.WriteLine("getSiteData: " + G.getSiteData(site));
            foreach (DictionaryEntry entry in site)
                Console.WriteLine("  " + entry.Key + " = " + entry.Value);

            Console.WriteLine("getVersion(): " + G.getVersion());
            Process prior = ChannelManagerHelper.PriorProcess();
            Console.WriteLine("PriorProcess(): " + (prior == null ? "none" : prior.Id.ToString()));
        }
    }
}
