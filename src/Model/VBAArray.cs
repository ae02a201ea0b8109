/*
 * Backs macro arrays with a .NET Array plus fast paths. A zero-based rank-1 array that can be cast
 * to object[] is also kept as that cast, and single-index access uses it directly. A
 * two-dimensional array records its declared shape in an ArraySizeData, while its storage can be
 * smaller and grows upward on element access. Bounds and Length report the declared shape, not the
 * storage. ArraySizeData holds the caller's int arrays without copying them.
 */
namespace VBARuntime.Model
{
    using System;
    using VBARuntime.Runtime;
    using VBARuntime.Util;

    /// <summary>
    /// Wraps a macro array. Rank-1 zero-based object arrays are accessed directly through rank1Array.
    /// Two-dimensional arrays are allocated in blocks of 32 and grown on demand up to their
    /// declared size, which rank2SizeData holds.
    /// </summary>
    public class VBAArray
    {
        /// <summary>
        /// Caps each dimension of the first storage and sets the growth step: a grown dimension
        /// ends at the smallest multiple of 32 above the index, capped at the declared size.
        /// </summary>
        const int RANK2_LENGTH_UNIT = 32;

        /// <summary>
        /// Non-null only while the stored array is rank 1, zero-based and castable to object[]; it
        /// is the same array, so writes through it change the stored array.
        /// </summary>
        object[] rank1Array = null;
        Array array_inner_data;
        /// <summary>
        /// Declared lengths and lower bounds of a two-dimensional array; a non-null value marks
        /// storage that may be smaller than declared.
        /// </summary>
        internal ArraySizeData rank2SizeData = null;

        // Array.CreateInstance()のラッパとして利用されます
        public VBAArray(object arrayObject)
        {
            // A value that is not an Array leaves the wrapper with no array; Rank and the bound
            // methods then raise SubscriptOutOfRange.
            this.array = arrayObject as Array;
        }

        /// <summary>
        /// Exactly two lengths take the growable rank-2 path, and any other rank gets full-size
        /// storage at once. E.g. lengths {100, 10} with lower bounds {1, 0} give 32 x 10 storage
        /// starting at (1, 0).
        /// </summary>
        public static VBAArray CreateInstance(Type elementType, int[] arrayLengths, int[] arrayLowerBounds)
        {
            if ((arrayLengths != null) && (arrayLengths.Length == 2))
            {
                var arraySizeData = new ArraySizeData(arrayLengths, arrayLowerBounds);
                var arr = CreateRank2Array(elementType, arraySizeData);

                return new VBAArray(arr) { rank2SizeData = arraySizeData };
            }

            return new VBAArray(Array.CreateInstance(elementType, arrayLengths, arrayLowerBounds));
        }

        public Array array
        {
            set
            {
                // Every assignment to array passes through here and keeps rank1Array in step with
                // the stored array.
                this.array_inner_data = value;

                if ((this.array_inner_data != null) &&
                    (this.array_inner_data.Rank == 1) &&
                    (this.array_inner_data.GetLowerBound(0) == 0))
                {
                    this.rank1Array = this.array_inner_data as object[];
                    return;
                }

                this.rank1Array = null;
            }
            get
            {
                return this.array_inner_data;
            }
        }

        public Array GetArrayObject()
        {
            return this.array;
        }

        /// <summary>
        /// Grows rank-2 storage to the full declared size before returning it, so callers that walk
        /// the raw Array see every element; other arrays come back unchanged.
        /// </summary>
        public Array GetEnsuredArrayObject(Type elementRuntimeType)
        {
            this.array = EnsureRank2ArrayMaxIndices(this.array, elementRuntimeType, this.rank2SizeData);

            return this.array;
        }

        internal object[] GetRank1Array()
        {
            return this.rank1Array;
        }

        private bool isRank2Array()
        {
            return (this.rank2SizeData != null);
        }

