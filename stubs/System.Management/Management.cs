// Stand-in for Windows' WMI (System.Management), which Mono does not implement; built only where
// the OS is not Windows. It answers from wmi.txt in the working directory, read at each query, one
// object a line: its WMI class, then Property=Value pairs separated by spaces. A value of digits
// only that fits a uint is a uint, any other a string. No file means no objects.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public readonly string m_strQuery;

        public ObjectQuery(string query)
        {
            m_strQuery = query;
        }
    }

    /// <summary>
    /// Handles SELECT names-or-* FROM class [WHERE property = value], the value in " or ' quotes
    /// or bare, and returns every property of each object that matches.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private static readonly Regex m_QueryPattern = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:""([^""]*)""|'([^']*)'|(\S+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string m_strQuery;

        public ManagementObjectSearcher(string query)
        {
            m_strQuery = query;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
            : this(query.m_strQuery)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = m_QueryPattern.Match(m_strQuery);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + m_strQuery);

            string strClass = match.Groups[1].Value;
            string strProperty = match.Groups[2].Value;
            string strValue = match.Groups[3].Value + match.Groups[4].Value + match.Groups[5].Value;

            return new ManagementObjectCollection(ManagementObject.ReadAll().Where(x => x.IsClass(strClass)
                && (strProperty.Length == 0 || string.Equals(Convert.ToString(x[strProperty]), strValue, StringComparison.OrdinalIgnoreCase))));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_lstObject;

        public ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            m_lstObject = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstObject.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private const string WMI_FILE_NAME = "wmi.txt";

        private readonly string m_strClass;
        private readonly Dictionary<string, object> m_dicProperty = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private ManagementObject(string line)
        {
            string[] tokens = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            m_strClass = tokens[0];

            foreach (string token in tokens.Skip(1))
            {
                string[] pair = token.Split(new char[] { '=' }, 2);
                string strValue = pair.Length > 1 ? pair[1] : "";
                uint nValue;

                if (uint.TryParse(strValue, Globalization.NumberStyles.None, Globalization.CultureInfo.InvariantCulture, out nValue))
                    m_dicProperty[pair[0]] = nValue;
                else
                    m_dicProperty[pair[0]] = strValue;
            }
        }

        internal static IEnumerable<ManagementObject> ReadAll()
        {
            if (!File.Exists(WMI_FILE_NAME))
                return Enumerable.Empty<ManagementObject>();

            return File.ReadAllLines(WMI_FILE_NAME).Where(x => x.Trim().Length > 0).Select(x => new ManagementObject(x)).ToList();
        }

        internal bool IsClass(string strClass)
        {
            return string.Equals(m_strClass, strClass, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// null for a property the object does not have.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                m_dicProperty.TryGetValue(propertyName, out value);
                return value;
            }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        /// <summary>
        /// The objects of the given class that name this object's DeviceID in one of their
        /// properties, or whose DeviceID this object names.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            object deviceID = this["DeviceID"];

            return new ManagementObjectCollection(ReadAll().Where(x => x.IsClass(relatedClass)
                && ((deviceID != null && x.m_dicProperty.Values.Contains(deviceID))
                    || (x["DeviceID"] != null && m_dicProperty.Values.Contains(x["DeviceID"])))));
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementObject m_Owner;

        public PropertyDataCollection(ManagementObject owner)
        {
            m_Owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(m_Owner[propertyName]); }
        }
    }

    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
