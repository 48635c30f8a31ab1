// Stand-in for the target's WebDAV file service: /files is the data folder's files/ folder.
//   PROPFIND (Depth 1)  207 with a DAV: multistatus: the folder itself (its href as requested), then
//                        each entry with href, displayname, resourcetype, getlastmodified and, for
//                        files, getcontentlength; folder hrefs have no trailing slash
//   GET, PUT (create or overwrite), MKCOL, DELETE (a folder with its content),
//   MOVE and COPY to the absolute Destination header, replacing what is there; 403 for a
//                        Destination that is the source, holds it or lies inside it
// Reading takes the FSRead permission, changing FSWrite.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Target
{
    public partial class TargetServer
    {
        private const string FilesRoot = "/files";
        private static readonly XNamespace Dav = "DAV:";

        private string LocalPath(string urlPath)
        {
            string relative = urlPath.Substring(FilesRoot.Length).Trim('/');
            string local = Path.GetFullPath(Path.Combine(DataFolder, "files", relative));
            if (!local.StartsWith(Path.Combine(DataFolder, "files")))
            {
                throw new UnauthorizedAccessException("Outside the share: " + urlPath);
            }
            return local;
        }

        private bool ServeFiles(HttpListenerContext context, string path)
        {
            path = Uri.UnescapeDataString(path);
            if (path != FilesRoot && !path.StartsWith(FilesRoot + "/"))
            {
                return false;
            }
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            bool reads = method == "PROPFIND" || method == "GET";
            if (!PermissionsOf(SessionUser(request)).Contains(reads ? "FSRead" : "FSWrite"))
            {
                Answer(context, 403, "Forbidden");
                return true;
            }
            string local = LocalPath(path);
            bool isFolder = Directory.Exists(local);
            bool exists = isFolder || File.Exists(local);
            switch (method)
            {
                case "PROPFIND":
                    if (!exists)
                    {
                        Answer(context, 404, "Not found");
                        return true;
                    }
                    XElement status = new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Dav.NamespaceName),
                        Entry(path, local));
                    // A request with no Depth header also gets the folder's entries listed, as for
                    // Depth 1, in this stub, unlike WebDAV, which reads a missing Depth as
                    // infinity.
                    if (isFolder && request.Headers["Depth"] != "0")
                    {
                        foreach (string entry in Directory.GetFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal))
                        {
                            status.Add(Entry(path.TrimEnd('/') + "/" + Path.GetFileName(entry), entry));
                        }
                    }
                    Answer(context, 207, new XDocument(status).ToString(), "text/xml");
                    return true;
                case "GET":
                    if (!File.Exists(local))
                    {
                        Answer(context, isFolder ? 405 : 404, "Not a file");
                        return true;
                    }
                    byte[] bytes = File.ReadAllBytes(local);
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return true;
                case "PUT":
                    if (isFolder || !Directory.Exists(Path.GetDirectoryName(local)))
                    {
                        Answer(context, 409, "Conflict");
                        return true;
                    }
                    using (FileStream file = File.Create(local))
                    {
                        request.InputStream.CopyTo(file);
                    }
                    Answer(context, exists ? 204 : 201, "");
                    return true;
                case "MKCOL":
                    if (exists || !Directory.Exists(Path.GetDirectoryName(local)))
                    {
                        Answer(context, exists ? 405 : 409, exists ? "Already there" : "Conflict");
                        return true;
                    }
                    Directory.CreateDirectory(local);
                    Answer(context, 201, "");
                    return true;
                case "DELETE":
                    if (!exists)
                    {
                        Answer(context, 404, "Not found");
                        return true;
                    }
                    Delete(local);
                    Answer(context, 204, "");
                    return true;
                case "MOVE":
                case "COPY":
                    string destination = LocalPath(Uri.UnescapeDataString(new Uri(request.Headers["Destination"]).AbsolutePath));
                    if (!exists || !Directory.Exists(Path.GetDirectoryName(destination)))
                    {
                        Answer(context, exists ? 409 : 404, "Cannot " + method);
                        return true;
                    }
                    char separator = Path.DirectorySeparatorChar;
                    if ((local + separator).StartsWith(destination + separator) || (destination + separator).StartsWith(local + separator))
                    {
                        Answer(context, 403, "Cannot " + method + " onto itself");
                        return true;
                    }
                    // The Overwrite header is never read in this stub, so an existing destination
                    // is replaced even when the request sends Overwrite: F, unlike WebDAV, which
                    // then answers 412 and leaves the destination as it is.
                    bool replaced = Directory.Exists(destination) || File.Exists(destination);
                    Delete(destination);
                    if (method == "MOVE" && isFolder)
                    {
                        Directory.Move(local, destination);
                    }
                    else if (method == "MOVE")
                    {
                        File.Move(local, destination);
                    }
                    else
                    {
                        Copy(local, destination);
                    }
                    Answer(context, replaced ? 204 : 201, "");
                    return true;
            }
            Answer(context, 405, "Method not allowed");
            return true;
        }

        private static XElement Entry(string href, string local)
        {
            bool isFolder = Directory.Exists(local);
            FileSystemInfo info = isFolder ? new DirectoryInfo(local) : new FileInfo(local);
            XElement prop = new XElement(Dav + "prop",
                new XElement(Dav + "displayname", info.Name),
                new XElement(Dav + "resourcetype", isFolder ? new XElement(Dav + "collection") : null),
                new XElement(Dav + "getlastmodified", info.LastWriteTimeUtc.ToString("R", CultureInfo.InvariantCulture)));
            if (!isFolder)
            {
                prop.Add(new XElement(Dav + "getcontentlength", ((FileInfo)info).Length.ToString(CultureInfo.InvariantCulture)));
            }
            return new XElement(Dav + "response",
                new XElement(Dav + "href", href),
                new XElement(Dav + "propstat", prop, new XElement(Dav + "status", "HTTP/1.1 200 OK")));
        }

        private static void Delete(string local)
        {
            if (Directory.Exists(local))
            {
                Directory.Delete(local, true);
            }
            else if (File.Exists(local))
            {
                File.Delete(local);
            }
        }

        private static void Copy(string from, string to)
        {
            if (File.Exists(from))
            {
                File.Copy(from, to, true);
                return;
            }
            Directory.CreateDirectory(to);
            foreach (string entry in Directory.GetFileSystemEntries(from))
            {
                Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
            }
        }
    }
}
