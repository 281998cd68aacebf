using System;
using zaldarel;
using zaldarel.Geometry;

// A few jobs of the library on input built here.
class Program
{
    public class Person
    {
        [SQL.PrimaryKey, SQL.AutoIncrement] public long ID { get; set; }
        public string Name { get; set; }
        public long Age { get; set; }
    }

    static void Main()
    {
        var a = Mesh<double>.Cuboid(0, 0, 0, 2, 2, 2);
        var b = Mesh<double>.Cuboid(1, 1, 1, 2, 2, 2);
        // Cuboid takes a centre and then the sizes, so these boxes are [-1,1]³ and [0,2]³. They
        // share a unit cube, so the union is 8 + 8 − 1 = 15.
        Console.WriteLine("Volume of the union of two boxes: " + (a + b).Volume);

        Console.WriteLine("JSON of a small object: " + new Person { ID = 1, Name = "Ann", Age = 31 }.ToJsonStream());

        var table = new SQLiteInMemory().GetTable<Person>();
        table.Insert(new Person { Name = "Ann", Age = 31 }).Execute();
        table.Insert(new Person { Name = "Bob", Age = 25 }).Execute();
        foreach (var p in table.Select.OrderBy("Age").Asc.Execute())
            Console.WriteLine($"SQLite row: {p.ID} {p.Name} {p.Age}");
    }
}
