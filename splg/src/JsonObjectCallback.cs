/*
 * Callback interface whose single method receives one JsonObject per call.
 */
namespace splg;

public interface JsonObjectCallback
{
    void JsonObject(JsonObject obj);
}
