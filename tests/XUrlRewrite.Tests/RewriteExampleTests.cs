/*
 * Runs the example site under WebHost with mono on a free loopback port and checks the text its
 * Rewrite.ashx handler returns for three rule types, killing the host afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace XUrlRewrite.Tests
{
    public class RewriteExampleTests
    {
        // Starts the web host on the example site (copied to the output by the build) and asks
        // its handler to run UrlElementRewrite.Rewrite for a "normal", a "regex" and an unknown rule.
        [Fact]
        public void ExampleSiteAnswersWithRewriteResult()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Port 0 yields a free port, which is released before WebHost binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "WebHost.exe") + "\" \"" + Path.Combine(dir, "example") + "\" " + site)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process host = Process.Start(start))
            {
                try
                {
                    // WebHost's first output line must start with "Serving"; if standard output
                    // ends first, the error output becomes the compared text, so it appears in the
                    // failure.
                    Assert.StartsWith("Serving", host.StandardOutput.ReadLine() ?? host.StandardError.ReadToEnd());
                    using (var web = new WebClient())
                    {
                        // The handler answers as "type url -> target: value", and with no query it
                        // is expected to use the normal type.
                        Assert.Equal("normal /Rewrite.ashx -> Rewrite.ashx: False",
                            web.DownloadString(site + "Rewrite.ashx"));
                        Assert.Equal(@"regex ^/(\w+)\.ashx$ -> $1.ashx?from=regex: False",
                            web.DownloadString(site + "Rewrite.ashx?type=regex&url=" + Uri.EscapeDataString(@"^/(\w+)\.ashx$") + "&to=" + Uri.EscapeDataString("$1.ashx?from=regex")));
                        // An unknown type still gets the same answer format as the normal rule.
                        Assert.Equal("other /Rewrite.ashx -> Rewrite.ashx: False",
                            web.DownloadString(site + "Rewrite.ashx?type=other"));
                    }
                }
                finally
                {
                    // Killing the host in finally keeps it from outliving a failed assertion.
                    if (!host.HasExited) host.Kill();
                    host.WaitForExit();
                }
            }
        }
    }
}
