/*
 * Reads a field or calls a method by name on an object's runtime type, whether instance or static,
 * public or private.
 */
using System.Reflection;

namespace ESRI.ArcGIS.Mapping.Tests
{
    /// <summary>Reaches the designer's private controls and the classes' private members, as a user's clicks would.</summary>
    static class Reflect
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, Any).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            try
            {
                return owner.GetType().GetMethod(name, Any).Invoke(owner, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the called method's own exception, so tests can assert on its type
                // instead of on TargetInvocationException.
                throw e.InnerException;
            }
        }
    }
}
