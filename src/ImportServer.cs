/*
 * Runs a small HTTP listener on localhost port 5000 on a background thread. It answers GET /ping
 * with "pong", and on POST /import it starts an import of the export folder last set through
 * UpdateExportFolder. IsServerAvailable probes that same ping with a one-second timeout, which is
 * how callers learn whether Start worked. Start returns early while a listener is already
 * listening and replaces one that stopped, and Stop closes it so the loop ends. The export path is
 * shared between the caller and the listener thread and is read and written under its own lock.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Http;
using Rhino;

namespace VallaVel
{
    public static class ImportServer
    {
        private static HttpListener listener;
        private static readonly object exportPathLock = new object();
        private static string exportPath;
        /// <summary>
        /// The short timeout makes a ping to an absent server fail within about a second instead of
        /// stalling the caller.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(1)
        };

        public static void Start()
        {
            try
            {
                // A listener that is still listening is kept, while a stopped one is closed and
                // replaced.
                if (listener != null)
                {
                    
                    if (listener.IsListening)
                        return;

                   
                    listener.Close();
                    listener = null;
                }

                listener = new HttpListener();
                listener.Prefixes.Add("http://localhost:5000/");
                listener.Start();

                // Thread
                new Thread(ListenLoop) { IsBackground = true }.Start();
            }
            catch
            {
                // If adding the prefix or starting the listener throws, listener stays null and no
                // loop thread is started.
                listener = null; 
            }
        }


        public static void UpdateExportFolder(string newExportPath)
        {
            lock (exportPathLock)
            {
                exportPath = newExportPath;
            }
            RhinoApp.WriteLine("📂 Processing captures... You can monitor the export folder to verify tiles are being generated -> " + newExportPath);
            RhinoApp.WriteLine("⏳ If there are no files appearing in the folder after some time, try capturing more frames or adjusting the zoom level before pressing F12.");
            RhinoApp.WriteLine("⏳ Please be patient — large captures may take longer depending on zoom level and scene complexity.");
        }

        private static void ListenLoop()
        {
        
            // Re-checked after every request or error, so the loop ends once Stop clears or closes
            // the listener.
            while (listener != null && listener.IsListening)
            {
                try
                {
                    // Blocks until a request arrives. When the listener is closed this throws, the
                    // catch swallows it, and the loop condition is checked again.
                    var context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    string method = context.Request.HttpMethod;

                    if (path == "/ping" && method == "GET")
                    {
                        Respond(context, 200, "pong");
                    }
                    else if (path == "/import" && method == "POST")
                    {
                        string pathCopy;
                        lock (exportPathLock)
                        {
                            pathCopy = exportPath;
                        }

                        // Gives 400 when no folder has been set yet or the folder has since been
                        // removed.
                        if (string.IsNullOrWhiteSpace(pathCopy) || !System.IO.Directory.Exists(pathCopy))
                        {
                            Respond(context, 400, "Invalid export folder.");
                            continue;
                        }

                        // The engine works on its own thread, so the reply goes out at once. It is
                        // 200 even when the engine skips the folder because an import is running
                        // or the folder holds no .obj files.
                        ImporterEngine.ImportFolderAsync(pathCopy);
                        Respond(context, 200, "Import started.");
                    }
                    else
                    {
                        // Any other path or method gets a 404 with an empty body.
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                }
                catch
                {
                    // ignore errors while listening
                }
            }
        }

        /// <summary>
        /// Writes the text as UTF-8 and closes the response. Failures, such as a client that has
        /// gone, are ignored.
        /// </summary>
        private static void Respond(HttpListenerContext context, int status, string text)
        {
            try
            {
                context.Response.StatusCode = status;
                byte[] buffer = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
            catch { }
        }


        /// <summary>
        /// Blocks the calling thread for up to the client timeout. It is true only for a 200 reply.
        /// </summary>
        public static bool IsServerAvailable()
        {
            try
            {
                using var response = httpClient
                    .GetAsync("http://localhost:5000/ping")
                    .GetAwaiter()
                    .GetResult();

                return response.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a listener that is still listening is stopped and cleared. A stopped one is left
        /// for Start to replace.
        /// </summary>
        public static void Stop()
        {
            try
            {
            
                if (listener != null && listener.IsListening)
                {
                     listener.Stop();
                     listener.Close();
                     listener = null;
                } 
            
            }
            catch
            {
                listener = null;
            }
        }
    }
}
