/*
 * Generates SQLite-specific SQL for the shared SQL base: table creation from a type's key and
 * non-key members, LIMIT/OFFSET clauses, trimming a table to a row count, insert-or-ignore and
 * reading the last autoincrement value. The constructors differ only in the connection handed to
 * the base, and SQLiteInMemory points it at SQLite's in-memory database.
 */
using System.Linq;
using System.IO;
using Microsoft.Data.Sqlite;

namespace zaldarel
{
    public class SQLite : SQL
    {
        public SQLite() : base((System.Data.IDbConnection)null) { }
        /// <summary>
        /// Path of the database file
        /// </summary>
        public SQLite(string path) : base(new SqliteConnection("Data Source = " + path)) { }

        public SQLite(System.Data.IDbConnection connection) : base(connection) { }

        /// <summary>
        /// Every column is declared NOT NULL. A lone AutoIncrement key is declared inline, since
        /// SQLite accepts AUTOINCREMENT only on an inline INTEGER PRIMARY KEY. Otherwise the keys
        /// go into a table-level clause, e.g. keys A, B and member C give "...(A t NOT NULL, B t
        /// NOT NULL, C t NOT NULL, primary key (A, B));". At least one key member is needed,
        /// because key[0] is read in both branches.
        /// </summary>
        protected override void TryCreateTable<T>(Table<T> t)
        {
            var key = Table<T>.PrimaryKey;
            var nonKey = Table<T>.NonPrimaryKey;
            string command = "CREATE TABLE IF NOT EXISTS " + Table<T>.Name + "(";
            if (key.Length == 1 && Reflection.DeclaringAttribute<AutoIncrement>(key[0]) != null)
            {
                command += Reflection.DeclaringName(key[0]) + " " + Reflection.DeclaringType(key[0]).ToSQLiteType() + " primary key AUTOINCREMENT";
                foreach (var i in nonKey)
                    command += ", " + Reflection.DeclaringName(i) + " " + Reflection.DeclaringType(i).ToSQLiteType() + " NOT NULL";
                ExecuteNonQuery(command + ");");
            }
            else
            {
                foreach (var i in key)
                {
                    if (Reflection.DeclaringAttribute<AutoIncrement>(i) != null)
                        throw new o0AutoIncrementException("SQLite does not support multi-key AutoIncrement");
                    command += Reflection.DeclaringName(i) + " " + Reflection.DeclaringType(i).ToSQLiteType() + " NOT NULL, ";
                }
                foreach (var i in nonKey)
                    command += Reflection.DeclaringName(i) + " " + Reflection.DeclaringType(i).ToSQLiteType() + " NOT NULL, ";
                command += "primary key (" + Reflection.DeclaringName(key[0]);
                for (int i = 1; i < key.Length; i++)
                    command += ", " + Reflection.DeclaringName(key[i]);
                ExecuteNonQuery(command + "));");
            }
        }

        public void EnableForeignKeys() => ExecuteNonQuery("PRAGMA foreign_keys = ON;");

        protected override void CommandAddLimit(ref string Command, long Limit)
            => Command += " LIMIT " + Limit.ToString();

        /// <summary>
        /// SQLite needs a LIMIT before OFFSET, and a LIMIT of -1 means no limit, so this skips
        /// Offset rows and returns the rest.
        /// </summary>
        protected override void CommandAddOffset(ref string Command, long Offset)
            => Command += " LIMIT -1 OFFSET " + Offset.ToString();

        /// <summary>
        /// In SQLite's comma form the first number is the offset, e.g. offset 10, limit 5 gives
        /// "LIMIT 10,5".
        /// </summary>
        protected override void CommandAddLimit(ref string Command, long Offset, long Limit)
            => Command += " LIMIT " + Offset.ToString() + "," + Limit.ToString();

        /// <summary>
        /// Deletes only while the table holds more than count rows, and spares rows whose
        /// orderByParam value is among the first |count| after ordering by it. The sign of count
        /// reaches Sort as count &lt; 0, while the limit uses its absolute value.
        /// </summary>
        protected override Table<T>.CommandExecuteNonQuery DeleteMoreThan<T>(Table<T>.CommandDelete CommandDelete, string orderByParam, int count)
            => CommandDelete.Where(Param<T>(CommandDelete.Table.Select.CommandQueryCount()).MoreThan(count)
                .And.Param(orderByParam).NotIn((Table<T>.CommandQuery)CommandDelete.Table.Select.OrderBy(orderByParam).Sort(count < 0).Limit(System.Math.Abs(count)).CommandQuery(orderByParam)));

        /// <summary>
        /// INSERT OR IGNORE makes SQLite skip a row that would break a constraint instead of
        /// failing the statement. The result of the &gt;= expression is discarded, and the same
        /// command object is wrapped for execution.
        /// </summary>
        protected override Table<T>.CommandExecuteNonQuery InsertIfNotExist<T>(Table<T>.Command CommandInsert)
        {
            // https://www.sqlite.org/lang_conflict.html
            _ = (CommandSlice)CommandInsert >= new CommandSlice("INSERT OR IGNORE", (System.Collections.Generic.List<object>)null);
            return new Table<T>.CommandExecuteNonQuery(CommandInsert);
        }
        // https://www.sqlite.org/c3ref/last_insert_rowid.html
        protected override string CommandLastAutoIncrementValue<T>(Table<T> table) => "select last_insert_rowid() from " + Table<T>.Name;
    }

    public class SQLiteInMemory : SQLite
    {
        /// <summary>
        /// ":memory:" gives a database that lives only inside this connection.
        /// </summary>
        public SQLiteInMemory() : base(":memory:") { }
    }
}
