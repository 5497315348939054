// Stand-in for ComponentAce ZipForge.NET (ZipForge.dll): opens and extracts zip archives through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ComponentAce.Compression.ZipForge
{
    public class ZipForge : IDisposable
    {
        private ZipArchive archive;

        /// <summary>The archive file that OpenArchive(FileMode) opens.</summary>
        public string FileName { get; set; }

        /// <summary>The folder that extracted files are written under.</summary>
        public string BaseDir { get; set; }

        public void OpenArchive(FileMode fileMode)
        {
            archive = new ZipArchive(new FileStream(FileName, fileMode), ZipArchiveMode.Read, false);
        }

        /// <summary>Extracts the entries whose names match the mask (* and ? wildcards) under BaseDir, keeping their paths.</summary>
        public void ExtractFiles(string fileMask)
        {
            var pattern = new Regex("^" + Regex.Escape(fileMask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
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

        public void CloseArchive()
        {
            if (archive != null)
                archive.Dispose();
            archive = null;
        }

        public void Dispose()
        {
            CloseArchive();
        }
    }
}
