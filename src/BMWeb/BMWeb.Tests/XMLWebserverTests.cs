/*
 * Starts an XMLWebserver on a free loopback port from a freshly written ini file, then drives it
 * over HTTP. Telegrams are posted as form data to the upload URL, and the download URL is opened
 * with loop=true and read line by line as streamed XML. Start points InIReader's static search
 * path at a new temp folder, so each test replaces shared global state. The "Console" collection
 * keeps these tests from running alongside ProgramLoggerTests. Post and Open both build requests
 * through Request, which attaches a Basic auth header only when credentials are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using PeltaZo.BosMon.Webserver.Utils;
using Xunit;

namespace PeltaZo.BosMon.Webserver.Tests
{
    [Collection("Console")]
    public class XMLWebserverTests
    {
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        [Fact]
        public async Task StartsFromSettingsAndAnswersOtherUrlsWith404()
        {
            string prefix = Start("settings", "[logging]\npath=bmweb.log\n");
            Assert.False(InIReader.ConfigExist("absent"));
            Assert.Equal("bmweb.log", InIReader.GetInstance("settings").GetValue("logging", "path"));
            // The download path without the loop=true query is expected to answer 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(prefix + "telegramio/down/index.xml")).StatusCode);
        }

        [Fact]
        public async Task RelaysPostedTelegramsToTheStream()
        {
            // Time zone and culture are pinned so any dates or numbers the server formats come out
            // the same on every machine; ClearCachedData makes TimeZoneInfo re-read TZ.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string prefix = Start("relay", "");
            // The form value decodes to "Feuer <B3>", which the stream must carry XML-escaped.
            Assert.Equal(HttpStatusCode.OK, await Post(prefix, null, "function=a&flags=1&message=Feuer+%3CB3%3E&address=1234"));
            Assert.Equal(HttpStatusCode.OK, await Post(prefix, null, "function=d&flags=0&message=Probe&address=7654321"));
            Assert.Equal(HttpStatusCode.OK, await Post(prefix, null, "function=b&flags=0&address=555"));
            HttpResponseMessage response = await Open(prefix, null);
            // The Date header must lie within one minute of now.
            Assert.InRange(response.Headers.Date.Value, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
            List<string> lines = await ReadTelegrams(response, 3);
            // ReadTelegrams stops after the third closing tag, so "</telegrams>" is appended to
            // close the root and let XDocument parse it, proving the escaped message round-trips.
            XElement telegrams = XDocument.Load(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "</telegrams>"))).Root;
            Assert.Equal("Feuer <B3>", telegrams.Element("telegram").Element("message").Value);
            Assert.Equal("<telegrams>", lines[1]);
            Assert.StartsWith("<live>", lines[2]);
            // Addresses are zero-padded to seven digits, so 1234 becomes 0001234 and 555 becomes
            // 0000555, while 7654321 stays as is.
            Assert.Equal(new[] { "<telegram>", "<function>a</function>", "<message>Feuer &lt;B3&gt;</message>", "<type>3</type>", "<address>0001234</address>" }, lines.GetRange(3, 5));
            Assert.Equal("<flags>1</flags>", lines[9]);
            Assert.Equal(new[] { "<function>d</function>", "<message>Probe</message>", "<type>3</type>", "<address>7654321</address>" }, lines.GetRange(12, 4));
            Assert.Equal("<flags>0</flags>", lines[17]);
            // A telegram posted without a message field still yields an empty message element.
            Assert.Equal(new[] { "<function>b</function>", "<message></message>", "<type>3</type>", "<address>0000555</address>" }, lines.GetRange(20, 4));
        }

        [Fact]
        public async Task AsksBothUrlsForBasicAuth()
        {
            // The password contains '=', which InIReader keeps because it splits only at the first
            // '='. Missing or wrong credentials are expected to get 403, not 401.
            string prefix = Start("auth", "auth_user=leitstelle\nauth_pass=pa=ss\n");
            Assert.Equal(HttpStatusCode.Forbidden, await Post(prefix, null, "function=a&flags=0&message=Alarm&address=42"));
            Assert.Equal(HttpStatusCode.Forbidden, (await Open(prefix, "leitstelle:wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, await Post(prefix, "leitstelle:pa=ss", "function=a&flags=0&message=Alarm&address=42"));
            List<string> lines = await ReadTelegrams(await Open(prefix, "leitstelle:pa=ss"), 1);
            Assert.Contains("<address>0000042</address>", lines);
        }

        private static string Start(string name, string extra)
        {
            // Binding to port 0 lets the OS pick a free port; the probe is stopped so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The extra text is appended inside the [server] section unless it opens its own
            // section, as the settings test does with [logging].
            File.WriteAllText(Path.Combine(folder, name + ".ini"), "[server]\nprefix=" + prefix + "\nupload_path=up\ndownload_path=down\n" + extra);
            // The "absent" folder comes first, so lookups must fall through to the real folder.
            InIReader.SetSearchPath(new List<string> { Path.Combine(folder, "absent"), folder });
            Assert.True(InIReader.ConfigExist(name));
            // The instance is discarded; the tests rely on the constructor alone to start serving.
            new XMLWebserver(InIReader.GetInstance(name).GetSection("server"));
            return prefix;
        }

        private async Task<HttpStatusCode> Post(string prefix, string credentials, string form)
        {
            HttpRequestMessage request = Request(HttpMethod.Post, prefix + "telegramin/up/input.xml", credentials);
            request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            return (await client.SendAsync(request)).StatusCode;
        }

        private Task<HttpResponseMessage> Open(string prefix, string credentials)
        {
            // ResponseHeadersRead returns as soon as headers arrive instead of waiting for a body
            // that keeps streaming.
            return client.SendAsync(Request(HttpMethod.Get, prefix + "telegramio/down/index.xml?loop=true", credentials), HttpCompletionOption.ResponseHeadersRead);
        }

        private static HttpRequestMessage Request(HttpMethod method, string url, string credentials)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if (credentials != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }
            return request;
        }

        private static async Task<List<string>> ReadTelegrams(HttpResponseMessage response, int count)
        {
            List<string> lines = new List<string>();
            // One token bounds the whole read loop to ten seconds, not each line.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (StreamReader reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
            {
                while (count > 0)
                {
                    string line = await reader.ReadLineAsync(timeout.Token);
                    lines.Add(line);
                    // A telegram counts as done only at its closing-tag line, so count 3 collects
                    // every line up to and including the third "</telegram>".
                    if (line == "</telegram>")
                    {
                        count--;
                    }
                }
            }
            // Disposing the response closes the still-open streaming connection.
            response.Dispose();
            return lines;
        }
    }
}
