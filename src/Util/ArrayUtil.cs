/*
 * Builds, resizes and walks VBA-style arrays whose dimensions can start at any lower bound, and
 * converts Variant arrays to plain .NET arrays. ReDim turns lower and upper bounds into lengths
 * and creates a new VBAArray. ReDimPreserve enforces VBA's rule that only the upper bound of the
 * last dimension may change, then copies the old contents into the new array, either in one call
 * or by a recursive walk. EraseFixSizeArray uses the same recursive walk over every element, with
 * one reused index buffer, to pass each element to a caller-supplied eraser. The four empty-array
 * getters each return one static instance.
 */
using System;
using VBARuntime.Model;
using VBARuntime.Runtime;
using Microsoft.VisualBasic.CompilerServices;

namespace VBARuntime.Util {
    /// <summary>
    /// 配列ユーティリティメソッド
    /// </summary>
    public class ArrayUtil {

        #region フィールド
        /// <summary>
        /// 新しく作られたfixedLengthArray用サイズ0配列
        /// </summary>
        private static int[] g_int_empty_array = new int[0];
        /// <summary>
        /// 新しく呼出時に空のbool[]を生成
        /// </summary>
        private static bool[] g_bool_empty_array = new bool[0];
        /// <summary>
        /// 新しく呼出時に空のstring[]を生成
        /// </summary>
        private static string[] g_string_empty_array = new string[0];
        /// <summary>
        /// 新しく呼出時に空のVariant[]を生成
        /// </summary>
        private static Variant[] g_variant_empty_array = new Variant[0];
        #endregion フィールド

        #region 配列の再定義処理用

        /// <summary>
        /// 配列を再宣言する
        /// </summary>
        /// <param name="elementRuntimeType">要素の実行時型情報</param>
        /// <param name="arrayLowerBounds">配列の下限値</param>
        /// <param name="arrayUpperBounds">配列の上限値</param>
        /// <returns>再宣言された配列</returns>
        internal static VBAArray ReDim(Type elementRuntimeType, int[] arrayLowerBounds, int[] arrayUpperBounds) {

            // Discards any existing contents: the result is always a freshly created array built
            // by ReDimSub.
            return ReDimSub(elementRuntimeType, arrayLowerBounds, arrayUpperBounds);
        }

        /// <summary>
        /// 配列を再宣言する
        /// </summary>
        /// <param name="elementRuntimeType">要素の実行時型情報</param>
        /// <param name="arrayLowerBounds">配列の下限値</param>
        /// <param name="arrayUpperBounds">配列の上限値</param>
        /// <returns>再宣言された配列</returns>
        private static VBAArray ReDimSub(Type elementRuntimeType, int[] arrayLowerBounds, int[] arrayUpperBounds) {

            // The clone only supplies an array of the right length, and every entry is overwritten
            // below. The dimension count comes from the upper bounds, so arrayLowerBounds must
            // have at least as many entries.
            int[] arrLengths = (int[])arrayUpperBounds.Clone();

            for( int i = 0; i < arrLengths.Length; i++ ) {
                // Each length is an inclusive count; for example, bounds 1 To 5 give 5 - 1 + 1 = 5
                // elements.
                arrLengths[i] = arrayUpperBounds[i] - arrayLowerBounds[i] + 1;
            }

            // The lower bounds are passed through so that the new array is indexed from the
            // declared bounds rather than from zero.
            return VBAArray.CreateInstance( elementRuntimeType, arrLengths, arrayLowerBounds );
        }

