using System;
using System.IO;
using ZalvoVel.Communication;
using ZalvoVel.RulesHandling;

namespace Example
{
    /// <summary>
    /// Validates a text for a page, control and type with the rules of rules.xml and prints the result:
    ///   mono Example.exe contact message textarea "Call me at 555-1234, you idiot"
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe <page> <control> <type> <text>");
                Environment.Exit(2);
            }
            RulesSet rulesSet = new RulesSet(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.xml")));
            AnalysisResult result = rulesSet.Validate(args[0], args[1], args[2], args[3], DateTime.Now, new ResourceProxy(ServerLink.ObdeRenServer));
            Console.Write(result.ToText());
        }
    }
}
