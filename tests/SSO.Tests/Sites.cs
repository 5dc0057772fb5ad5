/*
 * Starts the SSO server and the example client as two real web sites for end-to-end tests. The
 * constructor copies each site with its project's built DLLs into one temp folder, starts WebHost
 * under mono for the server, and registers the administrator and an application through the
 * server's pages. It then writes the generated config into the client before starting the client,
 * since the client needs it. Browser is the cookie-keeping HTTP client both steps use; Dispose
 * kills every started host and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using NewLife.SSO;

namespace SSO.Tests
{
    /// <summary>
    /// The server site (003 site/) and the example client site (002 example/), copied to a temp
    /// folder with the build's DLLs in bin/ and served by WebHost on free ports of 127.0.0.1 and
    /// 127.0.0.2. The server is set up as README says: the first registered user is the
    /// administrator, who adds the application; its SSO.config (GenConfig) goes to the client.
    /// </summary>
    public sealed class Sites : IDisposable
    {
        /// <summary>
        /// Server and Client are base URLs ending in "/", and Key is the application key given to
        /// the server.
        /// </summary>
        public readonly String Server, Client, Key;
        public readonly Int32 AppID;
        /// <summary>
        /// Every copied site goes under this folder, so Dispose can remove everything with one
        /// delete.
        /// </summary>
        readonly String work = Path.Combine(Path.GetTempPath(), "sso-sites-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> hosts = new List<Process>();

        public Sites()
        {
            try
            {
                String bin = Path.GetDirectoryName(new Uri(typeof(Sites).Assembly.CodeBase).LocalPath);
                // The folder above bin names the build configuration (for example, bin/Debug/net48
                // gives Debug), used to find each project's own output.
                String config = Path.GetFileName(Path.GetDirectoryName(bin));
                String root = bin;
                while (!Directory.Exists(Path.Combine(root, "003_NewLifeSSOServer"))) root = Path.GetDirectoryName(root);

                String server = Copy(Path.Combine(root, "003_NewLifeSSOServer"), "site", config, "server");
                String client = Copy(Path.Combine(root, "002_NewLifeSSOClient"), "example", config, "client");
                Server = Start(bin, server, "127.0.0.1");

                Browser admin = new Browser();
                // reg=1 registers the account, and as the first user it becomes the administrator
                // allowed to add applications.
                admin.Post(Server + "Login.aspx", "account=admin&password=pw&nickname=Admin&reg=1");
                Key = Guid.NewGuid().ToString("N");
                String page = admin.Post(Server + "Admin/Apps.aspx", "id=0&name=example&enable=on&save=1&key=" + Key).Body;
                // The saved application's page shows the client config HTML-encoded in a pre
                // block, so it is decoded before being written.
                String xml = HttpUtility.HtmlDecode(Regex.Match(page, "<pre>(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value);
                File.WriteAllText(Path.Combine(client, "SSO.config"), xml);
                AppID = SSOConfig.Load(xml).AppID;

                Client = Start(bin, client, "127.0.0.2");
            }
            catch
            {
                // Kills any host already started and removes the folder before the failure is
                // rethrown.
                Dispose();
                throw;
            }
        }

        String Copy(String project, String site, String config, String name)
        {
            String dir = Path.Combine(work, name);
            foreach (String file in Directory.GetFiles(Path.Combine(project, site), "*", SearchOption.AllDirectories))
            {
                // Keeps the file's path relative to the site folder.
                String to = Path.Combine(dir, file.Substring(Path.Combine(project, site).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            foreach (String dll in Directory.GetFiles(Path.Combine(project, "bin", config, "net48"), "*.dll"))
                File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)));
            return dir;
        }

        String Start(String bin, String site, String ip)
        {
            // Port 0 makes the system pick a free port, which is released again so WebHost can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Parse(ip), 0);
            probe.Start();
            String url = String.Format("http://{0}:{1}/", ip, ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();

            ProcessStartInfo info = new ProcessStartInfo("mono", String.Format("\"{0}\" \"{1}\" {2}", Path.Combine(bin, "WebHost.exe"), site, url));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            Process host = Process.Start(info);
            hosts.Add(host);
            // With output redirected, these empty handlers and the asynchronous reads keep
            // draining both pipes so the host does not block on a full buffer.
            host.OutputDataReceived += delegate { };
            host.ErrorDataReceived += delegate { };
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();

            // Polls every 500 ms until any HTTP answer arrives, giving up after more than 121
            // failures (about a minute) or as soon as the host has exited.
            for (Int32 i = 0; ; i++)
            {
                // Browser returns error statuses normally, so only connection failures reach the
                // catch.
                try { new Browser().Get(url); return url; }
                catch (WebException) { if (i > 120 || host.HasExited) throw; }
                System.Threading.Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            foreach (Process host in hosts)
            {
                // Kill throws InvalidOperationException for a process that has already exited,
                // which is ignored here.
                try { host.Kill(); host.WaitForExit(10000); } catch (InvalidOperationException) { }
            }
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>A cookie-keeping HTTP client that does not follow redirects by itself.</summary>
    public class Browser
    {
        /// <summary>
        /// One container per Browser keeps session cookies across its requests.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();
        /// <summary>
        /// Url, Location and Body describe the last response only.
        /// </summary>
        public String Url, Location, Body;

        public Browser Get(String url) { return Send(url, null); }

        public Browser Post(String url, String form) { return Send(url, form); }

        /// <summary>Follows redirects with GET until a page answers.</summary>
        public Browser Follow()
        {
            while (Location != null) Get(Location);
            return this;
        }

        Browser Send(String url, String form)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.CookieContainer = Cookies;
            // Redirects are not followed, so a test can inspect the Location of each response.
            req.AllowAutoRedirect = false;
            req.Timeout = 120000;
            if (form != null)
            {
                Byte[] data = Encoding.UTF8.GetBytes(form);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                Url = url;
                // A relative Location is resolved against the request URL; without one, Location
                // is null and Follow stops.
                Location = resp.Headers["Location"] == null ? null : new Uri(new Uri(url), resp.Headers["Location"]).ToString();
                Body = reader.ReadToEnd();
            }
            return this;
        }
    }
}
