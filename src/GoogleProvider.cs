/*
 * Serves market data for a fixed set of items and fields loaded from two XML files, filling in
 * values by polling an HTTP JSON endpoint on a timer. Initialize loads the item and field maps and
 * then starts the timer. Each GetData call marks its item as recently requested and returns
 * whatever value was last stored for it. On each timer tick the items requested in the last ten
 * minutes go into one request, and DoFetch stores only the values that changed. The timer
 * callback, the request handling and Close share the item table and the active list through locks.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using System.Xml;
using Aoc;
using Aoc.Core;
using Aoc.Misc;

using fastJSON;
#endregion

namespace Solvelin.Ace.GoogleProvider
{
    /// <summary>
    /// Reports its connection state with the ConnectionStatus enum of YahooProvider, moving among
    /// Offline, ReadyForConnect, Error and Updated.
    /// </summary>
    public class GoogleProvider : IAocDataProvider, ICoreNotify
    {
        /// <summary>
        /// Static, so the server handed to the most recent Initialize call is shared by all
        /// instances.
        /// </summary>
        public static ICoreServer CoreServer;
        /// <summary>
        /// Cached values keyed by lowercase item symbol, then by field key. The outer lock guards
        /// lookup and insertion, and each inner dictionary is locked on its own for reads and
        /// writes.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> m_BigTable = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Each entry pairs a symbol with the time it was last requested, and GetItemsRequest uses
        /// that time to decide which symbols to poll.
        /// </summary>
        private List<Tuple<string, DateTime>> m_ActiveSymbols = new List<Tuple<string, DateTime>>();

        /// <summary>
        /// Items from the items file keyed by lowercase symbol; only symbols listed here can return
        /// data.
        /// </summary>
        private ConcurrentDictionary<string, ItemInfo> m_ItemsDictionary = new ConcurrentDictionary<string, ItemInfo>();
        /// <summary>
        /// Field definitions keyed by the field's InternalSymbol, which DoFetch matches against the
        /// keys of each JSON object.
        /// </summary>
        private ConcurrentDictionary<string, FieldInfo> m_FieldsDictionary = new ConcurrentDictionary<string, FieldInfo>();
        /// <summary>
        /// Maps a lowercased KnownField name to its InternalSymbol; GetDataInternal only serves
        /// fields that have an entry here.
        /// </summary>
        private ConcurrentDictionary<string, string> m_FieldSymbolTranslation = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Time of the last fetch that reached the end of DoFetch; it stays MinValue until then,
        /// and GetStatus shows an empty time in that case.
        /// </summary>
        private DateTime m_Update = DateTime.MinValue;
        private string ItemsFileName = "GoogleItems.ace";
        private string FieldsFileName = "GoogleFields.ace";

        private string UrlTemplate;
        private bool m_Enabled = false;

        private Timer m_Timer = new Timer();
        private bool m_Closed = false;

        YahooProvider.YahooProvider.ConnectionStatus m_ConnectionStatus;
        CookieContainer m_Cookies;
        
        /// <summary>
        /// Wires the tick handler but does not start the timer, because Initialize starts it only
        /// after both XML files load. A status of Offline is set only when enabled; otherwise the
        /// enum keeps its default value.
        /// </summary>
        public GoogleProvider(bool enabled, string url, long timer)
        {
            UrlTemplate = url;
            m_Enabled = enabled;
            if (enabled) {
                m_ConnectionStatus = YahooProvider.YahooProvider.ConnectionStatus.Offline;
            }
            m_Timer.Elapsed += FetchTimer_Elapsed;
            // The interval is clamped to at least 500 ms, so a timer argument of 100 still polls
            // every 500 ms.
            m_Timer.Interval = Math.Max(timer, 500);
        }

        public bool SupportParmLess {get { return true;}}
        public object GetFieldInfo (string userId, Field f)
        {
            return null;
        }

        /// <summary>
        /// Lowercases the symbol first, so "AAPL" and "aapl" find the same entry. A disabled
        /// provider returns null even when items are loaded.
        /// </summary>
        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            if (!m_Enabled) {
                return null;
            }
            symbol = symbol.FastToLower();
            ItemInfo item;
            if (m_ItemsDictionary.TryGetValue(symbol, out item)) {
                return item;
            }
            return null;
        }

        public string GetName()
        {
            return "google";
        }

        public FieldInfoList GetAllFields(string userId)
        {
            return null;
        }

        /// <summary>
        /// Builds a new ItemInfo from each entry's symbol, name and type, so callers get new
        /// objects rather than the dictionary's entries.
        /// </summary>
        public ItemInfoList GetAllItems(string userId)
        {
            if (!m_Enabled) {
                return null;
            }

            ItemInfoList list = new ItemInfoList();
            foreach (ItemInfo info in m_ItemsDictionary.Values)
            {
                list.Add(new ItemInfo(info.Symbol, info.Name, info.ItemType));
            }
            return list;
        }

        public string GetAttribute()
        {
            return null;
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            if (item == null || f == null) {
                return CoreResult.InvalidParameters;
            }
            return GetDataInternal(item.Symbol, f.Symbol, false);
        }

        /// <summary>
        /// Checks run in a fixed order: an empty item gives InvalidParameters, an unknown item
        /// gives NotFound, and an untranslated field gives NotFound. The one exception is
        /// "sec_type_code", which returns a constant. On a disabled provider only "name" answers,
        /// with text such as "abc: No Google" for item "abc". A null return means the item or field
        /// has no value stored yet.
        /// </summary>
        private object GetDataInternal(string item, string field, bool onlyread)
        {
            if (string.IsNullOrEmpty(item)) {
                return CoreResult.InvalidParameters;
            }
            if (!m_ItemsDictionary.ContainsKey(item)) {
                return CoreResult.NotFound;
            }
            if (!m_FieldSymbolTranslation.ContainsKey(field)) {
                if (field == "sec_type_code") {
                    return 15;
                }
                return CoreResult.NotFound;
            }
            if (!m_Enabled) {
                if (field == "name") {
                    return string.Format("{0}: {1}", item, "No Google");
                }
                return CoreResult.NotFound;
            }

            // Read-only lookups come from DoFetch when it compares values, and they must not
            // refresh the request time of the item.
            if (!onlyread) {
                ItemRequested(item);
            }

            Dictionary<string, object> dic = null;
            lock (m_BigTable)
            {
                m_BigTable.TryGetValue(item, out dic);
            }
            if (dic == null)  {
                return null;
            }

            object val = null;
            lock (dic)
            {
                if (!dic.TryGetValue(field, out val))
                {
                    return null;
                }
            }
            return val;
        }

        /// <summary>
        /// Refreshes the timestamp of an existing entry or appends a new one, so each symbol
        /// appears once and stays pollable for ten minutes after its last request.
        /// </summary>
        void ItemRequested (string symbol)
        {
            lock (m_ActiveSymbols)
            {
                var item = m_ActiveSymbols.Find(x => x.Item1 == symbol);
                if (item != null && !string.IsNullOrEmpty(item.Item1))
                {
                    int index = m_ActiveSymbols.IndexOf(item);
                    if (index >= 0)
                    {
                        m_ActiveSymbols[index] = Tuple.Create(item.Item1, DateTime.Now);
                    }
                    return;
                }
                m_ActiveSymbols.Add(Tuple.Create(symbol, DateTime.Now));
            }
        }

        /// <summary>
        /// Called when a fetched name is empty or equals the symbol, so that item is no longer
        /// included in later requests.
        /// </summary>
        void RemoveFromActive (string symbol)
        {
            lock (m_ActiveSymbols)
            {
                var item = m_ActiveSymbols.Find(x => x.Item1 == symbol);
                if (item != null && !string.IsNullOrEmpty(item.Item1))
                {
                    m_ActiveSymbols.Remove(item);
                }
            }
            Logger.WriteInfo("GoogleProvider: symbol {0} removed from active list", symbol);
        }

        /// <summary>
        /// Only ActiveItems counts entries in the active list, including entries older than ten
        /// minutes that are no longer polled. TotalItems counts the items loaded from the file.
        /// </summary>
        public XmlElement GetStatus (string userId, XmlDocument doc)
        {
            XmlElement ret = doc.CreateElement(GetName());
            ret.SetAttribute("Enabled", m_Enabled.ToString());
            ret.SetAttribute("Status", m_ConnectionStatus.ToString());
            ret.SetAttribute("TotalItems", m_ItemsDictionary.Keys.Count.ToString());
            ret.SetAttribute("ActiveItems", m_ActiveSymbols.Count.ToString());

            XmlElement up = doc.CreateElement("Updates");
            string timestr = "";
            if (m_Update != DateTime.MinValue)
            {
                // Day-month-two-digit-year order with 24-hour time.
                timestr = m_Update.ToString("dd-MM-yy HH:mm:ss");
            }
            up.SetAttribute("Time", timestr);
            ret.AppendChild(up);

            return ret;
        }
        private void  FetchTimer_Elapsed (object sender, System.Timers.ElapsedEventArgs e)
        {
 	        // Returning here leaves the timer running, so an idle provider keeps ticking at the
 	        // same interval until GetData marks a symbol active.
 	        if (m_ActiveSymbols.Count == 0) {
                return;
            }
            // The timer is stopped while fetching so a slow request cannot overlap the next tick;
            // it is restarted only after the fetch, unless the provider was closed meanwhile, so the
            // interval counts from the end of one fetch to the start of the next.
            m_Timer.Stop();

            string uri = UrlTemplate;
            string items = GetItemsRequest();
            // An empty list means every active symbol has gone more than ten minutes without a
            // request, so no request is sent but the timer is still restarted below.
            if (items != "")
            {
                uri += (rx)(rx_i)"%items%" / items;

                // Any exception from the request, the read or the parsing sets the status to
                // Error. Values stored earlier are kept and the next tick tries again.
                try {
                    DoFetch(uri);
                } catch (Exception ex) {
                    Logger.WriteException(ex, "Google Fetcher: failed to fetch");
                    m_ConnectionStatus = YahooProvider.YahooProvider.ConnectionStatus.Error;
                }
            }

            // Locking on the timer pairs with Close, so a fetch that finishes after Close does not
            // start the timer again.
            lock (m_Timer)
            {
                if (!m_Closed) {
                    m_Timer.Start();
                }
            }
        }

        /// <summary>
        /// A new cookie container is created for each fetch, so no cookies carry over between
        /// polls. The status becomes Updated and m_Update is set only when the response is parsed
        /// to the end; the early returns leave both unchanged.
        /// </summary>
        private void DoFetch (string url)
        {
            m_Cookies = new CookieContainer();
            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            req.CookieContainer = m_Cookies;
            req.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";

            string response;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader s = new StreamReader(resp.GetResponseStream())) {
                response = s.ReadToEnd();
            }

            if (response != (rx)@"^\s*//\s*") {
                return;
            }

            object res_obj = fastJSON.json.ToRawObjec(rx.Post);
            if (res_obj == null || !res_obj.GetType().IsArray) {
                return;
            }
            System.Collections.IEnumerable array = res_obj as System.Collections.IEnumerable;
            if (array == null) {
                Logger.WriteError("Google Fetcher. array is not enumerable?");
                return;
            }
            foreach (object item in array) {
                Dictionary<string, object> dic = item as Dictionary<string, object>;
                // Key "t" carries the ticker symbol, which is lowercased to match the keys used by
                // the items and the table.
                string symbol = dic["t"] as string;
                if (symbol == null) {
                    Logger.WriteError ("Google Fetcher bad symbol value");
                    continue;
                }
                symbol = symbol.FastToLower();
                bool bModified = false;
                // Only keys defined in the fields file are stored, and all other keys in the
                // object are ignored.
                foreach (string key in dic.Keys) {
                    if (key == "t" || !m_FieldsDictionary.ContainsKey(key)) {
                        continue;
                    }
                    FieldInfo info;
                    m_FieldsDictionary.TryGetValue(key, out info);
                    string sval = dic[key] as string;
                    object oval = ConvertToFieldType(sval, info);
                    if (oval == null) {
                        Logger.WriteError ("Google Fetcher bad field value {0}={1} for {2}", info.Symbol, sval ?? "null", symbol);
                        continue;
                    }
                    // Compares the new value with the stored value under the same internal symbol,
                    // so an unchanged value is not written again and does not bump updatetime.
                    object ocval = GetDataInternal (symbol, info.Symbol, true);
                    if (oval.Equals(ocval)) {
                        continue;
                    }
                    SetData(symbol, info.Symbol, oval);
                    bModified = true;
                }

                // "updatetime" is written once per object and only if at least one field changed
                // in this fetch.
                if (bModified) {
                    // update update time
                    SetData(symbol, "updatetime", DateTime.Now);
                }
            }

            m_ConnectionStatus = YahooProvider.YahooProvider.ConnectionStatus.Updated;
            m_Update = DateTime.Now;
        }

        /// <summary>
        /// Returns null for a missing field definition, an empty value or any value that cannot be
        /// converted, and DoFetch logs and skips such values. String-typed fields are returned
        /// as-is. Other types go through their TypeConverter using the invariant culture, so "1.5"
        /// parses the same way under any system locale.
        /// </summary>
        private static object ConvertToFieldType (string val, FieldInfo field)
        {
            if (field == null) {
                return null;
            }
            if (val == null || val.Length == 0) {
                return null;
            }
            if (val == (rx)(rx_i)@"^(n/?a|-)$")
            {
                return null;
            }
            if (field.DataType == typeof(string))
            {
                return val;
            }

            System.ComponentModel.TypeConverter conv = System.ComponentModel.TypeDescriptor.GetConverter(field.DataType);
            if (conv == null)
            {
                return val;
            }

            try
            {
                return conv.ConvertFromInvariantString(val);
            }
            catch (Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the item's inner dictionary the first time a field is written, then inserts or
        /// overwrites the value.
        /// </summary>
        void SetData(string itemId, string fieldId, object v)
        {
            Dictionary<string, object> dic = null;
            itemId = itemId.ToLower();

            // An empty name, or one equal to the symbol ignoring case (such as "XYZ" for item
            // "xyz"), removes the symbol from polling, but the value is still stored.
            if (fieldId == "name") {
                string sv = v as string;
                if (string.IsNullOrEmpty(sv) || string.Compare (sv, itemId, true) == 0) {
                    RemoveFromActive(itemId);
                }
            }

            lock (m_BigTable)
            {
                if (!m_BigTable.TryGetValue(itemId, out dic))
                {
                    dic = new Dictionary<string, object>();
                    m_BigTable.Add(itemId, dic);
                }
            }

            lock (dic)
            {
                if (dic.ContainsKey(fieldId))
                {
                    dic[fieldId] = v;
                }
                else
                {
                    dic.Add(fieldId, v);
                }
            }
        }

        /// <summary>
        /// Joins the polled symbols with commas, for example "aapl,goog". A symbol last requested
        /// more than ten minutes ago is skipped but stays in the list, and the next GetData for it
        /// makes it pollable again.
        /// </summary>
        private string GetItemsRequest ()
        {
            string ret = "";
            lock (m_ActiveSymbols)
            {
                foreach (var item in m_ActiveSymbols) {
                    string symbol = item.Item1;
                    DateTime req =  item.Item2;
                    if (req.AddMinutes(10) < DateTime.Now) {
                        continue;
                    }
                    if (ret != "") {
                        ret += ",";
                    }
                    ret += symbol;
                }
            }
            return ret;
        }

        /// <summary>
        /// Items must load before fields, and either file failing returns false before the timer
        /// starts. Calling it again clears and reloads both maps and resets the closed flag.
        /// </summary>
        public bool Initialize(ICoreServer server)
        {
            CoreServer = server;

            XmlDocument doc = Misc.ReadFromFile(ItemsFileName);
            if (doc == null) {
                Logger.WriteInfo("GoogleProvider: failed to load items from {0}", ItemsFileName);
                return false;
            }
            InitItems(doc);

            doc = Misc.ReadFromFile(FieldsFileName);
            if (doc == null) {
                Logger.WriteInfo("GoogleProvider: failed to load fields from {0}", FieldsFileName);
                return false;
            }
            InitFields(doc);

            m_ConnectionStatus = YahooProvider.YahooProvider.ConnectionStatus.ReadyForConnect;

            m_Closed = false;
            m_Timer.Start();
            Logger.WriteInfo("GoogleProvider initialized with {0} items and {1} fields", m_ItemsDictionary.Count, m_FieldsDictionary.Count);
            return true;
        }

        /// <summary>
        /// Elements without a Symbol are skipped silently, elements not named Item are logged and
        /// skipped, and for duplicate symbols the first one wins. A missing Name falls back to the
        /// symbol.
        /// </summary>
        private void InitItems (XmlDocument doc)
        {
            m_ItemsDictionary.Clear();
            XmlElement root = doc.DocumentElement;
            if (root == null) {
                return;
            }
            if (root.Name != "GoogleItems") {
                Logger.WriteError("GoogleProvider: bad root element name {0} in {1} document", root.Name, ItemsFileName);
                return;
            }
            foreach (XmlNode child in root.ChildNodes) {
                XmlElement el = child as XmlElement;
                if (el == null) {
                    continue;
                }
                string symbol = el.GetAttribute("Symbol");
                if (string.IsNullOrEmpty(symbol)) {
                    continue;
                }
                symbol = symbol.FastToLower();
                if (el.Name != "Item") {
                    Logger.WriteError ("GoogleProvider: bad item element {0} in file {1}", el.Name, ItemsFileName);
                    continue;
                }
                ItemInfo info;
                if (m_ItemsDictionary.TryGetValue(symbol, out info)) {
                    Logger.WriteWarning("GoogleProvider: Duplicate item symbol {0} in file {1}. Ignoring",symbol, ItemsFileName);
                    continue;
                }
                
                string name = el.GetAttribute("Name");
                if (string.IsNullOrEmpty(name)) {
                    name = symbol;
                }
                ItemType type = ItemType.Unset;
                string typestr  = el.GetAttribute("ItemType");
                if (!string.IsNullOrEmpty(typestr)) {
                    // If parsing fails, Enum.TryParse sets type to the enum's default value.
                    Enum.TryParse(typestr, out type);
                }
                info = new ItemInfo (symbol, name, type);
                m_ItemsDictionary[symbol] = info;
            }
        }
        
        /// <summary>
        /// Only direct Field children are read. Each entry is keyed by InternalSymbol and, unless
        /// KnownField is given, is exposed under the lowercased InternalSymbol, for example
        /// "LastPrice" becomes "lastprice".
        /// </summary>
        private void InitFields (XmlDocument doc)
        {
            m_FieldsDictionary.Clear();
            XmlElement root = doc.DocumentElement;
            if (root == null) {
                return;
            }
            if (root.Name != "Fields") {
                Logger.WriteError("GoogleProvider: {0} document must have 'Fields' as root element", FieldsFileName);
                return;
            }
            var xmlFields = root.SelectNodes("Field");
            foreach (XmlNode child in xmlFields) {
                XmlElement el = child as XmlElement;
                if (el == null) {
                    continue;
                }
                string symbol = el.GetAttribute("InternalSymbol");
                if (string.IsNullOrEmpty(symbol)) {
                    Logger.WriteError ("{0} contains field without symbol", FieldsFileName);
                    continue;
                }

                string caption = el.GetAttribute("Caption");
                string description = el.GetAttribute("Description");
                string cat = el.GetAttribute("Category");
                FieldCategory category = FieldCategory.Unknown;
                Enum.TryParse(cat, out category);
                string typestr = el.GetAttribute("DataType");
                if (string.IsNullOrEmpty(typestr)) {
                    // A missing DataType is treated as a string field, so ConvertToFieldType
                    // returns such values unchanged.
                    typestr = "System.String";
                }
                System.Type type = System.Type.GetType(typestr);
                string knownField = el.GetAttribute("KnownField");
                Formatter format = new Formatter(el.GetAttribute("Format"));
                if (string.IsNullOrEmpty(format.FormatString)) {
                    format = Formatter.GetDefault(type);
                }
                AggFunc func = AggFunc.None;
                Enum.TryParse(el.GetAttribute("AggFunc"), out func);
                if (string.IsNullOrEmpty(knownField)) {
                    knownField = symbol;
                }
                knownField = knownField.ToLower();

                FieldInfo info = new FieldInfo(knownField, null, caption, null, "google",
                    type, format, symbol, false);

                // When a symbol is defined twice, the first definition is kept and the duplicate
                // adds no translation entry.
                if (!m_FieldsDictionary.TryAdd(symbol, info))  {
                    Logger.WriteError ("GoogleField with symbol {0} already defined", symbol);
                    continue;
                }
                m_FieldSymbolTranslation[knownField] = symbol;
            }
        }

        /// <summary>
        /// Sets the flag and stops the timer under the same lock that the tick handler takes, so a
        /// fetch that is still running does not start the timer again.
        /// </summary>
        public void Close()
        {
            lock (m_Timer)
            {
                m_Closed = true;
                m_Timer.Stop();
            }
        }

        public void OnNotification(string msg)
        {
        }

        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }
    }
}
