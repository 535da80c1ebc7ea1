/*
 * Serves the files of one folder over HttpListener on localhost. The constructor fixes the root
 * path with a trailing separator, starts listening and starts a background thread that takes
 * requests one at a time. Each request path is unescaped, joined to the root and resolved. Only an
 * existing file inside the root is sent, with a content type looked up from its extension;
 * anything else gets a 404. An exception while handling a request aborts that response, and the
 * loop goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace HTTP_Server
{
    /// <summary>
    /// Serves the files of a folder on http://localhost:port/ for the life of the process
    /// </summary>
    public class SimpleHTTPServer
    {
        /// <summary>
        /// Keys compare case-insensitively, so ".PNG" matches; an extension that is not listed is
        /// sent as application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
        };

        private readonly string rootDirectory;
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Starts listening before it returns: a port in use throws HttpListenerException
        /// </summary>
        /// <param name="path"> Folder with the files to serve</param>
        /// <param name="port"> Port on localhost</param>
        public SimpleHTTPServer(string path, int port)
        {
            rootDirectory = Path.GetFullPath(path);
            // The trailing separator keeps the prefix check in process honest: with root
            // "/srv/QRSSB", a file under "/srv/QRSSB2" would otherwise pass.
            if (!rootDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                rootDirectory += Path.DirectorySeparatorChar;
            }
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // Being a background thread, it does not keep the process alive; requests are served
            // one after another on it.
            new Thread(listen) { IsBackground = true }.Start();
        }

        private void listen()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    process(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();//client went away or file could not be read
                }
            }
        }

        private void process(HttpListenerContext context)
        {
            // For example "/js/app%20x.js" becomes "js/app x.js"; the leading slash is trimmed so
            // Path.Combine does not take the path as rooted and drop the root.
            string filename = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            // GetFullPath collapses "..", so "/..%2Fsecret.txt" resolves to a file beside the root
            // and then fails the prefix check below.
            filename = Path.GetFullPath(Path.Combine(rootDirectory, filename));

            if (filename.StartsWith(rootDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(filename))//only files in the folder
            {
                string mime;
                if (!mimeTypes.TryGetValue(Path.GetExtension(filename), out mime))
                {
                    mime = "application/octet-stream";
                }
                // The whole file is read into memory so the length can be set before the body is
                // written.
                byte[] content = File.ReadAllBytes(filename);
                context.Response.ContentType = mime;
                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content, 0, content.Length);
            }
            else
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            // Closing the output stream ends the response, including a 404 with an empty body.
            context.Response.OutputStream.Close();
        }
    }
}
