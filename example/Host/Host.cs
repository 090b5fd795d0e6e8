// An example host: does the host data server's part for the provider, and no more.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Aoc;
using Solvelin.Ace.GoogleProvider;

namespace Host
{
    /// <summary>
    /// Host adds no members of its own; Main passes a new instance to Initialize as the server.
    /// </summary>
    public class Host : ICoreServer
    {
        public static void Main(string[] args)
        {
            // The default URL points at the local quote feed on port 8780, and the %items% token
            // is passed to the provider as it stands.
            string url = "http://127.0.0.1:8780/finance/info?client=ig&q=%items%";
            long interval = 1000;
            bool enabled = true;
            string[] fields = { "name", "last", "change", "updatetime" };
            List<string> symbols = new List<string>();
            // An option takes the next argument through ++i, and every other argument is a symbol.
            // For example, "--interval 500 goog msft" sets a 500 ms interval with the symbols goog
            // and msft. An option given last without its value throws IndexOutOfRangeException.
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--url": url = args[++i]; break;
                    case "--interval": interval = long.Parse(args[++i]); break;
                    case "--disabled": enabled = false; break;
                    case "--fields": fields = args[++i].Split(','); break;
                    default: symbols.Add(args[i]); break;
                }
            }

            // The provider reads its .ace files from the working directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            GoogleProvider provider = new GoogleProvider(enabled, url, interval);
            Console.WriteLine("Initialize: {0}", provider.Initialize(new Host()));
            foreach (string symbol in symbols) {
                ItemInfo info = provider.GetItemInfo("host", symbol);
                // A null ItemInfo is printed as "null".
                Console.WriteLine("{0}: {1}", symbol, info == null ? "null" : info.Name + " (" + info.ItemType + ")");
            }

            // Three rounds of reads: with the default 1000 ms they come at 0, 1500 and 2500 ms.
            for (int round = 0; round < 3; round++) {
                // The first wait is half an interval longer, so that the rounds fall between the
                // provider's fetches.
                if (round > 0) {
                    Thread.Sleep((int)(round == 1 ? interval * 3 / 2 : interval));
                }
                foreach (string symbol in symbols) {
                    foreach (string field in fields) {
                        // GetData gets the symbol lowercased with the invariant culture, while
                        // GetItemInfo above got it as typed.
                        object value = provider.GetData("host", new Item(symbol.ToLowerInvariant()), new Field(field));
                        Console.WriteLine("{0} {1}: {2}", symbol, field, value ?? "null");
                    }
                }
            }

            // The status is read before Close, and its XML is printed as one line.
            Console.WriteLine(provider.GetStatus("host", new XmlDocument()).OuterXml);
            provider.Close();
        }
    }
}
