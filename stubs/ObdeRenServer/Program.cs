// Stand-in for the ObdeRen server, which can't be had here. It hosts the library's IObdeRenServer on
// net.tcp at the address given (NetTcpBinding with SecurityMode None, as ServerLink uses) and
// answers DictionaryLookup from a dictionary file of "word<TAB>type" lines.
//
//   mono ObdeRenServer.exe net.tcp://127.0.0.1:18090/ObdeRen stubs/ObdeRenServer/dictionary.tsv
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using ZalvoVel;
using ZalvoVel.Interfaces;

namespace ObdeRenServerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ObdeRenServer : IObdeRenServer
    {
        private readonly List<string[]> dictionary;

        public ObdeRenServer(string dictionaryPath)
        {
            dictionary = File.ReadAllLines(dictionaryPath).Where(l => l.Trim() != "").Select(l => l.Split('\t')).ToList();
        }

        /// <summary>
        /// DictionaryLookup: a row, with columns Word and WordTypeName, for each dictionary entry that
        /// occurs as a word in the text parms[0]; no rows when there is no text.
        /// </summary>
        public DataSet GetServiceData(enums.RequestType RequestType, params object[] parms)
        {
            if (RequestType != enums.RequestType.DictionaryLookup)
                throw new FaultException(RequestType + " is not served by the stand-in");

            DataSet ds = new DataSet();
            DataTable words = ds.Tables.Add("words");
            words.Columns.Add("Word");
            words.Columns.Add("WordTypeName");
            string text = parms != null && parms.Length > 0 ? parms[0] as string : null;
            if (string.IsNullOrEmpty(text)) return ds;

            HashSet<string> textWords = new HashSet<string>(Regex.Matches(text.ToLower(), "\\w+").Cast<Match>().Select(m => m.Value));
            foreach (string[] entry in dictionary)
                if (textWords.Contains(entry[0].ToLower())) words.Rows.Add(entry[0], entry[1]);
            return ds;
        }

        public void DoNothing()
        {
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ObdeRenServer.exe <net.tcp address> <dictionary file>");
                Environment.Exit(2);
            }
            ServiceHost host = new ServiceHost(new ObdeRenServer(args[1]));
            host.AddServiceEndpoint(typeof(IObdeRenServer), new NetTcpBinding(SecurityMode.None), args[0]);
            host.Open();
            Console.WriteLine("ObdeRen server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
