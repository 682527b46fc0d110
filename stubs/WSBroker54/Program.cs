// Stand-in for the web service broker (ConnectionService), which is not available here: the host that
// serves the stand-in service with ASP.NET in process, since Debian's xsp4 does not run on this Mono.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WSBroker54
{
    public static class Program
    {
        public static void Main()
        {
            // 应用目录是exe所在bin的上一级，.asmx及web.config放在那里
            string appDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/WSBroker54", appDir);
            Console.WriteLine("Listening on {0}", host.Start());
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// 运行在ASP.NET应用域中：用HttpListener接收请求并交给HttpRuntime
    /// </summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Start()
        {
            string prefix = ConfigurationManager.AppSettings["ListenPrefix"];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpRuntime.ProcessRequest(new ListenerWorkerRequest(listener.GetContext()));
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return prefix;
        }
    }

    /// <summary>
    /// 把一个HttpListener请求交给ASP.NET，应答缓存后在请求结束时写回
    /// </summary>
    internal class ListenerWorkerRequest : SimpleWorkerRequest
    {
        private readonly HttpListenerContext _ctx;
        private readonly MemoryStream _body = new MemoryStream();

        public ListenerWorkerRequest(HttpListenerContext ctx)
            : base(ctx.Request.Url.AbsolutePath.Substring(HttpRuntime.AppDomainAppVirtualPath.Length).TrimStart('/'),
                ctx.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            _ctx = ctx;
        }

        public override string GetHttpVerbName() { return _ctx.Request.HttpMethod; }
        public override string GetServerName() { return _ctx.Request.Url.Host; }
        public override int GetLocalPort() { return _ctx.Request.Url.Port; }
        public override string GetKnownRequestHeader(int index) { return _ctx.Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return _ctx.Request.Headers[name]; }
        // 请求体不预读，由ASP.NET按需读取
        public override int ReadEntityBody(byte[] buffer, int size) { return _ctx.Request.InputStream.Read(buffer, 0, size); }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _ctx.Response.StatusCode = statusCode;
            _ctx.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // 长度在结束时按缓存的应答设置
            if (name != "Content-Length" && name != "Transfer-Encoding")
            {
                _ctx.Response.AddHeader(name, value);
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length) { _body.Write(data, 0, length); }

        public override void EndOfRequest()
        {
            _ctx.Response.ContentLength64 = _body.Length;
            _body.WriteTo(_ctx.Response.OutputStream);
            _ctx.Response.Close();
        }
    }
}
