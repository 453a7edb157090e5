using System;

namespace SchemaComparison.Engine
{
    /// <summary>Splits an optional port suffix off a server value.</summary>
    internal static class HostPort
    {
        /// <summary>Returns the host part of <paramref name="server"/>. When a numeric
        /// port suffix is present, it is written to <paramref name="port"/>; otherwise
        /// <paramref name="port"/> is left unchanged.</summary>
        public static string Split(string server, ref int port)
        {
            string s = (server ?? "").Trim();
            if (s.Length == 0) return s;
            // IPv6 literal: [::1] or [::1]:5480 - only the :<digits> directly after the
            // closing bracket counts as a port, never the host's own internal colons.
            int bracket = s.LastIndexOf("]:", StringComparison.Ordinal);
            // Example: "[::1]:5480" gives host "[::1]" and port 5480. "[::1]:abc" still gives
            // "[::1]" and leaves port unchanged.
            if (bracket >= 0)
            {
                int pBracket;
                if (int.TryParse(s.Substring(bracket + 2), out pBracket))
                {
                    port = pBracket;
                }
                return s.Substring(0, bracket + 1);
            }
            int colon = s.IndexOf(':');
            // Only a single colon is treated as a port separator, so a bare IPv6 address like
            // "::1" is returned whole.
            if (colon >= 0 && colon == s.LastIndexOf(':'))
            {
                int p;
                // The port is not range-checked. When parsing fails, for example "db01:" or
                // "db01:x", the string is returned whole with the colon.
                if (int.TryParse(s.Substring(colon + 1), out p))
                {
                    port = p;
                    return s.Substring(0, colon);
                }
            }
            return s;
        }
    }
}