        /// <summary>
        /// 配列を再宣言し、新しい配列インスタンスを返す
        /// </summary>
        /// <param name="vbaArray">元の配列</param>
        /// <param name="elementRuntimeType">要素の実行時型情報</param>
        /// <param name="arrayLowerBounds">再宣言後の配列の下限値</param>
        /// <param name="arrayUpperBounds">再宣言後の配列の上限値</param>
        /// <returns>再宣言された配列</returns>
        /// <exception cref="VBARuntimeException"/>
        internal static VBAArray ReDimPreserve( VBAArray vbaArray, Type elementRuntimeType, int[] arrayLowerBounds, int[] arrayUpperBounds ) {

            Array oldArray, newArray;
            VBAArray newVbaArray;
            int i;

            oldArray = vbaArray.array;
            // An array that was never sized, or has no elements, has nothing to keep, so a plain
            // ReDim is enough.
            if( oldArray == null || oldArray.Length == 0 ) {
                return ReDim( elementRuntimeType, arrayLowerBounds, arrayUpperBounds );
            }
            // Preserve cannot change the number of dimensions; a mismatch raises Subscript out of
            // range.
            if( oldArray.Rank != arrayLowerBounds.Length ) {
                throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
            }

            // 第 1 から 第 n-1 番目の次元は、下限/上限とも前の値と同一でなければいけない。

            for( i = 0; i < oldArray.Rank - 1; i++ ) {
                // Every dimension before the last must keep both its lower and its upper bound
                // exactly.
                if( vbaArray.GetLowerBound( i ) != arrayLowerBounds[i] ) {
                    throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
                }
                if( vbaArray.GetUpperBound( i ) != arrayUpperBounds[i] ) {
                    throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
                }
            }

            // 最後の次元の下限は前の値と同一でなければいけない

            int vbaArrayLowerBound = vbaArray.GetLowerBound( vbaArray.array.Rank - 1 );
            // These are the bounds of the last dimension, the only one whose upper bound may
            // change.
            int vbaArrayUpperBound = vbaArray.GetUpperBound( vbaArray.array.Rank - 1 );
            // The last dimension may grow or shrink only at its upper end; moving its lower bound
            // is rejected.
            if( vbaArrayLowerBound != arrayLowerBounds[oldArray.Rank - 1] ) {
                throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
            }

            // 元の最後の次元の上限が下限より小さくてはいけない。 

            if( vbaArrayUpperBound < arrayLowerBounds[oldArray.Rank - 1] ) {
                throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
            }

            // The new array is allocated separately, so the old one is left unchanged if the copy
            // below fails.
            newVbaArray = ReDimSub( elementRuntimeType, arrayLowerBounds, arrayUpperBounds );

            //以前の情報から引き継ぎ
            newVbaArray.AdjustReDimPreserve(vbaArray, elementRuntimeType);

            newArray = newVbaArray.array;
            // Any exception during the copy, for example from incompatible element types, is
            // reported as Subscript out of range instead of reaching the caller.
            try {
                // 下限がすべて 0 のときは、お手軽な方法で配列をコピーする

                bool copyEasyWay = true;
                // The fast copy is used only when every new lower bound is 0; one nonzero bound
                // sends the copy through the index-by-index walk.
                for( i = 0; i < arrayLowerBounds.Length; i++ ) {
                    if( arrayLowerBounds[i] != 0 ) {
                        copyEasyWay = false;
                        break;
                    }
                }

                if( copyEasyWay ) {
                    // The Visual Basic helper copies the part that both arrays share, so both
                    // shrinking and growing the last dimension are handled here.
                    Microsoft.VisualBasic.CompilerServices.Utils.CopyArray( oldArray, newArray );
                    return newVbaArray;
                }

                // One index buffer is shared by the whole recursion; each level writes only its
                // own slot before descending.
                int[] targetIndices = new int[oldArray.Rank];
                CopyArrayByReDimPreserve( oldArray, newArray, 0, targetIndices );
            }
            catch( Exception ) {
                //ReDim Preserveで配列情報（サイズ）が異なるエラーとして返却する
                throw VBARuntimeException.CreateException( VBARtError.SubscriptOutOfRange );
            }

            return newVbaArray;
        }

        /// <summary>
        /// Array配列のコピー(配列の領域を超えた場合はコピーしない)
        /// </summary>
        /// <param name="oldArray">コピー元配列</param>
        /// <param name="newArray">コピー先配列</param>
        /// <param name="targetRank">対象の次元</param>
        /// <param name="targetIndices">エレメントインデックス</param>
        internal static void CopyArrayByReDimPreserve(Array oldArray, Array newArray, int targetRank, int[] targetIndices) {

            int i;

            // Each level fixes one dimension's index and recurses; when targetRank reaches the
            // rank, all indices are set and one element is copied.
            if( targetRank < oldArray.Rank ) {

                // For the leading dimensions the old bounds can be used directly, because
                // ReDimPreserve has already required them to equal the new ones.
                int curUpperBound = oldArray.GetUpperBound( targetRank );
                // 新しいサイズが旧いサイズより小さい配列でも正しくコピーできるよう、
                // 最後の次元＆新しい上限(newArray.GetUpperBound(targetRank))まででコピーを終了
                if( targetRank + 1 == oldArray.Rank ) {
                    //古い配列の上限限界判定(Index out off Rangeを防ぐ)
                    if( curUpperBound > newArray.GetUpperBound( targetRank ) ) {
                        // Clamping keeps a shrunk last dimension in range: old bounds 1 To 10 and
                        // new 1 To 5 copy only indices 1 to 5. When the array grows, for example
                        // from 1 To 3 to 1 To 10, indices 1 to 3 are copied and the rest keep
                        // their default values.
                        curUpperBound = newArray.GetUpperBound( targetRank );
                    }
                }

                int newRank;
                newRank = targetRank + 1;

                // The last index changes fastest, so elements are visited in row-major order.
                for( i = oldArray.GetLowerBound( targetRank ); i <= curUpperBound; i++ ) {
                    targetIndices[targetRank] = i;
                    CopyArrayByReDimPreserve( oldArray, newArray, newRank, targetIndices );
                }
            }
            else {
                // The same index tuple is valid in both arrays, because the bounds match in every
                // dimension and the last dimension was clamped above.
                object oldValue = oldArray.GetValue( targetIndices );
                newArray.SetValue( oldValue, targetIndices );
            }
        }

