/*
 * Moves the alpha byte of a packed 32-bit color between the top and the bottom byte, and the two
 * methods undo each other.
 */
namespace Evviria.WebReader.Common.Utils
{
    public static class ColorUtils
    {

        public static uint ARGB2RGBA(uint argb)
        {
            argb &= 0xFFFFFFFF;
            // Shifting left and then right by 8 clears the alpha byte; for example 0x80FF0000
            // gives rgb 0x00FF0000, and the result is 0xFF000000 | 0x80 = 0xFF000080.
            uint rgb = (argb << 8) >> 8;
            uint compont = (argb & 0xFF000000) >> 24;

            uint rgba = (rgb << 8) | compont;

            return rgba;
        }

        public static uint RGBA2ARGB(uint rgba)
        {
            rgba &= 0xFFFFFFFF;
            // The reverse of the example above: 0xFF000080 gives a = 0x80 and rgb = 0x00FF0000, so
            // the result is 0x80FF0000.
            uint a = (rgba & 0x000000FF);
            uint rgb = (rgba & 0xFFFFFF00) >> 8;

            uint argb = (a << 24) | rgb;

            return argb;

        }
    }
}
