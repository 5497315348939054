using System;
using System.IO;
using System.Text;
using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Renames lists and writes the default files of the configuration files library.
    /// </summary>
    public static class ListHelperUtility
    {
        /// <summary>
        /// Gives the list its new title, keeping its content. Nothing happens when the web has no
        /// list of the old title or already has one of the new title.
        /// </summary>
        public static void RenameList(SPWeb web, string oldTitle, string newTitle)
        {
            if (web.ListExists(oldTitle) && !web.ListExists(newTitle))
            {
                SPList list = web.Lists[oldTitle];
                list.Title = newTitle;
                list.Update();
            }
        }

        /// <summary>
        /// Adds the embedded text file of this name to the folder as UTF-8, replacing a file of the
        /// same name.
        /// </summary>
        public static void AddTextFileToFolder(SPFolder folder, SPUser user, string fileName)
        {
            AddFile(folder, user, fileName, Encoding.UTF8.GetBytes(EmbeddedFileHelper.GetEmbeddedFileContent(fileName)));
        }

        /// <summary>
        /// Adds the embedded file of this name to the folder byte for byte, replacing a file of the
        /// same name.
        /// </summary>
        public static void AddBinaryFileToFolder(SPFolder folder, SPUser user, string fileName)
        {
            using (Stream stream = EmbeddedFileHelper.GetEmbeddedFileStream(fileName))
            using (var content = new MemoryStream())
            {
                stream.CopyTo(content);
                AddFile(folder, user, fileName, content.ToArray());
            }
        }

        /// <summary>
        /// Writes the content under the file name, after copying a file already there to the same
        /// name with the backup suffix ("a.xaml" to "a_backup.xaml"). An empty content writes
        /// nothing.
        /// </summary>
        public static void AddFileToFolderAndBackUpExsiting(SPFolder folder, SPUser user, string fileName, string content)
        {
            if (string.IsNullOrEmpty(content))
                return;

            SPFile existing = folder.ParentWeb.GetFile(folder.ServerRelativeUrl + "/" + fileName);
            if (existing.Exists)
            {
                string backupName = Path.GetFileNameWithoutExtension(fileName) + ListConstants.BackupFileSurfix + Path.GetExtension(fileName);
                AddFile(folder, user, backupName, existing.OpenBinary());
            }
            AddFile(folder, user, fileName, Encoding.UTF8.GetBytes(content));
        }

        private static void AddFile(SPFolder folder, SPUser user, string fileName, byte[] content)
        {
            folder.Files.Add(fileName, content, user, user, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime());
        }
    }
}
