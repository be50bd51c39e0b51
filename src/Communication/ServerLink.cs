/*
 * Gives the program one shared WCF client channel over net.tcp, built on first read with day-long
 * timeouts and the largest message and reader quotas, at the address in the TCPLogicURIBase app
 * setting. The channel is cached in a static field until the setter or InitProxy replaces it.
 * InitProxy drops the cached channel and tests a fresh one with a DictionaryLookup request. If
 * that request fails, it keeps retrying once a second, reporting each failure through
 * StatUtil.HandleException, until a call succeeds.
 */
using System;
using System.ServiceModel;
using System.Configuration;
using System.ServiceModel.Channels;
using System.Security;
using System.Net.Security;
using System.Xml;
using System.Threading;
using ZalvoVel;
using ZalvoVel.Interfaces;

using System.ServiceModel.Dispatcher;

namespace ZalvoVel.Communication
{
    public static class ServerLink
    {
        /// <summary>
        /// Cached channel; null makes the next read of ObdeRenServer build a new one.
        /// </summary>
        static IObdeRenServer _obdeRenServer = null;

        public static IObdeRenServer ObdeRenServer
        {
            get
            {
                if (_obdeRenServer == null)
                {
                    NetTcpBinding tcpBinding = new NetTcpBinding();
                    tcpBinding.Security.Mode = SecurityMode.None;

                    tcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.None;


                    // TimeSpan(1, 0, 0, 0) is one day.
                    tcpBinding.ReceiveTimeout = new TimeSpan(1, 0, 0, 0); //time business object lives without communication from client
                    tcpBinding.SendTimeout = new TimeSpan(1, 0, 0, 0);
                    // ReliableSession is checked for null before its inactivity timeout is set to
                    // the same one day.
                    if (tcpBinding.ReliableSession != null) tcpBinding.ReliableSession.InactivityTimeout = new TimeSpan(1, 0, 0, 0);
                    tcpBinding.MaxReceivedMessageSize = Int32.MaxValue;

            // Every reader quota is raised to int.MaxValue, matching MaxReceivedMessageSize, so
            // large replies are not rejected during deserialisation.
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxStringContentLength = int.MaxValue;
            quotas.MaxDepth = int.MaxValue;
            quotas.MaxBytesPerRead = int.MaxValue;
            quotas.MaxNameTableCharCount = int.MaxValue;
            quotas.MaxArrayLength = int.MaxValue;
            tcpBinding.ReaderQuotas = quotas;

            // Only the channel is kept; the factory is not stored anywhere.
            ChannelFactory<IObdeRenServer> channelFactory = new ChannelFactory<IObdeRenServer>(tcpBinding, ConfigurationManager.AppSettings["TCPLogicURIBase"]);
            _obdeRenServer = channelFactory.CreateChannel();
                }

                return _obdeRenServer;
            }
            set
            {
                _obdeRenServer = value;
            }
        }

        public static void InitProxy()
        {
            bool error = false;

            // TryEnter does not wait: if another thread is already resetting the channel, this
            // call leaves error false and returns without doing anything.
            if (Monitor.TryEnter(syncRoot))
            {
                try
                {
                    // Drop the kept channel; the getter makes and keeps a new one, opened here with a first call.
                    _obdeRenServer = null;
                    ObdeRenServer.GetServiceData(enums.RequestType.DictionaryLookup, null);
                }
                catch (Exception ex)
                {
                    StatUtil.HandleException(ex);
                    error = true;
                }
                finally
                {
                    Monitor.Exit(syncRoot);
                }

            }
            // The retry runs outside the lock on whatever channel is cached. If it fails, the
            // method sleeps for one second and calls itself again, which drops the channel once
            // more, so this repeats until a request succeeds.
            if (error)
            {
                try
                {
                    ObdeRenServer.GetServiceData(enums.RequestType.DictionaryLookup, null);
                }
                catch (Exception ex)
                {
                    StatUtil.HandleException(ex);
                    Thread.Sleep(1000);
                    InitProxy();
                }
            }
        }

        /// <summary>
        /// Within this class it guards only the reset in InitProxy.
        /// </summary>
        public static object syncRoot = new object();

    }

    
}
