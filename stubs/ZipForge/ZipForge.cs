// Stand-in for ComponentAce ZipForge.NET (ZipForge.dll): opens and extracts zip archives through System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ComponentAce.Compression.Archiver;

namespace ComponentAce.Compression.ZipForge
{
    public class ZipForge : IDisposable
    {
        private ZipArchive archive;
        private List<ZipArchiveEntry> found;
        private int next;

        /// <summary>The archive file that OpenArchive(FileMode) opens.</summary>
        public string FileName { get; set; }

        /// <summary>The folder that extracted files are written under.</summary>
        public string BaseDir { get; set; }

        /// <summary>With Recurse false, names are looked up in the archive's top folder only.</summary>
        public ArchiverOptions Options { get; } = new ArchiverOptions();

        public void OpenArchive(FileMode fileMode)
        {
            archive = new ZipArchive(new FileStream(FileName, fileMode), ZipArchiveMode.Read, false);
        }

        /// <summary>Opens the archive in the stream, which stays open; create makes a new one in it.</summary>
        public void OpenArchive(Stream stream, bool create)
        {
            archive = new ZipArchive(stream, create ? ZipArchiveMode.Create : ZipArchiveMode.Read, true);
        }

        /// <summary>Extracts the entries whose names match the mask (* and ? wildcards) under BaseDir, keeping their paths.</summary>
        public void ExtractFiles(string fileMask)
        {
            var pattern = Mask(fileMask);
            string root = Path.GetFullPath(BaseDir ?? ".");
            foreach (ZipArchiveEntry entry in archive.Entries.Where(e => pattern.IsMatch(e.Name) || pattern.IsMatch(e.FullName)))
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException(string.Format("The entry {0} lies outside the base folder.", entry.FullName));
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }

        /// <summary>The text of the file of this name (a path below the top folder, or a name anywhere with Recurse).</summary>
        public void ExtractToString(string fileName, out string text)
        {
            using (var reader = new StreamReader(Entry(fileName).Open(), Encoding.UTF8))
                text = reader.ReadToEnd();
        }

        public void ExtractToStream(string fileName, Stream stream)
        {
            using (Stream content = Entry(fileName).Open())
                content.CopyTo(stream);
        }

        /// <summary>Starts a search of the entries whose file names match the mask; false when none does.</summary>
        public bool FindFirst(string fileMask, ref ArchiveItem item)
        {
            var pattern = Mask(fileMask);
            found = Searched().Where(e => e.Name.Length == 0 || pattern.IsMatch(e.Name)).ToList();
            next = 0;
            return FindNext(ref item);
        }

        /// <summary>The next entry of the search; false after the last one.</summary>
        public bool FindNext(ref ArchiveItem item)
        {
            if (found == null || next >= found.Count)
                return false;
            ZipArchiveEntry entry = found[next++];
            string fullName = entry.FullName.Replace('\\', '/');
            item = new ArchiveItem
            {
                FileName = entry.Name,
                FullName = fullName,
                StoredPath = fullName.Substring(0, fullName.Length - entry.Name.Length)
            };
            return true;
        }

        public void CloseArchive()
        {
            if (archive != null)
                archive.Dispose();
            archive = null;
            found = null;
        }

        public void Dispose()
        {
            CloseArchive();
        }

        /// <summary>The entries a search or a lookup sees: with Recurse, every one; else those of the top folder.</summary>
        private IEnumerable<ZipArchiveEntry> Searched()
        {
            return archive.Entries.Where(e => Options.Recurse || e.FullName.Replace('\\', '/').TrimEnd('/').IndexOf('/') < 0);
        }

        private ZipArchiveEntry Entry(string fileName)
        {
            string name = fileName.Replace('\\', '/');
            ZipArchiveEntry entry = Searched().FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase))
                ?? (Options.Recurse ? Searched().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) : null);
            if (entry == null)
                throw new FileNotFoundException(string.Format("The archive holds no file {0}.", fileName));
            return entry;
        }

        /// <summary>A file mask with * and ? wildcards; "*.*" matches every name, with or without an extension.</summary>
        private static Regex Mask(string fileMask)
        {
            if (fileMask == "*.*")
                fileMask = "*";
            return new Regex("^" + Regex.Escape(fileMask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }
    }
}

namespace ComponentAce.Compression.Archiver
{
    public class ArchiverOptions
    {
        public bool Recurse { get; set; }
    }

    /// <summary>An entry found by FindFirst or FindNext: its name, its folder in the archive ("" or "a/b/"), and both together.</summary>
    public class ArchiveItem
    {
        public string FileName { get; set; }

        public string FullName { get; set; }

        public string StoredPath { get; set; }
    }
}
