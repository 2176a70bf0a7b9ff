// Stand-in for the NX host program's launcher (run_managed.exe) running the NX translator. It is
// started by the NX advanced format (NXAdvancedFormat) as
//   run_managed.exe "<translator exe>" -i <part file> -o <JT folder> -p <NX base> -pid <format pid> -version <v> -debugFileName <f>
// and writes <JT folder>/<part name>.jt, then calls the format's service back over the named pipe
// net.pipe://localhost/NXAdvanced/<pid>/CoreNXOpenTranslatorService.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml;
using Selmevex.Core.Framework.Formats;

namespace NXOpenHost
{
    public static class Program
    {
        /// <summary>
        /// 0 when the JT file was written and the data sent back; 1 for a bad command line or an
        /// unreadable part file; 2 when the JT file was written but the service could not be
        /// reached (the reason goes to standard error).
        /// </summary>
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = ReadOptions(args);
            if (!options.TryGetValue("-i", out string input) || !options.TryGetValue("-o", out string jtFolder))
            {
                Console.Error.WriteLine("usage: run_managed.exe <translator> -i <part file> -o <JT folder> [-pid <process id>]");
                return 1;
            }

            PrtModel model;
            try
            {
                model = PrtModel.Load(input);
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is FormatException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Could not open part " + input + ": " + e.Message);
                return 1;
            }

            var translator = new NxTranslator(model);
            Directory.CreateDirectory(jtFolder);
            string jtFile = Path.Combine(jtFolder, Path.GetFileNameWithoutExtension(input) + ".jt");
            if (!translator.WriteJt(jtFile, out string jtError))
            {
                Console.Error.WriteLine("Could not write " + jtFile + ": " + jtError);
                return 1;
            }

            Console.WriteLine("Wrote " + jtFile);
            if (!options.TryGetValue("-pid", out string pid))
            {
                return 0;
            }

            string address = "net.pipe://localhost/NXAdvanced/" + pid + "/CoreNXOpenTranslatorService";
            try
            {
                var binding = new NetNamedPipeBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max, MaxBufferSize = int.MaxValue };
                using (var factory = new ChannelFactory<INXAdvancedFormatService>(binding, new EndpointAddress(address)))
                {
                    INXAdvancedFormatService service = factory.CreateChannel();
                    translator.SendTo(service);
                    ((ICommunicationObject)service).Close();
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not call the format's service at " + address + ": " + e.Message);
                return 2;
            }
        }

        private static Dictionary<string, string> ReadOptions(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i].StartsWith("-", StringComparison.Ordinal))
                {
                    options[args[i]] = args[++i];
                }
            }

            return options;
        }
    }
}
