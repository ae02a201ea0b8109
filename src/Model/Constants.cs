/*
 * VBA string constants as string Variants that are created once and shared, plus vbObjectError.
 * vbCrLf and vbNewLine both hold CR LF, and vbNullString wraps a null reference rather than a
 * string of characters.
 */
namespace VBARuntime.Model
{
    public class Constants
    {
        public static readonly Variant vbBack = Variant.CreateString("\x08");
        public static readonly Variant vbCr = Variant.CreateString("\r");
        public static readonly Variant vbCrLf = Variant.CreateString("\r\n");
        public static readonly Variant vbFormFeed = Variant.CreateString("\x0c");
        public static readonly Variant vbLf = Variant.CreateString("\n");
        public static readonly Variant vbNewLine = Variant.CreateString("\r\n");
        public static readonly Variant vbNullChar = Variant.CreateString("\0");
        public static readonly Variant vbNullString = Variant.CreateString(null);
        public static readonly Variant vbTab = Variant.CreateString("\t");
        public static readonly Variant vbVerticalTab = Variant.CreateString("\x0b");

        /// <summary>
        /// Equals 0x80040000 as a 32-bit value; VBA code adds its own error numbers to this base.
        /// </summary>
        public const int vbObjectError = -2147221504;
    }

}
