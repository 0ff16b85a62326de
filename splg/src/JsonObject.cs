/*
 * A JSON object. The getters without a default throw when the key is absent; those with a default
 * return it. GetString of a number or other non-string value gives its JSON text, so 45 and "45"
 * both read as "45".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace splg;

public class JsonObject : JsonValue
{
    private readonly System.Text.Json.Nodes.JsonObject obj;

    public JsonObject(System.Text.Json.Nodes.JsonObject obj) : base(obj)
    {
        this.obj = obj;
    }

    public bool HasEntry(string key)
    {
        return obj.ContainsKey(key);
    }

    private JsonNode Get(string key)
    {
        return obj[key] ?? throw new Exception("Missing JSON entry " + key);
    }

    public string GetString(string key)
    {
        JsonNode node = Get(key);
        return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
    }

    public string GetString(string key, string defaultValue)
    {
        return HasEntry(key) ? GetString(key) : defaultValue;
    }

    public int GetInt(string key, int defaultValue)
    {
        return HasEntry(key) ? int.Parse(GetString(key)) : defaultValue;
    }

    public bool GetBool(string key, bool defaultValue)
    {
        return HasEntry(key) ? Get(key).GetValue<bool>() : defaultValue;
    }

    public List<JsonValue> GetList(string key)
    {
        return Get(key).AsArray().Select(n => new JsonValue(n)).ToList();
    }
}
