using System;

namespace ESRI.ArcGIS.Client.Utils
{
    /// <summary>
    /// Class for resolving .NET CLR type names used during JSON serialization and deserialization
    /// </summary>
    internal class SimpleTypeResolver : JavaScriptTypeResolver
    {
        /// <summary>
        /// Resoles a JSON type id into a .NET type
        /// </summary>
        /// <param name="id">The JSON type identifier</param>
        /// <returns>The .NET type</returns>
        public override Type ResolveType(string id)
        {
            // Type.GetType returns null for an unknown name rather than throwing. A name without
            // an assembly resolves only in the calling assembly or mscorlib.
            return Type.GetType(id);
        }

        /// <summary>
        /// Resolves a .NET type into a JSON type identifier
        /// </summary>
        /// <param name="type">The .NET type</param>
        /// <returns>The JSON type identifier</returns>
        public override string ResolveTypeId(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            // The assembly-qualified name lets ResolveType find the type again, even outside this
            // assembly.
            return type.AssemblyQualifiedName;
        }
    }
}
