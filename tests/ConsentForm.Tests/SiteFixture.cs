using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace ConsentForm.Tests
{
    /// <summary>
    /// Starts the site with the README's start command (start.sh: the stand-ins, then the site
    /// under fastcgi-mono-server4 behind nginx) and stops it after the tests.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string LogFile = Path.Combine(Root, "src/BELLEVO/CRM/ConsentForm/logs/ConsentForm.log");
        const string GuestApi = "http://127.0.0.1:5081";
        public readonly string BaseUrl;
        readonly Process process;

        public SiteFixture()
        {
            process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "start.sh") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var started = new ManualResetEventSlim();
            string url = null;
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("http://") && url == null)
                {
                    url = e.Data;
                    started.Set();
                }
            };
            process.Exited += (sender, e) => started.Set();
            process.EnableRaisingEvents = true;
            process.BeginOutputReadLine();
            started.Wait(TimeSpan.FromMinutes(5));
            if (url == null)
                throw new InvalidOperationException("start.sh did not print the site's address");
            BaseUrl = url.Substring(0, url.IndexOf("ManagePreferences.aspx"));
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(60000);
        }

        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static long LogLength()
        {
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        /// <summary>
        /// The guest's preferences as the guest API's stand-in holds them, as JSON.
        /// </summary>
        public static string StoredPreferences(string guestId)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string token = client.UploadString(GuestApi + "/v3.0/login?tenantid=consent-tenant", "{\"clientId\":\"consent-form\",\"clientSecret\":\"consent-form-secret\"}").Trim('"');
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                return client.DownloadString(GuestApi + "/v3.0/guests/" + guestId + "/readguestcommunicationprefv2");
            }
        }

        /// <summary>
        /// What the log file gained since it was <paramref name="from"/> bytes long.
        /// </summary>
        public static string LogSince(long from)
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(from, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    /// <summary>
    /// One visitor: keeps the session cookie, follows redirects, and posts forms as a browser does.
    /// </summary>
    public class Browser
    {
        const string VenuePrefix = "6f1c2a10-0000-4000-8000-00000000000";
        CookieContainer cookies = new CookieContainer();
        public string Url { get; private set; }
        public string Html { get; private set; }

        /// <summary>
        /// Drops the session cookie, as when the session has expired.
        /// </summary>
        public void EndSession()
        {
            cookies = new CookieContainer();
        }

        public string Open(string url, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Url = response.ResponseUri.ToString();
                Html = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return Html;
        }

        /// <summary>
        /// Posts the page's form back with the hidden fields and the switches that are on,
        /// after <paramref name="change"/> has set them as the visitor's clicks would.
        /// </summary>
        public string Submit(Action<Dictionary<string, string>> change)
        {
            Dictionary<string, string> fields = Inputs(Html).Where(i => i["type"] == "hidden" || i.ContainsKey("checked")).ToDictionary(i => i["name"], i => i["type"] == "hidden" ? i["value"] : "on");
            change(fields);
            return Open(Url, string.Join("&", fields.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value))));
        }

        public static IEnumerable<Dictionary<string, string>> Inputs(string html)
        {
            return Regex.Matches(html, "<input ([^>]*)>").Cast<Match>()
                .Select(m => Regex.Matches(m.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => HttpUtility.HtmlDecode(a.Groups[2].Value)));
        }

        /// <summary>
        /// The names of the switches that are on, as "venue_channel" with the venue's last digit.
        /// </summary>
        public static string[] SwitchesOn(string html)
        {
            return Inputs(html).Where(i => i["type"] == "checkbox" && i.ContainsKey("checked")).Select(i => Switch(i["name"])).OrderBy(s => s).ToArray();
        }

        public static string Switch(string name)
        {
            return Regex.Replace(name, "^chkb_" + VenuePrefix, "");
        }

        public static string Venue(int number)
        {
            return VenuePrefix + number;
        }
    }
}
