using System;
using System.Collections.Generic;

using log4net;
using Spring.Context;
using Spring.Context.Support;
using StackExchange.Redis;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;


namespace vs.com.dalbero.evdalor.pdss.flnet.impl
{
    /// <summary>
    /// 本class是IDDSCache的实现
    /// 
    /// 采用StackExchange中的Redis C#客户侧实现
    /// </summary>
    public class DDSCache_StackExchange : itf.IDDSCache, IDisposable
    {
        /// <summary>
        /// Marker key written on every reconnect; clear() skips it so a wildcard clear never
        /// removes it, and init() probes it to test the connection.
        /// </summary>
        private const string KEY_LAST_RESET_TIME = "LastResetTime";

        private string m_sServerHost;

        /// <summary>
        /// 默认值
        /// </summary>
        private bool m_IsAllowAdmin = true;

        /// <summary>
        /// How long a cluster member should wait between simple PING 
        /// commands to check the health of the connection, in seconds.
        /// 
        /// default(180) == pingInterval/2
        /// </summary>
        private int m_KeepAliveInSec = 180;

        private int m_ServerPort = 6379;

        private ConnectionMultiplexer m_cm;

        /// <summary>
        /// Starts true so the first init() always builds a connection; any change to host, port,
        /// admin flag or keep-alive sets it again.
        /// </summary>
        private bool m_IsResetRequired = true;


        /// <summary>
        /// 以服务器地址形式(host:port)构造一个缓存对象
        /// </summary>
        /// <param name="sServerAddress">服务器地址</param>
        public DDSCache_StackExchange(string sServerAddress)
        {
            ServerAddress = sServerAddress;

            // CacheRoot is prepended to every key, so "DDS:" plus relative key "a:b" gives the
            // Redis key "DDS:a:b".
            CacheRoot = "DDS:"; //当前operation的所有相关kvp
        }

        /// <summary>
        /// 以DCIConfiguration对象构造一个缓存对象
        /// </summary>
        /// <param name="idcic"></param>
        public DDSCache_StackExchange(IDCIConfiguration idcic)
        {
            ServerAddress = idcic.GlobalParamMap["cache.ServerAddress"] as string;
            CacheRoot = "DDS:";

            if (idcic.GlobalParamMap.ContainsKey("cache.CacheRoot")) CacheRoot = idcic.GlobalParamMap["cache.CacheRoot"] as string;

            // int.Parse throws on a non-numeric value, so a bad "cache.KeepAlive" fails
            // construction.
            if (idcic.GlobalParamMap.ContainsKey("cache.KeepAlive")) KeepAlive = int.Parse(idcic.GlobalParamMap["cache.KeepAlive"] as string);

            // Only the exact value "1" (after trimming) enables admin; any other string disables
            // it.
            if (idcic.GlobalParamMap.ContainsKey("cache.AllowAdmin")) AllowAdmin = (idcic.GlobalParamMap["cache.AllowAdmin"] as string).Trim() == "1" ? true : false;
        }

        public void clear(string sRelativeKey)
        {
            init(); //确保ConnectoinMultiplexer实例是可用的。 如果初始操作尚未失败，则init()方法会让m_cm.GetDatabase()自动连接到服务器，否则hash读写都将抛出异常


            //root-key (整体根项)
            string rootKey = CacheRoot;
            // A null or empty relative key leaves rootKey equal to CacheRoot, which ends with ":"
            // by default and so clears the whole cache root.
            if (!string.IsNullOrEmpty(sRelativeKey)) rootKey += sRelativeKey;

            //sub-key (整体下次项)
            //全部子键的伴随删除
            if (rootKey.EndsWith(":"))
            {
                // Key scanning needs a server handle, and only the first endpoint is scanned,
                // since the configuration always adds just one endpoint.
                var server = m_cm.GetServer(m_cm.GetEndPoints()[0]);
                // Keys pages through the server, so a large keyspace is fetched in batches of 10
                // instead of all at once.
                var keys = server.Keys(pattern: rootKey + "*", pageSize: 10);

                foreach (var key in keys)
                {
                    // Keeps the reset marker so a wildcard clear does not force the next init()
                    // probe to miss it.
                    if (key == CacheRoot + KEY_LAST_RESET_TIME) continue;

                    m_cm.GetDatabase().KeyDelete(key);
                }
            }
            else
            {
                m_cm.GetDatabase().KeyDelete(rootKey);
            }
        }

