// Stand-in for the CMS data layer (EPiServer.Data): a command executor over one SQLite database
// file, which also rewrites the few SQL Server forms the library's SQL uses.
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data
{
    public interface IDatabaseExecutor
    {
        T Execute<T>(Func<T> action);
        void ExecuteTransaction(Action action);
        T ExecuteTransaction<T>(Func<T> action);
        DbCommand CreateCommand();
    }

    /// <summary>
    /// Opens one connection per outermost call; commands created inside the call share it and, for
    /// ExecuteTransaction, its transaction, which commits when the callback returns.
    /// </summary>
    public sealed class SqliteDatabaseExecutor : IDatabaseExecutor
    {
        private readonly string _connectionString;
        private readonly AsyncLocal<(SqliteConnection Connection, SqliteTransaction? Transaction)?> _current = new();

        public SqliteDatabaseExecutor(string connectionString) => _connectionString = connectionString;

        public T Execute<T>(Func<T> action) => Run(action, transaction: false);

        public void ExecuteTransaction(Action action) => Run(() => { action(); return 0; }, transaction: true);

        public T ExecuteTransaction<T>(Func<T> action) => Run(action, transaction: true);

        public DbCommand CreateCommand()
        {
            var (connection, transaction) = _current.Value
                ?? throw new InvalidOperationException("CreateCommand must be called inside Execute or ExecuteTransaction.");
            return new SqlServerDialectCommand { Connection = connection, Transaction = transaction };
        }

        private T Run<T>(Func<T> action, bool transaction)
        {
            if (_current.Value is not null)
                return action();

            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var tx = transaction ? connection.BeginTransaction() : null;
            _current.Value = (connection, tx);
            try
            {
                var result = action();
                tx?.Commit();
                return result;
            }
            finally
            {
                _current.Value = null;
            }
        }
    }

    /// <summary>
    /// Rewrites SQL Server forms into SQLite ones as the text is set: DELETE ... OUTPUT DELETED.x
    /// becomes DELETE ... RETURNING x, OFFSET/FETCH becomes LIMIT/OFFSET,
    /// IF OBJECT_ID(...) IS NULL CREATE TABLE becomes CREATE TABLE IF NOT EXISTS, and LIKE @x takes
    /// the value's [_], [%] and [[] escapes as \_, \% and [ with '\' as its escape character.
    /// </summary>
    internal sealed class SqlServerDialectCommand : SqliteCommand
    {
        private static readonly Regex DeleteOutput = new(@"DELETE FROM (\w+)\s+OUTPUT\s+(.+?)\s+WHERE\s+(.+)$", RegexOptions.Singleline);
        private static readonly Regex OffsetFetch = new(@"OFFSET (@\w+) ROWS FETCH NEXT (@\w+) ROWS ONLY");
        private static readonly Regex CreateIfMissing = new(@"IF OBJECT_ID\(N'(?:dbo\.)?\w+', N'U'\) IS NULL\s+CREATE TABLE (?:dbo\.)?");
        private static readonly Regex LikeParameter = new(@"LIKE (@\w+)");

        [AllowNull]
        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Translate(value ?? "");
        }

        internal static string Translate(string sql)
        {
            sql = DeleteOutput.Replace(sql, m =>
                $"DELETE FROM {m.Groups[1].Value} WHERE {m.Groups[3].Value.TrimEnd()} RETURNING {m.Groups[2].Value.Replace("DELETED.", "")}");
            sql = OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
            sql = CreateIfMissing.Replace(sql, "CREATE TABLE IF NOT EXISTS ");
            sql = LikeParameter.Replace(sql, @"LIKE replace(replace(replace(replace($1, '\', '\\'), '[_]', '\_'), '[%]', '\%'), '[[]', '[') ESCAPE '\'");
            return sql.Replace("(MAX)", "");
        }
    }
}

namespace EPiServer.Data.SchemaUpdates
{
    /// <summary>Brings the database schema up to date; the stand-in host runs every one at start.</summary>
    public interface ISchemaUpdater
    {
        void Update();
    }
}
