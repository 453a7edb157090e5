using System;
using System.Reflection;

namespace SQLTaskRunConsoleApp.Tests
{
    /// <summary>Calls a private static rule of a product class (the collectors keep their rules private).</summary>
    internal static class Hidden
    {
        public static T Call<T>(Type type, string method, params object[] args)
        {
            MethodInfo m = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (m == null) throw new MissingMethodException(type.Name, method);
            try { return (T)m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}
