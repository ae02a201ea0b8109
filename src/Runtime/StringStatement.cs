/*
 * Implements the VBA statements that write into an existing string or record variable: Mid and
 * MidB overwrite part of a string in place, and LSet and RSet fit text into a variable's current
 * length or copy one user-defined type into another. Each method reads the current value out of
 * the Variant, builds the new value, and writes it back through SetValue or DllWrapper.ToVariant,
 * so the caller's Variant is always changed in place. Mid and MidB pass straight through to their
 * $ forms.
 */
using System;
using System.Linq;
using System.Text;
using VBARuntime.Model;

namespace VBARuntime.Runtime
{
    public class StringStatement
    {
        /// <summary>
        /// Mid文
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="expr"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public static void Mid(Variant variable, string expr, int start, Variant length)
        {
            Mid_Dollar(variable, expr, start, length);
        }

        /// <summary>
        /// MidB文
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="expr"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        public static void MidB(Variant variable, string expr, int start, Variant length)
        {
            MidB_Dollar(variable, expr, start, length);
        }


        /// <summary>
        /// Mid$文
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="expr"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <example>
        /// newExpr = "MNO"
        /// oldExpr = "abcdefgh"
        /// ' オーバーフロー エラーは発生しません。
        /// Mid(oldExpr, 2, 100) = newExpr
        /// // oldExpr の値は "aMNOefgh"
        /// </example>
        public static void Mid_Dollar(Variant variable, string expr, int start, Variant length)
        {
            // A null replacement becomes empty, so it copies zero characters and the text stays
            // the same.
            if(expr == null)
            {
                expr = string.Empty;
            }
            var old = variable.ToString();
            // Start is 1-based and must fall inside the current text, so an empty string always
            // raises error 5. A Length is only checked when one is given.
            if (start <= 0 || old.Length < start || (!length.IsMissingType() && length.ToLong() < 0))
            {
                //エラー「Run-time error '5': Invalid procedure call or argument」の発生
                throw VBARuntimeException.CreateException(5);
            }
            // Copies only the first start-1 characters, the part to the left of the replaced span.
            StringBuilder sb = new StringBuilder(old, 0, start - 1, old.Length);
            int exprLength = expr.Length;
            // The number of characters replaced is the smallest of the expr length, the given
            // Length and the characters left from start. The string therefore never grows. For
            // "abcdefgh", start 2, Length 100 and "MNO", this gives min(3, 100, 7) = 3.
            if (!length.IsMissingType() && exprLength > length.ToLong())
            {
                exprLength = length.ToLong();
            }
            if (exprLength > old.Length - (start - 1))
            {
                exprLength = old.Length - (start - 1);
            }
            var newExpr = expr.Substring(0, exprLength);
            sb.Append(newExpr);
            // Adds the unchanged tail after the replaced span. In the example that is
            // Substring(4), "efgh", which gives "aMNOefgh".
            sb.Append(old.Substring(start - 1 + exprLength));
            variable.SetValue(Variant.CreateString(sb.ToString()));
        }

        /// <summary>
        /// MidB$文
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="expr"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <example>
        /// newExpr = "MNO"
        /// oldExpr = "abcdefgh"
        /// ' オーバーフロー エラーは発生しません。
        /// MidB(oldExpr, 2, 100) = newExpr
        /// // oldExpr の値は "aMNOefgh"
        /// </example>
        public static void MidB_Dollar(Variant variable, string expr, int start, Variant length)
        {
            var bLen = StandardFunction.Strings.LenB(variable, null);
            // Uses the same rules as Mid, but start and the bounds are counted in bytes as LenB
            // measures them, not in characters.
            if (start <= 0 || bLen.ToLong() < start || (!length.IsMissingType() && length.ToLong() < 0))
            {
                //エラー「Run-time error '5': Invalid procedure call or argument」の発生
                throw VBARuntimeException.CreateException(5);
            }
            byte[] oldBytes = StandardFunction.Strings.MidBCommon(variable, 1, bLen);
            var exprLen = StandardFunction.Strings.LenB(Variant.CreateString(expr), null).ToLong();
            if (!length.IsMissingType() && exprLen > length.ToLong())
            {
                exprLen = length.ToLong();
            }
            // Clips the copied bytes to those left from start. For a 16-byte value, start 15 and a
            // 6-byte expr with no Length, this keeps 16 - 14 = 2 bytes.
            if (exprLen > bLen.ToLong() - (start - 1))
            {
                exprLen = bLen.ToLong() - (start - 1);
            }
            var newExprBytes = StandardFunction.Strings.MidBCommon(Variant.CreateString(expr), 1, Variant.CreateLong(exprLen));


            // Overwrites bytes start-1 through start-1+exprLen-1 in the old byte array. The byte
            // count stays the same before the bytes are turned back into a string.
            for (int i = start - 1; i < start + exprLen - 1; i++)
            {
                oldBytes[i] = newExprBytes[i - (start - 1)];
            }
            variable.SetValue(Variant.CreateString(Variant.CreateByteString(oldBytes).ToString()));
        }

        /// <summary>
        /// LSet文
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="expr"></param>
        /// <param name="module"></param>
        public static void LSet(Variant variable, Variant expr, RuntimeModuleBase module)
        {
            // Both arguments must hold user-defined types. Fields are paired by their index in the
            // GetFields arrays, not by name, and any extra fields on the longer side are ignored.
            var exprUdt = expr.GetUDT();
            var variableUdt = variable.GetUDT();


            // 2番目の引数のユーザー定義型変数から、最初の引数のユーザー定義型変数にデータをコピー
            var exprFields = exprUdt.GetType().GetFields();
            var variableFields = variableUdt.GetType().GetFields();
            var loopCount = System.Math.Min(exprFields.Length, variableFields.Length);

            for (int fieldsCount = 0; fieldsCount < loopCount; fieldsCount++)
            {
                var exprFieldValue = exprFields[fieldsCount].GetValue(exprUdt);
                variableFields[fieldsCount].SetValue(variableUdt, exprFieldValue);
            }
            // Writes the changed record object back into the caller's Variant.
            DllWrapper.ToVariant(module, variableUdt, ref variable);
        }

        public static void LSet(Variant variable, string expr)
        {
            // The target keeps its current length. LSet pads expr with spaces on the right or cuts
            // it to that length, so "xy" into "abcde" gives "xy   ".
            var varExprLen = Microsoft.VisualBasic.Strings.Len(variable.ToString());
            variable.SetValue(Variant.CreateString(Microsoft.VisualBasic.Strings.LSet(expr, varExprLen)));
        }

        public static void RSet(Variant variable, string expr)
        {
            var varExprLen = Microsoft.VisualBasic.Strings.Len(variable.ToString());
            string result = "";
            // A zero-length target stays empty. Otherwise expr is right-aligned, so "xy" into
            // "abcde" gives "   xy".
            if (varExprLen > 0)
            {
                result = Microsoft.VisualBasic.Strings.RSet(expr, varExprLen);
            }
            variable.SetValue(Variant.CreateString(result));
        }
    }
}
