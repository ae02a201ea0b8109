using System.Linq;

namespace VBARuntime.Model {
    #region Enums

    /// <summary>
    /// Values are the numeric codes macro code passes to FormatDateTime, so renumbering a member
    /// breaks compiled macro calls that pass the integer directly.
    /// </summary>
    public enum VbDateTimeFormat {
        /// <summary>
        /// general date format in the format: [$-F800]dddd, mmmm dd, yyyy
        /// </summary>
        vbGeneralDate = 0,
        /// <summary>
        /// long date format in the format mmmm dd, yyyy
        /// </summary>
        vbLongDate = 1,
        /// <summary>
        /// short date format in the format: mm/dd/yy
        /// </summary>
        vbShortDate = 2,
        /// <summary>
        /// long time format in the format hh:mm:ss PM/AM
        /// </summary>
        vbLongTime = 3,
        /// <summary>
        /// short time format in the format: hh:mm
        /// </summary>
        vbShortTime = 4,
    }

    /// <summary>
    /// Sunday is 1, not 0 as in System.DayOfWeek; converting between the two needs a shift by one,
    /// and 0 means "use the system setting" rather than Sunday.
    /// </summary>
    public enum VbDayOfWeek {
        /// <summary>
        /// System day of the week
        /// </summary>
        vbUseSystemDayOfWeek = 0,
        /// <summary>
        /// Sunday
        /// </summary>
        vbSunday = 1,
        /// <summary>
        /// Monday
        /// </summary>
        vbMonday = 2,
        /// <summary>
        /// Tuesday
        /// </summary>
        vbTuesday = 3,
        /// <summary>
        /// Wednesday
        /// </summary>
        vbWednesday = 4,
        /// <summary>
        /// Thursday
        /// </summary>
        vbThursday = 5,
        /// <summary>
        /// Friday
        /// </summary>
        vbFriday = 6,
        /// <summary>
        /// Saturday
        /// </summary>
        vbSaturday = 7,
    }
    /// <summary>
    /// Values also given in VB6's intellisense and help
    /// </summary>
    public enum VbFileAttribute {
        /// <summary>
        /// Values are single bits, so attributes combine with bitwise OR; for example vbHidden or
        /// vbSystem gives 6. Zero means no attribute bit is set.
        /// </summary>
        vbNormal = 0, // Normal files, no attributes.  (Default.)
        vbReadOnly = 1, // files, including read-only files.  Files with this attribute include normal files, files with the vbArchive attribute, and files with no attributes (vbNormal).
        vbHidden = 2, // Hidden files.  Hidden files include normal files, files with the vbArchive attribute, files with the vbReadOnly attribute, and files with no attributes (vbNormal).
        vbSystem = 4, // System files, including read-only, hidden, or archive attributes.  System files include normal files, files with the vbArchive and vbReadOnly attributes, as well as system and hidden files.
        vbVolume = 8, // Disk drive volume label, including read-only, archive, hidden, or system attributes.
        vbDirectory = 16, // Directories or folders, including read-only, archive, hidden, or system attributes.
        vbArchive = 32, // Files that have changed since the last backup, including read-only, hidden, or system attributes.
        vbAlias = 64, // Alias Files.  When combined with other attribute constants, describes a file that has an alias.
    }

    /// <summary>
    /// Zero defers to the system setting, so code that computes week numbers must resolve it before
    /// using 1 to 3.
    /// </summary>
    public enum VbFirstWeekOfYear {
        /// <summary>
        /// Use National Language Support (NLS) API setting
        /// </summary>
        vbUseSystem = 0,
        /// <summary>
        /// Start with week in which January 1 occurs (default)
        /// </summary>
        vbFirstJan1 = 1,
        /// <summary>
        /// Start with the first week that has at least four days in the new year
        /// </summary>
        vbFirstFourDays = 2,
        /// <summary>
        /// Start with first full week of the year
        /// </summary>
        vbFirstFullWeek = 3,
    }

