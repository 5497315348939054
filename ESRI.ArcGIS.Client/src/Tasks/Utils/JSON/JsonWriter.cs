using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ESRI.ArcGIS.Client.Tasks.Utils.JSON
{
    /// <summary>
    /// Writes JSON text straight to a TextWriter, one token at a time. The writer keeps track of
    /// the open objects and arrays and puts the comma before each property or value that is not
    /// the first in its container, so callers may use WriteProperty, AppendProperty, StartProperty
    /// and StartAppendProperty in any order. Values written outside any object or array are
    /// separated by commas as well, giving a bare list such as 1,2,3,4.
    /// </summary>
    internal class JsonWriter : IDisposable
    {
        // Dates are written as milliseconds since this instant, as the services read them.
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly TextWriter writer;

        // One entry per open container (the bottom one stands for the top level): true once the
        // container holds a property or value.
        private readonly Stack<bool> hasContent = new Stack<bool>();

        // Set by StartProperty: the next value belongs to that property and takes no comma.
        private bool propertyStarted;

        public JsonWriter(TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            this.writer = writer;
            hasContent.Push(false);
        }

        public void StartObject()
        {
            BeginValue();
            writer.Write('{');
            hasContent.Push(false);
        }

        /// <summary>
        /// Starts an object that follows another one in an array; the comma is written as needed.
        /// </summary>
        public void StartAppendObject()
        {
            StartObject();
        }

        public void EndObject()
        {
            hasContent.Pop();
            writer.Write('}');
        }

        public void StartArray()
        {
            BeginValue();
            writer.Write('[');
            hasContent.Push(false);
        }

        public void EndArray()
        {
            hasContent.Pop();
            writer.Write(']');
        }

        /// <summary>
        /// Writes a property name; the next value written (an object, an array, a raw JSON value
        /// or a plain value) becomes its value.
        /// </summary>
        public void StartProperty(string name)
        {
            BeginValue();
            WriteString(name);
            writer.Write(':');
            propertyStarted = true;
        }

        /// <summary>
        /// Writes a property name after other properties; the comma is written as needed.
        /// </summary>
        public void StartAppendProperty(string name)
        {
            StartProperty(name);
        }

        /// <summary>
        /// Writes a property with a value of any type: null, strings, booleans, numbers (with the
        /// invariant culture), dates (as milliseconds since the epoch), enums (by name),
        /// dictionaries as objects and other sequences as arrays.
        /// String values are always escaped, because JSON cannot carry an unescaped quote,
        /// backslash or control character; escapeValue = false (which callers pass for values of
        /// any type, such as feature attributes) therefore writes the same text.
        /// </summary>
        public void WriteProperty(string name, object value, bool escapeValue = true)
        {
            StartProperty(name);
            WriteValue(value);
        }

        /// <summary>
        /// Writes a property after other properties. A null value is written as null, unless
        /// writeNulls is false, in which case nothing is written.
        /// </summary>
        public void AppendProperty(string name, object value, bool escapeValue = true, bool writeNulls = true)
        {
            if (value == null && !writeNulls)
                return;
            WriteProperty(name, value, escapeValue);
        }

        /// <summary>
        /// Writes a value: a property's value after StartProperty, or the next item of an array.
        /// </summary>
        public void WriteValue(object value)
        {
            BeginValue();
            WriteObject(value);
        }

        /// <summary>
        /// Writes a sequence of values as a JSON array; nested sequences become nested arrays.
        /// </summary>
        public void WriteArrayValue(IEnumerable values)
        {
            BeginValue();
            WriteObject(values);
        }

        /// <summary>
        /// Writes text that is already JSON as it is, without quoting it. Null is written as null.
        /// </summary>
        public void WriteJsonValue(string json)
        {
            BeginValue();
            writer.Write(json ?? "null");
        }

        /// <summary>
        /// Writes texts that are already JSON as the items of one array. Null or empty items are
        /// written as null, so the array stays valid.
        /// </summary>
        public void WriteJsonArrayValue(IEnumerable<string> jsonValues)
        {
            BeginValue();
            writer.Write('[');
            bool first = true;
            if (jsonValues != null)
            {
                foreach (string json in jsonValues)
                {
                    if (!first)
                        writer.Write(',');
                    first = false;
                    writer.Write(string.IsNullOrEmpty(json) ? "null" : json);
                }
            }
            writer.Write(']');
        }

        /// <summary>
        /// Escapes a string for use inside a JSON string: quotes, backslashes and control
        /// characters. The surrounding quotes are not added.
        /// </summary>
        public static string EncodeString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The text written so far, when the underlying writer is a StringWriter.
        /// </summary>
        public override string ToString()
        {
            return writer.ToString();
        }

        public void Dispose()
        {
            writer.Flush();
            writer.Dispose();
        }

        // Writes the comma that separates this property or value from the one before it, unless
        // it is the value of a property just started.
        private void BeginValue()
        {
            if (propertyStarted)
            {
                propertyStarted = false;
                return;
            }
            if (hasContent.Peek())
                writer.Write(',');
            else
            {
                hasContent.Pop();
                hasContent.Push(true);
            }
        }

        private void WriteString(string value)
        {
            writer.Write('"');
            writer.Write(EncodeString(value));
            writer.Write('"');
        }

        private void WriteObject(object value)
        {
            if (value == null)
            {
                writer.Write("null");
            }
            else if (value is string || value is char || value is Guid)
            {
                WriteString(value.ToString());
            }
            else if (value is bool)
            {
                writer.Write((bool)value ? "true" : "false");
            }
            else if (value is Enum)
            {
                WriteString(value.ToString());
            }
            else if (value is DateTime)
            {
                TimeSpan sinceEpoch = ((DateTime)value).ToUniversalTime() - Epoch;
                writer.Write(((long)Math.Round(sinceEpoch.TotalMilliseconds)).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is double)
            {
                writer.Write(((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is float)
            {
                writer.Write(((float)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is IConvertible)
            {
                // The other numbers: integers and decimal.
                writer.Write(((IConvertible)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IEnumerable<KeyValuePair<string, object>>)
            {
                // Dictionaries, such as raster function arguments, become objects.
                writer.Write('{');
                bool first = true;
                foreach (KeyValuePair<string, object> entry in (IEnumerable<KeyValuePair<string, object>>)value)
                {
                    if (!first)
                        writer.Write(',');
                    first = false;
                    WriteString(entry.Key);
                    writer.Write(':');
                    WriteObject(entry.Value);
                }
                writer.Write('}');
            }
            else if (value is IEnumerable)
            {
                writer.Write('[');
                bool first = true;
                foreach (object item in (IEnumerable)value)
                {
                    if (!first)
                        writer.Write(',');
                    first = false;
                    WriteObject(item);
                }
                writer.Write(']');
            }
            else
            {
                WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
