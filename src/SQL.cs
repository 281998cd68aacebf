/*
 * Builds parameterised SQL statements through a chain of small builder objects, runs them on an
 * ADO.NET connection and maps result rows back onto instances of T by reflection. Table<T> reads
 * the members of T once per type (primary keys, other members, the single AutoIncrement member)
 * and starts each statement. Every builder call appends SQL text plus "?" markers and their values
 * to a CommandSlice, then returns a new wrapper type that offers only the next steps of the
 * grammar. Wrappers copy the text but share one parameter list, so values stay in marker order
 * along the whole chain. At execution CreateCommand renames the markers to @p0, @p1, ... and binds
 * the collected values in that order, while derived classes supply the dialect pieces: table
 * creation, LIMIT/OFFSET, insert-if-missing, trimming deletes and the last auto-increment query.
 */
#define DEBUG
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Runtime.Serialization;

using IDbConnection = System.Data.IDbConnection;
using IDbCommand = System.Data.IDbCommand;
using IDbDataParameter = System.Data.IDbDataParameter;
using IDataReader = System.Data.IDataReader;
using ConnectionState = System.Data.ConnectionState;

using AttributeTargets = System.AttributeTargets;

using System.Diagnostics;

namespace zaldarel
{
    /// <summary>
    /// this class does not support member of Type 
    /// </summary>
    public abstract class SQL
    {
        /// <summary>
        /// Only decides whether exceptions caught in this file are written to the debug output;
        /// those writes are compiled in because DEBUG is defined at the top of the file.
        /// </summary>
        public static readonly bool Debug = true;

        /// <summary>
        /// A reader value (long, double, string, byte[] or DBNull) as the member's type: DBNull
        /// or null gives null or the type's default; an enum goes through Enum.ToObject; other
        /// convertible values through Convert.ChangeType with the invariant culture.
        /// </summary>
        public static object ToMemberType(object value, Type type)
        {
            // Null and DBNull both map to the type's default: an int member gets 0, a string
            // member null, and an int? member null, because a default Nullable boxes to null.
            if (value == null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // A value already of the member's type, such as a long read for a long member, is
            // returned as is without conversion.
            if (type.IsInstanceOfType(value)) return value;
            // Nullable targets are converted to their underlying type, so a long read for an int?
            // member becomes an int.
            var t = Nullable.GetUnderlyingType(type) ?? type;
            // Enum.ToObject builds the enum from an integral reader value: a long 2 becomes the
            // enum value whose underlying number is 2.
            if (t.IsEnum) return Enum.ToObject(t, value);
            // Covers narrowing and parsing, e.g. long 5 to int or the string "12" to int; an
            // out-of-range or unparsable value makes Convert.ChangeType throw, which callers
            // either catch or pass on.
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
                return Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
            // Anything else, such as a byte[], which is not IConvertible, is returned unchanged
            // and the caller's assignment decides whether it fits.
            return value;
        }

        #region Attributes
        /// <summary>
        /// use attribute.PrimaryKey to distinct primary key instead of first ID field
        /// </summary>
        public class PrimaryKey : Attribute { }
        /// <summary>
        /// ID member will AutoIncrement value on insert
        /// </summary>
        public class AutoIncrement : Attribute { }

        /// <summary>
        /// Thrown when T marks more than one member as AutoIncrement and when the last
        /// auto-increment value is requested for a table that has none.
        /// </summary>
        [System.Serializable]
        public class o0AutoIncrementException : System.Exception
        {
            public o0AutoIncrementException() { }
            public o0AutoIncrementException(string message) : base(message) { }
            public o0AutoIncrementException(string message, System.Exception inner) : base(message, inner) { }
        }
        #endregion

        #region Connection
        /// <summary>
        /// Shared by every command built from this instance; most execute methods also lock on this
        /// object, so those commands run on it one at a time.
        /// </summary>
        public IDbConnection Connection;
        /// <summary>
        /// Set only when a connection is given and used only as a factory in CreateParameter, so
        /// parameter creation needs an instance built with a connection.
        /// </summary>
        protected IDbCommand command;
        #endregion

        /// <summary>
        /// Called from the Table&lt;T&gt; constructor whenever a connection exists, so each
        /// GetTable call reaches it.
        /// </summary>
        protected abstract void TryCreateTable<T>(Table<T> t);

        /// <summary>
        /// Dialect hooks that edit a finished SELECT text in place; the limit and offset select
        /// builders call them after the SELECT prefix is added. The three-argument form takes the
        /// offset before the limit.
        /// </summary>
        protected abstract void CommandAddLimit(ref string Command, long Limit);
        protected abstract void CommandAddOffset(ref string Command, long Offset);
        protected abstract void CommandAddLimit(ref string Command, long Offset, long Limit);

        /// <summary>
        /// Receives the DELETE text built so far and returns the statement that
        /// CommandDelete.MoreThan hands back to its caller.
        /// </summary>
        protected abstract Table<T>.CommandExecuteNonQuery DeleteMoreThan<T>(Table<T>.CommandDelete CommandDelete, string orderByParam, int count);

        /// <summary>
        /// Receives " INTO Name(columns) VALUES(?,...)" with its values but no leading verb, and
        /// returns the complete statement; the values must stay in marker order.
        /// </summary>
        protected abstract Table<T>.CommandExecuteNonQuery InsertIfNotExist<T>(Table<T>.Command CommandInsert);

        /// <summary>
        /// Returns SQL text that ExecuteLastAutoIncrementValue appends after a ";" to the
        /// statements it follows; the scalar that text yields becomes that method's result.
        /// </summary>
        protected abstract string CommandLastAutoIncrementValue<T>(Table<T> table);

        /// <summary>
        /// A null connection gives an instance with no Connection and no command; tables built on
        /// it then skip table creation too.
        /// </summary>
        public SQL(System.Data.IDbConnection connection = null)
        {
            Connection = connection;

            if (Connection == null)
                return;

            // A failure to open does not stop construction: it goes to debug output and the
            // command is still created, so IsOpen reports the actual state.
            try
            {
                Connection.Open();
            }
            catch (System.Exception e)
            {
                if (Debug)
                    System.Diagnostics.Debug.WriteLine(e);
            }
            command = Connection.CreateCommand();

            // GetCurrentMethod here is the SQL constructor itself, so the message names
            // zaldarel.SQL even when a derived class is built.
            if (Debug)
                System.Diagnostics.Debug.WriteLine(MethodBase.GetCurrentMethod().DeclaringType.FullName + " Opened");
        }

        /// <summary>
        /// Requires a non-null Connection.
        /// </summary>
        public virtual bool IsOpen()
        {
            return Connection.State == ConnectionState.Open;
        }

