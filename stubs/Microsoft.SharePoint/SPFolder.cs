// Stand-in for Microsoft.SharePoint.dll (SharePoint Server object model): folders and files held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        private readonly SPFolder parent;

        internal SPFolder(SPWeb web, SPFolder parent, string name)
        {
            ParentWeb = web;
            this.parent = parent;
            Name = name;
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

        public SPFileCollection Files { get; private set; }

        public SPFolderCollection SubFolders { get; private set; }

        /// <summary>Changes are held at once; Update has nothing left to save.</summary>
        public void Update()
        {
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

        public Stream OpenBinaryStream()
        {
            if (!Exists)
                throw new FileNotFoundException(string.Format("The file {0} does not exist.", Name));
            return new MemoryStream(content, false);
        }

        public void Delete()
        {
            if (!Exists)
                throw new FileNotFoundException(string.Format("The file {0} does not exist.", Name));
            ParentFolder.Files.Remove(this);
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

        /// <summary>Adds the stream's content as a file of this folder; an existing file is replaced only with overwrite.</summary>
        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            if (!folder.Exists)
                throw new FileNotFoundException(string.Format("The folder {0} does not exist.", folder.Url));
            var buffer = new MemoryStream();
            file.CopyTo(buffer);
            SPFile existing = Find(urlOfFile);
            if (existing != null)
            {
                if (!overwrite)
                    throw new SPException(string.Format("A file with the name {0}/{1} already exists.", folder.Url, urlOfFile));
                existing.SaveBinary(buffer.ToArray());
                return existing;
            }
            var added = new SPFile(folder, urlOfFile, buffer.ToArray());
            files.Add(added);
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
