/*
 * Keeps map tile images in isolated storage, one subfolder per cache id, capped at about 10 MB of
 * non-persisted tiles. The static constructor opens the user store, creates the root folder and
 * reloads two JSON indices. AccessLog is keyed by folder plus file name and holds each tile's size
 * and last access time; Folders maps cache ids to folder names. Both indices are rewritten on
 * application exit. AddToCache writes a tile, records it and trims the cache; IsCached and Get
 * read back through the same folder mapping, and Get refreshes the access time that trimming sorts
 * by.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace ESRI.ArcGIS.Client.Utils
{
    internal static class TileCacheManager
    {
        private const string cachefolder = "__esriMapTileCache";
        private const long MaxCacheSize = 10485760; // 10 MB (10 * 1024 * 1024)
        /// <summary>
        /// Set false when isolated storage cannot be opened; IsCached and AddToCache then do
        /// nothing, while Get and RemoveFromCache do not check it.
        /// </summary>
        private static bool CacheEnabled = true;
        private static Dictionary<string, CacheEntry> AccessLog;
        private static IsolatedStorageFile storage;
        private static Dictionary<string, string> Folders = new Dictionary<string, string>();

        private static bool FileExists(string file)
        {
            // GetFileNames with a full path serves as an existence test: a non-empty result means
            // the file exists.
            string[] files = storage.GetFileNames(cachefolder + "\\" + file);
            return files.Length > 0;
        }

        private static bool DirectoryExists(string directory)
        {
            string[] files = storage.GetDirectoryNames(cachefolder + "\\" + directory);
            return files.Length > 0;
        }

        static TileCacheManager()
        {
            try
            {
                storage = IsolatedStorageFile.GetUserStoreForAssembly();
                if (!DirectoryExists(""))
                    storage.CreateDirectory(cachefolder);
            }
            catch
            {
                // Returning here also skips loading the indices and hooking Exit, so AccessLog
                // stays null.
                CacheEnabled = false;
                return;
            }

            if (FileExists("\\AccessLog.json"))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Dictionary<string, CacheEntry>));
                using (IsolatedStorageFileStream f2 = new IsolatedStorageFileStream(cachefolder + "\\AccessLog.json", FileMode.Open, storage))
                {
                    try
                    {
                        AccessLog = ser.ReadObject(f2) as Dictionary<string, CacheEntry>;
                    }
                    catch (SerializationException)
                    {
                        // A corrupt log is replaced by an empty one below, so tiles it described
                        // are no longer tracked for trimming.
                        AccessLog = null;
                    }
                }
            }
            if (AccessLog == null)
                AccessLog = new Dictionary<string, CacheEntry>();
            if (FileExists("\\Folders.json"))
            {
                using (IsolatedStorageFileStream f2 = new IsolatedStorageFileStream(cachefolder + "\\Folders.json", FileMode.Open, storage))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                    try
                    {
                        Folders = ser.ReadObject(f2) as Dictionary<string, string>;
                    }
                    catch (SerializationException)
                    {
                        // An unreadable index leaves Folders empty, as with no saved file.
                    }
                }
            }

            // The indices live in memory during the session and are written only here, so a
            // process that ends without Exit keeps the files from startup.
            System.Windows.Application.Current.Exit += new System.Windows.ExitEventHandler(Current_Exit);
        }

        private static void Current_Exit(object sender, EventArgs e)
        {
            // FileMode.Create overwrites the previous index files.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(AccessLog.GetType());
            using (IsolatedStorageFileStream f = new IsolatedStorageFileStream(cachefolder + "\\AccessLog.json", FileMode.Create, storage))
            {
                ser.WriteObject(f, AccessLog);
            }
            ser = new DataContractJsonSerializer(Folders.GetType());
            using (IsolatedStorageFileStream f = new IsolatedStorageFileStream(cachefolder + "\\Folders.json", FileMode.Create, storage))
            {
                ser.WriteObject(f, Folders);
            }
        }

        [DataContract]
        public class CacheEntry
        {
            [DataMember]
            public DateTime LastAccessTime { get; set; }
            [DataMember]
            public string FileName { get; set; }
            [DataMember]
            public long Length { get; set; }
            [DataMember]
            public string CacheId { get; set; }
            [DataMember]
            public bool Persist { get; set; }
        }


        /// <summary>
        /// Walks entries newest first, adding each length to a running total and removing every
        /// non-persisted entry once the total passes MaxCacheSize. Example: three 4 MB tiles,
        /// newest to oldest, give totals 4, 8 and 12 MB, so only the oldest is removed. Persisted
        /// entries are kept but still count toward the total, so they can push older tiles out.
        /// </summary>
        private static void TrimCache()
        {
            long size = 0;
            var access = new List<CacheEntry>(AccessLog.Values);
            access.Sort((a, b) => -a.LastAccessTime.CompareTo(b.LastAccessTime));
            foreach (var item in access)
            {
                size += item.Length;
                if (!item.Persist && size > MaxCacheSize)
                {
                    // The loop runs over a copied list, so removing from AccessLog here is
                    // allowed; entries created by Get have no CacheId and return early from
                    // RemoveFromCache.
                    RemoveFromCache(item.CacheId, item.FileName);
                }
            }
        }

        /// <summary>
        /// Determines whether a tile has been cached
        /// </summary>
        /// <param name="cacheId"></param>
        /// <param name="filename"></param>
        /// <returns>true if the tile is cached, false if not</returns>
        public static bool IsCached(string cacheId, string filename)
        {
            // An id with no folder mapping means nothing was ever cached under it.
            if (!CacheEnabled || !Folders.ContainsKey(cacheId))
                return false;
            string cache = Folders[cacheId];
            return FileExists(cache + filename);
        }

        /// <summary>
        /// Adds an image to the tile cache
        /// </summary>
        /// <param name="cacheId"></param>
        /// <param name="filename"></param>
        /// <param name="fileStream"></param>
        public static void AddToCache(string cacheId, string filename, Stream fileStream, bool persist = false)
        {
            if (!CacheEnabled)
                return;
            if (!Folders.ContainsKey(cacheId))
            {
                // The folder name is the Base64 HMAC-SHA256 of the cache id under a fixed key, so
                // the same id maps to the same fixed-length name in every session.
                var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes("FOLDER_HASH_KEY_PLACEHOLDER"));
                var bytes = Encoding.UTF8.GetBytes(cacheId);
                var hash = hmacsha256.ComputeHash(bytes);
                var key = Convert.ToBase64String(hash);
                // Base64 output can contain '/', a path separator, so it is replaced with a space;
                // '+' and '=' are left unchanged.
                key = key.Replace('/', ' ');
                Folders.Add(cacheId, "\\" + key + "\\");
            }

            string cache = Folders[cacheId];
            // Folder values have the form \name\; stripping the backslashes gives the bare
            // subfolder name.
            if (!DirectoryExists(cache.Replace("\\", "")))
                storage.CreateDirectory(cachefolder + "\\" + cache.Replace("\\", ""));

            Stream file = new IsolatedStorageFileStream(cachefolder + cache + filename, FileMode.Create, storage);

            var buffer = new byte[1024];
            // Copies in 1 KB chunks until Read returns 0.
            var size = fileStream.Read(buffer, 0, 1024);
            while (size > 0)
            {
                file.Write(buffer, 0, size);
                size = fileStream.Read(buffer, 0, 1024);
            }
            file.Close();
            // Rewinds the source so the caller can read it again; this and the Length read below
            // require a seekable stream.
            fileStream.Seek(0, SeekOrigin.Begin);

            // Caching the same tile again replaces its log entry instead of throwing on a
            // duplicate key.
            if (AccessLog.ContainsKey(cache + filename))
                AccessLog.Remove(cache + filename);
            AccessLog.Add(cache + filename, new CacheEntry() { FileName = filename, LastAccessTime = DateTime.Now, Length = fileStream.Length, CacheId = cacheId, Persist = persist });
            TrimCache();
        }

        /// <summary>
        /// Clears the cache of a particular folder/tile
        /// </summary>
        /// <param name="cacheId"></param>
        /// <param name="filename"></param>
		internal static void RemoveFromCache(string cacheId, string filename)
        {
            if (cacheId == null) return;
            // Throws KeyNotFoundException for a non-null id that has no folder mapping.
            string cache = Folders[cacheId];
            if (FileExists(cache + filename))
                storage.DeleteFile(cachefolder + cache + filename);
            AccessLog.Remove(cache + filename);
        }

        /// <summary>
        /// Retrieves an image from the tile cache
        /// </summary>
        /// <param name="cacheId"></param>
        /// <param name="filename"></param>
        /// <returns>The filestream of the cached file</returns>
        public static Stream Get(string cacheId, string filename)
        {
            // Assumes the tile exists; an unknown id or a missing file throws, so IsCached is the
            // check to make first.
            var cache = Folders[cacheId];
            Stream file;
            using (Stream isf = new IsolatedStorageFileStream(cachefolder + cache + filename, FileMode.Open, storage))
            {
                // The whole tile is copied into memory so the storage file can be closed before
                // returning.
                file = new MemoryStream((int)isf.Length);
                var b = isf.ReadByte();
                while (b > -1)
                {
                    file.WriteByte((byte)b);
                    b = isf.ReadByte();
                }
                file.Seek(0, SeekOrigin.Begin);
            }
            // A file on disk but absent from the log gets an entry with only length and name, so
            // trimming counts its size but cannot remove it.
            if (!AccessLog.ContainsKey(cache + filename))
                AccessLog.Add(cache + filename, new CacheEntry() { Length = file.Length, FileName = filename });
            AccessLog[cache + filename].LastAccessTime = DateTime.Now;
            return file;
        }
    }
}
