namespace Evviria.WebReader.Common
{
    /// <summary>
    /// Render settings used when the configuration has no value.
    /// </summary>
    public enum ImageDPI
    {
        DEFAULT_VERTICAL_DPI = 96,
        DEFAULT_HORIZONTAL_DPI = 96,
        DEFAULT_MAX_IMAGE_WIDTH = 4096,
        DEFAULT_MAX_IMAGE_HEIGHT = 4096,
    }

    /// <summary>
    /// Configuration keys of the render settings.
    /// </summary>
    public static class ConfigEntry
    {
        public const string DEFAULT_IMAGE_VERTICAL_DPI = "Evviria_DEFAULT_IMAGE_VERTICAL_DPI";
        public const string DEFAULT_IMAGE_HONRIZONTAL_DPI = "Evviria_DEFAULT_IMAGE_HONRIZONTAL_DPI";
        public const string MAX_IMAGE_WIDTH = "Evviria_MAX_IMAGE_WIDTH";
        public const string MAX_IMAGE_HEIGHT = "Evviria_MAX_IMAGE_HEIGHT";
    }
}
