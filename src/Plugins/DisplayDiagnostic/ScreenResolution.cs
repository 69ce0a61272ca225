/*
 * Holds one display mode's resolution, color depth and refresh rate, as read by
 * EnumDisplaySettings.
 */
namespace Torritix.TechHub.Plugins
{
    public class ScreenResolution
    {
        public uint BitsPerPel { get; set; }
        public uint HorizontalResolution { get; set; }
        public uint VerticalResolution { get; set; }
        public uint DisplayFrequency { get; set; }
    }
}
