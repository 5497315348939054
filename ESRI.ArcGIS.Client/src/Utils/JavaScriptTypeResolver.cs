/*
 * Abstract two-way mapping between type id strings and Type objects.
 */
using System;

namespace ESRI.ArcGIS.Client.Utils
{
    internal abstract class JavaScriptTypeResolver
    {
        public abstract Type ResolveType(string id);
        public abstract string ResolveTypeId(Type type);
    }
}
