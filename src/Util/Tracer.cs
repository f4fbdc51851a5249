/*
 * Turns an object graph into JSON-like text. Serialise picks a writer from the runtime type:
 * strings are quoted, lists and dictionaries are walked element by element, primitives, enums and
 * decimals use ToString, DateTime is formatted, and any other object is written through reflection
 * over its readable public instance properties. The property lists are cached per type in a static
 * dictionary under a lock. A per-thread list of objects still being written turns a repeat
 * reference into null. LogItem holds one log entry and formats it as a single line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VelreNor.Util
{
    public class LogItem
    {
        public LogItem() { }
        public object Source { get; set; }
        public string SourcePath { get; set; }
        public DateTime Timestamp { get; set; }
        public bool Fine { get; set; }
        public bool Error { get; set; }
        public Exception Exception { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Prepends, so calls made from inner to outer build the path outward: SourcePath "Child"
        /// then AddParent("Root") gives "Root.Child". A null or empty path just becomes name.
        /// </summary>
        public void AddParent(string name)
        {
            if (String.IsNullOrEmpty(SourcePath))
            {
                SourcePath = name;
            }
            else
            {
                SourcePath = String.Format("{0}.{1}", name, SourcePath);
            }
        }

        public override string ToString()
        {
            // Time to milliseconds, then the path left-aligned and padded to 35 characters, the
            // category in quotes, then the message.
            return String.Format("{0:HH:mm:ss.fff} {1,-35} \"{2}\" {3}",
                                 Timestamp, SourcePath, Category, Message);
        }
    }

    internal class Tracer
    {
        #region class variables

        /// <summary>
        /// Shared by all threads and keyed by runtime type. It is filled on first use of a type and
        /// never emptied.
        /// </summary>
        private static Dictionary<Type, IList<PropertyInfo>> propertiesByType
            = new Dictionary<Type, IList<PropertyInfo>>();

        // The objects whose properties this thread is writing, outermost first.
        [ThreadStatic]
        private static List<object> objectsInProgress;

        #endregion

        #region trace helpers

        internal static void TraceCallStart(string ctx, string p)
        {
        }
        #endregion

        /// <summary>
        /// The order of checks matters: a string is caught before the collection checks, and an
        /// object that is both IList and IDictionary is written as a list.
        /// </summary>
        public static string Serialise(object obj)
        {

            if (obj == null)
            {
                return "null";
            }

            // simple objects

            if (obj is string)
            {
                return '\"' + obj.ToString() + '\"';
            }

            if (obj is IList)
            {
                return Serialise((IList)obj);
            }

            if (obj is IDictionary)
            {
                return Serialise((IDictionary)obj);
            }

            Type t = obj.GetType();
            // Char counts as primitive, so it is written unquoted, and an enum is written as its
            // member name.
            if (t.IsPrimitive || t.IsEnum || obj is decimal)
            {
                return obj.ToString();
            }

            if (obj is System.DateTime)
            {
                // The "s" pattern writes a sortable date and time with no fractional seconds or
                // offset.
                return String.Format("\"{0:s}\"", obj);
            }


            return DoSerialiseClass(obj, t);
        }
        /// <summary>
        /// Empty gives "[]", one element "[ 1 ]", two "[ 1, 2 ]".
        /// </summary>
        private static string Serialise(IList list)
        {
            int n = list.Count;
            StringBuilder sb = new StringBuilder();
            sb.Append("[ ");
            Boolean firstTime = true;
            for (int i = 0; i < n; ++i)
            {
                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    sb.Append(", ");
                }
                object value = list[i];
                string serialisedValue = Serialise(value);
                sb.Append(serialisedValue);
            }
            sb.Append(firstTime ? "]" : " ]");
            return sb.ToString();
        }
        /// <summary>
        /// Keys go through Serialise too, so a string key comes out quoted: { "a" : 1 }. Empty
        /// gives "{}".
        /// </summary>
        private static string Serialise(IDictionary dict)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{ ");
            Boolean firstTime = true;
            foreach (object key in dict.Keys)
            {
                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    sb.Append(", ");
                }
                string serialisedKey = Serialise(key);
                object value = dict[key];
                string serialisedValue = Serialise(value);

                sb.AppendFormat("{0} : {1}", serialisedKey, serialisedValue);
            }
            sb.Append(firstTime ? "}" : " }");
            return sb.ToString();
        }
        private static string DoSerialiseClass(object obj, Type objType)
        {

            IList<PropertyInfo> propertyInfos;

            // The cache is static and Dictionary is not thread-safe, so lookup and insert share
            // one lock.
            lock (propertiesByType)
            {
                if (!propertiesByType.TryGetValue(objType, out propertyInfos))
                {
                    // Attributes are searched with inherit set to true, so a DoNotTrace attribute
                    // on a base declaration also hides the property.
                    propertyInfos = objType.GetProperties(BindingFlags.Public|BindingFlags.Instance)
                        .Where(p => p.CanRead&&
                            !p.GetCustomAttributes(true).Any(a => a is DoNotTrace)).ToList();
                    propertiesByType[objType] = propertyInfos;
                }
            }
            // A back-reference to an object still being written, such as a child's parent, is
            // written as null, so a graph with a cycle does not recurse without end.
            if (objectsInProgress == null)
            {
                objectsInProgress = new List<object>();
            }
            // Reference identity is used, so distinct objects that compare Equal are still both
            // written.
            if (objectsInProgress.Any(o => ReferenceEquals(o, obj)))
            {
                return "null";
            }
            // The object is pushed before its properties are written and popped in the finally.
            // Nested calls pop their own entries first, so the last entry is always this one, even
            // when an exception escapes.
            objectsInProgress.Add(obj);
            StringBuilder sb = new StringBuilder();
            sb.Append("{ ");
            Boolean firstTime = true;
            int n = propertyInfos.Count;
            try
            {
                for (int i = 0; i < n; ++i)
                {
                    if (firstTime)
                    {
                        firstTime = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                    PropertyInfo pinfo = propertyInfos[i];
                    string key = pinfo.Name;

                    object value;
                    try
                    {
                        // A getter that throws, or an indexed property read with no index, is
                        // written as null instead of ending the whole trace.
                        value = pinfo.GetValue(obj, null);
                    }
                    catch (Exception)
                    {
                        value = null;
                    }
                    sb.AppendFormat("\"{0}\" : {1}", key, Serialise(value));
                }
            }
            finally
            {
                objectsInProgress.RemoveAt(objectsInProgress.Count - 1);
            }
            sb.Append(firstTime ? "}" : " }");
            return sb.ToString();
        }
    }
}
