using System;
using System.IO;
using System.Web.Hosting;

namespace VALRELIO.Services.AccessGate.Api.Tests
{
    /// <summary>
    /// The web server's part: a request with the given Host header and local address.
    /// </summary>
    public class TestWorkerRequest : SimpleWorkerRequest
    {
        private readonly string _host;
        private readonly string _localAddress;

        public TestWorkerRequest(string host, string localAddress)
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
