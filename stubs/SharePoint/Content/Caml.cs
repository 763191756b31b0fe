// Stands in for SharePoint 2010's CAML query engine for the queries the code writes: Where with
// And/Or, Eq/Neq/Lt/Leq/Gt/Geq/IsNull/IsNotNull/BeginsWith/Contains on Text, Boolean, DateTime
// and number fields; OrderBy; the query's Folder; Scope="Recursive" in ViewAttributes; RowLimit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Caml
    {
        public static List<SPListItem> Run(SPList list, SPQuery query)
        {
            XElement root = XElement.Parse("<Query>" + (query.Query ?? string.Empty) + "</Query>");
            XElement where = root.Element("Where");
            XElement orderBy = root.Element("OrderBy");
            // Scope="RecursiveAll" also contains "Recursive" and is read the same way here, so it
            // gives files only, where SharePoint's RecursiveAll also returns the folders as items.
            bool recursive = (query.ViewAttributes ?? string.Empty).IndexOf("Recursive", StringComparison.OrdinalIgnoreCase) >= 0;
            SPFolder folder = query.Folder ?? list.RootFolder;
            if (folder.m_list.Id != list.ID)
            {
                throw new SPException("The query's folder is not in the list " + list.Title + ".");
            }
            folder = new SPFolder(list.m_web, folder.m_list, folder.m_path);
            // Only files become items, even without Recursive; SharePoint's default scope also
            // returns the folder's subfolders as items.
            IEnumerable<SPListItem> items = folder.AllFiles(recursive).Select(f => f.Item)
                .Where(i => where == null || !where.HasElements || Test(where.Elements().First(), i));
            if (orderBy != null)
            {
                foreach (XElement field in orderBy.Elements("FieldRef").Reverse())
                {
                    string name = (string)field.Attribute("Name");
                    bool descending = string.Equals((string)field.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    // ViewFields is not read anywhere, so the items carry every field, where
                    // SharePoint fills in only the fields ViewFields lists when it is set.
                    List<SPListItem> sorted = items.ToList();
                    List<SPListItem> ordered = (descending
                        ? sorted.OrderByDescending(i => i[name], Comparer.Instance)
                        : sorted.OrderBy(i => i[name], Comparer.Instance)).ToList();
                    items = ordered;
                }
            }
            if (query.RowLimit > 0)
            {
                items = items.Take((int)query.RowLimit);
            }
            return items.ToList();
        }

        private static bool Test(XElement node, SPListItem item)
        {
            switch (node.Name.LocalName)
            {
                case "And":
                    return node.Elements().All(e => Test(e, item));
                case "Or":
                    return node.Elements().Any(e => Test(e, item));
            }
            object actual = item[(string)node.Element("FieldRef").Attribute("Name")];
            XElement valueNode = node.Element("Value");
            switch (node.Name.LocalName)
            {
                case "IsNull":
                    return actual == null || actual as string == string.Empty;
                case "IsNotNull":
                    return !(actual == null || actual as string == string.Empty);
            }
            if (actual == null || valueNode == null)
            {
                return false;
            }
            object expected = Parse(valueNode, actual);
            if (expected is string && node.Name.LocalName == "BeginsWith")
            {
                return Convert.ToString(actual, CultureInfo.InvariantCulture).StartsWith((string)expected, StringComparison.OrdinalIgnoreCase);
            }
            if (expected is string && node.Name.LocalName == "Contains")
            {
                return Convert.ToString(actual, CultureInfo.InvariantCulture).IndexOf((string)expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            int c = Comparer.Instance.Compare(Normalize(actual, valueNode), expected);
            switch (node.Name.LocalName)
            {
                case "Eq": return c == 0;
                case "Neq": return c != 0;
                case "Lt": return c < 0;
                case "Leq": return c <= 0;
                case "Gt": return c > 0;
                case "Geq": return c >= 0;
            }
            throw new SPException("The CAML operator " + node.Name.LocalName + " is not supported.");
        }

        /// <summary>The Value element as the type it names (dates in UTC; without IncludeTimeValue, the day only).</summary>
        private static object Parse(XElement value, object actual)
        {
            string type = (string)value.Attribute("Type") ?? "Text";
            string text = value.Value.Trim();
            switch (type)
            {
                case "Boolean":
                    return text == "1" || string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
                case "DateTime":
                    DateTime d = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return IncludesTime(value) ? d : d.Date;
                case "Integer":
                case "Counter":
                case "Number":
                    return double.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        private static bool IncludesTime(XElement value)
        {
            return string.Equals((string)value.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static object Normalize(object actual, XElement value)
        {
            if (actual is DateTime)
            {
                DateTime d = (DateTime)actual;
                d = d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
                // Date and time fields keep whole seconds.
                return IncludesTime(value) ? d.AddTicks(-(d.Ticks % TimeSpan.TicksPerSecond)) : d.Date;
            }
            if (actual is bool || actual is string)
            {
                return actual;
            }
            if (actual is IConvertible && ((string)value.Attribute("Type") == "Integer" || (string)value.Attribute("Type") == "Number" || (string)value.Attribute("Type") == "Counter"))
            {
                return Convert.ToDouble(actual, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(actual, CultureInfo.InvariantCulture);
        }

        /// <summary>Orders values of one kind (text case-insensitively); nulls first.</summary>
        private sealed class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : -1) : 1;
                }
                if (x is string || y is string)
                {
                    return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                }
                if (x is DateTime && y is DateTime)
                {
                    return ((DateTime)x).Ticks.CompareTo(((DateTime)y).Ticks);
                }
                return ((IComparable)x).CompareTo(y);
            }
        }
    }
}
