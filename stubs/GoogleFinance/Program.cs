// Stand-in for Google's finance quote feed, which can't be had here. It answers a GET with a
// "q" query parameter (comma-separated tickers) in the feed's format: "// " and a JSON array,
// built from the request and the quotes file, which is read anew for each request.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GoogleFinance
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0) {
                Console.Error.WriteLine("usage: GoogleFinance QUOTES.json [PORT]");
                return;
            }
            string file = args[0];
            string port = args.Length > 1 ? args[1] : "8780";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Quote feed on http://127.0.0.1:{0}/ with the quotes of {1}", port, file);
            while (true) {
                HttpListenerContext ctx = listener.GetContext();
                string tickers = ctx.Request.QueryString["q"];
                if (ctx.Request.HttpMethod != "GET" || tickers == null) {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    continue;
                }
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.Close(Encoding.UTF8.GetBytes(Answer(File.ReadAllText(file), tickers)), false);
            }
        }

        // An object per ticker: "t", then the file's keys and values for it; a ticker that the
        // file does not hold gets the ticker as its name.
        private static string Answer(string quotesJson, string tickers)
        {
            var quotes = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(quotesJson);
            var answer = new List<Dictionary<string, string>>();
            foreach (string ticker in tickers.Split(',')) {
                string key = quotes.Keys.FirstOrDefault(k => string.Equals(k, ticker, StringComparison.OrdinalIgnoreCase));
                var quote = new Dictionary<string, string> { { "t", key ?? ticker } };
                if (key == null) {
                    quote["name"] = ticker;
                } else {
                    foreach (var pair in quotes[key]) {
                        quote[pair.Key] = pair.Value;
                    }
                }
                answer.Add(quote);
            }
            return "// " + JsonSerializer.Serialize(answer);
        }
    }
}
