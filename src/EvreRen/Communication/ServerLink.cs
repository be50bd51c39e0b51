/*
 * Builds a WCF client proxy over plain TCP, with security mode and protection level both None, to
 * the address in the TCPLogicURIBase app setting, and stores it in the static ObdeRenServer field.
 */
using System.ServiceModel;
using static ZalvoVel.enums;
using ZalvoVel.Interfaces;
using System.Configuration;

namespace EvreRen.Communication
{
    public static class ServerLink
    {
        /// <summary>
        /// Stays null until InitProxy has run, so callers must run InitProxy before using it.
        /// </summary>
        public static IObdeRenServer ObdeRenServer = null;

        public static void InitProxy()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding();
            tcpBinding.Security.Mode = SecurityMode.None;
            tcpBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

            ChannelFactory<IObdeRenServer> cFactory = new ChannelFactory<IObdeRenServer>(tcpBinding, ConfigurationManager.AppSettings["TCPLogicURIBase"]);
            ObdeRenServer = cFactory.CreateChannel();

            // The result is discarded, so this call only exercises the new channel, and a
            // connection failure is thrown from InitProxy itself.
            ObdeRenServer.GetServiceData(RequestType.DictionaryLookup, null);
        }
    }
}
