/*
 * One value of a parsed JSON document. It wraps a node of System.Text.Json, which does the
 * parsing; AsObject and AsString read the node as an object or a string and throw for any other
 * kind.
 */
using System.Text.Json.Nodes;

namespace splg;

public class JsonValue
{
    protected readonly JsonNode? node;

    public JsonValue(JsonNode? node)
    {
        this.node = node;
    }

    public JsonObject AsObject()
    {
        return new JsonObject(node!.AsObject());
    }

    public JsonString AsString()
    {
        return new JsonString(node!);
    }
}
