using System;
using System.Data.Common;
using System.Reflection;

namespace SchemaComparison.Engine
{
    /// <summary>Loads ADO.NET provider factories by reflection, so an optional driver
    /// assembly is only needed at runtime when a connection actually uses it.</summary>
    internal static class DbFactoryLoader
    {
        /// <summary>Try the named driver assemblies in order; on first success return the
        /// factory type’s static <c>Instance</c> field or property.</summary>
        public static DbProviderFactory Load(string[] assemblyNames, string factoryTypeName, string friendlyName)
        {
            return Load(assemblyNames, new string[] { factoryTypeName }, friendlyName);
        }

        public static DbProviderFactory Load(string[] assemblyNames, string[] factoryTypeNames, string friendlyName)
        {
            // Only the most recent failure reaches the final message. Earlier assembly or type
            // errors are overwritten.
            Exception lastImplLoadError = null;
            foreach (string asm in assemblyNames)
            {
                Assembly a;
                try
                {
                    // A missing or unloadable assembly is recorded and skipped, so a later name in
                    // the list can still succeed.
                    a = Assembly.Load(asm);
                }
                catch (Exception ex)
                {
                    lastImplLoadError = ex;
                    continue;
                }
                // Try each candidate factory type name within this assembly before moving
                // on to the next assembly.
                foreach (string factory in factoryTypeNames)
                {
                    try
                    {
                        // With throwOnError false a missing type yields null and the next
                        // candidate is tried.
                        Type t = a.GetType(factory, throwOnError: false);
                        // A type with neither a public static Instance field nor property falls
                        // through silently, with no error recorded.
                        if (t == null) continue;
                        // A field named Instance wins over a property of the same name.
                        FieldInfo field = t.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (field != null)
                        {
                            // A failed cast is caught below and recorded as the last error.
                            return (DbProviderFactory)field.GetValue(null);
                        }
                        PropertyInfo prop = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        if (prop != null)
                        {
                            return (DbProviderFactory)prop.GetValue(null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        lastImplLoadError = ex;
                    }
                }
            }
            // Thrown only after every assembly and type pair fails. The message adds the last
            // error's text when one was seen.
            throw new InvalidOperationException(
                "The " + friendlyName + " driver could not be loaded. Add the relevant NuGet package to the web project so its assembly is available at runtime." +
                (lastImplLoadError != null ? " (" + lastImplLoadError.Message + ")" : ""));
        }
    }
}
