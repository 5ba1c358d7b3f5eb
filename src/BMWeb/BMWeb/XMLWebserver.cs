/*
 * Relays telegrams over HTTP. Senders post form-encoded fields to the upload URL, and ParseInput
 * turns each post into a POCSAG and enqueues it. A reader holding the download URL open gets them
 * from SendResponse, which drains the shared queue and streams each one as XML. The constructor
 * starts the listener and the dispatch loop. Each request is then handled on its own pool thread,
 * and both handlers call CheckAuth first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace PeltaZo.BosMon.Webserver
{
    internal class XMLWebserver
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys read here are prefix, upload_path, download_path, auth_user and auth_pass. The
        /// first three must exist, or the indexer throws.
        /// </summary>
        private Dictionary<string, string> config;
        /// <summary>
        /// Shared between uploaders and readers, and always accessed under lock(telegrams). A
        /// dequeued telegram goes to only one reader, so with two download connections each sees
        /// only part of the traffic.
        /// </summary>
        private readonly Queue<POCSAG> telegrams = new Queue<POCSAG>();

        public XMLWebserver(Dictionary<string, string> settings)
        {
            config = settings;
            _listener.Prefixes.Add(config["prefix"]);
            _listener.Start();
            // Run only queues the accept loop and returns, so the constructor does not block.
            Run();
        }

        private void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver is Running...");
                try
                {
                    // GetContext blocks on this thread until a request arrives, then hands it to a
                    // new pool item. Any exception ends the loop silently through the outer catch.
                    while (_listener.IsListening)
                    {
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            HttpListenerContext ctx = c as HttpListenerContext;
                            // RawUrl must match exactly. With upload_path "abc", only
                            // "/telegramin/abc/input.xml" is accepted.
                            if (ctx.Request.RawUrl == "/telegramin/" + config["upload_path"] + "/input.xml")
                            {
                                try
                                {
                                    ParseInput(ctx);
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    // Closing the stream sends the response with whatever status
                                    // ParseInput set. Because exceptions are swallowed, this still
                                    // runs after a failure.
                                    ctx.Response.OutputStream.Close();
                                }
                            }
                            else if (ctx.Request.RawUrl == "/telegramio/" + config["download_path"] + "/index.xml?loop=true")
                            {
                                // The query must be exactly "?loop=true". With download_path
                                // "abc", "/telegramio/abc/index.xml" alone gets a 404.
                                try
                                {
                                    SendResponse(ctx);
                                }
                                catch
                                {
                                }
                                finally
                                {
                                    // For an authorized reader this is reached only when a write
                                    // throws, because SendResponse loops forever.
                                    Console.WriteLine("Output Connection Closed!");
                                    ctx.Response.OutputStream.Close();
                                }
                            }
                            else
                            {
                                ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
                                ctx.Response.OutputStream.Close();
                                ctx.Response.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch { } // suppress any exceptions
            });
        }

        private void SendResponse(HttpListenerContext ctx)
        {
            // On failed auth only the status is set; the caller closes the stream.
            if (!this.CheckAuth(ctx.Request))
            {
                ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            }
            else
            {
                ctx.Response.ContentType = "text/xml";
                ctx.Response.Headers.Add(HttpResponseHeader.Server, "BM Webserver 1.3");
                // Chunked encoding lets the response stay open without a Content-Length.
                ctx.Response.SendChunked = true;
                ctx.Response.Headers.Add(HttpResponseHeader.Date, DateTime.UtcNow.ToString("ddd, dd MMM yyy HH':'mm':'ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture));
                ctx.Response.Headers.Add(HttpResponseHeader.Connection, "close");


                // The stream is the XML declaration and the opening telegrams element, followed by
                // telegram items for as long as the connection lives.
                byte[] xmlHeader = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n<telegrams>\r\n");
                ctx.Response.OutputStream.Write(xmlHeader, 0, xmlHeader.Length);
                ctx.Response.OutputStream.Flush();

                // Sends the connection start time in Unix milliseconds.
                byte[] live = Encoding.UTF8.GetBytes("<live>" + ((DateTimeOffset)DateTime.Now).ToUnixTimeMilliseconds() + "</live>\r\n");
                ctx.Response.OutputStream.Write(live, 0, live.Length);
                ctx.Response.OutputStream.Flush();

                while (true)
                {
                    // Drains the whole queue under the lock but writes outside it, so a slow
                    // reader does not hold up ParseInput.
                    List<POCSAG> tosend = new List<POCSAG>();
                    lock (telegrams)
                    {
                        while (telegrams.Count > 0)
                        {
                            tosend.Add(telegrams.Dequeue());
                        }
                    }
                    if (tosend.Count > 0)
                    {
                        Console.WriteLine("<- Send " + tosend.Count + " Items");
                    }
                    foreach (POCSAG poc in tosend)
                    {
                        byte[] buf = Encoding.UTF8.GetBytes(poc.ToXML());
                        ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                        ctx.Response.OutputStream.Flush();
                    }
                    // Polls every 100 ms, so a telegram waits up to about that long before it is
                    // sent.
                    Thread.Sleep(100);
                }
            }
        }

        private void ParseInput(HttpListenerContext ctx)
        {
            if (!this.CheckAuth(ctx.Request))
            {
                ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            }
            else
            {
                string bodyAsString;

                using (StreamReader stream = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                {
                    bodyAsString = stream.ReadToEnd();
                }
                Dictionary<string, string> data = new Dictionary<string, string>();

                // Parses the body as a form. A pair is skipped unless it splits into exactly two
                // parts, so "message=a=b" is dropped. Only values are URL-decoded. A duplicate key
                // such as "address=1&address=2" makes Add throw, and then nothing is queued.
                string[] keyvalues = bodyAsString.Split('&');
                foreach (string keyvalue in keyvalues)
                {
                    string[] kv = keyvalue.Split('=');
                    if (kv.Length == 2)
                    {
                        kv[1] = System.Web.HttpUtility.UrlDecode(kv[1]);
                        data.Add(kv[0], kv[1]);
                    }
                }

                // Any client time is replaced by the server's receive time in round-trip ISO 8601
                // format, which the POCSAG constructor parses back.
                if (data.ContainsKey("time"))
                {
                    data["time"] = DateTime.Now.ToString("o");
                }
                else
                {
                    data.Add("time", DateTime.Now.ToString("o"));
                }
                Console.WriteLine("-> " + data.GetValueOrDefault("address") + ": " + data.GetValueOrDefault("message"));
                POCSAG telegram = new POCSAG(data);
                lock (telegrams)
                {
                    telegrams.Enqueue(telegram);
                    // Caps the queue by dropping the oldest entries. Since each call adds one
                    // item, 1001 becomes 1000 after one Dequeue and the loop breaks.
                    if (telegrams.Count > 1000)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            if (telegrams.Count > 1000)
                            {
                                telegrams.Dequeue();
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                ctx.Response.StatusCode = (int)HttpStatusCode.OK;
            }
        }

        private bool CheckAuth(HttpListenerRequest request)
        {
            // Auth is enforced only when both keys are configured; otherwise every request passes.
            if (config.ContainsKey("auth_user") && config.ContainsKey("auth_pass"))
            {
                int authHeader = Array.IndexOf(request.Headers.AllKeys, "Authorization");
                if (authHeader > -1 && request.Headers[authHeader].StartsWith("Basic "))
                {
                    // Decodes the base64 after "Basic " and compares it with user:pass. For user
                    // "u" and pass "p", the header must be "Basic dTpw". Invalid base64 throws
                    // FormatException, which the caller's catch swallows.
                    if (Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[authHeader].Substring(6))) == config["auth_user"] + ":" + config["auth_pass"])
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }
    }
}
