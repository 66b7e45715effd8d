/*
 * Turns the XML game tables into in-memory rows and lookups: each ReadXxx takes the root's
 * version, stops there when versionOnly is set, and otherwise fills its collection from the
 * root/item nodes. ReadRows maps each item to a new T by reflection, matching child element names
 * to public writable fields and properties, and ReadValue recurses into arrays, one-argument
 * generic collections, scalars and nested records. Init must run before any Read or Get call,
 * because it creates the collections the parsers fill. Text aliases, rule values and filter words
 * are fields shared by the readers and getters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace GameStruct
{
    /// <summary>
    /// The read-only game data. DataGame reads each table from the TextAsset Data/&lt;name&gt; and hands it to one
    /// ReadXxx parser, which returns the table's version (the root's "version" attribute). Every table has the same
    /// shape: &lt;root version="N"&gt;&lt;item&gt;&lt;Field&gt;value&lt;/Field&gt;...&lt;/item&gt;...&lt;/root&gt;, one child element per
    /// row field (lists comma separated, nested records as child elements). With versionOnly only the version is
    /// read. Getters answer from the tables read so far: an unknown id gives null (or an empty row or 0 where the
    /// callers never check), a list getter never gives null.
    /// </summary>
    public partial class CommonData
    {
        /// <summary>
        /// Makes Init run its steps once; Release clears it to force a rebuild.
        /// </summary>
        private bool initialized;

        public void Init()
        {
            if (initialized)
                return;
            // Set before the sub-initialisers run, so an Init reached again from inside them
            // returns straight away.
            initialized = true;
            InitText();
            InitItems();
            InitBattle();
            InitGrowth();
            InitContents();
        }

        public void Release()
        {
            // Clearing the flag makes the following Init run every InitXxx again, so Release swaps
            // in new empty collections rather than freeing them: InitText builds a fresh
            // textAlias, ruleServer and insultData, and the rows read before are gone until the
            // tables are read again.
            initialized = false;
            Init();
        }

        // ------------------------------------------------------------ text (text_ref, text_ref_field, text_ref_help)

        private Dictionary<string, Dictionary<Language, string>> textAlias;

        /// <summary>
        /// Every stored row gets an entry for each of these, even when the column is missing, in
        /// which case the entry is "".
        /// </summary>
        private static readonly KeyValuePair<string, Language>[] baseTextLanguages =
        {
            new KeyValuePair<string, Language>("ko", Language.Korean),
            new KeyValuePair<string, Language>("en", Language.English),
            new KeyValuePair<string, Language>("ct", Language.ChineseTraditional),
            new KeyValuePair<string, Language>("cs", Language.ChineseSimplified),
            new KeyValuePair<string, Language>("jp", Language.Japanese),
        };

        /// <summary>
        /// Added to a row only when the column has text, so a lookup in one of these languages can
        /// miss where a base language always hits.
        /// </summary>
        private static readonly KeyValuePair<string, Language>[] optionalTextLanguages =
        {
            new KeyValuePair<string, Language>("es", Language.Spanish),
            new KeyValuePair<string, Language>("pt-br", Language.Portuguese),
            new KeyValuePair<string, Language>("tr", Language.Turkish),
            new KeyValuePair<string, Language>("ru", Language.Russian),
            new KeyValuePair<string, Language>("de", Language.German),
            new KeyValuePair<string, Language>("fr", Language.French),
            new KeyValuePair<string, Language>("vi", Language.Vietnamese),
            new KeyValuePair<string, Language>("id", Language.Indonesian),
            new KeyValuePair<string, Language>("th", Language.Thai),
        };

        // Rule values (rule_server) and name filter words (insult).
        public Dictionary<string, double> ruleServer;
        /// <summary>
        /// ReadRuleServer and ReadInsult clear and refill these same instances, so a held reference
        /// sees reloads; Init after Release replaces them.
        /// </summary>
        public List<string> insultData;

        private void InitText()
        {
            textAlias = new Dictionary<string, Dictionary<Language, string>>();
            ruleServer = new Dictionary<string, double>();
            insultData = new List<string>();
        }

        /// <summary>The three text tables share this parser; the first table to define an alias keeps it.</summary>
        public int ReadText(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // Rows are taken in document order; within one table a repeated alias also keeps its
            // first row.
            foreach (XmlNode item in doc.SelectNodes("root/item"))
            {
                string alias = ElementText(item, "alias");
                // A row with no alias element, or an empty one, is skipped entirely.
                if (alias.Length == 0 || textAlias.ContainsKey(alias))
                    continue;
                var texts = new Dictionary<Language, string>();
                foreach (var pair in baseTextLanguages)
                    texts[pair.Value] = ElementText(item, pair.Key);
                foreach (var pair in optionalTextLanguages)
                {
                    string text = ElementText(item, pair.Key);
                    if (text.Length > 0)
                        texts[pair.Value] = text;
                }
                // Add cannot meet a duplicate here because ContainsKey was checked above.
                textAlias.Add(alias, texts);
            }
            return version;
        }

        public Dictionary<string, Dictionary<Language, string>> GetTextAlias()
        {
            // The live dictionary is returned, so a caller's changes alter what GetText answers.
            return textAlias;
        }

        /// <summary>The English text of a table alias (for logs); the alias itself when unknown.</summary>
        public string GetText(string alias)
        {
            Dictionary<Language, string> texts;
            string text;
            // Example: alias "title" with English "Title" gives "Title"; an empty English column,
            // an unknown alias or null gives the alias back (null for null).
            if (alias != null && textAlias.TryGetValue(alias, out texts) && texts.TryGetValue(Language.English, out text) && !string.IsNullOrEmpty(text))
                return text;
            return alias;
        }

        // ------------------------------------------------------------ rule_server

        private class RuleServerRow
        {
            public string Key = "";
            public double Value;
        }

        public int ReadRuleServer(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // Cleared first so a reload drops keys absent from the new table; a key listed twice
            // keeps the later row, since the indexer overwrites.
            ruleServer.Clear();
            foreach (RuleServerRow row in ReadRows<RuleServerRow>(doc))
                ruleServer[row.Key] = row.Value;
            return version;
        }

        /// <summary>A rule value; 0 for a key the table doesn't have.</summary>
        public double GetRuleServer(string key)
        {
            double value;
            // The null check keeps TryGetValue from throwing; a null key answers 0 like an unknown
            // one.
            return key != null && ruleServer.TryGetValue(key, out value) ? value : 0.0;
        }

        public double GetRuleServer(RuleServerType type)
        {
            // The enum member name is the lookup key, and ruleServer uses the default
            // case-sensitive comparer, so the table's Key must match the name exactly.
            return GetRuleServer(type.ToString());
        }

        // ------------------------------------------------------------ insult

        private class InsultRow
        {
            public string Text = "";
        }

        public int ReadInsult(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            insultData.Clear();
            foreach (InsultRow row in ReadRows<InsultRow>(doc))
            {
                // Words are trimmed and blank rows dropped, so an empty entry can never match
                // every text.
                string word = row.Text.Trim();
                if (word.Length > 0)
                    insultData.Add(word);
            }
            return version;
        }

        /// <summary>True when the text contains a listed word (ignoring case and spaces).</summary>
        public bool IsInsultText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // Spaces are removed and case folded on both sides: a table word "Bad Word" matches
            // "badword" and "B A D word".
            string plain = text.Replace(" ", "").ToLowerInvariant();
            foreach (string word in insultData)
            {
                // A substring test, so a listed word inside a longer word counts too; each word is
                // normalised again on every call.
                if (plain.Contains(word.Replace(" ", "").ToLowerInvariant()))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------ parsers of tables nobody reads

        public int ReadPVP(XmlDocument doc, bool versionOnly = false)
        {
            // Only the version is read, whatever versionOnly says; no rows are kept.
            return ReadVersion(doc);
        }

        public int ReadDuelRankingReward(XmlDocument doc, bool versionOnly = false)
        {
            return ReadVersion(doc);
        }

        public int ReadGearCollectionUpgradeAbility(XmlDocument doc, bool versionOnly = false)
        {
            return ReadVersion(doc);
        }

        // ------------------------------------------------------------ the table reader

        /// <summary>The table version: the root element's "version" attribute, 0 when absent.</summary>
        private static int ReadVersion(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;
            if (root == null)
                return 0;
            int version;
            // A missing attribute gives "", which fails TryParse and yields 0, as does a
            // non-number or a document without a root.
            return int.TryParse(root.GetAttribute("version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ? version : 0;
        }

        /// <summary>The trimmed text of a child element; "" when it is missing.</summary>
        private static string ElementText(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode(name);
            // InnerText joins the text of all descendants, so a nested element's text is included.
            return child == null ? "" : child.InnerText.Trim();
        }

        /// <summary>Every root/item of the table as a T: each child element sets the field of the same name.</summary>
        private static List<T> ReadRows<T>(XmlDocument doc)
        {
            var rows = new List<T>();
            foreach (XmlNode item in doc.SelectNodes("root/item"))
                rows.Add((T)ReadObject(typeof(T), item));
            return rows;
        }

        /// <summary>
        /// Static and shared by all instances, hence the lock in FindMember; one name map per row
        /// type, built on first use.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> memberCache = new Dictionary<Type, Dictionary<string, MemberInfo>>();

        private static MemberInfo FindMember(Type type, string name)
        {
            Dictionary<string, MemberInfo> members;
            lock (memberCache)
            {
                if (!memberCache.TryGetValue(type, out members))
                {
                    // Case-insensitive, so <damage> and <Damage> both reach field Damage; readonly
                    // fields are left out, and since fields are added before properties, a field
                    // wins over a property whose name differs only in case.
                    members = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!field.IsInitOnly && !members.ContainsKey(field.Name))
                            members.Add(field.Name, field);
                    }
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (property.CanWrite && property.GetIndexParameters().Length == 0 && !members.ContainsKey(property.Name))
                            members.Add(property.Name, property);
                    }
                    // Once stored a map is never changed, so it is read after the lock is
                    // released.
                    memberCache.Add(type, members);
                }
            }
            MemberInfo member;
            return members.TryGetValue(name, out member) ? member : null;
        }

        /// <summary>A record read from the child elements of a node. Elements naming no field are ignored.</summary>
        private static object ReadObject(Type type, XmlNode node)
        {
            // The type needs a public parameterless constructor; field initialisers such as = ""
            // or = 1 stay in force for elements the item leaves out.
            object target = Activator.CreateInstance(type);
            foreach (XmlNode child in node.ChildNodes)
            {
                // Text, comment and whitespace nodes between elements are ignored.
                if (child.NodeType != XmlNodeType.Element)
                    continue;
                MemberInfo member = FindMember(type, child.Name);
                if (member == null)
                    continue;
                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    // A member given by two elements is set twice, so the last one wins.
                    field.SetValue(target, ReadValue(field.FieldType, child));
                }
                else
                {
                    PropertyInfo property = (PropertyInfo)member;
                    property.SetValue(target, ReadValue(property.PropertyType, child));
                }
            }
            return target;
        }

        private static bool IsScalar(Type type)
        {
            // string and decimal are listed by name because neither is primitive; other structs
            // such as DateTime are not scalars here and go to ReadObject.
            return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal);
        }

        private static object ReadValue(Type type, XmlNode node)
        {
            if (type.IsArray)
            {
                IList list = ReadList(type.GetElementType(), node);
                // The list is copied into a new array of exactly its length.
                Array array = Array.CreateInstance(type.GetElementType(), list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            if (type.IsGenericType && type.GetGenericArguments().Length == 1 && !IsScalar(type)
                && typeof(IEnumerable).IsAssignableFrom(type))
            {
                // The value built is always a List of the element type, as for List<int>
                // MonsterList.
                return ReadList(type.GetGenericArguments()[0], node);
            }
            if (IsScalar(type))
                return ParseScalar(type, node.InnerText.Trim());
            return ReadObject(type, node);
        }

        /// <summary>A list: comma separated scalars, or one child element per record.</summary>
        private static IList ReadList(Type elementType, XmlNode node)
        {
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            if (IsScalar(elementType))
            {
                // Example: "1, 2;;3" splits into "1", " 2" and "3", and after trimming gives [1,
                // 2, 3] for a List<int>; a string list cannot hold an item containing a comma or
                // semicolon.
                foreach (string part in node.InnerText.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string text = part.Trim();
                    // Parts made only of spaces survive RemoveEmptyEntries and are dropped here.
                    if (text.Length > 0)
                        list.Add(ParseScalar(elementType, text));
                }
            }
            else
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    // Each child element becomes one record, whatever its name.
                    if (child.NodeType == XmlNodeType.Element)
                        list.Add(ReadObject(elementType, child));
                }
            }
            return list;
        }

        private static object ParseScalar(Type type, string text)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return ParseEnum(type, text);
            // An empty number or bool gives the type's default, 0 or false, instead of a parse
            // error.
            if (text.Length == 0)
                return Activator.CreateInstance(type);
            // "1", "true" and "yes" in any case give true; every other text, "0" and "no"
            // included, gives false.
            if (type == typeof(bool))
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
            // Numbers go through double and then Convert.ChangeType, which rounds to even: "2.5"
            // into an int gives 2 and "1e3" gives 1000; a value outside the target's range throws
            // OverflowException.
            return Convert.ChangeType(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
        }

        /// <summary>An enum value by name (any case) or by number; an unknown name is a data error.</summary>
        private static object ParseEnum(Type type, string text)
        {
            if (text.Length == 0)
                return Activator.CreateInstance(type);
            long number;
            // A number is accepted even when no enum member has that value.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return Enum.ToObject(type, number);
            object value;
            // The exact-case match is tried before the case-insensitive one.
            if (Enum.TryParse(type, text, false, out value) || Enum.TryParse(type, text, true, out value))
                return value;
            // Nothing here catches this, so one bad enum value stops the whole table from being
            // read.
            throw new FormatException(string.Format("unknown {0} value '{1}'", type.Name, text));
        }
    }
}
