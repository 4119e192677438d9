/*
 * Prints what the access-gate provider and the licence object report, for the host and local
 * address given as the two command-line arguments. Main first checks the argument count. It then
 * runs through the platform settings, the net types and each well-known service, and resolves the
 * network of the given host. Before it reads the current net type, it installs a web request built
 * from both arguments as HttpContext.Current. Every call goes through show, so a call that throws
 * prints its message and the run goes on.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using VALRELIO.Services.AccessGate.Api;

namespace VALRELIO.Services.AccessGate.Example
{
    /// <summary>
    /// Calls each job of the library as a web application would, for the host name and local address
    /// given on the command line, and prints the answers.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are accepted; any other count prints the usage line and ends
            // with exit code 2, while a full run returns 0.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: VALRELIO.Services.AccessGate.Example.exe HOST LOCAL-ADDRESS");
                return 2;
            }

            string host = args[0];
            string localAddress = args[1];
            AccessGateServiceProvider provider = AccessGateServiceProvider.Instance;

            Console.WriteLine("== Platform settings");
            show("PlatId", () => provider.PlatId);
            show("PlatCode", () => provider.PlatCode);
            show("PlatName", () => provider.PlatName);
            show("LockServerIp", () => provider.LockServerIp);
            show("PlatVersion", () => provider.PlatVersion);
            show("CurrentComputerID", () => provider.CurrentComputerID);

            Console.WriteLine("== Net types");
            show("GetAllNetTypes", () => provider.GetAllNetTypes()
                .Select(n => string.Format("{0} {1} (access gate host '{2}')", n.ID, n.Name, n.AccessGateHost)));

            // Enum.GetValues yields every member of WellKnownService, so each one gets its own
            // section without being listed here.
            foreach (WellKnownService service in Enum.GetValues(typeof(WellKnownService)))
            {
                // This call is made outside show, so whatever it throws propagates out of Main
                // instead of being printed as a failure.
                string code = provider.GetWellKnownServiceCode(service);
                Console.WriteLine("== {0}: {1}", service, code);
                show("addresses, every net type", () => provider.GetWellKnownServiceAddr(service));
                show("LAN addresses", () => provider.GetWellKnownServiceLanAddr(service));
                show("computers", () => provider.GetServiceComputerList(code)
                    .Select(c => string.Format("{0} {1} ({2}) open={3} cluster={4} {5} at {6}:{7}",
                        c.ComputerId, c.ServerName, c.ServerAlias, c.IsOpen, c.IsCluster, c.RunStatus,
                        c.InstanceAddress, c.InstancePort)));
                show("enabled on this computer", () => provider.GetServiceOnCurrentComputerEnabled(code));
                show("run status on this computer", () => provider.GetServiceOnCurrentComputerRunStatus(code));
            }

            string portal = provider.GetWellKnownServiceCode(WellKnownService.Portal);
            string fileService = provider.GetWellKnownServiceCode(WellKnownService.FileService);
            Console.WriteLine("== Networks of {0} and of a request to it on {1}", host, localAddress);
            show("Portal net type of the host", () => provider.GetNetTypeByServiceCode(host, portal));
            // Only IpAddress is set, so Port keeps its default; the Portal code ties the host to a
            // net type and the FileService code picks the addresses on it.
            show("FileService addresses on that net type",
                () => provider.GetServiceAddrByServiceAddrAndCode(new IpPort { IpAddress = host }, portal, fileService));
            // CurrentNetType reads the request through HttpContext.Current, so the context must be
            // installed first; WebServerRequest answers the Host header with host and the local
            // address with localAddress.
            HttpContext.Current = new HttpContext(new WebServerRequest(host, localAddress));
            show("CurrentNetType", () => provider.CurrentNetType);

            Console.WriteLine("== Licence of product 1, module 1");
            PlatLicense license = PlatLicense.Instance;
            show("GetModuleLicensed", () => license.GetModuleLicensed(1, 1));
            // A statement lambda is needed to declare the out variables; a null data is printed as
            // the word null instead of an empty string.
            show("GetModuleLicenseData", () =>
            {
                byte dataType;
                string data;
                int result = license.GetModuleLicenseData(1, 1, out dataType, out data);
                return string.Format("{0}, type {1}, data {2}", result, dataType, data ?? "null");
            });
            show("GetFullLicenseInfo", () =>
            {
                string xml;
                int result = license.GetFullLicenseInfo(2052, out xml);
                return string.Format("{0}, xml {1}", result, xml ?? "null");
            });
            show("GetLicenseLockID", () => license.GetLicenseLockID(license.LicenseServerAddress));
            // Read after the licence calls, so it reflects whatever they left behind.
            show("LastExceptionMessage", () => license.LastExceptionMessage);
            return 0;
        }

        /// <summary>
        /// Prints one answer, a list on one line, or the message of what the call threw.
        /// </summary>
        private static void show(string label, Func<object> call)
        {
            string text;
            try
            {
                object result = call();
                // The null test comes first because the as-cast also yields null for a null
                // result.
                IEnumerable list = result as IEnumerable;
                if (result == null)
                {
                    text = "null";
                }
                else if (list != null && !(result is string))
                {
                    // The Select queries built in Main are deferred, so they run only here, inside
                    // the try; an exception raised while enumerating is caught too.
                    text = "[" + string.Join(", ", list.Cast<object>()) + "]";
                }
                else
                {
                    text = result.ToString();
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the exception type and stack trace are not shown.
                text = "failed: " + ex.Message;
            }

            Console.WriteLine("{0}: {1}", label, text);
        }
    }
}
