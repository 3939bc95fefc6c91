// Stand-in for the Jet OLE DB provider (System.Data.OleDb), compiled into Mellavex.Desktop off Windows only:
// Mono's OleDb throws NotImplementedException and there is no Jet there. Only the members the layer calls,
// handing the work to SQLite through Mono.Data.Sqlite and behaving as Jet does where callers rely on it:
// "?" binds by position, SELECT TOP n gives at most n rows, integers come back as Int32, Data Source names
// an existing file (a missing one is an error), Mode=Read opens it read-only.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb {
 public enum OleDbType { Integer = 3 }

 public class OleDbConnectionStringBuilder : DbConnectionStringBuilder { public OleDbConnectionStringBuilder(string text) { ConnectionString = text; } }

 public class OleDbConnection : DbConnection {
  SqliteConnection inner;
  public OleDbConnection(string text) { ConnectionString = text; }
  public override string ConnectionString { get; set; }
  public override string Database { get { return ""; } }
  public override string DataSource { get { object value; return new OleDbConnectionStringBuilder(ConnectionString).TryGetValue("Data Source", out value) ? Convert.ToString(value) : ""; } }
  public override string ServerVersion { get { return Inner.ServerVersion; } }
  public override ConnectionState State { get { return inner == null ? ConnectionState.Closed : inner.State; } }
  internal SqliteConnection Inner { get { if (inner == null) throw new InvalidOperationException("The connection is not open."); return inner; } }
  public override void Open() {
   object mode; var read = new OleDbConnectionStringBuilder(ConnectionString).TryGetValue("Mode", out mode) && Regex.IsMatch(Convert.ToString(mode), @"\bRead\b", RegexOptions.IgnoreCase);
   var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DataSource, FailIfMissing = true, ReadOnly = read }.ConnectionString);
   try { connection.Open(); } catch { connection.Dispose(); throw; }
   inner = connection;
  }
  public override void Close() { if (inner != null) inner.Dispose(); inner = null; }
  public override void ChangeDatabase(string name) { throw new NotSupportedException(); }
  public new OleDbTransaction BeginTransaction() { return new OleDbTransaction(this, Inner.BeginTransaction()); }
  protected override DbTransaction BeginDbTransaction(IsolationLevel level) { return BeginTransaction(); }
  public new OleDbCommand CreateCommand() { return new OleDbCommand(null, this); }
  protected override DbCommand CreateDbCommand() { return CreateCommand(); }
  protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }
 }

 public class OleDbTransaction : DbTransaction {
  readonly OleDbConnection connection; internal readonly SqliteTransaction Inner;
  internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner) { this.connection = connection; Inner = inner; }
  protected override DbConnection DbConnection { get { return connection; } }
  public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
  public override void Commit() { Inner.Commit(); }
  public override void Rollback() { Inner.Rollback(); }
  protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
 }

 public class OleDbParameter : DbParameter {
  public override DbType DbType { get; set; }
  public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
  public override bool IsNullable { get; set; }
  public override string ParameterName { get; set; }
  public override int Size { get; set; }
  public override string SourceColumn { get; set; }
  public override bool SourceColumnNullMapping { get; set; }
  public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
  public override object Value { get; set; }
  public override void ResetDbType() { DbType = DbType.Object; }
 }

 public class OleDbParameterCollection : DbParameterCollection {
  readonly List<DbParameter> list = new List<DbParameter>();
  IList Items { get { return list; } }
  /// <summary>
  /// The type argument is ignored and each parameter added this way is typed Int32, whatever
  /// OleDbType is passed; System.Data.OleDb gives the new parameter the type requested.
  /// </summary>
  public OleDbParameter Add(string name, OleDbType type) { var parameter = new OleDbParameter { ParameterName = name, DbType = DbType.Int32 }; list.Add(parameter); return parameter; }
  public OleDbParameter AddWithValue(string name, object value) { var parameter = new OleDbParameter { ParameterName = name, Value = value }; list.Add(parameter); return parameter; }
  public override int Count { get { return list.Count; } }
  public override object SyncRoot { get { return Items.SyncRoot; } }
  public override int Add(object value) { return Items.Add((OleDbParameter)value); }
  public override void AddRange(Array values) { foreach (var value in values) Add(value); }
  public override void Clear() { list.Clear(); }
  public override bool Contains(object value) { return Items.Contains(value); }
  public override bool Contains(string name) { return IndexOf(name) >= 0; }
  public override void CopyTo(Array array, int index) { Items.CopyTo(array, index); }
  public override IEnumerator GetEnumerator() { return list.GetEnumerator(); }
  protected override DbParameter GetParameter(int index) { return list[index]; }
  protected override DbParameter GetParameter(string name) { return list[IndexOf(name)]; }
  public override int IndexOf(object value) { return Items.IndexOf(value); }
  public override int IndexOf(string name) { return list.FindIndex(item => string.Equals(item.ParameterName, name, StringComparison.OrdinalIgnoreCase)); }
  public override void Insert(int index, object value) { list.Insert(index, (OleDbParameter)value); }
  public override void Remove(object value) { Items.Remove(value); }
  public override void RemoveAt(int index) { list.RemoveAt(index); }
  public override void RemoveAt(string name) { list.RemoveAt(IndexOf(name)); }
  protected override void SetParameter(int index, DbParameter value) { list[index] = (OleDbParameter)value; }
  protected override void SetParameter(string name, DbParameter value) { list[IndexOf(name)] = (OleDbParameter)value; }
 }

 public class OleDbCommand : DbCommand {
  OleDbConnection connection; OleDbTransaction transaction; readonly OleDbParameterCollection parameters = new OleDbParameterCollection();
  public OleDbCommand(string text, OleDbConnection connection) : this(text, connection, null) { }
  public OleDbCommand(string text, OleDbConnection connection, OleDbTransaction transaction) { CommandText = text; this.connection = connection; this.transaction = transaction; }
  public override string CommandText { get; set; }
  /// <summary>
  /// The timeout is stored but never handed to the SQLite command, which keeps its own;
  /// System.Data.OleDb applies it to the query.
  /// </summary>
  public override int CommandTimeout { get; set; } = 30;
  /// <summary>
  /// CommandType is stored but not read, so the text always runs as SQL; System.Data.OleDb also
  /// handles StoredProcedure and TableDirect.
  /// </summary>
  public override CommandType CommandType { get; set; } = CommandType.Text;
  public override bool DesignTimeVisible { get; set; }
  public override UpdateRowSource UpdatedRowSource { get; set; }
  public new OleDbParameterCollection Parameters { get { return parameters; } }
  protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
  protected override DbConnection DbConnection { get { return connection; } set { connection = (OleDbConnection)value; } }
  protected override DbTransaction DbTransaction { get { return transaction; } set { transaction = (OleDbTransaction)value; } }
  protected override DbParameter CreateDbParameter() { return new OleDbParameter(); }
  /// <summary>
  /// Cancel and Prepare do nothing in this stub; in System.Data.OleDb, Cancel tries to stop a
  /// running command and Prepare prepares it at the provider.
  /// </summary>
  public override void Cancel() { }
  public override void Prepare() { }
  public override int ExecuteNonQuery() { using (var command = Sqlite()) return command.ExecuteNonQuery(); }
  public override object ExecuteScalar() { var table = Table(); return table.Rows.Count == 0 ? null : table.Rows[0][0]; }
  /// <summary>
  /// The behavior flags are ignored, so CommandBehavior.CloseConnection leaves the connection open
  /// when the reader closes, unlike System.Data.OleDb. The reader walks a table already read in
  /// full.
  /// </summary>
  protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Table().CreateDataReader(); }
  /// <summary>Each "?" outside a quoted literal becomes @p0, @p1… bound to the parameters in order; SELECT TOP n becomes LIMIT n.</summary>
  SqliteCommand Sqlite() {
   int next = 0;
   var text = Regex.Replace(CommandText, @"'(?:[^']|'')*'|""(?:[^""]|"""")*""|\?", match => match.Value == "?" ? "@p" + next++ : match.Value);
   // Only a statement that begins with SELECT TOP n is rewritten. A TOP inside a subquery, or TOP
   // n PERCENT, reaches SQLite unchanged, and SQLite does not accept TOP, where Jet does.
   text = Regex.Replace(text, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
   var command = new SqliteCommand(text, connection.Inner, transaction == null ? null : transaction.Inner);
   for (int i = 0; i < parameters.Count; i++) command.Parameters.AddWithValue("@p" + i, parameters[i].Value ?? DBNull.Value);
   return command;
  }
  /// <summary>The whole result; SQLite's Int64 columns are typed Int32, as Jet's Long, and the rows convert to them.</summary>
  DataTable Table() {
   var table = new DataTable();
   using (var command = Sqlite()) using (var reader = command.ExecuteReader()) {
    for (int i = 0; i < reader.FieldCount; i++) { var type = reader.GetFieldType(i); table.Columns.Add(reader.GetName(i), type == typeof(long) ? typeof(int) : type); }
    var values = new object[reader.FieldCount];
    while (reader.Read()) { reader.GetValues(values); table.Rows.Add(values); }
   }
   return table;
  }
 }

 public class OleDbDataAdapter : DbDataAdapter { public OleDbDataAdapter(OleDbCommand command) { SelectCommand = command; } }
}
