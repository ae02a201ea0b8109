/*
 * Provides named Int16 key codes for script code, grouped as mouse buttons, editing and navigation
 * keys, letters, digits, numeric keypad and function keys; the values follow the Windows
 * virtual-key code numbering.
 */
namespace VBARuntime.Model
{
    /// <summary>
    /// キー・コードを表す定数
    /// </summary>
    public class KeyCodeConstants
    {
        /// <summary>
        /// Mouse buttons share the key-code space: left is 1, right is 2 and middle is 4, with
        /// Cancel taking 3 between them.
        /// </summary>
        public const short vbKeyLButton = 0x1;
        public const short vbKeyRButton = 0x2;
        public const short vbKeyCancel = 0x3;
        public const short vbKeyMButton = 0x4;
        /// <summary>
        /// Back, Tab and Return are 8, 9 and 13, the same numbers as the ASCII backspace, tab and
        /// carriage-return characters.
        /// </summary>
        public const short vbKeyBack = 0x8;
        public const short vbKeyTab = 0x9;
        public const short vbKeyClear = 0xC;
        public const short vbKeyReturn = 0xD;
        /// <summary>
        /// Shift, Control and Menu name the modifier keys as single codes from 0x10 to 0x12.
        /// </summary>
        public const short vbKeyShift = 0x10;
        public const short vbKeyControl = 0x11;
        public const short vbKeyMenu = 0x12;
        public const short vbKeyPause = 0x13;
        public const short vbKeyCapital = 0x14;
        public const short vbKeyEscape = 0x1B;
        /// <summary>
        /// Space through Help run consecutively from 0x20 to 0x2F, with no gaps.
        /// </summary>
        public const short vbKeySpace = 0x20;
        public const short vbKeyPageUp = 0x21;
        public const short vbKeyPageDown = 0x22;
        public const short vbKeyEnd = 0x23;
        public const short vbKeyHome = 0x24;
        public const short vbKeyLeft = 0x25;
        public const short vbKeyUp = 0x26;
        public const short vbKeyRight = 0x27;
        public const short vbKeyDown = 0x28;
        public const short vbKeySelect = 0x29;
        public const short vbKeyPrint = 0x2A;
        public const short vbKeyExecute = 0x2B;
        public const short vbKeySnapshot = 0x2C;
        public const short vbKeyInsert = 0x2D;
        public const short vbKeyDelete = 0x2E;
        public const short vbKeyHelp = 0x2F;
        /// <summary>
        /// NumLock sits at 0x90, well above the keypad block, even though it is listed here among
        /// the navigation keys.
        /// </summary>
        public const short vbKeyNumlock = 0x90;
        /// <summary>
        /// Letter codes equal the ASCII codes of the uppercase letters, from 0x41 for A through
        /// 0x5A for Z, so a lowercase letter's character code does not match its key.
        /// </summary>
        public const short vbKeyA = 0x41;
        public const short vbKeyB = 0x42;
        public const short vbKeyC = 0x43;
        public const short vbKeyD = 0x44;
        public const short vbKeyE = 0x45;
        public const short vbKeyF = 0x46;
        public const short vbKeyG = 0x47;
        public const short vbKeyH = 0x48;
        public const short vbKeyI = 0x49;
        public const short vbKeyJ = 0x4A;
        public const short vbKeyK = 0x4B;
        public const short vbKeyL = 0x4C;
        public const short vbKeyM = 0x4D;
        public const short vbKeyN = 0x4E;
        public const short vbKeyO = 0x4F;
        public const short vbKeyP = 0x50;
        public const short vbKeyQ = 0x51;
        public const short vbKeyR = 0x52;
        public const short vbKeyS = 0x53;
        public const short vbKeyT = 0x54;
        public const short vbKeyU = 0x55;
        public const short vbKeyV = 0x56;
        public const short vbKeyW = 0x57;
        public const short vbKeyX = 0x58;
        public const short vbKeyY = 0x59;
        public const short vbKeyZ = 0x5A;
        /// <summary>
        /// Digit-row codes equal the ASCII codes of '0' to '9', which are 0x30 to 0x39.
        /// </summary>
        public const short vbKey0 = 0x30;
        public const short vbKey1 = 0x31;
        public const short vbKey2 = 0x32;
        public const short vbKey3 = 0x33;
        public const short vbKey4 = 0x34;
        public const short vbKey5 = 0x35;
        public const short vbKey6 = 0x36;
        public const short vbKey7 = 0x37;
        public const short vbKey8 = 0x38;
        public const short vbKey9 = 0x39;
        /// <summary>
        /// Keypad digits form a separate block from 0x60 to 0x69, so subtracting 0x60 gives the
        /// digit: vbKeyNumpad7 is 0x67, and 0x67 - 0x60 = 7.
        /// </summary>
        public const short vbKeyNumpad0 = 0x60;
        public const short vbKeyNumpad1 = 0x61;
        public const short vbKeyNumpad2 = 0x62;
        public const short vbKeyNumpad3 = 0x63;
        public const short vbKeyNumpad4 = 0x64;
        public const short vbKeyNumpad5 = 0x65;
        public const short vbKeyNumpad6 = 0x66;
        public const short vbKeyNumpad7 = 0x67;
        public const short vbKeyNumpad8 = 0x68;
        public const short vbKeyNumpad9 = 0x69;
        /// <summary>
        /// Keypad operators follow the keypad digits directly, from 0x6A to 0x6F.
        /// </summary>
        public const short vbKeyMultiply = 0x6A;
        public const short vbKeyAdd = 0x6B;
        public const short vbKeySeparator = 0x6C;
        public const short vbKeySubtract = 0x6D;
        public const short vbKeyDecimal = 0x6E;
        public const short vbKeyDivide = 0x6F;
        /// <summary>
        /// Function keys run consecutively from F1 at 0x70 to F16 at 0x7F, so Fn is 0x6F + n; for
        /// example, F12 is 0x6F + 12 = 0x7B.
        /// </summary>
        public const short vbKeyF1 = 0x70;
        public const short vbKeyF2 = 0x71;
        public const short vbKeyF3 = 0x72;
        public const short vbKeyF4 = 0x73;
        public const short vbKeyF5 = 0x74;
        public const short vbKeyF6 = 0x75;
        public const short vbKeyF7 = 0x76;
        public const short vbKeyF8 = 0x77;
        public const short vbKeyF9 = 0x78;
        public const short vbKeyF10 = 0x79;
        public const short vbKeyF11 = 0x7A;
        public const short vbKeyF12 = 0x7B;
        public const short vbKeyF13 = 0x7C;
        public const short vbKeyF14 = 0x7D;
        public const short vbKeyF15 = 0x7E;
        public const short vbKeyF16 = 0x7F;
    }
}
