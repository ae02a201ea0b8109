/*
 * Implements VBA date and time standard functions on top of Microsoft.VisualBasic, with Japanese
 * era handling. Parsing entry points (DateValue and CDate) switch the thread culture to a cached
 * ja-JP culture and first rewrite an era-prefixed year with JapaneseEraParser, so the VB parser
 * gets either kept era text or a Western year. Formatting entry points (Format, FormatDateTime and
 * CStr) format with the VB library and then rebuild the era text from the date, using a lazily
 * built era table. Functions taking a Variant normalize it with EnsureVariant, map Null and Empty
 * to VBA results, move values with no date part to the BASE_* date, and turn library exceptions
 * into VBA runtime errors. The Date, Date$, Time and Time$ setters validate their input before
 * changing the system clock, and a flag read once from a native function decides whether Heisei is
 * used past its end.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using VBARuntime.Model;

#pragma warning disable 1591

namespace VBARuntime.Runtime.StandardFunction
{
    /// <summary>
    /// All members are static; shared state lives in static fields that are filled on first use and
    /// then reused by every call: the era flag, the era table, the format culture and the
    /// named-format set.
    /// </summary>
    public class DateTime
    {
        /// <summary>
        /// 和暦の解析を開始する位置
        /// </summary>
        private const int EraParseStartIndex = 0;
    
        /// <summary>
        /// 平成31年(2019)以降を有効化している場合、true
        /// </summary>
        [DllImport("WelmeTecCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint getHeiseiEraAfter2019_WelmeTec();

        /// <summary>
        /// 平成31年(2019)以降を有効化している場合、true
        /// </summary>
        /// <returns>true なら有効である</returns>
        /// <remarks>
        /// - 平成31年(2019)以降を有効化している場合（+令和）にのみ平成3x表示が有効になる
        /// </remarks>
        public static bool IsHeiseiEraAfter2019
        {
            // The native query runs at most once. The resolved flag is set before the call, so
            // even if the call throws, later reads return the cached value without retrying; that
            // value is false unless the setter has run.
            get
            {
                if (!g_HeiseiEraAfter2019_resolved)
                {
                    g_HeiseiEraAfter2019_resolved = true;
                    try
                    {
                        // Only a native return value of exactly 1 enables the flag; 0 or any other
                        // value leaves it false.
                        g_HeiseiEraAfter2019 = (getHeiseiEraAfter2019_WelmeTec() == 1);
                    }
                    catch
                    {
                    }
                }
                return g_HeiseiEraAfter2019;
            }
            // Assigning marks the flag as resolved, so the native query is skipped from then on.
            // Heisei's IsNeedAfterEra in the era table is read from this property only once, when
            // GetJapaneseEraInfos first builds the table. A value set after that does not change
            // which era AppendEra picks, but it still changes AppendAnnoDomini's output for the
            // new era.
            set
            {
                g_HeiseiEraAfter2019_resolved = true;
                g_HeiseiEraAfter2019 = value;
            }
        }
        /// <summary>
        /// Cache pair for IsHeiseiEraAfter2019. The first field says whether the second already
        /// holds the final answer.
        /// </summary>
        private static bool g_HeiseiEraAfter2019_resolved = false;
        private static bool g_HeiseiEraAfter2019 = false;

        #region " 和暦の情報 "

        /// <summary>
        /// 和暦定義
        /// </summary>
        private class JapaneseEraInfo
        {
            /// <summary>
            /// 和暦の呼称取得種別
            /// </summary>
            public JapaneseEraType ID { get; private set; }
            /// <summary>
            /// 和暦の完全な年号
            /// </summary>
            public String LongName { get; private set; }
            /// <summary>
            /// 和暦の短い年号
            /// </summary>
            public String ShortName { get; private set; }
            /// <summary>
            /// 和暦アルファベットの大文字表記の年号
            /// </summary>
            public String UpperName { get; private set; }
            /// <summary>
            /// 和暦アルファベットの小文字表記の年号
            /// </summary>
            public String LowerName { get; private set; }
            /// <summary>
            /// 和暦の該当期間の開始年月日
            /// </summary>
            public System.DateTime StartDate { get; private set; }
            /// <summary>
            /// 和暦の該当期間の最終年月日
            /// </summary>
            public System.DateTime EndDate { get; private set; }
            /// <summary>
            /// 最終年月日より後の日付をこの和暦で表記しない場合true
            /// </summary>
            public Boolean IsNeedAfterEra { get; private set; }
            /// <summary>
            /// 新和暦（平成の次）の場合true
            /// </summary>
            public Boolean IsNewEra { get; private set; }

            /// <summary>
            /// These hold the first two characters of LongName and the first characters of
            /// UpperName and LowerName, cached for ParseEraName. They stay as spaces for the None
            /// entry, which ParseEraName rejects before comparing.
            /// </summary>
            private char m_longChar1 = ' ';
            private char m_longChar2 = ' ';
            private char m_upperChar = ' ';
            private char m_lowerChar = ' ';

            /// <summary>
            /// 和暦定義のコンストラクタ
            /// </summary>
            /// <param name="longNm">長い年号</param>
            /// <param name="shortNm">省略された年号</param>
            /// <param name="upperNm">アルファベット大文字1文字表記の年号</param>
            /// <param name="lowerNm">アルファベット小文字1文字表記の年号</param>
            /// <param name="startDate">開始年月日</param>
            /// <param name="endDate">終了年月日</param>
            /// <param name="bNeedAfterEra">終了年月日より後の日付をこの和暦で表記しない場合 true</param>
            public JapaneseEraInfo(String longNm, String shortNm, String upperNm, String lowerNm, System.DateTime startDate, System.DateTime endDate, JapaneseEraType id, Boolean bNeedAfterEra, Boolean bNewEra)
            {
                ID = id;
                LongName = longNm;
                ShortName = shortNm;
                UpperName = upperNm;
                LowerName = lowerNm;
                StartDate = startDate;
                EndDate = endDate;
                IsNeedAfterEra = bNeedAfterEra;
                IsNewEra = bNewEra;

                // Indexing is skipped for the None entry because its names are empty. Every other
                // entry needs a LongName of at least two characters and non-empty UpperName and
                // LowerName, or the constructor throws IndexOutOfRangeException.
                if (ID != JapaneseEraType.None)
                {
                    m_longChar1 = LongName[0];
                    m_longChar2 = LongName[1];
                    m_upperChar = UpperName[0];
                    m_lowerChar = LowerName[0];
                }
            }

            /// <summary>
            /// 和暦の年号表記を取得するために与えられた文字の位置にある文字を、当該和暦が表している場合 true
            /// </summary>
            /// <param name="eraName">適合している場合、適合する和暦の年号名称（長い、短い、大文字、小文字）</param>
            /// <param name="dateString">現在解析されている和暦を含んだ文字列</param>
            /// <param name="currentChar">dateString 内における解析位置にある文字</param>
            /// <param name="dateStringIndex">dateStringの解析位置インデックス</param>
            /// <param name="dateStringSize">dateString長</param>
            /// <returns>当該和暦が示されている場合 true</returns>
            public Boolean ParseEraName(ref JapaneseEraName eraName, String dateString, ref char currentChar, ref int dateStringIndex, int dateStringSize)
            {
                // The None placeholder never matches. For the kanji forms only the first character
                // of LongName is compared, so the short form is recognized as that single
                // character, not by comparing ShortName.
                if (ID == JapaneseEraType.None) return false;

                if (currentChar == m_longChar1)
                {
                    // If the next character equals the second long-name character, this is the
                    // long form. The index is then moved onto that second character, so the
                    // caller's loop increment steps past both. Example: for the two Heisei kanji
                    // followed by 5, the index goes from 0 to 1 and the form is Long. For the
                    // first kanji alone followed by 5, the index stays 0 and the form is Short.
                    if (dateStringIndex + 1 < dateStringSize && dateString[dateStringIndex + 1] == m_longChar2)
                    {
                        dateStringIndex++;
                        eraName = JapaneseEraName.Long;
                    }
                    else
                    {
                        eraName = JapaneseEraName.Short;
                    }
                    return true;
                }

                // The Latin letters are compared case-sensitively, so an upper-case letter gives
                // Upper and a lower-case one gives Lower. The index does not move because each of
                // these names is one character.
                if (currentChar == m_upperChar)
                {
                    eraName = JapaneseEraName.Upper;
                    return true;
                }

                if (currentChar == m_lowerChar)
                {
                    eraName = JapaneseEraName.Lower;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 和暦の年号名を返す
            /// </summary>
            /// <param name="eraType">年号の取得種別</param>
            /// <returns>年号名</returns>
            public String GetEraName(JapaneseEraName eraType)
            {
                // Maps a notation kind back to the stored text. None, or any other value, gives an
                // empty string, so a parser whose JapaneseEraName was never set appends no era
                // name.
                switch (eraType)
                {
                    case JapaneseEraName.Long:   return LongName;
                    case JapaneseEraName.Short:  return ShortName;
                    case JapaneseEraName.Lower:  return LowerName;
                    case JapaneseEraName.Upper:  return UpperName;
                    default:            return string.Empty;
                }
            }
        }

        /// <summary>
        /// 和暦文字列解析器
        /// </summary>
        private class JapaneseEraParser
        {
            /// <summary>
            /// 適合している場合 true
            /// </summary>
            public Boolean HasJapaneseEra { get { return 0 < Length && 0 < JapaneseEraYear; } }

            /// <summary>
            /// 解析を開始した位置
            /// </summary>
            public int StartIndex { get; private set; }
            /// <summary>
            /// 適合した和暦文字列の長さ
            /// </summary>
            public int Length { get; private set; }

            /// <summary>
            /// 和暦名と和暦年の間の空白
            /// </summary>
            private StringBuilder SpaceString { get; set; }
            /// <summary>
            /// 和暦年
            /// </summary>
            private Int32 JapaneseEraYear { get; set; }
            /// <summary>
            /// 和暦の種別
            /// </summary>
            private JapaneseEraType JapaneseEraType { get; set; }
            /// <summary>
            /// 和暦名の表記種別
            /// </summary>
            public JapaneseEraName JapaneseEraName { get; set; }

            /// <summary>
            /// 和暦比較クラスの初期化
            /// </summary>
            /// <param name="s">解析する文字列</param>
            /// <param name="startIndex">開始インデックス</param>
            /// <param name="bAllowOtherChar">和暦表記前にその他の文字を許容する場合 true</param>
            public JapaneseEraParser(String s, int startIndex, Boolean bAllowOtherChar)
            {
                // All parsing happens in the constructor. It scans s from startIndex with a small
                // state machine: find the era name, collect blanks after it, then read digits. It
                // leaves StartIndex, Length, the era, the notation, the blanks and the year for
                // AppendEra and AppendAnnoDomini. On any failure it just returns, leaving Length
                // at 0 so that HasJapaneseEra is false.
                StartIndex = startIndex;
                Length = 0;
                SpaceString = null;
                // -1 means no year has been read yet. Step 2 resets it to 0 before adding digits,
                // and HasJapaneseEra requires a value above 0, so a year written as 0 does not
                // count as a match.
                JapaneseEraYear = -1;
                JapaneseEraType = JapaneseEraType.None;
                JapaneseEraName = JapaneseEraName.None;

                int parseStep = 0;
                int len = s.Length;
                char ch = 'a';
                JapaneseEraName eraType = JapaneseEraName.None;
                List<JapaneseEraInfo> eraInfos = GetJapaneseEraInfos();
                JapaneseEraInfo eraInfo = null;
                int eraInfoCount = eraInfos.Count;

                // i is declared outside the loop because its final value is used after the loop to
                // compute Length.
                int i = startIndex;
                for (; i < len; i++)
                {
                    ch = s[i];

                    switch (parseStep)
                    {
                        // 和暦年を探しています。
                        case 0:
                            switch (ch)
                            {
                                case ' ':
                                case '\t':
                                case '　':  // 全角スペース
                                    // Leading blanks move StartIndex forward. Callers copy
                                    // everything before StartIndex unchanged and replace the text
                                    // from StartIndex to StartIndex + Length.
                                    StartIndex = i;
                                    break;
                                default:
                                    // A digit before any era name means the text starts with a
                                    // plain number, not an era date, so parsing stops with no
                                    // match.
                                    if (('0' <= ch && ch <= '9')) return;   // 和暦年を取得する前に '0' ～ '9' の文字が現れた場合は解析失敗
                                    // The search starts at index 1 to skip the None placeholder.
                                    // Eras are tried oldest first and the first one whose
                                    // characters match wins. A long-form match advances i through
                                    // the ref parameter.
                                    for (int k = 1; k < eraInfoCount; k++)
                                    {
                                        eraInfo = eraInfos[k];
                                        if (eraInfo.ParseEraName(ref eraType, s, ref ch, ref i, len))
                                        {
                                            // The era and its notation are recorded here, but they
                                            // only count as a match once a year follows.
                                            this.JapaneseEraType = eraInfo.ID;
                                            this.JapaneseEraName = eraType;
                                            parseStep = 1;
                                            break;
                                        }
                                    }
                                    if (parseStep != 1)
                                    {
                                        // When other characters are not allowed, the first
                                        // non-blank character must be an era name. When they are
                                        // allowed, StartIndex follows the scan, and the text
                                        // before it is passed through by callers as an untouched
                                        // prefix.
                                        if (!bAllowOtherChar) return;
                                        StartIndex = i; // 開始位置の調整
                                    }
                                    break;
                            }
                            break;

                            // 和暦名解析済み、和暦年解析前の空白の処理です。
                        case 1:
                            switch (ch)
                            {
                                case ' ':
                                case '\t':
                                case '　':  // 全角スペース
                                    // Blanks between the era name and the year are kept in
                                    // SpaceString, in their original order, so AppendEra and
                                    // AppendAnnoDomini reproduce the same spacing, including tabs
                                    // and full-width spaces.
                                    if (SpaceString == null) SpaceString = new StringBuilder();
                                    SpaceString.Append(ch);
                                    break;
                                default:
                                    if ('0' <= ch && ch <= '9')
                                    {
                                        // i is stepped back so the loop reads this digit again in
                                        // step 2, where it becomes the first digit of the year.
                                        i--;
                                        JapaneseEraYear = 0;
                                        parseStep = 2;
                                    }
                                    else
                                    {
                                        return; // '0' ～ '9' または空白類
                                    }
                                    break;
                            }
                            break;

                            // 和暦年取得状態
                        case 2:
                            if ('0' <= ch && ch <= '9')
                            {
                                // Digits are added in base 10. For 3 then 1 the year becomes
                                // 0*10+3 = 3, then 3*10+1 = 31.
                                JapaneseEraYear *= 10;
                                JapaneseEraYear += ch - '0';
                            }
                            else
                            {
                                // The non-digit is left for the caller by stepping i back, so
                                // after the break i is the index of the last year digit.
                                i--;
                                parseStep = 3;
                            }
                            break;
                    }

                    // ここへ来たら解析終了
                    if (parseStep == 3) break;
                }

                // Length runs from StartIndex through i inclusive. Example: for H5/1/2 from index
                // 0, the slash at index 2 sends i back to 1, so Length = 1 - 0 + 1 = 2 and callers
                // copy the suffix from index 2. If the text ends with the year, the loop ends with
                // i equal to the string length, Length reaches one past the end, and callers copy
                // no suffix.
                if (0 < JapaneseEraYear && JapaneseEraType != JapaneseEraType.None)
                {
                    Length = i - StartIndex + 1;
                }
            }

            /// <summary>
            /// 解析時の日付を元にして文字列表現を構築します
            /// </summary>
            /// <param name="result">日付文字列の表現を入れるストリーム</param>
            /// <param name="dt">日付</param>
            public void AppendEra(StringBuilder result, ref System.DateTime dt)
            {
                // Rebuilds the era from the date, not from the parsed text. It keeps the parsed
                // notation (long, short, upper or lower) and the blanks, but chooses the era whose
                // range holds dt. If no era covers the date, as for a date before the first era's
                // start, nothing is appended.
                if (!HasJapaneseEra) return;

                System.DateTime dateOnly = dt.Date;
                List<JapaneseEraInfo> eraInfos = DateTime.GetJapaneseEraInfos();
                int eraInfoCount = eraInfos.Count;

                // Eras are tried oldest first from index 1. An era matches when the date is on or
                // after its start and either on or before its end, or its IsNeedAfterEra is false.
                // An era with IsNeedAfterEra false therefore also claims every later date. With
                // IsHeiseiEraAfter2019 on, Heisei is reached before the new era, so a date in 2020
                // is shown as Heisei 2020 - 1989 + 1 = 32.
                for (int i = 1; i < eraInfoCount; i++)
                {
                    var eraInfo = eraInfos[i];

                    // 該当する和暦の開始日以降の場合
                    if (dateOnly >= eraInfo.StartDate)
                    {
                        // 該当する和暦の終了日以下の場合
                        if (dateOnly <= eraInfo.EndDate || eraInfo.IsNeedAfterEra == false)
                        {
                            result.Append(eraInfo.GetEraName(JapaneseEraName));
                            if (SpaceString != null) result.Append(SpaceString.ToString());
                            // 和暦の年が指定されていた場合は指定された年で表記を確定します。
                            if (JapaneseEraType == eraInfo.ID)
                            {
                                result.Append(JapaneseEraYear.ToString());
                            }
                            // 和暦の年が指定されていない場合は解析時の日付を元にして表記を確定します。
                            else
                            {
                                // The year is counted from the chosen era's start year as year 1.
                                // Example: a date in 1990 under Heisei gives 1990 - 1989 + 1 = 2.
                                var y = dt.Year - eraInfo.StartDate.Year + 1;
                                result.Append(y.ToString());
                            }
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// 西暦表記の文字列化を行います
            /// </summary>
            /// <param name="result">作成した文字列を格納するストリーム</param>
            public void AppendAnnoDomini(StringBuilder result)
            {
                // Rewrites the parsed era and year into text for the VB parser. The era is found
                // by using JapaneseEraType as an index into the era table, which depends on the
                // enum order matching the order in which GetJapaneseEraInfos adds the entries.
                if (!HasJapaneseEra) return;

                int id = (int)JapaneseEraType;
                var eraInfos = DateTime.GetJapaneseEraInfos();

                if (id <= 0 || eraInfos.Count <= id) return; // 適合する年号定義がない

                var eraInfo = eraInfos[id];
                // Western year = era start year + era year - 1. For example, Heisei year 5 gives
                // 1989 + 5 - 1 = 1993.
                var annoDomini = eraInfo.StartDate.Year + JapaneseEraYear - 1;

                // For the new era, the output is W2J_HEISEI plus the same year when
                // IsHeiseiEraAfter2019 is on, and the Western year otherwise. The parsed notation
                // is not used in either case.
                if (eraInfo.IsNewEra)
                {
                    // 令和のみ置換
                    if (DateTime.IsHeiseiEraAfter2019)
                    {
                        result.Append(W2J_HEISEI);
                        if (SpaceString != null) result.Append(SpaceString.ToString());
                        result.Append(JapaneseEraYear.ToString());
                    }
                    else
                    {
                        if (SpaceString != null) result.Append(SpaceString.ToString());
                        result.Append(annoDomini.ToString());
                    }
                }
                else
                {
                    // 最終年を超える場合は西暦の文字列表現を採用
                    if (annoDomini < eraInfo.EndDate.Year)
                    {
                        result.Append(eraInfo.GetEraName(JapaneseEraName));
                        if (SpaceString != null) result.Append(SpaceString.ToString());
                        result.Append(JapaneseEraYear.ToString());
                    }
                    else
                    {
                        if (SpaceString != null) result.Append(SpaceString.ToString());
                        result.Append(annoDomini.ToString());
                    }
                }
            }
        }

        #endregion // "和暦の情報"

        /// <summary>
        /// 和暦情報を取得します
        /// </summary>
        /// <returns>和暦情報一覧</returns>
        private static List<JapaneseEraInfo> GetJapaneseEraInfos()
        {
            // The table is built on the first call and shared after that. Index 0 is a None
            // placeholder, so the indexes line up with JapaneseEraType values, which
            // AppendAnnoDomini uses directly as indexes. Entries must stay in the same order as
            // the enum.
            if (g_jpEraInfos == null)
            {
                g_jpEraInfos = new List<JapaneseEraInfo>();

                g_jpEraInfos.Add(new JapaneseEraInfo(string.Empty, string.Empty, string.Empty, string.Empty, new System.DateTime(1, 1, 1), new System.DateTime(1, 1, 1), JapaneseEraType.None, false, false));
                g_jpEraInfos.Add(new JapaneseEraInfo("明治", "明", "M", "m",  new System.DateTime(1868, 1, 25),   new System.DateTime(1912, 7, 29),   JapaneseEraType.Meiji,  true , false));
                g_jpEraInfos.Add(new JapaneseEraInfo("大正", "大", "T", "t",  new System.DateTime(1912, 7, 30),   new System.DateTime(1926, 12, 24),  JapaneseEraType.Taisho,  true , false));
                g_jpEraInfos.Add(new JapaneseEraInfo("昭和", "昭", "S", "s",  new System.DateTime(1926, 12, 25),  new System.DateTime(1989, 1, 7),    JapaneseEraType.Shouwa,  true , false));
                // Heisei's IsNeedAfterEra is the inverse of IsHeiseiEraAfter2019 at the moment the
                // table is built. When it is false, AppendEra lets Heisei cover all later dates.
                g_jpEraInfos.Add(new JapaneseEraInfo("平成", "平", "H", "h",  new System.DateTime(1989, 1, 8),    new System.DateTime(2019, 4, 30),   JapaneseEraType.Heisei,  (!IsHeiseiEraAfter2019), false));
                // The new era runs to the last day DateTime can hold and has IsNeedAfterEra false.
                // Its IsNewEra flag selects the special branch in AppendAnnoDomini.
                g_jpEraInfos.Add(new JapaneseEraInfo("令和", "令", "R", "r",  new System.DateTime(2019, 5, 1),    new System.DateTime(9999, 12, 31),  JapaneseEraType.HeiseiNext, false, true));
            }

            return g_jpEraInfos;
        }

        private static List<JapaneseEraInfo> g_jpEraInfos = null;
        private static CultureInfo g_formatProvider = null;

        /// <summary>
        /// 既定の CultureInfo オブジェクトを取得します。
        /// </summary>
        /// <returns>WelmeTec で使用される既定の CultureInfo オブジェクト</returns>
        public static CultureInfo GetDefaultFormatProvider()
        {
            // The culture object is created once and shared by VisualBasic_DateValue,
            // VisualBasic_Conversions_ToDate and DateDollar.
            if (g_formatProvider == null)
            {
                g_formatProvider = new CultureInfo("ja-JP", false); // ユーザーによる設定の変更は使用しない。
            }

            return g_formatProvider;
        }

        /// <summary>
        /// 日付の文字列内にある令和表記を西暦に変換します。
        /// </summary>
        /// <param name="dateString">解析する日付の文字列表現</param>
        /// <returns>和暦を西暦に変換した日付の文字列表現</returns>
        private static String ConvertNewEraToAnnoDomini(String dateString)
        {
            // Handles every era in the table, and allows other characters before the era name. The
            // result is the prefix, then AppendAnnoDomini's output, then the suffix. For example,
            // H31 followed by a slash and more text becomes 2019 followed by the same text. If no
            // era date is found or anything throws, the input is returned unchanged.
            if (dateString == null) return dateString;
            try
            {
                var parser = new JapaneseEraParser(dateString, EraParseStartIndex, true);

                if (parser.HasJapaneseEra)
                {
                    // 和暦を西暦に変換する。
                    var sb = new StringBuilder();   // 文字列構築
                    if (0 < parser.StartIndex) sb.Append(dateString.Substring(0, parser.StartIndex));  // 解析開始位置以前の文字列があったらそのまま出力
                    parser.AppendAnnoDomini(sb);    // 和暦を西暦に変換して格納
                    int i = parser.StartIndex + parser.Length;
                    if (i < dateString.Length) sb.Append(dateString.Substring(i));  // 適合した文字列以降にも文字列があったらそのまま出力
                    return sb.ToString();  // 完成した文字列を返す。
                }
            }
            catch {}
            return dateString;
        }

        /// <summary>
        /// 日付の文字列内の和暦表記を新和暦（令和）表記に置換します。
        /// </summary>
        /// <param name="dateString">解析する日付の文字列表現</param>
        /// <param name="dt">日付に該当する日時情報</param>
        /// <param name="bAllowOtherChar">和暦表記前にその他の文字を許容する場合 true</param>
        /// <returns>新しい文字列表現</returns>
        private static String ConvertEraToNewEra(String dateString, System.DateTime dt, Boolean bAllowOtherChar, Boolean bToShortEra)
        {
            // Used after VB formatting. When bAllowOtherChar is false, the text must start, after
            // blanks, with an era name. The era part is rebuilt from dt by AppendEra, so the
            // library's era text is replaced by the era table's choice. bToShortEra turns a long
            // kanji name into the one-character form. On any failure the input is returned
            // unchanged.
            if (dateString == null || dt.Year < 0) return dateString;
            try
            {
                var parser = new JapaneseEraParser(dateString, EraParseStartIndex, bAllowOtherChar);

                if (parser.HasJapaneseEra)
                {
                    if (bToShortEra && parser.JapaneseEraName == JapaneseEraName.Long)
                    {
                        parser.JapaneseEraName = JapaneseEraName.Short;
                    }

                    // 新しい文字列を構成する。
                    var sb = new StringBuilder();   // 文字列構築
                    if (0 < parser.StartIndex) sb.Append(dateString.Substring(0, parser.StartIndex));  // 解析開始位置以前の文字列があったらそのまま出力
                    parser.AppendEra(sb, ref dt);   // 新和暦（令和）への変換結果を指定
                    int i = parser.StartIndex + parser.Length;
                    if (i < dateString.Length) sb.Append(dateString.Substring(i));  // 適合した文字列以降にも文字列があったらそのまま出力
                    return sb.ToString();  // 完成した文字列を返す。
                }
            }
            catch {}
            return dateString;
        }

        /// <summary>
        /// VB DateValue を呼び出します。
        /// </summary>
        /// <param name="dateString">日付の文字列表現</param>
        /// <returns>DateTime型に変換したオブジェクト</returns>
        /// <remarks>Overload: Microsoft.VisualBasic.DateAndTime.DateValue(ByVal Value As String) As System.DateTime</remarks>
        public static System.DateTime VisualBasic_DateValue(String dateString)
        {
            CultureInfo savedCultureInfo = null;
            try
            {
                // The thread culture is replaced by the cached ja-JP culture for the duration of
                // the call. It is restored in finally even when parsing throws, so callers see
                // their own culture unchanged.
                savedCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = GetDefaultFormatProvider(); // 文化圏依存で解析するようにする
                // The era prefix is rewritten by ConvertNewEraToAnnoDomini before parsing, so the
                // parser sees either the kept era text or a Western year.
                return Microsoft.VisualBasic.DateAndTime.DateValue(DateTime.ConvertNewEraToAnnoDomini(dateString));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = savedCultureInfo;
            }
        }

        /// <summary>
        /// VB6 CDateを呼び出します。
        /// </summary>
        /// <param name="value">変換前のオブジェクト</param>
        /// <returns>DateTime型に変換したオブジェクト</returns>
        /// <remarks>Overload: Microsoft.VisualBasic.CompilerServices.Conversions.ToDate(ByVal Value As Object) As System.DateTime</remarks>
        public static System.DateTime VisualBasic_Conversions_ToDate(String value)
        {
            CultureInfo savedCultureInfo = null;
            try
            {
                savedCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = GetDefaultFormatProvider(); // 文化圏依存で解析するようにする
                // Uses the same culture swap and era rewrite as VisualBasic_DateValue, but parses
                // through the CDate conversion instead of DateValue.
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToDate(DateTime.ConvertNewEraToAnnoDomini(value));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = savedCultureInfo;
            }
        }

        /// <summary>
        /// VB6 Format を呼び出します。
        /// </summary>
        /// <param name="Expression">書式を変換するオブジェクト</param>
        /// <param name="str_format">変換書式</param>
        /// <param name="firstDay">週の初日</param>
        /// <param name="firstWeek">週の第1週</param>
        /// <returns>書式を変換した文字列</returns>
        /// <remarks>この関数は、令和に対応しています。</remarks>
        public static string VisualBasic_VB6_Format(ref Variant Expression, string str_format, Microsoft.VisualBasic.FirstDayOfWeek firstDay, Microsoft.VisualBasic.FirstWeekOfYear firstWeek)
        {
            // There are two paths. When the format has era specifiers (g, or an e that is not
            // scientific notation), the format is split into units, each era unit is replaced by a
            // quoted marker, the date is formatted, and the markers are then replaced by era text
            // built from the date. Otherwise, or if that path throws or the format does not split,
            // the value is formatted directly. For named date formats, the era in that output is
            // then rewritten.
            bool bDateFixFmt;

            if (FormatPatternUnitList.HasJapaneseEraFormat(str_format, out bDateFixFmt))
            {
                try
                {
                    // If the value cannot be converted to a date, the exception is swallowed here
                    // and the plain Format fallback below handles the original value.
                    System.DateTime dt = Expression.ToDate();
                    if (dt.Year >= 0)
                    {
                        var units = new FormatPatternUnitList();
                        if (FormatPatternUnitList.DivideJapaneseEraPattern(units, str_format))
                        {
                            String replacedStr = null;
                            int replacedStrId = 1;
                            var sb = new StringBuilder();
                            var sbw = new StringBuilder();

                            // 組み替えた書式でまずは何とかして書式化する。
                            foreach (var unit in units.Units)
                            {
                                if (unit.IsJapaneseEra)
                                {
                                    // Markers are numbered from 1, and the number is raised until
                                    // the marker text does not occur in the format string. This
                                    // keeps literal text in the format from being taken for a
                                    // marker when the replacements are made.
                                    do
                                    {
                                        sbw.Clear();
                                        sbw.Append(W2J_VB6FORMAT_REPLACE_SIGN).Append(replacedStrId++).Append('★');
                                        replacedStr = sbw.ToString();
                                    }
                                    while (str_format.IndexOf(replacedStr) >= 0);
                                    unit.ReplaceString = replacedStr;
                                    // The marker is wrapped in double quotes so Format copies it
                                    // as it is instead of reading its letters as specifiers.
                                    sb.Append('"').Append(replacedStr).Append('"');
                                }
                                else if (unit.Pattern != null)
                                {
                                    // Non-era units are copied exactly as written, including
                                    // quotes, escapes and scientific-notation parts.
                                    sb.Append(unit.Pattern.ToString());
                                }
                            }
                            // Formatting is done on the converted DateTime, not on the original
                            // variant, so this path always formats the value as a date.
                            String result = Microsoft.VisualBasic.Compatibility.VB6.Support.Format(dt, sb.ToString(), firstDay, firstWeek);

                            // 日時の書式化が終了したら和暦を c# で解析して和暦表現に置換します。
                            foreach (var unit in units.Units)
                            {
                                // Each era unit's marker is replaced by text from
                                // FormatPatternUnit.AppendEra for the same date. The unit's g or e
                                // count decides the name form and the number of year digits.
                                if (unit.IsJapaneseEra && unit.ReplaceString != null)
                                {
                                    sbw.Clear();
                                    unit.AppendEra(sbw, ref dt);
                                    result = result.Replace(unit.ReplaceString, sbw.ToString());
                                }
                            }
                            return result;
                        }
                    }
                }
                catch
                {
                    // NOP
                }
            }

            // This fallback is also used for formats with no era specifier and for the named
            // formats, which HasJapaneseEraFormat reports as having none.
            string str = Microsoft.VisualBasic.Compatibility.VB6.Support.Format(Expression.ToObject(), str_format, firstDay, firstWeek);
            if (bDateFixFmt)
            {
                try
                {
                    System.DateTime dt = Expression.ToDate();
                    if (dt.Year >= 0)
                    {
                        // For named date formats, the output is rewritten only if it starts, after
                        // blanks, with era text; no other leading characters are allowed.
                        // Otherwise it is returned as formatted.
                        return DateTime.ConvertEraToNewEra(str, dt, false, false);
                    }
                }
                catch
                {
                    // NOP
                }
            }
            return str;
        }

        /// <summary>
        /// VB6 FormatDateTime を呼び出します。
        /// </summary>
        /// <param name="expression">日付の時刻</param>
        /// <param name="namedFormat">使用する日付と時刻形式</param>
        /// <returns>日付と時刻の書式</returns>
        /// <remarks>この関数は、令和に対応しています。</remarks>
        public static string VisualBasic_FormatDateTime(System.DateTime expression, DateFormat namedFormat)
        {
            // Only the named formats that include a date part get the era rewrite. LongTime and
            // ShortTime output is returned unchanged.
            var result = Microsoft.VisualBasic.Strings.FormatDateTime(expression, namedFormat);
            switch (namedFormat)
            {
                case DateFormat.GeneralDate:
                case DateFormat.LongDate:
                case DateFormat.ShortDate:{
                        return DateTime.ConvertEraToNewEra(result, expression, false, false);
                    };

                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// VB6 Conversions.ToString を呼び出します。
        /// </summary>
        /// <param name="value">文字列表記に変換する日付</param>
        /// <returns>変換した文字列表記</returns>
        /// <remarks>この関数は、令和に対応しています。</remarks>
        public static string VisualBasic_Conversions_ToString(System.DateTime value)
        {
            // The CStr text has its era rewritten with bToShortEra true, so a long kanji era name
            // in the output becomes the one-character form.
            return DateTime.ConvertEraToNewEra(Microsoft.VisualBasic.CompilerServices.Conversions.ToString(value), value, false, true);
        }

        /// <summary>
        /// FirstDayOfWeek列挙型の該当値を返す
        /// </summary>
        /// <param name="value">値</param>
        /// <returns>列挙型へ変換した値</returns>
        private static Microsoft.VisualBasic.FirstDayOfWeek ToFirstDayOfWeek(int value)
        {
            // Values outside System..Saturday fall back to Sunday instead of raising an error. For
            // example, 9 becomes Sunday and 0 stays System.
            if (value < (int)Microsoft.VisualBasic.FirstDayOfWeek.System) return Microsoft.VisualBasic.FirstDayOfWeek.Sunday;
            if ((int)Microsoft.VisualBasic.FirstDayOfWeek.Saturday < value) return Microsoft.VisualBasic.FirstDayOfWeek.Sunday;
            return (FirstDayOfWeek)value;
        }

        /// <summary>
        /// FirstWeekOfYear列挙型の該当値を返す
        /// </summary>
        /// <param name="value">値</param>
        /// <returns>列挙型へ変換した値</returns>
        internal static Microsoft.VisualBasic.FirstWeekOfYear ToFirstWeekOfYear(int value)
        {
            // Values outside System..FirstFullWeek fall back to Jan1. For example, -1 becomes Jan1
            // and 3 stays FirstFullWeek.
            if (value < (int)Microsoft.VisualBasic.FirstWeekOfYear.System) return Microsoft.VisualBasic.FirstWeekOfYear.Jan1;
            if ((int)Microsoft.VisualBasic.FirstWeekOfYear.FirstFullWeek < value) return Microsoft.VisualBasic.FirstWeekOfYear.Jan1;
            return (FirstWeekOfYear)value;
        }

        /// <summary>
        /// Variant型の値を確定させます
        /// </summary>
        /// <param name="v">Variant型の値</param>
        private static void EnsureVariant(ref Variant v)
        {
            // Applies ChangeComDefaultPropertyValue to the value. When the variant is by
            // reference, it replaces the local copy with the referenced value and applies it
            // again, so later Null, Empty and numeric checks see the underlying value.
            v.ChangeComDefaultPropertyValue();
            if (v.IsByRefType())
            {
                v = v.ByRefValue();
                v.ChangeComDefaultPropertyValue();
            }
        }

        /// <summary>
        /// 日付を補正する
        /// </summary>
        /// <param name="dt">日付</param>
        /// <returns>補正した日付</returns>
        private static System.DateTime ComplementDate(System.DateTime dt)
        {
            // A date part with zero ticks is the first day of year 1, meaning the value carries no
            // date. It is moved to the BASE_YEAR/BASE_MONTH/BASE_DAY date with the same time,
            // milliseconds included, so VB library calls see the VBA zero date. Any other value is
            // returned unchanged.
            if (dt.Date.Ticks == 0)
            {
                return new System.DateTime(BASE_YEAR, BASE_MONTH, BASE_DAY, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
            }
            return dt;
        }

        /// <summary>
        /// 指定された間隔を使用して、日付に時間間隔を追加した値を返します。
        /// </summary>
        /// <param name="interval">必ず。文字列型の値。文字コード。追加する時間の単位を返します。 </param>
        /// <param name="number">必ず。倍精度浮動小数点数型の値。日付に加算する間隔の数。 </param>
        /// <param name="date">必ず。Variant型の値。追加する時間を返します。 </param>
        /// <returns>日付として表現された時間</returns>
        public static System.DateTime DateAdd(String interval, double number, Variant date)
        {
            // Empty is replaced by the number 0 before the date conversion.
            EnsureVariant(ref date);
            if (date.IsEmptyType())
            {
                date = Variant.CreateLong(0);
            }

            var dt = ComplementDate(date.ToDate());
            try
            {
                return Microsoft.VisualBasic.DateAndTime.DateAdd(interval, number, dt);
            }
            catch (Exception e)
            {
                // VBA errors raised inside pass through unchanged. Any other exception from the
                // library call becomes error 5.
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }

        /// <summary>
        /// 指定された 2 つの日付の間の時間間隔数を返します。
        /// </summary>
        /// <param name="Interval">必ず。String型の値。文字コード。日付の差の計算に使用する時間の単位を指定する式を返します。 </param>
        /// <param name="Data1">必ず。Variant型の値。分析する日付を返します。 </param>
        /// <param name="Data2">必ず。Variant型の値。分析する日付を返します。 </param>
        /// <param name="FirstDayOfWeek">省略可能。Integer型の値。定数。週の最初の曜日を指定する定数を返します。</param>
        /// <param name="FirstWeekOfYear">省略可能。Integer型の値。定数。年の最初の週を設定する定数を返します。 </param>
        /// <returns>指定された時間間隔の数を示す Variant。</returns>
        public static Variant DateDiff(string Interval, Variant Data1, Variant Data2, int FirstDayOfWeek, int FirstWeekOfYear)
        {
            // Both arguments are normalized before the Null and Empty checks, so a Null or Empty
            // reached through a reference is caught as well.
            EnsureVariant(ref Data1);
            EnsureVariant(ref Data2);

            // Nullが含まれていたら、結果がNullになる
            if (Data1.IsNullType() || Data2.IsNullType())
            {
                return Variant.CreateNull();
            }

            // Emptyは 0 として扱われる
            if (Data1.IsEmptyType()) Data1 = Variant.CreateLong(0);
            if (Data2.IsEmptyType()) Data2 = Variant.CreateLong(0);

            var dt1 = ComplementDate(Data1.ToDate());
            var dt2 = ComplementDate(Data2.ToDate());

            // Out-of-range week settings are replaced by defaults instead of raising an error.
            var fdow = ToFirstDayOfWeek(FirstDayOfWeek);
            var fwoy = ToFirstWeekOfYear(FirstWeekOfYear);
            try
            {
                // 返却値が long 相当だが、他も int相当値なので一貫性を保つためにキャストする。
                return Variant.CreateLong(Variant.CreateLongLong(Microsoft.VisualBasic.DateAndTime.DateDiff(Interval, dt1, dt2, fdow, fwoy)).ToLong());
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }

        }

        /// <summary>
        /// 日付値の指定された一部を含む Integer を返します。
        /// </summary>
        /// <param name="Interval">必ず。String型の値。文字コード。取得する日付の部分を示す値を指定します。 </param>
        /// <param name="BaseDate">必ず。Variant型の値。日付値を返します。 </param>
        /// <param name="FirstDayOfWeek">省略可能。Integer型の値。定数。週の最初の曜日を指定する定数を返します。 </param>
        /// <param name="FirstWeekOfYear">省略可能。Integer型の値。定数。年の最初の週を設定する定数を返します。 </param>
        /// <returns>Variant Integer</returns>
        public static Variant DatePart(string Interval, Variant BaseDate, int FirstDayOfWeek, int FirstWeekOfYear)
        {
            // Unlike the element functions below, the date is not rounded to the nearest second
            // before the part is taken.
            EnsureVariant(ref BaseDate);

            // Nullが含まれていたら、結果がNullになる
            if (BaseDate.IsNullType())
            {
                return Variant.CreateNull();
            }

            // Emptyは 0 として扱われる
            if (BaseDate.IsEmptyType()) BaseDate = Variant.CreateLong(0);

            var date = ComplementDate(BaseDate.ToDate());

            var fdow = ToFirstDayOfWeek(FirstDayOfWeek);
            var fwoy = ToFirstWeekOfYear(FirstWeekOfYear);

            try
            {
                // The part is narrowed to a 16-bit Integer variant.
                return Variant.CreateInteger((short)Microsoft.VisualBasic.DateAndTime.DatePart(Interval, date, fdow, fwoy));
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }

        /// <summary>
        /// 指定された年、月、および日を含む Variant (Date) を返します。
        /// </summary>
        /// <param name="Year">必ず。Integer型の値。 0 ～ 99 または 100 ～ 9999 の範囲の整数値。</param>
        /// <param name="Month">必ず。Integer型の値。 任意の数値（任意の数値式）。</param>
        /// <param name="Day">必ず。Integer型の値。 任意の数値（任意の数値式）。</param>
        /// <returns>日付値</returns>
        public static System.DateTime DateSerial(short Year, short Month, short Day)
        {
            // Month overflow is folded into the year before the two-digit year window is applied,
            // so the window works on the adjusted year. Example: Year 29 and Month 13 give y = 30
            // and m = 1, and 30 then becomes 1930.
            int d = Day;
            int y = Year;
            int m = Month;

            // 数値段階で値を修正を行っておく。
            if (m == short.MinValue)
            {
                // As an int, 32768 adds 32768 / 12 = 2730 years and leaves month 32768 % 12 = 8.
                m = 32768;  // Month が - 32768 の場合は 32768 と等価の結果が出る
            }

            // C# division truncates toward zero, so a negative month leaves a negative remainder
            // that the next step corrects. Example: Month -1 gives y + 0 and m = -1, then y - 1
            // and m = 11. Month 0 gives the previous December. Month 12 gives y + 1 and m = 0,
            // then y again and m = 12.
            y += (m / 12);
            m %= 12;

            if (m <= 0)
            {
                y--;
                m += 12;
            }

            // Years 0 to 29 become 2000 to 2029, and 30 to 99 become 1930 to 1999. All other
            // values are left as they are.
            if (0 <= y && y <= 29)
            {
                y += 2000;
            }
            else if (30 <= y && y <= 99)
            {
                y += 1900;
            }

            try
            {
                // A negative adjusted year is counted back from 2000; for example, -5 becomes
                // 1995.
                if (y < 0) y = (short)(2000 + y);

                // The date is built on day 1 of the month and the day is added as an offset, so
                // any day count rolls over. Day 0 gives the last day of the previous month, and
                // Day 32 in a 31-day month gives the first day of the next month.
                System.DateTime dt = new System.DateTime(y, m, 1);
                dt = dt.AddDays(d - 1);
                // 西暦1年1月1日～西暦29年12月31日の表現がVBと異なる
                y = dt.Year;
                m = dt.Month;
                d = dt.Day;
                // Results before year 100 raise error 5. Years past 9999 make the DateTime
                // constructor or AddDays throw, and that also becomes error 5.
                if (y < 100)
                {
                    throw VBARuntimeException.CreateException(5);
                }
                return dt;
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }

        /// <summary>
        /// 指定された DateTime 値から Variant (Date) を返します。
        /// </summary>
        /// <param name="date">必ず。Variant型の値。日付値またはテキスト型仮定年であるかの。</param>
        /// <returns>日付値</returns>
        public static Variant DateValue(Variant Date)
        {
            // Null raises error 94 before the try block. Inside the try, every exception,
            // including the errors raised there on purpose, is turned into error 13 by the catch.
            EnsureVariant(ref Date);
            if (Date.IsNullType())
            {
                throw VBARuntimeException.CreateException(94); // Use of null
            }

            try
            {
                if (Date.IsEmptyType())
                {
                    throw VBARuntimeException.CreateException(13); // Type mismatch
                }
                else if (Date.IsNumericType())
                {
                    // A number is accepted only when it is not negative and its ToLong value is 0,
                    // which gives the DateValue of midnight. Any other number raises error 13.
                    if (Date.ToDouble() < 0)
                    {
                        throw VBARuntimeException.CreateException(13); // Type mismatch
                    }

                    if (Date.ToLong() == 0)
                    {
                        return Variant.CreateDate(DateTime.VisualBasic_DateValue("0:00:00"));
                    }

                    // 1～の整数値を食わせられると機能しない
                    throw VBARuntimeException.CreateException(13); // Type mismatch
                }

                // Text goes through VisualBasic_DateValue, which applies the fixed culture and the
                // era rewrite.
                return Variant.CreateDate(DateTime.VisualBasic_DateValue(Date.ToString()));
            }
            catch (Exception)
            {
                throw VBARuntimeException.CreateException(13); // Type mismatch
            }
        }

        /// <summary>
        /// DateTimeの誤差を解消するために丸める
        /// </summary>
        /// <param name="v">Variant型の値</param>
        /// <returns>丸めたDateTime</returns>
        private static System.DateTime RoundDate(Variant v)
        {
            // Adding half a second before an element is read rounds sub-second values to the
            // nearest second. Example: 10:59:59.6 becomes 11:00:00.1, so Hour returns 11 and
            // Second returns 0.
            return v.ToDate().AddMilliseconds(500);
        }

        /// <summary>
        /// DateTimeから一部を取得する
        /// </summary>
        /// <param name="DT">Dateに変換可能な値</param>
        /// <param name="pickup">取り出し方法</param>
        /// <param name="emptyValue">Dateが空の場合に返す値</param>
        /// <returns>取り出した値</returns>
        private static Variant PickupElement(Variant DT, Pickup pickup, short emptyValue)
        {
            // Shared path for Day, Hour, Minute, Month, Second and Year. Empty returns the
            // caller's fixed emptyValue without any conversion. Otherwise the value is rounded,
            // moved to the base date if it has no date part, passed to the pickup delegate, and
            // narrowed to a 16-bit Integer.
            EnsureVariant(ref DT);
            // Null gives Null, as for DateDiff and DatePart.
            if (DT.IsNullType())
            {
                return Variant.CreateNull();
            }

            if (DT.IsEmptyType())
            {
                return Variant.CreateInteger(emptyValue);
            }

            var dt = ComplementDate(RoundDate(DT));

            try
            {
                return Variant.CreateInteger((short)pickup(dt));
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }

        /// <summary>
        /// 指定された日付の月の中の日を表す、1 から 31 までの範囲の 1 個の整数値を Variant (Integer) として返します。
        /// </summary>
        /// <param name="Date">必ず。Variant型の値。日付値またはテキスト型仮定年であるかの。 </param>
        /// <returns>1 から 31 までの整数</returns>
        public static Variant Day(Variant Date)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Day(dt);
            return PickupElement(Date, f, 30); // 初期状態は1899/12/30なので、Dayは常に30
        }

        /// <summary>
        /// 指定された日付の時刻を表す、Variant (Integer) の範囲が 0 ～ 23 の整数値を返します。
        /// </summary>
        /// <param name="Time">必ず。Variant型の値。日付値であることの保証を行うテキスト型仮定年に変換可能な値です</param>
        /// <returns>0 から 23 までの整数</returns>
        public static Variant Hour(Variant Time)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Hour(dt);
            return PickupElement(Time, f, 0);
        }

        /// <summary>
        /// 指定された時刻の分値を表す、0 から 59 まで範囲の 1 不可の整数値を返します。
        /// </summary>
        /// <param name="Time">必ず。Variant型の値。指定された1つの時刻の時値を返します。 </param>
        /// <returns>0 から 59 までの整数値（1 つ）。</returns>
        public static Variant Minute(Variant Time)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Minute(dt);
            return PickupElement(Time, f, 0);
        }

        /// <summary>
        /// 指定された日付の月値を表す 1 ～ 12 までの範囲の 1 不可の整数値を返します。
        /// </summary>
        /// <param name="Date">必ず。Variant型の値。年値を返します。 </param>
        /// <returns>1 から 12 までの整数</returns>
        public static Variant Month(Variant Date)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Month(dt);
            return PickupElement(Date, f, 12); // 初期状態が1899/12/30なので、Monthは常に12
        }

        /// <summary>
        /// 指定された時刻の秒値を表す、0 から 59 までの範囲の 1 不可の整数値を返します。
        /// </summary>
        /// <param name="Time">必ず。Variant型の値。秒値を返す任意の時刻を示す値。 </param>
        /// <returns>0 から 59 までの整数。</returns>
        public static Variant Second(Variant Time)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Second(dt);
            return PickupElement(Time, f, 0);
        }

        /// <summary>
        /// 指定された日付の年を表す、Variant (Integer) を返します。
        /// </summary>
        /// <param name="Date">必ず。Variant型の値。有効な日付式。 </param>
        /// <returns>100 から 9999 までの整数</returns>
        public static Variant Year(Variant Date)
        {
            Pickup f = dt => Microsoft.VisualBasic.DateAndTime.Year(dt);
            return PickupElement(Date, f, 1899); // 初期状態は1899/12/30なので、Yearは常に1899
        }

        /// <summary>
        /// 日時値を補正する
        /// </summary>
        /// <param name="hour">加算する時間</param>
        /// <param name="minute">加算する分</param>
        /// <param name="second">加算する秒</param>
        private static void RegulateTime(ref int hour, ref int minute, ref int second)
        {
            // Carries seconds into minutes and minutes into hours. A negative remainder is brought
            // into 0..59 by borrowing one from the next larger unit. Example: minute 0 and second
            // -30 give minute -1 and second 30, then hour - 1 and minute 59. Hours are not limited
            // here; the caller splits them into days.
            minute = minute + (second / 60);
            second = (second % 60);
            if (second < 0)
            {
                minute--;
                second += 60;
            }

            hour = hour + (minute / 60);
            minute = (minute % 60);
            if (minute < 0)
            {
                hour--;
                minute += 60;
            }
        }

        /// <summary>
        /// 指定された時、分および秒に対する Variant (Date) を返します。
        /// </summary>
        /// <param name="Hour">必ず。Variant型の値。任意の数値（任意の数値式）。</param>
        /// <param name="Minute">必ず。Variant型の値。任意の数値（任意の数値式）。</param>
        /// <param name="Second">必ず。Variant型の値。任意の数値（任意の数値式）。</param>
        /// <returns>時刻値</returns>
        public static Variant TimeSerial(short Hour, short Minute, short Second)
        {
            // Works on int copies h, m and s. The positive-hour branch normalizes the short
            // parameters only to see whether the total drops to zero or below, and if so it
            // recurses with the normalized values. Otherwise the original copies go through
            // RegulateTime, whole days are split off, and the time of day is built by the VB
            // TimeSerial.
            try
            {
                // Hourがマイナス値の場合、
                // Minute, Secondもマイナス扱いになる(0, -30, -60等)
                int h = Hour;
                int m = Minute;
                int s = Second;

                // For a zero or negative hour, the hour's magnitude is used, reduced by one when
                // it is not zero. The minute and second are shifted by fixed offsets before
                // normalization, and the sign is applied again later to the day count.
                if (h <= 0)
                {
                    // VBの挙動に合わせるための若干姑息な理由。
                    h = h * (-1);
                    if (h != 0)
                    {
                        h--;
                    }

                    if (m < 0)
                    {
                        m = m * (-1);
                        if (Hour < 0)
                        {
                            m = m + 58;
                        }
                        else
                        {
                            m = m - 2;
                        }
                    }

                    if (Hour < 0 || Minute < 0)
                    {
                        if (0 <= s)
                        {
                            s = s + 2;
                        }
                        else
                        {
                            s = (-1 * s) + 120;
                        }
                    }
                }
                else
                {
                    // Example: Hour 1 and Minute -90 give Minute -90 + 0 = -90, then Hour 1 + (-1)
                    // = 0 and Minute -30, so the call recurses as TimeSerial(0, -30, 0) and takes
                    // the non-positive branch.
                    Minute = (short)(Minute + (Second / 60));
                    Second = (short)(Second % 60);
                    Hour = (short)(Hour + (Minute / 60));
                    Minute = (short)(Minute % 60);

                    // DateTimeはマイナスの時間を保持できないので、ここでReturnしてしまう
                    if (Hour <= 0)
                    {
                        return TimeSerial(Hour, Minute, Second);
                    }
                }

                RegulateTime(ref h, ref m, ref s);

                // Whole days are split off the hours. Example: Hour 25 gives day 1 and h 1.
                int day = (h / 24);
                if (Hour < 0)
                {
                    // Only the sign of the original Hour decides the sign of the day count.
                    day = day * (-1); // マイナスの日にちに置き換え
                }
                h = h % 24;

                // When the total stays within one day, the VB TimeSerial result is returned as it
                // is. Otherwise the time is placed on the base date and the day count is added, so
                // Hour 25 ends one day after the base date at 1:00.
                System.DateTime dt = Microsoft.VisualBasic.DateAndTime.TimeSerial(h, m, s);
                if (day == 0)
                {
                    return Variant.CreateDate(dt);
                }

                dt = new System.DateTime(BASE_YEAR, BASE_MONTH, BASE_DAY, dt.Hour, dt.Minute, dt.Second);
                dt = Microsoft.VisualBasic.DateAndTime.DateAdd(Microsoft.VisualBasic.DateInterval.Day, day, dt);
                return Variant.CreateDate(dt);
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }

        /// <summary>
        /// 数値型からTime形式(double)に変換する
        /// </summary>
        /// <param name="Time">変換するもの</param>
        /// <param name="dst">変換したDateTime</param>
        /// <param name="acceptDotless">小数点のない数値を受け入れる</param>
        /// <returns>変換に成功したか</returns>
        private static bool NumericToTime(Variant Time, ref System.DateTime dst, bool acceptDotless)
        {
            // 数値を取得する
            string time = Time.ToString();

            // マイナスは弾く
            if (time.StartsWith("-"))
            {
                return false;
            }

            // The number's text is read as hours before the decimal point and minutes after it,
            // with leading zeros of the fraction trimmed. Example: 10.30 gives 10:30:00 and 9.05
            // gives 9:05:00. A leading minus sign is rejected before this point.
            int idxOfDot = time.IndexOf('.');

            short h = 0, m = 0;

            // 小数点チェック
            if (-1 == idxOfDot)
            {
                // 小数点なしは弾く
                if (!acceptDotless)
                {
                    return false;
                }

                // Text without a decimal point is the hour alone, with minute 0. A value that does
                // not fit in a short fails the conversion.
                try
                {
                    h = short.Parse(time);
                }
                catch
                {
                    return false; // 数値化失敗
                }
            }
            else
            {
                // 変換
                try
                {
                    h = short.Parse(time.Substring(0, idxOfDot));
                    m = short.Parse(time.Substring(idxOfDot + 1).TrimStart('0'));
                }
                catch
                {
                    return false;
                }
            }

            // 数値の大きさチェック
            if (24 <= h)
            {
                return false;
            }

            if (60 <= m)
            {
                return false;
            }
            
            // 変なのはくるまでに弾いてあるはず
            string dateTimeStr = h.ToString() + ":" + m.ToString() + ":00";
            // Only hours 0 to 23 and minutes 0 to 59 get this far. They are rebuilt as text and
            // parsed by the VB TimeValue, so seconds are always 0. On any earlier failure, dst
            // keeps the value the caller passed in.
            dst = Microsoft.VisualBasic.DateAndTime.TimeValue(dateTimeStr);
            return true;
        }

        /// <summary>
        /// 指定されたテキスト型仮定年の有効な時刻を表す Variant (Date) を返します。
        /// </summary>
        /// <param name="Time">必ず。Variant型の値。日時値であることの保証を行うテキスト型仮定年です。テキスト型仮定年まで > 変換できない値が渡された場合は、 > この関数実行できません。日時値の日と月の部分は現在の日付に設定されます（ローカル >のコンピュータを返すシステム）。 </param>
        /// <returns>時刻値</returns>
        public static Variant TimeValue(Variant Time)
        {
            // Null raises error 94 and Empty is treated as the number 0. Numbers must contain a
            // decimal point, because NumericToTime is called with acceptDotless false; text is
            // parsed by the VB TimeValue. Any failure inside the try, including error 13 raised
            // there, ends as error 13.
            EnsureVariant(ref Time);

            if (Time.IsNullType())
            {
                throw VBARuntimeException.CreateException(94); // Use of null
            }

            if (Time.IsEmptyType())
            {
                Time = Variant.CreateLong(0);
            }

            try
            {
                if (Time.IsNumericType())
                {
                    // 数値列をTime型(double)に合わせる
                    System.DateTime dt = System.DateTime.Now;

                    if (!NumericToTime(Time, ref dt, false))
                    {
                        throw VBARuntimeException.CreateException(13); // Type mismatch
                    }

                    return Variant.CreateDate(dt);
                }

                return Variant.CreateDate(Microsoft.VisualBasic.DateAndTime.TimeValue(Time.ToString()));
            }
            catch (Exception)
            {
                // VB判定用に作った例外はそのままスローできないので、新しく作ってthrowする
                throw VBARuntimeException.CreateException(13); // Type mismatch
            }
        }

        /// <summary>
        /// 指定された日付の曜日を表す、1 から 7 までの範囲の 1 個の整数値を Variant (Integer) として返します。
        /// </summary>
        /// <param name="Date">必ず。Variant型の値。曜日値を返します。 </param>
        /// <param name="FirstDayOfWeek">省略可能。Integer型の値。定数。週の最初の曜日を指定する定数を返します。 </param>
        /// <returns>1～7</returns>
        public static Variant Weekday(Variant Date, int FirstDayOfWeek)
        {
            EnsureVariant(ref Date);
            if (Date.IsNullType())
            {
                return Variant.CreateNull();
            }

            if (Date.IsEmptyType())
            {
                Date = Variant.CreateLong(0); // 0にするらしい
            }

            // As in the element functions, the value is rounded to the nearest second and placed
            // on the base date when it has no date part. FirstDayOfWeek is cast directly, without
            // the range fallback that DateDiff and DatePart apply.
            var dt = ComplementDate(RoundDate(Date));
            try
            {
                return Variant.CreateInteger((short)Microsoft.VisualBasic.DateAndTime.Weekday(dt, (Microsoft.VisualBasic.FirstDayOfWeek)FirstDayOfWeek));
            }
            catch (Exception e)
            {
                if (e is VBARuntimeException) throw;
                // 仕様は12行しかないので、切り分けはしない
                throw VBARuntimeException.CreateException(5);
            }
        }
    

        #region Calendar
        /// <summary>
        /// Calendar 属性の値を取得します。
        /// </summary>
        public static int Calendar()
        {
            // Returns 1 only when the current thread's culture uses HijriCalendar, and 0 for every
            // other calendar.
            var infoDateTime = DateTimeFormatInfo.CurrentInfo;

            if (infoDateTime.Calendar is HijriCalendar)
            {
                // イスラム暦
                return 1;
            }
            else
            {
                // グレゴリオ暦など、イスラム暦以外
                return 0;
            }

        }

        /// <summary>
        /// Calendar 属性の値を設定します。
        /// </summary>
        /// <param name="calendar">設定する値（0 または 1）</param>
        public static void Calendar(int calendar)
        {
            // Accepts 0 or 1 and raises error 5 for any other value. The accepted value is not
            // stored, so the getter keeps reporting the culture's calendar.
            if (calendar != 0 && calendar != 1)
            {
                throw VBARuntimeException.CreateException(5);
            }
        }

        #endregion

        /// <summary>
        /// 現在のシステム日付を返します。
        /// </summary>
        public static Variant Date()
        {
            // The current time is turned into text and parsed back by the VB DateValue, which
            // keeps only the date part. Both steps use the thread's current culture, not the fixed
            // ja-JP one.
            return Variant.CreateDate(Microsoft.VisualBasic.DateAndTime.DateValue(Microsoft.VisualBasic.DateAndTime.Now.ToString()));
        }

        /// <summary>
        /// 設定しようとするものが日付形式で指定できるか
        /// </summary>
        /// <param name="date">日付形式への変換を試みる値</param>
        /// <param name="checkOnlyTime">時分秒が指定されていてはならない場合は true</param>
        /// <returns>日付形式に変換できた場合は true、できない場合は false を返します</returns>
        private static bool CheckSettingDate(Variant date, bool checkOnlyTime)
        {
            // Date型なら何でもOK
            if (date.IsDateType())
            {
                return true;
            }

            // 文字列でなければ文字列に変換できないのはNG
            if (date.GetTypeCode() != VariantTypeCode.String &&
                date.GetTypeCode() != VariantTypeCode.ByteString)
            {
                return false;
            }

            // 文字列型は変換して、もし時分秒が必要なら落とす
            try
            {
                // Text is converted with the variant's own date conversion. With checkOnlyTime, a
                // result on the base date is accepted only if its time is zero. Text containing a
                // decimal point is then refused even if it converted, so numeric-looking strings
                // are rejected.
                var dt = date.ToDate();

                // XlDateDollarなどで、時間の指定がされていてはならない場合は時分秒を落とす
                if (checkOnlyTime && IsBaseDateTime(dt))
                {
                    if (dt.TimeOfDay.Ticks != 0)
                    {
                        return false;
                    }
                }

                // 12.34のような小数点付き値を受け入れない
                if (-1 != date.ToString().IndexOf('.')) return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 現在のシステム日付を設定する
        /// </summary>
        /// <param name="date">システム日付として設定できる任意の日付式</param>
        public static void Date(Variant date)
        {
            // Accepts a date value, or text that converts to a date. Anything else raises error 13
            // before the system date is touched.
            EnsureVariant(ref date);
            if (!CheckSettingDate(date, false))
            {
                VBARuntimeException.ThrowException(13); // Type mismatch
            }

            SetDate(date);
        }

        /// <summary>
        /// 日付を "YYYY-MM-DD" 形式の "String 型（文字列型）" で取得する
        /// </summary>
        public static string DateDollar()
        {
            // Extracts the date the same way as Date(), then writes it as a four-digit year,
            // two-digit month and two-digit day separated by hyphens, using the fixed ja-JP
            // culture.
            var now = Microsoft.VisualBasic.DateAndTime.Now;
            var result =
                Microsoft.VisualBasic.DateAndTime.DateValue(now.ToString()).ToString("yyyy-MM-dd", GetDefaultFormatProvider());
            return result;
        }

        /// <summary>
        /// 日付を "YYYY-MM-DD" 形式の "String 型（文字列型）" で設定する
        /// </summary>
        /// <param name="date">システム日付として設定できる任意の日付式</param>
        public static void DateDollar(Variant date)
        {
            // The checks run in order: Null gives error 94, an array gives error 13, and a value
            // that is neither a date nor suitable text gives error 5.
            EnsureVariant(ref date);
            if (date.IsNullType())
            {
                VBARuntimeException.ThrowException(94);
            }

            if (date.IsArrayType())
            {
                VBARuntimeException.ThrowException(13); // Type mismatch
            }

            // 文字列、日付時刻以外は NG
            if (!CheckSettingDate(date, true))
            {
                VBARuntimeException.ThrowException(5);
            }

            SetDate(date);
        }

        /// <summary>
        /// システムの日付を設定する
        /// </summary>
        /// <param name="D">システムの日付として設定する任意の日付。nullだった場合、例外が発生する可能性があります</param>
        private static void SetDate(Variant D)
        {
            // 実際に言い値が渡されなかった場合は落ちるので握りつぶしてエラーだと伝えておく
            try
            {
                // Setting Today changes the computer's date; a value with no date part is first
                // moved to the base date. Any failure, including a value that cannot be converted,
                // becomes error 70.
                Microsoft.VisualBasic.DateAndTime.Today = ComplementDate(D.ToDate());
            }
            catch
            {
                throw VBARuntimeException.CreateException(70);
            }
        }

        /// <summary>
        /// 現在の日時を取得する
        /// </summary>
        public static Variant Time()
        {
            // The current time makes a round trip through text and the VB TimeValue, which drops
            // the date part.
            return Variant.CreateDate(Microsoft.VisualBasic.DateAndTime.TimeValue(Microsoft.VisualBasic.DateAndTime.Now.ToString()));
        }

        /// <summary>
        /// 現在の日時を設定する
        /// </summary>
        /// <param name="time">時刻として設定する式</param>
        public static void Time(Variant time)
        {
            EnsureVariant(ref time);

            // Date values go straight to SetTime. Text that converts to a date is used as a time.
            // Text that reads as a number is treated as hours.minutes through NumericToTime and
            // must contain a decimal point. Non-text values and text that is neither of these
            // raise error 13.
            if (!time.IsDateType())
            {
                bool stringAsDouble;
                if (!CheckSettingTime(time, false, out stringAsDouble))
                {
                    if (!stringAsDouble)
                    {
                        VBARuntimeException.ThrowException(13); // Type mismatch
                    }

                    System.DateTime dt = System.DateTime.Now;

                    if (!NumericToTime(time, ref dt, false))
                    {
                        VBARuntimeException.ThrowException(13); // Type mismatch
                    }

                    SetTime(Variant.CreateDate(dt));
                    return;
                }
            }

            SetTime(time);
        }

        /// <summary>
        ///  時刻を "hh:mm:ss" 形式の "String 型（文字列型）" で取得する
        /// </summary>
        public static string TimeDollar()
        {
            // Formats with ToLongTimeString in the thread's current culture, not the fixed
            // culture.
            var now = Microsoft.VisualBasic.DateAndTime.Now;
            return Microsoft.VisualBasic.DateAndTime.TimeValue(now.ToString()).ToLongTimeString();
        }

        /// <summary>
        /// 時刻を "hh:mm:ss" 形式の "String 型（文字列型）" で設定する
        /// </summary>
        /// <param name="time">TIME として設定する時刻形式に従った任意の文字列</param>
        public static void TimeDollar(Variant time)
        {
            EnsureVariant(ref time);
            if (time.IsNullType())
            {
                VBARuntimeException.ThrowException(94); // Use of null
            }

            if (time.IsArrayType())
            {
                VBARuntimeException.ThrowException(13); // Type mismatch
            }

            // 文字列、日付時刻以外は NG
            if (!time.IsDateType())
            {
                bool stringAsDouble;
                bool checkResult = CheckSettingTime(time, true, out stringAsDouble);
                // Numbers and numeric text are read by NumericToTime with dotless input allowed,
                // and only whole hours pass. Example: 10 sets 10:00:00, while 10.30 gives minute
                // 30 and raises error 5.
                if (time.IsNumericType() || stringAsDouble)
                {
                    System.DateTime dt2 = System.DateTime.Now;
                    if (!NumericToTime(time, ref dt2, true))
                    {
                        VBARuntimeException.ThrowException(5);
                    }

                    // 分秒が存在した場合は受け付けない
                    if (dt2.Minute != 0 || dt2.Second != 0)
                    {
                        VBARuntimeException.ThrowException(5);
                    }

                    SetTime(Variant.CreateDate(dt2));
                    return;
                }

                if (!checkResult)
                {
                    VBARuntimeException.ThrowException(5);
                }
            }

            // A value that converts to a date with zero time of day, other than the base date
            // itself, is refused, so a date on its own cannot set the clock.
            System.DateTime dt = time.ToDate();
            if (dt.TimeOfDay.Ticks == 0 && !IsBaseDateTime(dt))
            {
                VBARuntimeException.ThrowException(5);
            }

            SetTime(time);
        }

        /// <summary>
        /// 渡した文字列がTIMEに設定できる形式かを調べる
        /// </summary>
        /// <param name="time">TIME化が可能か調べる値</param>
        /// <param name="checkOnlyDate">日付を含んでいたら不許可にしたいならtrueを指定する</param>
        /// <param name="isStringAsDouble">文字列が数値に変換できた場合は true、それ以外は false</param>
        /// <returns>文字列がTIME化が可能なら true、それ以外は false を返します。</returns>
        private static bool CheckSettingTime(Variant Time, bool checkOnlyDate, out bool isStringAsDouble)
        {
            // isStringAsDouble tells the caller that the text was refused only because it reads as
            // a number, so the caller can retry it through NumericToTime.
            isStringAsDouble = false;

            // Date型なら何でもOK
            if (Time.IsDateType())
            {
                return true;
            }

            // 文字列でなければ文字列に変換できないのはNG
            if (Time.GetTypeCode() != VariantTypeCode.String &&
                Time.GetTypeCode() != VariantTypeCode.ByteString)
            {
                return false;
            }

            // 変換ではdoubleでも入るので、Doubleにできるなら管轄外、ダイレクト入力で排斥する
            try
            {
                // Any text the variant can convert to a double is refused here, before date
                // parsing is tried.
                Time.ToDouble();
                isStringAsDouble = true;
                return false;
            }
            catch
            {
            }

            // ここからは文字列型の時間のチェックになる
            try
            {
                System.DateTime dt = Time.ToDate();

                // With checkOnlyDate, text that converts to a date other than the base date with
                // zero time is refused, because it holds a date without a time.
                if (checkOnlyDate && !IsBaseDateTime(dt))
                {
                    // timeOfDayで時分秒を切る
                    if (dt.TimeOfDay.Ticks == 0)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// システムの現在時刻を置き換える
        /// </summary>
        /// <param name="t">現在時刻として設定する時刻</param>
        private static void SetTime(Variant t)
        {
            // 実際に言い値が渡されなかった場合は落ちるので握りつぶしてエラーだと伝えておく
            try
            {
                // Setting TimeOfDay changes the computer's clock to the time part of the value.
                // Any failure becomes error 70.
                Microsoft.VisualBasic.DateAndTime.TimeOfDay = t.ToDate();
            }
            catch
            {
                throw VBARuntimeException.CreateException(70);
            }
        }

        /// <summary>
        /// 午前 0 時から経過した秒数を取得する
        /// </summary>
        /// <returns>経過した秒数</returns>
        public static float Timer()
        {
            // Seconds since midnight from the VB library, narrowed from double to float.
            return (float)(Microsoft.VisualBasic.DateAndTime.Timer);
        }

        /// <summary>
        /// システム カレンダーに基づいて当日の年、月、および日を含む Date 型の値を返します
        /// </summary>
        public static Variant Now()
        {
            return Variant.CreateDate(Microsoft.VisualBasic.DateAndTime.Now);
        }

        /// <summary>
        /// Nowを編集して時刻を変更することはできないので必ず例外送出
        /// </summary>
        /// <param name="obj">システムを設定する任意の時間または日付形式に従った任意の文字列</param>
        public static void Now(Variant obj)
        {
            // Assigning to Now is never allowed. The value is ignored and an Object required error
            // is raised.
            VBARuntimeException.ThrowException(VBARtError.ObjectRequired); // Object required
        }

        /// <summary>
        /// 渡された日時が、VBが扱うDate型の未設定時刻かどうかを判定する
        /// </summary>
        /// <param name="dateTime">検査対象の日時</param>
        /// <returns>VBが扱うDate型の未設定時刻なら true、それ以外は false を返します。</returns>
        private static bool IsBaseDateTime(System.DateTime dateTime)
        {
            // Compares only the year, month and day with the BASE_* fields and ignores the time,
            // so any time on the base date counts.
            return dateTime.Year == BASE_YEAR && dateTime.Month == BASE_MONTH && dateTime.Day == BASE_DAY;
        }

        /// <summary>
        /// VBが扱うDate型の未設定時刻を返します。
        /// </summary>
        /// <returns>VBが扱うDate型の未設定時刻</returns>
        public static System.DateTime GetBaseDateTime(int hour, int minute, int second)
        {
            // The hour, minute and second are passed to the DateTime constructor unchanged, so
            // values outside its ranges throw ArgumentOutOfRangeException.
            return new System.DateTime(BASE_YEAR, BASE_MONTH, BASE_DAY, hour, minute, second);
        }

        /// <summary>
        /// VBが扱うDate型の未設定時刻の年
        /// </summary>
        private static int BASE_YEAR = 1899;

        /// <summary>
        /// VBが扱うDate型の未設定時刻の月
        /// </summary>
        private static int BASE_MONTH = 12;

        /// <summary>
        /// VBが扱うDate型の未設定時刻の日
        /// </summary>
        private static int BASE_DAY = 30;

        /// <summary>
        /// 日時から値を取り出す処理
        /// </summary>
        /// <param name="dt">日時</param>
        /// <returns>取り出した値</returns>
        private delegate int Pickup(System.DateTime dt);

        #region " 和暦の文字操作 "

        /// <summary>
        /// 令和表記文字列定数
        /// </summary>
        private const string W2J_HEISEI = "XX";

        /// <summary>
        /// 書式化時に和暦表記を一時的に置き換える目印の文字列
        /// </summary>
        private const string W2J_VB6FORMAT_REPLACE_SIGN = "★CalcVBA";

        /// <summary>
        /// 和暦書式文字列結果
        /// </summary>
        private class FormatPatternUnit
        {
            /// <summary>
            /// 書式文字列
            /// </summary>
            public StringBuilder Pattern { get; private set; }

            /// <summary>
            /// 和暦を含む場合は true
            /// </summary>
            public bool IsJapaneseEra { get; private set; }

            /// <summary>
            /// ggg-gg-g
            /// </summary>
            public int Count_G { get; set; }

            /// <summary>
            /// eeeee-ee
            /// </summary>
            public int Count_E { get; set; }

            /// <summary>
            /// Marker text set by VisualBasic_VB6_Format for era units. It is null until then, and
            /// the replacement step skips units where it is still null.
            /// </summary>
            public string ReplaceString { get; set; }

            /// <summary>
            /// 和暦の処理パターンの初期化
            /// </summary>
            /// <param name="bJapaneseEra">和暦を含む場合は true</param>
            public FormatPatternUnit(bool bJapaneseEra)
            {
                // Era units never get a Pattern; they are described only by Count_G or Count_E.
                Pattern = null;
                IsJapaneseEra = bJapaneseEra;
                Count_G = 0;
                Count_E = 0;
            }

            /// <summary>
            /// 和暦の年のフォーマット文字列表現を連結する
            /// </summary>
            /// <param name="ch">連結する文字</param>
            public void AddPattern(char ch)
            {
                // The builder is created on the first character, so a non-era unit is never empty
                // once it has been added.
                Pattern = Pattern ?? new StringBuilder();
                Pattern.Append(ch);
            }

            /// <summary>
            /// 和暦の年月日時秒を実際に算出してから、和暦表現を生成
            /// </summary>
            /// <param name="result">和暦表現を格納するストリーム</param>
            /// <param name="dt">日付</param>
            public void AppendEra(StringBuilder result, ref System.DateTime dt)
            {
                // Uses the same era choice as JapaneseEraParser.AppendEra. Count_G writes one long
                // name per three g's, then a short name for a remainder of 2 or an upper-case
                // letter for a remainder of 1. Count_E writes the era year as two digits per pair
                // of e's, plus one unpadded copy for an odd count. Examples for year 5: gg gives
                // the short name, gggg gives the long name plus the letter, ee gives 05, and eee
                // gives 055.
                if (!IsJapaneseEra) return;
                System.DateTime dateOnly = dt.Date;
                var eraInfos = DateTime.GetJapaneseEraInfos();
                int eraInfoCount = eraInfos.Count;
                for (int i = 1; i < eraInfoCount; i++)
                {
                    var eraInfo = eraInfos[i];
                    if (dateOnly >= eraInfo.StartDate)
                    {
                        if (dateOnly <= eraInfo.EndDate || eraInfo.IsNeedAfterEra == false)
                        {
                            int n;
                            n = this.Count_G / 3;
                            for (int k = 0; k < n; k++)
                            {
                                result.Append(eraInfo.GetEraName(JapaneseEraName.Long));
                            }
                            int m = this.Count_G % 3;
                            if (m == 2)
                            {
                                result.Append(eraInfo.GetEraName(JapaneseEraName.Short));
                            }
                            else if (m == 1)
                            {
                                result.Append(eraInfo.GetEraName(JapaneseEraName.Upper));
                            }
                            int y = dt.Year - eraInfo.StartDate.Year + 1;
                            n = this.Count_E / 2;
                            for (int k = 0; k < n; k++)
                            {
                                result.Append(y.ToString("00"));
                            }
                            if (this.Count_E % 2 != 0)
                            {
                                result.Append(y.ToString("0"));
                            }
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 和暦のVB6 Format関数処理内容
        /// </summary>
        private class FormatPatternUnitList
        {
            /// <summary>
            /// 書式文字列結果
            /// </summary>
            public List<FormatPatternUnit> Units { get; private set; }

            private FormatPatternUnit LastUnit { get; set; }

            /// <summary>
            /// 和暦処理内容の初期化
            /// </summary>
            public FormatPatternUnitList()
            {
                // Units stays null until the first character is added. DivideJapaneseEraPattern
                // uses a non-null list as its sign of success.
                Units = null;
                LastUnit = null;
            }

            /// <summary>
            /// 年月日時秒の書式文字列表現を連結する
            /// </summary>
            /// <param name="ch">連結する文字</param>
            public void AppendPattern(char ch)
            {
                // Consecutive ordinary characters share one non-era unit, and a new one is started
                // after an era unit.
                if (LastUnit == null || LastUnit.IsJapaneseEra)
                {
                    Units = Units ?? new List<FormatPatternUnit>();
                    LastUnit = new FormatPatternUnit(false);
                    Units.Add(LastUnit);
                }
                LastUnit.AddPattern(ch);
            }

            /// <summary>
            /// ggg-gg-g
            /// </summary>
            /// <param name="count">加算する g の数</param>
            public void AppendG(int count)
            {
                // Each era unit holds either g's or e's. Consecutive g's add to the same unit,
                // while a g after ordinary text or after an e unit starts a new unit. AppendE
                // follows the same rule for e's.
                if (LastUnit == null || LastUnit.IsJapaneseEra == false || LastUnit.Count_G == 0)
                {
                    Units = Units ?? new List<FormatPatternUnit>();
                    LastUnit = new FormatPatternUnit(true);
                    Units.Add(LastUnit);
                }
                LastUnit.Count_G += count;
            }

            /// <summary>
            /// eeeee-ee
            /// </summary>
            /// <param name="count">加算する e の数</param>
            public void AppendE(int count)
            {
                if (LastUnit == null || LastUnit.IsJapaneseEra == false || LastUnit.Count_E == 0)
                {
                    Units = Units ?? new List<FormatPatternUnit>();
                    LastUnit = new FormatPatternUnit(true);
                    Units.Add(LastUnit);
                }
                LastUnit.Count_E += count;
            }

            /// <summary>
            /// 固定書式名と、その書式で書式化後に和暦表記の置換が必要かどうか
            /// </summary>
            private static Dictionary<string, bool> g_fixedFormatStringSet;
            /// <summary>
            /// Keys are lower case because HasJapaneseEraFormat lowercases the format before the
            /// lookup. The value is true for the named formats whose output contains a date, which
            /// are the ones ConvertEraToNewEra is run on.
            /// </summary>
            private static void InitFixedFormatStringSet()
            {
                g_fixedFormatStringSet = new Dictionary<string, bool>();
                g_fixedFormatStringSet.Add("fixed", false);
                g_fixedFormatStringSet.Add("yes/no", false);
                g_fixedFormatStringSet.Add("on/off", false);
                g_fixedFormatStringSet.Add("percent", false);
                g_fixedFormatStringSet.Add("standard", false);
                g_fixedFormatStringSet.Add("currency", false);
                g_fixedFormatStringSet.Add("long time", false);
                g_fixedFormatStringSet.Add("long date", true);
                g_fixedFormatStringSet.Add("scientific", false);
                g_fixedFormatStringSet.Add("true/false", false);
                g_fixedFormatStringSet.Add("short time", false);
                g_fixedFormatStringSet.Add("short date", true);
                g_fixedFormatStringSet.Add("medium date", true);
                g_fixedFormatStringSet.Add("medium time", false);
                g_fixedFormatStringSet.Add("general date", true);
                g_fixedFormatStringSet.Add("general number", false);
            }

            /// <summary>
            /// 和暦の表記が存在するかどうか
            /// </summary>
            /// <param name="formatString">検査対象</param>
            /// <param name="bDateFixFmt">和暦表記を置換する必要がある場合は true、それ以外は false</param>
            /// <returns>和暦の表記が存在する場合は true、それ以外は false を返します。</returns>
            public static bool HasJapaneseEraFormat(String formatString, out bool bDateFixFmt)
            {
                // Returns true only for a custom format with era specifiers. A named format is
                // matched whole and case-insensitively, returns false, and reports through
                // bDateFixFmt whether its output needs the era rewrite. The lookup happens only
                // when the scan found era-like letters, and each of the four named date formats
                // contains some.
                bDateFixFmt = false;
                if (!HasJapaneseEraFormatInner(formatString)) return false;
                if (g_fixedFormatStringSet == null) InitFixedFormatStringSet();
                formatString = formatString.ToLower();
                if (g_fixedFormatStringSet.TryGetValue(formatString, out bDateFixFmt)) return false;
                return true;
            }

            /// <summary>
            /// 和暦を含んだ書式文字列であるか
            /// </summary>
            /// <param name="formatString">解析する文字列</param>
            /// <returns>和暦を含んだ書式文字列の場合は true、それ以外は false を返します。</returns>
            private static bool HasJapaneseEraFormatInner(String formatString)
            {
                // VB6 Format 方式のパターンセットの検査
                bool dq = false;
                // Scans like DivideJapaneseEraPattern but builds no units. Quoted text is skipped,
                // and so is the character after a backslash. Any g is an era specifier. An e is
                // one too, unless it is a single e followed by + or - after a digit placeholder
                // (#, 0 or .) has been seen. Examples: 0.00E+00 gives false, while ee, e5 and a
                // trailing e give true.
                bool eee = false;   // [#]eeeで使われる e だった場合、後続が[+|-]かつ#or0が検出時はtrue
                bool check = false;
                bool esc = false;   // The character after a backslash is a literal and is skipped.
                foreach (char ch in formatString)
                {
                    if (esc) { esc = false; continue; }
                    switch (ch)
                    {
                        case '"':
                            dq = !dq;
                            break;
                        default:
                            if (dq) break;
                            switch (ch)
                            {
                                case '#':
                                case '0':
                                case '.':
                                    check = true;
                                    break;
                                case 'G':
                                case 'g':
                                    return true;
                                case 'e':
                                case 'E':
                                    if (eee) return true;
                                    eee = true;
                                    break;
                                case '+':
                                case '-':
                                    if (eee)
                                    {
                                        if (check) eee = false;
                                        else return true;
                                    }
                                    break;
                                default:
                                    if (eee) return true;
                                    esc = ch == '\\';
                                    break;
                            }
                            break;
                    }
                }

                if (eee) return true;
                return false;
            }

            /// <summary>
            /// 和暦の表記のための、.NET用書式文字列を固定書式とリテラルに分解する
            /// </summary>
            /// <param name="units">分解結果の格納先</param>
            /// <param name="pattern">対象の書式文字列</param>
            /// <returns>リテラルに分割が成功した場合は true、それ以外は false を返します。</returns>
            public static bool DivideJapaneseEraPattern(FormatPatternUnitList units, string pattern)
            {
                // VB6 Format 方式のパターンセットの検査
                bool dq = false;
                // Splits the format into ordinary units and era units. A pending e is settled by
                // the next character: a second e makes an ee unit; + or - after a digit
                // placeholder keeps the e as scientific-notation text; + or - without one makes a
                // single-e unit; any other character first emits a single-e unit and is then
                // handled itself. Quoted text and backslash-escaped characters are copied as
                // ordinary text.
                bool eee = false;   // [#]eeeで使われる e だった場合、後続が[+|-]かつ#or0が検出時はtrue
                bool check = false;
                char eCh = 'e';
                bool esc = false;   // The character after a backslash is copied as a literal.

                foreach (char ch in pattern)
                {
                    if (esc) { esc = false; units.AppendPattern(ch); continue; }
                    // The pending e is emitted before the current character is processed, so the
                    // era unit comes before the character that ended it.
                    if (eee)
                    {
                        switch (ch)
                        {
                            case '+':
                            case '-':
                            case 'e':
                            case 'E':
                                break;
                            default:
                                units.AppendE(1);
                                eee = false;
                                break;
                        }
                    }
                    switch (ch)
                    {
                        case '"':
                            dq = !dq;
                            units.AppendPattern(ch);
                            break;
                        default:
                            if (dq)
                            {
                                units.AppendPattern(ch);
                                break;
                            }
                            switch (ch)
                            {
                                case '#':
                                case '0':
                                case '.':
                                    check = true;
                                    units.AppendPattern(ch);
                                    break;
                                case 'G':
                                case 'g':
                                    units.AppendG(1);
                                    break;
                                case 'e':
                                case 'E':
                                    eCh = ch;
                                    if (eee)
                                    {
                                        // Two e's form one AppendE(2) and clear the pending state.
                                        // A third e starts a new pending e that later adds to the
                                        // same unit, giving Count_E 3.
                                        units.AppendE(2);
                                        eee = false;
                                    }
                                    else
                                    {
                                        eee = true;
                                    }
                                    break;
                                case '+':
                                case '-':
                                    if (eee)
                                    {
                                        if (check)
                                        {
                                            // The original case of the e, kept in eCh, is written
                                            // back so the scientific-notation specifier reaches
                                            // Format unchanged.
                                            units.AppendPattern(eCh);
                                            eee = false;
                                        }
                                        else
                                        {
                                            units.AppendE(1);
                                            eee = false;
                                        }
                                    }
                                    units.AppendPattern(ch);
                                    break;
                                default:
                                    esc = ch == '\\';
                                    units.AppendPattern(ch);
                                    break;
                            }
                            break;
                    }
                }
                // A format that ends in a single pending e gets a one-e unit.
                if (eee)
                {
                    units.AppendE(1);
                    eee = false;
                }
                // Every character of a non-empty pattern leads to at least one unit, so this is
                // false only for an empty pattern.
                return units.Units != null;
            }

        }

        /// <summary>
        /// 和暦の種別
        /// </summary>
        private enum JapaneseEraType
        {
            /// <summary>
            /// The values also serve as indexes into the era list. None is 0 for the placeholder
            /// entry, and each later value matches its era's position in GetJapaneseEraInfos.
            /// </summary>
            None,
            Meiji,
            Taisho,
            Shouwa,
            Heisei,
            HeiseiNext
        }

        /// <summary>
        /// 和暦名の表記種別
        /// </summary>
        private enum JapaneseEraName
        {
            /// <summary>
            /// None is used when no era name has been parsed, and it makes GetEraName return an
            /// empty string.
            /// </summary>
            None,
            Long,
            Short,
            Upper,
            Lower
        }

        #endregion // " 和暦の文字操作 "
    }
}
