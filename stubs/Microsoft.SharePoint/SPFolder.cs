// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): folders and files held in memory;
// a file in a library's folder is an item of that library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        private readonly SPFolder parent;
        private SPList list;

        internal SPFolder(SPWeb web, SPFolder parent, string name)
        {
            ParentWeb = web;
            this.parent = parent;
            Name = name;
            Properties = new Hashtable();
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
        }

        public SPWeb ParentWeb { get; private set; }

        public string Name { get; private set; }

        /// <summary>A folder handed out for a URL that holds none does not exist.</summary>
        public bool Exists
        {
            get { return parent != null ? parent.SubFolders.Contains(this) : ReferenceEquals(this, ParentWeb.RootFolder); }
        }

        public string Url
        {
            get { return parent == null || parent.Url.Length == 0 ? Name : parent.Url + "/" + Name; }
        }

        public string ServerRelativeUrl
        {
            get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }

        /// <summary>The folder's property bag.</summary>
        public Hashtable Properties { get; private set; }

        public SPFileCollection Files { get; private set; }

        public SPFolderCollection SubFolders { get; private set; }

        /// <summary>The library or list whose folder tree this folder is in, or null.</summary>
        internal SPList List
        {
            get { return list ?? (parent != null ? parent.List : null); }
            set { list = value; }
        }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update()
        {
        }

        /// <summary>Deletes the folder with its files and subfolders.</summary>
        public void Delete()
        {
            foreach (SPFolder folder in SubFolders.ToList())
                folder.Delete();
            foreach (SPFile file in Files.ToList())
                file.Delete();
            parent.SubFolders.Remove(this);
        }
    }

    public class SPFolderCollection : IEnumerable<SPFolder>
    {
        private readonly SPFolder owner;
        private readonly List<SPFolder> folders = new List<SPFolder>();

        internal SPFolderCollection(SPFolder owner)
        {
            this.owner = owner;
        }

        public int Count { get { return folders.Count; } }

        /// <summary>The subfolder of this name; throws ArgumentException when there is none.</summary>
        public SPFolder this[string strUrl]
        {
            get
            {
                SPFolder folder = Find(strUrl);
                if (folder == null)
                    throw new ArgumentException(string.Format("The folder {0} does not exist in {1}.", strUrl, owner.Url));
                return folder;
            }
        }

        public SPFolder Add(string strUrl)
        {
            SPFolder folder = Find(strUrl);
            if (folder == null)
            {
                folder = new SPFolder(owner.ParentWeb, owner, strUrl);
                folders.Add(folder);
            }
            return folder;
        }

        internal SPFolder Find(string name)
        {
            return folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal bool Contains(SPFolder folder)
        {
            return folders.Contains(folder);
        }

        internal void Remove(SPFolder folder)
        {
            folders.Remove(folder);
        }

        public IEnumerator<SPFolder> GetEnumerator() { return folders.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPFile
    {
        private byte[] content;

        internal SPFile(SPFolder folder, string name, byte[] content)
        {
            ParentFolder = folder;
            Name = name;
            this.content = content;
        }

        public SPFolder ParentFolder { get; private set; }

        public string Name { get; private set; }

        public bool Exists
        {
            get { return content != null && ParentFolder.Exists && ParentFolder.Files.Contains(this); }
        }

        /// <summary>The file's item in its library, or null for a file outside any library.</summary>
        public SPListItem ListItemAllFields { get; internal set; }

        /// <summary>The web parts saved on the page.</summary>
        internal List<WebPart> WebParts { get; } = new List<WebPart>();

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        public byte[] OpenBinary()
        {
            if (!Exists)
                throw new SPException(string.Format("The file {0} does not exist.", Name));
            return (byte[])content.Clone();
        }

        /// <summary>The stand-in keeps no versions and no locks: checking a file out or in leaves it as it is.</summary>
        public void CheckOut()
        {
        }

        public void CheckIn(string checkInComment)
        {
        }

        /// <summary>Copies the file to a web-relative or server-relative URL; throws when a file is there.</summary>
        public void CopyTo(string strNewUrl)
        {
            SPWeb web = ParentFolder.ParentWeb;
            string[] parts = web.Split(strNewUrl);
            web.GetFolder(string.Join("/", parts.Take(parts.Length - 1))).Files.Add(parts.Last(), OpenBinary(), false);
        }

        public void MoveTo(string newUrl)
        {
            CopyTo(newUrl);
            Delete();
        }

        /// <summary>Deletes the file and its item.</summary>
        public void Delete()
        {
            if (!Exists)
                throw new SPException(string.Format("The file {0} does not exist.", Name));
            ParentFolder.Files.Remove(this);
            if (ListItemAllFields != null)
                ListItemAllFields.ParentList.Remove(ListItemAllFields);
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(this);
        }

        internal void SaveBinary(byte[] bytes)
        {
            content = bytes;
        }
    }

    public class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder folder;
        private readonly List<SPFile> files = new List<SPFile>();

        internal SPFileCollection(SPFolder folder)
        {
            this.folder = folder;
        }

        public int Count { get { return files.Count; } }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            var buffer = new MemoryStream();
            file.CopyTo(buffer);
            return Add(urlOfFile, buffer.ToArray(), overwrite);
        }

        /// <summary>Adds the file, replacing one of the same name; the stand-in keeps no authors or times.</summary>
        public SPFile Add(string urlOfFile, byte[] file, SPUser createdBy, SPUser modifiedBy, DateTime timeCreated, DateTime timeLastModified)
        {
            return Add(urlOfFile, file, true);
        }

        /// <summary>Adds the content as a file of this folder, or of the folder a path below it (or a server-relative
        /// URL) names; an existing file is replaced only with overwrite. A file of a library gets its item.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            int slash = urlOfFile.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0)
            {
                string path = urlOfFile.Substring(0, slash);
                return folder.ParentWeb.GetFolder(path.StartsWith("/") || folder.Url.Length == 0 ? path : folder.Url + "/" + path)
                    .Files.Add(urlOfFile.Substring(slash + 1), file, overwrite);
            }
            if (!folder.Exists)
                throw new FileNotFoundException(string.Format("The folder {0} does not exist.", folder.Url));
            SPFile existing = Find(urlOfFile);
            if (existing != null)
            {
                if (!overwrite)
                    throw new SPException(string.Format("A file with the name {0}/{1} already exists.", folder.Url, urlOfFile));
                existing.SaveBinary((byte[])file.Clone());
                if (existing.ListItemAllFields != null)
                    existing.ListItemAllFields.Update();
                return existing;
            }
            var added = new SPFile(folder, urlOfFile, (byte[])file.Clone());
            files.Add(added);
            if (folder.List != null)
            {
                added.ListItemAllFields = new SPListItem(folder.List) { File = added };
                added.ListItemAllFields.Update();
            }
            return added;
        }

        internal SPFile Find(string name)
        {
            return files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal bool Contains(SPFile file)
        {
            return files.Contains(file);
        }

        internal void Remove(SPFile file)
        {
            files.Remove(file);
        }

        public IEnumerator<SPFile> GetEnumerator() { return files.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
