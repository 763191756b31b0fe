/*
 * Untyped callback that writes an object through a JsonWriter.
 */
namespace LitJson
{
	internal delegate void ExporterFunc (object obj, JsonWriter writer);
}
