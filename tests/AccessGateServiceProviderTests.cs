/*
 * Tests the provider singleton against the test database rows in two classes. The first class
 * covers settings, addresses, net types, computers and per-computer service state. The second
 * class installs HttpContext.Current from a WebServerRequest to check how a request maps to a net
 * type, including concurrent use and the no-context case. Address lists are compared through a
 * sorted helper, so expectations do not depend on the order in which the provider returns them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web;
using VALRELIO.Services.AccessGate.Example;
using Xunit;

namespace VALRELIO.Services.AccessGate.Api.Tests
{
    /// <summary>
    /// Runs against the rows of tests/data.sql; valrelio.config sets LocalMachineId to pc-01.
    /// </summary>
    public class AccessGateServiceProviderTests
    {
        private readonly AccessGateServiceProvider _provider = AccessGateServiceProvider.Instance;

        private static string[] addresses(List<IpPort> list)
        {
            return list.Select(a => a.ToString()).OrderBy(a => a, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void PlatformSettingsComeFromTheSettingsRowAndLocalMachineId()
        {
            Assert.Equal(7, _provider.PlatId);
            Assert.Equal("PLAT7", _provider.PlatCode);
            Assert.Equal("Test platform", _provider.PlatName);
            Assert.Equal("localhost", _provider.LockServerIp);
            Assert.Equal("5.2.0", _provider.PlatVersion);
            // The class summary gives pc-01, but the expected value is upper case.
            Assert.Equal("PC-01", _provider.CurrentComputerID);
        }

        [Fact]
        public void ServiceAddressesAreListedForOneOrEveryNetType()
        {
            Assert.Equal(new[] { "127.0.0.1:8000", "http://portal.example.com:8080/app", "portal.lan:80", "portal2.lan:0" },
                addresses(_provider.GetWellKnownServiceAddr(WellKnownService.Portal)));
            Assert.Equal(new[] { "portal.lan:80", "portal2.lan:0" },
                addresses(_provider.GetWellKnownServiceLanAddr(WellKnownService.Portal)));
            Assert.Equal(new[] { "files.example.com:443", "files.lan:81" },
                addresses(_provider.GetServiceAddrByServiceCode("VALRELIO.SERVICES.FileService")));
            // An empty code is expected to give null, not an empty list.
            Assert.Null(_provider.GetServiceAddrByServiceCode(""));
            // A full URL with scheme and path is accepted as the address; it resolves to Portal's
            // net type, and only FileService's address on that type, files.example.com:443, is
            // expected back.
            Assert.Equal(new[] { "files.example.com:443" },
                addresses(_provider.GetServiceAddrByServiceAddrAndCode(
                    new IpPort { IpAddress = "https://portal.example.com/login" },
                    "VALRELIO.Portal",
                    "VALRELIO.Services.FileService")));
        }

        [Fact]
        public void NetTypesAreListedAndFoundByHostOrAddress()
        {
            List<NetTypeItem> netTypes = _provider.GetAllNetTypes().OrderBy(n => n.ID).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, netTypes.Select(n => n.ID));
            Assert.Equal("Internet", netTypes[1].Name);
            Assert.Equal("gate.lan", netTypes[0].AccessGateHost);
            // Net type 1 has an empty AccessGateHost rather than null.
            Assert.Equal("", netTypes[1].AccessGateHost);

            Assert.Equal(2, _provider.GetNetTypeByServiceCode("127.0.0.1", "valrelio.portal"));
            Assert.Equal(1, _provider.GetNetTypeByServiceCode("portal.example.com", "VALRELIO.Portal"));
            // The same host written as a URL with scheme and trailing slash gives the same net
            // type 1 as the bare host on the line above.
            Assert.Equal(1, _provider.GetNetTypeByServiceCode(new IpPort { IpAddress = "http://portal.example.com/" }, "VALRELIO.Portal"));
            // Port 80 is given although the listed address is portal2.lan:0, and net type 0 is
            // still expected.
            Assert.Equal(0, _provider.GetNetTypeByServiceCode(new IpPort { IpAddress = "portal2.lan", Port = 80 }, "VALRELIO.Portal"));
            // Both an unknown host and an empty one are expected to give null.
            Assert.Null(_provider.GetNetTypeByServiceCode("nowhere.lan", "VALRELIO.Portal"));
            Assert.Null(_provider.GetNetTypeByServiceCode("", "VALRELIO.Portal"));
        }

        [Fact]
        public void ServiceComputersCarryTheirStateAndLanRoute()
        {
            List<IMServiceComputer> computers = _provider.GetServiceComputerList("valrelio.portal")
                .OrderBy(c => c.ComputerId, StringComparer.Ordinal).ToList();

            Assert.Equal(2, computers.Count);
            Assert.Equal("PC-01", computers[0].ComputerId);
            Assert.Equal("server1", computers[0].ServerName);
            Assert.Equal("first", computers[0].ServerAlias);
            Assert.True(computers[0].IsOpen);
            Assert.False(computers[0].IsCluster);
            Assert.Equal(RunProcessedStatus.Running, computers[0].RunStatus);
            Assert.Equal("portal.lan", computers[0].InstanceAddress);
            Assert.Equal(80, computers[0].InstancePort);

            Assert.False(computers[1].IsOpen);
            Assert.True(computers[1].IsCluster);
            Assert.Equal(RunProcessedStatus.StopPending, computers[1].RunStatus);
            // The second computer's instance port is null, so InstancePort is nullable.
            Assert.Null(computers[1].InstancePort);
        }

        [Fact]
        public void ServiceStateIsThatOfTheLocalComputer()
        {
            // The local computer is PC-01, the first Portal computer above, which is open and
            // Running.
            Assert.True(_provider.GetServiceOnCurrentComputerEnabled("VALRELIO.Portal"));
            Assert.Equal(RunProcessedStatus.Running, _provider.GetServiceOnCurrentComputerRunStatus("VALRELIO.Portal"));

            // Report runs, open, on pc-02 only.
            Assert.False(_provider.GetServiceOnCurrentComputerEnabled("VALRELIO.Report"));
            Assert.Equal(RunProcessedStatus.Stopped, _provider.GetServiceOnCurrentComputerRunStatus("VALRELIO.Report"));
        }
    }

    /// <summary>
    /// HttpContext.Current is set here, so these tests share one class and never run side by side.
    /// </summary>
    public class CurrentHttpRequestNetTypeTests
    {
        private readonly AccessGateServiceProvider _provider = AccessGateServiceProvider.Instance;

        private int netTypeOf(string host, string localAddress)
        {
            HttpContext.Current = new HttpContext(new WebServerRequest(host, localAddress));
            // Sets the context and then asks for the Portal net type, so each call sees only the
            // request just installed.
            return _provider.GetCurrentHttpRequestNetType("VALRELIO.Portal");
        }

        [Fact]
        public void CurrentNetTypeIsThatOfTheRequestHost()
        {
            // The host is known, so it decides the result (1), and the unknown local address plays
            // no part.
            HttpContext.Current = new HttpContext(new WebServerRequest("portal.example.com", "192.0.2.1"));
            Assert.Equal(1, _provider.CurrentNetType);
        }

        [Fact]
        public void UnknownHostFallsBackToLocalAddressThenItsIpV4TwinThenZero()
        {
            Assert.Equal(2, netTypeOf("unknown-1.lan", "127.0.0.1"));
            Assert.Equal(2, netTypeOf("unknown-2.lan", "::1"));
            Assert.Equal(0, netTypeOf("unknown-3.lan", "fe80::1234"));
        }

        /// <summary>
        /// An empty service code matches no route without a query, so the threads meet at the cache.
        /// </summary>
        [Fact]
        public void ConcurrentRequestsShareTheCache()
        {
            var failures = new List<Exception>();
            var threads = new List<Thread>();
            var start = new Barrier(4);
            for (int t = 0; t < 4; t++)
            {
                // The array is declared inside the loop, so each thread's lambda captures its own
                // 2000 contexts, all built before the thread starts.
                HttpContext[] requests = Enumerable.Range(0, 2000)
                    .Select(i => new HttpContext(new WebServerRequest("concurrent-" + i, "192.0.2." + i)))
                    .ToArray();
                var thread = new Thread(() =>
                {
                    foreach (HttpContext request in requests)
                    {
                        // The barrier of 4 holds each thread until all four arrive, so every one
                        // of the 2000 rounds makes all threads set their context and call
                        // together.
                        start.SignalAndWait();
                        HttpContext.Current = request;
                        try
                        {
                            // A failed assertion is collected instead of escaping, because an
                            // unhandled exception on a worker thread would end the process rather
                            // than fail the test.
                            Assert.Equal(0, _provider.GetCurrentHttpRequestNetType(""));
                        }
                        catch (Exception ex)
                        {
                            // List is not thread-safe, so additions from the four threads are
                            // serialised.
                            lock (failures)
                            {
                                failures.Add(ex);
                            }
                        }
                    }
                });
                thread.IsBackground = true;
                threads.Add(thread);
                thread.Start();
            }
            // Background threads with a 60-second Join let a hung thread fail the test without
            // keeping the process alive.
            Assert.All(threads, thread => Assert.True(thread.Join(TimeSpan.FromSeconds(60))));
            Assert.Empty(failures);
        }

        [Fact]
        public void NoHttpContextThrows()
        {
            HttpContext.Current = null;
            // With no current context, a NoNullAllowedException is expected rather than a default
            // net type.
            Assert.Throws<NoNullAllowedException>(() => _provider.GetCurrentHttpRequestNetType("VALRELIO.Portal"));
        }
    }
}
