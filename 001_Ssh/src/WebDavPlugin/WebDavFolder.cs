/*
 * Models one WebDAV collection. It reaches the server only through Send: PROPFIND to list, MOVE to
 * rename or move, MKCOL to create a child and DELETE to remove. The local tree (parentFolder, the
 * child lists, Id and Name) is changed only after the server request has returned without an
 * exception. A rename or move then rewrites the Ids of every descendant. Failures come back as
 * false or as an OperationError and are not thrown; a failed listing is also logged. The provider
 * is kept as the folder's tree and cast back when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Files;
using Folders;
using Logging2;
using Model;
using Transfers;
using WebDavStreams;

namespace WebDavPlugin
{
    /// <summary>
    /// Folder on a WebDAV server. Id is its path under the server's base path in escaped URL form,
    /// starting and ending with "/"; the root is "/". Name is the decoded last segment.
    /// </summary>
    class WebDavFolder : FolderEntry
    {
        /// <summary>
        /// Only the root gets a name and dates here. For any other folder the caller sets
        /// parentFolder, Name and the dates after construction, as LoadListing and GetOrCreateChild
        /// do.
        /// </summary>
        public WebDavFolder(string id, string info, WebDavProviderBase provider)
        {
            parentFolder = null;
            SetTree(provider);
            Id = id;
            if (Id == "/")
            {
                Name = "ROOT";
                SetDateCreated(DateTime.Now);
                SetDateModified(DateTime.Now);
            }
        }

        private WebDavProviderBase GetProvider()
        {
            // The constructor always stores a WebDavProviderBase as the tree, so this cast holds
            // for every folder built here.
            return (WebDavProviderBase)GetTree();
        }

        /// <summary>
        /// The last segment of an Id, still escaped: "/a/b%20c/" gives "b%20c".
        /// </summary>
        internal static string LastSegment(string id)
        {
            // Trimming first lets folder Ids with a trailing slash work. A file Id "/a/x.txt"
            // gives "x.txt", and the root "/" trims to "", where LastIndexOf returns -1 and
            // Substring(0) gives "".
            string path = id.TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Sends one request for the item with the given Id, with the provider's credentials and,
        /// for MOVE and COPY, the destination's address. A status of 400 or above throws.
        /// </summary>
        internal static string Send(WebDavProviderBase provider, string method, string id, string destinationId, string depth = null, string body = null)
        {
            // Server and Id are joined as plain strings with no separator added, and the
            // destination address below is joined the same way.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(provider.Server + id);
            request.Credentials = provider.GetCredential();
            // With PreAuthenticate, HttpWebRequest sends the credentials with later requests to
            // the same address without waiting for a 401 challenge first.
            request.PreAuthenticate = true;
            request.Method = method;
            request.Accept = "*/*";
            if (destinationId != null)
                request.Headers.Add("Destination", provider.Server + destinationId);
            if (depth != null)
                request.Headers.Add("Depth", depth);
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/xml; charset=utf-8";
                // The length is the UTF-8 byte count, not the character count, so element text
                // with non-ASCII characters is still sent whole.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // The body is read in full as text; only the listing uses it, and the other
                // callers ignore it.
                return reader.ReadToEnd();
            }
        }

        private static string ReadProperty(XmlNode response, string name, XmlNamespaceManager ns)
        {
            // A property the server does not have may come back empty under a 404 status.
            foreach (XmlNode node in response.SelectNodes(".//d:" + name, ns))
            {
                if (node.InnerText.Length > 0)
                    return node.InnerText;
            }
            return null;
        }

        private static DateTime ReadDate(string text, DateTime def)
        {
            DateTime date;
            // Text that is missing or doesn't parse with the invariant culture gives def, never an
            // exception.
            if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return def;
        }

        /// <summary>
        /// Lists the folder with a PROPFIND of depth 1 and merges the entries into the cached
        /// lists. The entry for the folder itself is skipped. False when the listing fails.
        /// </summary>
        public override bool LoadListing()
        {
            try
            {
                // Listings of the same folder object run one at a time, so two refreshes don't
                // merge into the cached lists at once.
                lock (this)
                {
                    string result = Send(GetProvider(), "PROPFIND", Id, null, "1",
                        "<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propfind xmlns:D=\"DAV:\"><D:prop>" +
                        "<D:resourcetype/><D:getcontentlength/><D:creationdate/><D:getlastmodified/></D:prop></D:propfind>");
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, a DTD or external entity in the server's reply is not
                    // fetched while parsing.
                    doc.XmlResolver = null;
                    doc.LoadXml(result);
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("d", "DAV:");
                    List<FileEntry> files = new List<FileEntry>();
                    List<FolderEntry> folders = new List<FolderEntry>();
                    foreach (XmlNode response in doc.SelectNodes("//d:response", ns))
                    {
                        XmlNode href = response.SelectSingleNode("d:href", ns);
                        if (href == null)
                            continue;
                        string id = GetProvider().ToRelativePath(href.InnerText);
                        // Ids always start with "/", so a path from ToRelativePath without one
                        // gets it added before comparing or storing.
                        if (!id.StartsWith("/"))
                            id = "/" + id;
                        bool isFolder = response.SelectSingleNode(".//d:resourcetype/d:collection", ns) != null;
                        // Collections get a trailing "/" here because Ids of folders always end
                        // with one.
                        if (isFolder && !id.EndsWith("/"))
                            id += "/";
                        // Both sides are unescaped before comparing, so "/a%20b/" and "/a b/" are
                        // both taken as this folder and skipped, whichever form the server sent.
                        if (Uri.UnescapeDataString(id) == Uri.UnescapeDataString(Id))
                            continue;
                        // A missing modified date becomes the current time, and a missing creation
                        // date then takes the modified date.
                        DateTime modified = ReadDate(ReadProperty(response, "getlastmodified", ns), DateTime.Now);
                        DateTime created = ReadDate(ReadProperty(response, "creationdate", ns), modified);
                        if (isFolder)
                        {
                            WebDavFolder folder = new WebDavFolder(id, null, GetProvider());
                            folder.parentFolder = this;
                            folder.Name = Uri.UnescapeDataString(LastSegment(id));
                            folder.SetDateCreated(created);
                            folder.SetDateModified(modified);
                            folders.Add(folder);
                        }
                        else
                        {
                            long size;
                            // TryParse sets size to 0 when the length is missing or not a number,
                            // so such files are listed with size 0.
                            long.TryParse(ReadProperty(response, "getcontentlength", ns), out size);
                            files.Add(new WebDavFile(id, this, size, created, modified));
                        }
                    }
                    // The merge runs only after the whole reply has been parsed, so a bad reply
                    // leaves the cached lists as they were.
                    MergeFolders(folders);
                    MergeFiles(files);
                }
            }
            catch
            {
                // Any exception lands here, whether an HTTP error status, a network failure or XML
                // that doesn't load.
                AppLog.GetInstance().Write(AppLog.LogLevel.Error, "Error refreshing WebDAV folder " + (Name != null ? Name : ""));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recomputes the Ids of files and subfolders from this folder's Id after a rename or move.
        /// </summary>
        private void RebuildPaths()
        {
            // A list that was never loaded is null, and there is nothing in it to rebuild.
            if (GetFiles() != null)
            {
                foreach (FileEntry file in GetFiles())
                {
                    ((WebDavFile)file).RebuildId();
                }
            }
            if (GetChildren() != null)
            {
                foreach (FolderEntry child in GetChildren())
                {
                    WebDavFolder folder = (WebDavFolder)child;
                    // A child keeps its own escaped segment under the new parent Id: "/old/c/"
                    // under a folder now at "/new/" becomes "/new/c/". The recursive call then
                    // fixes the next level down, so it must come after this assignment.
                    folder.Id = Id + LastSegment(folder.Id) + "/";
                    folder.RebuildPaths();
                }
            }
        }

        public override OperationResult Rename(string newName)
        {
            // The root has no parent and cannot be renamed.
            if (parentFolder == null)
            {
                return false;
            }
            try
            {
                // The name is escaped for the Id but stored unescaped in Name: "a b" under "/p/"
                // gives the Id "/p/a%20b/".
                string target = parentFolder.Id + Uri.EscapeDataString(newName) + "/";
                Send(GetProvider(), "MOVE", Id, target);
                // Name, Id and the descendants' Ids change only after MOVE returned; if it throws,
                // the folder stays as it was.
                Name = newName;
                Id = target;
                RebuildPaths();
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult MoveInto(FolderEntry target)
        {
            if (parentFolder == null || target == parentFolder)
            {
                // Moving the root, or moving into the current parent, returns false without
                // sending any request.
                return false;
            }
            try
            {
                // The folder keeps its own escaped last segment under the target's Id.
                string id = target.Id + LastSegment(Id) + "/";
                Send(GetProvider(), "MOVE", Id, id);
                // The local tree follows only after the server has moved the folder.
                if (parentFolder.GetChildren() != null)
                {
                    // A parent or target whose children were never loaded is left alone; the
                    // folder then shows up there only when that folder is next listed.
                    parentFolder.GetChildren().Remove(this);
                }
                parentFolder = target;
                if (target.GetChildren() != null)
                {
                    target.GetChildren().Add(this);
                }
                Id = id;
                RebuildPaths();
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult GetOrCreateChild(string name)
        {
            // An existing child counts as success, and no request is sent.
            if (FindFolder(name) != null)
            {
                // No request is sent in that case, and nothing in the folder changes.
                return true;
            }
            try
            {
                // The new Id is this Id plus the escaped name: "new folder" under "/a/" gives
                // "/a/new%20folder/".
                string id = Id + Uri.EscapeDataString(name) + "/";
                Send(GetProvider(), "MKCOL", id, null);
                WebDavFolder folder = new WebDavFolder(id, null, GetProvider());
                folder.parentFolder = this;
                folder.Name = name;
                folder.SetDateCreated(DateTime.Now);
                folder.SetDateModified(DateTime.Now);
                if (GetChildren() != null)
                {
                    // The add is done while holding a lock on the list object itself.
                    lock (GetChildren())
                    {
                        GetChildren().Add(folder);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override OperationResult Delete()
        {
            if (parentFolder == null)
            {
                // The root has no parent and is never deleted; false is returned without a
                // request.
                return false;
            }
            try
            {
                Send(GetProvider(), "DELETE", Id, null);
                if (parentFolder.GetChildren() != null)
                {
                    parentFolder.GetChildren().Remove(this);
                }
                return true;
            }
            catch (Exception ex)
            {
                return new OperationError(ex.Message);
            }
        }

        public override UploadOperation AddFile(Stream stream, string name, long size, DateTime created, DateTime modified, string md5 = "")
        {
            // Returns the upload object for the caller to run; the md5 argument is not passed on
            // to it.
            return new WebDavUploadFile(this, stream, name, size, created, modified);
        }

        /// <summary>
        /// Every operation of this folder sends its request when it is called, so there is nothing
        /// left to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override string GetFullPath()
        {
            // The full address is built the same way as in Send: Server and Id joined with no
            // separator.
            return GetProvider().Server + Id;
        }
    }
}
