// Stands in for IIS: a small ASP.NET host (System.Web.Hosting.ApplicationHost + HttpListener)
// that serves one site folder on the address given on its command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono WebHost.exe <siteDir> <prefix, e.g. http://127.0.0.1:8091/>");
                return 2;
            }
            string dir = Path.GetFullPath(args[0]);
            // ASP.NET loads the host type from the site's bin/, so the host puts itself there.
            string self = typeof(Program).Assembly.Location;
            string copy = Path.Combine(dir, "bin", Path.GetFileName(self));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) != File.GetLastWriteTimeUtc(self)) File.Copy(self, copy, true);

            Host host = Create(dir);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[1]);
            listener.Start();
            Console.WriteLine("Serving " + dir + " on " + args[1]);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var ex = Exchange.From(ctx.Request);
                        try { ex = host.Process(ex); }
                        catch (AppDomainUnloadedException) { ex = (host = Create(dir)).Process(ex); }
                        ex.WriteTo(ctx.Response);
                    }
                    catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
                    finally { ctx.Response.Close(); }
                });
            }
        }

        static Host Create(string dir)
        {
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", dir);
        }
    }

    /// <summary>One request and its answer, copied between the listener's domain and the site's.</summary>
    [Serializable]
    public class Exchange
    {
        public string Verb, Path, Query, RawUrl, Version, RemoteAddress, LocalAddress;
        public int RemotePort, LocalPort, Status = 200;
        public string StatusText = "OK";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();
        public byte[] Body;
        public MemoryStream Output = new MemoryStream();

        public static Exchange From(HttpListenerRequest r)
        {
            var ex = new Exchange
            {
                Verb = r.HttpMethod, Path = Uri.UnescapeDataString(r.Url.AbsolutePath), Query = r.Url.Query.TrimStart('?'),
                RawUrl = r.RawUrl, Version = "HTTP/" + r.ProtocolVersion,
                RemoteAddress = r.RemoteEndPoint.Address.ToString(), RemotePort = r.RemoteEndPoint.Port,
                LocalAddress = r.LocalEndPoint.Address.ToString(), LocalPort = r.LocalEndPoint.Port,
            };
            foreach (string name in r.Headers.AllKeys) ex.Headers[name] = r.Headers[name];
            var body = new MemoryStream();
            if (r.HasEntityBody) r.InputStream.CopyTo(body);
            ex.Body = body.ToArray();
            return ex;
        }

        public void WriteTo(HttpListenerResponse r)
        {
            r.StatusCode = Status;
            r.StatusDescription = StatusText;
            foreach (var h in ResponseHeaders)
            {
                // The whole answer is buffered and sent only after the request ends, with its
                // length set below, so any Content-Length or Transfer-Encoding header that ASP.NET
                // sends is skipped.
                if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                r.Headers.Add(h.Key, h.Value);
            }
            r.ContentLength64 = Output.Length;
            Output.WriteTo(r.OutputStream);
        }
    }

    /// <summary>Lives in the site's application domain and runs each request through ASP.NET.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public Exchange Process(Exchange ex)
        {
            var wr = new WorkerRequest(ex);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            return ex;
        }
    }

    /// <summary>Hands ASP.NET the request of an Exchange and collects its answer.</summary>
    public class WorkerRequest : HttpWorkerRequest
    {
        readonly Exchange ex;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(Exchange ex) { this.ex = ex; }

        public override string GetUriPath() { return ex.Path; }
        public override string GetFilePath() { return ex.Path; }
        public override string GetQueryString() { return ex.Query; }
        public override string GetRawUrl() { return ex.RawUrl; }
        public override string GetHttpVerbName() { return ex.Verb; }
        public override string GetHttpVersion() { return ex.Version; }
        public override string GetRemoteAddress() { return ex.RemoteAddress; }
        public override int GetRemotePort() { return ex.RemotePort; }
        public override string GetLocalAddress() { return ex.LocalAddress; }
        public override int GetLocalPort() { return ex.LocalPort; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }

        public override string MapPath(string virtualPath)
        {
            string rel = virtualPath.Substring(Math.Min(GetAppPath().Length, virtualPath.Length)).TrimStart('/');
            return Path.Combine(GetAppPathTranslated(), rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index) { return GetUnknownRequestHeader(GetKnownRequestHeaderName(index)); }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return ex.Headers.TryGetValue(name, out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var list = new List<string[]>();
            foreach (var h in ex.Headers)
                if (GetKnownRequestHeaderIndex(h.Key) < 0) list.Add(new[] { h.Key, h.Value });
            return list.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return ex.Body; }
        /// <summary>
        /// The entire request body is read from the listener before ASP.NET starts, so it is always
        /// reported as fully preloaded.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override void SendStatus(int statusCode, string statusDescription) { ex.Status = statusCode; ex.StatusText = statusDescription; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { ex.ResponseHeaders.Add(new KeyValuePair<string, string>(name, value)); }
        public override void SendResponseFromMemory(byte[] data, int length) { ex.Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename)) Copy(f, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var f = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read)) Copy(f, offset, length);
        }

        void Copy(Stream f, long offset, long length)
        {
            f.Seek(offset, SeekOrigin.Begin);
            byte[] data = new BinaryReader(f).ReadBytes((int)(length < 0 ? f.Length - offset : length));
            ex.Output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Unlike IIS, where a flush sends the part of the response written so far, flushing does
        /// nothing here and the client gets nothing until the request ends.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Done.Set(); }
        // ASP.NET ends a request it failed to start with CloseConnection, not EndOfRequest.
        public override void CloseConnection() { Done.Set(); }
    }
}
