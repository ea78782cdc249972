/*
 * The smallest TalleLin program: it creates a database file, adds a table, inserts rows with
 * parameters inside a transaction and prints them back. The file name may be given as the first
 * argument; it defaults to example.tl in the current folder.
 */
using TalleLin.Data;

var path = args.Length > 0 ? args[0] : "example.tl";
using var connection = new TalleLinConnection($"Data Source={path}");
connection.Open();

using (var create = new TalleLinCommand("CREATE TABLE IF NOT EXISTS fruit (id INTEGER PRIMARY KEY, name TEXT NOT NULL, price DECIMAL(6,2))", connection))
    create.ExecuteNonQuery();

using (var transaction = connection.BeginTransaction())
{
    using var insert = new TalleLinCommand("INSERT INTO fruit (name, price) VALUES (@name, @price)", connection) { Transaction = transaction };
    foreach (var (name, price) in new[] { ("apple", 1.20m), ("pear", 0.95m), ("fig", 3.10m) })
    {
        insert.Parameters.Clear();
        insert.Parameters.AddWithValue("@name", name);
        insert.Parameters.AddWithValue("@price", price);
        insert.ExecuteNonQuery();
    }
    transaction.Commit();
}

using var select = new TalleLinCommand("SELECT id, name, price FROM fruit ORDER BY id", connection);
using var reader = select.ExecuteReader();
while (reader.Read())
    Console.WriteLine($"{reader.GetInt64(0),3}  {reader.GetString(1),-8} {reader.GetDecimal(2),6}");
