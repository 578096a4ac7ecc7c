/*
 * Checks the data calls against the Sales project: typed tables, mapping rows into Customer and
 * Order or into objects built from the server's object definition, dashboard sums, parameter
 * choices, child records and saving records back. The same filter text, such as Id=2, serves
 * GetData, GetDataAsObjects and the generic overloads. Several steps write rows (customers 20 to
 * 22, order 30) that later reads in the same test depend on.
 */
using System.Data;
using Xunit;

namespace PellaTia.Tests;

/// <summary>
/// Property names match Customers column names, which the typed GetData overload uses to fill an
/// instance per row.
/// </summary>
public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
    public DateTime Since { get; set; }
    public decimal Balance { get; set; }
}

/// <summary>
/// Matches the Orders columns; it is used to save an order, to receive child rows, and as a
/// two-column parent in a child lookup.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime OrderDate { get; set; }
    public decimal Amount { get; set; }
}

[Collection("server")]
public class DataTests(ServerFixture server)
{
    [Fact]
    public void GetDataTypesTheColumnsAndFiltersByParameter()
    {
        var table = server.Client().GetData("Sales", "Customers", "");
        Assert.Equal(typeof(bool), table.Columns["Active"].DataType);
        Assert.Equal(typeof(DateTime), table.Columns["Since"].DataType);
        Assert.Equal(typeof(byte[]), table.Columns["Photo"].DataType);
        // A reference column carries its target in metadata: Namespace holds Table.IdColumn and
        // Caption holds Table.DisplayColumn.
        Assert.Equal(("Countries.Id", "Countries.Name"), (table.Columns["Country"].Namespace, table.Columns["Country"].Caption));
        Assert.Equal(new DateTime(2021, 3, 15), table.Rows[0]["Since"]);

        // Country=1 keeps only the single customer whose country id is 1.
        var greeks = server.Client().GetData("Sales", "Customers", "Country=1");
        Assert.Equal(["Nikos Papadopoulos"], greeks.Rows.Cast<DataRow>().Select(r => r["Name"]));
    }

    [Fact]
    public void GetDataIntoObjectsOfAClassAndOfTheObjectDefinition()
    {
        var client = server.Client();
        var giulia = client.GetData<Customer>("Sales", "Customers", "Id=2").Single();
        Assert.Equal(("Giulia Rossi", true, new DateTime(2022, 7, 1), 80m), (giulia.Name, giulia.Active, giulia.Since, giulia.Balance));

        // In the JSON definition a reference column is a REF: string of table, id column, display
        // column and a value, here 0.
        Assert.Contains("\"Country\":\"REF:Countries:Id:Name:0\"", client.GetObjectDefAsJson("Sales", "Customers"));
        // The definition object's runtime type has property types that follow the columns, with
        // LantadexReferenceField for references.
        var definition = client.GetObjectDef("Sales", "Customers").GetType();
        Assert.Equal(typeof(int), definition.GetProperty("Id").PropertyType);
        Assert.Equal(typeof(decimal), definition.GetProperty("Balance").PropertyType);
        Assert.Equal(typeof(byte[]), definition.GetProperty("Photo").PropertyType);
        Assert.Equal(typeof(LantadexReferenceField), definition.GetProperty("Country").PropertyType);

        var nikos = client.GetDataAsObjects("Sales", "Customers", "Id=1").Single();
        var country = (LantadexReferenceField)nikos.GetProperty("Country").GetValue(nikos);
        Assert.Equal(("1", "Countries", "Id", "Name"), (country.Value, country.RefTable, country.RefId, country.RefDisplayField));
        Assert.Equal(150.25m, nikos.GetProperty("Balance").GetValue(nikos));
        Assert.Equal(new DateTime(2021, 3, 15), nikos.GetProperty("Since").GetValue(nikos));
    }

    [Fact]
    public void DashboardSumsChangeWhenAnOrderIsSaved()
    {
        var client = server.Client();
        Assert.Equal(LantadexChartType.Bar, client.ListDashboards("Sales").Single(d => d.Name == "SalesByCountry").ChartType);
        // Fetches the dashboard fresh on each call and picks the row for one country; Amount
        // arrives as a string and is parsed to decimal.
        decimal Amount(string country) =>
            decimal.Parse((string)client.GetDashboardData("Sales", "SalesByCountry").Select($"Country = '{country}'").Single()["Amount"]);

        Assert.Equal(350.5m, Amount("Greece"));
        var italy = Amount("Italy");
        // Customer 2 belongs to Italy, so saving this order raises Italy's sum by exactly 12.5,
        // measured against the value read just before.
        client.UpdateObject("Sales", "Orders", new Order { Id = 30, CustomerId = 2, OrderDate = new DateTime(2024, 4, 1), Amount = 12.5m });
        Assert.Equal(italy + 12.5m, Amount("Italy"));
    }

    [Fact]
    public void ParamsListTheirChoicesFromTheData()
    {
        var client = server.Client();
        // Customers has two parameters: the first lists three countries keyed by id, and Name
        // offers no preset values.
        Assert.Equal(["Country", "Name"], client.GetParams("Sales", "Customers"));
        var parameters = client.GetParamsWithData("Sales", "Customers");
        Assert.Equal("Italy", parameters[0].Values["2"]);
        Assert.Equal(3, parameters[0].Values.Count);
        Assert.Empty(parameters[1].Values);
    }

