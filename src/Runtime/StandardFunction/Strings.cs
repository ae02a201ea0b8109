//
// 文字列操作
//
namespace VBARuntime.Runtime.StandardFunction
{
  using System;
  using VBARuntime.Model;

  /// <summary>
  /// 文字列操作
  /// </summary>
  public class Strings
  {
    /// <summary>コードページ UNICODE</summary>
    public const int CP_UNICODE = 1200;
    /// <summary>コードページ SJIS</summary>
    public const int CP_SJIS = 932;

    /// <summary>
    /// System.Object配列をVariant配列に変換する
    /// </summary>
    /// <param name="array">変換元の配列</param>
    /// <param name="code">Variant配列要素の型コード</param>
    /// <param name="createVariant">System.Object配列の要素をVariant型に変換するメソッド</param>
    /// <returns>Variant型の戻り値</returns>
    internal delegate Variant CreateVariant(object o);
    /// <summary>
    /// Runs each element through the supplied converter and wraps the results in a runtime array
    /// whose declared element type is code. Element i of the input becomes element i of the result.
    /// The same third argument, 0, is passed for the empty case and the filled case.
    /// </summary>
    internal static Variant ArrayToVariant(object[] array, VariantTypeCode code, CreateVariant createVariant)
    {
      // A null source gives an empty array of the requested element type, not an error. Split
      // relies on this by passing null to get its empty results.
      if (null == array)
      {
        return Variant.CreateArray(VariantArray.CreateFromSystemArray(new Variant[] { }, code, 0));
      }

      Variant[] variants = new Variant[array.Length];
      // The loop fills by position, so the result has the same length and order as the source.
      for (int i = 0; i < variants.Length; i++)
      {
        variants[i] = createVariant(array[i]);
      }
      return Variant.CreateArray(VariantArray.CreateFromSystemArray(variants, code, 0));
    }

    /// <summary>
    /// stringの1次元配列をVariant型の配列に変換するメソッド
    /// </summary>
    /// <param name="array">変換元となるstringの1次元配列</param>
    /// <returns>Variant型に変換した戻り値</returns>
    internal static Variant StringArrayToVariant(string[] array)
    {
      // The delegate receives string elements typed as object, so the cast only restores their
      // type. Every element of the result is declared String.
      CreateVariant createVariant = o => Variant.CreateString((string)o);
      return ArrayToVariant(array, VariantTypeCode.String, createVariant);
    }

    /// <summary>指定したVariant型の変数値を文字列の配列にして返す</summary>
    /// <param name="va">変数値（もしくは文字列の配列）</param>
    /// <returns>文字列の配列</returns>
    private static string[] ToStringArray(Variant va)
    {
      // 配列でない場合は1要素の配列にして返す
      if (!va.IsArrayType())
      {
        // A scalar is wrapped as a one-element array. It gets the same byte-string-aware
        // conversion as array elements, so an odd-length byte string loses its last byte here as
        // well.
        return new string[] { ToOmissionString(va) };
      }
      // Filter and Join reach this point only after checking that the Variant is array-typed.
      VariantArray array = va.GetArray();
      // An array-typed Variant that holds no array object yields an empty string array. Callers
      // then see zero elements instead of an error.
      if (!array.HasArrayObject())
      {
        return new string[0];
      }
      string[] strs = new string[array.Length];
      // GetElement is addressed with the array's own indices, so the zero-based counter is shifted
      // by the lower bound. With lower bound 1 and length 3, elements 1, 2 and 3 land in strs[0],
      // strs[1] and strs[2].
      int lower = array.GetLowerBound();
      for (int i = 0; i < array.Length; i++)
      {
        // 各要素はすべて暗黙の文字列型変換が施される
        Variant va2 = array.GetElement(i + lower);
        // Byte-string elements are decoded as UTF-16 with any odd trailing byte dropped. Other
        // element types go through their own ToString.
        strs[i] = ToOmissionString(va2);
      }
      return strs;
    }

