/*
 * Untyped callback that converts one object into another.
 */
namespace LitJson
{
	internal delegate object ImporterFunc (object input);
}
