/*
 * Integration tests for the SQL table mapping, run against an in-memory SQLite database. They
 * cover the schema text built from a class, insert, select, update and delete through the query
 * builder, reading column values into member types, composite-key tables and writing log entries
 * to a table. The constructor moves the process's current directory to a fresh temporary folder,
 * and Dispose moves it back and deletes the folder. xUnit makes a new instance for each test, so
 * every test gets its own folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using zaldarel;

public class SqlTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so old holds the working directory from
    /// before the switch.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName, old = Directory.GetCurrentDirectory();
    // SQL.cs writes ./log.txt when a read fails.
    public SqlTests() => Directory.SetCurrentDirectory(dir);
    /// <summary>
    /// Restores the process-wide current directory, then removes the temporary folder and
    /// everything in it.
    /// </summary>
    public void Dispose() { Directory.SetCurrentDirectory(old); Directory.Delete(dir, true); }

    public class Person
    {
        /// <summary>
        /// SQLite assigns AUTOINCREMENT keys, so inserts pass 0 and get 1, 2 and 3 in order.
        /// </summary>
        [SQL.PrimaryKey, SQL.AutoIncrement] public long ID { get; set; }
        public string Name { get; set; }
        public long Age { get; set; }
        public Person() { }
        public Person(long id, string name, long age) { ID = id; Name = name; Age = age; }
        public override string ToString() => $"({ID},{Name},{Age})";
    }
    public class Item
    {
        [SQL.PrimaryKey] public int Id;
        public double Price; public float W; public bool Flag; public string Note;
    }

    static string Rows(System.Collections.Generic.IEnumerable<Person> r) => string.Join(",", r);

    [Fact]
    public void TableFromClass()
    {
        var db = new SQLiteInMemory();
        var t = db.GetTable<Person>();
        // string and long members map to TEXT and INTEGER with NOT NULL, and the key gets primary
        // key AUTOINCREMENT.
        Assert.Equal("CREATE TABLE Person(ID INTEGER primary key AUTOINCREMENT, Name TEXT NOT NULL, Age INTEGER NOT NULL)", db.ExecuteScalar("select sql from sqlite_master where name='Person'"));
        t.Insert(new Person(0, "Ann", 31)).Execute();
        t.Insert(new Person(0, "Bob", 25)).Execute();
        t.Insert(new Person(0, "Cy", 40)).Execute();
        Assert.Equal(3, t.ExecuteCount);
        // Ages over 30 keep Ann (31) and Cy (40), sorted by Age; Bob (25) drops out.
        Assert.Equal("(1,Ann,31),(3,Cy,40)", Rows(t.Select.Where(SQL.Param("Age").MoreThan(30)).OrderBy("Age").Asc.Execute()));
        Assert.Equal(25, t.Select.Where(SQL.Param("Name").Equal("Bob")).ExecuteScalar<long>("Age", -1));
        t.Update().Set("Age", 26).Where(SQL.Param("Name").Equal("Bob")).Execute();
        // Updates the row with key 1. The expected rows keep the name Ann, so the null Name is not
        // written.
        t.Update(new Person(1, null, 32)).Execute();
        Assert.Equal("(1,Ann,32),(2,Bob,26),(3,Cy,40)", Rows(t.Select.OrderBy("ID").Asc.Execute()));
        Assert.Equal("(2,Bob,26)", Rows(t.Select.OrderBy("ID").Asc.Limit(1).Offset(1).Execute()));
        Assert.Equal("(2,Bob,26),(3,Cy,40)", Rows(t.Select.OrderBy("ID").Asc.Offset(1).Execute()));
        // Returns the new key, 4, since this is the fourth insert.
        Assert.Equal(4, t.Insert(new Person(0, "Dee", 50)).ExecuteLastAutoIncrementValue());
        // Key 1 already exists, so nothing is added and the count stays at 4.
        t.InsertIfNotExist(new Person(1, "Dup", 1)).Execute();
        Assert.Equal(4, t.ExecuteCount);
        Assert.True(t.Select.ExecuteContain(new Person(0, "Cy", 0)));
        Assert.Equal(new[] { "Ann", "Cy" }, t.Select.Where(SQL.Param("Name").In("Ann", "Cy")).Execute("Name").Select(p => p.Name).OrderBy(n => n));
        t.Delete.MoreThan("ID", 2).Execute();
        Assert.Equal("(3,Cy,40),(4,Dee,50)", Rows(t.Select.OrderBy("ID").Asc.Execute()));
        t.Delete.Where(SQL.Param("Name").Equal("Dee")).Execute();
        Assert.Equal(1, t.ExecuteCount);
        // Empties the table, then inserts. SQLite AUTOINCREMENT never reuses keys, so Solo gets 5
        // after the highest key ever used (4), and Eve later gets 6.
        t.Delete.Insert(new Person(0, "Solo", 9)).Execute();
        Assert.Equal("(5,Solo,9)", Rows(t.Select.Execute()));
        t.InsertIfNotExist(new Person(0, "Eve", 20)).Execute();
        Assert.Equal("(5,Solo,9),(6,Eve,20)", Rows(t.Select.OrderBy("ID").Asc.Execute()));
        // A row that cannot be read fails the select instead of cutting it short.
        db.ExecuteScalar("insert into Person(Name, Age) values ('Old', 'many')");
        Assert.ThrowsAny<Exception>(() => t.Select.OrderBy("ID").Asc.Execute());
    }

    [Fact]
    public void ReaderValuesTakeTheMemberType()
    {
        // Item uses public fields and an int key without AUTOINCREMENT, so Id 1 is stored as
        // given.
        var t = new SQLiteInMemory().GetTable<Item>();
        t.Insert(new Item { Id = 1, Price = 2.5, W = 1.5f, Flag = true, Note = "n" }).Execute();
        var r = t.Select.Execute().Single();
        // Each column value is converted to its member's own type: double, float, bool and string.
        Assert.Equal((1, 2.5, 1.5f, true, "n"), (r.Id, r.Price, r.W, r.Flag, r.Note));
    }

    [Fact]
    public void CompositeKeyRowsAsTheMessagingUsesThem()
    {
        var db = new SQLiteInMemory();
        var pt = db.GetTable<IO.BreakPointServer.Pack>();
        // Three key members form one composite primary key, and byte[] maps to BLOB.
        Assert.Equal("CREATE TABLE Pack(ClientID INTEGER NOT NULL, MessageID INTEGER NOT NULL, ID INTEGER NOT NULL, Data BLOB NOT NULL, primary key (ClientID, MessageID, ID))", db.ExecuteScalar("select sql from sqlite_master where name='Pack'"));
        pt.Insert(new IO.BreakPointServer.Pack(7, 1, 0, new byte[] { 1, 2 })).Execute();
        pt.Insert(new IO.BreakPointServer.Pack(7, 1, 1, new byte[] { 3 })).Execute();
        pt.Insert(new IO.BreakPointServer.Pack(8, 1, 0, new byte[] { 9 })).Execute();
        Assert.True(pt.Select.ExecuteContain(new IO.BreakPointServer.Pack(7, 1, 1, null)));
        // The sample's zero ID and null Data do not narrow the match, since both the ID 0 and ID 1
        // rows for client 7, message 1 come back.
        Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 3 } }, pt.Select.WhereEqual(new IO.BreakPointServer.Pack(7, 1, 0, null)).OrderBy("ID").Asc.Execute("Data").Select(p => p.Data));
        // SQL.Equal builds the same client and message match, and And adds ID 1 to pick out a
        // single row.
        Assert.Equal(new byte[] { 3 }, pt.Select.Where(SQL.Equal(new IO.BreakPointServer.Pack(7, 1, 0, null), null).And.Param("ID").Equal(1)).ExecuteScalar<byte[]>("Data", null));
        // Removes both client 7 rows, leaving only the client 8 row.
        pt.Delete.Where(SQL.Equal(new IO.BreakPointServer.Pack(7, 1, 0, null), null)).Execute();
        Assert.Equal(1, pt.ExecuteCount);
    }

    [Fact]
    public void LogToATable()
    {
        // Log.SQLLog is static, so the table is set here and cleared to null at the end for other
        // tests.
        Log.SQLLog = new SQLiteInMemory().GetTable<Log>();
        Log.Write("hello");
        // The pause keeps the two timestamps apart, so ordering by Timestamp gives a settled
        // order.
        Thread.Sleep(20);
        Log.Write("world");
        Assert.Equal(new[] { "hello", "world" }, Log.SQLLog.Select.OrderBy("Timestamp").Asc.Execute().Select(l => l.log));
        Log.SQLLog = null;
    }
}