    /// <summary>数値を（VbTriState列挙型の列挙子に対応する）Microsoft.VisualBasic.TriState列挙型の列挙子に変換する。</summary>
    /// <param name="value">VbTriState列挙型に対応する数値</param>
    /// <returns>VbTriState列挙型に対応するTriState列挙型の列挙子</returns>
    /// <exception cref="VBARuntimeException">引数が無効な場合に発生</exception>
    internal static Microsoft.VisualBasic.TriState ToTriState(int value)
    {
      // Exactly three values are accepted, one for each VbTriState member. Any other integer
      // raises error 5. FormatCurrency, FormatNumber and FormatPercent all map their three option
      // arguments through this.
      if ((int)VbTriState.vbTrue == value)
      {
        return Microsoft.VisualBasic.TriState.True;
      }
      else if ((int)VbTriState.vbFalse == value)
      {
        return Microsoft.VisualBasic.TriState.False;
      }
      else if ((int)VbTriState.vbUseDefault == value)
      {
        return Microsoft.VisualBasic.TriState.UseDefault;
      }
      else
      {
        // ERR_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.VbCompareMethod列挙型に対応する数値を（VBA.CompareMethod列挙型の列挙子に対応する）Microsoft.VisualBasic.CompareMethod列挙型の列挙子に変換する。</summary>
    /// <param name="value">VbCompareMethod列挙型に対応する数値</param>
    /// <returns>VbCompareMethod列挙型に対応するCompareMethod列挙型</returns>
    /// <exception cref="VBARuntimeException">引数が無効な場合に発生</exception>
    internal static Microsoft.VisualBasic.CompareMethod ToCompMethod(int value)
    {
      // Only the binary and text compare values are mapped. Any other integer raises error 5, and
      // the callers either rethrow it unchanged or let it escape before their own try block.
      if ((int)VbCompareMethod.vbBinaryCompare == value)
      {
        return Microsoft.VisualBasic.CompareMethod.Binary;
      }
      else if ((int)VbCompareMethod.vbTextCompare == value)
      {
        return Microsoft.VisualBasic.CompareMethod.Text;
      }
      else
      {
        // ERR_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.VbDateTimeFormat列挙型に対応する数値をMicrosoft.VisualBasic.DateFormat列挙型の列挙子に変換する。</summary>
    /// <param name="value">VbDateTimeFormat列挙型に対応する数値</param>
    /// <returns>VbDateTimeFormat列挙型に対応するDateFormat列挙型</returns>
    /// <exception cref="VBARuntimeException">引数が無効な場合に発生</exception>
    internal static Microsoft.VisualBasic.DateFormat ToDateFormat(int value)
    {
      // Five named formats are accepted. Anything else raises error 5, which FormatDateTime
      // rethrows unchanged.
      if ((int)VbDateTimeFormat.vbGeneralDate == value)
      {
        return Microsoft.VisualBasic.DateFormat.GeneralDate;
      }
      else if ((int)VbDateTimeFormat.vbLongDate == value)
      {
        return Microsoft.VisualBasic.DateFormat.LongDate;
      }
      else if ((int)VbDateTimeFormat.vbShortDate == value)
      {
        return Microsoft.VisualBasic.DateFormat.ShortDate;
      }
      else if ((int)VbDateTimeFormat.vbLongTime == value)
      {
        return Microsoft.VisualBasic.DateFormat.LongTime;
      }
      else if ((int)VbDateTimeFormat.vbShortTime == value)
      {
        return Microsoft.VisualBasic.DateFormat.ShortTime;
      }
      else
      {
        // ERR_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>
    /// Normalizes an argument in place before any type test. It resolves a COM default property,
    /// then dereferences a ByRef wrapper, then resolves again, because the referenced value may
    /// itself be an object whose default property is wanted. Because v is passed by ref, the
    /// caller's local is replaced. Nearly every public function calls this first, so its later
    /// IsNullType, IsArrayType and GetTypeCode checks see the actual value and not the wrapper.
    /// </summary>
    internal static void EnsureVariant(ref Variant v)
    {
      // COM拡張プロパティ特有の処理が必要。
      v.ChangeComDefaultPropertyValue();

      // The second ChangeComDefaultPropertyValue call is only needed inside this branch. A
      // non-ByRef value has already been resolved by the first call.
      if (v.IsByRefType())
      {
        // ByRef変数の場合は値を取得して処理する
        v = v.ByRefValue();

        // ByRefでCOM拡張プロパティのVariant変数を指定された場合は
        // COM拡張プロパティの値を取得して処理する。
        v.ChangeComDefaultPropertyValue();
      }
    }

    /// <summary>
    /// 文字列表現の最初の文字をASCIIコード値で返します。MS VBAと互換
    /// </summary>
    /// <param name="Expression">文字列表現を表すString型またはString変数。</param>
    /// <returns>String型 引数で指定された文字が0～255の範囲に収まる場合は、ANSI 文字コードを、それ以外の場合は Unicode 文字 コードを返す</returns>
    public static int Asc(Variant Expression)
    {
      // The argument is normalized first, so the byte-string test below sees the dereferenced
      // value.
      EnsureVariant(ref Expression);
      // A byte string needs at least two bytes to hold one UTF-16 code unit. A one-byte or empty
      // byte string is rejected with error 5 before any conversion is attempted.
      if (VariantTypeCode.ByteString == Expression.GetTypeCode())
      {
        // バイト文字列の場合、文字列は１文字以上無ければならない。
        if (Expression.ByteStringValue().Length < 2)
        {
          // Err_InvalidProcedureCall
          throw VBARuntimeException.CreateException(5);
        }
      }
      // Every accepted value is handed to the library as its string form, including non-string
      // types such as numbers.
      string value = Expression.ToString();
      try
      {
        // The library Asc throws on an empty string. The catch turns that, and any other library
        // failure, into error 5.
        int ret = Microsoft.VisualBasic.Strings.Asc(value);
        return ret;
      }
      catch
      {
        // Err_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>
    /// 文字列表現の最初の文字をUnicodeコード値で返します。MS VBAと互換
    /// </summary>
    /// <param name="Expression">文字列表現を表すString型またはString変数。</param>
    /// <returns>Integer型 文字列表現の最初の文字の Unicode 文字コードに相当する整数値。</returns>
    public static int AscW(Variant Expression)
    {
      // Same normalization and byte-string length rule as Asc. The only difference is that the
      // library AscW returns the UTF-16 code unit instead of an ANSI code.
      EnsureVariant(ref Expression);
      if (VariantTypeCode.ByteString == Expression.GetTypeCode())
      {
        // バイト文字列の場合、文字列は１文字以上無ければならない。
        if (Expression.ByteStringValue().Length < 2)
        {
          // Err_InvalidProcedureCall
          throw VBARuntimeException.CreateException(5);
        }
      }
      string value = Expression.ToString();
      try
      {
        // An empty string makes the library throw, and the catch reports it as error 5.
        int ret = Microsoft.VisualBasic.Strings.AscW(value);
        return ret;
      }
      catch
      {
        // Err_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>文字列表現の最初のバイトをASCIIコード値で返す</summary>
    /// <param name="Expression">文字列表現（バイト文字列でも通常文字列でも指定可能）</param>
    /// <returns>整数 最初のバイトに相当する ASCII 文字 コードを格納した値</returns>
    public static int AscB(Variant Expression)
    {
      // Unlike Asc, there is no separate byte-string length check. An empty result string is
      // caught below instead.
      EnsureVariant(ref Expression);
      string value = Expression.ToString();
      try
      {
        // Keeps only the low byte of the first UTF-16 code unit. "A" (0x0041) gives 65, and U+3042
        // gives 0x42 = 66. An empty string makes the index throw, and that becomes error 5.
        int ret = value[0] & 0xFF;
        return ret;
      }
      catch
      {
        // Err_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>指定したANSI 文字コードに対応する文字を返す。</summary>
    /// <param name="charCode">文字を識別する ANSI 文字コードを格納した値</param>
    /// <returns>与えられた文字コードに対応する文字を含む値</returns>
    /// <exception cref="VBARuntimeException">charCodeが0～255の範囲でない場合</exception>
    public static Variant Chr(int charCode)
    {
      // Chr returns a String Variant built from ChrDollar. It shares ChrDollar's error behavior.
      return Variant.CreateString(ChrDollar(charCode));
    }

    public static string ChrDollar(int charCode)
    {
      try
      {
        // The library Chr maps the code and throws for codes it cannot accept. Every such failure
        // is reported as error 5.
        char ch = Microsoft.VisualBasic.Strings.Chr(charCode);
        // Concatenating with "" turns the single char into a one-character string.
        return "" + ch;
      }
      catch
      {
        // Err_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>指定したバイトコードに対応するバイト文字を返す。</summary>
    /// <param name="charCode">第 1 バイトを識別する文字コードを格納した値。</param>
    /// <returns>与えられた文字コードに対応する 1 バイトの文字を含む値。</returns>
    /// <exception cref="VBARuntimeException">charCodeが0～255の範囲でない場合</exception>
    public static Variant ChrB(int charCode)
    {
      // ChrB and ChrBDollar behave identically, and both return a byte string Variant.
      return ChrBDollar(charCode);
    }

    /// <summary>指定したバイトコードに対応するバイト文字を返す。</summary>
    /// <param name="charCode">第 1 バイトを識別する文字コードを格納した値。</param>
    /// <returns>与えられた文字コードに対応する 1 バイトの文字を含む値。</returns>
    /// <exception cref="VBARuntimeException">charCodeが0～255の範囲でない場合</exception>
    public static Variant ChrBDollar(int charCode)
    {
      // The range check comes first, so an out-of-range code raises overflow (6), not error 5. For
      // example, 256 and -1 both raise 6.
      if (charCode < 0 || 255 < charCode)
      {
        // ERR_Overflow
        throw VBARuntimeException.CreateException(6);
      }
      try
      {
        // For 0 to 255, ChrW gives the char with the same code. The mask keeps its low byte, so
        // the result is a one-byte byte string: 65 becomes {0x41}, which is half of a UTF-16 code
        // unit.
        char ch = Microsoft.VisualBasic.Strings.ChrW(charCode);
        return Variant.CreateByteString(new byte[] { (byte)(ch & 0x00FF) });
      }
      catch
      {
        // Err_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>UNICODE特殊文字を返す。</summary>
    /// <param name="charCode">文字を識別する文字コードを格納した値</param>
    /// <returns>与えられた文字コードに対応する文字を含む値</returns>
    /// <exception cref="VBARuntimeException">charCodeが-32768～65535の範囲でない場合</exception>
    public static Variant ChrW(int charCode)
    {
      // Wraps ChrWDollar's one-character string in a String Variant.
      return Variant.CreateString(ChrWDollar(charCode));
    }

    /// <summary>UNICODE特殊文字を返す。</summary>
    /// <param name="charCode">文字を識別する文字コードを格納した値</param>
    /// <returns>与えられた文字コードに対応する文字を含む値</returns>
    /// <exception cref="VBARuntimeException">charCodeが-32768～65535の範囲でない場合</exception>
    public static string ChrWDollar(int charCode)
    {
      try
      {
        // The library ChrW accepts -32768 to 65535. A negative code names the same 16-bit unit as
        // its value plus 65536, so -1 gives U+FFFF.
        char ch = Microsoft.VisualBasic.Strings.ChrW(charCode);
        return "" + ch;
      }
      catch
      {
        // Any library rejection is raised as error 5.
        VBARuntimeException.ThrowException(5);
      }
      // ダミーのコードパス
      return "";
    }

    /// <summary>Filter 関数はフィルター条件に基づいた文字列配列を返します。</summary>
    /// <param name="SourceArray">文字列の配列</param>
    /// <param name="Match">検索キーワード</param>
    /// <param name="Include">比較結果がTrue（同じ）かFalse（違う）か</param>
    /// <param name="Compare">文字列比較方法</param>
    /// <returns>処理結果</returns>
    public static Variant Filter(Variant SourceArray, string Match, bool Include, int Compare)
    {
      // The normalized SourceArray must be an array. A scalar raises type mismatch (13) before
      // Match or Compare is looked at.
      EnsureVariant(ref SourceArray);
      // 第1引数が配列でない場合
      if (false == SourceArray.IsArrayType())
      {
        // ERR_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }

      // Only arrays declared Variant or String are accepted, so numeric or object arrays fail here
      // with 13.
      VariantArray array = SourceArray.GetArray();
      // Variant型以外と文字列型以外の場合、理解不能な実行時エラーが発生するので互換のためエラーを作る
      if (VariantTypeCode.Variant != array.DeclaredTypeCode &&
          VariantTypeCode.String != array.DeclaredTypeCode)
      {
        // ERR_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }

      // SourceArrayが配列なので先に配列でない場合の条件判定をしている
      if (0 == Match.Length)
      {
        // An empty Match returns every element converted to a string. Because this return comes
        // before ToCompMethod, Compare is not validated in this case.
        return StringArrayToVariant(ToStringArray(SourceArray));
      }

      // Errors raised inside this block are split by type: VBARuntimeException passes through and
      // everything else becomes 5.
      try
      {
        // An invalid Compare raises error 5 here, and the catch rethrows it unchanged.
        Microsoft.VisualBasic.CompareMethod method = ToCompMethod(Compare);

        // Binary compare uses the library Filter on the string forms directly, so the matching is
        // case- and width-sensitive.
        if (Microsoft.VisualBasic.CompareMethod.Binary == method)
        {
          // The library returns the matching (or, with Include false, the non-matching) elements
          // in source order. That list is wrapped as a String array.
          return StringArrayToVariant(Microsoft.VisualBasic.Strings.Filter(ToStringArray(SourceArray), Match, Include, method));
        }
        else
        {
          // 全角・カタカナに揃えてから比較する
          Microsoft.VisualBasic.VbStrConv vbStrConCmpOption = (Microsoft.VisualBasic.VbStrConv.Wide | Microsoft.VisualBasic.VbStrConv.Katakana);

          // 実行者のシステムの言語（日本語や英語）を文字列変換するときに使う
          int locale = System.Threading.Thread.CurrentThread.CurrentCulture.LCID;
          // 検索キーワードを変換
          string matchConv = Microsoft.VisualBasic.Strings.StrConv(Match, vbStrConCmpOption, locale);

          // 第1パラメータの文字列成分を全て変換
          string[] cmpFrom = ToStringArray(SourceArray);
          // Both the keyword and every element are converted to wide katakana using the thread
          // culture's LCID. Narrow/wide and hiragana/katakana differences then no longer affect
          // the text comparison.
          string[] cmpFromConv = new string[cmpFrom.Length];
          for (int i = 0; i < cmpFrom.Length; i++)
          {
            // cmpFromConv stays parallel to cmpFrom: index i of the converted array corresponds to
            // index i of the original strings.
            cmpFromConv[i] = Microsoft.VisualBasic.Strings.StrConv(cmpFrom[i], vbStrConCmpOption, locale);
          }

          // 文字列配列を比較
          string[] filterResults = Microsoft.VisualBasic.Strings.Filter(cmpFromConv, matchConv, Include, method);

          // The filter results are converted strings. This loop maps each one back to the original
          // element that produced it, so the caller gets unconverted text.
          string[] filterResultsConv = new string[filterResults.Length];
          // The search resumes after the previous hit because the library Filter keeps source
          // order. This lets equal converted strings map to distinct originals.
          int lastIdx = 0;
          for (int i = 0; i < filterResults.Length; i++)
          {
            // 変換後配列からIndexOfで検索
            int idx = Array.IndexOf(cmpFromConv, filterResults[i], lastIdx);
            // 同じ文字列が合った時のために以前見つかったIndexを次回検索の開始位置とする
            filterResultsConv[i] = cmpFrom[idx];
            // For example, with source {"ｱ", "ア"}, both convert to "ア". The results {"ア", "ア"}
            // then map to index 0 and then index 1, giving back {"ｱ", "ア"} and not the first
            // original twice.
            lastIdx = idx + 1;
          }

          // Variantに再変換
          return StringArrayToVariant(filterResultsConv);
        }
      }
      catch (Exception ex)
      {
        // Runtime errors such as the invalid-compare 5 from ToCompMethod keep their number. Any
        // other exception is reported as 5.
        if (ex is VBARuntimeException)
        {
          throw;
        }
        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>
    /// 式の書式を設定して返します。
    /// </summary>
    /// <param name="Expression">Required. Variant. 書式設定する値を含む式。</param>
    /// <param name="Format">Optional. Variant. 使用する書式を定義する有効な書式付き名前付き定義を含む式。</param>
    /// <param name="FirstDayOfWeek">Optional. 数値。週の最初の日を示す定数。MS VBAと非互換。</param>
    /// <param name="FirstWeekOfYear">Optional. 数値。年の最初の週を示す定数。MS VBAと非互換。</param>
    /// <returns>String</returns>
    public static Variant Format(Variant Expression, Variant Format, int FirstDayOfWeek, int FirstWeekOfYear)
    {
      // Format and FormatDollar are the same operation. Both return a String Variant.
      return FormatDollar(Expression, Format, FirstDayOfWeek, FirstWeekOfYear);
    }

    /// <summary>
    /// 式の書式を設定して返します。
    /// </summary>
    /// <param name="Expression">Required. Variant. 書式設定する値を含む式。</param>
    /// <param name="Format">Optional. Variant. 使用する書式を定義する有効な書式付き名前付き定義を含む式。</param>
    /// <param name="FirstDayOfWeek">Optional. 数値。週の最初の日を示す定数。MS VBAと非互換。</param>
    /// <param name="FirstWeekOfYear">Optional. 数値。年の最初の週を示す定数。MS VBAと非互換。</param>
    /// <returns>String</returns>
    public static Variant FormatDollar(Variant Expression, Variant Format, int FirstDayOfWeek, int FirstWeekOfYear)
    {
      // Both arguments are normalized before any check, so a ByRef array or a COM default property
      // is tested by its actual value.
      EnsureVariant(ref Expression);
      EnsureVariant(ref Format);

      // 入力値が配列の場合はエラー
      if (Expression.IsArrayType())
      {
        // Err_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }

      // Expressionが空の場合は空文字列を返す
      if (Expression.IsEmptyType())
      {
        // An Empty expression short-circuits before the format string, FirstDayOfWeek or
        // FirstWeekOfYear are examined.
        return Variant.CreateString("");
      }

      try
      {
        // A missing Format is represented as an empty format string for the formatter below.
        string format = "";
        if (false == Format.IsMissingType())
        {
          // A supplied Format is taken in its string form whatever its Variant type.
          format = Format.ToString();
        }

        // The two integers are cast to the library enums without a range check. Out-of-range
        // values are passed on as they are.
        Microsoft.VisualBasic.FirstDayOfWeek firstDayOfWeek = (Microsoft.VisualBasic.FirstDayOfWeek)FirstDayOfWeek;
        Microsoft.VisualBasic.FirstWeekOfYear firstWeekOfYear = (Microsoft.VisualBasic.FirstWeekOfYear)FirstWeekOfYear;

        // バイト文字列はそのまま返す
        if (Expression.GetTypeCode() == VariantTypeCode.ByteString)
        {
          Expression.ByteStringValue();
          // A byte string ignores the format. It is decoded as UTF-16 with any odd trailing byte
          // dropped, so a 5-byte value gives 2 characters.
          return Variant.CreateString(ToOmissionString(Expression.ByteStringValue()));
        }

        // DateTime here cannot be System.DateTime, which has no such member. Expression is passed
        // by ref, so the callee receives this method's normalized local.
        return Variant.CreateString(DateTime.VisualBasic_VB6_Format(ref Expression, format, firstDayOfWeek, firstWeekOfYear));
      }
      catch(Exception ex)
      {
        // Runtime errors from the formatter keep their number. Any other exception becomes 5.
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>式を金額として書式設定した文字列を返します。</summary>
    /// <param name="Expression">数値式であることが望ましい</param>
    /// <param name="NumDigitsAfterDecimal">小数点以下に表示する桁数の指定子</param>
    /// <param name="IncludeLeadingDigit">先頭の数値 "0" の列の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="UseParensForNegativeNumbers">負の数値を囲む括弧 "(" ")" の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="GroupDigits">桁区切りのカンマ "," の表示有無を示す列挙型の列挙子を表す値</param>
    /// <returns>String</returns>
    public static string FormatCurrency(Variant Expression, int NumDigitsAfterDecimal, int IncludeLeadingDigit, int UseParensForNegativeNumbers, int GroupDigits)
    {
      // The argument is normalized before the Empty and Null test, so a ByRef Null also yields "".
      EnsureVariant(ref Expression);

      // 空(未初期化)の場合・Nullの場合は""を返す
      if (Expression.IsEmptyType() || Expression.IsNullType())
      {
        return "";
      }

      // ToNumericObject and the three ToTriState calls run outside the try below. Their runtime
      // errors (13 or 5) therefore escape directly.
      object expression = ToNumericObject(Expression);
      // NumDigitsAfterDecimal is passed unchanged here, unlike FormatNumber and FormatPercent,
      // which mask positive values to their low 8 bits.
      int numDigitsAfterDecimal = NumDigitsAfterDecimal;
      Microsoft.VisualBasic.TriState includeLeadingDigit = ToTriState(IncludeLeadingDigit);
      Microsoft.VisualBasic.TriState useParensForNegativeNumbers = ToTriState(UseParensForNegativeNumbers);
      Microsoft.VisualBasic.TriState groupDigits = ToTriState(GroupDigits);
      try
      {
        // The library does the currency formatting with the current culture's settings. Any
        // exception it throws is turned into error 5.
        return Microsoft.VisualBasic.Strings.FormatCurrency(expression, 
          numDigitsAfterDecimal, includeLeadingDigit, useParensForNegativeNumbers, groupDigits);
      }
      catch
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      // ダミーのコードパス
      return "";
    }

    /// <summary>日付値部分が省略式の日付かどうかを返す</summary>
    /// <param name="dateTime">日付値</param>
    /// <returns>判定結果</returns>
    private static bool IsOmittableDate(System.DateTime dateTime)
    {
      // Only the date part is compared, so any time of day on the zero day of the VBA Date scale
      // counts as omittable. A time-only value such as 0.5 (noon) therefore returns true.
      System.DateTime d = dateTime.Date;
      // All three fields must match the zero day. Any mismatch returns false at once.
      if (d.Year != 1899)
      {
        return false;
      }
      if (d.Day != 30)
      {
        return false;
      }
      if (d.Month != 12)
      {
        return false;
      }
      return true;
    }

    /// <summary>時刻値部分が省略式の時刻かどうかを返す</summary>
    /// <param name="dateTime">日付値</param>
    /// <returns>判定結果</returns>
    private static bool IsOmittableTime(System.DateTime dateTime)
    {
      // Only days, hours, minutes and seconds are tested. Milliseconds are ignored, so a time of
      // 00:00:00.500 still counts as an omittable midnight.
      System.TimeSpan t = dateTime.TimeOfDay;
      if (t.Days != 0)
      {
        return false;
      }
      if (t.Hours != 0)
      {
        return false;
      }
      if (t.Minutes != 0)
      {
        return false;
      }
      if (t.Seconds != 0)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// 完全に指定された日付および時刻を返す。
    /// </summary>
    /// <param name="Expression">Required. Date. 日付を含む式。</param>
    /// <param name="NamedFormat">Optional. Variant. 値。</param>
    /// <returns>String型の戻り値</returns>
    public static string FormatDateTime(Variant Expression, int NamedFormat)
    {
      // The whole body, including normalization, is inside the try. Runtime errors keep their
      // number and other exceptions become 5.
      try
      {
        EnsureVariant(ref Expression);

        // 空(未初期化)の場合は"0:00:00"を返す
        if (Expression.IsEmptyType())
        {
          // An Empty argument gives the fixed string "0:00:00" rather than a culture-formatted
          // midnight.
          return "0:00:00";
        }

        // Nullの場合は""を返す
        if (Expression.IsNullType())
        {
          // Null gives an empty String, not a Null Variant.
          return "";
        }

        // VBA.FormatDateTimeは、引数がString型であった場合はあらかじめDate型に暗黙型変換を行う
        System.DateTime value = Expression.ToDate();

        // An unknown NamedFormat raises error 5 here, after Null and Empty have been handled.
        Microsoft.VisualBasic.DateFormat namedFormat = ToDateFormat(NamedFormat);

        // Any named format other than GeneralDate is used exactly as given, without the omission
        // rules below.
        if (Microsoft.VisualBasic.DateFormat.GeneralDate != namedFormat)
        {
          // 引数NamedFormatが省略値の場合以外は、namedFormatの値をそのまま使用する
          return DateTime.VisualBasic_FormatDateTime(value, namedFormat);
        }

        // GeneralDate on a time-only value prints just the time, as LongTime. The date test comes
        // first, so the zero value, which has both an omittable date and time, also prints as a
        // time.
        if (IsOmittableDate(value))
        {
          // 日付部分が初期値（省略可）日付の場合はDateFormat.LongTime相当の処理にする
          return DateTime.VisualBasic_FormatDateTime(value, Microsoft.VisualBasic.DateFormat.LongTime);
        }
        // GeneralDate on a value whose time is exactly midnight prints just the date, as
        // ShortDate.
        if (IsOmittableTime(value))
        {
          // 時刻部分が初期値（省略可）時刻の場合はDateFormat.ShortDate相当の処理にする
          return DateTime.VisualBasic_FormatDateTime(value, Microsoft.VisualBasic.DateFormat.ShortDate);
        }
        // 指定された日付（省略不可）と時刻（省略不可）を含む日付の場合はDateFormat.GeneralDate相当の処理にする
        return DateTime.VisualBasic_FormatDateTime(value, namedFormat);
      }
      catch(Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Variant型のインスタンスから数値オブジェクトを取得する</summary>
    /// <param name="v">Variant型</param>
    /// <returns>数値オブジェクト</returns>
    private static object ToNumericObject(Variant v)
    {
      // Returns a boxed double. The date fallback is tried only when the direct numeric conversion
      // throws.
      object obj = null;

      try
      {
        // まず数値に変換を試みる
        obj = v.ToDouble();
      }
      catch
      {
        // A value that is not numeric but converts to a Date, such as a date string, is turned
        // into that date's serial number by way of a Date Variant.
        try
        {
          // 数値に変換できなかった場合、日付に変換して数値に変換を試みる
          obj = Variant.CreateDate(v.ToDate()).ToDouble();
        }
        catch {
          // ERR_TypeMismatch
          VBARuntimeException.ThrowException(13);
        }
      }
      // Reached with a double in obj, unless both conversions failed and type mismatch (13) was
      // raised.
      return obj;
    }

    /// <summary>式を数値として書式設定した文字列を返します。</summary>
    /// <param name="Expression">数値として書式設定する値を含む式。</param>
    /// <param name="NumDigitsAfterDecimal">小数点以下に表示する桁数の指定子</param>
    /// <param name="IncludeLeadingDigit">先頭の数値 "0" の列の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="UseParensForNegativeNumbers">負の数値を囲む括弧 "(" ")" の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="GroupDigits">桁区切りのカンマ "," の表示有無を示す列挙型の列挙子を表す値</param>
    /// <returns>String型の値</returns>
    public static string FormatNumber(Variant Expression, int NumDigitsAfterDecimal, int IncludeLeadingDigit, int UseParensForNegativeNumbers, int GroupDigits)
    {
      // Normalized first, so a ByRef Empty or Null also returns "".
      EnsureVariant(ref Expression);

      // 空(未初期化)の場合・Nullの場合は""を返す
      if (Expression.IsEmptyType() || Expression.IsNullType())
      {
        // Both Empty and Null give an empty String here.
        return "";
      }

      try
      {
        // Unlike FormatCurrency, the numeric conversion runs inside the try, but its error 13 is
        // rethrown unchanged by the catch.
        object expression = ToNumericObject(Expression);

        int numDigitsAfterDecimal = NumDigitsAfterDecimal;
        // 0よりも大きい数を指定した場合しかAND演算を行わない
        if (0 < numDigitsAfterDecimal)
        {
          // Only positive values are masked to their low 8 bits: 258 becomes 2 and 300 becomes 44.
          // Zero and negative values, including the library's default marker -1, pass through
          // untouched.
          numDigitsAfterDecimal &= 0xFF;
        }

        // An invalid tri-state value raises error 5 here, and the catch rethrows it.
        Microsoft.VisualBasic.TriState includeLeadingDigit = ToTriState(IncludeLeadingDigit);
        Microsoft.VisualBasic.TriState useParensForNegativeNumbers = ToTriState(UseParensForNegativeNumbers);
        Microsoft.VisualBasic.TriState groupDigits = ToTriState(GroupDigits);
        // The library formats with the current culture's separators.
        return Microsoft.VisualBasic.Strings.FormatNumber(expression,
                numDigitsAfterDecimal, includeLeadingDigit, useParensForNegativeNumbers, groupDigits);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>式をパーセンテージ (100 をかけて、% 記号をつける) として書式設定した文字列を返します。</summary>
    /// <param name="Expression">パーセンテージとして書式設定する値を含む式。</param>
    /// <param name="NumDigitsAfterDecimal">小数点以下に表示する桁数の指定子</param>
    /// <param name="IncludeLeadingDigit">先頭の数値 "0" の列の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="UseParensForNegativeNumbers">負の数値を囲む括弧 "(" ")" の表示有無を示す列挙型の列挙子を表す値</param>
    /// <param name="GroupDigits">桁区切りのカンマ "," の表示有無を示す列挙型の列挙子を表す値</param>
    /// <returns>String型の値</returns>
    public static string FormatPercent(Variant Expression, int NumDigitsAfterDecimal, int IncludeLeadingDigit, int UseParensForNegativeNumbers, int GroupDigits)
    {
      // Same normalization and Empty/Null rule as FormatNumber.
      EnsureVariant(ref Expression);

      // 空(未初期化)の場合・Nullの場合は""を返す
      if (Expression.IsEmptyType() || Expression.IsNullType())
      {
        return "";
      }

      try
      {
        // The percent scaling is done by the library, so the value passed here is the raw number.
        // For example, 0.25 is formatted as a percentage.
        object expression = ToNumericObject(Expression);

        int numDigitsAfterDecimal = NumDigitsAfterDecimal;
        // 0よりも大きい数を指定した場合しかAND演算を行わない
        if (0 < numDigitsAfterDecimal)
        {
          // Same masking as FormatNumber: a positive digit count keeps only its low 8 bits.
          numDigitsAfterDecimal &= 0xFF;
        }

        Microsoft.VisualBasic.TriState includeLeadingDigit = ToTriState(IncludeLeadingDigit);
        Microsoft.VisualBasic.TriState useParensForNegativeNumbers = ToTriState(UseParensForNegativeNumbers);
        Microsoft.VisualBasic.TriState groupDigits = ToTriState(GroupDigits);
        // Tri-state errors are rethrown unchanged. Library failures become 5.
        return Microsoft.VisualBasic.Strings.FormatPercent(expression,
                numDigitsAfterDecimal, includeLeadingDigit, useParensForNegativeNumbers, groupDigits);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary> InStr VBA.InStr 文字列の中の文字列 対象を検索します。
    /// </summary>
    /// <param name="arg1">String1、もしくはStart。省略不可。省略＝ヌル文字列</param>
    /// <param name="arg2">String1もしくはString2。省略不可。省略＝ヌル文字列</param>
    /// <param name="arg3">String2もしくは省略。 省略の場合Missing型</param>
    /// <param name="compare">比較方法</param>
    /// <returns>Long型の値(頭から何文字目で見つかったか)</returns>
    public static Variant InStr(Variant arg1, Variant arg2, Variant arg3, int compare)
    {
      // InStr mirrors the VBA overload: when arg3 is present, arg1 is the start position and
      // arg2/arg3 are the strings; otherwise arg1/arg2 are the strings and the search starts at 1.
      try
      {
        EnsureVariant(ref arg1);
        EnsureVariant(ref arg2);
        EnsureVariant(ref arg3);

        int start;
        Variant baseVariant;
        Variant findVariant;
        // Only arg3 being Missing selects the two-string form. An Empty arg3 counts as supplied.
        if (false == arg3.IsMissingType())
        {
          // 開始位置が指定されている

          // 入力値のいずれかにNULL値を含む場合はNULL値を返却する
          if (arg2.IsNullType() || arg3.IsNullType())
          {
            // A Null in either string argument returns Null. A Null start position is not tested
            // here and goes on to ToLong.
            return Variant.CreateNull();
          }

          // The start is taken as a Long. The library rejects a start below 1, and that rejection
          // becomes error 5.
          start = arg1.ToLong();
          baseVariant = arg2;
          findVariant = arg3;
        }
        else
        {
          // 開始位置が省略されている

          // 入力値のいずれかにNULL値を含む場合はNULL値を返却する
          if (arg1.IsNullType() || arg2.IsNullType())
          {
            return Variant.CreateNull();
          }

          // The default start is 1 because the library position is one-based.
          start = 1;
          // 第1引数は検査文字列である
          baseVariant = arg1;
          findVariant = arg2;
        }

        // Byte strings are decoded as UTF-16 with any odd byte dropped, so positions are counted
        // in characters.
        string baseStr = ToOmissionString(baseVariant);
        string findStr = ToOmissionString(findVariant);

        // The result is the one-based character position, or 0 when not found. An invalid compare
        // value raises 5 and is rethrown.
        return Variant.CreateLong(Microsoft.VisualBasic.Strings.InStr(start, baseStr, findStr, ToCompMethod(compare)));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>バイト列の中から別のバイト列を検索する</summary>
    /// <param name="search">バイト配列</param>
    /// <param name="startIndex">検索する箇所を特定するために使用する配列の先頭からのオフセット</param>
    /// <param name="sought">検索対象のバイト配列</param>
    /// <returns>配列全体の中で、startIndex から始まる領域で最初に見つかった検索対象のバイト配列のオフセット。</returns>
    private static int IndexOf(byte[] search, int startIndex, byte[] sought)
    {
      // 検索対象が0バイト配列だったら0を返します
      if (sought.Length == 0)
      {
        // An empty pattern matches at offset 0 regardless of startIndex, so InStrB then reports
        // position 1.
        return 0;
      }

      // 検索元が0バイト配列だったら-1を返します
      if (search.Length == 0)
      {
        // An empty source with a non-empty pattern finds nothing.
        return -1;
      }

      // end is the last offset where the whole pattern still fits. If the pattern is longer than
      // the source, end is negative and the loop does not run, so -1 is returned.
      for (int end = search.Length - sought.Length; startIndex <= end; ++startIndex)
      {
        // 開始位置からのバイト配列の中に、検索対象となるバイト配列の先頭バイトがあるかどうかをチェック
        startIndex = System.Array.IndexOf(search, sought[0], startIndex);
        // The jump to the next occurrence of the first pattern byte can pass end. A first byte
        // found that close to the end cannot start a full match, so the search stops.
        if (-1 == startIndex || end < startIndex)
        {
          break;
        }

        // Compares the pattern byte by byte from the candidate offset. i stops at the first
        // mismatch.
        int i = 0;
        for (; i < sought.Length; ++i)
        {
          if (search[startIndex + i] != sought[i])
          {
            break;
          }
        }
        // When all bytes matched, the candidate is returned. Otherwise the loop's ++startIndex
        // moves one past it. For example, searching {1,2,3,2,3} for {2,3} from 0 returns 1, and
        // from 2 returns 3.
        if (i == sought.Length)
        {
          return startIndex;
        }
      }

      // 検索対象のバイト配列が見つからなかった。
      return -1;
    }

    /// <summary>Variant型の値をバイト配列(バイト文字列)にして返す</summary>
    /// <param name="v">Variant型</param>
    /// <returns>バイト配列型(バイト文字列)の値</returns>
    private static byte[] ToByteString(Variant v)
    {
      // バイト文字列で格納されている値はそのまま返す
      if (v.GetTypeCode() == VariantTypeCode.ByteString)
      {
        // A byte string is returned as ByteStringValue gives it. Any other value is encoded below
        // as UTF-16 little-endian, so "AB" becomes 41 00 42 00.
        return v.ByteStringValue();
      }

      // 文字列で格納されている値をバイト配列で取得する
      return System.Text.Encoding.GetEncoding(Strings.CP_UNICODE).GetBytes(v.ToString());
    }

    /// <summary>
    /// 文字列型への二重キャストの処理をメソッドにまとめたもの。バイト列が奇数バイトしかない場合は処理落しないようにしている
    /// </summary>
    /// <param name="src">コンバート対象変数</param>
    /// <returns>コンバート済み変数</returns>
    private static string ToOmissionString(byte[] src)
    {
      // Fewer than two bytes cannot hold a UTF-16 code unit, so null, empty and one-byte inputs
      // all decode to "".
      if (src == null || src.Length < 2)
      {
        return "";
      }
      else
      {
        // Rounds the length down to an even number: 5 bytes keep 4 and decode to 2 characters. The
        // odd trailing byte is dropped instead of reaching the decoder.
        byte[] buf = new byte[(src.Length / 2) * 2];
        Array.Copy(src, buf, buf.Length);
        return System.Text.Encoding.GetEncoding(Strings.CP_UNICODE).GetString(buf);
      }
    }

    /// <summary>
    /// 文字列型への二重キャストの処理をメソッドにまとめたもの。バイト列が奇数バイトしかない場合は処理落しないようにしている
    /// </summary>
    /// <param name="v">コンバート対象変数（文字列値かバイト文字列値）</param>
    /// <returns>コンバート済み変数</returns>
    private static string ToOmissionString(Variant v)
    {
      // Byte strings are decoded with the even-length rule above. Every other type uses its
      // Variant ToString.
      if (v.GetTypeCode() == VariantTypeCode.ByteString)
      {
        return ToOmissionString(v.ByteStringValue());
      }
      else
      {
        return v.ToString();
      }
    }

    /// <summary>
    /// InStrB
    /// </summary>
    /// <param name="arg1">開始位置または検索文字列</param>
    /// <param name="arg2">検索文字列または検索対象</param>
    /// <param name="arg3">検索対象または省略</param>
    /// <param name="compare">検索文字列比較方法定数</param>
    /// <returns>返り値は検索対象に対する位置で1オリジン</returns>
    public static Variant InStrB(Variant arg1, Variant arg2, Variant arg3, int compare)
    {
      // MS VBAではVariantは入力可能でVariant型を返す
      EnsureVariant(ref arg1);
      // Normalizes every argument before reading any of them.
      EnsureVariant(ref arg2);
      EnsureVariant(ref arg3);

      // start is kept zero-based because IndexOf works on byte offsets. The one-based result is
      // restored at the return.
      int start;  // Int32に合わせて0オリジンにした値
      byte[] search;      // 検索対象となるバイト文字列またはバイト配列
      byte[] sought;      // 検索文字列となるバイト文字列またはバイト配列

      // Missing arg3 means the two-argument form: arg1 is searched for arg2 from the first byte.
      if (arg3.IsMissingType())
      {
        // NULL値の場合はNULL値を返す https://support.microsoft.com/ja-jp/help/195316
        if (arg1.IsNullType() || arg2.IsNullType())
        {
          // A Null in either string argument returns Null.
          return Variant.CreateNull();
        }
        // Plain strings become UTF-16LE bytes. For example, searching "AB" for "B" matches 42 00
        // at offset 2, so the function returns 3.
        search = ToByteString(arg1);
        sought = ToByteString(arg2);
        start = 0;
      }
      else
      {
        // NULL値の場合はNULL値を返す https://support.microsoft.com/ja-jp/help/195316
        if (arg2.IsNullType() || arg3.IsNullType())
        {
          // In the three-argument form only the two strings are tested for Null.
          return Variant.CreateNull();
        }
        // Converts the one-based start to zero-based: 3 becomes 2, and 0 becomes -1, which is
        // rejected just below.
        start = arg1.ToLong() - 1;
        if (start < 0)
        {
          // ERR_InvalidProcedureCal
          throw VBARuntimeException.CreateException(5);
        }
        // In this form arg2 is searched and arg3 is the pattern. Not-found gives IndexOf -1, so
        // the returned position is 0.
        search = ToByteString(arg2);
        sought = ToByteString(arg3);
      }

      // 戻り値は1開始。
      return Variant.CreateLong(IndexOf(search, start, sought) + 1);
    }

    /// <summary>InStrRev VBA.InStrRev 文字列の中の文字列 対象を後方から検索します。
    /// </summary>
    /// <param name="StringCheck">検索対象</param>
    /// <param name="StringMatch">検索文字列</param>
    /// <param name="Start">開始位置</param>
    /// <param name="Compare">文字列比較方法定数</param>
    /// <returns>Long型の値(頭から何文字目で見つかったか)</returns>
    /// <exception cref="VBARuntimeException">
    /// ERR_InvalidUse(94)：StringCheckもしくはStringMatchのいずれかがヌルの場合発生。
    /// ERR_InvalidProcedureCall(5)：引数が無効な場合（負値）に発生。
    /// </exception>
    public static Variant InStrRev(Variant StringCheck, Variant StringMatch, int Start, int Compare)
    {
      try
      {
        // Normalization and the compare check both come before the Null test. An invalid Compare
        // therefore raises 5 even when an argument is Null.
        EnsureVariant(ref StringCheck);
        EnsureVariant(ref StringMatch);

        Microsoft.VisualBasic.CompareMethod method = ToCompMethod(Compare);

        // Runtime error number 94
        if (StringCheck.IsNullType() || StringMatch.IsNullType())
        {
          // ERR_InvalidUse
          throw VBARuntimeException.CreateException(94);
        }

        // Byte strings lose any odd trailing byte, so positions are counted in characters.
        string str1 = ToOmissionString(StringCheck);
        string str2 = ToOmissionString(StringMatch);

        // An empty source returns 0 before Start is examined.
        if (0 == str1.Length)
        {
          return Variant.CreateLong(0);
        }
        else if (0 == str2.Length)
        {
          // An empty search string returns the start position itself. -1, the default, stands for
          // the source's last character, so InStrRev("abc", "") gives 3.
          if (-1 == Start)
          {
            return Variant.CreateLong(str1.Length);
          }
          else
          {
            return Variant.CreateLong(Start);
          }
        }
        else
        {
          // The library rejects 0 and values below -1 as Start. Those rejections become error 5 in
          // the catch.
          return Variant.CreateLong(Microsoft.VisualBasic.Strings.InStrRev(str1, str2, Start, method));
        }
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Join VBA.Join 配列要素を文字列として連結します。
    /// </summary>
    /// <param name="SourceArray">String型の一次元配列を含むVariant型の値</param>
    /// <param name="Delimiter">区切り文字</param>
    /// <returns>配列要素を連結して生成した文字列の値</returns>
    public static string Join(Variant SourceArray, Variant Delimiter)
    {
      // Both arguments are normalized before the array check.
      EnsureVariant(ref SourceArray);
      EnsureVariant(ref Delimiter);

      // SourceArrayが配列でない場合はエラー
      if (!SourceArray.IsArrayType())
      {
        // ERR_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }

      // Uses ArrayValue, while Filter uses GetArray, to read the same declared element type.
      VariantArray array = SourceArray.ArrayValue();
      // Variant型以外と文字列型以外の場合、理解不能な実行時エラーが発生するので互換のためエラーを作る
      if (VariantTypeCode.Variant != array.DeclaredTypeCode &&
          VariantTypeCode.String != array.DeclaredTypeCode)
      {
        // ERR_InvalidProcedureCall
        throw VBARuntimeException.CreateException(5);
      }

      try
      {
        // Every element is converted with the byte-string-aware rule, then joined in array order.
        string[] values = ToStringArray(SourceArray);
        // A missing delimiter defaults to a single space. An explicit empty string joins with no
        // separator.
        string str = Delimiter.IsMissingType() ? " " : ToOmissionString(Delimiter);
        return Microsoft.VisualBasic.Strings.Join(values, str);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }
        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>LCase 関数は、文字列から大文字をすべて小文字に置き換えた値を返します。</summary>
    /// <param name="expression">式かNULL</param>
    /// <returns>String型</returns>
    public static Variant LCase(Variant expression)
    {
      // Tests the argument as passed. ByRef and default-property resolution happen afterwards in
      // LCaseDollar.
      if (expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      // Non-Null results are wrapped as a String Variant.
      return Variant.CreateString(LCaseDollar(expression));
    }

    /// <summary>LCase 関数は、文字列から大文字をすべて小文字に置き換えた値を返します。</summary>
    /// <param name="expression">文字列式 。expression が Empty の場合は、空の文字列 ("") が返されます。</param>
    /// <returns>引数として指定した文字列の大文字がすべて小文字に変換される</returns>
    public static string LCaseDollar(Variant expression)
    {
      // Normalized before conversion, so byte strings and ByRef values are read by their actual
      // content.
      EnsureVariant(ref expression);

      try
      {
        // Empty and other non-string types take their string form, and byte strings are decoded as
        // UTF-16.
        string value = ToOmissionString(expression);

        return Microsoft.VisualBasic.Strings.LCase(value);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Left 関数 String 文字列の左側から指定した文字数の部分を返します。</summary>
    /// <param name="Expression">文字列であることが望ましい入力</param>
    /// <param name="Length">文字数</param>
    /// <returns>String型の値</returns>
    public static Variant Left(Variant Expression, int Length)
    {
      // A Null argument, as passed, returns Null before any normalization or length check.
      if (Expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      return LeftDollar(Expression, Length);
    }

    /// <summary>Left 関数 String 文字列の左側から指定した文字数の部分を返します。</summary>
    /// <param name="Expression">文字列であることが望ましい入力</param>
    /// <param name="Length">文字数</param>
    /// <returns>String型の値</returns>
    public static Variant LeftDollar(Variant Expression, int Length)
    {
      // Normalized so that the byte-string test below sees the dereferenced value.
      EnsureVariant(ref Expression);

      try
      {
        // A byte string is cut by bytes, two per character: Left of a 6-byte value with Length 2
        // returns its first 4 bytes. A negative Length doubles to a negative byte count, which
        // LeftBDollar rejects with 5.
        if (Expression.GetTypeCode() == VariantTypeCode.ByteString)
        {
          // バイト文字列の場合は文字数を2倍したバイト数で切り出す
          return LeftBDollar(Expression, Length * 2);
        }

        string value = Expression.ToString();

        // The negative-length check for plain strings runs after the string conversion. The result
        // is still error 5.
        if (Length < 0)
        {
          // ERR_InvalidProcedureCall
          throw VBARuntimeException.CreateException(5);
        }

        // If Length exceeds the string length, the library returns the whole string.
        return Variant.CreateString(Microsoft.VisualBasic.Strings.Left(value, Length));
      }
      catch(Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.LeftB 文字列から指定した数のバイトを抜き出した文字列を返す関数</summary>
    /// <param name="Expression">文字列式もしくは省略</param>
    /// <param name="Length">抜き出すバイト数</param>
    /// <returns>文字列式から左から指定のバイト数を抜き出した文字列</returns>
    public static Variant LeftB(Variant Expression, int Length)
    {
      // Null is passed through before normalization, just as in Left.
      if (Expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      return LeftBDollar(Expression, Length);
    }

    /// <summary>string LeftB VBA.LeftB 文字列から指定した数のバイトを抜き出した文字列を返す関数</summary>
    /// <param name="Expression">文字列式もしくは省略</param>
    /// <param name="Length">抜き出すバイト数</param>
    /// <returns>文字列式から左から指定のバイト数を抜き出した文字列</returns>
    public static Variant LeftBDollar(Variant Expression, int Length)
    {
      // Everything, including normalization, is inside the try. Runtime errors keep their number
      // and others become 5.
      try
      {
        EnsureVariant(ref Expression);

        // Only negative lengths are rejected. 0 is allowed and yields "".
        if (Length < 0)
        {
          // ERR_InvalidProcedureCall
          throw VBARuntimeException.CreateException(5);
        }

        // LeftB is a MidB from byte 1, so Length caps the byte count. LeftB("AB", 1) gives the
        // one-byte value {0x41}.
        byte[] retBuf = MidBCommon(Expression, 1, Variant.CreateLong(Length));
        // An empty slice is returned as an ordinary empty String, not as an empty byte string.
        if (null == retBuf || 0 == retBuf.Length)
        {
          return Variant.CreateString("");
        }

        return Variant.CreateByteString(retBuf);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Len 関数は、文字列を構成する文字の数、または変数の格納に必要となるバイト数を含む Long 型の値（Long）を返します。</summary>
    /// <param name="expression">任意の有効な文字列式または有効な変数名。expression が Null の場合、Null が返されます。</param>
    /// <param name="module">呼び出し元モジュール</param>
    /// <returns>Long 型の戻り値</returns>
    public static Variant Len(Variant expression, RuntimeModuleBase module)
    {
      // UserFormなどのオブジェクトが来ることがあるため、事前にデフォルトプロパティを解決する必要がある
      expression.ChangeComDefaultPropertyValue();

      // Unlike EnsureVariant, only the default property is resolved here. A ByRef wrapper is not
      // dereferenced before the type switch.
      try
      {
        VariantTypeCode typeCode = expression.GetTypeCode();
        switch (typeCode)
        {
          // 値がNullの場合はNullを返す
          case VariantTypeCode.Null:
            // Null returns Null and not 0.
            return Variant.CreateNull();

          // A user-defined type is measured by DllWrapper. The false flag is what distinguishes
          // Len from LenB, which passes true.
          case VariantTypeCode.UDT:
            // ユーザ定義型で値が保持されているのでそれを使ってデータサイズを計算する
            return Variant.CreateLong(DllWrapper.SizeOfExternalUDT(module, expression, false));

          // バイト文字列はバイト数の半分を文字数とする
          case VariantTypeCode.ByteString:
            // Byte strings report whole characters only: 5 bytes give 2.
            return Variant.CreateLong(expression.ByteStringValue().Length / 2);

          default:
            // その他の値はString型に暗黙型変換する
            return Variant.CreateLong(Microsoft.VisualBasic.Strings.Len(expression.ToString()));
        }
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>LenB 関数は、文字列を構成するバイト数を含む Long 型の値（Long）を返します。</summary>
    /// <param name="expression">任意の有効な文字列式または有効な変数名。expression が Null の場合、Null が返されます。</param>
    /// <param name="module">呼び出し元モジュール</param>
    /// <returns>Long 型の戻り値</returns>
    public static Variant LenB(Variant expression, RuntimeModuleBase module)
    {
      // UserFormなどのオブジェクトが来ることがあるため、事前にデフォルトプロパティを解決する必要がある
      expression.ChangeComDefaultPropertyValue();

      // Same switch as Len, but the results are byte counts.
      try
      {
        VariantTypeCode typeCode = expression.GetTypeCode();
        switch (typeCode)
        {
          // 値がNullの場合はNullを返す
          case VariantTypeCode.Null:
            return Variant.CreateNull();

          case VariantTypeCode.UDT:
            // ユーザ定義型で値が保持されているのでそれを使ってデータサイズを計算する
            return Variant.CreateLong(DllWrapper.SizeOfExternalUDT(module, expression, true));

          case VariantTypeCode.ByteString:
            // A byte string reports its raw byte count, odd counts included: 5 bytes give 5.
            return Variant.CreateLong(expression.ByteStringValue().Length);

          default:
            // 文字数の2倍をバイト数とする
            int length = Microsoft.VisualBasic.Strings.Len(expression.ToString());
            // Strings count two bytes per UTF-16 code unit: "abc" gives 6.
            return Variant.CreateLong(2 * length);
        }
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>LTrim 関数は、文字列の先頭のスペースを削除した文字列を返す関数</summary>
    /// <param name="str">文字列式もしくはNull</param>
    /// <returns>文字列式の先頭のスペースが削除された文字列</returns>
    public static Variant LTrim(Variant str)
    {
      // Here normalization happens before the Null test, unlike Left or Mid. A ByRef Null is
      // therefore also returned as Null.
      EnsureVariant(ref str);

      if (VariantTypeCode.Null == str.GetTypeCode())
      {
        return Variant.CreateNull();
      }
      else
      {
        // Non-Null input is trimmed by LTrimDollar and rewrapped as a String Variant.
        return Variant.CreateString(LTrimDollar(str));
      }
    }

    /// <summary>RTrim 関数は、文字列の後方のスペースを削除した文字列を返す関数</summary>
    /// <param name="str">文字列式もしくはNull</param>
    /// <returns>文字列式の後方のスペースが削除された文字列</returns>
    public static Variant RTrim(Variant str)
    {
      // Same normalization-then-Null order as LTrim.
      EnsureVariant(ref str);

      if (VariantTypeCode.Null == str.GetTypeCode())
      {
        return Variant.CreateNull();
      }
      else
      {
        return Variant.CreateString(RTrimDollar(str));
      }
    }

    /// <summary>Trim 関数は、文字列の両方向のスペースを削除した文字列を返す関数</summary>
    /// <param name="str">文字列式もしくはNull</param>
    /// <returns>文字列式の前後のスペースが削除された文字列</returns>
    public static Variant Trim(Variant str)
    {
      // Same normalization-then-Null order as LTrim.
      EnsureVariant(ref str);

      if (VariantTypeCode.Null == str.GetTypeCode())
      {
        return Variant.CreateNull();
      }
      else
      {
        return Variant.CreateString(TrimDollar(str));
      }
    }

    ///<summary> 
    /// LTrim 関数は、文字列の先頭のスペースを削除した文字列を返す関数
    /// </summary>
    /// <param name="Str">文字列式</param>
    /// <returns>文字列式の先頭のスペースが削除された文字列</returns>
    public static string LTrimDollar(Variant Str)
    {
      try
      {
        // Byte strings are decoded as UTF-16 with any odd byte dropped before the library trims
        // leading spaces.
        EnsureVariant(ref Str);
        return Microsoft.VisualBasic.Strings.LTrim(ToOmissionString(Str));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>RTrim 関数は、文字列の後方のスペースを削除した文字列を返す関数</summary>
    /// <param name="Str">文字列式</param>
    /// <returns>文字列式の後方のスペースが削除された文字列</returns>
    public static string RTrimDollar(Variant Str)
    {
      try
      {
        // The trailing-space trim is applied to the decoded string. A byte string therefore comes
        // back as an ordinary String.
        EnsureVariant(ref Str);
        return Microsoft.VisualBasic.Strings.RTrim(ToOmissionString(Str));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Trim 関数は、文字列の両方向のスペースを削除した文字列を返す関数</summary>
    /// <param name="Str">文字列式</param>
    /// <returns>文字列式の前後のスペースが削除された文字列</returns>
    public static string TrimDollar(Variant Str)
    {
      try
      {
        // Trims both ends of the decoded string. Library failures are reported as 5.
        EnsureVariant(ref Str);
        return Microsoft.VisualBasic.Strings.Trim(ToOmissionString(Str));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>指定した場所の文字列から、指定した長さをかえす</summary>
    /// <param name="Str">対象となる文字列式もしくは省略</param>
    /// <param name="Start">指定場所</param>
    /// <param name="Length">指定する数字</param>
    /// <returns>指定場所の文字列から、指定した長さの文字列を返す</returns>
    public static Variant Mid(Variant Str, int Start, Variant Length)
    {
      // Only a Null as passed short-circuits. Everything else goes to MidDollar.
      if (Str.IsNullType())
      {
        return Variant.CreateNull();
      }

      return MidDollar(Str, Start, Length);
    }

    /// <summary>指定した場所の文字列から、指定した長さをかえす</summary>
    /// <param name="Str">対象文字列</param>
    /// <param name="Start">指定場所</param>
    /// <param name="Length">取得文字数</param>
    /// <returns>指定場所の文字列から、指定した長さの文字列を返す</returns>
    public static Variant MidDollar(Variant Str, int Start, Variant Length)
    {
      // Both Str and Length are normalized, since Length may be a ByRef or a Missing Variant.
      EnsureVariant(ref Str);
      EnsureVariant(ref Length);

      try
      {
        // Byte strings are sliced by bytes after the character arguments are converted to byte
        // units.
        if (Str.GetTypeCode() == VariantTypeCode.ByteString)
        {
          // 渡された開始位置をバイト位置に変換する
          Start = 1 + (Start - 1) * 2;

          // Without a Length, the slice runs to the end of the byte string.
          if (Length.IsMissingType())
          {
            // バイト文字列からバイト文字列を切り出す
            return MidBDollar(Str, Start, Length);
          }

          // 渡された文字数をバイト数に変換する
          Variant baseLen = Variant.CreateLong(Length.ToLong() * 2);
          // バイト文字列からバイト文字列を切り出す
          return MidBDollar(Str, Start, baseLen);
        }

        // Plain strings use the library Mid with one-based character positions.
        string strVal = Str.ToString();
        string retValue;
        if (Length.IsMissingType())
        {
          // A missing Length takes everything from Start on. The library rejects a Start below 1,
          // and that becomes 5.
          retValue = Microsoft.VisualBasic.Strings.Mid(strVal, Start);
        }
        else
        {
          // The library also throws for a negative Length, which the catch turns into 5.
          retValue = Microsoft.VisualBasic.Strings.Mid(strVal, Start, Length.ToLong());
        }
        return Variant.CreateString(retValue);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>指定した場所の文字列から、指定した長さをかえす</summary>
    /// <param name="Str">文字列型もしくはバイト列型のvariant。省略不可</param>
    /// <param name="Start">数値式。省略不可。</param>
    /// <param name="Length">数値式。省略可。</param>
    /// <returns>指定場所の文字列から、指定した長さの文字列を返す</returns>
    public static Variant MidB(Variant Str, int Start, Variant Length)
    {
      // Null as passed returns Null before normalization.
      if (Str.IsNullType())
      {
        return Variant.CreateNull();
      }

      return MidBDollar(Str, Start, Length);
    }

    /// <summary>指定した場所の文字列から、指定した長さをかえす</summary>
    /// <param name="Str">文字列型もしくはバイト列型のvariant。省略不可</param>
    /// <param name="Start">数値式。省略不可。</param>
    /// <param name="Length">数値式。省略可。</param>
    /// <returns>指定場所の文字列から、指定した長さの文字列を返す</returns>
    public static Variant MidBDollar(Variant Str, int Start, Variant Length)
    {
      // The body is inside the try: runtime errors keep their number and others become 5.
      try
      {
        EnsureVariant(ref Str);
        EnsureVariant(ref Length);

        // A supplied negative Length is rejected. Missing means "to the end" and is not converted.
        if (false == Length.IsMissingType() && Length.ToLong() < 0)
        {
          // ERR_InvalidProcedureCall
          throw VBARuntimeException.CreateException(5);
        }

        // Start is not validated here. A Start below 1 gives MidBCommon a negative copy offset,
        // Array.Copy throws, and the catch reports error 5.
        byte[] resultBytes = MidBCommon(Str, Start, Length);

        // Empty results, including a Start past the end, come back as an ordinary empty String.
        if (null == resultBytes || 0 == resultBytes.Length)
        {
          return Variant.CreateString("");
        }

        // この関数の場合はバイト文字列が戻り値になる
        return Variant.CreateByteString(resultBytes);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>MidB VBA.MidB$ 文字列から指定したバイト数を取り出して返す</summary>
    /// <param name="Str">文字列型もしくはバイト列型のvariant。省略不可</param>
    /// <param name="Start">数値式。省略不可。</param>
    /// <param name="Length">数値式。省略可。(省略しない場合はバイト数)</param>
    /// <returns>切り出したバイト列</returns>
    public static byte[] MidBCommon(Variant Str, int Start, Variant Length)
    {
      // Plain strings are sliced in their UTF-16LE byte form, so an odd Start or Length can split
      // a character.
      byte[] srcBytes = ToByteString(Str);

      if (null == srcBytes)
      {
        return null;
      }

      // 1開始→0開始に変換する
      int newStart = Start - 1;

      // 切り出し可能な領域。srcBytes.Length < newStart の場合は負値になる
      int rest = srcBytes.Length - newStart;
      // A start past the last byte leaves nothing to copy. Callers turn the null result into "".
      if (rest <= 0)
      {
        return null;
      }

      // The default length is everything from the start to the end.
      int newLength = rest;  // バイト数

      if (false == Length.IsMissingType())
      {
        // The Variant length is read as a Long.
        int argLength = Length.ToLong();

        // 長さとして指定された数値が0以上かつ切り出し可能な範囲内の場合のみ採用する
        if (0 <= argLength && argLength < rest)
        {
          newLength = argLength;
        }
      }

      // The result is a fresh array of exactly newLength bytes, copied from offset newStart.
      byte[] retBytes = new byte[newLength];
      Array.Copy(srcBytes, newStart, retBytes, 0, newLength);

      return retBytes;
    }

    /// <summary>MonthName 数値を月名の文字列に変換します。</summary>
    /// <param name="Month">月を表す値</param>
    /// <param name="Abbreviate">指定した月を短縮形で表示するかどうか。</param>
    /// <returns>String型の月名文字列を返す</returns>
    public static string MonthName(int Month, bool Abbreviate)
    {
      // Both bounds are checked before any date is built. Months outside 1 to 12 raise error 5.
      if (Month < 1)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      if (12 < Month)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }

      try
      {
        // Only the month of this fixed date matters. The "MMM" and "MMMM" patterns ignore the
        // other fields.
        System.DateTime dtValue = new System.DateTime(2000, Month, 1, 1, 1, 0);
        string dateTimeFormat = Abbreviate ? "MMM" : "MMMM";
        // 実行者のシステムの言語（日本語や英語）を文字列変換するときに使う
        System.Globalization.CultureInfo formatProvider = System.Threading.Thread.CurrentThread.CurrentCulture;
        // The month name comes from the current thread culture, so the text depends on the user's
        // language settings.
        return dtValue.ToString(dateTimeFormat, formatProvider);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }
        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Replace 関数は、文字列中で別の文字列が指定された回数だけ出現する部分を検出し、別の文字列で置き換えた値（文字列）を返します。</summary>
    /// <param name="Expression">対象文字列</param>
    /// <param name="Find">検索する文字列</param>
    /// <param name="Replace">置き換えたい文字列</param>
    /// <param name="Start">対象文字列の何文字目から置き換えるか</param>
    /// <param name="Count">置き換えたい数</param>
    /// <param name="Compare">文字列比較方法定数</param>
    /// <returns>String型の置換処理済み文字列</returns>
    public static string Replace(Variant Expression, Variant Find, Variant Replace, int Start, int Count, int Compare)
    {
      // All three string arguments are normalized, then decoded with the byte-string-aware rule.
      EnsureVariant(ref Expression);
      EnsureVariant(ref Find);
      EnsureVariant(ref Replace);

      string expression = ToOmissionString(Expression);
      string find = ToOmissionString(Find);
      string replace = ToOmissionString(Replace);
      // This runs outside the try, so an invalid Compare raises error 5 directly.
      Microsoft.VisualBasic.CompareMethod compare = ToCompMethod(Compare);

      try
      {
        // The library returns only the part of Expression from Start onward, with at most Count
        // replacements (-1 means all). For example, Replace("abcabc", "a", "x", 3) gives "cxbc".
        string value = Microsoft.VisualBasic.Strings.Replace(expression, find, replace, Start, Count, compare);
        // The library can return null, and that is passed back as an empty string.
        if (value != null)
        {
          return value;
        }
        return "";
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }
        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>Right 関数 String の右側から指定した文字数を含む文字列が生成されます。</summary>
    /// <param name="Expression">文字列表現</param>
    /// <param name="Length">文字数</param>
    /// <returns>String型の戻り値</returns>
    public static Variant Right(Variant Expression, int Length)
    {
      // Null as passed returns Null before normalization.
      if (Expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      return RightDollar(Expression, Length);
    }

    /// <summary>Right 関数 String の右側から指定した文字数を含む文字列が生成されます。</summary>
    /// <param name="Expression">文字列表現</param>
    /// <param name="Length">文字数</param>
    /// <returns>String型の戻り値</returns>
    public static Variant RightDollar(Variant Expression, int Length)
    {
      try
      {
        // Normalized so the byte-string test below sees the real value.
        EnsureVariant(ref Expression);

        // バイト文字列の場合はRightB相当の処理を行う
        if (Expression.GetTypeCode() == VariantTypeCode.ByteString)
        {
          // A byte string is cut from the right by bytes, two per character. Length 2 on a 6-byte
          // value gives its last 4 bytes.
          return RightBDollar(Expression, Length * 2);
        }
        // A negative Length makes the library throw, which becomes 5. A Length past the end gives
        // the whole string.
        return Variant.CreateString(Microsoft.VisualBasic.Strings.Right(Expression.ToString(), Length));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }
        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.RightB 文字列から指定した数のバイトを抜き出した文字列を返す関数</summary>
    /// <param name="Expression">文字列式もしくは省略</param>
    /// <param name="Length">抜き出すバイト数</param>
    /// <returns>文字列式から右から指定のバイト数を抜き出した文字列</returns>
    public static Variant RightB(Variant Expression, int Length)
    {
      // Null as passed returns Null. Other values go to RightBDollar.
      if (Expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      return RightBDollar(Expression, Length);
    }

    /// <summary>VBA.RightB$ 文字列から指定した数のバイトを抜き出した文字列を返す関数</summary>
    /// <param name="Expression">文字列式もしくは省略</param>
    /// <param name="Length">抜き出すバイト数</param>
    /// <returns>文字列式から右から指定のバイト数を抜き出した文字列</returns>
    public static Variant RightBDollar(Variant Expression, int Length)
    {
      try
      {
        // RightBCommon normalizes and converts the argument to bytes.
        byte[] resultByteBuf = RightBCommon(Expression, Length);

        // An empty result comes back as an ordinary empty String, not an empty byte string.
        if (null == resultByteBuf || 0 == resultByteBuf.Length)
        {
          return Variant.CreateString("");
        }

        // この関数の場合はバイト文字列が戻り値になる
        return Variant.CreateByteString(resultByteBuf);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.RightB$, VBA.Right$ 文字列から指定したバイトをバイト配列で返す関数</summary>
    /// <param name="Expression">文字列式もしくは省略</param>
    /// <param name="Length">抜き出すバイト数</param>
    /// <returns>文字列式から右から指定のバイト数を抜き出したバイト配列</returns>
    private static byte[] RightBCommon(Variant Expression, int Length)
    {
      // Normalizing here covers every caller, since both RightB paths reach this method.
      EnsureVariant(ref Expression);

      // 文字列式をバイト配列として処理する
      byte[] srcBuf = ToByteString(Expression);

      // A null byte buffer is passed back as null, and the caller maps it to "".
      if (null == srcBuf)
      {
        return null;
      }

      // This test runs before the negative check. A Length at or above the byte count returns the
      // whole buffer, including an empty buffer with Length 0.
      if (srcBuf.Length <= Length)
      {
        // 右から数える文字数が文字列のバイト配列長より大きいか等しい場合は文字列のバイト配列全てを返す
        return srcBuf;
      }

      // A negative Length that is smaller than the byte count raises error 5. Length 0 gives the
      // empty result.
      if (Length < 0)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      else if (0 == Length)
      {
        return null;
      }

      // 右から数える文字数が文字列のバイト配列長より小さいければ指定長の文字列のバイト配列だけ返す
      int startIdx = srcBuf.Length - Length;

      // Copies the last Length bytes: "ABC" (6 bytes) with Length 3 starts at offset 3 and gives
      // 00 43 00.
      byte[] retBuf = new byte[Length];
      System.Array.Copy(srcBuf, startIdx, retBuf, 0, Length);

      return retBuf;
    }

    /// <summary>Space 関数は、指定した数のスペースを含む文字列を返します。</summary>
    /// <param name="Number">必須。Variant (Long) 
    /// 存在するスペース数。</param>
    /// <returns>Variant型の戻り値</returns>
    public static Variant Space(int Number)
    {
      // Wraps SpaceDollar's result as a String Variant.
      return Variant.CreateString(SpaceDollar(Number));
    }

    /// <summary>Space 関数は、指定した数のスペースを含む文字列を返します。</summary>
    /// <param name="Number">必須。Variant (Long) 
    /// 存在するスペース数。</param>
    /// <returns>String型の戻り値</returns>
    public static string SpaceDollar(int Number)
    {
      try
      {
        // The library throws for a negative count, and the catch reports it as error 5.
        return Microsoft.VisualBasic.Strings.Space(Number);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.Split 部分文字列を含む 1 次元配列を戻します。</summary>
    /// <param name="Expression">必須。 文字列式。 分割する文字列を含みます。 式が長さ 0 の文字列 ("") の場合は、要素を 1 つも格納できない空の配列が返されます。</param>
    /// <param name="Delimiter">省略可能。 文字列式。 要素間の区切り文字として使用される文字列。</param>
    /// <param name="limit">省略可能。 数値。 返される配列の要素数。 -1 の場合は、すべての部分文字列が返されます。</param>
    /// <param name="compare">省略可能。 数値。 部分文字列を判定するときに使われる比較方法を示す数値。</param>
    /// <returns>戻り値  区切り文字で区切られた式の 1 次元配列。</returns>
    public static Variant Split(Variant Expression, Variant Delimiter, int limit, int compare)
    {
      // Both arguments are normalized before conversion.
      EnsureVariant(ref Expression);
      EnsureVariant(ref Delimiter);

      string expression = ToOmissionString(Expression);
      // A missing delimiter defaults to a single space.
      string delimiter = Delimiter.IsMissingType() ? " " : ToOmissionString(Delimiter);

      // This runs outside the try, so an invalid compare raises error 5 even when the expression
      // is empty.
      Microsoft.VisualBasic.CompareMethod method = ToCompMethod(compare);

      // MS-VBAと挙動を合わせるためにこの強制ブロックが必要（CommonFunctionW1.xlsm参照）
      if (null == expression || 0 == expression.Length)
      {
        // An empty expression returns an empty String array instead of a one-element array holding
        // "".
        return Strings.StringArrayToVariant(null);
      }

      // MS-VBAと挙動を合わせるためにこの強制ブロックが必要（CommonFunctionW1.xlsm参照）
      if (0 == limit)
      {
        // A limit of 0 also returns an empty String array.
        return Strings.StringArrayToVariant(null);
      }

      try
      {
        // The library returns the pieces, and limit caps their number: Split("a,b,c", ",", 2)
        // gives {"a", "b,c"}, and -1 returns every piece.
        return Strings.StringArrayToVariant(Microsoft.VisualBasic.Strings.Split(expression, delimiter, limit, method));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>byte配列を16進数の文字列に変換する。</summary>
    /// <returns>変換文字列</returns>
    private static string Dump(byte[] bytes, int comlen)
    {
      // Builds a lowercase hex string whose ordinal order follows the byte order used by StrComp.
      // Each byte always takes exactly two hex digits, so the strings compare digit by digit.
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      // Each whole pair in the first comlen bytes is one UTF-16LE code unit. It is written high
      // byte first: {0x41, 0x00} becomes "0041", so comparison follows the code unit's numeric
      // value.
      for (int i = 0, end = comlen / 2; i < end; ++i)
      {
        byte lower = bytes[2 * i];
        byte upper = bytes[2 * i + 1];
        string hexU = string.Format("{0:x2}", upper);
        builder.Append(hexU);
        string hexL = string.Format("{0:x2}", lower);
        builder.Append(hexL);
      }
      // An odd comlen leaves one unpaired byte inside the compared length. It is written on its
      // own as two digits.
      if (1 == comlen % 2)
      {
        string hex = string.Format("{0:x2}", bytes[comlen - 1]);
        builder.Append(hex);
      }

      // Bytes beyond comlen are appended in storage order. The longer input therefore yields a
      // longer string with the same compared prefix.
      if (comlen < bytes.Length)
      {
        for (int i = comlen; i < bytes.Length; ++i)
        {
          string hex = string.Format("{0:x2}", bytes[i]);
          builder.Append(hex);
        }
      }

      return builder.ToString();
    }

    /// <summary>StrComp VBA.StrComp 2 つの文字列比較の結果 を返します。</summary>
    /// <param name="Str1">比較対象の文字列１</param>
    /// <param name="Str2">比較対象の文字列２</param>
    /// <param name="Compare">VbCompareMethod列挙型の値</param>
    /// <returns>返り値 Variant型の比較結果</returns>
    public static Variant StrComp(Variant Str1, Variant Str2, int Compare)
    {
      // Both arguments are normalized before the Null tests, so a ByRef Null also returns Null.
      EnsureVariant(ref Str1);
      EnsureVariant(ref Str2);

      if (Str1.IsNullType())
      {
        return Variant.CreateNull();
      }

      if (Str2.IsNullType())
      {
        return Variant.CreateNull();
      }

      try
      {
        // An invalid Compare raises error 5, and the catch rethrows it unchanged.
        Microsoft.VisualBasic.CompareMethod method = ToCompMethod(Compare);

        int retVal;
        // Text compare decodes byte strings as UTF-16, dropping any odd byte, and compares
        // characters case-insensitively.
        if (Microsoft.VisualBasic.CompareMethod.Text == method)
        {
          // テキスト比較のパターン
          string str1 = ToOmissionString(Str1);
          string str2 = ToOmissionString(Str2);
          retVal = Microsoft.VisualBasic.Strings.StrComp(str1, str2, method);
        }
        else
        {
          // バイナリ比較のパターン
          if (Str1.GetTypeCode() != VariantTypeCode.ByteString &&
              Str2.GetTypeCode() != VariantTypeCode.ByteString)
          {
            // 文字列型のパターン
            string str1 = Str1.ToString();
            // With no byte string involved, the binary comparison runs on the two string forms.
            string str2 = Str2.ToString();

            retVal = Microsoft.VisualBasic.Strings.StrComp(str1, str2, method);
          }
          else
          {
            // 比較対象がバイト文字列を含む場合はバイト配列に変換する
            byte[] bufStr1 = ToByteString(Str1);
            // If either side is a byte string, both sides are compared as bytes. Plain strings
            // contribute their UTF-16LE bytes.
            byte[] bufStr2 = ToByteString(Str2);

            // 長さの短い方に合わせる
            int comlen =
              (bufStr1.Length < bufStr2.Length) ?
              bufStr1.Length : bufStr2.Length;

            // 短い方に合わせた長さでバイト列を文字列にして比較する
            string cmp1 = Dump(bufStr1, comlen);
            // Both sides are dumped with the shorter length. For example, "A" (41 00) against the
            // byte string {0x41} gives "4100" against "41", so StrComp returns 1.
            string cmp2 = Dump(bufStr2, comlen);

            // Binary StrComp on the hex strings yields -1, 0 or 1, which is returned as a Long.
            retVal = Microsoft.VisualBasic.Strings.StrComp(cmp1, cmp2, method);
          }
        }

        return Variant.CreateLong(retVal);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>VBA.StrConv 文字列を変換して戻す</summary>
    /// <param name="Str">変換対象の文字列</param>
    /// <param name="Conversion">変換方法</param>
    /// <param name="LocaleID">ロケールID</param>
    /// <returns>返り値　Variant型の文字列の値</returns>
    public static Variant StrConv(Variant Str, int Conversion, int LocaleID)
    {
      // Normalized before the Null test, which is inside the try.
      EnsureVariant(ref Str);

      // The integer is cast to the library enum without validation. Values the library does not
      // accept fail in its StrConv and become error 5.
      Microsoft.VisualBasic.VbStrConv conv = (Microsoft.VisualBasic.VbStrConv)Conversion;

      try
      {
        if (Str.IsNullType())
        {
          return Variant.CreateNull();
        }

        // This compares against the runtime's own VbStrConv values, so vbUnicode and vbFromUnicode
        // are handled here and never reach the library call.
        if ((int)VbStrConv.vbUnicode == Conversion)
        {
          // バイト値を含む配列（例：ファイルを配列に読み込んだ結果の配列）等が来る可能性あり。
          byte[] byteBuffer;
          // A Byte array Variant is flattened to a byte buffer first. Any other value uses its
          // byte-string form.
          if (VariantTypeCode.Array == Str.GetTypeCode() && Str.IsByteArrayType())
          {
            byteBuffer = Variant.ToStringFromByteVariantArray(Str.ArrayValue());
          }
          else
          {
            byteBuffer = ToByteString(Str);
          }

          // vbUnicode decodes the bytes as Shift-JIS into an ordinary String.
          return Variant.CreateString(System.Text.Encoding.GetEncoding(Strings.CP_SJIS)
            .GetString(byteBuffer));
        }
        else if ((int)VbStrConv.vbFromUnicode == Conversion)
        {
          // バイト文字列をSJISのバイト文字列に変換
          if (Str.GetTypeCode() == VariantTypeCode.ByteString)
          {
            byte[] src = Str.ByteStringValue();
            // The byte string is first decoded as UTF-16 over an even byte count, so 5 bytes use
            // 4. It is then re-encoded as Shift-JIS.
            string R = System.Text.Encoding.GetEncoding(CP_UNICODE).GetString(src, 0, 2 * (src.Length / 2));
            // Shift-JIS output is one byte for ASCII and two for most Japanese characters, so the
            // result length is in Shift-JIS bytes.
            byte[] dest = System.Text.Encoding.GetEncoding(CP_SJIS).GetBytes(R);

            return Variant.CreateByteString(dest);
          }
          else
          {
            // 文字列をSJISのバイト文字列に変換
            byte[] dest = System.Text.Encoding.GetEncoding(CP_SJIS).GetBytes(Str.ToString());

            // A plain string is encoded straight to Shift-JIS bytes, and the result is a byte
            // string.
            return Variant.CreateByteString(dest);
          }
        }

        string srcStr;
        // For the other conversions, a plain string is used as it is. Only byte strings go through
        // the filtering below.
        if (Str.GetTypeCode() != VariantTypeCode.ByteString)
        {
          srcStr = Str.ToString();
        }
        else
        {
          byte[] src = Str.ByteStringValue();
          System.Text.StringBuilder builder = new System.Text.StringBuilder();

          // SJISに紐づかないUNICODE文字を排除してStrConvを実行する必要がある。
          System.Text.Encoding EncobjectForSJIS = System.Text.Encoding.GetEncoding(
            CP_SJIS,
            new System.Text.EncoderExceptionFallback(),
            new System.Text.DecoderReplacementFallback()
            );

          // This encoder throws instead of substituting, so each character can be tested for a
          // Shift-JIS mapping.
          System.Text.Encoding EncobjectForWidechar = System.Text.Encoding.GetEncoding(CP_UNICODE);
          // Decodes only whole UTF-16 code units: 5 bytes give 2 characters.
          int EncodeLimit = src.Length / 2;
          string S = EncobjectForWidechar.GetString(src, 0, EncodeLimit * 2);

          for (int i = 0; i < S.Length; i++)
          {
            try
            {
              // Each code unit is tested alone. A surrogate pair is split into two lone halves
              // that cannot be encoded, so it becomes "??".
              string value = S.Substring(i, 1);

              // SJISに紐づけられない文字の場合は例外が発生する
              // 正常系の場合はそのまま扱う
              EncobjectForSJIS.GetBytes(value);
              // A mappable character is kept unchanged. The encoded bytes are used only as a test.
              builder.Append(value);
            }
            catch (System.Text.EncoderFallbackException)
            {
              // SJIS未割り当てのUNICODEは?にして処理を進める。
              builder.Append('?');
            }
          }

          // The filtered text, with every unmappable unit replaced by '?', is what the library
          // converts.
          srcStr = builder.ToString();
        }

        // The library applies the conversion, such as case or width changes, using the caller's
        // LocaleID.
        return Variant.CreateString(Microsoft.VisualBasic.Strings.StrConv(srcStr, conv, LocaleID));
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>String 指定した文字数を含む文字列を返す関数
    /// 指定した文字を繰り返した文字列を返す 
    /// </summary>
    /// <param name="Number">繰り返したい回数</param>
    /// <param name="Character">文字コードまたはそれらのコードで表される文字列</param>
    /// <returns>Number回Characterで指定した文字を繰り返したString型の戻り値 (Number =0) のときブランク文字列</returns>
    public static Variant String(int Number, Variant Character)
    {
      // Only Character is tested for Null. A Null as passed returns Null before Number is checked.
      if (Character.IsNullType())
      {
        return Variant.CreateNull();
      }

      // Wraps StringDollar's result in a String Variant.
      return Variant.CreateString(StringDollar(Number, Character));
    }

    /// <summary>String 指定した文字数を含む文字列を返す関数
    /// 指定した文字を繰り返した文字列を返す 
    /// </summary>
    /// <param name="Number">繰り返したい回数</param>
    /// <param name="Character">文字コードまたはそれらのコードで表される文字列</param>
    /// <returns>Number回Characterで指定した文字を繰り返したString型の戻り値 (Number =0) のときブランク文字列</returns>
    public static string StringDollar(int Number, Variant Character)
    {
      // Normalized so the type switch below sees the real value.
      EnsureVariant(ref Character);

      char ch;
      if (VariantTypeCode.ByteString == Character.GetTypeCode())
      {
        byte[] value = Character.ByteStringValue();
        // A byte string needs two bytes to form a character. Shorter ones raise error 5.
        if (value.Length < 2)
        {
          // 文字列１文字以上ないと、ERR_ProcedureCall
          throw VBARuntimeException.CreateException(5);
        }
        // The first two bytes are read as one little-endian code unit: {0x41, 0x00} gives 'A'. Any
        // further bytes are ignored.
        ch = (char)(value[1] * 256 + value[0]);
      }
      else if (VariantTypeCode.String == Character.GetTypeCode())
      {
        // 文字列である場合、文字列が空文字列かどうか調査
        if (Character.ToString().Length == 0)
        {
          // Err_InvalidProcedureCall
          VBARuntimeException.ThrowException(5);
        }
        // cmpat-01api-test.docx 中段
        ch = Character.ToString().ToCharArray(0, 1)[0];
      }
      else
      {
        // Any other type is treated as a character code.
        int value = Character.ToLong();
        // Codes outside the 16-bit signed range raise overflow (6).
        if (32767 < value || value < -32768)
        {
          // ERR_Overflow
          VBARuntimeException.ThrowException(6);
        }
        // Splits the code into high and low bytes: 0x82A0 gives hi 0x82 and lo 0xA0.
        byte hi = (byte)((value & 0xFF00) >> 8);
        byte lo = (byte)(value & 0x00FF);

        byte[] buf = new byte[2];
        // A code with a high byte is decoded as a double-byte Shift-JIS sequence, lead byte first.
        // A code below 256 is decoded as one byte followed by a zero byte, so 65 gives 'A'.
        if (hi != 0)
        {
          buf[0] = hi;
          buf[1] = lo;
        }
        else
        {
          buf[0] = lo;
          buf[1] = 0x00;
        }

        // Only the first decoded char is used, so the zero padding byte does not reach the result.
        ch = System.Text.Encoding.GetEncoding(Strings.CP_SJIS).GetString(buf).ToCharArray(0, 1)[0];
      }

      // Number is validated after Character, so an invalid character raises its error even when
      // Number is also invalid.
      if (Number < 0)
      {
        // 負値の文字数を渡した場合ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }

      if (Number == 0)
      {
        // cmpat-01api-test.docx 中段
        return "";
      }

      // Repeats the chosen char Number times: Number 3 with "xyz" gives "xxx".
      return new string(ch, Number);
    }

    /// <summary>文字列を逆にして返す VBA.StrReverse関数</summary>
    /// <param name="Expression">文字列式、省略不可</param>
    /// <returns>String型</returns>
    /// <exception cref="VBARuntimeException">
    /// ERR_InvalidProcedureCall(5)：演算に失敗した場合に発生。
    /// </exception>
    public static string StrReverse(Variant Expression)
    {
      // The whole body is inside the try: runtime errors keep their number and others become 5.
      try
      {
        EnsureVariant(ref Expression);

        // Byte strings are decoded as UTF-16 first, so the reversal is by code unit and not by
        // byte.
        string value = ToOmissionString(Expression);

        return Microsoft.VisualBasic.Strings.StrReverse(value);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>UCase 関数は、文字列から小文字をすべて大文字に置き換えた値を返します。</summary>
    /// <param name="expression">文字列、もしくはNull</param>
    /// <returns>String型</returns>
    public static Variant UCase(Variant expression)
    {
      // Tests Null as passed. ByRef resolution happens in UCaseDollar.
      if (expression.IsNullType())
      {
        return Variant.CreateNull();
      }

      // Non-Null results are wrapped as a String Variant.
      return Variant.CreateString(UCaseDollar(expression));
    }

    /// <summary>UCase 関数は、文字列から小文字をすべて大文字に置き換えた値を返します。</summary>
    /// <param name="Expression">文字列の値、もしくは文字列変数。</param>
    /// <returns>引数として指定した文字列の小文字がすべて大文字に変換される</returns>
    public static string UCaseDollar(Variant Expression)
    {
      // Normalized before conversion, so ByRef values and default properties are read by their
      // actual content.
      EnsureVariant(ref Expression);

      try
      {
        // Byte strings lose any odd trailing byte before the library maps them to uppercase.
        string value = ToOmissionString(Expression);

        return Microsoft.VisualBasic.Strings.UCase(value);
      }
      catch (Exception ex)
      {
        if (ex is VBARuntimeException)
        {
          throw;
        }

        // ERR_InvalidProcedure_Call
        throw VBARuntimeException.CreateException(5);
      }
    }

    /// <summary>WeekdayName 数値を曜日名の文字列に変換します。</summary>
    /// <param name="Weekday">曜日を表す数値</param>
    /// <param name="Abbreviate">曜日名を省略形で表示するかどうか</param>
    /// <param name="VbDayOfWeek">週の最初の日を示す定数</param>
    /// <returns>String型の曜日文字列</returns>
    public static string WeekdayName(int Weekday, bool Abbreviate, int VbDayOfWeek)
    {
      // Weekday must be 1 to 7 and VbDayOfWeek 0 to 7. Each bound is checked separately and raises
      // error 5.
      if (Weekday < 1)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      if (7 < Weekday)
      {
        //ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      if (VbDayOfWeek < 0)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }
      if (7 < VbDayOfWeek)
      {
        // ERR_InvalidProcedureCall
        VBARuntimeException.ThrowException(5);
      }

      // A first-day value of 0 leaves Weekday as is. Otherwise the day is shifted so that Weekday
      // 1 means the chosen first day: with VbDayOfWeek 2, Weekday 1 becomes 2 and names Monday.
      if (0 < VbDayOfWeek)
      {
        Weekday = Weekday + (VbDayOfWeek - 1);
      }

      // In the fixed year and month used here, day 1 falls on a Sunday, so day n names the nth
      // weekday counting from Sunday. The largest shifted value, 7 + 6 = 13, is still a valid day
      // of the month.
      System.DateTime dtValue = new System.DateTime(2013, 12, Weekday, 1, 1, 0);
      string dateTimeFormat = Abbreviate ? "ddd" : "dddd";
      // 実行者のシステムの言語（日本語や英語）を文字列変換するときに使う
      System.Globalization.CultureInfo formatProvider = System.Threading.Thread.CurrentThread.CurrentCulture;
      // The name is formatted with the current thread culture, using "ddd" for the short form.
      return dtValue.ToString(dateTimeFormat, formatProvider);
    }

    /// <summary>StrPtr 文字列変数へのポインタ値を返します</summary>
    /// <param name="str">文字列もしくはバイト配列</param>
    /// <param name="module">呼び出し元モジュール</param>
    /// <returns>返り値 Long型</returns>
    public static Variant StrPtr(Variant str, RuntimeModuleBase module)
    {
      // tmp keeps the argument as passed, possibly a ByRef wrapper. It is what gets registered,
      // while the normalized copy is used only for the type check.
      Variant tmp = str;
      EnsureVariant(ref str);

      switch (str.GetTypeCode())
      {
        // Only Byte arrays, strings and byte strings are accepted. Every other type raises type
        // mismatch (13).
        case VariantTypeCode.Array:
          // An array must be declared Byte. Arrays of any other element type raise 13.
          if (str.ArrayValue().DeclaredTypeCode != VariantTypeCode.Byte)
          {
            VBARuntimeException.ThrowException(13);
          }
          break;
        case VariantTypeCode.String:
          break;
        case VariantTypeCode.ByteString:
          break;
        default:
          VBARuntimeException.ThrowException(13);
          break;
      }

      // The value is registered with the calling module's project. What AddStrPtr returns becomes
      // the address Variant.
      return Variant.CreateStrPtrAddress(module.GetProject().AddStrPtr(ref tmp));
    }

    /// <summary>VarPtr Variant変数の変数値へのポインタを返します。</summary>
    /// <param name="str">バイト型の配列。それ以外の場合は ERR_TypeMismatch</param>
    /// <param name="module">呼び出し元モジュール</param>
    /// <returns>返り値 Long型</returns>
    public static Variant VarPtr(Variant str, RuntimeModuleBase module)
    {
      // As in StrPtr, the argument as passed, not the normalized copy, is what gets registered.
      Variant tmp = str;
      EnsureVariant(ref str);

      // Only arrays are accepted. A scalar raises type mismatch (13).
      if (str.GetTypeCode() != VariantTypeCode.Array)
      {
        // ERR_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }
      // The array must be declared Byte. Other element types raise 13.
      if (str.GetArray().DeclaredTypeCode != VariantTypeCode.Byte)
      {
        // ERR_TypeMismatch
        throw VBARuntimeException.CreateException(13);
      }

      // Registers the argument with the calling module's project and returns the address Variant
      // built from AddVarPtr's result.
      return Variant.CreateVarPtrAddress(module.GetProject().AddVarPtr(ref tmp));
    }
  }
}
