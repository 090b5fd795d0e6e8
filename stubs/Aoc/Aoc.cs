// Stand-in for the host data server's API library (namespaces Aoc, Aoc.Core, Aoc.Misc), which
// can't be had here: only the members that the provider and the example host call.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Aoc
{
    public interface ICoreServer
    {
    }

    public interface ICoreNotify
    {
        void OnNotification(string msg);
        void OnUserLogin(string user, string software, string version);
        void OnUserLogoff(string user, string token);
    }

    public interface IAocDataProvider
    {
        bool SupportParmLess { get; }
        object GetFieldInfo(string userId, Field f);
        ItemInfo GetItemInfo(string userId, string symbol);
        string GetName();
        FieldInfoList GetAllFields(string userId);
        ItemInfoList GetAllItems(string userId);
        string GetAttribute();
        object GetData(string userId, Item item, Field f, Context context = null);
        XmlElement GetStatus(string userId, XmlDocument doc);
        bool Initialize(ICoreServer server);
        void Close();
    }

    public enum CoreResult
    {
        InvalidParameters,
        NotFound
    }

    public enum ItemType
    {
        Unset,
        Stock,
        Index
    }

    public enum FieldCategory
    {
        Unknown
    }

    public enum AggFunc
    {
        None
    }

    public class Item
    {
        public Item(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    public class Field
    {
        public Field(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }
    }

    public class Context
    {
    }

    public class ItemInfo
    {
        public ItemInfo(string symbol, string name, ItemType type)
        {
            Symbol = symbol;
            Name = name;
            ItemType = type;
        }

        public string Symbol { get; private set; }
        public string Name { get; private set; }
        public ItemType ItemType { get; private set; }
    }

    public class ItemInfoList : List<ItemInfo>
    {
    }

    public class FieldInfo
    {
        public FieldInfo(string symbol, string name, string caption, string description, string provider,
            Type type, Formatter format, string internalSymbol, bool readOnly)
        {
            Symbol = symbol;
            DataType = type;
        }

        public string Symbol { get; private set; }
        public Type DataType { get; private set; }
    }

    public class FieldInfoList : List<FieldInfo>
    {
    }

    public class Formatter
    {
        public Formatter(string format)
        {
            FormatString = format;
        }

        public string FormatString { get; private set; }

        // The general format for types that take one, none for the others.
        public static Formatter GetDefault(Type type)
        {
            return new Formatter(typeof(IFormattable).IsAssignableFrom(type) ? "G" : "");
        }
    }
}

namespace Aoc.Core
{
    public static class Logger
    {
        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Write("WARNING", string.Format(format, args));
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public static void WriteException(Exception ex, string message)
        {
            Write("ERROR", message + ": " + ex.Message);
        }

        private static void Write(string level, string text)
        {
            Console.Error.WriteLine("{0} {1}", level, text);
        }
    }
}

namespace Aoc.Misc
{
    public static class Misc
    {
        // The document at fileName, or null when it is missing or not well-formed.
        public static XmlDocument ReadFromFile(string fileName)
        {
            if (!File.Exists(fileName)) {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            try {
                doc.Load(fileName);
            } catch (XmlException) {
                return null;
            }
            return doc;
        }

        public static string FastToLower(this string s)
        {
            return s.ToLowerInvariant();
        }
    }

    // A Perl-like pattern: text == pattern matches, pattern / replacement substitutes.
    public class rx
    {
        private Regex m_Regex;

        private rx(Regex regex)
        {
            m_Regex = regex;
        }

        // The text after the last match on this thread.
        [ThreadStatic]
        public static string Post;

        public static explicit operator rx(string pattern)
        {
            return new rx(new Regex(pattern));
        }

        public static explicit operator rx(rx_i pattern)
        {
            return new rx(new Regex(pattern.Pattern, RegexOptions.IgnoreCase));
        }

        public static bool operator ==(string text, rx pattern)
        {
            Match m = pattern.m_Regex.Match(text);
            if (m.Success) {
                Post = text.Substring(m.Index + m.Length);
            }
            return m.Success;
        }

        public static bool operator !=(string text, rx pattern)
        {
            return !(text == pattern);
        }

        public static rx_subst operator /(rx pattern, string replacement)
        {
            return new rx_subst(pattern.m_Regex, replacement);
        }
    }

    public class rx_i
    {
        public string Pattern { get; private set; }

        public static explicit operator rx_i(string pattern)
        {
            return new rx_i { Pattern = pattern };
        }
    }

    public class rx_subst
    {
        private Regex m_Regex;
        private string m_Replacement;

        public rx_subst(Regex regex, string replacement)
        {
            m_Regex = regex;
            m_Replacement = replacement;
        }

        // The text with every match replaced by the replacement, taken literally.
        public static string operator +(string text, rx_subst subst)
        {
            return subst.m_Regex.Replace(text, m => subst.m_Replacement);
        }
    }
}
