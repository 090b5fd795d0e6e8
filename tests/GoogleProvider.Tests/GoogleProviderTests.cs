/*
 * Tests GoogleProvider against a Feed on loopback, or with the URL set to the bare "%items%" token
 * where no fetch is awaited. Reads go through GetData and GetStatus, and Until polls for results
 * because the provider fetches on its own timing. InitializeWith moves the working directory to a
 * folder of hand-written .ace files, and the constructor moves it back for the next test. Each
 * test closes the provider it started.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Aoc;
using Xunit;

namespace Solvelin.Ace.GoogleProvider.Tests
{
    // The provider reads its files from the working directory: each test starts in the output
    // folder, where the shipped files are, and the tests of this class never run in parallel.
    public class GoogleProviderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets a working directory that an
        /// earlier InitializeWith changed.
        /// </summary>
        public GoogleProviderTests()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        private static GoogleProvider Start(Feed feed)
        {
            // With the 500 ms interval the tests wait less; feed.Url ends with "/", so the path
            // joins without a double slash.
            GoogleProvider p = new GoogleProvider(true, feed.Url + "finance/info?client=ig&q=%items%", 500);
            Assert.True(p.Initialize(null));
            return p;
        }

        // Initializes p in a folder of its own that holds only the files given.
        private static bool InitializeWith(GoogleProvider p, string items, string fields)
        {
            // A new empty folder for each call; passing null for items or fields leaves that file
            // out, as at 570, where the missing GoogleFields.ace is expected to make Initialize
            // return false.
            string dir = Directory.CreateTempSubdirectory().FullName;
            if (items != null) {
                File.WriteAllText(Path.Combine(dir, "GoogleItems.ace"), items);
            }
            if (fields != null) {
                File.WriteAllText(Path.Combine(dir, "GoogleFields.ace"), fields);
            }
            Directory.SetCurrentDirectory(dir);
            return p.Initialize(null);
        }

        private static object Get(GoogleProvider p, string item, string field)
        {
            return p.GetData("test", new Item(item), new Field(field));
        }

        private static XmlElement Status(GoogleProvider p)
        {
            return p.GetStatus("test", new XmlDocument());
        }

        private static string UpdateTime(GoogleProvider p)
        {
            // The status element's first child is expected to carry a Time attribute, which is ""
            // until the first update.
            return ((XmlElement)Status(p).FirstChild).GetAttribute("Time");
        }

        /// <summary>
        /// Polls every 50 ms and fails the test with "timed out" after 20 seconds of wall-clock
        /// time.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done()) {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void InitializeLoadsTheCatalog()
        {
            // Expects lookups to ignore case ("GoOG" gives "goog") and the shipped GoogleItems.ace
            // to hold exactly five symbols; these are sorted ordinally because the order of
            // GetAllItems is not checked.
            GoogleProvider p = new GoogleProvider(true, "%items%", 500);
            Assert.True(p.Initialize(null));
            Assert.Equal("goog", p.GetItemInfo("test", "GoOG").Symbol);
            Assert.Equal(new[] { ".dji", "aapl", "goog", "ibm", "msft" },
                p.GetAllItems("test").Select(i => i.Symbol).OrderBy(s => s, StringComparer.Ordinal));
            p.Close();

            Assert.False(InitializeWith(new GoogleProvider(true, "%items%", 500), File.ReadAllText("GoogleItems.ace"), null));
        }

        [Fact]
        public void GetDataAnswersTheFetchedValues()
        {
            using (Feed feed = new Feed()) {
                feed.Body = "// [{\"t\":\"GOOG\",\"l\":\"178.35\"}, {\"t\":\"MSFT\",\"l\":\"431.2\"}]";
                // The fetches run in the culture that Initialize was called in; one that writes
                // decimals with a comma still reads the feed's numbers.
                CultureInfo culture = CultureInfo.CurrentCulture;
                // Under de-DE, 178.35 would be written as 178,35; Start runs while this culture is
                // set, so the test checks that the feed's "178.35" still parses as 178.35.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                GoogleProvider p = Start(feed);
                CultureInfo.CurrentCulture = culture;
                // Null, not NotFound, because nothing has been fetched yet for a known item and
                // field.
                Assert.Null(Get(p, "goog", "last"));
                Until(() => Get(p, "msft", "last") != null);
                Assert.Equal(178.35, Get(p, "goog", "last"));
                Assert.IsType<DateTime>(Get(p, "goog", "updatetime"));
                // The first query is expected to list both symbols, lowercased and in the order
                // they were first read. So the msft read inside Until has to come before the first
                // fetch.
                Assert.Equal("?client=ig&q=goog,msft", feed.Queries.First());
                p.Close();
            }
        }

        [Fact]
        public void GetStatusReportsTheProvider()
        {
            using (Feed feed = new Feed()) {
                feed.Body = "// [{\"t\":\"GOOG\",\"l\":\"1\"}]";
                GoogleProvider p = Start(feed);
                // Before the first fetch the status is ReadyForConnect and the Time attribute is
                // empty.
                Assert.Equal("ReadyForConnect", Status(p).GetAttribute("Status"));
                Assert.Equal("", UpdateTime(p));
                // The read that makes goog active; the test then waits for a fetch to set the
                // time.
                Get(p, "goog", "last");
                Until(() => UpdateTime(p) != "");
                XmlElement status = Status(p);
                Assert.Equal("True", status.GetAttribute("Enabled"));
                Assert.Equal("Updated", status.GetAttribute("Status"));
                // TotalItems counts the five catalog items; ActiveItems counts only goog, the one
                // item read so far.
                Assert.Equal("5", status.GetAttribute("TotalItems"));
                Assert.Equal("1", status.GetAttribute("ActiveItems"));
                // The time is expected in the form "dd-MM-yy HH:mm:ss" and in local time, within a
                // minute of now.
                DateTime time = DateTime.ParseExact(UpdateTime(p), "dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.True((DateTime.Now - time).Duration() < TimeSpan.FromMinutes(1));
                p.Close();
            }
        }

        [Fact]
        public void CloseStopsTheFetches()
        {
            using (Feed feed = new Feed()) {
                GoogleProvider p = Start(feed);
                Get(p, "goog", "last");
                p.Close();
                // Three intervals, in which an open provider fetches.
                Thread.Sleep(1500);
                Assert.Empty(feed.Queries);
            }
        }

        [Fact]
        public void GetDataAnswersBadRequestsSpecialFieldsAndTheDisabledProvider()
        {
            GoogleProvider p = new GoogleProvider(true, "%items%", 500);
            Assert.True(p.Initialize(null));
            // A null item and an empty symbol give InvalidParameters, while an unknown item or
            // field gives NotFound. sec_type_code answers 15 with no feed at all.
            Assert.Equal(CoreResult.InvalidParameters, p.GetData("test", null, new Field("last")));
            Assert.Equal(CoreResult.InvalidParameters, Get(p, "", "last"));
            Assert.Equal(CoreResult.NotFound, Get(p, "xyz", "last"));
            Assert.Equal(CoreResult.NotFound, Get(p, "goog", "bid"));
            Assert.Equal(15, Get(p, "goog", "sec_type_code"));
            p.Close();

            // A disabled provider still initializes, but it answers a name of the form "symbol: No
            // Google" and NotFound for other fields. Its catalog lookups give null.
            GoogleProvider off = new GoogleProvider(false, "%items%", 500);
            Assert.True(off.Initialize(null));
            Assert.Equal("goog: No Google", Get(off, "goog", "name"));
            Assert.Equal(CoreResult.NotFound, Get(off, "goog", "last"));
            Assert.Null(off.GetItemInfo("test", "goog"));
            Assert.Null(off.GetAllItems("test"));
            off.Close();
        }

        [Fact]
        public void ANameEqualToTheSymbolDropsItFromTheActiveList()
        {
            using (Feed feed = new Feed()) {
                // An answer whose name equals the ticker: the item counts as active after the read
                // and is expected to drop to zero active items after a fetch.
                feed.Body = "// [{\"t\":\"IBM\",\"name\":\"IBM\"}]";
                GoogleProvider p = Start(feed);
                Get(p, "ibm", "name");
                Assert.Equal("1", Status(p).GetAttribute("ActiveItems"));
                Until(() => Status(p).GetAttribute("ActiveItems") == "0");
                p.Close();
            }
        }

        [Fact]
        public void BadAnswersAndAnUnreachableFeedKeepTheCachedValues()
        {
            using (Feed feed = new Feed()) {
                feed.Body = "// [{\"t\":\"GOOG\",\"l\":\"1\"}]";
                GoogleProvider p = Start(feed);
                Until(() => Get(p, "goog", "last") != null);
                // Without the leading "// " the answer is expected to be rejected, so the cached
                // 1.0 and the Updated status remain.
                feed.Body = "[{\"t\":\"GOOG\",\"l\":\"2\"}]";
                // The request after the next one comes once the next, answered with the new body,
                // has been handled.
                int seen = feed.Queries.Count;
                Until(() => feed.Queries.Count >= seen + 2);
                Assert.Equal(1.0, Get(p, "goog", "last"));
                Assert.Equal("Updated", Status(p).GetAttribute("Status"));

                // Once the feed is gone, the status is expected to turn to Error while the last
                // fetched value stays cached.
                feed.Dispose();
                Until(() => Status(p).GetAttribute("Status") == "Error");
                Assert.Equal(1.0, Get(p, "goog", "last"));
                p.Close();
            }
        }

        [Fact]
        public void NoDataAndBadValuesAreDropped()
        {
            using (Feed feed = new Feed()) {
                // "n/a", "-" and "abc" are expected to be dropped, leaving null. The test waits on
                // exchange because it is the one value that survives.
                feed.Body = "// [{\"t\":\"GOOG\",\"name\":\"n/a\",\"l\":\"-\",\"c\":\"abc\",\"e\":\"NASDAQ\"}]";
                GoogleProvider p = Start(feed);
                Until(() => Get(p, "goog", "exchange") != null);
                Assert.Equal("NASDAQ", Get(p, "goog", "exchange"));
                Assert.Null(Get(p, "goog", "name"));
                Assert.Null(Get(p, "goog", "last"));
                Assert.Null(Get(p, "goog", "change"));
                p.Close();
            }
        }

        [Fact]
        public void TheFirstDefinitionWinsAndAWrongRootLoadsNothing()
        {
            GoogleProvider p = new GoogleProvider(true, "%items%", 500);
            // GOOG and goog count as the same item, and both fields map the internal symbol l. The
            // first of each is kept, so price is NotFound, and last is null only because nothing
            // has been fetched.
            Assert.True(InitializeWith(p,
                "<GoogleItems><Item Symbol='GOOG' Name='First'/><Item Symbol='goog' Name='Second'/></GoogleItems>",
                "<Fields><Field InternalSymbol='l' KnownField='last'/><Field InternalSymbol='l' KnownField='price'/></Fields>"));
            Assert.Equal("First", p.GetItemInfo("test", "goog").Name);
            Assert.Null(Get(p, "goog", "last"));
            Assert.Equal(CoreResult.NotFound, Get(p, "goog", "price"));
            p.Close();

            GoogleProvider items = new GoogleProvider(true, "%items%", 500);
            // An items file whose root is not GoogleItems still lets Initialize succeed, but it
            // loads no items.
            Assert.True(InitializeWith(items, "<Items><Item Symbol='GOOG'/></Items>", File.ReadAllText("GoogleFields.ace")));
            Assert.Empty(items.GetAllItems("test"));
            items.Close();

            GoogleProvider fields = new GoogleProvider(true, "%items%", 500);
            // A fields file whose root is a lone Field still lets Initialize succeed. The internal
            // symbol l is not a field name, so it gives NotFound.
            Assert.True(InitializeWith(fields, "<GoogleItems><Item Symbol='GOOG'/></GoogleItems>", "<Field InternalSymbol='l'/>"));
            Assert.Equal(CoreResult.NotFound, Get(fields, "goog", "l"));
            fields.Close();
        }
    }
}
