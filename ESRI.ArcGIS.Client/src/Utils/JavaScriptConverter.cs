/*
 * Defines the contract for custom JavaScriptSerializer converters: building an object of a given
 * type from a member dictionary, the reverse, and listing supported types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ESRI.ArcGIS.Client.Utils
{
    internal abstract class JavaScriptConverter
    {
        public abstract object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer);

        public abstract IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer);

        public abstract IEnumerable<Type> SupportedTypes { get; }
    }
}
