// Plain stand-in for the PIM server (a host program, not rebuilt) that stubs/inRiver.Remoting talks to on this
// machine. It keeps entity types and entities in the JSON data file named first on its command line, answers from it
// and writes updated field data back to it. Usage: PimServer <data file> --urls http://localhost:8080/
using System.Text.Json.Nodes;

var dataFile = args[0];
var data = JsonNode.Parse(File.ReadAllText(dataFile));
var app = WebApplication.Create(args[1..]);

// Sign-in stand-in: every account is let in.
app.MapPost("/authenticate", () => new { Token = Guid.NewGuid().ToString() });

app.MapGet("/entities/{id:int}", (int id, string level) =>
{
    var entity = data["Entities"][id.ToString()];
    if (entity == null) return Results.NotFound();
    var type = (string)entity["EntityType"];
    var fieldTypes = data["EntityTypes"][type].AsArray().Select(f => (string)f).ToList();
    return Results.Json(new
    {
        EntityType = new { Id = type, FieldTypes = fieldTypes.Select(f => new { Id = f }) },
        // Shallow carries no fields; DataOnly one per field type, with its stored data or empty.
        Fields = fieldTypes.Where(_ => level == "DataOnly")
            .Select(f => new { EntityId = id, FieldType = new { Id = f }, Data = (string)entity["Fields"][f] ?? "" })
    });
});

app.MapPost("/fields", (JsonArray fields) =>
{
    foreach (var field in fields)
        data["Entities"][field["entityId"].ToString()]["Fields"][(string)field["fieldType"]["id"]] = (string)field["data"];
    File.WriteAllText(dataFile, data.ToJsonString(new() { WriteIndented = true }));
});

app.Run();
