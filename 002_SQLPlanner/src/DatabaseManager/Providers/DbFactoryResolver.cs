using System;
using System.Data.Common;
using System.Reflection;

namespace DatabaseManager.Providers
{
    /// <summary>
    /// Finds a driver's DbProviderFactory at run time, so a program carries only the drivers it
    /// needs: first by type name (the factory's static Instance), then by the invariant name
    /// registered with DbProviderFactories.
    /// </summary>
    public static class DbFactoryResolver
    {
        public static DbProviderFactory Get(string invariantName, string assemblyQualifiedFactoryType)
        {
            Type t = null;
            // A missing assembly gives null; a load failure that still throws is treated the same.
            try { t = Type.GetType(assemblyQualifiedFactoryType, false); } catch { }
            FieldInfo f = t?.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
            if (f?.GetValue(null) is DbProviderFactory factory) return factory;
            try { return DbProviderFactories.GetFactory(invariantName); }
            catch (ArgumentException)
            {
                throw new InvalidOperationException("Database driver not found: " + assemblyQualifiedFactoryType + " (" + invariantName + ").");
            }
        }
    }
}
