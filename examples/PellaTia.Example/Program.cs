// The example: dotnet run --project examples/PellaTia.Example -- URL USER PASSWORD
using System.Data;
using PellaTia;

// Takes URL, user and password from the first three command-line arguments, so running with fewer
// throws IndexOutOfRangeException.
var client = new PellaTiaClient(args[0], args[1], args[2]);
var user = client.GetUserInfo();
Console.WriteLine($"Signed in as {user.FirstName} {user.LastName}");
foreach (var project in client.ListProjects())
{
    Console.WriteLine($"Project {project.Name}");
    // Objects are looked up per project by its name.
    foreach (var obj in client.ListObjects(project.Name))
    {
        Console.WriteLine($"  {obj.Name} ({obj.ObjectType})");
    }
}
Console.WriteLine("Sales / Customers:");
foreach (DataRow row in client.GetData("Sales", "Customers", "").Rows)
{
    // Byte arrays print as their length and DateTime values as dates only, while other values use
    // their own ToString, so DBNull shows as an empty cell.
    Console.WriteLine("  " + string.Join(" | ", row.ItemArray.Select(v => v is byte[] bytes ? $"{bytes.Length} bytes" : v is DateTime date ? date.ToString("yyyy-MM-dd") : v)));
}