        public int Rank
        {
            get
            {
                VBARuntimeException.EnsureNotNull(this.array_inner_data, VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。

                if (this.rank1Array != null)
                {
                    return 1;
                }

                return this.array.Rank;
            }
        }

        public int Length
        {
            get
            {
                VBARuntimeException.EnsureNotNull(this.array, VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。

                if (this.rank1Array != null)
                {
                    return this.rank1Array.Length;
                }

                // Rank-2 arrays report the declared element count: a declared 100 x 50 array gives
                // 5000 even while its storage is 32 x 32.
                if (this.rank2SizeData != null)
                {
                    return this.rank2SizeData.Lengths[0] * this.rank2SizeData.Lengths[1];
                }

                return this.array.Length;
            }
        }

        public int GetLowerBound(int dimension)
        {
            if ((dimension == 0) && (this.rank1Array != null))
            {
                return 0;
            }

            if (this.array == null)
            {
                throw VBARuntimeException.CreateException(VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。
            }

            // An empty array reports 0 before the dimension is checked, so any dimension is
            // accepted; GetUpperBound reports -1 in the same case, which gives an empty range.
            if (this.array.Length == 0)
            {
                return 0;
            }

            if ((dimension < 0) || (this.array.Rank <= dimension))
            {
                throw VBARuntimeException.CreateException(VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。
            }

            // Rank-2 bounds come from the declared shape because the storage may end earlier.
            if (this.rank2SizeData != null)
            {
                return this.rank2SizeData.LowerBounds[dimension];
            }

            return this.array.GetLowerBound(dimension);
        }

        public int GetUpperBound(int dimension)
        {
            if ((dimension == 0) && (this.rank1Array != null))
            {
                return (this.rank1Array.Length - 1);
            }

            if (this.array == null)
            {
                throw VBARuntimeException.CreateException(VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。
            }

            if (this.array.Length == 0)
            {
                return -1;
            }

            if ((dimension < 0) || (this.array.Rank <= dimension))
            {
                throw VBARuntimeException.CreateException(VBARtError.SubscriptOutOfRange); // インデックスが有効範囲にありません。
            }

            if (this.rank2SizeData != null)
            {
                // E.g. a declared lower bound of 1 and a length of 100 give 100, while the storage
                // may end at 32.
                int lenght = this.rank2SizeData.Lengths[dimension];
                return this.rank2SizeData.LowerBounds[dimension] + lenght - 1;
            }

            return this.array.GetUpperBound(dimension);
        }

        public object GetElement(int[] indices, Type elementRuntimeType)
        {
            object ret;
            // Only rank-1 zero-based object arrays read with one index skip Array.GetValue; their
            // index is the array index.
            if ((indices != null) && (this.rank1Array != null) && (indices.Length == 1))
            {
                ret = this.rank1Array[indices[0]];
            }
            else if (rank2SizeData != null)
            {
                // Storage grows to cover the indices before the read, so an element that was never
                // written reads as the element type's default. Growth only raises upper bounds and
                // stops at the declared size, so GetValue rejects indices below a lower bound or
                // past a declared upper bound.
                this.array = EnsureRank2Array(this.array, elementRuntimeType, this.rank2SizeData, indices);
                ret = this.array.GetValue(indices);
            }
            else
            {
                ret = this.array.GetValue(indices);
            }

            return ret;
        }

        public void SetElement(int[] indices, Type elementRuntimeType, object element, bool convertFromSafeArray = false)
        {
            if ((indices != null) && (this.rank1Array != null) && (indices.Length == 1))
            {
                this.rank1Array[indices[0]] = element;
                return;
            }

            if (this.rank2SizeData != null)
            {
                // Storage is not grown on this path. Indices inside the current storage are
                // written directly; outside it, a Variant must be Empty or runtime error 51 is
                // raised, and nothing is written.
                if (convertFromSafeArray)
                {
                    int lb0 = this.array.GetLowerBound(0);
                    int ub0 = this.array.GetUpperBound(0);
                    int lb1 = this.array.GetLowerBound(1);
                    int ub1 = this.array.GetUpperBound(1);

                    if ((lb0 <= indices[0] && indices[0] <= ub0) && (lb1 <= indices[1] && indices[1] <= ub1))
                    {
                        this.array.SetValue(element, indices);
                        return;
                    }

                    if (elementRuntimeType == typeof(Variant))
                    {
                        VBARuntimeException.Ensure(((Variant)element).GetTypeCode() == VariantTypeCode.Empty, 51);
                    }

                }
                else
                {
                    // Otherwise the storage grows first, as in GetElement, and then the value is
                    // written.
                    this.array = EnsureRank2Array(this.array, elementRuntimeType, this.rank2SizeData, indices);
                    this.array.SetValue(element, indices);
                }
            }
            else
            {
                this.array.SetValue(element, indices);
            }
        }

        /// <summary>
        /// Single-index write; without the rank-1 fast path, Array.SetValue needs a rank-1 array.
        /// </summary>
        public void SetElement(int index, object element)
        {
            if (this.rank1Array != null)
            {
                this.rank1Array[index] = element;
                return;
            }

            this.array.SetValue(element, index);
        }

        /// <summary>
        /// Allocates rank-2 storage with the declared lower bounds and each length capped at
        /// RANK2_LENGTH_UNIT, so a declared length of 32 or less is allocated in full.
        /// </summary>
        public static Array CreateRank2Array(Type elementType, ArraySizeData arraySizeData)
        {
            int lb0 = arraySizeData.LowerBounds[0];
            int lb1 = arraySizeData.LowerBounds[1];
            int lengh0 = arraySizeData.Lengths[0];
            int lengh1 = arraySizeData.Lengths[1];

            if (lengh0 > RANK2_LENGTH_UNIT)
            {
                lengh0 = RANK2_LENGTH_UNIT;
            }

            if (lengh1 > RANK2_LENGTH_UNIT)
            {
                lengh1 = RANK2_LENGTH_UNIT;
            }

            return Array.CreateInstance(elementType, new int[] { lengh0, lengh1 }, new int[] { lb0, lb1 });
        }

        /// <summary>
        /// Returns the array unchanged when there is no declared shape or both indices are within
        /// the current upper bounds; otherwise it builds larger storage and copies the old elements
        /// into it.
        /// </summary>
        public static Array EnsureRank2Array(Array currentArray, Type elementRuntimeType, ArraySizeData currentArraySizeData, int[] indices)
        {
            if (currentArraySizeData == null)
            {
                return currentArray;
            }

            int oldLengths0 = currentArray.GetLength(0);
            int oldLengths1 = currentArray.GetLength(1);
            int oldLowerBounds0 = currentArray.GetLowerBound(0);
            int oldUpperBounds0 = currentArray.GetUpperBound(0);
            int oldLowerBounds1 = currentArray.GetLowerBound(1);
            int oldUpperBounds1 = currentArray.GetUpperBound(1);
            if ((indices[0] <= oldUpperBounds0) && (indices[1] <= oldUpperBounds1))
            {
                return currentArray;
            }

            int lengths0 = oldUpperBounds0 - oldLowerBounds0 + 1;
            int lengths1 = oldUpperBounds1 - oldLowerBounds1 + 1;
            if (indices[0] > oldUpperBounds0)
            {
                // E.g. lower bound 1 and index 40: (40/32 + 1) * 32 = 64, and 64 - 1 + 1 gives
                // length 64, so the bounds become 1..64; a declared length of 50 would cap the
                // length at 50.
                lengths0 = (((indices[0] / RANK2_LENGTH_UNIT) + 1) * RANK2_LENGTH_UNIT) - oldLowerBounds0 + 1;
                int maxLength = currentArraySizeData.Lengths[0];
                if (lengths0 > maxLength)
                {
                    lengths0 = maxLength;
                }
            }

            // The second dimension grows on its own in the same way; a dimension whose index
            // already fits keeps its current length.
            if (indices[1] > oldUpperBounds1)
            {
                lengths1 = (((indices[1] / RANK2_LENGTH_UNIT) + 1) * RANK2_LENGTH_UNIT) - oldLowerBounds1 + 1;
                int maxLength = currentArraySizeData.Lengths[1];
                if (lengths1 > maxLength)
                {
                    lengths1 = maxLength;
                }
            }

            // Lower bounds are taken from the old storage, so growth never moves them.
            Array newArray = Array.CreateInstance(
                elementRuntimeType,
                new int[] { lengths0, lengths1 },
                new int[] { oldLowerBounds0, oldLowerBounds1 });

            int[] indicesWk = new int[2];
            ArrayUtil.CopyArrayByReDimPreserve(currentArray, newArray, 0, indicesWk);

            return newArray;
        }

        /// <summary>
        /// After ReDim Preserve, the new array is regrown to cover the old array's full extent;
        /// if the old second dimension reaches past the new declared size, the storage keeps the
        /// old first dimension and is cut to the new declared second one.
        /// </summary>
        public void AdjustReDimPreserve(VBAArray oldVbaArray, Type elementRuntimeType)
        {
            if (this.rank2SizeData == null)
            {
                return;
            }

            Array oldArray = oldVbaArray.array;
            int oldLengths0 = oldArray.GetLength(0);
            int oldLengths1 = oldArray.GetLength(1);
            int oldLowerBounds0 = oldArray.GetLowerBound(0);
            int oldLowerBounds1 = oldArray.GetLowerBound(1);
            // Old upper bounds come from the old storage, which may be smaller than the old
            // declared size.
            int oldUpperBounds0 = oldLowerBounds0 + oldLengths0 - 1;
            int oldUpperBounds1 = oldLowerBounds1 + oldLengths1 - 1;
            int maxUpperBounds1 = this.rank2SizeData.LowerBounds[1] + this.rank2SizeData.Lengths[1] - 1;
            // When the old second dimension ends past the new declared one, growth cannot hold the
            // old extent. New storage is then allocated with the old first length and the new
            // declared second length, starting at the old lower bounds, and this method copies no
            // elements into it.
            if (oldUpperBounds1 > maxUpperBounds1)
            {
                this.array = Array.CreateInstance(elementRuntimeType, new int[] { oldLengths0, this.rank2SizeData.Lengths[1] }, new int[] { oldLowerBounds0, oldLowerBounds1 });
                return;
            }

            // Otherwise, growing the new storage to the old storage's upper corner leaves room for
            // every element the old array held. E.g. old storage 1..64 x 1..32 and new storage 32
            // x 32 from (1, 1), with a declared first length of at least 96: the first dimension
            // grows to 1..96 and the second stays 1..32.
            int[] checkIndices = new int[2] { oldUpperBounds0, oldUpperBounds1 };
            Array newArray = EnsureRank2Array(this.array, elementRuntimeType, this.rank2SizeData, checkIndices);
            this.array = newArray;
        }

        internal static Array EnsureRank2ArrayMaxIndices(Array currentArray, Type elementRuntimeType, ArraySizeData arraySizeData)
        {
            if (arraySizeData == null)
            {
                return currentArray;
            }

            // Targeting the declared upper bounds grows each dimension to its full declared
            // length, since growth is capped there. E.g. for a declared range of 1 To 100, the
            // computed length of 128 is capped to 100.
            int upperBounds0 = arraySizeData.LowerBounds[0] + arraySizeData.Lengths[0] - 1;
            int upperBounds1 = arraySizeData.LowerBounds[1] + arraySizeData.Lengths[1] - 1;
            int[] maxIndices = new int[2] { upperBounds0, upperBounds1 };

            return EnsureRank2Array(currentArray, elementRuntimeType, arraySizeData, maxIndices);
        }

        /// <summary>
        /// Instance form of the growth helper; it does nothing for arrays without a declared rank-2
        /// shape.
        /// </summary>
        public void EnsureRank2Array(Type elementRuntimeType, int[] indices)
        {
            if (this.rank2SizeData == null)
            {
                return;
            }

            Array newArray = EnsureRank2Array(this.array, elementRuntimeType, this.rank2SizeData, indices);
            this.array = newArray;
        }

        public void EnsureRank2ArrayMaxIndices(Type elementRuntimeType)
        {
            if (this.rank2SizeData == null)
            {
                return;
            }

            Array newArray = EnsureRank2ArrayMaxIndices(this.array, elementRuntimeType, this.rank2SizeData);
            this.array = newArray;
        }
    }

    /// <summary>
    /// Declared shape of a rank-2 array. The int arrays are kept by reference, and Clone makes a
    /// new holder over the same arrays, so a change to an element through either holder is seen by
    /// both.
    /// </summary>
    public class ArraySizeData
    {
        int[] lengths;
        int[] lowerBounds;

        public ArraySizeData(int[] arrayLengths, int[] arrayLowerBounds)
        {
            this.lengths = arrayLengths;
            this.lowerBounds = arrayLowerBounds;
        }

        public int[] Lengths
        {
            get
            {
                return lengths;
            }
        }
        public int[] LowerBounds
        {
            get
            {
                return lowerBounds;
            }
        }

        public ArraySizeData Clone()
        {
            return new ArraySizeData(this.lengths, this.lowerBounds);
        }
    }
}
