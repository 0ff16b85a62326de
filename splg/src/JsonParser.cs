/*
 * Parses a JSON document, given as text or read from a stream, through System.Text.Json.
 * ParseObject throws on malformed JSON and on a top level that is not an object.
 */
using System.Text.Json.Nodes;

namespace splg;

public class JsonParser
{
    private readonly string text;

    public JsonParser(string text)
    {
        this.text = text;
    }

    public JsonParser(StreamReader reader) : this(reader.ReadToEnd())
    {
    }

    public JsonObject ParseObject()
    {
        if (JsonNode.Parse(text) is System.Text.Json.Nodes.JsonObject obj)
        {
            return new JsonObject(obj);
        }
        throw new Exception("JSON top level is not an object");
    }
}
