/*
 * Two assignable static delegates: Resolve maps a long id to ConnectionInfo; List returns
 * connection items.
 */
using System;
using System.Collections.Generic;
using DatabaseManager.Core;

namespace DatabaseManager.Bi
{
    public static class BiConnectionResolver
    {
        public static Func<long, ConnectionInfo> Resolve;

        public static Func<List<BiConnectionItem>> List;
    }
}
