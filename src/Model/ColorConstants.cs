/*
 * VBA color constants as RGB values packed blue-high and red-low (0xBBGGRR), which is why vbRed is
 * 0x0000FF and vbBlue is 0xFF0000.
 */
namespace VBARuntime.Model
{
    public class ColorConstants
    {
        public const int vbBlack   = 0x00;
        public const int vbBlue    = 0xFF0000;
        public const int vbCyan    = 0xFFFF00;
        public const int vbGreen   = 0x00FF00;
        public const int vbMagenta = 0xFF00FF;
        public const int vbRed     = 0x0000FF;
        public const int vbWhite   = 0xFFFFFF;
        public const int vbYellow  = 0x00FFFF;
    }
}