    [Fact]
    public void ChildDataGivesOnlyThatCustomersOrders()
    {
        var client = server.Client();
        var actions = client.GetActions("Sales", "Customers");
        var orders = actions.Single(a => a.ActionType == LantadexActionType.Child);
        // ForeignColumns and LocalColumns pair up by position, here linking Orders.CustomerId to
        // Customers.Id.
        Assert.Equal(("Orders", "CustomerId", "Id"), (orders.ForeignTable, orders.ForeignColumns.Single(), orders.LocalColumns.Single()));
        Assert.Equal(["Greet", "Locate"], actions.Where(a => a.ActionType == LantadexActionType.CustomButton).Select(a => a.Caption));

        var giulia = client.GetData("Sales", "Customers", "Id=2").Rows[0];
        // The parent can be a DataRow, a Customer or a definition object; only its local column
        // values matter, so new Customer { Id = 2 } is enough.
        var rows = client.GetChildData("Sales", orders, giulia).Rows.Cast<DataRow>();
        Assert.All(rows, r => Assert.Equal("2", r["CustomerId"]));
        Assert.Contains(rows, r => (string)r["Id"] == "4");
        var asOrders = client.GetChildData<Order>("Sales", orders, new Customer { Id = 2 });
        Assert.Equal(rows.Count(), asOrders.Count);
        Assert.Equal(40.25m, asOrders.Single(o => o.Id == 4).Amount);
        var asObjects = client.GetChildDataAsObjects("Sales", orders, new Customer { Id = 1 });
        Assert.All(asObjects, o => Assert.Equal("1", o.GetProperty("CustomerId").GetValue(o).ToString()));
        Assert.Equal(2, asObjects.Count);

        // With two column pairs, both must match, so CustomerId 1 with Id 2 yields only order 2.
        var sameOrder = new LantadexAction { ActionType = LantadexActionType.Child, ForeignTable = "Orders", ForeignColumns = ["CustomerId", "Id"], LocalColumns = ["CustomerId", "Id"] };
        Assert.Equal([2], client.GetChildData<Order>("Sales", sameOrder, new Order { CustomerId = 1, Id = 2 }).Select(o => o.Id));
        Assert.Single(client.GetChildDataAsObjects("Sales", sameOrder, new Order { CustomerId = 1, Id = 2 }));
    }

    [Fact]
    public void SavedRecordsAreReadBack()
    {
        var client = server.Client();
        var customer = client.GetObjectDef("Sales", "Customers");
        customer.SetValue("Id", 20);
        customer.SetValue("Name", "Anna Schmidt");
        customer.SetValue("Active", true);
        customer.SetValue("Since", new DateTime(2024, 5, 6));
        customer.SetValue("Photo", new byte[] { 1, 2, 3 });
        customer.SetValue("Balance", 9.75m);
        ((LantadexReferenceField)customer.GetProperty("Country").GetValue(customer)).Value = 2;
        // Country is given through the reference field's Value; in the table read back, it and
        // Balance appear as strings.
        client.UpdateObject("Sales", "Customers", customer);
        var row = client.GetData("Sales", "Customers", "Id=20").Rows[0];
        Assert.Equal(["Anna Schmidt", "2", true, new DateTime(2024, 5, 6), "9.75"], new[] { row["Name"], row["Country"], row["Active"], row["Since"], row["Balance"] });
        Assert.Equal(new byte[] { 1, 2, 3 }, row["Photo"]);

        row["Name"] = "Anna Weber";
        row["Active"] = false;
        // A DataRow from GetData can be edited and passed straight back to UpdateObject.
        client.UpdateObject("Sales", "Customers", row);
        var read = client.GetDataAsObjects("Sales", "Customers", "Id=20").Single();
        Assert.Equal(["Anna Weber", false], new[] { read.GetProperty("Name").GetValue(read), read.GetProperty("Active").GetValue(read) });

        read.SetValue("Balance", 1.5m);
        // UpdateObjectEx saves the new Balance, and the Country set earlier stays 2.
        client.UpdateObjectEx("Sales", "Customers", read);
        row = client.GetData("Sales", "Customers", "Id=20").Rows[0];
        Assert.Equal(["1.5", "2"], new[] { row["Balance"], row["Country"] });

        // Saved without a photo: a definition object leaves it null, a new row leaves it and the date empty.
        var noPhoto = client.GetObjectDef("Sales", "Customers");
        noPhoto.SetValue("Id", 21);
        noPhoto.SetValue("Name", null);
        ((LantadexReferenceField)noPhoto.GetProperty("Country").GetValue(noPhoto)).Value = 3;
        client.UpdateObject("Sales", "Customers", noPhoto);
        var newRow = client.GetData("Sales", "Customers", "Id=1").NewRow();
        (newRow["Id"], newRow["Name"], newRow["Country"], newRow["Active"], newRow["Balance"]) = ("22", "Lena Fischer", "2", true, "0");
        client.UpdateObject("Sales", "Customers", newRow);
        // Id >= 21 yields both later rows in id order: the null name reads back as an empty
        // string, followed by the name from the new DataRow.
        Assert.Equal(["", "Lena Fischer"], client.GetData("Sales", "Customers", "").Select("Id >= 21").Select(r => r["Name"]));

        // Saving to a read-only object is refused with a message naming it.
        var error = Assert.Throws<Exception>(() => client.UpdateObject("Sales", "Countries", new { Id = 4, Name = "France" }));
        Assert.Equal("ERROR: Countries is read-only", error.Message);
    }
}
