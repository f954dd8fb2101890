// Stand-in for the ZipStorer zip class that Manifest was written against, with only the members it
// calls; the work is handed on to the framework's ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private ZipArchive archive;

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return new ZipStorer { archive = new ZipArchive(File.Open(filename, FileMode.Open, access), ZipArchiveMode.Read) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            return entries;
        }

        public void ExtractFile(ZipFileEntry entry, string filename)
        {
            using (Stream input = entry.Entry.Open())
            using (Stream output = File.Create(filename))
                input.CopyTo(output);
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
