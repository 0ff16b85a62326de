/*
 * A JSON string value; value holds its text.
 */
using System.Text.Json.Nodes;

namespace splg;

public class JsonString : JsonValue
{
    public string value;

    public JsonString(JsonNode node) : base(node)
    {
        value = node.GetValue<string>();
    }
}