    /// <summary>
    /// Each older name and its Mode alias share one value, so converting a value back to a name
    /// returns either alias; compare by value, not by name.
    /// </summary>
    public enum VbIMEStatus {
        /// <summary>
        /// No control
        /// </summary>
        vbIMENoOp = 0,
        /// <summary>
        /// No control
        /// </summary>
        vbIMEModeNoControl = 0,
        /// <summary>
        /// IME is turned on
        /// </summary>
        vbIMEOn = 1,
        /// <summary>
        /// IME is turned on
        /// </summary>
        vbIMEModeOn = 1,
        /// <summary>
        /// IME is turned off
        /// </summary>
        vbIMEOff = 2,
        /// <summary>
        /// IME is turned off
        /// </summary>
        vbIMEModeOff = 2,
        /// <summary>
        /// IME controlling is not available
        /// </summary>
        vbIMEDisable = 3,
        /// <summary>
        /// IME controlling is not available
        /// </summary>
        vbIMEModeDisable = 3,
        /// <summary>
        /// IME is turned on in hiragana mode
        /// </summary>
        vbIMEHiragana = 4,
        /// <summary>
        /// IME is turned on in hiragana mode
        /// </summary>
        vbIMEModeHiragana = 4,
        /// <summary>
        /// IME is turned on in double-byte katakana
        /// </summary>
        vbIMEKatakanaDbl = 5,
        /// <summary>
        /// IME is turned on in double-byte katakana
        /// </summary>
        vbIMEModeKatakana = 5,
        /// <summary>
        /// IME is turned on in single-byte katakana
        /// </summary>
        vbIMEKatakanaSng = 6,
        /// <summary>
        /// IME is turned on in single-byte katakana
        /// </summary>
        vbIMEModeKatakanaHalf = 6,
        /// <summary>
        /// IME is turned on in double-byte alpha
        /// </summary>
        vbIMEAlphaDbl = 7,
        /// <summary>
        /// IME is turned on in double-byte alpha
        /// </summary>
        vbIMEModeAlphaFull = 7,
        /// <summary>
        /// IME is turned in single-byte alphanumeric
        /// </summary>
        vbIMEAlphaSng = 8,
        /// <summary>
        /// IME is turned in single-byte alphanumeric
        /// </summary>
        vbIMEModeAlpha = 8,
        /// <summary>
        /// These two have no older alias, unlike the members above.
        /// </summary>
        vbIMEModeHangulFull = 9,
        vbIMEModeHangul = 10,
    }

    /// <summary>
    /// Members are listed out of numeric order; the values, not their position, are what macro code
    /// receives.
    /// </summary>
    public enum VbQueryClose {
        vbAppWindows = 2, // The operating system is shutting down.
        vbFormMDIForm = 4, // The MDI form is closing because all child forms are closed.
        vbFormCode = 1, // The Unload statement is invoked from code.
        vbFormControlMenu = 0, // The user has chosen the Close command from the Control-menu box on the form.
        vbAppTaskManager = 3, // The Microsoft Windows Task Manager is closing the application.
    }

    /// <summary>
    /// Values from 4 upward are separate bits and can be OR-ed with one of the case values 1 to 3;
    /// for example vbUpperCase or vbWide gives 5. The case values 1 to 3 are not bits and must not
    /// be combined with each other.
    /// </summary>
    public enum VbStrConv {
        /// <summary>
        /// Converts the string to uppercase
        /// </summary>
        vbUpperCase = 1,
        /// <summary>
        /// Converts the string to lowercase
        /// </summary>
        vbLowerCase = 2,
        /// <summary>
        /// Converts the first letter of every word in string to uppercase
        /// </summary>
        vbProperCase = 3,
        /// <summary>
        /// Converts narrow (single-byte) characters in string to wide (double-byte) characters. Applies to Far East locales.
        /// </summary>
        vbWide = 4,
        /// <summary>
        /// Converts wide (double-byte) characters in string to narrow (single-byte) characters. Applies to Far East locales.
        /// </summary>
        vbNarrow = 8,
        /// <summary>
        /// Converts Hiragana characters in string to Katakana characters. Applies to Japan only.
        /// </summary>
        vbKatakana = 16,
        /// <summary>
        /// Converts Katakana characters in string to Hiragana characters. Applies to Japan only.
        /// </summary>
        vbHiragana = 32,
        /// <summary>
        /// Converts the string to Unicode using the default code page.
        /// </summary>
        vbUnicode = 64,
        /// <summary>
        /// Converts the string from Unicode to the default code page.
        /// </summary>
        vbFromUnicode = 128,
    }

    /// <summary>
    /// True is -1, the all-bits-set macro Boolean, not 1; vbUseDefault at -2 lets a caller defer to
    /// a locale or regional default.
    /// </summary>
    public enum VbTriState {
        /// <summary>
        /// Use Default
        /// </summary>
        vbUseDefault = -2,
        /// <summary>
        /// True
        /// </summary>
        vbTrue = -1,
        /// <summary>
        /// False
        /// </summary>
        vbFalse = 0,
    }

    #endregion
}
