using System;
using System.IO;
using System.Web.Hosting;

namespace VALRELIO.Services.AccessGate.Example
{
    /// <summary>
    /// The web server's part, for HttpContext.Current: a request with the given Host header and local address.
    /// </summary>
    public class WebServerRequest : SimpleWorkerRequest
    {
        private readonly string _host;
        private readonly string _localAddress;

        public WebServerRequest(string host, string localAddress)
            : base("/", AppDomain.CurrentDomain.BaseDirectory, "default.aspx", "", TextWriter.Null)
        {
            _host = host;
            _localAddress = localAddress;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderHost ? _host : base.GetKnownRequestHeader(index);
        }

        public override string GetLocalAddress()
        {
            return _localAddress;
        }
    }
}
