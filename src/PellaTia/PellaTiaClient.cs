/*
 * Wraps a remote service's HTTP API as blocking calls. Most public methods build a relative URL
 * with project and object names in the query string, pass it with a fresh HttpClient to
 * NetCore.GetProtectedResource or NetCore.PostProtectedResource, and turn the returned JSON text
 * into lists, DataTables, streams or reflection-built objects. The constructor copies the base
 * URL, credentials and key into NetCore's static members, so every instance shares them. Cell
 * values carry the prefixes BLOB:, DT: and REF:, which the table readers turn into typed columns
 * and the update methods write back. Most parse failures are rethrown as a plain Exception whose
 * message is the raw response text.
 */
using System.Data;
using PellaTia.Classes;
using System.Reflection;
using System.Reflection.Emit;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PellaTia
{
    public class PellaTiaClient
    {
        /// <summary>
        /// Credentials and key are kept on the instance. The constructor also copies them into
        /// NetCore's static members, so the values set by the last constructor are the ones every
        /// instance shares.
        /// </summary>
        string _Username;
        string _Password;
        string _OpenAiKey;

        //BASE URL API
        string _BaseURL;

        string _token;

        /// <summary>
        /// Decodes base64 into a MemoryStream over the decoded bytes. Invalid input is swallowed
        /// and null is returned, so GetReport can receive a null element instead of a failure.
        /// StringFromBase64 below does not catch, so its errors reach the caller's catch.
        /// </summary>
        private MemoryStream StreamFromBase64(string base64String)
        {
            MemoryStream stream = null;
            try
            {
                var bytes = Convert.FromBase64String(base64String);
                stream = new MemoryStream(bytes);
            }
            catch(Exception ex)
            {

            }
            return stream;
        }

        /// <summary>
        /// Decodes base64 and reads the bytes as UTF-8. A malformed string throws FormatException,
        /// and ExecuteFunctionPost relies on that to fall back to the undecoded HTML text.
        /// </summary>
        private string StringFromBase64(string base64String)
        {
            var bytes = Convert.FromBase64String(base64String);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Appends the text as an unnamed text/plain UTF-8 part to the given multipart body. It
        /// uses no instance state, which is why it can be static.
        /// </summary>
        public static void AddMultipart(string content, MultipartFormDataContent hContent)
        {
            hContent.Add(new StringContent(content, System.Text.Encoding.UTF8, "text/plain"));
        }

        /// <summary>
        /// Reads the signed-in user's record; the AI methods call this before each request to check
        /// flags such as AiReports or AiScanner. The response must be a JSON array. Exactly one
        /// element is deserialized, while zero or several elements leave a default-constructed
        /// LantadexUserInfo. A response that is not a JSON array makes the catch throw an Exception
        /// carrying the response text, and the original exception is dropped.
        /// </summary>
        public LantadexUserInfo GetUserInfo()
        {
            var ret = new LantadexUserInfo();
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, "/api/user/GetUserInfo");
                try
                {
                    var items = JsonConvert.DeserializeObject<JArray>(response);
                    if (items.Count == 1)
                    {
                        ret = JsonConvert.DeserializeObject<LantadexUserInfo>((items[0]).ToString());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }


        /// <summary>
        /// Stores the settings and copies them into static members of NetCore, so creating a client
        /// is what configures NetCore. A second PellaTiaClient with other credentials replaces the
        /// values that every existing instance uses. aOpenAiKey is an empty string when omitted.
        /// </summary>
        public PellaTiaClient(string aURL, string aUsername, string aPassword, string aOpenAiKey = "")
        {
            _BaseURL = aURL;

            _Username = aUsername;
            _Password = aPassword;
            _OpenAiKey = aOpenAiKey;

            NetCore.Username = _Username;
            NetCore.Password = _Password;
            NetCore.BaseURL = _BaseURL;
            NetCore.OpenAiKey = _OpenAiKey;
        }

        /// <summary>
        /// Expects a JSON string array whose entries have the form name|image. For "Sales|icon.png"
        /// the project gets Name "Sales" and Image "icon.png". Text after a second pipe is ignored.
        /// An entry without any pipe makes index [1] throw, which surfaces as an Exception carrying
        /// the whole response.
        /// </summary>
        public List<LantadexProject> ListProjects()
        {

            var ret = new List<LantadexProject>();

            using (var client = new HttpClient())
            {

                var response = NetCore.GetProtectedResource(client, "/api/project/ListProjects");

                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        var project = new LantadexProject();
                        project.Name = item.Split('|')[0];
                        project.Image = item.Split('|')[1];
                        ret.Add(project);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;
        }

        /// <summary>
        /// Lists a project's objects from a JSON array of objects. Property names are object names,
        /// and string values are pipe-separated descriptors. Each property of each array element
        /// becomes a LantadexObject; a property whose value is null or empty is skipped.
        /// </summary>
        public List<LantadexObject> ListObjects(string aProjectName)
        {

            var ret = new List<LantadexObject>();

            using (var client = new HttpClient())
            {
                
                var url = $"/api/project/ListObjects?proj={aProjectName}";
                var response = NetCore.GetProtectedResource(client, url);
                var val = "";

                try
                {

                    var arr = JsonConvert.DeserializeObject<JArray>(response);
                    foreach (var item in arr)
                    {
                        var it = item.AsEnumerable();
                        for (var i = 0; i < it.Count(); i++)
                        {
                            var obj = it.ElementAt(i);
                            var element = new LantadexObject();
                            // The name comes from the JSON path: "[0].Orders" becomes "Orders",
                            // and a quoted path such as "[0]['Order Lines']" becomes "Order
                            // Lines". Only the "[0]" prefix is stripped, so properties of a later
                            // array element keep a prefix such as "[1].".
                            element.Name = obj.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");
                            // obj is a JProperty, so First is its value token. A JSON null yields
                            // a null string, and the test below then skips the element.
                            val = obj.First != null ? obj.First.Value<string>() : "";
                            if (string.IsNullOrEmpty(val) == false)
                            {
                                // The descriptor layout is type|category|image|readonly. For
                                // "Report|Finance|chart.png|true" the element is a Report in
                                // category Finance with image chart.png and ReadOnly true. A type
                                // outside the four cases leaves ObjectType at its default. Fewer
                                // than four parts throws IndexOutOfRangeException, which is
                                // reported as an Exception holding the response.
                                switch (val.Split('|')[0])
                                {
                                    case "DataEntry":
                                        element.ObjectType = LantadexObjectType.DataEntry;
                                        break;
                                    case "Report":
                                        element.ObjectType = LantadexObjectType.Report;
                                        break;
                                    case "Function":
                                        element.ObjectType = LantadexObjectType.Function;
                                        break;
                                    case "Dashboard":
                                        element.ObjectType = LantadexObjectType.Dashboard;
                                        break;
                                }
                                element.Category = val.Split('|')[1];
                                element.Image = val.Split('|')[2];
                                // bool.TryParse accepts "true" and "false" in any letter case. Any
                                // other text, including an empty fourth part, gives ReadOnly false
                                // rather than an error.
                                element.ReadOnly = bool.TryParse(val.Split('|')[3], out var readOnly) && readOnly;
                                ret.Add(element);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }

            }

            return ret;
        }

        /// <summary>
        /// Calls the same ListObjects endpoint as ListObjects but builds LantadexDashboardObject
        /// items, reading the fourth descriptor part as a chart type instead of a read-only flag.
        /// Name extraction and the skipping of empty values work the same way.
        /// </summary>
        public List<LantadexDashboardObject> ListDashboards(string aProjectName)
        {

            var ret = new List<LantadexDashboardObject>();

            using (var client = new HttpClient())
            {

                var url = $"/api/project/ListObjects?proj={aProjectName}";

                var response = NetCore.GetProtectedResource(client, url);
                var val = "";

                try
                {
                    var arr = JsonConvert.DeserializeObject<JArray>(response);
                    foreach (var item in arr)
                    {
                        var it = item.AsEnumerable();
                        for (var i = 0; i < it.Count(); i++)
                        {
                            var obj = it.ElementAt(i);
                            var element = new LantadexDashboardObject();
                            element.Name = obj.Path.Replace("[0].", "").Replace("[0]['", "").Replace("']", "");
                            val = obj.First != null ? obj.First.Value<string>() : "";
                            if (string.IsNullOrEmpty(val) == false)
                            {
                                switch (val.Split('|')[0])
                                {
                                    case "DataEntry":
                                        element.ObjectType = LantadexObjectType.DataEntry;
                                        break;
                                    case "Report":
                                        element.ObjectType = LantadexObjectType.Report;
                                        break;
                                    case "Function":
                                        element.ObjectType = LantadexObjectType.Function;
                                        break;
                                    case "Dashboard":
                                        element.ObjectType = LantadexObjectType.Dashboard;
                                        break;
                                }
                                element.Category = val.Split('|')[1];
                                element.Image = val.Split('|')[2];
                                // The fourth part names the chart: "" maps to None, and "Bar",
                                // "Pie" and "Line" map to their enum values. Any other text,
                                // including a letter-case variant such as "bar", leaves ChartType
                                // at its default. For "Dashboard|Sales|d.png|Pie" the element is a
                                // Dashboard with a Pie chart.
                                switch (val.Split('|')[3])
                                {
                                    case "":
                                        element.ChartType = LantadexChartType.None;
                                        break;
                                    case "Bar":
                                        element.ChartType = LantadexChartType.Bar;
                                        break;
                                    case "Pie":
                                        element.ChartType = LantadexChartType.Pie;
                                        break;
                                    case "Line":
                                        element.ChartType = LantadexChartType.Line;
                                        break;
                                }
                                ret.Add(element);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }

            }

            return ret;
        }

        /// <summary>
        /// Fetches an object's rows as a JSON array of flat objects and loads them into a
        /// DataTable. Column names come from the first object's properties, so every later object
        /// is read by position and must list its values in the same order. All columns start as
        /// string and are retyped from the prefixes of the values. aParams is placed into the query
        /// string as given.
        /// </summary>
        public DataTable GetData(string aProjectName, string aObjectName, string aParams)
        {
            var ret = new DataTable();
            using (var client = new HttpClient())
            {
                var url = $"/api/data/GetData?project={aProjectName}&obj={aObjectName}&parameters={aParams}"; 
                object val = "";
                var valTyped = "";
                
                var response = NetCore.GetProtectedResource(client, url);
                JArray data = null;
                try
                {
                    data = JsonConvert.DeserializeObject<JArray>(response);
                    // data.First is the first row object. Enumerating it yields its properties,
                    // and each path minus the "[0]." prefix becomes a column name. An empty array
                    // leaves data.First null, so the Count call throws and the call fails with the
                    // response text.
                    var first = data.First.AsEnumerable();
                    for(var i =0; i < first.Count(); i++)
                    {
                        var item = first.ElementAt(i);
                        {
                            ret.Columns.Add(item.Path.Replace("[0].", ""));
                        }
                    }

                    var row = new List<object>();
                    // row is reused for every record: it is cleared, filled cell by cell in column
                    // order, and copied out with ToArray before Rows.Add, so no DataRow shares the
                    // list.
                    foreach (var item in data)
                    {
                        row.Clear();
                        first = item.AsEnumerable();
                        for (var i = 0; i < first.Count(); i++)
                        {
                            var cell = first.ElementAt(i);
                            // Value<object>() unwraps the JValue into its CLR value: strings stay
                            // strings, JSON numbers become long or double, and booleans become
                            // bool. That is why a boolean is recognised below by its text "True"
                            // or "False".
                            val = cell.First != null ? cell.First.Value<object>() : "";
                            if (val != null)
                            {
                                valTyped = val.ToString();
                                // A "BLOB:" value carries base64 after the prefix. The trimmed
                                // text goes through FromBase64ToBytes, and the column is switched
                                // to byte[]. DataTable accepts a DataType change only while the
                                // column holds no data, so the switch succeeds for the first
                                // record. On later records the column already has the new type,
                                // and the check skips it.
                                if (valTyped.StartsWith("BLOB:"))
                                {
                                    val = valTyped.Split("BLOB:")[1].Trim();
                                    val = val.ToString().FromBase64ToBytes();
                                    if(ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(byte[]);
                                }
                                else if (valTyped.StartsWith("DT:"))
                                {
                                    // A "DT:" value is parsed with DateTime.TryParse under the
                                    // current culture. Text that fails to parse yields
                                    // DateTime.MinValue rather than an error, and the column
                                    // becomes DateTime on the first record.
                                    DateTime dt;
                                    DateTime.TryParse(valTyped.Split("DT:")[1].Trim(), out dt);
                                    val = dt;
                                    if (ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(DateTime);
                                }
                                else if (valTyped.StartsWith("REF:"))
                                {
                                    // A reference value has the form REF:table:id:display:value,
                                    // and only the last segment is stored. For
                                    // "REF:Customers:CustId:CustName:42" the cell gets "42". The
                                    // first such value also sets the column Namespace to
                                    // "Customers.CustId" and Caption to "Customers.CustName".
                                    // Later values leave them alone because Namespace is no longer
                                    // empty.
                                    var parts = valTyped.Split(":");
                                    val = parts[parts.Length-1].Trim();
                                    if(ret.Columns[i].Namespace.Trim() == string.Empty)
                                    {
                                        ret.Columns[i].Namespace = parts[1] + "." + parts[2];
                                        ret.Columns[i].Caption = parts[1] + "." + parts[3];
                                    }
                                   
                                }
                                else if ((valTyped == "True" || valTyped == "False") && ret.Columns[i].DataType == typeof(string))
                                {
                                    // JSON booleans arrive as bool, whose text is "True" or
                                    // "False", so the column becomes bool. Only a column still
                                    // typed string is switched, so a column already retyped by a
                                    // prefix keeps its type.
                                    ret.Columns[i].DataType = typeof(bool);
                                }
                                row.Add(val);
                            }
                        }
                        // Rows.Add converts each object to its column's type. A string that does
                        // not fit a retyped column raises an exception here, and the catch reports
                        // it with the response text.
                        ret.Rows.Add(row.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;

        }

        /// <summary>
        /// Loads the table through GetData and copies each row into a new TObject, matching public
        /// properties to columns by exact, case-sensitive name. TObject needs a public
        /// parameterless constructor for Activator.CreateInstance. A type with no public properties
        /// returns an empty list without reading rows.
        /// </summary>
        public List<TObject> GetData<TObject>(string aProjectName, string aObjectName, string aParams)
        {
            using (var tbl = this.GetData(aProjectName, aObjectName, aParams))
            {
                var ret = new List<TObject>();
                
                var props = new List<PropertyInfo>(typeof(TObject).GetProperties());
                if (props.Count == 0) return ret;

                DataTableReader reader = tbl.CreateDataReader();
                object val = null;
                List<int> propsIndex = new List<int>();
                List<int> fieldsIndex = new List<int>();
                // Builds two parallel lists: for each property and column with equal names,
                // propsIndex holds the property position and fieldsIndex holds the column position
                // at the same index. For properties Id, Name and columns Name, Id, Extra the lists
                // become [0,1] and [1,0], and column Extra has no entry.
                for(var i =0; i < props.Count; i++)
                {
                    for(var j = 0; j < reader.FieldCount; j++)
                    {
                        if (props[i].Name == reader.GetName(j))
                        {
                            propsIndex.Add(i);
                            fieldsIndex.Add(j);
                        }
                    }
                }

                var ind = -1;
                while (reader.Read())
                {
                    var obj = Activator.CreateInstance<TObject>();
                    for (var i = 0;i< reader.FieldCount; i++)
                    {
                        val = reader.GetValue(i);
                        // IndexOf returns the first match or -1. Columns with no matching property
                        // are skipped, as are DBNull cells, so such properties keep their
                        // constructor values.
                        ind = fieldsIndex.IndexOf(i);
                        
                        if ( val.GetType() == typeof(System.DBNull) || ind < 0)
                        {
                            continue;
                        }
                        // Guid values are turned into text before conversion, so they can be
                        // assigned to string properties.
                        if (val.GetType() == typeof(System.Guid))
                        {
                            val = val.ToString();
                        }
                        // Conversions follow the property type: DateTime and decimal go through
                        // Convert, and int goes through int.Parse of the text. These steps run
                        // outside the try below, so text such as "abc" for an int property raises
                        // FormatException to the caller instead of falling back to a string.
                        if (props[propsIndex[ind]].PropertyType == typeof(System.DateTime))
                        {
                            val = Convert.ToDateTime(val);
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(decimal))
                        {
                            val = Convert.ToDecimal(val);
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(int))
                        {
                            val = int.Parse(val.ToString());
                        }
                     
                        // If SetValue rejects the value, usually because the types differ, a
                        // second attempt passes its text instead. That works for string properties
                        // but throws again for others, and this second exception is not caught.
                        try
                        {
                            props[propsIndex[ind]].SetValue(obj, val  , null);
                        }
                        catch
                        {
                            props[propsIndex[ind]].SetValue(obj, val.ToString(), null);
                        }
                        
                    }
                   
                    ret.Add(obj);
                }
                return ret;
            }
        }

        /// <summary>
        /// Works like GetData&lt;TObject&gt;, but the target type is the runtime class that
        /// GetObjectDef builds for the same object. Every item in the list is therefore an instance
        /// of one emitted type whose properties match the object's fields. Separate calls create
        /// distinct types, so items from two calls are not of the same Type even though the class
        /// names match.
        /// </summary>
        public List<object> GetDataAsObjects(string aProjectName, string aObjectName, string aParams)
        {
            using (var tbl = this.GetData(aProjectName, aObjectName, aParams))
            {
                var ret = new List<object>();
                var objDef = this.GetObjectDef(aProjectName, aObjectName);
                var props = new List<PropertyInfo>(objDef.GetType().GetProperties());
                if (props.Count == 0) return ret;

                DataTableReader reader = tbl.CreateDataReader();
                object val = null;
                List<int> propsIndex = new List<int>();
                List<int> fieldsIndex = new List<int>();
                for (var i = 0; i < props.Count; i++)
                {
                    for (var j = 0; j < reader.FieldCount; j++)
                    {
                        if (props[i].Name == reader.GetName(j))
                        {
                            propsIndex.Add(i);
                            fieldsIndex.Add(j);
                        }
                    }
                }

                var ind = -1;
                while (reader.Read())
                {
                    var obj = Activator.CreateInstance(objDef.GetType());
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        val = reader.GetValue(i);
                        ind = fieldsIndex.IndexOf(i);

                        if (val.GetType() == typeof(System.DBNull) || ind < 0 || val == null)
                        {
                            continue;
                        }
                        if (val.GetType() == typeof(System.Guid))
                        {
                            val = val.ToString();
                        }
                        if (props[propsIndex[ind]].PropertyType == typeof(System.DateTime))
                        {
                            val = Convert.ToDateTime(val);
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(decimal))
                        {
                            // Unlike GetData<TObject>, numbers use TryParse, so unparsable or
                            // empty text becomes 0 instead of an exception. Parsing follows the
                            // current culture, so "12.5" gives 12.5 only where the point is the
                            // decimal separator.
                            decimal dec = 0;
                            decimal.TryParse(val.ToString(), out dec);
                            val = dec;
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(int))
                        {
                            int z = 0;
                            int.TryParse(val.ToString(), out z);
                            val = z;
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(LantadexReferenceField))
                        {
                            // Each reference property gets a fresh LantadexReferenceField per row.
                            // Name, RefTable, RefId and RefDisplayField come from the template
                            // instance returned by GetObjectDef, and Value takes the cell, which
                            // GetData has already reduced to the trailing value segment. A new
                            // field per row keeps rows from sharing one object.
                            var rf = (LantadexReferenceField)props[propsIndex[ind]].GetValue(objDef);
                            val = new LantadexReferenceField() { Name = rf.Name, Value = val, RefTable = rf.RefTable, RefId = rf.RefId, RefDisplayField = rf.RefDisplayField };
                        }

                        try
                        {
                            props[propsIndex[ind]].SetValue(obj, val, null);
                        }
                        catch
                        {
                            props[propsIndex[ind]].SetValue(obj, val.ToString(), null);
                        }

                    }

                    ret.Add(obj);
                }
                return ret;
            }
        }

        /// <summary>
        /// Decodes rows exactly like GetData, but calls the GetDashboardData endpoint and sends no
        /// parameter string. Prefix handling, column retyping and error handling behave the same
        /// way.
        /// </summary>
        public DataTable GetDashboardData(string aProjectName, string aObjectName)
        {
            var ret = new DataTable();
            using (var client = new HttpClient())
            {
                var url = $"/api/data/GetDashboardData?project={aProjectName}&obj={aObjectName}"; 
                object val = "";
                var valTyped = "";
                
                var response = NetCore.GetProtectedResource(client, url);
                JArray data = null;
                try
                {
                    data = JsonConvert.DeserializeObject<JArray>(response);
                    var first = data.First.AsEnumerable();
                    for(var i =0; i < first.Count(); i++)
                    {
                        var item = first.ElementAt(i);
                        {
                            ret.Columns.Add(item.Path.Replace("[0].", ""));
                        }
                    }

                    var row = new List<object>();
                    foreach (var item in data)
                    {
                        row.Clear();
                        first = item.AsEnumerable();
                        for (var i = 0; i < first.Count(); i++)
                        {
                            var cell = first.ElementAt(i);
                            val = cell.First != null ? cell.First.Value<object>() : "";
                            if (val != null)
                            {
                                valTyped = val.ToString();
                                // This prefix handling mirrors GetData and the private
                                // GetChildData. A change to the BLOB:, DT: or REF: conventions has
                                // to be made in all three to keep their tables alike.
                                if (valTyped.StartsWith("BLOB:"))
                                {
                                    val = valTyped.Split("BLOB:")[1].Trim();
                                    val = val.ToString().FromBase64ToBytes();
                                    if(ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(byte[]);
                                }
                                else if (valTyped.StartsWith("DT:"))
                                {
                                    DateTime dt;
                                    DateTime.TryParse(valTyped.Split("DT:")[1].Trim(), out dt);
                                    val = dt;
                                    if (ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(DateTime);
                                }
                                else if (valTyped.StartsWith("REF:"))
                                {
                                    var parts = valTyped.Split(":");
                                    val = parts[parts.Length - 1].Trim();
                                    if(ret.Columns[i].Namespace.Trim() == string.Empty) {
                                        ret.Columns[i].Namespace = parts[1] + "." + parts[2];
                                        ret.Columns[i].Caption = parts[1] + "." + parts[3];
                                    }
                                }
                                else if ((valTyped == "True" || valTyped == "False") && ret.Columns[i].DataType == typeof(string))
                                {
                                    ret.Columns[i].DataType = typeof(bool);
                                }
                                row.Add(val);
                            }
                        }
                        ret.Rows.Add(row.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;

        }

        /// <summary>
        /// Reads an object's parameters together with their selectable values. Each property of the
        /// returned objects becomes one LantadexParam, named from its path without "[0].". Its
        /// string value is a comma list of description|id pairs.
        /// </summary>
        public List<LantadexParam> GetParamsWithData(string aProjectName, string aObjectName)
        {
            var ret = new List<LantadexParam>();

            using (var client = new HttpClient())
            {

                var url = $"/api/data/GetParamWithData?project={aProjectName}&obj={aObjectName}";
               
                var val = "";
                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    var arr = JsonConvert.DeserializeObject<JArray>(response);
                    foreach (var item in arr)
                    {
                        foreach (var x in item.AsEnumerable())
                        {
                            var param = new LantadexParam();
                            param.Name = x.Path.Replace("[0].", "");
                            param.Values = new Dictionary<string, string>();

                            val = x.First != null ? x.First.Value<string>() : "";
                            if (string.IsNullOrEmpty(val) == false)
                            {
                                // For "North|1,South|2", Values becomes {"1":"North","2":"South"},
                                // keyed by id. A pair without a pipe throws on duple[1], and a
                                // repeated id makes Dictionary.Add throw; both end in an Exception
                                // with the response text. Spaces around each half are trimmed, but
                                // a comma inside a description splits it.
                                var parts = val.Split(',');
                                foreach (var part in parts)
                                {
                                    var duple = part.Split('|');
                                    if (duple.Length == 0) continue;
                                    var id = duple[1].Trim();
                                    var description = duple[0].Trim();
                                    param.Values.Add(id, description);
                                }
                            }
                            // A parameter with an empty or null value is still added, with an
                            // empty Values dictionary.
                            ret.Add(param);
                        }

                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }


            }



            return ret;
        }

        /// <summary>
        /// Calls the same GetParamWithData endpoint as GetParamsWithData but keeps only the
        /// parameter names, so it costs the same request.
        /// </summary>
        public List<string> GetParams(string aProjectName, string aObjectName)
        {
            var ret = new List<string>();

            using (var client = new HttpClient())
            {

                var url = $"/api/data/GetParamWithData?project={aProjectName}&obj={aObjectName}";
                
                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    var arr = JsonConvert.DeserializeObject<JArray>(response);
                    foreach (var item in arr)
                    {
                        foreach (var x in item.AsEnumerable())
                        {
                            var param = x.Path.Replace("[0].", "");
                            ret.Add(param);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }


            }

            return ret;
        }

        /// <summary>
        /// Builds one LantadexAction per array element and assigns fields by property name. Unknown
        /// properties are ignored, and missing ones leave the action's defaults.
        /// </summary>
        public List<LantadexAction> GetActions(string aProjectName, string aObjectName)
        {
            var ret = new List<LantadexAction>();

            using (var client = new HttpClient())
            {
                var url = $"/api/action/GetActions?project={aProjectName}&obj={aObjectName}";

                var val = "";
                var name = "";
                var response = NetCore.GetProtectedResource(client, url);
                
                try
                {
                    var arr = JsonConvert.DeserializeObject<JArray>(response);
                    for (var i = 0; i < arr.Count; i++)
                    {
                        var item = arr[i];
                        var items = item.AsEnumerable();
                        var action = new LantadexAction();
                        for (var j = 0; j < items.Count(); j++)
                        {
                            var x = items.ElementAt(j);
                            // Paths carry the element's own index, e.g. "[2].Caption" for the
                            // third element. The prefix is therefore rebuilt from i rather than
                            // fixed to "[0].".
                            name = x.Path.Replace($"[{i}].", "");
                            val = x.First != null ? x.First.Value<string>() : "";

                            switch (name)
                            {
                                case "Caption":
                                    action.Caption =  val;
                                    break;
                                // The marker "CB" in ForeignTable makes a custom-button action;
                                // anything else makes a child action. ForeignTable keeps the raw
                                // text either way, and the private GetChildData later sends it as
                                // the action to execute.
                                case "ForeignTable":
                                    if (val == "CB")
                                    {
                                        action.ActionType = LantadexActionType.CustomButton;
                                    }
                                    else
                                    {
                                        action.ActionType = LantadexActionType.Child;
                                        
                                    }
                                    action.ForeignTable = val;
                                    break;
                                // Column lists are pipe-separated with empty entries dropped:
                                // "CustId|Region|" becomes ["CustId","Region"], and "CB" gives an
                                // empty list. GetChildData pairs LocalColumns and ForeignColumns
                                // by position, so both must list the same number of names in
                                // matching order.
                                case "ForeignColumns":
                                    if (val == "CB")
                                    {
                                        action.ForeignColumns = new List<string>();
                                    }
                                    else
                                    {                                        
                                        string[] array = val.Split("|", StringSplitOptions.RemoveEmptyEntries);
                                        action.ForeignColumns = [.. array];
                                    }
                                    break;
                                case "LocalColumns":
                                    if (val == "CB")
                                    {
                                        action.LocalColumns = new List<string>();
                                    }
                                    else
                                    {                                        
                                        string[] array = val.Split("|", StringSplitOptions.RemoveEmptyEntries);
                                         action.LocalColumns = [.. array];
                                    }
                                    break;
                                // Only "BLOB:" images are kept, and only the text between the
                                // first and second colon. For "BLOB:abc" Image is "abc". Values
                                // without that prefix leave Image unset.
                                case "Image":
                                    if (val.StartsWith("BLOB:"))
                                    {
                                        var parts = val.Split(":");
                                        if (parts.Length > 0)
                                        {

                                            try
                                            {
                                                action.Image = parts[1];
                                            }
                                            catch (Exception ex)
                                            {

                                            }
                                        }
                                        
                                    }
                                        
                                    break;

                            }
                        }
                        ret.Add(action);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs a child action for one row of the parent table. The filter pairs ForeignColumns[i]
        /// with the row's value in LocalColumns[i]. With LocalColumns [Id, Region], ForeignColumns
        /// [CustId, Zone] and a row with Id=7 and Region=North, the filter is
        /// "CustId=7,Zone=North". A LocalColumns name missing from the row's table throws
        /// ArgumentException, and a shorter ForeignColumns list throws ArgumentOutOfRangeException.
        /// </summary>
        public DataTable GetChildData(string aProjectName, LantadexAction aActionParam, DataRow aCurrentRow)
        {
            var ret = new DataTable();
            
            // Only Child actions can be run here; custom-button actions go through
            // ExecuteCustomButton.
            if (aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }
            
            var param = "";
            for(var i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                param += aActionParam.ForeignColumns[i] + "=" + aCurrentRow[aActionParam.LocalColumns[i]].ToString();
                if(i < aActionParam.LocalColumns.Count - 1)
                    param += ",";

            }

            ret = this.GetChildData(aProjectName, aActionParam, param);
            return ret;

        }

        /// <summary>
        /// Executes the action named by ForeignTable with the given filter string and decodes the
        /// rows exactly like GetData, including the prefix retyping of columns.
        /// </summary>
        private DataTable GetChildData(string aProjectName,  LantadexAction aActionParam, string aParams)
        {
            var ret = new DataTable();

            if (aActionParam.ActionType != LantadexActionType.Child)
            {
                throw new Exception("Action should be Child");
            }

            using (var client = new HttpClient())
            {

                var url = $"/api/action/ExecuteAction?project={aProjectName}&action={aActionParam.ForeignTable}&parameters={aParams}";
                
                object val = "";
                var valTyped = "";

                var response = NetCore.GetProtectedResource(client, url);
                // A response that is empty once square brackets are removed, such as "[]", throws
                // "No data". The check sits before the try, so callers get this message rather
                // than the response text.
                if (response.Replace("[","").Replace("]","").Trim() == string.Empty)
                {
                    throw new Exception("No data");
                }
                JArray data = null;

                try
                {
                    data = JsonConvert.DeserializeObject<JArray>(response);
                    var first = data.First.AsEnumerable();
                    for (var i = 0; i < first.Count(); i++)
                    {
                        var item = first.ElementAt(i);
                        {
                            ret.Columns.Add(item.Path.Replace("[0].", ""));
                        }
                    }

                    var row = new List<object>();
                    foreach (var item in data)
                    {
                        row.Clear();
                        first = item.AsEnumerable();
                        for (var i = 0; i < first.Count(); i++)
                        {
                            var cell = first.ElementAt(i);
                            val = cell.First != null ? cell.First.Value<object>() : "";
                            if (val != null)
                            {
                                valTyped = val.ToString();
                                if (valTyped.StartsWith("BLOB:"))
                                {
                                    val = valTyped.Split("BLOB:")[1].Trim();
                                    val = val.ToString().FromBase64ToBytes();
                                    if(ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(byte[]);
                                }
                                else if (valTyped.StartsWith("DT:"))
                                {
                                    DateTime dt;
                                    DateTime.TryParse(valTyped.Split("DT:")[1].Trim(), out dt);
                                    val = dt;
                                    if (ret.Columns[i].DataType == typeof(string))
                                        ret.Columns[i].DataType = typeof(DateTime);
                                }
                                else if (valTyped.StartsWith("REF:"))
                                {
                                    var parts = valTyped.Split(":");
                                    val = parts[parts.Length-1].Trim();
                                    if(ret.Columns[i].Namespace.Trim() == string.Empty)
                                    {
                                        ret.Columns[i].Namespace = parts[1] + "." +parts[2];
                                        ret.Columns[i].Caption = parts[1] + "." + parts[3];
                                    }
                                }
                                else if ((valTyped == "True" || valTyped == "False") && ret.Columns[i].DataType == typeof(string))
                                {
                                    ret.Columns[i].DataType = typeof(bool);
                                }
                                row.Add(val);
                            }
                        }
                        ret.Rows.Add(row.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;

        }

        /// <summary>
        /// Builds the filter from a parent object's public properties instead of a DataRow. Each
        /// LocalColumns name is looked up as a property, and its non-null value is paired with the
        /// ForeignColumns entry at the same index. Names with no matching property, and properties
        /// holding null, are left out. The rows are then mapped to TObject as in
        /// GetData&lt;TObject&gt;.
        /// </summary>
        public List<TObject> GetChildData<TObject>(string aProjectName, LantadexAction aActionParam, object aCurrentObject)
        {
            var param = "";
            var name = "";
            var val = "";
            object propVal = null;
            PropertyInfo? curObjProp = null;
            var curProps = new List<PropertyInfo>(aCurrentObject.GetType().GetProperties());
                                    
            
            for(var i = 0; i < aActionParam.LocalColumns.Count; i++) 
            {
                curObjProp = curProps.Find(t => t.Name == aActionParam.LocalColumns[i]);                
                if(curObjProp != null)
                {
                    name = aActionParam.LocalColumns.Find(t => t == curObjProp.Name);
                    if (string.IsNullOrEmpty(name) == false)
                    {
                        propVal = curObjProp.GetValue(aCurrentObject);
                        if(propVal != null)
                        {
                            val = propVal.ToString();

                            // For LocalColumns [Id], ForeignColumns [CustId] and a parent whose Id
                            // is 7, param becomes "CustId=7". The value is taken with ToString, so
                            // numbers and dates are formatted under the current culture.
                            param += aActionParam.ForeignColumns[i] + "=" + val;
                            if(i < aActionParam.LocalColumns.Count - 1)
                                param += ",";
                        }
                    }
                }              

            }
            
            // The private overload rejects non-Child actions and an empty result, so those
            // exceptions reach the caller before any mapping.
            using (var tbl = this.GetChildData(aProjectName, aActionParam, param))
            {
                var ret = new List<TObject>();

                var props = new List<PropertyInfo>(typeof(TObject).GetProperties());
                if (props.Count == 0) return ret;

                DataTableReader reader = tbl.CreateDataReader();

                object val2 = null;
                List<int> propsIndex = new List<int>();
                List<int> fieldsIndex = new List<int>();
                for (var i = 0; i < props.Count; i++)
                {
                    for (var j = 0; j < reader.FieldCount; j++)
                    {
                        if (props[i].Name == reader.GetName(j))
                        {
                            propsIndex.Add(i);
                            fieldsIndex.Add(j);
                        }
                    }
                }

                var ind = -1;
                while (reader.Read())
                {
                    var obj = Activator.CreateInstance<TObject>();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        val2 = reader.GetValue(i);
                        ind = fieldsIndex.IndexOf(i);

                        // The skipping and conversion rules are the same as in GetData<TObject>:
                        // unmatched columns and DBNull cells are skipped, and int.Parse failures
                        // are not caught.
                        if (val2.GetType() == typeof(System.DBNull) || ind < 0)
                        {
                            continue;
                        }
                        if (val2.GetType() == typeof(System.Guid))
                        {
                            val2 = val2.ToString();
                        }
                        if (props[propsIndex[ind]].PropertyType == typeof(System.DateTime))
                        {
                            val2 = Convert.ToDateTime(val2);
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(decimal))
                        {
                            val2 = Convert.ToDecimal(val2);
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(int))
                        {
                            val2 = int.Parse(val2.ToString());
                        }

                        try
                        {
                            props[propsIndex[ind]].SetValue(obj, val2, null);
                        }
                        catch
                        {
                            props[propsIndex[ind]].SetValue(obj, val2.ToString(), null);
                        }
                    }

                    ret.Add(obj);
                }
                return ret;
            }
        }

        /// <summary>
        /// Combines the filter building of GetChildData&lt;TObject&gt; with the runtime type from
        /// GetObjectDef, filling instances of the emitted class for the child rows.
        /// </summary>
        public List<object> GetChildDataAsObjects(string aProjectName, LantadexAction aActionParam, object aCurrentObject)
        {
            var param = "";
            var name = "";
            var val = "";
            object propVal = null;
            PropertyInfo? curObjProp = null;
            var curProps = new List<PropertyInfo>(aCurrentObject.GetType().GetProperties());


            for (var i = 0; i < aActionParam.LocalColumns.Count; i++)
            {
                curObjProp = curProps.Find(t => t.Name == aActionParam.LocalColumns[i]);
                if (curObjProp != null)
                {
                    name = aActionParam.LocalColumns.Find(t => t == curObjProp.Name);
                    if (string.IsNullOrEmpty(name) == false)
                    {
                        propVal = curObjProp.GetValue(aCurrentObject);
                        if (propVal != null)
                        {
                            val = propVal.ToString();

                            param += aActionParam.ForeignColumns[i] + "=" + val;
                            if (i < aActionParam.LocalColumns.Count - 1)
                                param += ",";
                        }
                    }
                }

            }

            using (var tbl = this.GetChildData(aProjectName, aActionParam, param))
            {
                var ret = new List<object>();

                // The type is built for ForeignTable, the child object whose rows are returned,
                // not for the parent object's type.
                var objDef = this.GetObjectDef(aProjectName, aActionParam.ForeignTable);
                var props = new List<PropertyInfo>(objDef.GetType().GetProperties());
                if (props.Count == 0) return ret;

                DataTableReader reader = tbl.CreateDataReader();

                object val2 = null;
                List<int> propsIndex = new List<int>();
                List<int> fieldsIndex = new List<int>();
                for (var i = 0; i < props.Count; i++)
                {
                    for (var j = 0; j < reader.FieldCount; j++)
                    {
                        if (props[i].Name == reader.GetName(j))
                        {
                            propsIndex.Add(i);
                            fieldsIndex.Add(j);
                        }
                    }
                }

                var ind = -1;
                while (reader.Read())
                {
                    var obj = Activator.CreateInstance(objDef.GetType());
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        val2 = reader.GetValue(i);
                        ind = fieldsIndex.IndexOf(i);

                        if (val2.GetType() == typeof(System.DBNull) || ind < 0)
                        {
                            continue;
                        }
                        if (val2.GetType() == typeof(System.Guid))
                        {
                            val2 = val2.ToString();
                        }
                        // An empty cell becomes null for DateTime, decimal and int properties.
                        // Reflection passes a zero-initialised value when null is given for a
                        // value-type property, so such a property ends as DateTime.MinValue or 0.
                        // Non-empty text still goes through Convert or int.Parse, which throw on
                        // bad input.
                        if (props[propsIndex[ind]].PropertyType == typeof(System.DateTime))
                        {
                           if (val2.ToString() != "")
                            {
                                val2 = Convert.ToDateTime(val2);
                                
                            }
                            else
                            {
                                val2 = null;
                            }
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(decimal))
                        {
                            if (val2.ToString() != "")
                            {
                                val2 = Convert.ToDecimal(val2);
                            }
                            else
                            {
                                val2 = null;
                            }
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(int))
                        {
                            if (val2.ToString() != "")
                            {
                                val2 = int.Parse(val2.ToString());
                            }
                            else
                            {
                                val2 = null;
                            }
                        }
                        else if (props[propsIndex[ind]].PropertyType == typeof(LantadexReferenceField))
                        {
                            // As in GetDataAsObjects, the reference metadata is copied from the
                            // template instance, and the cell becomes the new field's Value.
                            var rf = (LantadexReferenceField)props[propsIndex[ind]].GetValue(objDef);
                            val2 = new LantadexReferenceField() { Name = rf.Name, Value = val2, RefTable = rf.RefTable, RefId = rf.RefId, RefDisplayField = rf.RefDisplayField };
                        }

                        try
                        {
                            props[propsIndex[ind]].SetValue(obj, val2, null);
                        }
                        catch
                        {
                            props[propsIndex[ind]].SetValue(obj, val2.ToString(), null);
                        }
                    }

                    ret.Add(obj);
                }
                return ret;
            }
        }

        /// <summary>
        /// Fetches a report in the requested format as a JSON array of base64 strings. Html items
        /// become decoded UTF-8 strings, Images items become byte arrays, and Pdf items become
        /// MemoryStreams; any other report type adds a bare object. The report type is sent in the
        /// query string by its enum name.
        /// </summary>
        public List<object> GetReport(string aProjectName, string aObjectName, LantadexReportType aReportType, string aParams)
        {
            var ret = new List<object>();
            using (var client = new HttpClient())
            {
                var url = $"/api/data/GetReport?project={aProjectName}&obj={aObjectName}&reportType={aReportType}&parameters={aParams}";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        object element = new object();
                        switch (aReportType)
                        {
                            case LantadexReportType.Html:
                                element = StringFromBase64(item);
                                break;

                            case LantadexReportType.Images:
                                element = Convert.FromBase64String(item);
                                break;

                            case LantadexReportType.Pdf:
                                // StreamFromBase64 swallows decoding errors, so a bad Pdf item
                                // adds null to the list. A bad Html or Images item throws, and the
                                // whole call fails with the response text.
                                element = StreamFromBase64(item);
                                break;
                        }
                        ret.Add(element);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;

        }

        /// <summary>
        /// Asks the AI report service for a report built from a free-text prompt, after checking
        /// the user's AiReports flag, which costs a GetUserInfo request first. The first string of
        /// the reply goes through FromBase64ToBytes into the returned stream. Only the prompt is
        /// escaped for the URL; project, colour and dark-mode values are placed as given.
        /// </summary>
        public MemoryStream GetAiReport(string aProjectName, string aPrompt, string aAccentColor, string aDarkMode)
        {
            var uinfo = GetUserInfo();
            if (!uinfo.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }
            var ret = new MemoryStream();
            using (var client = new HttpClient())
            {
                var url = $"/api/ai/GetAiReport?project={aProjectName}&accentColor={aAccentColor}&darkMode={aDarkMode}&paramType=1&prompt={Uri.EscapeDataString(aPrompt)}";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.First() != null)
                    {
                        var bytes = items.First().FromBase64ToBytes();
                        ret.Write(bytes);
                        // The stream is rewound after writing so the caller reads from the start.
                        // An empty reply array makes First throw, and the catch reports that with
                        // the response text.
                        ret.Position = 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same permission check and request shape as GetAiReport against the HTML
        /// endpoint, and returns the first item decoded to text. The paramType=1 query value of
        /// GetAiReport is not sent here.
        /// </summary>
        public string GetAiReportAsHtml(string aProjectName, string aPrompt, string aAccentColor, string aDarkMode)
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if (!uinfo.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }
            using (var client = new HttpClient())
            {
                var url = $"/api/ai/GetAiReportAsHtml?project={aProjectName}&accentColor={aAccentColor}&darkMode={aDarkMode}&prompt={Uri.EscapeDataString(aPrompt)}";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.First() != null)
                    {
                        ret = items.First().FromBase64StringToString();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// XLS variant: only project and prompt are sent, and the first item is decoded to bytes in
        /// a rewound stream, as in GetAiReport.
        /// </summary>
        public MemoryStream GetAiReportAsXls(string aProjectName, string aPrompt)
        {
            var uinfo = GetUserInfo();
            if (!uinfo.AiReports)
            {
                throw new Exception("No permission to use AiReport services");
            }
            var ret = new MemoryStream();
            using (var client = new HttpClient())
            {
                var url = $"/api/ai/GetAiReportAsXls?project={aProjectName}&prompt={Uri.EscapeDataString(aPrompt)}";

                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.First() != null)
                    {
                        var bytes = items.First().FromBase64ToBytes();
                        ret.Write(bytes);
                        ret.Position = 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Turns an object's field description into a live .NET type. The response is a JSON object
        /// mapping field names to sample values. Each non-empty sample picks a CLR type, and
        /// Reflection.Emit defines a public read/write property backed by a private field. The
        /// class is built in a fresh collectible dynamic assembly on every call, and one instance
        /// with placeholder values is returned as a template for the AsObjects readers.
        /// </summary>
        public object GetObjectDef(string aProjectName, string aObjectName)
        {
            object obj = null;
            using (var client = new HttpClient())
            {
                var url = $"/api/project/GetObjectDef?project={aProjectName}&obj={aObjectName}";
                
                var response = NetCore.GetProtectedResource(client, url);
                try
                {

                    var data = JsonConvert.DeserializeObject<JObject>(response);
                    AssemblyName asmName = new AssemblyName();
                    asmName.Name = "DynAssembly";

                    // RunAndCollect lets the runtime unload the assembly once nothing references
                    // the type or its instances, so repeated calls do not keep every generated
                    // type alive.
                    AssemblyBuilder asmBuilder = AssemblyBuilder.
                        DefineDynamicAssembly(asmName, AssemblyBuilderAccess.RunAndCollect);

                    ModuleBuilder module = asmBuilder.DefineDynamicModule("DynamicModule");
                    // The object name becomes the type name, and an empty name makes DefineType
                    // throw. Each call defines the type in its own assembly, so the same name
                    // never collides across calls.
                    TypeBuilder myType = module.DefineType(aObjectName, TypeAttributes.Public);

                    var refFields = new List<LantadexReferenceField>();
                    foreach (var item in data.Children())
                    {
                        // For a JObject the child path is the property name itself, so the "[0]."
                        // replacement leaves plain names unchanged. A name that needs quoting
                        // keeps its bracket form from the path.
                        var name = item.Path.Replace("[0].", "");
                        var val = item.First != null ? item.First.Value<string>() : "";
                        object valTyped = null;
                        if (string.IsNullOrEmpty(val) == false)
                        {
                            // The sample picks the property type: "true"/"false" in any case give
                            // bool, exactly "0" gives int, "0.00" gives decimal, a DT: prefix
                            // gives DateTime, BLOB: gives byte[], REF: gives
                            // LantadexReferenceField, and anything else, including "5", gives
                            // string. Only the type of valTyped is used afterwards. A field whose
                            // sample is null or empty gets no property, so the mappers skip its
                            // column.
                            switch (val.ToLower())
                            {
                                case "true":
                                case "false":
                                    valTyped = false;
                                    break;
                                case "0":
                                    valTyped = 0;
                                    break;
                                case "0.00":
                                    valTyped = 0.1m;
                                    break;
                                default:
                                    if(val.ToUpper().StartsWith("DT:"))
                                    {
                                        valTyped = DateTime.Now;
                                        break;
                                    }
                                    if (val.ToUpper().StartsWith("BLOB:"))
                                    {
                                        valTyped = new byte[1];
                                    }
                                    else if (val.ToUpper().StartsWith("REF:"))
                                    {
                                        // For "REF:Customers:CustId:CustName:42", refFields
                                        // records this property's Name with RefTable "Customers",
                                        // RefId "CustId", RefDisplayField "CustName" and Value
                                        // "42". Fewer than four segments make pars[3] throw, and
                                        // the call fails with the response text.
                                        string[] pars = val.Split(":");
                                        val = pars[pars.Length - 1].Trim();
                                        valTyped = new LantadexReferenceField() { Value = val, RefTable = val, RefId = val, RefDisplayField = val };
                                        refFields.Add(new LantadexReferenceField() { Name = name, Value = val, RefTable = pars[1], RefId = pars[2], RefDisplayField = pars[3] });
                                    }
                                    else
                                    {
                                        valTyped = "N/A";
                                    }
                                    break;
                            }


                            Type protoType = valTyped.GetType();

                            // Each property gets a private backing field named with a leading
                            // underscore, so a property called Amount is backed by _Amount.
                            FieldBuilder myField = myType.DefineField("_" + name,
                            protoType,
                            FieldAttributes.Private);

                            PropertyBuilder myProperty = myType.DefineProperty(name, PropertyAttributes.None, protoType, null);

                            // The getter is IL for returning this._field: load the instance, load
                            // the field, return. SetGetMethod and SetSetMethod below attach the
                            // special-name get_ and set_ methods as accessors, which is what lets
                            // PropertyInfo.GetValue and SetValue work on the generated class.
                            MethodBuilder getMethod = myType.DefineMethod("get_" + name, MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Public, protoType, Type.EmptyTypes);
                            
                            ILGenerator getIL = getMethod.GetILGenerator();

                            getIL.Emit(OpCodes.Ldarg_0);

                            getIL.Emit(OpCodes.Ldfld, myField);

                            getIL.Emit(OpCodes.Ret);

                            // The setter loads the instance (ldarg.0) and the incoming value
                            // (ldarg.1), stores the value into the field, and returns nothing.
                            MethodBuilder setMethod = myType.DefineMethod("set_" + name, MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Public, null, new[] { protoType });
                            
                            ILGenerator setIL = setMethod.GetILGenerator();

                            setIL.Emit(OpCodes.Ldarg_0);

                            setIL.Emit(OpCodes.Ldarg_1);

                            setIL.Emit(OpCodes.Stfld, myField);

                            setIL.Emit(OpCodes.Ret);

                            myProperty.SetGetMethod(getMethod);
                            myProperty.SetSetMethod(setMethod);
                        }
                    }
                    // CreateType finishes the definition, and no members can be added afterwards,
                    // so every property must be defined in the loop above. A description with no
                    // usable fields still yields a class, which has no properties; the mappers
                    // then return an empty list.
                    Type type = myType.CreateType();
                    obj = Activator.CreateInstance(type)!;
                    var props = type.GetProperties();
                    foreach(var p in props)
                    {
                        // The template instance is filled so it can serve as metadata. Reference
                        // properties get the LantadexReferenceField recorded for them, DateTime
                        // properties the current time, string properties the text "string", and
                        // int properties 0. bool, decimal and byte[] properties keep their
                        // defaults.
                        if(p.PropertyType == typeof(LantadexReferenceField)) 
                        {
                            var rf = refFields.First(t => t.Name == p.Name);
                            if(rf != null)
                            {
                                p.SetValue(obj, rf);
                            }                    
                        }
                        else if(p.PropertyType ==typeof(DateTime))
                        {
                            p.SetValue(obj, DateTime.Now);
                        }
                        else if(p.PropertyType == typeof(string))
                        {
                            p.SetValue(obj,"string");
                        }
                        else if(p.PropertyType==typeof(int))
                        {
                            p.SetValue(obj, 0);
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return obj;
        }

        /// <summary>
        /// Returns the raw GetObjectDef response text without parsing it, for callers that want the
        /// field descriptions themselves.
        /// </summary>
        public string GetObjectDefAsJson(string aProjectName, string aObjectName)
        {
            string ret = null;
            using (var client = new HttpClient())
            {
                var url = $"/api/project/GetObjectDef?project={aProjectName}&obj={aObjectName}";                
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    ret = response;
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Sends one record back to the service. Every public property of aObject is written as a
        /// string under its own name, using the prefixes the readers understand. The dictionary is
        /// serialized, wrapped in square brackets as a one-element JSON array, passed through
        /// ToBase64String and posted. The call succeeds only when the first string of the JSON
        /// array reply is "SUCCESS"; otherwise that string becomes the exception message.
        /// </summary>
        public void UpdateObject(string aProjectName, string aObjectName, object aObject)
        {
            
            using (var client = new HttpClient())
            {
                var val = "";
                PropertyInfo[] properties = aObject.GetType().GetProperties();
                Dictionary<string,string> props = new Dictionary<string,string>();
                object pval  =null;
                for (var i=0; i < properties.Length; i++)
                {
                    pval = properties[i].GetValue(aObject);
                    // byte[] values become "BLOB: " plus base64, with null treated as an empty
                    // array. DateTime values become "DT: " plus yyyy-MM-dd, dropping the time of
                    // day. bools become lowercase "true" or "false", and everything else is sent
                    // as its ToString text or "" for null.
                    if(properties[i].PropertyType == typeof(byte[]))
                    {
                        byte[] bytes =(byte[])pval;
                        val = "BLOB: " + Convert.ToBase64String(bytes ?? []);
                    }
                    else if (properties[i].PropertyType == typeof(DateTime))
                    {
                        val = "DT: " + ((DateTime)pval).ToString("yyyy-MM-dd");
                    }
                    else if (properties[i].PropertyType == typeof(bool))
                    {
                        val = ((bool)pval).ToString().ToLower();
                    }
                    else
                    {
                        val = pval?.ToString() ?? "";
                    }
                    props.Add(properties[i].Name, val);

                }

                var jsonrec = JsonConvert.SerializeObject(props, Formatting.Indented);                
                var jsonrec64 = ("[" + jsonrec + "]").ToBase64String();
                
                var url = $"/api/action/UpdateObject?project={aProjectName}&obj={aObjectName}";
                
                var response = NetCore.PostProtectedResource(client, url, jsonrec64);

                try
                {
                    var resp = JsonConvert.DeserializeObject<string[]>(response);
                    if(resp.First() != "SUCCESS")
                    {
                        throw new Exception(resp.First());
                    }
                }
                catch (Exception ex)
                {
                    // The catch also receives the exception thrown by the SUCCESS check and
                    // rethrows only its message, so the server's reply text reaches the caller
                    // unchanged. Parse errors surface with the JSON reader's message.
                    throw new Exception(ex.Message);
                }

            }

        }

        /// <summary>
        /// Uses the same encoding as UpdateObject(object) but posts to the UpdateObjectEx endpoint.
        /// </summary>
        public void UpdateObjectEx(string aProjectName, string aObjectName, object aObject)
        {

            using (var client = new HttpClient())
            {
                var val = "";
                PropertyInfo[] properties = aObject.GetType().GetProperties();
                Dictionary<string, string> props = new Dictionary<string, string>();
                object pval = null;
                for (var i = 0; i < properties.Length; i++)
                {
                    pval = properties[i].GetValue(aObject);
                    if (properties[i].PropertyType == typeof(byte[]))
                    {
                        byte[] bytes = (byte[])pval;
                        val = "BLOB: " + Convert.ToBase64String(bytes ?? []);
                    }
                    else if (properties[i].PropertyType == typeof(DateTime))
                    {
                        val = "DT: " + ((DateTime)pval).ToString("yyyy-MM-dd");
                    }
                    else if (properties[i].PropertyType == typeof(bool))
                    {
                        val = ((bool)pval).ToString().ToLower();
                    }
                    else
                    {
                        val = pval?.ToString() ?? "";
                    }
                    props.Add(properties[i].Name, val);

                }

                var jsonrec = JsonConvert.SerializeObject(props, Formatting.Indented);
                var jsonrec64 = ("[" + jsonrec + "]").ToBase64String();

                var url = $"/api/action/UpdateObjectEx?project={aProjectName}&obj={aObjectName}";

                var response = NetCore.PostProtectedResource(client, url, jsonrec64);

                try
                {
                    var resp = JsonConvert.DeserializeObject<string[]>(response);
                    if (resp.First() != "SUCCESS")
                    {
                        throw new Exception(resp.First());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }

        }

        /// <summary>
        /// DataRow variant of UpdateObject: values come from the row's columns and are keyed by
        /// column name, and the column's DataType picks the encoding. DBNull cells give "BLOB: "
        /// with empty data for byte[], a bare "DT: " for DateTime, and an empty string elsewhere.
        /// Reference columns filled by GetData hold only the trailing value, so that value is what
        /// is sent back.
        /// </summary>
        public void UpdateObject(string aProjectName, string aObjectName, DataRow aDataRow)
        {

            using (var client = new HttpClient())
            {
                var props = new Dictionary<string, string>();
                var val = "";

                for (var i=0; i< aDataRow.Table.Columns.Count; i++)
                {
                    if(aDataRow.Table.Columns[i].DataType == typeof(byte[]))
                    {
                        byte[] bytes = aDataRow[i] as byte[] ?? [];
                        val = "BLOB: " + Convert.ToBase64String(bytes);
                    }
                    else if(aDataRow.Table.Columns[i].DataType == typeof(DateTime))
                    {
                        val = "DT: " + (aDataRow[i] is DateTime dt ? dt.ToString("yyyy-MM-dd") : "");
                    }
                    else if(aDataRow.Table.Columns[i].DataType == typeof(bool))
                    {
                        // A bool cell's text "True" or "False" is lowered to match the encoding of
                        // UpdateObject(object).
                        val = aDataRow[i].ToString().ToLower();
                    }
                    else
                    {
                        val = aDataRow[i].ToString();
                    }
                    props.Add(aDataRow.Table.Columns[i].ColumnName, val);
                    
                }

                var jsonrec = JsonConvert.SerializeObject(props, Formatting.Indented);
                var jsonrec64 = ("[" + jsonrec + "]").ToBase64String();
                
                var url = $"/api/action/UpdateObject?project={aProjectName}&obj={aObjectName}";

                var response = NetCore.PostProtectedResource(client, url, jsonrec64); 
                try
                {
                    var resp = JsonConvert.DeserializeObject<string[]>(response);
                    if (resp.First() != "SUCCESS")
                    {
                        throw new Exception(resp.First());
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }

        }

        /// <summary>
        /// The reply is a JSON string array of parameter names. Each becomes a
        /// LantadexFunctionParam with only Name set, and the caller fills Value before calling
        /// ExecuteFunctionPost.
        /// </summary>
        public LantadexFunctionParamList GetFunctionParams(string aProjectName, string aObjectName)
        {
            var ret = new LantadexFunctionParamList();
            using (var client = new HttpClient())
            {

                var url = $"/api/action/GetFunctionParams?project={aProjectName}&obj={aObjectName}";
                
                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        LantadexFunctionParam param = new LantadexFunctionParam();
                        param.Name = item;
                        ret.Add(param);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }


            }
            return ret;
        }

        /// <summary>
        /// Runs a server function with name=value pairs joined by commas: params a=1 and b=2 give
        /// "a=1,b=2", and a null list sends an empty string. Every "?" is replaced by "." before
        /// the string is base64-encoded and posted, so a value cannot carry a literal question
        /// mark. The reply is classified by prefix into Map, Browse, Data, HTML or a plain Message.
        /// </summary>
        public LantadexFunctionResult ExecuteFunctionPost(string aProjectName, string aObjectName, List<LantadexFunctionParam> aParams)
        {
            var ret = new LantadexFunctionResult();

            using (var client = new HttpClient())
            {
                var parameters = "";
                if (aParams != null) 
                {
                    for (var i = 0; i < aParams.Count; i++)
                    {
                        parameters += aParams[i].Name + "=" + aParams[i].Value;
                        if (i < aParams.Count - 1)
                            parameters += ",";
                    }
                }
                parameters = parameters.Replace("?", ".");

                var url = $"/api/action/ExecuteFunctionPost?project={aProjectName}&obj={aObjectName}";
                                
                var parameters64 = parameters.ToBase64String();

                var response = NetCore.PostProtectedResource(client, url, parameters64);

                try
                {
                    // The reply is normalized before the prefix test. A double quote right after
                    // "[" or right after "]" is dropped, every remaining double quote is removed,
                    // and single quotes then become double quotes, so {'a':1} in the text turns
                    // into {"a":1} for the JSON parse below.
                    var text = response.Replace("[\"", "[").Replace("]\"", "]").Replace("\"", "").Replace("'","\"");
                    if (text.StartsWith("MAP:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.Map;
                        ret.Content = text.Split("MAP:")[1];
                    }
                    else if (text.StartsWith("BROWSE:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.Browse;
                        ret.Content = text.Split("BROWSE:")[1];
                    }

                    else if (text.StartsWith("DATA:"))
                    {
                        // DATA carries base64 JSON after the prefix. The decoded text is kept in
                        // Content and also parsed into ContentObjects, which falls back to an
                        // empty list when the text is not a JSON array.
                        ret.ResultType = LantadexFunctionResultType.Data;
                        ret.Content = text.Split("DATA:")[1].FromBase64StringToString();
                        try
                        {
                            ret.ContentObjects = JsonConvert.DeserializeObject<List<object>>(ret.Content);
                        }
                        catch (Exception ex)
                        {
                            ret.ContentObjects = new List<object>();
                        }
                    }
                    else if (text.StartsWith("HTML:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.HTML;
                        // Substring(5) drops the five characters of "HTML:". The rest is
                        // base64-decoded when possible and kept as is when decoding throws, so
                        // both encoded and plain HTML are accepted.
                        var parts = text.Substring(5);
                        try
                        {
                            parts = StringFromBase64(parts);
                        }
                        catch
                        {
                        }
                        ret.Content = parts;
                    }
                    else
                    {
                        ret.ResultType = LantadexFunctionResultType.Message;
                        ret.Content = text;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the parameter names a custom button asks for, as plain strings in reply order.
        /// </summary>
        public List<string> GetCustomButtonParams(string aProjectName, string aObjectName, string aCustomButton)
        {
            var ret = new List<string>();
            using (var client = new HttpClient())
            {

                var url = $"/api/action/GetCustomButtonParams?project={aProjectName}&obj={aObjectName}&customButton={aCustomButton}";

                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        ret.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }

            }

            return ret;
        }

        /// <summary>
        /// Runs a custom button against one record. The record is serialized to JSON,
        /// base64-encoded and URL-escaped into ObjAsJson, and the parameters go into ScriptParam as
        /// comma-joined name=value pairs. Unlike ExecuteFunctionPost, aParams must not be null
        /// because its Count is read directly. The request is a GET, so the encoded record counts
        /// toward the URL length.
        /// </summary>
        public LantadexFunctionResult ExecuteCustomButton(string aProjectName, string aObjectName, object aCurrentObject, string aCustomButton, List<LantadexFunctionParam> aParams)
        {
            var ret = new LantadexFunctionResult();
            using (var client = new HttpClient())
            {
                                
                var parameters = "";
                for (var i = 0; i < aParams.Count; i++)
                {
                    parameters += aParams[i].Name + "=" + aParams[i].Value;
                    if (i < aParams.Count - 1)
                        parameters += ",";
                }

                var objJson = JsonConvert.SerializeObject(aCurrentObject);
                var objJson64 = objJson.ToBase64String();

                var url = $"/api/action/ExecuteCustomButton?project={aProjectName}&obj={aObjectName}&ObjAsJson={Uri.EscapeDataString(objJson64)}&CustomButton={aCustomButton}&ScriptParam={parameters}";

                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    // All square brackets and double quotes are removed, not only the outer ones,
                    // so ["MAP:x"] becomes MAP:x. The prefix dispatch then matches
                    // ExecuteFunctionPost without its HTML case, and single quotes are left alone.
                    var text = response.Replace("[", "").Replace("]", "").Replace("\"","");
                    if (text.StartsWith("MAP:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.Map;
                        ret.Content = text.Split("MAP:")[1];
                    }
                    else if (text.StartsWith("BROWSE:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.Browse;
                        ret.Content = text.Split("BROWSE:")[1];
                    }
                    else if (text.StartsWith("DATA:"))
                    {
                        ret.ResultType = LantadexFunctionResultType.Data;
                        ret.Content = text.Split("DATA:")[1].FromBase64StringToString();

                        var obj = JsonConvert.DeserializeObject<object>(ret.Content);
                    }
                    else
                    {
                        ret.ResultType = LantadexFunctionResultType.Message;
                        ret.Content = text;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Posts a base64 audio file for transcription after checking the AiTranscription flag. The
        /// first string of the JSON array reply is base64-decoded. Decoded text starting with
        /// "ERROR:" is raised as the exception message; otherwise it is returned as the transcript.
        /// An empty array returns an empty string.
        /// </summary>
        public string GetAudioScript(string aBase64File)
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if (!uinfo.AiTranscription)
            {
                throw new Exception("No permission to use AiTranscription services");
            }
            using (var client = new HttpClient())
            {
                var url = $"/api/filemedia/TranscribeAudio";
                var response = NetCore.PostProtectedResource(client, url, aBase64File);                
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if(items.Count() > 0)
                    {
                        var item = items.First();
                        item = item.FromBase64StringToString();
                        if(item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }

                        ret = item;
                    }
                }
                catch (Exception ex)
                {
                    // Rethrowing with ex.Message keeps the server's ERROR: text, unlike the
                    // methods whose catch reports the raw response.
                    throw new Exception(ex.Message);
                }

            }

            return ret;
        }

        /// <summary>
        /// Posts a base64 image together with a JSON template, which is base64-encoded and
        /// URL-escaped into the query, and returns the extracted JSON text after checking the
        /// AiScanner flag. Here the reply item is decoded before the ERROR: test, so an error is
        /// recognised only when it arrives base64-encoded.
        /// </summary>
        public string GetImageAsJson(string aBase64File, string aProjectName, string aTemplate)
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if(!uinfo.AiScanner)
            {
                throw new Exception("No permission to use AiScanner services");
            }
            using (var client = new HttpClient())
            {
                var url = $"/api/filemedia/GetImageAsJson?project={aProjectName}&jsonTemplate={Uri.EscapeDataString(aTemplate.ToBase64String())}";
                var response = NetCore.PostProtectedResource(client, url, aBase64File);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.Count() > 0)
                    {
                        var item = items.First();
                        item = item.FromBase64StringToString();
                        if (item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }

                        ret = item;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            return ret;
        }
        /// <summary>
        /// PDF variant of GetImageAsJson. Here the ERROR: test runs on the raw item before
        /// decoding, so an error is expected as plain text while a result is base64.
        /// </summary>
        public string GetPdfAsJson(string aBase64File, string aProjectName, string aTemplate, string aOpenAiKey = "")
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if (!uinfo.AiScanner)
            {
                throw new Exception("No permission to use AiScanner services");
            }
            using (var client = new HttpClient())
            {
                var url = $"/api/filemedia/GetPdfAsJson?project={aProjectName}&jsonTemplate={Uri.EscapeDataString(aTemplate.ToBase64String())}";
                var response = NetCore.PostProtectedResource(client, url, aBase64File);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.Count() > 0)
                    {
                        var item = items.First();
                        if (item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }
                        item = item.FromBase64StringToString();
                        ret = item;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            return ret;
        }

        /// <summary>
        /// Follows the same flow as GetPdfAsJson against the GetDocumentAsJson endpoint: permission
        /// check, plain-text ERROR: test, then base64 decoding of the first item.
        /// </summary>
        public string GetDocumentAsJson(string aBase64File, string aProjectName,string aObject, string aTemplate, string aOpenAiKey = "")
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if (!uinfo.AiScanner)
            {
                throw new Exception("No permission to use AiScanner services");
            }
            using (var client = new HttpClient())
            {
                var url = $"/api/filemedia/GetDocumentAsJson?project={aProjectName}&jsonTemplate={Uri.EscapeDataString(aTemplate.ToBase64String())}";
                
                var response = NetCore.PostProtectedResource(client, url, aBase64File);

                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.Count() > 0)
                    {
                        var item = items.First();
                        if (item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }
                        item = item.FromBase64StringToString();
                        ret = item;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }

            return ret;
        }

        /// <summary>
        /// Sends a prompt to the AI assistant endpoints after checking AiAssistant; DALLE also
        /// needs AiImages. GPT posts the raw prompt to CallOpenAiMulti. Davinci and DALLE use a GET
        /// with the escaped prompt and the engine name in the query. The first reply item is
        /// decoded and returned.
        /// </summary>
        public string CallOpenAi(string aPrompt,  LantadexOpenAiEngine aiEngine)
        {
            var ret = "";
            var uinfo = GetUserInfo();
            if(!uinfo.AiAssistant)
            {
                throw new Exception("No permission to use AiAssistant services");
            }
            using (var client = new HttpClient())
            {
                var engine = "";
                switch(aiEngine)
                {
                    case LantadexOpenAiEngine.Davinci:
                        engine = "davinci";
                        break;
                    case LantadexOpenAiEngine.GPT:
                        engine = "gpt";
                        break;
                    case LantadexOpenAiEngine.DALLE:
                        engine = "dalle";
                        if (!uinfo.AiImages) throw new Exception("No permission to use AiImage services");
                        break;
                }
                
                var urlGet = $"/api/ai/CallOpenAi?prompt={Uri.EscapeDataString(aPrompt)}&paramteres={engine}";
                var urlPost = $"/api/ai/CallOpenAiMulti";

                var response = "";
                switch (aiEngine)
                {
                    case LantadexOpenAiEngine.GPT:
                        response = NetCore.PostProtectedResource(client, urlPost, aPrompt);
                        break;
                    case LantadexOpenAiEngine.Davinci:
                    case LantadexOpenAiEngine.DALLE:
                        response = NetCore.GetProtectedResource(client, urlGet);
                        break;
                }


                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.Count() > 0)
                    {
                        var item = items.First();
                        item = item.FromBase64StringToString();
                        if (item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }

                        ret = item;
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including the ERROR: exception thrown inside
                    // it, is rethrown with the raw response as message, so callers see the encoded
                    // reply rather than the decoded error text.
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Posts the user's details as a JSON object with keys user, pass, firstname, lastname,
        /// email and phone; the interpolation turns null fields into empty strings. Success
        /// requires the trimmed reply to equal "SUCCESS" exactly. A bracketed or quoted reply
        /// counts as failure, and its text becomes the exception message.
        /// </summary>
        public void RegisterAccount(LantadexUserInfo userInfo)
        {
            var url = $"/api/user/RegisterAccount";
            using (var client = new HttpClient())
            {
                var postData = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "user", $"{userInfo.Username}" },
                    { "pass", $"{userInfo.Password}" },
                    { "firstname", $"{userInfo.FirstName}" },
                    { "lastname", $"{userInfo.LastName}" },
                    { "email", $"{userInfo.Email}" },
                    { "phone", $"{userInfo.Phone}" }
                }, Formatting.Indented);
                var response = NetCore.PostProtectedResource(client, url, postData);
                if (response.Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Confirms a registration with the activation code, sending the same user and pass keys as
        /// RegisterAccount and using the same exact "SUCCESS" test.
        /// </summary>
        public void ActivateAccount(LantadexUserInfo userInfo, string activationCode)
        {
            var url = $"/api/user/ActivateAccount";
            using (var client = new HttpClient())
            {
                var postData = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "user", $"{userInfo.Username}" },
                    { "pass", $"{userInfo.Password}" },
                    { "activationcode", $"{activationCode}" }
                }, Formatting.Indented);
                var response = NetCore.PostProtectedResource(client, url, postData);
                if (response.Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Posts the current credentials from userInfo with the new password under newpass. This
        /// method does not update _Password or NetCore.Password.
        /// </summary>
        public void ChangePassword(LantadexUserInfo userInfo, string newPassword)
        {
            var url = $"/api/user/ChangePassword";
            using (var client = new HttpClient())
            {
                var postData = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "user", $"{userInfo.Username}" },
                    { "pass", $"{userInfo.Password}" },
                    { "newpass", $"{newPassword}" }
                }, Formatting.Indented);
                var response = NetCore.PostProtectedResource(client, url, postData);
                if (response.Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Posts only user and pass; success is judged by the same exact "SUCCESS" comparison as
        /// the other account calls.
        /// </summary>
        public void DeleteAccount(LantadexUserInfo userInfo, string newPassword)
        {
            var url = $"/api/user/DeleteAccount";
            using (var client = new HttpClient())
            {
                var postData = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "user", $"{userInfo.Username}" },
                    { "pass", $"{userInfo.Password}" }
                }, Formatting.Indented);
                var response = NetCore.PostProtectedResource(client, url, postData);
                if (response.Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Log entries arrive as prompt|query strings. For "Sales by region|q1", Prompt is "Sales
        /// by region" and Query is "q1"; text after a second pipe is dropped. An entry without a
        /// pipe fails the call with the response text.
        /// </summary>
        public List<LantadexAiReportLog> GetAiReportLogs(string aProject)
        {
            var ret = new List<LantadexAiReportLog>();
            using (var client = new HttpClient())
            {                
                var url = $"/api/ai/GetAiReportLogs?project={aProject}";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        var log = new LantadexAiReportLog();
                        log.Prompt = item.Split('|')[0];
                        log.Query = item.Split('|')[1];
                        ret.Add(log);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;
        }

        /// <summary>
        /// Saves a logged prompt under a category: prompt and category are escaped into the query
        /// string, and the query text is the request body. The reply passes when it trims to
        /// "SUCCESS" after brackets are removed and double quotes are turned into spaces, so both
        /// ["SUCCESS"] and a bare SUCCESS count.
        /// </summary>
        public void SaveAiReport(string aProject, string aCategory, LantadexAiReportLog aReport)
        {
            var url = $"/api/ai/SaveAiReport?project={aProject}&prompt={Uri.EscapeDataString(aReport.Prompt)}&category={Uri.EscapeDataString(aCategory)}";
            using (var client = new HttpClient())
            {
                var response = NetCore.PostProtectedResource(client, url, aReport.Query);                
                if (response.Replace("[","").Replace("]","").Replace('"',' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Fetches a saved report by prompt in the chosen format, each format using its own
        /// endpoint with the same query values. The first decoded item is returned in a rewound
        /// stream, as in GetAiReport.
        /// </summary>
        public MemoryStream GetSavedAiReport(string aProject, string aPrompt, string aAccentColor, string aDarkMode, LantadexAiReportType aReportType)
        {
            var ret = new MemoryStream();
            using (var client = new HttpClient())
            {
                var url = "";
                switch(aReportType)
                {
                    case LantadexAiReportType.Pdf:
                        url = $"/api/ai/GetSavedAiReport?project={aProject}&accentColor={aAccentColor}&darkMode={aDarkMode}&prompt={Uri.EscapeDataString(aPrompt)}";
                        break;
                    case LantadexAiReportType.Html:
                        url = $"/api/ai/GetSavedAiReportAsHtml?project={aProject}&accentColor={aAccentColor}&darkMode={aDarkMode}&prompt={Uri.EscapeDataString(aPrompt)}";
                        break;
                    case LantadexAiReportType.Xlsx:
                        url = $"/api/ai/GetSavedAiReportAsXlx?project={aProject}&accentColor={aAccentColor}&darkMode={aDarkMode}&prompt={Uri.EscapeDataString(aPrompt)}";
                        break;
                }
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.First() != null)
                    {
                        var bytes = items.First().FromBase64ToBytes();
                        ret.Write(bytes);
                        ret.Position = 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }

            }
            return ret;
        }

        /// <summary>
        /// Returns the saved report prompts as sent. A JSON null reply makes AddRange throw, and
        /// the call fails with the response text.
        /// </summary>
        public List<string> ListSavedAiReports(string aProject)
        {
            var ret = new List<string>();
            using (var client = new HttpClient())
            {
                var url = $"/api/ai/ListSavedAiReports?project={aProject}";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    ret.AddRange(items);
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Renames by GET with both prompts escaped, using the same bracket- and quote-tolerant
        /// SUCCESS test as SaveAiReport.
        /// </summary>
        public void RenameAiReport(string aProject, string aPrompt, string aNewPrompt)
        {
            var url = $"/api/ai/RenameAiReport?project={aProject}&prompt={Uri.EscapeDataString(aPrompt)}&promptNew={Uri.EscapeDataString(aNewPrompt)}";
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Deletes the saved report identified by aPrompt, using the same SUCCESS test.
        /// </summary>
        public void DeleteAiReport(string aProject, string aPrompt, string aNewPrompt)
        {
            var url = $"/api/ai/DeleteAiReport?project={aProject}&prompt={Uri.EscapeDataString(aPrompt)}";
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Posts a base64 spreadsheet to be stored as a new object named aNewObjectName.
        /// GetUserInfo runs first, so a failing user-info request stops the upload before the file
        /// is sent. A non-SUCCESS reply is thrown inside the try and rethrown with the same
        /// message.
        /// </summary>
        public void UploadExcelForAi(string aBase64File, string aNewObjectName) 
        {
            var uinfo = GetUserInfo();
          
            using (var client = new HttpClient())
            {
                var url = $"/api/filemedia/UploadExcelForAi?tableName={aNewObjectName}";
                var response = NetCore.PostProtectedResource(client, url, aBase64File);
                try
                {
                    if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                    {
                        throw new Exception(response);
                    }
                }
                catch(Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }

            
        }

        /// <summary>
        /// Deletes the spreadsheet object by table name; the name goes into the query string as
        /// given.
        /// </summary>
        public void DeleteExcelObject(string aObjectname)
        {
            var url = $"/api/filemedia/DeleteExcelObject?tableName={aObjectname}";
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Removes the spreadsheet project as a whole, taking no arguments and using the same
        /// SUCCESS test.
        /// </summary>
        public void DeleteExcelProject()
        {
            var url = $"/api/filemedia/DeleteExcelProject";
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Each entry has the form base64message|date. The first part is decoded to text, and the
        /// second is parsed with DateTime.Parse under the current culture. A date that culture
        /// cannot read, or an entry without a pipe, fails the whole call with the response text.
        /// </summary>
        public List<LantadexNotification> GetNewNotifications()
        {
            var ret = new List<LantadexNotification>();
            using (var client = new HttpClient())
            {
                var url = $"/api/system/GetNotifications";
                var response = NetCore.GetProtectedResource (client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach(var item in items)
                    {
                        var notification = new LantadexNotification();
                        notification.NotificationMessage = item.Split('|')[0].FromBase64StringToString();
                        notification.NotificationDate = DateTime.Parse(item.Split('|')[1]);
                        ret.Add(notification);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret; 
        }

        /// <summary>
        /// Uses the same entry format and parsing as GetNewNotifications, against the
        /// GetLastNotifications endpoint.
        /// </summary>
        public List<LantadexNotification> GetLastNotifications()
        {
            var ret = new List<LantadexNotification>();
            using (var client = new HttpClient())
            {
                var url = $"/api/system/GetLastNotifications";
                var response = NetCore.GetProtectedResource(client, url);
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        var notification = new LantadexNotification();
                        notification.NotificationMessage = item.Split('|')[0].FromBase64StringToString();
                        notification.NotificationDate = DateTime.Parse(item.Split('|')[1]);
                        ret.Add(notification);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }
            return ret;
        }

        /// <summary>
        /// Posts the body base64-encoded after a GetUserInfo request. The reply's first item is
        /// decoded, and an ERROR: text raises an exception, which the catch replaces with one
        /// carrying the raw response. A reply that is not a JSON string array fails the same way.
        /// </summary>
        public void NewNotification(string Body)
        {
            var uinfo = GetUserInfo();

            using (var client = new HttpClient())
            {
                var url = $"/api/system/NewNotification";
                var response = NetCore.PostProtectedResource(client, url, Body.ToBase64String());
                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    if (items.Count() > 0)
                    {
                        var item = items.First();
                        item = item.FromBase64StringToString();
                        if (item.StartsWith("ERROR:"))
                        {
                            throw new Exception(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }

            }
        }

        /// <summary>
        /// Unlike the other SUCCESS checks, a failure here returns false instead of throwing.
        /// </summary>
        public bool InitiateTopUp()
        {
            var url = $"/api/system/InitiateTopUp";
            var ret = false;
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() == "SUCCESS")
                {
                    ret = true;
                }                
            }
            return ret;
        }

        /// <summary>
        /// The interpolated string formats the amount under the current culture, so 12.5 appears as
        /// "12,5" where the comma is the decimal separator. The payment id and activation code are
        /// placed as given.
        /// </summary>
        public void TopUp(decimal aAmount, string aPaymentId, string aActivationCode)
        {
            var url = $"/api/system/TopUp?amount={aAmount}&activationCode={aActivationCode}&payId={aPaymentId}";
           
            using (var client = new HttpClient())
            {
                var response = NetCore.GetProtectedResource(client, url);
                if (response.Replace("[", "").Replace("]", "").Replace('"', ' ').Trim() != "SUCCESS")
                {
                    throw new Exception(response);
                }
            }
        }

        /// <summary>
        /// Entries have the form description|prompt with an optional third image part. "Sales|Show
        /// sales" leaves Image unset, while "Sales|Show sales|s.png" sets it. An entry without a
        /// pipe fails the call with the response text.
        /// </summary>
        public List<LantadexPromptTemplate> ListAiPromptTemplates(string aProject)
        {
            List<LantadexPromptTemplate> ret = new List<LantadexPromptTemplate>();
            using (var client = new HttpClient())
            {

                var url = $"/api/project/ListAiPromptTemplates?project={aProject}";

                var response = NetCore.GetProtectedResource(client, url);

                try
                {
                    var items = JsonConvert.DeserializeObject<string[]>(response);
                    foreach (var item in items)
                    {
                        var obj = new LantadexPromptTemplate();
                        var vals = item.Split('|');
                        obj.Description = vals[0];
                        obj.Prompt = vals[1];
                        if(vals.Length > 2)
                        {
                            obj.Image = vals[2];
                        }
                        ret.Add(obj);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(response);
                }
            }

            return ret;
        }

    }
}