        /// <summary>
        /// 读取某Hash Key下某个Item的值
        /// </summary>
        /// <param name="sRelativeKey">某Session下的相对Cache Key</param>
        /// <param name="sFieldKey">此CacheKey下的Hash Key</param>
        /// <returns></returns>
        public string HashGet(string sRelativeKey, string sFieldKey)
        {
            init();

            // A missing hash or field comes back as a null RedisValue, which converts to a null
            // string.
            return m_cm.GetDatabase().HashGet(CacheRoot + sRelativeKey, sFieldKey);
        }

        /// <summary>
        /// 将对象置为某Hash Key下某个Item的值
        /// 
        /// 若此对象之前已经存在，则其原有值将被覆盖，
        /// 否则，将被插入到此Hash中
        /// </summary>
        /// <param name="sRelativeKey">某Session下的相对Cache Key</param>
        /// <param name="sFieldKey">此CacheKey下的Hash Key</param>
        /// <param name="sFieldValue">值（原始字符串）</param>
        public bool HashSet(string sRelativeKey, string sFieldKey, string sFieldValue)
        {
            init();

            // Returns true only when the field is new; overwriting an existing field returns
            // false.
            return m_cm.GetDatabase().HashSet(CacheRoot + sRelativeKey, sFieldKey, sFieldValue);
        }


        /// <summary>
        /// 是否允许执行管理类命令；变更后需要重置此连接
        /// </summary>
        public bool AllowAdmin
        {
            get { return m_IsAllowAdmin; }
            set { m_IsAllowAdmin = value; m_IsResetRequired = true; }
        }

        /// <summary>
        /// Keep alive时间, 按秒计
        /// </summary>
        public int KeepAlive
        {
            get { return m_KeepAliveInSec; }
            set { m_KeepAliveInSec = value; m_IsResetRequired = true; }
        }

        /// <summary>
        /// cache的数据存储server地址（host:port）
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return string.Format("{0}:{1}", m_sServerHost, m_ServerPort);
            }
            set
            {
                // "host:port" is split on ':', so "h:6380" sets port 6380; without a colon the
                // previous port, 6379 at first, is kept. Extra colons after the port are ignored.
                string[] asHostAndPort = value.Split(':');

                m_sServerHost = asHostAndPort[0];
                if (asHostAndPort.Length > 1) m_ServerPort = int.Parse(asHostAndPort[1]);

                m_IsResetRequired = true;
            }
        }


        public string CacheRoot { get; set; }

        #region IDisposable
        public void Dispose()
        {
            if (m_cm == null) return;

            m_cm.Close();
            m_cm.Dispose();

            m_cm = null;
        }
        #endregion

        //保证能获得conection multiplexer，失败则抛出异常
        private void init()
        {
            // Reuses the multiplexer only when no setting changed and the marker key still
            // answers; otherwise it is torn down and rebuilt.
            if (m_cm != null)
            {
                //
                // It is intended for checking if the key in the database can be accessed.
                // If an error occurs during querying the key, then an exception will be thrown. 
                //
                if (!m_IsResetRequired && m_cm.GetDatabase().IsConnected(CacheRoot + KEY_LAST_RESET_TIME)) return; //已经连接且无重置要求，现有连接可用

                // Dispose() nulls m_cm, so the rebuild below always starts from a fresh
                // multiplexer.
                Dispose();
            }

            //Adds a single client endpoint to the list of endpoints
            ConfigurationOptions cfgOpt = new ConfigurationOptions()
            {

                EndPoints = {
                       { m_sServerHost, m_ServerPort },
                },

                AllowAdmin = this.m_IsAllowAdmin,

                KeepAlive = m_KeepAliveInSec,
            };

            // Connect throws if the server cannot be reached, and m_IsResetRequired then stays
            // set, so the next call tries again.
            m_cm = ConnectionMultiplexer.Connect(cfgOpt);

            //测试可用性：存储本次重置的时间
            m_cm.GetDatabase().StringSet(CacheRoot + KEY_LAST_RESET_TIME, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            m_cm.InternalError += (object s, InternalErrorEventArgs args) =>
            {
              
            };

            // Cleared only after the marker write succeeds, so a failed write forces a reconnect
            // on the next call.
            m_IsResetRequired = false;
        }

    }
}
