/*
 * Runs a single-threaded HTTP server on localhost port 32888 that exposes the Windows clipboard as
 * text. Requests under /get/ return the clipboard text, and request bodies sent under /set/
 * replace it. Requests are handled one at a time in an endless loop, and each response is closed
 * before the next context is awaited.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClipboardRelayServer {

    class Program {
        /// <summary>
        /// The Windows Forms Clipboard class only works on a single-threaded apartment thread, so
        /// Main must run as STA.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {

            // http://localhost:32888/から始まるサーバーを作成
            string hostname = "http://localhost:32888/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(hostname);

            // Start throws when the current user has no URL reservation for the prefix; the
            // message names the netsh command that adds one, and the program then exits.
            try {
                listener.Start();
            }
            catch (Exception) {
                Console.WriteLine("Access denied. please execute \"netsh http add urlacl url=http://localhost:32888/ user=\\username\" in administrator command prompt.");
                return;
            }

            Console.WriteLine("Start server");
            while (true) {
                // context を取得する
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // request/responseに対してパスなどに応じた処理を行う
                Console.WriteLine(request.RawUrl);
                // Routing matches on a prefix of RawUrl, so any path beginning with /get/, query
                // string included, reads the clipboard.
                if (request.RawUrl.StartsWith("/get/")) {
                    response.ContentType = "text/plain";
                    using (StreamWriter writer = new StreamWriter(response.OutputStream)) {
                        try {
                            writer.Write(Clipboard.GetText());
                        }
                        catch (ExternalException) {
                            response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        }
                    }
                }
                else if (request.RawUrl.StartsWith("/set/") && request.Headers["Origin"] != null) {
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                }
                else if (request.RawUrl.StartsWith("/set/")) {
                    using (StreamReader reader = new StreamReader(request.InputStream)) {
                        string text = reader.ReadToEnd();
                        try {
                            // An empty body clears the clipboard, because Clipboard.SetText throws
                            // on an empty string.
                            if (text.Length > 0) {
                                Clipboard.SetText(text);
                            }
                            else {
                                Clipboard.Clear();
                            }
                        }
                        catch (ExternalException) {
                            // The response is closed here, and continue skips both the "ok" body
                            // and the Close at the end of the loop.
                            response.StatusCode = (int)HttpStatusCode.InternalServerError;
                            response.Close();
                            continue;
                        }
                    }
                    using (StreamWriter writer = new StreamWriter(response.OutputStream)) {
                        writer.Write("ok");
                    }
                }
                else {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }

                // Every branch that does not continue reaches this Close, which finishes the
                // response so the client stops waiting.
                response.Close();
            }
        }
    }
}
