using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

// dotnet run --project example -- <dbPath> <p> <sql> [<sql> ...]
// One sql is handed to Invoke as a string, several as a List<string>; the result is printed as JSON.
var input = new Dictionary<string, object>
{
    ["dbPath"] = args[0],
    ["p"] = args[1],
    ["sql"] = args.Length == 3 ? args[2] : args.Skip(2).ToList()
};
Console.WriteLine(JsonConvert.SerializeObject(new db.Startup().Invoke(input)));
