/*
 * Checks report rendering, function parameters and results, custom buttons and prompt templates in
 * Sales. GetReport returns a list whose element type depends on the format: a string for HTML, a
 * byte array of SVG for images and a MemoryStream for PDF. A function is run by fetching its
 * parameter list, filling each Value, and posting the list back, so the order GetFunctionParams
 * returns decides where each value goes.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PellaTia.Tests;

[Collection("server")]
public class ReportTests(ServerFixture server)
{
    [Fact]
    public void ReportsRenderTheRowsOfTheChosenCountry()
    {
        var client = server.Client();
        // Country=2 limits the report to that country's customers, so the customer from country 1
        // must be absent.
        var html = (string)client.GetReport("Sales", "SalesReport", LantadexReportType.Html, "Country=2").Single();
        Assert.Contains("<td>Giulia Rossi</td>", html);
        Assert.DoesNotContain("Nikos", html);

        var svg = Encoding.UTF8.GetString((byte[])client.GetReport("Sales", "SalesReport", LantadexReportType.Images, "Country=1").Single());
        Assert.StartsWith("<svg", svg);
        Assert.Contains("Nikos Papadopoulos | Greece | 2024-01-10 | 100", svg);

        var pdf = Encoding.Latin1.GetString(((MemoryStream)client.GetReport("Sales", "SalesReport", LantadexReportType.Pdf, "Country=1").Single()).ToArray());
        Assert.StartsWith("%PDF-", pdf);
        // The row joins id, customer, country, date and amount with pipes inside a bracketed PDF
        // string.
        Assert.Contains("(2 | Nikos Papadopoulos | Greece | 2024-02-05 | 250.5) '", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
    }

    [Fact]
    public void FunctionParamsAreTypedByTheirNames()
    {
        var client = server.Client();
        var parameters = client.GetFunctionParams("Sales", "OrderTotal");
        // ToStringList(true) gives display names; false gives the full names, whose _numeric
        // suffix matches the Numeric type asserted next.
        Assert.Equal(["Quantity", "Price"], parameters.ToStringList(true));
        Assert.Equal(["Quantity_numeric", "Price_numeric"], parameters.ToStringList(false));
        Assert.All(parameters, p => Assert.Equal(LantadexParamType.Numeric, p.ParamType));

        var country = client.GetFunctionParams("Sales", "CountrySales").Single();
        Assert.Equal((LantadexParamType.Combobox, "Country"), (country.ParamType, country.DisplayName));
        // A combobox parameter carries its choices in Options.
        Assert.Equal(["Greece", "Italy", "Spain"], country.Options);
        Assert.Equal(LantadexParamType.DateTime, client.GetFunctionParams("Sales", "OrdersSince").Single().ParamType);
        Assert.Equal(LantadexParamType.Checkbox, client.GetFunctionParams("Sales", "CustomerList").Single().ParamType);
        Assert.Equal(LantadexParamType.Text, client.GetFunctionParams("Sales", "CustomerAddress").Single().ParamType);
    }

    [Fact]
    public void FunctionsAnswerByTheirKindFromTheValuesSent()
    {
        var client = server.Client();
        LantadexFunctionResult Execute(string function, params string[] values)
        {
            var parameters = client.GetFunctionParams("Sales", function);
            // Values are assigned by position in the returned parameter list.
            for (var i = 0; i < values.Length; i++) parameters[i].Value = values[i];
            return client.ExecuteFunctionPost("Sales", function, parameters);
        }

        // Quantity 3 × Price 2.5 gives the 7.5 in the message.
        var message = Execute("OrderTotal", "3", "2.5");
        Assert.Equal((LantadexFunctionResultType.Message, "Total: 7.5"), (message.ResultType, message.Content));
        var map = Execute("CustomerAddress", "Giulia");
        Assert.Equal((LantadexFunctionResultType.Map, "Giulia Rossi, Italy"), (map.ResultType, map.Content));
        var browse = Execute("OrdersSince", "2024-02-01");
        Assert.Equal(LantadexFunctionResultType.Browse, browse.ResultType);
        // A browse result is a URL carrying the date sent and a count.
        Assert.StartsWith("https://example.com/orders?since=2024-02-01&count=", browse.Content);
        var data = Execute("CountrySales", "Greece");
        Assert.Equal(LantadexFunctionResultType.Data, data.ResultType);
        // Data results arrive as JSON objects in ContentObjects; Greece's 350.5 equals its
        // dashboard sum.
        Assert.Equal(350.5m, ((JObject)data.ContentObjects.Single())["Amount"].Value<decimal>());
        // With the checkbox false, the list includes one customer and leaves out another, as the
        // assertions show.
        var html = Execute("CustomerList", "false");
        Assert.Equal(LantadexFunctionResultType.HTML, html.ResultType);
        Assert.Contains("<td>Carlos Garcia</td><td>2023-11-20</td>", html.Content);
        Assert.DoesNotContain("Nikos", html.Content);
    }

    [Fact]
    public void CustomButtonsUseTheCurrentObjectAndTheirParams()
    {
        var client = server.Client();
        Assert.Equal(["Message"], client.GetCustomButtonParams("Sales", "Customers", "Greet"));
        var carlos = client.GetDataAsObjects("Sales", "Customers", "Id=3").Single();
        // A button receives the current object and its own parameters by name, and the reply
        // builds on the object's Name.
        var greet = client.ExecuteCustomButton("Sales", "Customers", carlos, "Greet", [new LantadexFunctionParam { Name = "Message", Value = "welcome back" }]);
        Assert.Equal((LantadexFunctionResultType.Message, "Dear Carlos Garcia, welcome back"), (greet.ResultType, greet.Content));

        Assert.Equal(["Zoom"], client.GetCustomButtonParams("Sales", "Customers", "Locate"));
        var locate = client.ExecuteCustomButton("Sales", "Customers", carlos, "Locate", [new LantadexFunctionParam { Name = "Zoom", Value = "12" }]);
        Assert.Equal((LantadexFunctionResultType.Map, "Carlos Garcia, Spain 12"), (locate.ResultType, locate.Content));
        // The name changed only in memory reaches the button intact, non-Latin letters included,
        // so the object's current values are what is sent.
        carlos.SetValue("Name", "Κάρλος Γκαρσία");
        Assert.Equal("Dear Κάρλος Γκαρσία, welcome back", client.ExecuteCustomButton("Sales", "Customers", carlos, "Greet", [new LantadexFunctionParam { Name = "Message", Value = "welcome back" }]).Content);
    }

    [Fact]
    public void PromptTemplatesAreListed()
    {
        var templates = server.Client().ListAiPromptTemplates("Sales");
        // Templates come in this order, each checked as description, prompt and image joined by
        // pipes.
        Assert.Equal(["Orders report|List all Orders with their amounts|orders.png", "Customers report|Show the Customers and their balance|customers.png"],
            templates.Select(t => $"{t.Description}|{t.Prompt}|{t.Image}"));
    }
}