        #endregion 配列の再定義処理用

        #region 固定長配列データの始末用

        /// <summary>
        /// 固定長配列中のデータを始末する。
        /// </summary>
        /// <param name="array">Array</param>
        /// <param name="elementEraser">について配列中エレメントを1つ始末する "始末"を行う。</param>
        internal static void EraseFixSizeArray( Array array, EraseFixSizeArrayElement elementEraser ) {

            // A dimension of length zero makes its loop run zero times, so the eraser is never
            // called for an empty array.
            int[] indices = new int[array.Rank];
            EraseFixSizeArraySub( array, elementEraser, 0, indices );
        }

        /// <summary>
        /// Receives the array and the current index tuple. The index array is reused and
        /// overwritten for the next element, so an implementation must not keep it.
        /// </summary>
        internal delegate void EraseFixSizeArrayElement( Array array, int[] targetIndices );

        /// <summary>
        /// 固定長配列中のデータを始末する。
        /// </summary>
        /// <param name="array">Array</param>
        /// <param name="elementEraser">について配列中エレメントを1つ始末する "始末"を行う。</param>
        /// <param name="targetRank">0 から始まる次元の番号。この数が array.Rank > targetRank の間のみ再帰する。</param>
        /// <param name="targetIndices">指定された配列中での、エレメントインデックス</param>
        private static void EraseFixSizeArraySub( Array array, EraseFixSizeArrayElement elementEraser, int targetRank, int[] targetIndices ) {

            // Recurses once per dimension; once all indices are filled in, the eraser handles that
            // single element.
            if( targetRank < array.Rank ) {

                int newRank = targetRank + 1;
                // The bounds are read from the array itself on each pass, so any lower bound
                // works, not just 0.
                for( int idx = array.GetLowerBound( targetRank ); idx <= array.GetUpperBound( targetRank ); idx++ ) {
                    targetIndices[targetRank] = idx;
                    EraseFixSizeArraySub( array, elementEraser, newRank, targetIndices );
                }
            }
            else {
                // The eraser is called exactly once for each element, with the last dimension
                // changing fastest.
                elementEraser( array, targetIndices );
            }
        }
        #endregion 固定長配列のデータを始末する。

        /// <summary>
        /// Variantの配列を変換する
        /// </summary>
        /// <param name="variants">配列</param>
        /// <returns>object配列</returns>
        public static object[] ToObjects( Variant[] variants ) {

            // The result has the same length and order as the input, with each element converted
            // by its own ToObject.
            object[] values = new object[variants.Length];
            for( int i = 0; i < variants.Length; i++ ) {
                values[i] = variants[i].ToObject();
            }

            return values;
        }

        /// <summary>
        /// Variantの配列を変換する
        /// </summary>
        /// <param name="variants">配列</param>
        /// <param name="count">変換する数</param>
        /// <returns>long配列</returns>
        public static int[] ToLongArray( Variant[] variants, int count ) {

            // Only the first count elements are converted, so count must not exceed
            // variants.Length.
            int[] values = new int[count];
            for( int i = 0; i < count; i++ ) {
                values[i] = variants[i].ToLong();
            }

            return values;
        }


        /// <summary>
        /// 固定長成分用配列取得
        /// </summary>
        /// <returns>サイズ0のint[]</returns>
        public static int[] GetEmptyIntArray() {
            // Every call returns the same shared zero-length instance rather than allocating a new
            // one.
            return g_int_empty_array;
        }

        /// <summary>
        /// 呼出時に渡す空のbool型配列を返却
        /// </summary>
        /// <returns>サイズ0のbool[]</returns>
        public static bool[] GetEmptyBoolArray() {
            return g_bool_empty_array;
        }
        /// <summary>
        /// 呼出時に渡す空のstring型配列を返却
        /// </summary>
        /// <returns>サイズ0のstring[]</returns>
        public static string[] GetEmptyStringArray() {
            return g_string_empty_array;
        }
        /// <summary>
        /// 呼出時に渡す空のvariant型配列を返却
        /// </summary>
        /// <returns>サイズ0のVariant[]</returns>
        public static Variant[] GetEmptyVariantArray() {
            return g_variant_empty_array;
        }
    }
}