        public IDbCommand CreateCommand(Command Command)
        {
            // The stored slice is rebuilt from its JSON before its markers are renamed and its
            // values bound.
            return CreateCommand(Command.CommandSlice);
        }
        public IDbCommand CreateCommand(CommandSlice Command)
        {
            // A new command on each call; the caller owns and disposes it.
            IDbCommand dbCommand = Connection.CreateCommand();
            // Parameters are named by their position in the slice's list and NameMarkers numbers
            // the "?" markers in the same order, so the n-th marker binds the n-th value: "a=? AND
            // b=?" with values 1 and 2 becomes "a=@p0 AND b=@p1" with @p0=1 and @p1=2. Each
            // builder adds exactly one value per marker to keep this pairing.
            int n = 0;
            foreach (var p in Command.GetParameters())
                dbCommand.Parameters.Add(CreateParameter(p, "@p" + n++));

            dbCommand.CommandText = NameMarkers(Command.ToString());
            return dbCommand;
        }
        /// <summary>
        /// The builders write positional "?" markers; each one outside quoted text becomes @p0,
        /// @p1, ... in order, across all statements of the text, matching the parameter names.
        /// </summary>
        static string NameMarkers(string text)
        {
            // Extra capacity because each one-character marker grows to at least three characters.
            var sb = new System.Text.StringBuilder(text.Length + 16);
            // Holds the quote character of the literal being copied, or '\0' outside any literal.
            char quote = '\0';
            int n = 0;
            foreach (var c in text)
            {
                // Inside a literal everything is copied until the same quote character appears, so
                // 'a?b' keeps its question mark; a doubled quote as in 'it''s' closes and reopens
                // at once and is copied intact.
                if (quote != '\0') { if (c == quote) quote = '\0'; sb.Append(c); }
                else if (c == '\'' || c == '"') { quote = c; sb.Append(c); }
                else if (c == '?') sb.Append("@p").Append(n++);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The name matches the marker that CreateCommand writes for the parameter's position; a
        /// null value is bound as DBNull.
        /// </summary>
        public IDbDataParameter CreateParameter(object value, string name = null)
        {
            // The field command serves only as a factory; the parameter is added to whichever
            // command the caller is building.
            var dbp = command.CreateParameter();
            // ADO.NET expects DBNull.Value rather than null for a SQL NULL.
            dbp.Value = value ?? DBNull.Value;
            dbp.ParameterName = name;
            return dbp;
        }

        //this method is sql handling
        public void ExecuteNonQuery(string Command)
        {
            // Raw text only: no parameters are bound and markers are not renamed here. A null text
            // does nothing.
            if (Command == null)
                return;

            var command = Connection.CreateCommand();
            command.CommandText = Command;

            // Locks on the connection so this statement does not overlap another locked command on
            // it.
            lock (Connection)
            {
                command.ExecuteNonQuery();
            }

            command.Dispose();
        }

        //this method is sql handling
        public object ExecuteScalar(string Command)
        {
            // A null text returns null without touching the connection.
            if (Command == null)
                return null;

            var command = Connection.CreateCommand();
            command.CommandText = Command;

            object Result;
            lock (Connection)
            {
                Result = command.ExecuteScalar();
            }

            command.Dispose();
            return Result;
        }
        //this method is sql handling
        public T ExecuteScalar<T>(string Command)
        {
            if (Command == null)
                return default(T);

            var command = Connection.CreateCommand();
            command.CommandText = Command;

            T Result;
            lock (Connection)
            {
                // The cast unboxes, so T must be exactly the type the provider returns: a long
                // result read as int throws InvalidCastException, and a null result throws when T
                // is a value type.
                Result = (T)command.ExecuteScalar();
            }

            command.Dispose();
            return Result;
        }
        //this method is sql handling
        public IDataReader ExecuteReader(string Command)
        {
            if (Command == null)
                return null;

            var command = Connection.CreateCommand();
            command.CommandText = Command;
            // No lock is taken and the command is not disposed here; the caller owns the returned
            // open reader.
            return command.ExecuteReader();
        }

        /// <summary>
        /// Close and Dispose do the same work; the Connection field still refers to the disposed
        /// connection afterwards.
        /// </summary>
        public void Close()
        {
            lock (Connection)
            {
                Connection.Close();
                Connection.Dispose();
            }
        }

        public void Dispose()
        {
            lock (Connection)
            {
                Connection.Close();
                Connection.Dispose();
            }
        }

        public Table<T> GetTable<T>()
        {
            // Each call builds a new Table, which asks the dialect to create the table when there
            // is a connection.
            return new Table<T>(this);
        }

        #region Commands
        /// <summary>
        /// Storable form of a statement: ID is marked as primary key and AutoIncrement, so this
        /// class can itself be the row type of a Table&lt;Command&gt;, and the slice is held as a
        /// JSON string.
        /// </summary>
        public class Command
        {
            [PrimaryKey, AutoIncrement, Serialize]
            public long ID;

            private string commandSlice;
            [Serialize]
            public CommandSlice CommandSlice
            {
                // Only the JSON string is kept, so the getter rebuilds a CommandSlice from it on
                // each read.
                get { return Json.FromJson<CommandSlice>(commandSlice); }
                set
                {
                    // Values of derived builder types are first copied into a plain CommandSlice,
                    // so the JSON holds the same type the getter reads back.
                    if (value.GetType() == typeof(CommandSlice))
                        commandSlice = Json.ToJson(value);
                    else
                        commandSlice = Json.ToJson(new CommandSlice(value));
                }
            }

            public Command() { }
            public Command(CommandSlice CommandSlice)
            {
                // 0 leaves the AutoIncrement ID unset, so Insert omits it and the database assigns
                // one.
                ID = 0;
                this.CommandSlice = CommandSlice;
            }
            public Command(long ID, CommandSlice CommandSlice)
            {
                this.ID = ID;
                this.CommandSlice = CommandSlice;
            }
        }
        /// <summary>
        /// Holds SQL text and the values for its "?" markers in marker order; every builder type
        /// derives from it.
        /// </summary>
        public class CommandSlice
        {
            protected string Command;
            protected List<object> Parameter;

            public CommandSlice(CommandSlice CommandSlice = null)
            {
                // The text is copied but the parameter list is shared by reference, so a wrapper
                // and the slice it wraps add values to the same list while their texts diverge
                // after the copy. A null source gives empty text and a new list.
                this.Command = CommandSlice?.Command ?? "";
                this.Parameter = CommandSlice?.Parameter ?? new List<object>();
            }
            public CommandSlice(string Command, List<object> Parameter = null)
            {
                // Null text becomes empty and a null list a new one; a given list is used as is.
                this.Command = Command ?? "";
                this.Parameter = Parameter ?? new List<object>();
            }

            /// <summary>
            /// a >= b is a.Concat(b) and a <= b is a.MergeWith(b)
            /// </summary>
            public static CommandSlice operator >=(CommandSlice a, CommandSlice b)
            {
                // Mutates and returns a, leaving b unchanged: with a = ("X=?", [1]) and b =
                // ("Y=?;", [2]), a becomes ("Y=?;X=?", [2, 1]), b's values going first to keep
                // marker order.
                a.Command = b.Command + a.Command;
                a.Parameter.InsertRange(0, b.Parameter);

                return a;
            }
            /// <summary>
            /// a >= b is a.Concat(b) and a <= b is a.MergeWith(b)
            /// </summary>
            public static CommandSlice operator <=(CommandSlice a, CommandSlice b)
            {
                // Mutates and returns a, appending b's text and values; callers write "_ = this <=
                // x" just for this effect on this.
                a.Command += b.Command;
                a.Parameter.AddRange(b.Parameter);

                return a;
            }

            /// <summary>
            /// Returns the live list, not a copy.
            /// </summary>
            public IEnumerable<object> GetParameters()
            {
                return Parameter;
            }
            public override string ToString() { return Command; }
        }
        /// <summary>
        /// Stands where a condition operand is expected; each method appends one predicate and
        /// returns a CommandCondition so And or Or can follow.
        /// </summary>
        public class CommandOperator : CommandSlice
        {
            public CommandOperator(CommandSlice CommandSlice = null) : base(CommandSlice) { }

            public CommandCondition Bracket(CommandCondition Condition)
            {
                // Text and values of the inner condition land between the parentheses in the same
                // order.
                Command += "(";
                _ = this <= Condition;
                Command += ")";
                return new CommandCondition(this);
            }
            public CommandCondition Is<T>(T o)
            {
                // Needs at least one PrimaryKey member on T, else indexing throws
                // IndexOutOfRangeException; with keys A and B the text gets "A=? AND B=?" and the
                // two key values of o.
                Command += Reflection.DeclaringName(Table<T>.PrimaryKey[0]) + "=?";
                Parameter.Add(Reflection.GetValue(Table<T>.PrimaryKey[0], o));

                for (int i = 1; i < Table<T>.PrimaryKey.Length; i++)
                {
                    Command += " AND " + Reflection.DeclaringName(Table<T>.PrimaryKey[i]) + "=?";
                    Parameter.Add(Reflection.GetValue(Table<T>.PrimaryKey[i], o));
                }

                return new CommandCondition(this);
            }

            public CommandCondition Equal<T>(T o, Serialize.MemberWithMemberInfo[] field = null)
            {
                // Without an explicit field list only members of o with non-default values are
                // compared, and at least one is needed since the first entry is indexed. Column
                // names come from the serialized Name, not DeclaringName as in Is.
                var serializeMember = field ?? Table<T>.GetNonDefaultField(o);
                Command += serializeMember[0].Name + "=?";
                Parameter.Add(serializeMember[0].Get(o));

                for (int i = 1; i < serializeMember.Length; i++)
                {
                    Command += " AND " + serializeMember[i].Name + "=?";
                    Parameter.Add(serializeMember[i].Get(o));
                }

                return new CommandCondition(this);
            }

            public CommandConditionParam Param(string attribute)
            {
                // The text is appended verbatim; values given to the comparison method that
                // follows become parameters.
                Command += attribute;
                return new CommandConditionParam(this);
            }
            public CommandConditionParam Param<T>(Table<T>.CommandQuery CommandQueryOne)
            {
                // Lets a one-row subquery stand as the left operand, e.g. "(SELECT ...)=?", its
                // values kept in order.
                Command += "(";
                _ = this <= CommandQueryOne;
                Command += ")";
                return new CommandConditionParam(this);
            }

            /// <summary> this accept the outer as a String </summary>
            public CommandCondition Condition(string Condition)
            {
                // Appended verbatim; no parameters are added, so any values in it are literal
                // text.
                Command += Condition;
                return new CommandCondition(this);
            }
        }
        /// <summary>
        /// Follows a column or expression: each method appends a comparison with one marker per
        /// value, adds the values in the same order, and returns a CommandCondition.
        /// </summary>
        public class CommandConditionParam : CommandSlice
        {
            public CommandConditionParam(CommandSlice CommandSlice = null) : base(CommandSlice) { }

            public CommandCondition Equal(object value)
            {
                Parameter.Add(value);
                Command += "=?";
                return new CommandCondition(this);
            }
            public CommandCondition NotEqual(object value)
            {
                Parameter.Add(value);
                Command += "!=?";
                return new CommandCondition(this);
            }
            public CommandCondition MoreThan(object value)
            {
                Parameter.Add(value);
                Command += ">?";
                return new CommandCondition(this);
            }
            public CommandCondition LessThan(object value)
            {
                Parameter.Add(value);
                Command += "<?";
                return new CommandCondition(this);
            }
            public CommandCondition MoreOrEqualThan(object value)
            {
                Parameter.Add(value);
                Command += ">=?";
                return new CommandCondition(this);
            }
            public CommandCondition LessOrEqualThan(object value)
            {
                Parameter.Add(value);
                Command += "<=?";
                return new CommandCondition(this);
            }

            public CommandCondition Like(string Pattern)
            {
                Parameter.Add(Pattern);
                // The leading space keeps the keyword apart from the column text, e.g. "Name LIKE
                // ?".
                Command += " LIKE ?";
                return new CommandCondition(this);
            }

            public CommandCondition Between(object value1, object value2)
            {
                Parameter.Add(value1);
                Parameter.Add(value2);
                // Two markers and two values, lower bound first.
                Command += " BETWEEN ? AND ?";
                return new CommandCondition(this);
            }

            /// <summary>
            /// The first value is required, so the list is never empty: In(1, 2, 3) gives " IN
            /// (?,?,?)" with three values.
            /// </summary>
            public CommandCondition In(object value, params object[] values)
            {
                Parameter.Add(value);
                Command += " IN (?";

                foreach (var v in values)
                {
                    Parameter.Add(v);
                    Command += ",?";
                }
                Command += ")";

                return new CommandCondition(this);
            }
            public CommandCondition NotIn(object value, params object[] values)
            {
                // " NOT" followed by In's " IN (" gives "col NOT IN (...)".
                Command += " NOT";
                return In(value, values);
            }
            public CommandCondition In<T>(Table<T>.CommandQuery CommandQuery)
            {
                Command += " IN (";
                // The subquery's text and values are appended inside the parentheses, its values
                // keeping their place among the others.
                _ = this <= CommandQuery;
                Command += ")";
                return new CommandCondition(this);
            }
            public CommandCondition NotIn<T>(Table<T>.CommandQuery CommandQuery)
            {
                Command += " NOT";
                return In<T>(CommandQuery);
            }

            /// <summary>
            /// This accept the CommandQuery as an string
            /// </summary>
            public CommandCondition In(string CommandQuery)
            {
                // The subquery text is inserted verbatim and adds no parameters.
                Command += " IN (" + CommandQuery + ")";
                return new CommandCondition(this);
            }
            /// <summary>
            /// This accept the CommandQuery as an string
            /// </summary>
            public CommandCondition NotIn(string CommandQuery)
            {
                Command += " NOT";
                return In(CommandQuery);
            }
        }
        public class CommandCondition : CommandSlice
        {
            public CommandCondition(CommandSlice CommandSlice = null) : base(CommandSlice) { }

            /// <summary>
            /// And and Or are properties that append their connective each time they are read, then
            /// hand back an operand position sharing the same parameter list.
            /// </summary>
            public CommandOperator And { get { Command += " AND "; return new CommandOperator(this); } }
            public CommandOperator Or { get { Command += " OR "; return new CommandOperator(this); } }
        }
        #endregion
        /// <summary>
        /// Static entry points: each starts a fresh CommandOperator with empty text and its own
        /// parameter list, which a Where clause then appends to its statement.
        /// </summary>
        public static CommandCondition Bracket(CommandCondition Condition)
        {
            return new CommandOperator(null).Bracket(Condition);
        }
        public static CommandCondition Is<T>(T o)
        {
            return new CommandOperator().Is(o);
        }
        public static CommandCondition Equal<T>(T o, Serialize.MemberWithMemberInfo[] field = null)
        {
            return new CommandOperator().Equal(o, field);
        }
        public static CommandConditionParam Param(string attribute)
        {
            return new CommandOperator().Param(attribute);
        }
        public static CommandConditionParam Param<T>(Table<T>.CommandQuery CommandQueryOne)
        {
            return new CommandOperator().Param(CommandQueryOne);
        }
        /// <summary> this accept the outer as a String </summary>
        public static CommandCondition Condition(string Condition)
        {
            return new CommandOperator().Condition(Condition);
        }

        #region Tables
        /// <summary>
        /// Implemented by Table&lt;T&gt; and CommandReadySelect, so joins and Select can start from
        /// a bare table or from an aliased table or subquery.
        /// </summary>
        public interface ITable<T>
        {
            Table<T>.CommandJoin Join<T2>(Table<T2>.CommandQuery CommandQuery, JoinType Type = JoinType.INNER);
            Table<T>.CommandJoin Join<T2>(JoinType Type = JoinType.INNER);
            Table<T>.CommandJoin Join(string TableName, JoinType Type = JoinType.INNER);
            Table<T>.CommandSelect Select { get; }
        }
        public enum JoinType
        {
            /// <summary>
            /// Turned into keyword text by ToSQLString when a join is appended.
            /// </summary>
            INNER,
            LEFT_OUTER,
            CROSS,
        }

        /// <summary>
        /// Maps T to a table named after the type; its static key and member arrays are computed
        /// once per closed type T, while each instance ties its builders to one SQL instance.
        /// </summary>
        public class Table<T> : ITable<T>
        {
            public readonly SQL SQL;

            /// <summary>
            /// The members of Member, so keys and non-keys come from the same list that
            /// Serialize.ByMember gives (every field when nothing is marked).
            /// </summary>
            public static MemberInfo[] GetMember() => Member.Select(m => m.Info).ToArray();
            /// <summary>
            /// Calls SerializeMemberInfo again on every access; the static arrays below fix the key
            /// split after first use.
            /// </summary>
            public static Serialize.MemberWithMemberInfo[] Member { get { return Serialize.ByMember.SerializeMemberInfo(typeof(T)).Item1; } }

            /// <summary>
            /// Keeps member order, which sets the column order in Is and in InsertIfNotExist.
            /// </summary>
            public static MemberInfo[] GetPrimaryKey()
            {
                List<MemberInfo> PrimarKey = new List<MemberInfo>();
                foreach (var m in GetMember())
                {
                    if (m.DeclaringAttribute<PrimaryKey>(false) != null)
                        PrimarKey.Add(m);
                }

                return PrimarKey.ToArray();
            }
            public static MemberInfo[] GetNonPrimaryKey()
            {
                List<MemberInfo> NonPrimaryKey = new List<MemberInfo>();
                foreach (var m in GetMember())
                {
                    if (m.DeclaringAttribute<PrimaryKey>(false) == null)
                        NonPrimaryKey.Add(m);
                }

                return NonPrimaryKey.ToArray();
            }
            /// <summary>
            /// Returns null when no member is marked; a second marked member throws, and since this
            /// runs in a static initializer the error surfaces as a TypeInitializationException on
            /// first use of Table&lt;T&gt;.
            /// </summary>
            public static Serialize.MemberWithMemberInfo? GetAutoIncrementField()
            {
                Serialize.MemberWithMemberInfo? AutoIncement = null;
                foreach (var m in Member)
                {
                    if (m.Info.DeclaringAttribute<SQL.AutoIncrement>(false) != null)
                    {
                        if (AutoIncement == null)
                            AutoIncement = m;
                        else
                            throw new SQL.o0AutoIncrementException("SQL does not support multi-field AutoIncrement");
                    }
                }
                return AutoIncement;
            }
            /// <summary>
            /// Keeps the order of Member; which values count as default is decided by IsDefault.
            /// </summary>
            public static Serialize.MemberWithMemberInfo[] GetNonDefaultField(T o)
            {
                List<Serialize.MemberWithMemberInfo> NonDefaultField = new List<Serialize.MemberWithMemberInfo>();
                foreach (var m in Member)
                    if (!m.Get(o).IsDefault()) NonDefaultField.Add(m);

                return NonDefaultField.ToArray();
            }
            /// <summary>
            /// The complement of GetNonDefaultField for the same object.
            /// </summary>
            public static Serialize.MemberWithMemberInfo[] GetDefaultField(T o)
            {
                List<Serialize.MemberWithMemberInfo> DefaultField = new List<Serialize.MemberWithMemberInfo>();
                foreach (var m in Member)
                    if (m.Get(o).IsDefault()) DefaultField.Add(m);

                return DefaultField.ToArray();
            }
            /// <summary>
            /// Static readonly fields initialize in textual order on first use of Table&lt;T&gt;,
            /// so the key split and the AutoIncrement member stay fixed afterwards.
            /// </summary>
            public static readonly MemberInfo[] PrimaryKey = GetPrimaryKey();
            public static readonly MemberInfo[] NonPrimaryKey = GetNonPrimaryKey();
            public static readonly Serialize.MemberWithMemberInfo? AutoIncrementField = GetAutoIncrementField();

            /// <summary>
            /// The short type name is used unquoted as the table name in every statement.
            /// </summary>
            public static string Name { get { return typeof(T).Name; } }

            public Table(SQL SQL)
            {
                // Every builder started from this table reaches the connection through this SQL
                // instance.
                this.SQL = SQL;

                //file DB might not AutoIncrement without CreateTable command
                if (SQL.Connection != null)
                    this.SQL.TryCreateTable(this);
            }

            /// <summary>
            /// Builds a fresh "SELECT COUNT(*) FROM Name" on every read.
            /// </summary>
            public long ExecuteCount { get { return Select.ExecuteCount(); } }

            public CommandJoin Join<T2>(Table<T2>.CommandQuery CommandQuery, JoinType Type = JoinType.INNER)
            {
                // The join starts from text holding the bare table name.
                return new CommandReadySelect(this).Join<T2>(CommandQuery, Type);
            }
            public CommandJoin Join<T2>(JoinType Type = JoinType.INNER)
            {
                return new CommandReadySelect(this).Join<T2>(Type);
            }
            public CommandJoin Join(string TableName, JoinType Type = JoinType.INNER)
            {
                return new CommandReadySelect(this).Join(TableName, Type);
            }

            /// <summary>
            /// Each read starts a new statement with the text " FROM Name".
            /// </summary>
            public CommandSelect Select { get { return new CommandSelect(this); } }

            /// <summary>
            /// manual declare table name alias
            /// </summary>
            public CommandReadySelect As(string asName)
            {
                // E.g. As("a").Select gives " FROM T AS a", where T is the type name.
                return new CommandReadySelect(new Command(this, Name + " AS " + asName));
            }

            public CommandInsert Insert(T values)
            {
                // Each of these starts a new empty statement with its own parameter list.
                return new CommandExecuteNonQuery(this).Insert(values);
            }
            public CommandExecuteNonQuery InsertIfNotExist(T values)
            {
                return new CommandExecuteNonQuery(this).InsertIfNotExist(values);
            }

            public CommandUpdate Update()
            {
                return new CommandExecuteNonQuery(this).Update();
            }

            public CommandExecuteNonQuery Update(T Object)
            {
                return new CommandExecuteNonQuery(this).Update(Object);
            }

            public CommandDelete Delete { get { return new CommandExecuteNonQuery(this).Delete; } }

            public class Command : CommandSlice
            {
                /// <summary>
                /// Lets execute methods reach the SQL instance and its connection.
                /// </summary>
                public Table<T> Table;

                public Command(Table<T> Table, string Command = null, List<object> Parameter = null) : base(Command, Parameter)
                {
                    this.Table = Table;
                }

                public Command(Command CommandSlice) : base(CommandSlice)
                {
                    // Text and parameter list come from the base copy; a null argument leaves
                    // Table null.
                    Table = CommandSlice?.Table;
                }
            }
            /// <summary>
            /// Statements of one chain are joined with ";": Insert, Update and Delete add a
            /// separator when the text is not empty, so Insert(a).Insert(b).Execute() runs "INSERT
            /// ...;INSERT ...;" as one command with all values.
            /// </summary>
            public class CommandExecuteNonQuery : Command
            {
                public CommandExecuteNonQuery(Table<T> Table) : base(Table)
                {
                }
                public CommandExecuteNonQuery(Command CommandSlice) : base(CommandSlice) { }

                /// <summary>
                /// The primary key columns come first, then every other column; an AutoIncrement
                /// member that is still 0, key or not, is left out so the database can assign it.
                /// </summary>
                public CommandExecuteNonQuery InsertIfNotExist(T values)
                {
                    // Starts with a space and has no verb; the dialect's InsertIfNotExist wraps it
                    // into a full statement.
                    string command = " INTO " + Name;
                    List<object> parameter = new List<object>();

                    List<MemberInfo> PrimaryKeyWithValue = new List<MemberInfo>();
                    foreach (var p in PrimaryKey.Concat(NonPrimaryKey))
                    {
                        // An AutoIncrement member holding 0 is skipped and one holding 7 is
                        // written; other members are always written. Convert.ToInt64 needs the
                        // AutoIncrement member to hold a number.
                        if (p.DeclaringAttribute<AutoIncrement>(false) == null || Convert.ToInt64(Reflection.GetValue(p, values)) != 0)
                            PrimaryKeyWithValue.Add(p);
                    }

                    // At least one member must be written, else indexing the empty list throws.
                    command += "(" + PrimaryKeyWithValue[0].DeclaringName();
                    for (var i = 1; i < PrimaryKeyWithValue.Count; i++)
                        command += ", " + PrimaryKeyWithValue[i].DeclaringName();

                    parameter.Add(Reflection.GetValue(PrimaryKeyWithValue[0], values));
                    command += ") VALUES(?";
                    for (var i = 1; i < PrimaryKeyWithValue.Count; i++)
                    {
                        parameter.Add(Reflection.GetValue(PrimaryKeyWithValue[i], values));
                        command += ",?";
                    }
                    command += ")";

                    // The new Command gets its own parameter list, separate from this chain's.
                    var insert = Table.SQL.InsertIfNotExist<T>(new Command(Table, Command: command, Parameter: parameter));

                    // Earlier statements of this chain stay first: the ";" is added to this text,
                    // then ">=" prepends this text and its values to the dialect's statement,
                    // giving "earlier;statement" with the earlier values in front.
                    if (this.Command != "")
                        this.Command += ";";

                    _ = insert >= this;

                    // Further chaining continues on the returned statement, not on this one.
                    return insert;
                }
                public CommandInsert Insert(T values)
                {
                    if (Command != "")
                        Command += ";";

                    // Unlike InsertIfNotExist, column names here come from each member's
                    // serialized Name, and Member's own order is used without moving keys first.
                    Command += "INSERT INTO " + Name;

                    // Collects every column to write; inside this method it hides the static
                    // AutoIncrementField.
                    List<Serialize.MemberWithMemberInfo> AutoIncrementField = new List<Serialize.MemberWithMemberInfo>();
                    foreach (var p in Member)
                    {
                        bool condition;
                        if (p.Info.DeclaringAttribute<AutoIncrement>(false) != null)
                            condition = Convert.ToInt64(p.Get(values)) != 0;
                        else condition = true;

                        if (condition)
                            AutoIncrementField.Add(p);
                    }

                    // At least one column is required; e.g. members ID (AutoIncrement, 0) and Name
                    // give "INSERT INTO T(Name) VALUES(?)" with one value.
                    Command += "(" + AutoIncrementField[0].Name;
                    for (int i = 1; i < AutoIncrementField.Count; i++)
                        Command += ", " + AutoIncrementField[i].Name;

                    Parameter.Add(AutoIncrementField[0].Get(values));

                    Command += ") VALUES(?";
                    for (int i = 1; i < AutoIncrementField.Count; i++)
                    {
                        Parameter.Add(AutoIncrementField[i].Get(values));
                        Command += ",?";
                    }

                    Command += ")";

                    // Wrapping allows a Where clause or further statements in the chain.
                    return new CommandInsert(this);
                }

                public CommandUpdate Update()
                {
                    if (Command != "")
                        Command += ";";

                    // Bare "UPDATE Name"; the returned builder needs a Set before Where or
                    // execution.
                    Command += "UPDATE " + Name;

                    return new CommandUpdate(this);
                }

                public CommandExecuteNonQuery Update(T Object)
                {
                    if (Command != "")
                        Command += ";";

                    Command += "UPDATE " + Name;

                    // Only non-key members with non-default values go into SET, so a member cannot
                    // be reset to its default through this overload; Update().Set can do that.
                    List<MemberInfo> NonPrimaryKeyWithValue = new List<MemberInfo>();
                    foreach (var p in NonPrimaryKey)
                        if (!Reflection.GetValue(p, Object).IsDefault())
                            NonPrimaryKeyWithValue.Add(p);

                    // Example: Name="x", Age=0, key ID=5 gives "UPDATE T SET Name=? WHERE ID=?"
                    // with values "x" and 5. If every non-key member is default, no SET clause is
                    // written.
                    for (int i = 0; i < NonPrimaryKeyWithValue.Count; i++)
                    {
                        Command += (i == 0 ? " SET " : ",") + NonPrimaryKeyWithValue[i].DeclaringName() + "=?";
                        Parameter.Add(Reflection.GetValue(NonPrimaryKeyWithValue[i], Object));
                    }

                    // The WHERE clause matches the object's primary key values through Is, so T
                    // needs at least one PrimaryKey member.
                    return new CommandSet(this).Where(Is<T>(Object));
                }

                /// <summary>
                /// Reading this property appends "DELETE FROM Name" to the text each time.
                /// </summary>
                public CommandDelete Delete { get { if (Command != "") Command += ";"; Command += "DELETE FROM " + Name; return new CommandDelete(this); } }

                public void Execute()
                {
                    // The ";" is added to this object's own text, so each call extends it.
                    Command += ";";

                    lock (Table.SQL.Connection)
                    {
                        // CreateCommand renames the markers and binds this slice's values; the
                        // using block disposes the command after it runs.
                        using (var command = Table.SQL.CreateCommand(this))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }

                public long ExecuteScalar()
                {
                    Command += ";";

                    object ret;
                    lock (Table.SQL.Connection)
                    {
                        using (var command = Table.SQL.CreateCommand(this))
                        {
                            ret = command.ExecuteScalar();
                        }
                    }

                    try
                    {
                        // Only Int64 and UInt64 results come back as numbers; a null result or any
                        // other type lands in the catch and yields 0.
                        if (ret.GetType() == typeof(System.Int64))
                            return (long)ret;
                        if (ret.GetType() == typeof(System.UInt64))
                            return (Int64)(UInt64)ret;
                        else
                            return (long)ret;
                    }
                    catch (System.Exception e)
                    {
                        if (Debug)
                            System.Diagnostics.Debug.WriteLine(e);

                        return 0;
                    }
                }

                /// <summary>
                /// this cannot be used with Select Insert unless you still using LastAutoIncrement in Context
                /// </summary>
                public long ExecuteLastAutoIncrementValue()
                {
                    // Checked before any text is added, so the statement is left untouched when T
                    // has no AutoIncrement member.
                    if (!AutoIncrementField.HasValue)
                        throw new o0AutoIncrementException("Table does not have AutoIncrement field");

                    // The dialect query runs in the same command right after the chained
                    // statements; ExecuteScalar then adds the final ";" and converts the result.
                    Command += ";" + Table.SQL.CommandLastAutoIncrementValue(Table);
                    return ExecuteScalar();
                }
            }

            public class CommandInsert : CommandExecuteNonQuery
            {
                public CommandInsert(Command CommandSlice) : base(CommandSlice)
                {
                }

                public CommandExecuteNonQuery Where(CommandCondition CommandCondition)
                {
                    // A null condition adds nothing and the statement is returned as is.
                    if (CommandCondition != null)
                    {
                        Command += " WHERE ";
                        _ = this <= CommandCondition;
                    }

                    return new CommandExecuteNonQuery(this);
                }
            }
            public class CommandDelete : CommandExecuteNonQuery
            {
                public CommandDelete(Command CommandSlice) : base(CommandSlice)
                {
                }

                public CommandExecuteNonQuery Where(CommandCondition CommandCondition)
                {
                    // A null condition adds no WHERE, so the statement deletes every row of the
                    // table.
                    if (CommandCondition != null)
                    {
                        Command += " WHERE ";
                        _ = this <= CommandCondition;
                    }

                    return new CommandExecuteNonQuery(this);
                }

                /// <summary>
                /// delete element in table more than _count_ value
                /// </summary>
                public CommandExecuteNonQuery MoreThan(string orderByParam, int count)
                {
                    // The dialect decides how the ordering column and count limit the delete.
                    return Table.SQL.DeleteMoreThan<T>(this, orderByParam, count);
                }
            }

            public class CommandUpdate : Command
            {
                public CommandUpdate(Command CommandSlice) : base(CommandSlice)
                {
                }

                public CommandSet Set(string setCommand)
                {
                    // Appended verbatim after " SET ", e.g. Set("a=a*2").
                    Command += " SET " + setCommand;
                    return new CommandSet(this);
                }
                public CommandSet Set(string attribute, object value)
                {
                    // The value becomes the parameter for the single marker.
                    Command += " SET " + attribute + "=?";
                    Parameter.Add(value);
                    return new CommandSet(this);
                }
                public CommandSet SetAdd(string attribute, long add)
                {
                    // The amount is written into the text, not bound: SetAdd("n", -3) gives " SET
                    // n=n-3" and SetAdd("n", 0) gives " SET n=n+0".
                    Command += " SET " + attribute + "=" + attribute + (add >= 0 ? "+" : "-") + Math.Abs(add);
                    return new CommandSet(this);
                }
            }
            public class CommandSet : CommandExecuteNonQuery
            {
                public CommandSet(Command CommandSlice) : base(CommandSlice) { }

                public CommandSet Set(string setCommand)
                {
                    // Later assignments are separated by commas, e.g. " SET a=?,b=?".
                    Command += "," + setCommand;
                    return new CommandSet(this);
                }
                public CommandSet Set(string attribute, object value)
                {
                    Command += "," + attribute + "=?";
                    Parameter.Add(value);
                    return new CommandSet(this);
                }

                public CommandSet SetAdd(string attribute, long add)
                {
                    // Here 0 yields "n=n-0", which leaves the value unchanged just as the "+0"
                    // form does.
                    Command += "," + attribute + "=" + attribute + (add > 0 ? "+" : "-") + Math.Abs(add);
                    return new CommandSet(this);
                }

                public CommandExecuteNonQuery Where(CommandCondition CommandCondition)
                {
                    // A null condition adds no WHERE, so every row is updated.
                    if (CommandCondition != null)
                    {
                        Command += " WHERE ";
                        _ = this <= CommandCondition;
                    }

                    return new CommandExecuteNonQuery(this);
                }
            }

            public class CommandJoin : CommandJoinAs
            {
                public CommandJoin(Command CommandSlice) : base(CommandSlice)
                {
                }

                public CommandJoinAs As(string nickName)
                {
                    // Alias for the joined table or subquery.
                    Command += " AS " + nickName;
                    return new CommandJoinAs(this);
                }
            }
            public class CommandJoinAs : Command
            {
                public CommandJoinAs(Command CommandSlice) : base(CommandSlice)
                {
                }

                public CommandJoinOn On(string attribute1, string attribute2)
                {
                    // Both sides are column texts appended verbatim, e.g. On("a.ID", "b.AID")
                    // gives " ON a.ID=b.AID".
                    Command += " ON " + attribute1 + "=" + attribute2;
                    return new CommandJoinOn(this);
                }
            }
            public class CommandJoinOn : CommandReadySelect
            {
                public CommandJoinOn(Command CommandSlice) : base(CommandSlice)
                {
                }

                /// <summary>
                /// this will type it on one command
                /// </summary>
                public CommandJoinOn And(string attribute1, string attribute2)
                {
                    // An extra equality in the same ON clause, joined by " And ".
                    Command += " And " + attribute1 + "=" + attribute2;
                    return new CommandJoinOn(this);
                }
            }

            /// <summary>
            /// module of Command
            /// </summary>
            public class CommandExecuteReader : Command
            {
                /// <summary>
                /// Base of every builder that can end in a SELECT; its text is the part after the
                /// column list, such as " FROM T WHERE ...", and the query methods prepend the
                /// SELECT.
                /// </summary>
                public CommandExecuteReader(Table<T> Table) : base(Table)
                {
                }
                public CommandExecuteReader(Command CommandSlice) : base(CommandSlice) { }

                /// <summary>
                /// Empty by default; the Limit and Offset builders override it so the dialect can
                /// edit the completed SELECT.
                /// </summary>
                protected virtual void CommandAddLimitOffset(ref string Command)
                {
                }
                /// <summary>
                /// Prepends to this object's own text, so a builder is turned into a query only
                /// once. Example: selects "a" and "b" with distinct and count on " FROM T" give
                /// "SELECT COUNT(Distinct a,b) FROM T".
                /// </summary>
                protected CommandQueryMulti CommandQuery(bool count, bool distinct, params string[] selects)
                {
                    string select;
                    // A null or empty list selects "*".
                    if (selects == null || selects.Count() == 0)
                        select = "*";
                    else
                    {
                        select = selects[0];
                        for (int i = 1; i < selects.Count(); i++)
                            select += "," + selects[i];
                    }

                    if (distinct)
                        select = "Distinct " + select;

                    if (count)
                        select = "COUNT(" + select + ")";

                    Command = "SELECT " + select + Command;
                    // The hook runs after the SELECT prefix exists, so the dialect sees the whole
                    // statement.
                    CommandAddLimitOffset(ref Command);

                    return new CommandQueryMulti(this);

                }
                public CommandQueryMulti CommandQuery(params string[] selects)
                {
                    return CommandQuery(false, false, selects);
                }
                public CommandQueryMulti CommandQueryDistinct(params string[] selects)
                {
                    return CommandQuery(false, true, selects);
                }

                IEnumerable<T> Execute(bool distinct, params string[] selects)
                {
                    // The same names choose the SQL columns and the members filled from each row.
                    return CommandQuery(false, distinct, selects).Execute(selects);
                }
                /// <summary>
                /// "select *" if not declare, default value will not be serialized on select
                /// will be affect by Limit, Offset, but not Count
                /// </summary>
                public IEnumerable<T> Execute(params string[] selects)
                {
                    return Execute(false, selects);
                }
                public IEnumerable<T> ExecuteDistinct(params string[] selects)
                {
                    return Execute(true, selects);
                }
                /// <summary>
                /// this table scan if not AutoIncrement ID or PrimaryKey
                /// </summary>
                public object ExecuteScalar(string SelectAttribute)
                {
                    // Builds the one-column SELECT and runs it under the connection lock; the
                    // result is the provider's raw value.
                    object ret;
                    lock (Table.SQL.Connection)
                    {
                        using (var command = Table.SQL.CreateCommand(CommandQuery(SelectAttribute)))
                        {
                            ret = command.ExecuteScalar();
                        }
                    }

                    return ret;
                }
                /// <summary>
                /// this table scan if not AutoIncrement ID or PrimaryKey
                /// </summary>
                public T2 ExecuteScalar<T2>(string SelectAttribute, T2 Default = default)
                {
                    // Null or DBNull gives Default, and so does any conversion error, which is
                    // only written to debug output; a long 3 read for T2=int becomes 3 through
                    // ToMemberType.
                    var ret = ExecuteScalar(SelectAttribute);

                    try
                    {
                        if (ret == null || ret is DBNull)
                            return Default;

                        return (T2)ToMemberType(ret, typeof(T2));
                    }
                    catch (System.Exception e)
                    {
                        if (Debug)
                            System.Diagnostics.Debug.WriteLine(e);
                        return Default;
                    }
                }
            }
            public class CommandExecuteQuery : CommandExecuteReader
            {
                public CommandExecuteQuery(Table<T> Table) : base(Table) { }
                public CommandExecuteQuery(Command CommandSlice) : base(CommandSlice) { }

                /// <summary>
                /// These single-string forms skip CommandAddLimitOffset, and a call with one string
                /// on this class or its subclasses picks them over the inherited params form.
                /// </summary>
                public CommandQueryMulti CommandQuery(string select)
                {
                    Command = "SELECT " + select + Command;
                    return new CommandQueryMulti(this);
                }
                public CommandQueryMulti CommandQueryDistinct(string select)
                {
                    Command = "SELECT DISTINCT " + select + Command;
                    return new CommandQueryMulti(this);
                }

                public CommandSelectLimit Limit(long Limit)
                {
                    // Limit and Offset return builders that can only query or execute; an Offset
                    // after a Limit carries both.
                    return new CommandSelectLimit(this, Limit);
                }
                public CommandSelectOffset Offset(long Offset)
                {
                    return new CommandSelectOffset(this, Offset);
                }
            }
            /// <summary>
            /// A complete SELECT: it can be run, or wrapped in parentheses to serve as the source
            /// of another select or a join.
            /// </summary>
            public class CommandQueryMulti : CommandQuery
            {
                public CommandQueryMulti(Command CommandSlice) : base(CommandSlice) { }

                public CommandReadySelect As(string asName)
                {
                    // E.g. As("s").Select gives " FROM (SELECT ...) AS s", with the inner values
                    // kept in order.
                    Command = "(" + Command + ") AS " + asName;
                    return new CommandReadySelect(this);
                }
                public CommandReadySelect AsTable
                {
                    get
                    {
                        Command = "(" + Command + ")";
                        return new CommandReadySelect(this);
                    }
                }

                public IEnumerable<T> Execute(params string[] selects)
                {
                    // Matching of select names to members ignores case.
                    HashSet<string> HashSelects = new HashSet<string>();
                    foreach (string select in selects)
                        HashSelects.Add(select.ToLower());

                    // Only the count of this list is used below: when no select name matches a
                    // member, as with none given or only "COUNT(*)", every member is read from
                    // each row; otherwise only the selected ones.
                    List<Serialize.MemberWithMemberInfo> OrderedField = new List<Serialize.MemberWithMemberInfo>();
                    foreach (var serialization in Member)
                        if (HashSelects.Contains(serialization.Name.ToLower()))
                            OrderedField.Add(serialization);

                    List<T> result = new List<T>();
                    // The whole result is read into a list while holding the lock and the reader
                    // is closed before returning, so the returned sequence needs no open reader.
                    lock (Table.SQL.Connection)
                    {
                        var command = Table.SQL.CreateCommand(this);

                        var reader = command.ExecuteReader();

                        try
                        {
                            // Kept across rows, so a missing column is tried only on the first
                            // row.
                            HashSet<Serialize.MemberWithMemberInfo> NotColumnName = new HashSet<Serialize.MemberWithMemberInfo>();
                            while (reader.Read())
                            {
                                // No constructor or field initializer runs, so members not read
                                // stay zero or null; e.g. selecting only "Name" leaves ID at 0.
                                object data = FormatterServices.GetUninitializedObject(typeof(T));
                                foreach (var m in Member)
                                    if (!NotColumnName.Contains(m) && (OrderedField.Count == 0 || HashSelects.Contains(m.Name.ToLower())))
                                    {
                                        try
                                        {
                                            // Columns are looked up by the serialized member name;
                                            // a member with no such column makes the reader throw
                                            // IndexOutOfRangeException and is remembered, so later
                                            // rows skip it. Conversion errors are not caught here
                                            // and reach the outer handler.
                                            m.Set(data, ToMemberType(reader[m.Name], m.Type));
                                        }
                                        catch (IndexOutOfRangeException)
                                        {
                                            NotColumnName.Add(m);
                                        }
                                    }

                                // Each row yields one object even when none of its members could
                                // be read.
                                result.Add((T)data);
                            }
                        }
                        catch (System.Exception e)
                        {
                            // Any other failure while reading is written to a log file and passed
                            // on, so the rows read so far are never taken for the whole result.
                            IO.FileWriteJson("log.txt", e.ToString());
                            throw;
                        }
                        finally
                        {
                            // Runs on success and failure, releasing the reader and command before
                            // the lock is left.
                            reader.Close();
                            reader.Dispose();
                            command.Dispose();
                        }
                        return result;
                    }
                }
            }
            /// <summary>
            /// Holds a table source (a name, an alias or a parenthesised subquery) that joins
            /// extend and that Select turns into a FROM clause.
            /// </summary>
            public class CommandReadySelect : Command, ITable<T>
            {
                /// <summary>
                /// The text starts as the bare table name.
                /// </summary>
                public CommandReadySelect(Table<T> Table) : base(Table, Name) { }
                public CommandReadySelect(Command CommandSlice) : base(CommandSlice) { }

                public CommandJoin Join<T2>(Table<T2>.CommandQuery CommandQuery, JoinType Type = JoinType.INNER)
                {
                    // Adds the join keyword from ToSQLString and the subquery's text and values in
                    // parentheses.
                    Command += " " + Type.ToSQLString() + " JOIN (";
                    _ = this <= CommandQuery;
                    Command += ")";
                    return new CommandJoin(this);
                }
                public CommandJoin Join<T2>(JoinType Type = JoinType.INNER)
                {
                    Command += " " + Type.ToSQLString() + " JOIN " + Table<T2>.Name;
                    return new CommandJoin(this);
                }
                public CommandJoin Join(string TableName, JoinType Type = JoinType.INNER)
                {
                    Command += " " + Type.ToSQLString() + " JOIN " + TableName;
                    return new CommandJoin(this);
                }

                /// <summary>
                /// Turns the whole source text, joins included, into " FROM ...".
                /// </summary>
                public CommandSelect Select { get { return new CommandSelect(this); } }
            }
            /// <summary>
            /// Marks a finished SELECT, which Param, In and Join accept as a subquery.
            /// </summary>
            public class CommandQuery : Command
            {
                public CommandQuery(Command CommandSlice) : base(CommandSlice) { }
            }
            public class CommandSelect : CommandSelectWhere
            {
                /// <summary>
                /// The text starts as " FROM Name"; the SELECT is prepended later.
                /// </summary>
                public CommandSelect(Table<T> Table) : base(Table) { Command = " FROM " + Name; }
                /// <summary>
                /// The source text, joins included, follows " FROM ".
                /// </summary>
                public CommandSelect(Command CommandSlice) : base(CommandSlice) { Command = " FROM " + Command; }

                public CommandSelectWhere Where(CommandCondition CommandCondition)
                {
                    // A null condition adds no WHERE.
                    if (CommandCondition != null)
                    {
                        Command += " WHERE ";
                        _ = this <= CommandCondition;
                    }

                    return new CommandSelectWhere(this);
                }
                public bool ExecuteContain(T o)
                {
                    // Counts rows matching o's non-default members; o needs at least one, since
                    // Equal indexes the first.
                    return Where(Equal<T>(o)).ExecuteCount() > 0;
                }
                public CommandSelectWhere WhereEqual(T o)
                {
                    Serialize.MemberWithMemberInfo[] serializeMember = Table<T>.GetNonDefaultField(o);
                    CommandExecuteReader select = this;
                    // An object with every member at its default adds no WHERE, so every row
                    // matches.
                    if (serializeMember.Length > 0)
                        select = Where(Equal(o, serializeMember));

                    return new CommandSelectWhere(select);
                }
                public IEnumerable<T> ExecuteEqual(T o)
                {
                    Serialize.MemberWithMemberInfo[] serializeMemberNonDefault = Table<T>.GetNonDefaultField(o);
                    CommandExecuteReader select = this;
                    if (serializeMemberNonDefault.Length > 0)
                        select = Where(Equal<T>(o, serializeMemberNonDefault));

                    // Only members that are default in o are selected and filled: o with ID=0 and
                    // Name="x" gives "SELECT ID FROM T WHERE Name=?", and the returned objects
                    // carry ID while Name stays null, not being selected.
                    Serialize.MemberWithMemberInfo[] serializeMemberDefault = Table<T>.GetDefaultField(o);
                    // When o has no default member, "*" is selected and every member is filled.
                    if (serializeMemberDefault.Length == 0)
                        return select.Execute();

                    List<string> defaultField = new List<string>();
                    foreach (var s in serializeMemberDefault)
                        defaultField.Add(s.Name);

                    return select.Execute(defaultField.ToArray());
                }
            }
            public class CommandSelectWhere : CommandSelectGroupBy
            {
                public CommandSelectWhere(Table<T> Table) : base(Table) { }
                public CommandSelectWhere(Command CommandSlice) : base(CommandSlice) { }

                /// <summary>
                /// restriction for all attribute selection
                /// </summary>
                public CommandSelectGroupBy GroupBy(string Param, params string[] Params)
                {
                    // E.g. GroupBy("a", "b") appends " GROUP BY a,b".
                    Command += " GROUP BY " + Param;
                    foreach (string s in Params)
                        Command += "," + s;
                    return new CommandSelectGroupBy(this);
                }
            }
            public class CommandSelectGroupBy : CommandExecuteQuery
            {
                public CommandSelectGroupBy(Table<T> Table) : base(Table) { }
                public CommandSelectGroupBy(Command CommandSlice) : base(CommandSlice) { }

                public CommandQuery CommandQueryCount()
                {
                    // Prepends "SELECT COUNT(*)" through the single-string CommandQuery, so no
                    // limit hook applies.
                    return CommandQuery("COUNT(*)");
                }
                public CommandQuery CommandQueryCountDistinct(params string[] selects)
                {
                    // E.g. selects "a" and "b" give "SELECT COUNT(Distinct a,b) FROM ..."; with
                    // none it becomes COUNT(Distinct *).
                    return CommandQuery(true, true, selects);
                }
                public long ExecuteCount()
                {
                    long ret;
                    lock (Table.SQL.Connection)
                    {
                        using (var command = Table.SQL.CreateCommand(CommandQueryCount()))
                        {
                            // The cast unboxes, so the provider must return the count as Int64;
                            // this builder's own text becomes the query, so it is counted only
                            // once.
                            ret = (long)command.ExecuteScalar();
                        }
                    }

                    return ret;
                }
                /// <summary>"SELECT COUNT(DISTINCT att1,att2)</summary>
                public long ExecuteCountDistinct(params string[] selects)
                {
                    long ret;
                    lock (Table.SQL.Connection)
                    {
                        using (var command = Table.SQL.CreateCommand(CommandQueryCountDistinct(selects)))
                        {
                            // Same unboxing rule as ExecuteCount.
                            ret = (long)command.ExecuteScalar();
                        }
                    }

                    return ret;
                }

                public CommandSelectOrderBy OrderBy(string Param, params string[] Params)
                {
                    // E.g. OrderBy("a", "b") appends " ORDER BY a,b"; Asc or Desc may follow.
                    Command += " ORDER BY " + Param;
                    foreach (string s in Params)
                        Command += "," + s;
                    return new CommandSelectOrderBy(this);
                }
            }
            public class CommandSelectOrderBy : CommandSelectOrderBySort
            {
                public CommandSelectOrderBy(Table<T> Table) : base(Table) { }
                public CommandSelectOrderBy(Command CommandSlice) : base(CommandSlice) { }

                /// <summary>
                /// Properties that append their keyword each time they are read.
                /// </summary>
                public CommandSelectOrderBySort Asc { get { Command += " ASC"; return new CommandSelectOrderBySort(this); } }
                public CommandSelectOrderBySort Desc { get { Command += " DESC"; return new CommandSelectOrderBySort(this); } }
                public CommandSelectOrderBySort Sort(bool asc = true)
                {
                    // true gives " ASC", false " DESC".
                    if (asc)
                        return Asc;
                    else
                        return Desc;
                }
            }
            /// <summary>
            /// Sorted select: still offers Limit, Offset and the query methods of
            /// CommandExecuteQuery.
            /// </summary>
            public class CommandSelectOrderBySort : CommandExecuteQuery
            {
                public CommandSelectOrderBySort(Table<T> Table) : base(Table) { }
                public CommandSelectOrderBySort(Command CommandSlice) : base(CommandSlice) { }
            }

            public class CommandSelectLimit : CommandExecuteReader
            {
                /// <summary>
                /// Passed to the dialect when the SELECT is built.
                /// </summary>
                protected long Limit = 0;

                public CommandSelectLimit(Command CommandSlice, long Limit) : base(CommandSlice) { this.Limit = Limit; }
                protected override void CommandAddLimitOffset(ref string Command)
                {
                    // Only the limit reaches the dialect; no offset is applied.
                    Table.SQL.CommandAddLimit(ref Command, Limit);
                }

                public CommandSelectLimitOffset Offset(long Offset)
                {
                    // Carries the limit over so both reach the dialect together.
                    return new CommandSelectLimitOffset(this, Limit, Offset);
                }
            }
            public class CommandSelectOffset : CommandExecuteReader
            {
                protected long offset = 0;

                public CommandSelectOffset(Command CommandSlice, long offset) : base(CommandSlice) { this.offset = offset; }

                //this method is based on offset
                protected override void CommandAddLimitOffset(ref string Command)
                {
                    // Offset only, with no limit.
                    Table.SQL.CommandAddOffset(ref Command, offset);
                }
            }
            public class CommandSelectLimitOffset : CommandExecuteReader
            {
                protected long Limit = 0, offset = 0;

                public CommandSelectLimitOffset(Command CommandSlice, long Limit, long offset) : base(CommandSlice)
                {
                    this.Limit = Limit;
                    this.offset = offset;
                }

                //this method is based on offset
                protected override void CommandAddLimitOffset(ref string Command)
                {
                    // Offset is passed before Limit, matching the three-argument hook.
                    Table.SQL.CommandAddLimit(ref Command, offset, Limit);
                }
            }
        }
        #endregion
    }
}
