// Stand-in, not the Oracle client: the members of Oracle.ManagedDataAccess.Client that 004's
// collectors call (OracleWaitCollector, OracleQueryStatsCollector, PlanCaptureCollector), so the
// net48 job runner builds and runs without ODP.NET. No Oracle server can be reached from here:
// Open() throws OracleException (ORA-12541) as the real client does when nothing listens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Only Varchar2 is defined here, while ODP.NET's OracleDbType names every Oracle data type.
    /// </summary>
    public enum OracleDbType { Varchar2 = 126 }

    public sealed class OracleException : DbException
    {
        public OracleException(int number, string message) : base(message) { Number = number; }
        public int Number { get; }
    }

    /// <summary>
    /// This class implements only IDisposable, while ODP.NET's OracleConnection derives from
    /// DbConnection. State never becomes Open here, because Open always throws.
    /// </summary>
    public sealed class OracleConnection : IDisposable
    {
        public OracleConnection(string connectionString) { ConnectionString = connectionString ?? ""; }
        public string ConnectionString { get; }
        public ConnectionState State { get; private set; }

        public void Open()
        {
            string dataSource = "";
            foreach (string part in ConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    dataSource = part.Substring(eq + 1).Trim();
            }
            throw new OracleException(12541, "ORA-12541: Cannot connect. No listener at " + dataSource +
                " (Oracle client stand-in: no Oracle server on this machine).");
        }

        public void Close() { State = ConnectionState.Closed; }
        public void Dispose() { Close(); }
    }

    public sealed class OracleParameter
    {
        public OracleParameter(string name, object value) { ParameterName = name; Value = value; }
        public OracleParameter(string name, OracleDbType type, int size) { ParameterName = name; OracleDbType = type; Size = size; }
        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
    }

    public sealed class OracleParameterCollection
    {
        private readonly List<OracleParameter> _items = new List<OracleParameter>();
        /// <summary>
        /// Parameters are only kept and counted here. Since no command runs, none is ever bound or
        /// sent to a server.
        /// </summary>
        public OracleParameter Add(OracleParameter p) { _items.Add(p); return p; }
        public OracleParameter Add(string name, object value) { return Add(new OracleParameter(name, value)); }
        public int Count { get { return _items.Count; } }
    }

    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }
        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public int CommandTimeout { get; set; }
        public bool BindByName { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        // A command only runs on an open connection, and Open() never succeeds here.
        private Exception NotOpen() { return new InvalidOperationException("Connection must be open for this operation"); }
        public int ExecuteNonQuery() { throw NotOpen(); }
        public object ExecuteScalar() { throw NotOpen(); }
        public OracleDataReader ExecuteReader() { throw NotOpen(); }
        public void Dispose() { }
    }

    /// <summary>Rows of a result; never produced by this stand-in (no command runs).</summary>
    public sealed class OracleDataReader : IDataRecord, IDisposable
    {
        private OracleDataReader() { }
        private static Exception NoData() { return new InvalidOperationException("No data exists for the row/column."); }
        /// <summary>
        /// Read always returns false and FieldCount is 0, while every indexer and getter throws. A
        /// reader here would therefore show no rows at all, unlike ODP.NET's reader over a real
        /// result.
        /// </summary>
        public bool Read() { return false; }
        public void Dispose() { }
        public int FieldCount { get { return 0; } }
        public object this[int i] { get { throw NoData(); } }
        public object this[string name] { get { throw NoData(); } }
        public bool GetBoolean(int i) { throw NoData(); }
        public byte GetByte(int i) { throw NoData(); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { throw NoData(); }
        public char GetChar(int i) { throw NoData(); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { throw NoData(); }
        public IDataReader GetData(int i) { throw NoData(); }
        public string GetDataTypeName(int i) { throw NoData(); }
        public DateTime GetDateTime(int i) { throw NoData(); }
        public decimal GetDecimal(int i) { throw NoData(); }
        public double GetDouble(int i) { throw NoData(); }
        public Type GetFieldType(int i) { throw NoData(); }
        public float GetFloat(int i) { throw NoData(); }
        public Guid GetGuid(int i) { throw NoData(); }
        public short GetInt16(int i) { throw NoData(); }
        public int GetInt32(int i) { throw NoData(); }
        public long GetInt64(int i) { throw NoData(); }
        public string GetName(int i) { throw NoData(); }
        public int GetOrdinal(string name) { throw NoData(); }
        public string GetString(int i) { throw NoData(); }
        public object GetValue(int i) { throw NoData(); }
        public int GetValues(object[] values) { throw NoData(); }
        public bool IsDBNull(int i) { throw NoData(); }
    }
}
