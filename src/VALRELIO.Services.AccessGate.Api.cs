/*
 * Reads platform settings and service addresses from the platform's settings tables, and reads
 * product licences through a native library. AccessGateServiceProvider is a process-wide singleton
 * that caches platform fields from T_TPM_PLAT_SETTING on first read. It maps the current request's
 * host or local IP to a network type and lists service instance addresses by service code and
 * network type, with network type 0 used for every LAN lookup. IpPort carries each returned
 * address, while IMServiceComputer and NetTypeItem are row holders filled by record mappers.
 * PlatLicense takes LockServerIp from the provider and resolves the licence map once in its
 * constructor; its module and full-info queries return -1 until that step has succeeded.
 */
using System;
using System.Data;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Data.Common;
using System.Data.Sql;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using VALRELIO.Runtime.Config.VALRELIOServices;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Common.ExceptionHandling;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Services.GSqlWraper;
using VALRELIO.Runtime.Common;
using System.Net.Sockets;
using VALRELIO.Runtime.Config.Runtime;

namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// Built once by the static constructor and reached only through Instance, since the
    /// constructor is private, so its caches are shared by every caller in the process.
    /// </summary>
    public class AccessGateServiceProvider
    {
        #region 属性定义
        
        /// <summary>
        /// Each of these fields is filled on first read by its property's query and only assigned
        /// there, so a value, once loaded, is kept for the life of the process.
        /// </summary>
        private int? _platId;
        private string _platCode;
        private string _platName;
        private string _lockServerIp;
        private string _platVersion;

        private static readonly AccessGateServiceProvider instance;

        /// <summary>
        /// Maps WellKnownService values to service codes. A value that is not mapped reads back as
        /// null from the Hashtable, and GetServiceAddrByServiceCode then returns null rather than
        /// an empty list.
        /// </summary>
        private static Hashtable wellKnownServiceMap;

        static AccessGateServiceProvider()
        {
            instance = new AccessGateServiceProvider();

            wellKnownServiceMap = new Hashtable();
            wellKnownServiceMap.Add(WellKnownService.ClientUpdateServer, "VALRELIO.ClientUpdateServer");
            wellKnownServiceMap.Add(WellKnownService.Portal, "VALRELIO.Portal");
            wellKnownServiceMap.Add(WellKnownService.IMStateServer, "VALRELIO.IM.StateServerU");
            wellKnownServiceMap.Add(WellKnownService.IMSyncMsg, "VALRELIO.IM.SyncMsg");
            wellKnownServiceMap.Add(WellKnownService.IMMediaServer, "VALRELIO.IM.MediaServer");
            wellKnownServiceMap.Add(WellKnownService.IMRcServer, "VALRELIO.IM.RcServer");
            wellKnownServiceMap.Add(WellKnownService.IMP2PServer, "VALRELIO.IM.P2PServer");
            wellKnownServiceMap.Add(WellKnownService.Identification, "VALRELIO.Services.Identification");
            wellKnownServiceMap.Add(WellKnownService.FileService, "VALRELIO.Services.FileService");
            wellKnownServiceMap.Add(WellKnownService.Report, "VALRELIO.Report");
            wellKnownServiceMap.Add(WellKnownService.MessagingCenter, "VALRELIO.MessagingCenter");
        }
        
        /// <summary>
        /// Cache of resolved network types keyed as "service_{code}_@_{host or IP}". Both a host
        /// key and an IP key point to the same value, and entries are never removed.
        /// </summary>
        private ConcurrentDictionary<string,int> _allNetTypesOfCurrentHttpContext = new ConcurrentDictionary<string,int>();

        private AccessGateServiceProvider() { }


        public static AccessGateServiceProvider Instance
        {
            get { return instance; }
        }


        public int? PlatId
        {
            get
            {
                // A cached 0 counts as not loaded, so a platform whose id is 0 queries the table
                // on every read. An empty table leaves the value null and also queries again each
                // time.
                if (!_platId.HasValue || _platId.Value == 0)
                {
                    DataSet resultSet = LiteDB.ExecuteDataSet("Select F_PLAT_ID From T_TPM_PLAT_SETTING",
                        null,
                        null,
                        "default",
                        null);

                    if (resultSet.Tables[0].Rows.Count > 0)
                    {
                        // Only the first row's first column is used; a non-numeric or null value
                        // makes int.Parse throw here.
                        _platId = int.Parse(resultSet.Tables[0].Rows[0][0].ToString());
                    }
                }

                return _platId;
            }
        }

        public string PlatCode
        {
            get
            {
                // An empty or missing code is not cached, so each read repeats the query until a
                // non-empty value is found.
                if (string.IsNullOrEmpty(_platCode))
                {
                    DataSet resultSet = LiteDB.ExecuteDataSet("Select F_PLAT_CODE From T_TPM_PLAT_SETTING",
                        null,
                        null,
                        "default",
                        null);

                    if (resultSet.Tables[0].Rows.Count > 0)
                    {
                        _platCode = resultSet.Tables[0].Rows[0][0].ToString();
                    }
                }

                return _platCode;
            }
        }

        public string PlatName
        {
            get
            {
                if (string.IsNullOrEmpty(_platName))
                {
                    DataSet resultSet = LiteDB.ExecuteDataSet("Select F_PLAT_NAME From T_TPM_PLAT_SETTING",
                        null,
                        null,
                        "default",
                        null);

                    if (resultSet.Tables[0].Rows.Count > 0)
                    {
                        _platName = resultSet.Tables[0].Rows[0][0].ToString();
                    }
                }

                return _platName;
            }
        }

        public string LockServerIp
        {
            get
            {
                if (string.IsNullOrEmpty(_lockServerIp))
                {
                    DataSet resultSet = LiteDB.ExecuteDataSet("Select F_LOCK_SERVER_IP From T_TPM_PLAT_SETTING",
                        null,
                        null,
                        "default",
                        null);

                    if (resultSet.Tables[0].Rows.Count > 0)
                    {
                        _lockServerIp = resultSet.Tables[0].Rows[0][0].ToString();
                    }

                    // An empty column is turned into null here, and because nothing was cached the
                    // next read queries again.
                    if (string.IsNullOrEmpty(_lockServerIp))
                    {
                        return null;
                    }
                }

                return _lockServerIp;
            }
        }

        public string PlatVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_platVersion))
                {
                    DataSet resultSet = LiteDB.ExecuteDataSet("Select F_PLAT_VERSION From T_TPM_PLAT_SETTING",
                        null,
                        null,
                        "default",
                        null);

                    if (resultSet.Tables[0].Rows.Count > 0)
                    {
                        _platVersion = resultSet.Tables[0].Rows[0][0].ToString();
                    }

                    // Unlike the other settings, a missing version is an error, so this property
                    // never returns null or empty.
                    if (string.IsNullOrEmpty(_platVersion))
                    {
                        throw new Exception("未获取到平台版本号。可能原因:1.平台安装异常;2.平台数据库初始化异常;");
                    }
                }

                return _platVersion;
            }
        }

        private string _currentComputerID;

        public string CurrentComputerID
        {
            get
            {
                if (string.IsNullOrEmpty(_currentComputerID))
                {
                    // The machine id comes from the LocalMachineId app setting and is upper-cased
                    // so that it compares equal to the upper-cased F_COMPUTER_ID in
                    // _getServiceInfoOnCurrentComputer.
                    _currentComputerID = _getConfigAppSetting("LocalMachineId");
                    if (!string.IsNullOrEmpty(_currentComputerID))
                    {
                        _currentComputerID = _currentComputerID.ToUpper();
                    }
                }

                return _currentComputerID;
            }
        }

        /// <summary>
        /// Returns the value for key from the system config section's AppSettings, or null when the
        /// key is absent.
        /// </summary>
        private string _getConfigAppSetting(string key)
        {
            SystemConfigSection configSection = VALRELIO.Runtime.Config.VALRELIOConfigurationManager.GetSection<SystemConfigSection>();
            KeyValueCollection settings = configSection.AppSettings;
            if (settings.Contains(key))
            {
                return settings[key].Value;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region 路由(负载均衡器)相关

        public int? GetNetTypeByServiceCode(string hostNameOrIp, string serviceCode)
        {
            if (string.IsNullOrEmpty(hostNameOrIp) || string.IsNullOrEmpty(serviceCode) )
                return null;

            string sql = @"
SELECT  rn.F_NETTYPE_ID FROM T_TPM_REL_COMPUTER_SERVICE cs
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID)
WHERE UPPER(ss.F_SERVICE_CODE)=:F_SERVICE_CODE AND 
(UPPER(rn.F_INSTANCE_ADDRESS)=:F_INSTANCE_ADDRESS 
OR UPPER(rn.F_INSTANCE_ADDRESS) like CONCAT('%/',:F_INSTANCE_ADDRESS)
OR UPPER(rn.F_INSTANCE_ADDRESS) like CONCAT('%/',:F_INSTANCE_ADDRESS,'/%')
OR UPPER(rn.F_INSTANCE_ADDRESS) like CONCAT('%/',:F_INSTANCE_ADDRESS,':%')
OR UPPER(rn.F_INSTANCE_ADDRESS) like CONCAT(:F_INSTANCE_ADDRESS,'/%')
)";
            DataSet resultSet = LiteDB.ExecuteDataSet(sql,
                delegate(IParameterSet parameters)
                {
                    parameters.AddWithValue(":F_SERVICE_CODE", serviceCode.ToUpper());
                    parameters.AddWithValue(":F_INSTANCE_ADDRESS", hostNameOrIp.ToUpper());
                },
                null);

            if (resultSet.Tables[0].Rows.Count > 0)
            {
                // Only the first matching row is used, and the query has no ORDER BY, so when
                // several rows match, which net type wins depends on row order.
                return int.Parse(resultSet.Tables[0].Rows[0][0].ToString());
            }

            return null;
        }

        /// <summary>
        /// When IpAddress parses as an absolute URI, only its Host part is matched. Otherwise the
        /// raw IpAddress text is passed on as is.
        /// </summary>
        public int? GetNetTypeByServiceCode(IpPort serviceAddr, string serviceCode)
        {
            string hostNameOrIp;

            if (serviceAddr.AbsoluteUri != null)
            {
                hostNameOrIp = serviceAddr.AbsoluteUri.Host;
            }
            else
            {
                hostNameOrIp = serviceAddr.IpAddress;
            }

            return GetNetTypeByServiceCode(hostNameOrIp, serviceCode);
        }

        /// <summary>
        /// Looks for the adapter that owns the given IPv6 address and returns an IPv4 unicast
        /// address of that same adapter. If the adapter has several, the last one listed wins
        /// because ip4 is overwritten in the loop. The match is on exact text as produced by
        /// IPAddress.ToString, including any scope suffix, and the method returns null when no
        /// adapter qualifies.
        /// </summary>
        private string getIpV4ByIpV6(string ipv6)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                if (properties != null)
                {
                    string ip4 = string.Empty;
                    bool isMatchIp6 = false;

                    foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip4 = ip.Address.ToString();
                        }

                        if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (ip.Address.ToString() == ipv6)
                            {
                                isMatchIp6 = true;
                            }
                        }

                    }

                    if (isMatchIp6 && !string.IsNullOrEmpty(ip4))
                    {
                        return ip4;
                    }
                }
            }

            return null;


        }

        /// <summary>
        /// Resolves the net type for the current request in this order: cached by Host header,
        /// cached by local IP, database by Host header, database by local IP, and then database by
        /// the IPv4 address paired with an IPv6 local address. Whatever the outcome, including the
        /// fallback 0, it is cached under both keys, so later requests on the same host or IP skip
        /// the database.
        /// </summary>
        public int GetCurrentHttpRequestNetType(string currentServiceCode)
        {
            HttpContext hc = HttpContext.Current;
            if (hc != null)
            {
                // The Host header value is used as sent, so a header carrying a port is matched
                // and cached with that port included.
                string hostname = hc.Request.ServerVariables["Http_Host"];

                string keyOnHostName = "service_" + currentServiceCode + "_@_" + hostname;
                if (_allNetTypesOfCurrentHttpContext.ContainsKey(keyOnHostName))
                {
                    return _allNetTypesOfCurrentHttpContext[keyOnHostName];
                }

                string localIP = hc.Request.ServerVariables["Local_Addr"];
                string keyOnIp = "service_" + currentServiceCode + "_@_" + localIP;
                if (_allNetTypesOfCurrentHttpContext.ContainsKey(keyOnIp))
                {
                    return _allNetTypesOfCurrentHttpContext[keyOnIp];
                }

                int? result;


                //先用Http的访问域名匹配
                result = GetNetTypeByServiceCode(hostname, currentServiceCode);

                //若域名匹配失败，用默认IP匹配
                if (!result.HasValue)
                {
                    result = GetNetTypeByServiceCode(localIP, currentServiceCode);
                }

                //若IP匹配失败且为IP6地址，转换为IP4匹配
                if (!result.HasValue && localIP.Contains("::"))
                {
                    string localIP4 = getIpV4ByIpV6(localIP);
                    if (!string.IsNullOrEmpty(localIP4))
                    {
                        result = GetNetTypeByServiceCode(localIP4, currentServiceCode);
                    }
                }

                // An unmatched request is given net type 0, the same value the LAN lookups use.
                if (!result.HasValue)
                {
                    result = 0;
                }

                int resultVal = result.Value;
                // TryAdd keeps whichever value was stored first if a concurrent request added the
                // same key in the meantime.
                if (!_allNetTypesOfCurrentHttpContext.ContainsKey(keyOnHostName))
                {
                    _allNetTypesOfCurrentHttpContext.TryAdd(keyOnHostName, resultVal);
                }

                if (!_allNetTypesOfCurrentHttpContext.ContainsKey(keyOnIp))
                {
                    _allNetTypesOfCurrentHttpContext.TryAdd(keyOnIp, resultVal);
                }

                return resultVal;
            }
            else
            {
                // Thrown whenever there is no current HTTP context, for example on threads that
                // are not serving a request.
                throw new NoNullAllowedException("[System.Web.HttpContext.Current] can not be null");
            }
        }

        /// <summary>
        /// Resolves the net type of the current request against the Portal's service code, so it
        /// carries the same HttpContext requirement and caching as GetCurrentHttpRequestNetType.
        /// </summary>
        public int CurrentNetType
        {
            get
            {
                var serviceCode = this.GetWellKnownServiceCode(WellKnownService.Portal);
                return this.GetCurrentHttpRequestNetType(serviceCode);
            }
        }

        #endregion

        #region 取得网络类型列表
        /// <summary>
        /// Lists every row of T_TPM_NETTYPE. A null name or host becomes an empty string through
        /// DBNull.ToString, while a non-numeric id makes int.Parse throw.
        /// </summary>
        public List<NetTypeItem> GetAllNetTypes()
        {
            return LiteDB.ExecuteProAndGetInstanceList<NetTypeItem>("SELECT F_NETTYPE_ID ,F_NETTYPE_NAME ,F_ACCESS_GATE_HOST FROM T_TPM_NETTYPE",
                delegate(IDataReader r, NetTypeItem t) 
                {
                    t.ID = int.Parse(r["F_NETTYPE_ID"].ToString());
                    t.Name = r["F_NETTYPE_NAME"].ToString();
                    t.AccessGateHost = r["F_ACCESS_GATE_HOST"].ToString();
                },
                null);
        }
        
        #endregion

        #region 取得服务地址共用方法

        /// <summary>
        /// LAN addresses are those registered under net type 0.
        /// </summary>
        public List<IpPort> GetWellKnownServiceLanAddr(WellKnownService wellKnownService)
        {
            return GetWellKnownServiceAddr(wellKnownService, 0);
        }

        /// <summary>
        /// A null netType adds no network filter, so the addresses for all net types are returned
        /// together.
        /// </summary>
        public List<IpPort> GetWellKnownServiceAddr(WellKnownService wellKnownService, int? netType=null)
        {
            string serviceCode = (string)wellKnownServiceMap[wellKnownService];
            return GetServiceAddrByServiceCode(serviceCode, netType);
        }

        public string GetWellKnownServiceCode(WellKnownService wellKnownService)
        {
            return (string)wellKnownServiceMap[wellKnownService];
        }

        public List<IpPort> GetLanServiceAddrByServiceCode(string serviceCode)
        {
            return GetServiceAddrByServiceCode(serviceCode, 0);
        }

        /// <summary>
        /// When netType has a value, it is appended as integer text to the join condition. For
        /// netType 2 the join reads "rn.F_REL_ID=cs.F_REL_ID And rn.F_NETTYPE_ID=2", while the
        /// service code is bound as an upper-cased parameter. An empty code returns null instead of
        /// a list.
        /// </summary>
        public List<IpPort> GetServiceAddrByServiceCode(string serviceCode, int? netType=null)
        {
            if (string.IsNullOrEmpty(serviceCode))
                return null;

            return LiteDB.ExecuteAndGetInstanceList<IpPort>(
           @"
SELECT
rn.F_INSTANCE_ADDRESS,
rn.F_INSTANCE_PORT,
cs.F_COMPUTER_ID
FROM T_TPM_REL_COMPUTER_SERVICE cs
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID" + (netType.HasValue ? " And rn.F_NETTYPE_ID=" + netType : "") + ") WHERE UPPER(ss.F_SERVICE_CODE)=:F_SERVICE_CODE",
               delegate(IDataReader r, IpPort t)
               {
                   t.IpAddress = r["F_INSTANCE_ADDRESS"].ToString();
                   // A null port is stored as 0, so ToString on a non-URI address then ends in
                   // ":0".
                   if (r.IsDBNull("F_INSTANCE_PORT"))
                   {
                       t.Port = 0;
                   }
                   else
                   {
                       t.Port = int.Parse(r["F_INSTANCE_PORT"].ToString());
                   }

                   t.ComputerID = r["F_COMPUTER_ID"].ToString();
               },
               delegate(IParameterSet parameters)
               {
                   parameters.AddWithValue(":F_SERVICE_CODE", serviceCode.ToUpper());
               });

        }
        
        /// <summary>
        /// Looks up the net type under which serviceAddr is registered for serviceCode, then lists
        /// the addresses of expectServiceCode in that same net type. For example, if the caller
        /// reached serviceCode through a net type 2 address, it gets expectServiceCode's net type 2
        /// addresses. When no net type matches, netType is null and addresses of every net type are
        /// returned.
        /// </summary>
        public List<IpPort> GetServiceAddrByServiceAddrAndCode(
            IpPort serviceAddr,
            string serviceCode,
            string expectServiceCode)
        {
            
                var netType = this.GetNetTypeByServiceCode(serviceAddr, serviceCode);
                return this.GetServiceAddrByServiceCode(expectServiceCode, netType);
           
        }
        #endregion
        #region 服务器状态相关
        
        /// <summary>
        /// Reads this service's LAN (net type 0) entry on the machine named by CurrentComputerID
        /// and returns the first matching row, or null when there is none.
        /// </summary>
        private IMServiceComputer _getServiceInfoOnCurrentComputer(string serviceCode)
        {
            
            List<IMServiceComputer> list = LiteDB.ExecuteAndGetInstanceList<IMServiceComputer>(
                @"SELECT c.F_COMPUTER_ID,c.F_SERVER_NAME,c.F_SERVER_ALIAS, cs.F_IS_OPEN,cs.F_RUNSTATUS,c.F_IS_CLUSTER, rn.F_INSTANCE_ADDRESS, rn.F_INSTANCE_PORT FROM T_TPM_SERVICE_COMPUTER c INNER JOIN T_TPM_REL_COMPUTER_SERVICE cs ON cs.F_COMPUTER_ID=c.F_COMPUTER_ID INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID AND rn.F_NETTYPE_ID=0) WHERE UPPER(ss.F_SERVICE_CODE)=:F_SERVICE_CODE AND UPPER(c.F_COMPUTER_ID)=:F_COMPUTER_ID",
                OnIMServiceComputerRecordMapper,
                delegate(IParameterSet parameters)
                {
                    parameters.AddWithValue(":F_SERVICE_CODE", serviceCode.ToUpper());
                    // CurrentComputerID is null when LocalMachineId is not configured; no computer
                    // then matches, and the service reads as absent.
                    parameters.AddWithValue(":F_COMPUTER_ID", (this.CurrentComputerID ?? string.Empty).ToUpper());
                });
            if (list != null && list.Count > 0)
            {
                return list[0];
            }
            return null;
             
        }

        /// <summary>
        /// A service with no entry for this machine reads as disabled.
        /// </summary>
        public bool GetServiceOnCurrentComputerEnabled(string serviceCode)
        {
            IMServiceComputer item = _getServiceInfoOnCurrentComputer(serviceCode);
            return item != null && item.IsOpen;
        }

        /// <summary>
        /// A service with no entry for this machine reads as Stopped.
        /// </summary>
        public RunProcessedStatus GetServiceOnCurrentComputerRunStatus(string serviceCode)
        {
            IMServiceComputer item = _getServiceInfoOnCurrentComputer(serviceCode);
            if (item != null)
            {
                return item.RunStatus;
            }
            return RunProcessedStatus.Stopped;
        }

        /// <summary>
        /// Lists every computer hosting the service, with only the LAN (net type 0) address of
        /// each.
        /// </summary>
        public List<IMServiceComputer> GetServiceComputerList(string serviceCode)
        {
            
            return LiteDB.ExecuteAndGetInstanceList<IMServiceComputer>(
                @"SELECT
c.F_COMPUTER_ID,c.F_SERVER_NAME,c.F_SERVER_ALIAS,
cs.F_IS_OPEN,cs.F_RUNSTATUS,c.F_IS_CLUSTER,
rn.F_INSTANCE_ADDRESS,
rn.F_INSTANCE_PORT
FROM T_TPM_SERVICE_COMPUTER c
INNER JOIN T_TPM_REL_COMPUTER_SERVICE cs ON cs.F_COMPUTER_ID=c.F_COMPUTER_ID
INNER JOIN T_TPM_SERVICE_STORE ss ON ss.F_SERVICE_ID=cs.F_SERVICE_ID
INNER JOIN T_TPM_RELSERVICE_NETTYPE rn ON (rn.F_REL_ID=cs.F_REL_ID AND rn.F_NETTYPE_ID=0)
WHERE UPPER(ss.F_SERVICE_CODE)=:F_SERVICE_CODE
",
                OnIMServiceComputerRecordMapper,
                delegate(IParameterSet parameters)
                {
                    parameters.AddWithValue(":F_SERVICE_CODE", serviceCode.ToUpper());
                });
        }

        /// <summary>
        /// The flags are true only when the column text is exactly "1". A null or non-numeric
        /// F_RUNSTATUS makes int.Parse throw, and a numeric one is cast to RunProcessedStatus
        /// without a range check.
        /// </summary>
        static void OnIMServiceComputerRecordMapper(IDataReader r, IMServiceComputer t)
        {
            t.ComputerId = r["F_COMPUTER_ID"].ToString();
            t.IsCluster = r["F_IS_CLUSTER"].ToString() == "1";
            t.IsOpen = r["F_IS_OPEN"].ToString() == "1";
            t.ServerName = r["F_SERVER_NAME"].ToString();
            t.ServerAlias = r["F_SERVER_ALIAS"].ToString();
            t.RunStatus = (RunProcessedStatus)(int.Parse(r["F_RUNSTATUS"].ToString()));
            t.InstanceAddress = r["F_INSTANCE_ADDRESS"].ToString();

            if (r.IsDBNull("F_INSTANCE_PORT"))
            {
                t.InstancePort = null;
            }
            else
            {
                t.InstancePort = int.Parse(r["F_INSTANCE_PORT"].ToString());
            }

        }
        
        #endregion
    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// Row holder filled by OnIMServiceComputerRecordMapper; InstancePort is null when the database
    /// column is null.
    /// </summary>
    public class IMServiceComputer
    {
        public string ComputerId { get; set; }

        public bool IsCluster { get; set; }

        public string ServerName { get; set; }

        public string ServerAlias { get; set; }

        public bool IsOpen { get; set; }

        public RunProcessedStatus RunStatus { get; set; }

        public string InstanceAddress { get; set; }

        public int? InstancePort { get; set; }
    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// IpAddress may hold either a bare host or IP, shown with Port, or a full absolute URI,
    /// exposed through AbsoluteUri.
    /// </summary>
    public class IpPort
    {
        private string _ipAddress;
        public string IpAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
                _initialized = false;
            }
        }

        public string ComputerID { get; set; }

        public int Port { get; set; }

        private bool _initialized;

        private Uri _uri;

        private bool _isAbsoluteUri;

        public Uri AbsoluteUri
        {
            get
            {
                Initialize();
                return _uri;
            }
        }
        
        private void Initialize()
        {
            if (!_initialized)
            {
                lock (this)
                {
                    if (!_initialized)
                    {
                        string address = this.IpAddress;

                        if (address != null)
                        {
                            Uri uri;
                            if (!Uri.TryCreate(address, UriKind.Absolute, out uri))
                            {
                                _isAbsoluteUri = false;
                            }
                            else
                            {
                                _isAbsoluteUri = true;
                                _uri = uri;
                            }
                        }

                        _initialized = false;
                    }
                }
            }
        }

        /// <summary>
        /// An absolute URI is returned as stored; anything else is formatted as address and port,
        /// so IpAddress "H" with Port 80 gives "H:80".
        /// </summary>
        public override string ToString()
        {
            Initialize();

            if (_isAbsoluteUri)
                return _ipAddress;
            else
                return string.Format("{0}:{1}", _ipAddress, Port);
        }
    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// P/Invoke entry points into the native VALRELIOConfiguration.dll. The DLL must be loadable
    /// from the process search path, or the first call throws DllNotFoundException.
    /// </summary>
    internal class LicenseLibrary
    {
        /// <summary>
        /// Returns 0 on success; PlatLicense treats any other value as failure and records no
        /// resolved map.
        /// </summary>
        [DllImport("VALRELIOConfiguration.dll", CharSet = CharSet.Unicode)]
        internal static extern int ResolveLicenseMap(string autherizeKey, string configFile);
        
        /// <summary>
        /// The caller passes a byte buffer and receives in memLen the number of bytes of UTF-16
        /// text written, which PlatLicense decodes with Encoding.Unicode.
        /// </summary>
        [DllImport("VALRELIOConfiguration.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetFullLicenseInfo(
                        string LicenseServiceAddr,
                        int LangID,
                        out int memLen,
                        [MarshalAs(UnmanagedType.LPArray)] byte[] unicodeInfoXml);

        [DllImport("VALRELIOConfiguration.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetModuleLicensed(string LicenseServiceAddr, ushort ProductID, ushort ModuleID);

        [DllImport("VALRELIOConfiguration.dll", CharSet = CharSet.Unicode)]
        internal static extern uint GetLicenseLockID(string LicenseServiceAddr);
        
        [DllImport("VALRELIOConfiguration.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetModuleLicenseData(
                        string LicenseServiceAddr,
                        ushort ProductID,
                        ushort ModuleID,
                        out byte dataType,
                        out int memLen,
                        [MarshalAs(UnmanagedType.LPArray)] byte[] unicodeStrData);

    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// Lazily created singleton that wraps the native licence calls, mapping failures to return
    /// codes and recording the last error in LastException and LastExceptionMessage.
    /// </summary>
    public class PlatLicense
    {
        /// <summary>
        /// True only after ResolveLicenseMap returned 0 in the constructor; GetModuleLicensed,
        /// GetModuleLicenseData and GetFullLicenseInfo return -1 while it is false.
        /// </summary>
        private bool _licMapResolved;
        
        private string _licenseServerAddress;

        private IGTPLog _logger;

        private static PlatLicense instance;

        /// <summary>
        /// Walks up from the application base directory and stops at the first folder that holds
        /// both valrelio.config and licenseMap.config. Returns null when no folder up to the drive
        /// root has both files.
        /// </summary>
        private static string _getValrelioLicenseMapFileName()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string valrelioConfig = Path.Combine(d.FullName, "valrelio.config");
                if (File.Exists(valrelioConfig))
                {
                    string licenseMapConfig = Path.Combine(d.FullName, "licenseMap.config");
                    if (File.Exists(licenseMapConfig))
                    {
                        return licenseMapConfig;
                    }
                }
            }


            return null;
        }

        public Exception LastException { get; private set; }

        public string LastExceptionMessage { get; private set; }

        private void clearException()
        {
            this.LastException = null;
            this.LastExceptionMessage = string.Empty;
        }

        public string LicenseServerAddress
        {
            get
            {
                return _licenseServerAddress;
            }
            set
            {
                _licenseServerAddress = value;
            }
        }

        /// <summary>
        /// Records the exception before logging it, and swallows any failure from obtaining the
        /// logger or writing to it, so error reporting never throws to the caller.
        /// </summary>
        private void writeExceptionLog(Exception ex, string message)
        {
            try
            {
                this.LastException = ex;
                this.LastExceptionMessage = message;

                if (this._logger == null)
                {
                    _logger = VALRELIOLogManager.GetLogger(typeof(PlatLicense));
                }

                _logger.Error(message, ex);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fallback instance used when the normal constructor throws; _licMapResolved stays false,
        /// so the guarded queries return -1.
        /// </summary>
        private PlatLicense(Exception ex)
        {
            writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when load LicenseLibrary");
        }

        private PlatLicense(bool init)
        {
            try
            {

                try
                {
                    // A failure to read LockServerIp is only logged, and construction goes on with
                    // a null server address.
                    _licenseServerAddress = AccessGateServiceProvider.Instance.LockServerIp;
                }
                catch (Exception ex)
                {
                    writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when get license Server Address");
                }

                string authorizedKey = "";

                // The path found by the upward search is passed through even when it is null.
                string licenseMapConfig = _getValrelioLicenseMapFileName();

                int r = LicenseLibrary.ResolveLicenseMap(authorizedKey, licenseMapConfig);
                // A non-zero result throws into the catch below, so the failure is logged and
                // _licMapResolved stays false.
                if (r != 0)
                {
                    throw new Exception("解析平台产品授权配置文件失败：" + licenseMapConfig);
                }
                else
                {
                    _licMapResolved = true;
                }
            }
            catch (Exception ex)
            {
                writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when LicenseLibrary.ResolveLicenseMap");
            }
        }



        /// <summary>
        /// Created on first access and then reused; a constructor failure still yields an instance,
        /// built with the fallback constructor.
        /// </summary>
        public static PlatLicense Instance
        {
            get
            {
                if (instance == null)
                {
                    try
                    {
                        instance = new PlatLicense(true);
                    }
                    catch (Exception ex)
                    {
                        instance = new PlatLicense(ex);
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Returns -1 when the map is not resolved, -2 when the native call throws, and otherwise
        /// the native result.
        /// </summary>
        public int GetModuleLicensed(ushort productID, ushort moduleID)
        {
            clearException();

            if (!_licMapResolved)
            {
                return -1;
            }

            try
            {
                return LicenseLibrary.GetModuleLicensed(_licenseServerAddress, productID, moduleID);
            }
            catch (Exception ex)
            {
                writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when LicenseLibrary.GetModuleLicensed");
                return -2;
            }
        }

        /// <summary>
        /// Unlike the other queries, it does not check _licMapResolved and uses the address passed
        /// in rather than the stored one. It returns 0 when the call throws.
        /// </summary>
        public uint GetLicenseLockID(string LicenseServerAddress)
        {
            clearException();

            try
            {
                return LicenseLibrary.GetLicenseLockID(LicenseServerAddress);
            }
            catch (Exception ex)
            {
                writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when LicenseLibrary.GetLicenseLockID");
                return 0;
            }
        }

        public int GetModuleLicenseData(ushort productID, ushort moduleID, out byte dataType, out string licenseData)
        {
            clearException();

            if (!_licMapResolved)
            {
                dataType = 0;
                licenseData = string.Empty;
                return -1;
            }

            try
            {
                int memLen = 0;
                // The 1024-byte buffer holds at most 512 UTF-16 characters, and memLen bytes of it
                // are decoded.
                byte[] memory = new byte[1024];
                int r = LicenseLibrary.GetModuleLicenseData(_licenseServerAddress, productID, moduleID, out dataType, out memLen, memory);
                // On a non-zero native result the data is null, which tells it apart from the
                // empty string returned for -1 and -2.
                if (r == 0)
                {
                    licenseData = Encoding.Unicode.GetString(memory, 0, memLen);
                }
                else
                {
                    licenseData = null;
                }
                return r;
            }
            catch (Exception ex)
            {
                writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when LicenseLibrary.GetModuleLicenseData");
                dataType = 0;
                licenseData = string.Empty;

                return -2;
            }
        }

        public int GetFullLicenseInfo(int langID, out string licenseInfoXml)
        {
            clearException();

            if (!_licMapResolved)
            {
                licenseInfoXml = string.Empty;
                return -1;
            }

            try
            {
                int memLen = 0;
                // A 1 MiB buffer receives the XML, of which memLen bytes are decoded as UTF-16.
                byte[] memory = new byte[1024 * 1024 * 1];
                int r = LicenseLibrary.GetFullLicenseInfo(_licenseServerAddress, langID, out memLen, memory);
                if (r == 0)
                {
                    licenseInfoXml = Encoding.Unicode.GetString(memory, 0, memLen);
                }
                else
                {
                    licenseInfoXml = null;
                }

                return r;
            }
            catch (Exception ex)
            {
                writeExceptionLog(ex, "VALRELIO.Services.AccessGate.License.PlatLicense， Exception when LicenseLibrary.GetFullLicenseInfo");
                licenseInfoXml = string.Empty;
                return -2;
            }
        }
    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    [Obsolete("请使用 VALRELIO.Services.AccessGate.Api.PlatLicense 类")]
    public class LicenseReader
    {
        private string _licenseServerAddress;
        private static readonly LicenseReader instance;


        /// <summary>
        /// Reads LockServerIp once during type initialization; an exception there surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private LicenseReader()
        {
            _licenseServerAddress = AccessGateServiceProvider.Instance.LockServerIp;
        }

        static LicenseReader()
        {
            instance = new LicenseReader();
        }

        public static LicenseReader Instance
        {
            get { return instance; }
        }

        #region ILicense Members

        public bool GetProductOrModuleLicensed(int productID, int moduleID)
        {
            return true;
        }

        public int GetModuleLicenseDataInteger(int productID, int moduleID, out int intData)
        {
            intData = 12345;
            return 0;
        }

        public int GetModuleLicenseDataString(int productID, int moduleID, out string strData)
        {
            strData = "测试数据";
            return 0;
        }

        private int GetFullLicenseInfo(int productIDStart, int productIDEnd, out string licenseInfoXml)
        {
            licenseInfoXml = "<xml>";
            return 0;
        }

        #endregion
    }
}
namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// Row holder for T_TPM_NETTYPE, filled by GetAllNetTypes.
    /// </summary>
    public class NetTypeItem
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string AccessGateHost { get; set; }
    }
}
