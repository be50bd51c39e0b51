/*
 * Wraps the service contract with a per-instance cache keyed only by request type. A later call
 * with the same type but different arguments gets the first cached DataSet unless nocache is set.
 * When a call fails, it rebuilds the shared proxy through ServerLink, keeps the new proxy for
 * later calls and retries once.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ZalvoVel.Interfaces;
using ZalvoVel.Communication;
using System.Data;

namespace ZalvoVel.RulesHandling
{
    public class ResourceProxy
    {
        private IObdeRenServer obdeRenServer;
        public IObdeRenServer ObdeRenServer
        {
            get { return obdeRenServer; }
            set { obdeRenServer = value; }
        }

        public ResourceProxy(IObdeRenServer obdeRenServer)
        {
            ObdeRenServer = obdeRenServer;
        }

        private Dictionary<enums.RequestType, DataSet> madeRequests = new Dictionary<enums.RequestType, DataSet>();

        public DataSet GetServiceData(enums.RequestType requestType, object[] objs)
        {
            return GetServiceData(requestType, objs, false);
        }

        /// <summary>
        /// With nocache true the service is always called and nothing is stored. If the retry also
        /// fails, that error is wrapped as "Communication error" and passed to
        /// StatUtil.HandleException, and then the first exception is thrown.
        /// </summary>
        public DataSet GetServiceData(enums.RequestType requestType, object[] objs, bool nocache)
        {
            try
            {
                if (!madeRequests.ContainsKey(requestType) || nocache)
                {
                    DataSet ds = ObdeRenServer.GetServiceData(requestType, objs);
                    if (!nocache) madeRequests.Add(requestType, ds);
                    return ds;
                }
                return madeRequests[requestType];
            }
            catch (Exception ex)
            {
                ServerLink.InitProxy();
                ObdeRenServer = ServerLink.ObdeRenServer;
                try
                {
                    DataSet ds = ObdeRenServer.GetServiceData(requestType, objs);
                    // Indexer assignment overwrites any existing entry instead of throwing on a
                    // duplicate key.
                    if (!nocache) madeRequests[requestType] = ds;
                    return ds;
                }
                catch(Exception ex2)
                {
                    Exception inner = new Exception("Communication error", ex2);
                    StatUtil.HandleException(inner);
                }

                throw ex;
            }
        }
    }
}
