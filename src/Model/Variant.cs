/*
 * Implements a VBA-style Variant as a struct that holds any kind of value in three fields: a type
 * tag with flag bits, one 64-bit numeric slot and one object slot. Around that it provides factory
 * methods, type tests, coercions between all kinds and debugger display helpers. Narrow numeric
 * kinds are packed into prLongValue through the static g_pv_ scratch structs, which all Variant
 * instances share. Strings, decimals, byte strings, arrays, UDTs, objects and ByRefVariant boxes
 * live in objValue. Most readers and converters first unwrap a ByRef value by recursing on
 * ByRefValue(), then switch on GetTypeCode(), resolving objects to their default member. Failures
 * surface as VBARuntimeException codes raised through the throw helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using VBARuntime.Util;

namespace VBARuntime.Model
{
    /// <summary>
    /// Fields are laid out in declaration order with one-byte packing. A Variant is copied by
    /// value, so changing one copy's fields does not affect other copies. The exception is the
    /// ByRefVariant box held in objValue: it is a reference shared by every copy, and writes
    /// through it reach the target.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerDisplay("{Debugger_VariantValue}", Type = "{Debugger_VariantType}")]
    [DebuggerTypeProxy(typeof(VariantDebugView))]
    public struct Variant
    {
        #region field
        /// <summary>
        /// Holds the kind combined with flag bits (ByRef, Variant, procedure/StrPtr/VarPtr
        /// address). Most code reads the kind through GetTypeCode(), which masks the flags off;
        /// IsNothingType compares this field directly, so it only matches an unflagged Object.
        /// </summary>
        public VariantTypeCode type;//Variant の型を表す定数
		/// <summary>
		/// Shared slot for Boolean, Byte, Integer, Long, LongLong, Single, Double, Currency, Date
		/// and Error/Missing values. It also holds the int-sized objectType when the kind is
		/// Object, so which reading is valid depends entirely on type.
		/// </summary>
		public long prLongValue;//多くの場合数値を格納する変数
		/// <summary>
		/// Holds a string, the byte[] of a ByteString, a boxed decimal, an object reference, a
		/// VariantArray or UDTArray, a UDT instance, or the ByRefVariant box when the ByRef flag is
		/// set.
		/// </summary>
		public object objValue;//多くの場合オブジェクトを格納する変数
		/// <summary>
		/// Static scratch values the prValue_ accessors use to move a typed value into or out of
		/// prLongValue. Every Variant instance uses the same scratch values, and they carry no
		/// meaning between calls.
		/// </summary>
		public static PrimitiveVariant_Boolean g_pv_Boolean;
		public static PrimitiveVariant_Byte g_pv_Byte;
		public static PrimitiveVariant_Integer g_pv_Integer;
		public static PrimitiveVariant_Long g_pv_Long;
		public static PrimitiveVariant_Single g_pv_Single;
		public static PrimitiveVariant_Double g_pv_Double;
		public static PrimitiveVariant_Date g_pv_Date;
		public static PrimitiveVariant_Error g_pv_Error;
        #endregion field


        #region const

        /// <summary>
        /// Fixed labels returned by Debugger_VariantValue for kinds that have no printable value.
        /// The empty label is used for arrays and objects, whose contents the type proxy shows
        /// instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly static DebuggerValue ConstDebuggerValue_None = new DebuggerValue(string.Empty);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly static DebuggerValue ConstDebuggerValue_Empty = new DebuggerValue("Empty");
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly static DebuggerValue ConstDebuggerValue_Nothing = new DebuggerValue("Nothing");
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly static DebuggerValue ConstDebuggerValue_Missing = new DebuggerValue("Missing");
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly static DebuggerValue ConstDebuggerValue_Null = new DebuggerValue("Null");

        /// <summary>
        /// Wraps a fixed label so Debugger_VariantValue can return an object whose ToString yields
        /// that label.
        /// </summary>
        public class DebuggerValue
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            string debuggerVal;
            public DebuggerValue(string v)
            {
                this.debuggerVal = v;
            }
            public override string ToString()
            {
                return debuggerVal;
            }
        }

        /// <summary>
        /// Debugger type proxy that exposes the referenced object or array, and its GUID string, as
        /// expandable members. Each getter first unwraps ByRef with GetByValValue, so a ByRef
        /// variable shows its target.
        /// </summary>
        public struct VariantDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            Variant var;
            public VariantDebugView(Variant var)
            {
                this.var = var;
            }

            public object VB_Object
            {
                get
                {
                    // Unwraps one ByRef level so the proxy describes the referenced value, not the
                    // box.
                    Variant pvar = Variant.GetByValValue(var);
                    // Objects return the referenced instance, or null for Nothing. Arrays return
                    // the IArray held in the slot. Every other kind returns null.
                    if (pvar.IsObjectType())
                    {
                        return pvar.GetObject();
                    }
                    else if (pvar.IsArrayType())
                    {
                        if (pvar.objValue != null && pvar.objValue is IArray)
                        {
                            return pvar.objValue;
                        }
                    }
                    return null;
                }
            }
            public string VB_ObjectGuid
            {
                get
                {
                    // Unwraps ByRef first so a ByRef object variable reports its target's type id.
                    Variant pvar = Variant.GetByValValue(var);
                    if (pvar.IsObjectType())
                    {
                        // GetGUIDStringFunction turns the type id into text. Only text starting
                        // with '{' counts as a GUID here; names and empty or null results give
                        // null.
                        var str = VBARuntime.Util.VBAInteropUtil.GetGUIDStringFunction.Invoke(pvar.GetObjectType());
                        if (str != null && str.Length > 0)
                        {
                            if (str[0] == '{')
                            {
                                return str;
                            }
                        }
                    }
                    return null;
                }
            }

            
        }


        /// <summary>
        /// Text that ToString produces for Boolean values. The upper-case pair is what
        /// ToBoolean(string) compares against.
        /// </summary>
        private static string TrueString = "True";
        private static string FalseString = "False";
        private static string UpperTrueString = "TRUE";
        private static string UpperFalseString = "FALSE";
        /// <summary>
        /// Text that ToString(float/double) returns for infinities and NaN in place of .NET's own
        /// symbols.
        /// </summary>
        private static string PositiveInfinityString = "1.#INF";
        private static string NegativeInfinityString = "-1.#INF";
        private static string NaNString = "-1.#IND";

        #endregion const
        
        #region debugger variant value

        //デバッガ用文字列
        public string Debugger_VariantType
        {
            // Builds the debugger's type column. It writes 'Variant/' when the Variant flag is
            // set. An object adds 'Object/' (Variant only) and its type name, with a COM object
            // name replacing a '{'-prefixed GUID when available. An array adds its element type
            // and each dimension as 'lb to ub'. Example: bounds 0..3 and 1..5 append '(0 to 3, 1
            // to 5)' after the element type text.
            get
            {
                var builder = new System.Text.StringBuilder();
                if (IsVariantType())
                {
                    builder.Append("Variant/");
                }
                if (IsObjectType())
                {
                    // A type id of 0 or 1 gives GetObjectType() 0, and the lookup for that id
                    // decides whether a name exists; an empty result falls back to the kind name.
                    var objtypestr = VBAInteropUtil.GetGUIDStringFunction.Invoke(GetObjectType());
                    if (objtypestr != null && objtypestr.Length > 0)
                    {
                        if (IsVariantType())
                        {
                            builder.Append("Object/");
                        }
                        // A GUID is replaced by the COM object's name when
                        // GetComObjectNameFunction returns one, since the name reads better than
                        // the raw GUID.
                        if (objtypestr[0] == '{')
                        {
                            var coName = VBAInteropUtil.GetComObjectNameFunction.Invoke(GetObjectType());
                            if (coName != null && coName.Length > 0)
                            {
                                objtypestr = coName;
                            }
                        }
                        builder.Append(objtypestr);
                        // A non-null object repeats the name after a slash, so a set variable
                        // shows 'Name/Name' while Nothing shows 'Name' once.
                        if (GetObject() != null)
                        {
                            builder.Append("/").Append(objtypestr);
                        }
                    }
                    else
                    {
                        builder.Append(GetTypeCode().ToString());
                    }
                }
                else if (IsArrayType())
                {
                    // Arrays are read through GetByValValue so a ByRef array shows its target's
                    // element type and bounds.
                    var constVar = GetByValValue(this);
                    if (constVar.objValue != null && constVar.objValue is IArray)
                    {
                        var va = (IArray)constVar.objValue;
                        builder.Append(va.GetDebuggerVariantType());
                        builder.Append("(");
                        int rank = va.Rank;
                        for (int i = 0; i < rank; i++)
                        {
                            // A separator goes before every dimension after the first, giving 'a
                            // to b, c to d'.
                            if (i > 0)
                            {
                                builder.Append(", ");
                            }
                            builder.Append(va.GetLowerBound(i));
                            builder.Append(" to ");
                            builder.Append(va.GetUpperBound(i));
                        }
                        builder.Append(")");
                    }
                    else
                    {
                        builder.Append(GetTypeCode().ToString());
                    }
                }
                else
                {
                    builder.Append(GetTypeCode().ToString());
                }
                return builder.ToString();
            }
        }
        public object Debugger_VariantValue
        {
            get
            {
                // Unwraps ByRef, then maps Empty, Nothing, Missing and Null to fixed labels in
                // that order. Nothing must be tested before IsObjectType, otherwise a Nothing
                // object would fall into the empty-label object case.
                var constVar = GetByValValue(this);
                if (constVar.IsEmptyType())
                {
                    return ConstDebuggerValue_Empty;
                }
                if (constVar.IsNothingType())
                {
                    return ConstDebuggerValue_Nothing;
                }
                if (constVar.IsMissingType())
                {
                    return ConstDebuggerValue_Missing;
                }
                if (constVar.IsNullType())
                {
                    return ConstDebuggerValue_Null;
                }
                if (constVar.IsArrayType())
                {
                    return ConstDebuggerValue_None;
                }
                if (constVar.IsObjectType())
                {
                    return ConstDebuggerValue_None;
                }
                // Numeric kinds return the raw value for the debugger to format. Currency is shown
                // as decimal text, ByteString is decoded as UTF-16 and Date goes through ToDate
                // and ToString(DateTime).
                switch (constVar.GetTypeCode())
                {
                    case VariantTypeCode.Boolean:
                        return constVar.BooleanValue();
                    case VariantTypeCode.Byte:
                        return constVar.ByteValue();
                    case VariantTypeCode.Integer:
                        return constVar.IntegerValue();
                    case VariantTypeCode.Long:
                        return constVar.LongValue();
                    case VariantTypeCode.LongLong:
                        return constVar.LongLongValue();
                    case VariantTypeCode.Single:
                        return constVar.SingleValue();
                    case VariantTypeCode.Double:
                        return constVar.DoubleValue();
                    case VariantTypeCode.Decimal:
                        return constVar.DecimalValue();
                    case VariantTypeCode.Currency:
                        return Variant.FormatCurrencyString(constVar.CurrencyValue());
                    case VariantTypeCode.String:
                        return constVar.StringValue();
                    case VariantTypeCode.ByteString:
                        return ToString(constVar.ByteStringValue());
                    case VariantTypeCode.Date:
                        return ToString(ToDate(constVar.DateValue()));
                }
                return ConstDebuggerValue_None;
            }
        }

        #endregion debugger variant value

        #region value accessor
        /// <summary>
        /// Reads and writes the int view of prLongValue through g_pv_Long, the same storage
        /// prValue_intValue uses. It is only meaningful while the kind is Object, and writing it
        /// overwrites any numeric value. Ids 0 and 1 both count as unset in HasObjectType and
        /// VerifyObjectType.
        /// </summary>
        public int objectType
        {
            get
            {
                g_pv_Long.longValue = prLongValue;
                return g_pv_Long.intValue;
            }
            set
            {
                g_pv_Long.intValue = value;
                prLongValue = g_pv_Long.longValue;
            }
        }
        /// <summary>
        /// Each prValue_ accessor copies prLongValue into the scratch struct's longValue and reads
        /// the typed field back. Its setter writes the typed field and copies longValue into
        /// prLongValue.
        /// </summary>
        private bool prValue_boolValue
        {
            get
            {
                g_pv_Boolean.longValue = prLongValue;
                return g_pv_Boolean.boolValue;
            }
            set
            {
                g_pv_Boolean.boolValue = value;
                prLongValue = g_pv_Boolean.longValue;
            }
        }
        private byte prValue_byteValue
        {
            get
            {
                g_pv_Byte.longValue = prLongValue;
                return g_pv_Byte.byteValue;
            }
            set
            {
                g_pv_Byte.byteValue = value;
                prLongValue = g_pv_Byte.longValue;
            }
        }
        public short prValue_shortValue
        {
            get
            {
                g_pv_Integer.longValue = prLongValue;
                return g_pv_Integer.shortValue;
            }
            set
            {
                g_pv_Integer.shortValue = value;
                prLongValue = g_pv_Integer.longValue;
            }
        }
        public int prValue_intValue
        {
            get
            {
                g_pv_Long.longValue = prLongValue;
                return g_pv_Long.intValue;
            }
            set
            {
                g_pv_Long.intValue = value;
                prLongValue = g_pv_Long.longValue;
            }
        }
        /// <summary>
        /// LongLong uses the whole slot directly, with no scratch conversion.
        /// </summary>
        public long prValue_longValue
        {
            get
            {
                return prLongValue;
            }
            set
            {
                prLongValue = value;
            }
        }
        public float prValue_floatValue
        {
            get
            {
                g_pv_Single.longValue = prLongValue;
                return g_pv_Single.floatValue;
            }
            set
            {
                g_pv_Single.floatValue = value;
                prLongValue = g_pv_Single.longValue;
            }
        }

        public double prValue_doubleValue
        {
            get
            {
                g_pv_Double.longValue = prLongValue;
                return g_pv_Double.doubleValue;
            }
            set
            {
                g_pv_Double.doubleValue = value;
                prLongValue = g_pv_Double.longValue;
            }
        }
        /// <summary>
        /// Currency is stored as the raw scaled 64-bit integer that decimal.ToOACurrency produces
        /// (value times 10000). For example, 1.5 is kept as 15000, and CurrencyRealValue divides it
        /// back.
        /// </summary>
        public long prValue_currencyValue
        {
            get
            {
                return prLongValue;
            }
            set
            {
                prLongValue = value;
            }
        }
        /// <summary>
        /// Date is stored as an OLE Automation serial double, the number DateTime.ToOADate returns.
        /// Whole days are counted from 1899-12-30 and the time of day is the fraction, so noon on
        /// 1900-01-01 is 2.5.
        /// </summary>
        public double prValue_dateValue
        {
            get
            {
                g_pv_Date.longValue = prLongValue;
                return g_pv_Date.dateValue;
            }
            set
            {
                g_pv_Date.dateValue = value;
                prLongValue = g_pv_Date.longValue;
            }
        }
        /// <summary>
        /// Error and Missing both keep their code in this view of the slot; CreateMissing stores
        /// ErrorCodeMissing.
        /// </summary>
        public int prValue_errorValue
        {
            get
            {
                g_pv_Error.longValue = prLongValue;
                return g_pv_Error.errorValue;
            }
            set
            {
                g_pv_Error.errorValue = value;
                prLongValue = g_pv_Error.longValue;
            }
        }

        #endregion value accessor

        #region get union member property
        /// <summary>
        /// 型を取り出す
        /// </summary>
        /// <returns>Variant</returns>
        public VariantTypeCode GetTypeCode()
        {
            // For a ByRef Variant-flagged value that is not a procedure address, the tag is
            // refreshed from the target first. An assignment through the shared box can change the
            // target's kind without touching this copy's tag. GetTypeCode therefore may change
            // this struct, and on a local copy only that copy is updated.
            if (IsByRefType() && IsVariantType())
            {
                if (!IsProcAddressType())
                {
                    UpdateByRefTypeCode();
                }
            }
            // Masks off the flag bits, so a ByRef Variant Long still reports Long.
            return (this.type & VariantTypeCode.MaskValue);
        }

        private void UpdateByRefTypeCode()
        {
            // Rebuilds the tag as ByRef plus Variant plus the target's kind, but only when the
            // target now holds an object; for other target kinds the stored tag is kept. The
            // target's own GetTypeCode masks its flags, so nested ByRef chains resolve
            // recursively.
            Variant constVar = this.ByRefValue();
            if (constVar.IsObjectType())
            {
                type = VariantTypeCode.MaskByRef;
                type |= VariantTypeCode.MaskVariant;
                type |= this.ByRefValue().GetTypeCode();
            }
        }

        #endregion  Get property

        #region Variant generator

        /// <summary>
        /// Each Create* factory starts from default(Variant) and sets only the tag and the matching
        /// slot, so the result is never ByRef and objValue stays null for numeric kinds.
        /// </summary>
        public static Variant CreateBoolean(bool value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Boolean;
            retVar.prValue_boolValue = value;
            return retVar;
        }
        public static Variant CreateByte(byte value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Byte;
            retVar.prValue_byteValue = value;
            return retVar;
        }
        public static Variant CreateInteger(short value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Integer;
            retVar.prValue_shortValue = value;
            return retVar;
        }

        public static void InitInteger(short value, ref Variant var)
        {
            // Gives the same result as CreateInteger but writes it into the caller's variable. The
            // variable is fully reset first, so old flags and objValue are dropped.
            var = new Variant();
            var.type = VariantTypeCode.Integer;
            var.prValue_shortValue = value;
            return;
        }

        public static Variant CreateLong(int value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Long;
            retVar.prValue_intValue = value;
            return retVar;
        }

        public static void InitLong(int value, ref Variant var)
        {
            var = new Variant();
            var.type = VariantTypeCode.Long;
            var.prValue_intValue = value;
            return;
        }

        /// <summary>
        /// プロシージャアドレス変数を作る
        /// </summary>
        public static Variant CreateProcAddress(int value)
        {
            // A Long tagged with the procedure-address flag. GetTypeCode still reports Long
            // because MaskValue removes the flag, and the flag also stops GetTypeCode from
            // refreshing a ByRef tag.
            var retVar = CreateLong(value);
            retVar.type |= VariantTypeCode.MaskByProcAdd;
            return retVar;
        }

        /// <summary>
        /// Same shape as CreateProcAddress with the StrPtr or VarPtr address flag.
        /// IsStrPtrAddressType and IsVarPtrAddressType test those flags.
        /// </summary>
        public static Variant CreateStrPtrAddress(int value)
        {
            var retVar = CreateLong(value);
            retVar.type |= VariantTypeCode.MaskByStrPtrAdd;
            return retVar;
        }

        public static Variant CreateVarPtrAddress(int value)
        {
            var retVar = CreateLong(value);
            retVar.type |= VariantTypeCode.MaskByVarPtrAdd;
            return retVar;
        }

        public static Variant CreateLongLong(long value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.LongLong;
            retVar.prValue_longValue = value;
            return retVar;
        }
        public static Variant CreateSingle(float value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Single;
            retVar.prValue_floatValue = value;
            return retVar;
        }
        public static Variant CreateDouble(double value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Double;
            retVar.prValue_doubleValue = value;
            return retVar;
        }
        public static void InitDouble(double value,ref Variant var)
        {
            var = new Variant();
            var.type = VariantTypeCode.Double;
            var.prValue_doubleValue = value;
            return;
        }

        public static Variant CreateCurrency(long value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Currency;
            retVar.prValue_currencyValue = value;
            return retVar;
        }
        /// <summary>
        /// Decimal is boxed in objValue because its 128 bits do not fit the 64-bit slot.
        /// </summary>
        public static Variant CreateDecimal(decimal value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Decimal;
            retVar.objValue = value;
            return retVar;
        }
        public static Variant CreateString(string value)
        {
            Variant retVal = new Variant();
            retVal.InitString(value);
            return retVal;
        }
        public static Variant CreateByteString(byte[] value)
        {
            // Null and empty arrays yield ordinary String variants (null and empty), so this
            // factory only produces ByteString for an array with at least one byte.
            if (value == null)
            {
                return Variant.CreateString(null);
            }
            else if (value.Length == 0)
            {
                return Variant.CreateString(string.Empty);
            }
            else
            {
                var retVar = new Variant();
                retVar.type = VariantTypeCode.ByteString;
                retVar.objValue = value;
                return retVar;
            }
        }
        public static Variant CreateDate(System.DateTime value)
        {
            // Converts to the OLE Automation serial first; for example, noon on 1900-01-01 becomes
            // 2.5.
            return Variant.CreateDate(value.ToOADate());
        }
        public static Variant CreateDate(double value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Date;
            retVar.prValue_dateValue = value;
            return retVar;
        }
        public static Variant CreateObject(object value)
        {
            // A type id of 0 marks the object as having no declared type.
            return Variant.CreateObject(value, 0);
        }

        public static void InitObject(object value, ref Variant var)
        {
            var = new Variant();
            var.type = VariantTypeCode.Object;
            var.objValue = value;
            var.objectType = 0;
            return;
        }

        public static Variant CreateObject(object value,int objType)
        {
            // objValue and objectType are independent fields, but objectType shares prLongValue,
            // so an object variant carries its declared type id in the numeric slot.
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Object;
            retVar.objValue = value;
            retVar.objectType = objType;
            return retVar;
        }
        public static Variant CreateObject(Variant value)
        {
            // Unwraps ByRef and rewraps the referenced object with type id 0, so any declared type
            // is dropped. A non-object raises ObjectRequired here, while CreateVariantObject
            // raises code 13, the code throwTypeMismatch uses.
            if (value.IsObjectType())
            {
                return Variant.CreateObject(value.GetObject());
            }
            throw VBARuntime.Runtime.VBARuntimeException.CreateException(VBARuntime.Runtime.VBARtError.ObjectRequired);//Object required
        }
        public static Variant CreateVariantObject(Variant value)
        {
            if (value.IsObjectType())
            {
                return Variant.CreateObject(value.GetObject());
            }
            throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
        }

        /// <summary>
        /// Both array overloads store the array in objValue under the Array kind. ArrayValue() and
        /// GetArray() return null for a UDTArray because they cast to VariantArray, whereas
        /// GetInnerArray reads either through IArray.
        /// </summary>
        public static Variant CreateArray(VariantArray value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Array;
            retVar.objValue = value;
            return retVar;
        }
        public static Variant CreateArray(UDTArray value)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Array;
            retVar.objValue = value;
            return retVar;
        }
        public static Variant CreateUDTArray(object value)
        {
            // Any argument other than a UDTArray, including null, produces a Missing variant
            // instead of an error.
            if(value is UDTArray)
            {
                return CreateArray((UDTArray)value);
            }
            return Variant.CreateMissing();
        }
        public static Variant CreateEmpty()
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Empty;
            return retVar;
        }
        public static Variant CreateVariantEmpty()
        {
            var retVar = new Variant();
            // The tag holds only the Variant flag. SetValueInner reads that flag before an
            // assignment and restores it afterwards, so the variable stays declared as Variant.
            retVar.type = VariantTypeCode.MaskVariant;
            return retVar;
        }
        public static Variant CreateNull()
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Null;
            return retVar;
        }
        /// <summary>
        /// Code stored in the error slot of Missing variants made by CreateMissing, so GetError and
        /// ErrorValue return it for them.
        /// </summary>
        static int ErrorCodeMissing = 448;
        public static Variant CreateError(int errorCode)
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Error;
            retVar.prValue_errorValue = errorCode;
            return retVar;
        }
        public static Variant CreateMissing()
        {
            var retVar = new Variant();
            retVar.type = VariantTypeCode.Missing;
            retVar.prValue_errorValue = Variant.ErrorCodeMissing;
            return retVar;
        }

        public static Variant CreateUDT(object value)
        {
            // The UDT instance is held by reference in objValue; GetUDT unwraps ByRef and returns
            // it.
            var retVar = new Variant();
            retVar.type = VariantTypeCode.UDT;
            retVar.objValue = value;
            return retVar;
        }

        #endregion Variant generator

        #region Verify type

        /// <summary>
        /// 数値型か？
        /// </summary>
        /// <returns></returns>
        public bool IsNumericType()
        {
            // Checks only this value's own kind, without looking up a COM default member.
            return IsNumericType(false);
        }

        /// <summary>
        /// 数値型か？
        /// </summary>
        /// <returns></returns>
        public bool IsNumericType(bool getDefaultPropertyValue)
        {
            // Empty, Boolean, Currency and Decimal count as numeric here; String, Date, Null,
            // Error and objects do not.
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                switch (constVar.GetTypeCode())
                {
                    case VariantTypeCode.Empty:
                    case VariantTypeCode.Boolean:
                    case VariantTypeCode.Byte:
                    case VariantTypeCode.Integer:
                    case VariantTypeCode.Long:
                    case VariantTypeCode.LongLong:
                    case VariantTypeCode.Single:
                    case VariantTypeCode.Double:
                    case VariantTypeCode.Currency:
                    case VariantTypeCode.Decimal:
                        return true;
                    default:
                        return false;
                }
            }
            );

        }

        /// <summary>
        /// VariantNull
        /// </summary>
        private delegate bool TypeChekcer(Variant variant);
        /// <summary>
        /// Runs the checker on this value first. If that fails and default-member lookup is
        /// requested, a COM object's final default value is fetched without throwing and checked
        /// instead. A failed lookup or a non-COM object counts as no match.
        /// </summary>
        private bool MatchesType(bool getDefaultPropertyValue, TypeChekcer typeChecker)
        {
            if (typeChecker(this))
            {
                return true;
            }
            else if (getDefaultPropertyValue)
            {
                if (IsComObjectType())
                {
                    Variant result;
                    if (GetDefaultMemberValueNoThrow(out result))
                    {
                        return typeChecker(result);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 日付か？
        /// </summary>
        /// <returns></returns>
        public bool IsDateType()
        {
            return IsDateType(false);
        }

        /// <summary>
        /// 日付か？
        /// </summary>
        /// <returns></returns>
        public bool IsDateType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                return VariantTypeCode.Date == constVar.GetTypeCode();
            }
            );
        }

        /// <summary>
        /// ブール型か？
        /// </summary>
        /// <returns></returns>
        public bool IsBooleanType()
        {
            return IsBooleanType(false);
        }

        /// <summary>
        /// ブール型か？
        /// </summary>
        /// <returns></returns>
        public bool IsBooleanType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                return VariantTypeCode.Boolean == constVar.GetTypeCode();
            }
            );
        }

        /// <summary>
        /// 配列か？
        /// </summary>
        /// <returns></returns>
        public bool IsArrayType()
        {
            return IsArrayType(false);
        }

        /// <summary>
        /// 配列か？
        /// </summary>
        /// <returns></returns>
        public bool IsArrayType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                return VariantTypeCode.Array == constVar.GetTypeCode();
            }
            );
        }

        /// <summary>
        /// Nothingか？
        /// </summary>
        /// <returns></returns>
        public bool IsNothingType()
        {
            // Compares the raw tag, so a ByRef- or Variant-flagged Nothing does not match. Callers
            // such as Debugger_VariantValue unwrap ByRef first.
            return ((type == VariantTypeCode.Object) && (objValue == null));
        }

        /// <summary>
        /// Emptyか？
        /// </summary>
        /// <returns></returns>
        public bool IsEmptyType()
        {
            return IsEmptyType(false);
        }

        /// <summary>
        /// Emptyか？
        /// </summary>
        /// <returns></returns>
        public bool IsEmptyType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                return constVar.GetTypeCode() == VariantTypeCode.Empty;
            }
            );
        }

        /// <summary>
        /// Nullか？
        /// </summary>
        /// <returns></returns>
        public bool IsNullType()
        {
            return IsNullType(false);
        }

        /// <summary>
        /// Nullか？
        /// </summary>
        /// <returns></returns>
        public bool IsNullType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                return VariantTypeCode.Null == constVar.GetTypeCode();
            }
            );
        }

        /// <summary>
        /// エラーか？
        /// </summary>
        /// <returns></returns>
        public bool IsErrorType()
        {
            return IsErrorType(false);
        }

        /// <summary>
        /// エラーか？
        /// </summary>
        /// <returns></returns>
        public bool IsErrorType(bool getDefaultPropertyValue)
        {
            return MatchesType(getDefaultPropertyValue, delegate(Variant constVar)
            {
                // Missing counts as an error value, in line with the error code stored in it.
                var typeCode = constVar.GetTypeCode();
                if (typeCode == VariantTypeCode.Error || typeCode == VariantTypeCode.Missing)
                {
                    return true;
                }
                return false;
            }
            );
        }

        /// <summary>
        /// Missingか？
        /// </summary>
        /// <returns></returns>
        public bool IsMissingType()
        {
            if (VariantTypeCode.Missing == this.GetTypeCode())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// オブジェクト型か？
        /// Variantではなく自分自身の型
        /// </summary>
        /// <returns></returns>
        public bool IsObjectType()
        {
            // Goes through GetTypeCode, so flag bits do not hide an object kind.
            if (VariantTypeCode.Object == this.GetTypeCode())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// ComObjectClassのラッパークラスのインスタンスか？
        /// </summary>
        /// <returns></returns>
        public bool IsComObjectType()
        {
            // Counts runtime wrappers implementing IVBAComObject as well as real COM objects per
            // Marshal.IsComObject. Nothing is excluded because ToObject returns null for it.
            if (IsObjectType())
            {
                var obj = this.ToObject();
                if (obj == null)
                {
                    return false;
                }
                return ((obj is IVBAComObject) || (Marshal.IsComObject(obj)));
            }
            return false;
        }

        /// <summary>
        /// ByRef型か？
        /// Variantではなく自分自身の型
        /// </summary>
        /// <returns></returns>
        public bool IsByRefType()
        {
            return (0 != (this.type & VariantTypeCode.MaskByRef));
        }

        /// <summary>
        /// Variant型か？
        /// ByRef型の場合に有効
        /// Variantではなく自分自身の型
        /// </summary>
        /// <returns></returns>
        public bool IsVariantType()
        {
            return (0 != (this.type & VariantTypeCode.MaskVariant));
        }

        /// <summary>
        /// Byte型の配列か
        /// </summary>
        /// <returns></returns>
        public bool IsByteArrayType()
        {
			// Expects objValue to be a VariantArray: the declared element kind is read from
			// ArrayValue(), which is null for a UDTArray or a non-array. The To* converters only
			// call this from their Array case.
			VariantArray array = this.ArrayValue();
            return VariantTypeCode.Byte == array.DeclaredTypeCode;
        }

        /// <summary>
        /// プロシージャ型か？
        /// Variantではなく自分自身の型
        /// </summary>
        /// <returns></returns>
        public bool IsProcAddressType()
        {
            return (0 != (this.type & VariantTypeCode.MaskByProcAdd));
        }

        /// <summary>
        /// 文字列型か？
        /// Variantではなく自分自身の型
        /// </summary>
        /// <returns></returns>
        public bool IsStrPtrAddressType()
        {
            return (0 != (this.type & VariantTypeCode.MaskByStrPtrAdd));
        }

        public bool IsVarPtrAddressType()
        {
            return (0 != (this.type & VariantTypeCode.MaskByVarPtrAdd));
        }
        #endregion Verify type

        #region get value
        /// <summary>
        /// Boolean型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public bool BooleanValue()
        {
            // No kind check: the caller must know the kind is Boolean, as the To* switches ensure
            // before calling it.
            return prValue_boolValue;
        }
        /// <summary>
        /// Byte型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public byte ByteValue()
        {
            return prValue_byteValue;
        }
        /// <summary>
        /// Integer型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public short IntegerValue()
        {
            return prValue_shortValue;
        }
        /// <summary>
        /// Long型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public int LongValue()
        {
            return prValue_intValue;
        }
        /// <summary>
        /// LongLong型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public long LongLongValue()
        {
            return prValue_longValue;
        }
        /// <summary>
        /// Single型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public float SingleValue()
        {
            return prValue_floatValue;
        }
        /// <summary>
        /// Double型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public double DoubleValue()
        {
            return prValue_doubleValue;
        }
        /// <summary>
        /// Currency型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public long CurrencyValue()
        {
            return prValue_currencyValue;
        }
        /// <summary>
        /// Decimal型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public decimal DecimalValue()
        {
            // Unboxes objValue, so it is valid only while the kind is Decimal.
            return (decimal)objValue;
        }
        /// <summary>
        /// String型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public string StringValue()
        {
            // Returns null both for a String holding null and for a slot that holds no string.
            return objValue as string;
        }
        /// <summary>
        /// StringByte型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public byte[] ByteStringValue()
        {
            return objValue as byte[];
        }
        /// <summary>
        /// Date型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public double DateValue()
        {
            return prValue_dateValue;
        }
        /// <summary>
        /// Object型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public object ObjectValue()
        {
            return objValue;
        }
        /// <summary>
        /// Array型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public VariantArray ArrayValue()
        {
            return objValue as VariantArray;
        }
        /// <summary>
        /// Error型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public int ErrorValue()
        {
            return prValue_errorValue;
        }
        /// <summary>
        /// ByRef型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public Variant ByRefValue()
        {
            // Returns a copy of the target held in the shared ByRefVariant box. Changing that copy
            // does not change the target, which is why writers assign back through the box's Value
            // property.
            return (objValue as ByRefVariant).Value;
        }
        /// <summary>
        /// Removes one ByRef level; a non-ByRef value comes back unchanged.
        /// </summary>
        public static Variant GetByValValue(Variant v)
        {
            if (v.IsByRefType())
            {
                return v.ByRefValue();
            }
            return v;
        }

        #endregion get value

        #region get inner value

        /// <summary>
        /// Object型から直の値を取り出す
        /// </summary>
        /// <returns></returns>
        public object InnerObjectValue()
        {
            return objValue;
        }

        /// <summary>
        /// Currency型から浮動小数点の値へ変換する
        /// </summary>
        /// <returns></returns>
        private double CurrencyRealValue()
        {
            // Undoes the Currency scaling; for example, stored 15000 gives 1.5.
            return (this.CurrencyValue() / 10000.0);
        }

        #endregion get inner value

        #region get value (not variant type)

        /// <summary>
        /// エラーコードを取り出す
        /// </summary>
        /// <returns></returns>
        public int GetError()
        {
            // Follows ByRef recursively. Error and Missing return their stored code, and every
            // other kind returns 0.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetError();
            }
            if (IsErrorType())
            {
                return this.ErrorValue();
            }
            return 0;
        }

        /// <summary>
        /// Object型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public object GetObject()
        {
            // Returns null both for Nothing and for non-object kinds, so callers cannot tell the
            // two apart from the result.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetObject();
            }
            if (VariantTypeCode.Object == this.GetTypeCode())
            {
                return this.ObjectValue();
            }
            return null;
        }
        /// <summary>
        /// Object型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public static object GetObject(Variant v)
        {
            return v.GetObject();
        }

        public static RuntimeModuleBase GetRuntimeModuleBase(Variant v)
        {
            // Prefers the module a wrapper reports through GetRuntimeModuleBase, then the object
            // itself if it is a RuntimeModuleBase, otherwise null.
            var obj = GetObject(v);
            if (obj == null)
            {
                return null;
            }
            var vbaComObject = obj as IVBAComObject;
            if (vbaComObject != null)
            {
                return vbaComObject.GetRuntimeModuleBase();
            }
            return obj as RuntimeModuleBase;
        }


        /// <summary>
        /// UDT型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public object GetUDT()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetUDT();
            }
            if (VariantTypeCode.UDT == this.GetTypeCode())
            {
                return this.InnerObjectValue();
            }
            return null;
        }

        /// <summary>
        /// COMオブジェクトのデフォルトメンバを取り出す
        /// </summary>
        /// <returns></returns>
        public bool GetDefaultMemberValueNoThrow(out Variant result)
        {
            // Follows default members repeatedly until a non-object value is reached and returns
            // true with that value. A failing lookup returns false with a Nothing result. A
            // non-object input is returned as itself with true.
            if (this.IsByRefType())
            {
                return this.ByRefValue().GetDefaultMemberValueNoThrow(out result);
            }
            if (this.IsObjectType())
            {
                int error;
                using (TemporaryVariant defTempObj = VBAInteropUtil.GetDefaultMemberOfComObject(out error, this))
                {
                    if (0 == error)
                    {
                        return defTempObj.GetVariant().GetDefaultMemberValueNoThrow(out result);
                    }
                    result = CreateObject(null);
                    return false;
                }
            }
            result = this;
            return true;
        }
        /// <summary>
        /// COMオブジェクトのデフォルトメンバを取り出す
        /// </summary>
        /// <returns></returns>
        public static Variant GetDefaultMemberValue(Variant var)
        {
            return var.GetDefaultMemberValue();
        }

        /// <summary>
        /// カッコ付き()式
        /// </summary>
        /// <returns></returns>
        public static Variant GetParenthesizedExpressionsValue(Variant var, VBAObjectManager objMng)
        {
            // Fetches only one level of default member, unlike GetDefaultMemberValue. It registers
            // the temporary with objMng before returning its variant.
            if (var.IsByRefType())
            {
                return GetParenthesizedExpressionsValue(var.ByRefValue(), objMng);
            }
            if (var.IsObjectType())
            {
                int error;
                using (TemporaryVariant defTempObj = VBAInteropUtil.GetDefaultMemberOfComObject(out error, var))
                {
                    // Error 438 from the lookup is reported as 450; any other non-zero code is
                    // raised unchanged by Ensure.
                    if (error == 438)
                    {
                        //COMオブジェクトからプロパティを取得できないとき
                        error = 450;
                    }
                    VBARuntime.Runtime.VBARuntimeException.Ensure(error == 0, error);
                    objMng.Add(defTempObj);
                    return defTempObj.GetVariant();
                }
            }
            return var;
        }
        /// <summary>
        /// COMオブジェクトのデフォルトメンバを取り出す
        /// </summary>
        /// <returns></returns>
        public Variant GetDefaultMemberValue()
        {
            // Throwing form of the lookup. It resolves default members recursively until a
            // non-object value and raises the lookup's error code through Ensure.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetDefaultMemberValue();
            }
            if (this.IsObjectType())
            {
                int error;
                using (TemporaryVariant defTempObj = VBAInteropUtil.GetDefaultMemberOfComObject(out error, this))
                {
                    if (error != 0)
                    {
                        VBARuntime.Runtime.VBARuntimeException.Ensure(error == 0, error);
                    }
                    var var = defTempObj.GetVariant();
                    return var.GetDefaultMemberValue();
                }
            }
            return this;
        }
        private Variant GetDefaultMemberValueWithoutObject()
        {
            // Used by the Object case of each To* converter. Error 91 is raised when the resolved
            // value is still an object, so converters never recurse on an object.
            var resultValue = this.GetDefaultMemberValue();
            if (resultValue.IsObjectType())
            {
                VBARuntime.Runtime.VBARuntimeException.ThrowException(91);
            }
            return resultValue;
        }

        /// <summary>
        /// 配列型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public VariantArray GetArray()
        {
            // Follows ByRef recursively and returns null for non-arrays and for UDTArray contents.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetArray();
            }
            if (VariantTypeCode.Array == this.GetTypeCode())
            {
                return this.ArrayValue();
            }
            return null;
        }
        /// <summary>
        /// 配列型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public static VariantArray GetArray(Variant var)
        {
            return var.GetArray();
        }

        /// <summary>
        /// 配列型から値を取り出す
        /// </summary>
        /// <returns></returns>
        public IArray GetInnerArray()
        {
            // Unlike GetArray, returns either array class through IArray.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.GetInnerArray();
            }
            if (VariantTypeCode.Array == this.GetTypeCode())
            {
                return this.InnerObjectValue() as IArray;
            }
            return null;
        }

        #endregion get value (not variant type)

        #region change value other type

        /// <summary>
        /// String型に変更する
        /// </summary>
        /// <param name="value">値</param>
        public void InitString(string value)
        {
            // Overwrites the whole tag, so ByRef and Variant flags are dropped, and leaves
            // prLongValue as it was.
            this.type = VariantTypeCode.String;
            this.objValue = value;
        }

        /// <summary>
        /// ByRef型にする
        /// </summary>
        public Variant ChangeByRefType()
        {
            // Boxes a copy of the current value into a new ByRefVariant before setting the flag,
            // so the boxed target itself is not ByRef. Calling it on a value already flagged ByRef
            // changes nothing. The flagged result is this struct or the returned copy; other
            // copies are unaffected.
            if (false == this.IsByRefType())
            {
                this.objValue = new ByRefVariant(this);
                this.type |= VariantTypeCode.MaskByRef;
            }
            return this;
        }

        /// <summary>
        /// オブジェクト型の変数のオブジェクトタイプを設定する
        /// </summary>
        /// <param name="objType"></param>
        public void SetObjectType(int objType)
        {
            this.SetObjectTypeInner(objType);
        }

        /// <summary>
        /// For ByRef values, the target copy is changed and written back to the box, and this
        /// copy's slot is updated only when the target accepted the id. An object holding a
        /// UDTArray or VariantArray refuses a type id and returns false, as do non-objects.
        /// </summary>
        private bool SetObjectTypeInner(int objType)
        {
            if (this.IsByRefType())
            {
                var refData = this.objValue as ByRefVariant;
                var byRefVar = refData.Value;
                bool isSet = byRefVar.SetObjectTypeInner(objType);
                // Written back because ByRefValue returned a copy of the target.
                refData.Value = byRefVar;
                if (isSet)
                {
                    this.objectType = objType;
                    return true;
                }
                return false;
            }
            if (this.IsObjectType())
            {
                var obj = this.GetObject();
                if (obj != null)
                {
                    if (obj is UDTArray || obj is VariantArray)
                    {
                        return false;
                    }
                }
                this.objectType = objType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// オブジェクトにオブジェクトタイプが設定されているか
        /// </summary>
        /// <param name="checkArray"></param>
        /// <returns></returns>
        public bool HasObjectType(bool checkArray)
        {
            // Ids 0 and 1 both count as unset, so only ids of 2 and up return true. With
            // checkArray, an array's declared element object type is tested by the same rule.
            if (this.IsByRefType())
            {
                return (this.objValue as ByRefVariant).Value.HasObjectType(checkArray);
            }
            if (this.IsObjectType())
            {
                var obj = this.GetObject();
                if (obj != null)
                {
                    if (obj is UDTArray || obj is VariantArray)
                    {
                        return false;
                    }
                }
                return this.objectType > 1;
            }
            if (checkArray && IsArrayType())
            {
                int declaredObjectType = 0;
                var array = this.GetArray();
                if (array != null)
                {
                    declaredObjectType = array.DeclaredObjectType;
                }
                return declaredObjectType > 1;
            }
            return false;
        }

        /// <summary>
        /// オブジェクトに設定されているオブジェクトタイプを取得する
        /// </summary>
        /// <returns></returns>
        public int GetObjectType()
        {
            // Returns 0 whenever HasObjectType(false) fails, which includes every array and every
            // object with id 0 or 1.
            if (!HasObjectType(false))
            {
                return 0;
            }
            if (this.IsByRefType())
            {
                return (this.objValue as ByRefVariant).Value.GetObjectType();
            }
            return this.objectType;
        }
        public static string CreateObjectType(Guid guid)
        {
            // The "B" format gives the braced, hyphenated form, which is the '{'-prefixed shape
            // the debugger helpers test for.
            return guid.ToString("B");//B {0000000-....-000000}
        }


        /// <summary>
        /// 値を変更する
        /// </summary>
        /// <param name="value">新しい値</param>
        public void SetValueWithRefCounter(Variant value)
        {
            // Assignment that also adds a reference to an incoming object or array and releases
            // the one being replaced, through VBAObjectManager.
            SetValueInner(value, true);
        }

        /// <summary>
        /// 値を変更する
        /// </summary>
        /// <param name="value">新しい値</param>
        public void SetValue(Variant value)
        {
            SetValueInner(value, false);
        }

        /// <summary>
        /// Assigns value while keeping this variable's declared shape. A ByRef variable stores the
        /// value, unwrapped one level, into the shared box, converted first unless declared
        /// Variant. A plain variable replaces the whole struct after any object type check. The
        /// Variant flag is saved first because both paths overwrite the tag.
        /// </summary>
        private void SetValueInner(Variant value, bool needRefCounter)
        {
            bool originalIsVariant = this.IsVariantType();
            if (this.IsByRefType())
            {
                if (value.IsByRefType())
                {
                    value = value.ByRefValue();
                }
                // A typed ByRef parameter keeps its declared kind. For example, a ByRef Integer
                // assigned the Double 2.5 stores the Integer 2, because Conversions.ToShort rounds
                // halves to even.
                if (!this.IsVariantType())
                {
                    var newType = this.GetTypeCode();
                    int newObjType = this.objectType;
					value.ChangeType(newType, newObjType);
                }
                // AddRef on the incoming value comes before ReleaseRef on the old one, so
                // assigning a variable its own object does not drop the last reference first.
                if (needRefCounter)
                {
                    var variantType = value.GetTypeCode();
                    if (variantType == VariantTypeCode.Object || variantType == VariantTypeCode.Array)
                    {
                        VBAObjectManager.AddRef(value);
                    }
                    variantType = this.GetTypeCode();
                    if (variantType == VariantTypeCode.Object || variantType == VariantTypeCode.Array)
                    {
                        VBAObjectManager.ReleaseRef(this);
                    }
                }
                var refData = this.objValue as ByRefVariant;
                refData.Value = value;
                // Copies the stored value's tag so this copy reports the new kind while keeping
                // the ByRef flag.
                this.type = value.type | VariantTypeCode.MaskByRef;
            }
            else
            {
                if (value.IsByRefType())
                {
                    value = value.ByRefValue();
                }
                // Only object-to-object assignment is type checked. VerifyObjectType may swap
                // value for a module wrapper that fits, and the variable's own type id is kept on
                // the result.
                if (this.GetTypeCode() == VariantTypeCode.Object
                    && value.GetTypeCode() == VariantTypeCode.Object)
                {
                    var newObjType = this.objectType;
                    VerifyObjectType(ref value, newObjType);
                    value.objectType = newObjType;
                }
                if (needRefCounter)
                {
                    var variantType = value.GetTypeCode();
                    if (variantType == VariantTypeCode.Object || variantType == VariantTypeCode.Array)
                    {
                        VBAObjectManager.AddRef(value);
                    }
                    variantType = this.GetTypeCode();
                    if (variantType == VariantTypeCode.Object || variantType == VariantTypeCode.Array)
                    {
                        VBAObjectManager.ReleaseRef(this);
                    }
                }
                // Replacing the whole struct drops any flag bits this had; only the Variant flag
                // is restored afterwards.
                this = value;
            }
            if (originalIsVariant)
            {
                this.type |= VariantTypeCode.MaskVariant;
            }
        }

        /// <summary>
        /// Raises type mismatch when an object does not fit the declared type id. Non-objects,
        /// Nothing and ids 0 or 1 pass without checks. An id with a GUID passes only on an IUnknown
        /// match. Otherwise the id's name is matched against the runtime module, and a wrapper can
        /// be swapped for a project module built on the same COM object.
        /// </summary>
        internal static void VerifyObjectType(ref Variant value, int objType)
        {
            if (value.GetTypeCode() != VariantTypeCode.Object)
            {
                return;
            }
            if(value.IsNothingType() || objType <= 1)
            {
                return;
            }
			var verifyVar = value;
			ByRefVariant byRefVar = null;
			// A ByRef value is checked through its target, and any replacement is written to the
			// shared box rather than to value.
			if (verifyVar.IsByRefType())
			{
				byRefVar = verifyVar.objValue as ByRefVariant;
				verifyVar = verifyVar.ByRefValue();
			}
			if (Util.VBAInteropUtil.HasGUIDFunction(objType))
			{
				//IUnknownは常にエラーにせずOKにする
				var comObj = verifyVar.GetObject() as IVBAComObject;
				if (comObj != null)
				{
                    if (comObj.IsTypeOfIUnknown(objType))
					{
						return;
					}
				}
				else
				{
                    if (Util.VBAInteropUtil.IsTypeOfIUnknownFunction(verifyVar, objType))
                    {
                        return;
                    }
				}
			}
			else
			{
				string objtypeStr = Util.VBAInteropUtil.GetGUIDStringFunction.Invoke(objType);
				// An id with no known name is accepted without checks.
				if (objtypeStr == null || objtypeStr.Length == 0)
				{//不明
					return;
				}
				if (Util.VBAInteropUtil.IsTypeOfRuntimeModuleBaseFunction(verifyVar, objtypeStr))
				{//適合する
					return;
				}
				var thisComObj = verifyVar.GetObject() as IVBAComObject;
				//selfCast
				if (thisComObj != null && thisComObj.GetRuntimeProject() != null)
				{
                    var objRuntime = thisComObj.GetRuntimeProject();
					var enumerator = objRuntime.GetModuleEnumerator();
					IVBAComObject checkCom = null;
					// Walks the modules of the wrapper's project looking for one whose base COM
					// object equals this object. The first such module decides the outcome. If it
					// does not fit the type, the loop ends and the last check runs; otherwise it
					// replaces the value.
					while (enumerator.MoveNext())
					{
						checkCom = enumerator.Current.Value;
						if (checkCom == null || checkCom.GetRuntimeModuleBase() == null)
						{
							continue;
						}
						if (checkCom.GetRuntimeModuleBase().BaseComObject == null)
						{
							continue;
						}
						if (thisComObj.EqualsComObject(checkCom.GetRuntimeModuleBase().BaseComObject))
						{
							// The replacement keeps the original object's type id.
							var selfVar = Variant.CreateObject(checkCom, verifyVar.GetObjectType());
							if (!Util.VBAInteropUtil.IsTypeOfRuntimeModuleBaseFunction(selfVar, objtypeStr))
							{
								break;
							}
							// The replacement gains a reference and the old object loses one,
							// keeping counts balanced across the swap.
							VBAObjectManager.AddRef(selfVar);
							VBAObjectManager.ReleaseRef(verifyVar);
							if (byRefVar != null)
							{
								byRefVar.Value = selfVar;
								return;
							}
							else
							{
								value = selfVar;
								return;
							}
						}
					}
				}
                //selfCast
                if (thisComObj != null && thisComObj.CastRuntimeModuleBase())
                {
                    // Last check: a wrapper whose CastRuntimeModuleBase reports true is matched
                    // against the type name once more before mismatch is raised.
                    if (Util.VBAInteropUtil.IsTypeOfRuntimeModuleBaseFunction(verifyVar, objtypeStr))
                    {
                        return;
                    }
                }
            }
			throwTypeMismatch();
            return;
        }

        /// <summary>
        /// 値を変更する
        /// </summary>
        /// <param name="value">新しい値</param>
        public void SetByRefValue(Variant value)
        {
            // A ByRef value replaces this whole variable, so both now share the same box and later
            // writes through either reach the same target. Any other value goes through SetValue.
            if (value.IsByRefType())
            {
                this = value;
                return;
            }
            this.SetValue(value);
            return;
        }

        /// <summary>
        /// COMのデフォルトメンバの値を変更
        /// </summary>
        /// <param name="value">新しい値</param>
        public void SetComDefaultPropertyValue(Variant value)
        {
            // Only IVBAComObject wrappers are accepted; a raw COM object, Nothing or a non-object
            // raises error 91.
            var comObj = this.GetObject() as IVBAComObject;
            if (comObj != null)
            {
                comObj.SetDefaultMember(value);
                return;
            }
            throw VBARuntime.Runtime.VBARuntimeException.CreateException(91);//オブジェクト変数または With ブロック変数が設定されていません。
        }

        /// <summary>
        /// COMのデフォルトメンバの値を変更
        /// </summary>
        /// <param name="value">新しい値</param>
        public static void SetComDefaultPropertyValue(Variant comObjectVar, Variant valueVar)
        {
            comObjectVar.SetComDefaultPropertyValue(valueVar);
        }
        /// <summary>
        /// 新しい型を指定して、型を変える
        /// 型の変更が出来る場合に使用する
        /// </summary>
        /// <param name="newType">新しい型</param>
        public static bool CanChangeType(VariantTypeCode newType)
        {
            // Lists the target kinds that ChangeType converts in place, with Variant treated as a
            // no-op. Decimal, Object, Array, Error, Null and Empty are not listed.
            switch (newType)
            {
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.String:
                case VariantTypeCode.ByteString:
                case VariantTypeCode.Date:
                case VariantTypeCode.Variant:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// 新しい型を指定して、型を変える
        /// </summary>
        /// <param name="newType">新しい型</param>
        public void ChangeType(VariantTypeCode newType, int objType)
        {
            // Delegates to the box's ChangeType on the target, then refreshes this copy's tag only
            // when the target's kind or type id changed. Ids 1 and 0 count as equal in that
            // comparison.
            if (this.IsByRefType())
            {
                var byrefVar = this.objValue as ByRefVariant;
                var oldVarType = byrefVar.Value.type;
                int oldObjType = byrefVar.Value.objectType;
                if (oldObjType == 1)
                {
                    oldObjType = 0;
                }
                byrefVar.ChangeType(newType, objType);
                var newVarType = byrefVar.Value.type;
                int newObjType = byrefVar.Value.objectType;
                if (newObjType == 1)
                {
                    newObjType = 0;
                }
                if (oldVarType != newVarType || oldObjType != newObjType)
                {
                    this.type = newVarType | VariantTypeCode.MaskByRef;
                    if (newVarType == VariantTypeCode.Object)
                    {
                        this.objectType = newObjType;
                    }
                }
                return;
            }

            //ユーザ定義型(UDT)はUDTCasterで処理済み
            if (this.GetTypeCode() == newType)
            {
                // When the kind is unchanged, only an Object needs work: the current object is
                // verified against the new id, which is then stored.
                if (newType == VariantTypeCode.Object)
                {
                    VerifyObjectType(ref this, objType);
                    this.objectType = objType;
                    return;
                }
                return;
            }

            // Each case computes the converted value from the current contents before the tag is
            // overwritten at the end, because the To* methods dispatch on the current tag. A
            // failing conversion throws before any field is written, so the variable stays as it
            // was.
            switch (newType)
            {
                // Missing and Variant targets leave value and tag untouched.
                case VariantTypeCode.Missing:
                case VariantTypeCode.Variant:
                    return;
                case VariantTypeCode.Boolean:
                    this.prValue_boolValue = this.ToBoolean();
                    break;
                case VariantTypeCode.Byte:
                    this.prValue_byteValue = this.ToByte();
                    break;
                case VariantTypeCode.Integer:
                    this.prValue_shortValue = this.ToInteger();
                    break;
                case VariantTypeCode.Long:
                    this.prValue_intValue = this.ToLong();
                    break;
                case VariantTypeCode.LongLong:
                    this.prValue_longValue = this.ToLongLong();
                    break;
                case VariantTypeCode.Single:
                    this.prValue_floatValue = this.ToSingle();
                    break;
                case VariantTypeCode.Double:
                    this.prValue_doubleValue = this.ToDouble();
                    break;
                case VariantTypeCode.Currency:
                    this.prValue_currencyValue = this.ToCurrencyValue();
                    break;
                case VariantTypeCode.String:
                    // Clears the int view of prLongValue so no type id or numeric data from the
                    // old kind is left in the slot.
                    this.objValue = this.ToString();
                    this.objectType = 0;
                    break;
                case VariantTypeCode.ByteString:
                    {
                        var str = this.ToString();
                        // Converts through the String text and encodes it as UTF-16LE bytes; for
                        // example, 'AB' becomes 41 00 42 00.
                        this.objValue = Encoding.Unicode.GetBytes(str);
                        this.objectType = 0;
                    }
                    break;
                case VariantTypeCode.Date:
                    this.prValue_dateValue = this.ToDate().ToOADate();
                    break;
                // Any target kind without a case, such as Decimal, or Object from a different
                // kind, raises type mismatch.
                default:
                    throwTypeMismatch();
                    break;
            }
            this.type = newType;
            return;
        }

        /// <summary>
        /// comdefault の値を変更する
        /// </summary>
        internal void ChangeComDefaultPropertyValue()
        {
            // Replaces a wrapper or COM object with its resolved default value and throws if the
            // lookup fails. Nothing is left as is because IsComObjectType excludes it.
            if (this.IsComObjectType())
            {
                this = this.GetDefaultMemberValue();
            }
        }
        /// <summary>
        /// byref の値を変更する
        /// </summary>
        internal void ChangeByRefValue()
        {
            if (this.IsByRefType())
            {
                this = this.ByRefValue();
            }
        }
        /// <summary>
        /// byref の値を変更する
        /// </summary>
        public static Variant GetByVal(Variant var)
        {
            if (var.IsByRefType())
            {
                return var.ByRefValue();
            }
            return var;
        }
        /// <summary>
        /// byref case comdefault の値を変更する
        /// </summary>
        internal void ChangeValue()
        {
            // Order matters: unwrapping ByRef first lets a ByRef to an object be recognised as a
            // COM object in the second step.
            ChangeByRefValue();
            ChangeComDefaultPropertyValue();
        }
        public static Variant ChangeParamArrayType(Variant var)
        {
            // Marks the array through the VariantArray reference shared by every copy, so the
            // caller's variable sees the change too. An array variant is expected.
            var.GetArray().SetParamArray();
            return var;
        }

        #endregion change value other type

        #region to other type

        /// <summary>
        /// ブール型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public bool ToBoolean()
        {
            return this.ToBoolean(false);
        }

        /// <summary>
        /// ブール型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <param name="falseIfNull">真ならNullをExceptionにせずfalseと判定する</param>
        /// <returns></returns>
        public bool ToBoolean(bool falseIfNull)
        {
            // Pattern shared by the To* converters. ByRef is unwrapped recursively, objects
            // resolve to their default value, and Empty gives false or zero. Null raises invalid
            // use of Null; Error, Missing and non-byte arrays raise type mismatch. A kind with no
            // case reaches throwInternalError.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToBoolean(falseIfNull);
            }
            switch (this.GetTypeCode())
            {
                case VariantTypeCode.Boolean:
                    return this.BooleanValue();
                case VariantTypeCode.Byte:
                    return (0 != (this.ByteValue()));
                case VariantTypeCode.Integer:
                    return (0 != (this.IntegerValue()));
                case VariantTypeCode.Long:
                    return (0 != (this.LongValue()));
                case VariantTypeCode.LongLong:
                    return (0 != (this.LongLongValue()));
                case VariantTypeCode.Single:
                    return (0.0 != (this.SingleValue()));
                case VariantTypeCode.Double:
                    return (0.0 != (this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    // Any non-zero decimal converts to true.
                    return Convert.ToBoolean(this.DecimalValue());
                case VariantTypeCode.Currency:
                    return (0 != (this.CurrencyValue()));
                case VariantTypeCode.String:
                    return this.ToBoolean(this.StringValue());
                case VariantTypeCode.ByteString:
                    return this.ToBoolean(Variant.ToString(this.ByteStringValue()));
                case VariantTypeCode.Date:
                    return (0.0 != (this.DateValue()));
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToBoolean();
                case VariantTypeCode.Array:
                    // A Byte array converts to false without reading its elements.
                    if (this.IsByteArrayType())
                    {
                        return false;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return false;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Null:
                    // falseIfNull lets callers treat Null as false instead of raising.
                    if (falseIfNull)
                    {
                        return false;
                    }
                    throwInvalidUseOfNull();
                    break;
            }
            this.throwInternalError();
            return false;
        }
        /// <summary>
        /// ブール型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static bool ToBoolean(Variant var)
        {
            return var.ToBoolean();
        }

        /// <summary>
        /// ブール型に変換する
        /// </summary>
        /// <param name="falseIfNull">真ならNullをExceptionにせずfalseと判定する</param>
        /// <returns></returns>
        public static bool ToBoolean(Variant var, bool falseIfNull)
        {
            return var.ToBoolean(falseIfNull);
        }

        /// <summary>
        /// ブール型に変換する
        /// </summary>
        /// <param name="text">文字列型の変数</param>
        /// <returns></returns>
        private bool ToBoolean(string text)
        {
            // A null string raises invalid procedure call. Otherwise the text is matched against
            // TRUE and FALSE, then parsed as a number where any non-zero value is true. For
            // example, 'true' becomes 'TRUE' and returns true, and '0.0' returns false.
            if (text == null)
            {
                throwInvalidProcedureCallOrArgument();
                return false;
            }

            bool bDate = false;
            // Text wrapped in '#' marks is unwrapped and then only accepts exactly 'TRUE' or
            // 'FALSE'; any other content raises type mismatch instead of falling back to numbers.
            if (text.StartsWith("#") && text.EndsWith("#"))
            {
                bDate = true;
                text = text.Substring(1, text.Length - 2);
            }
            // Only text of length 4 or 5 is upper-cased; other lengths cannot match either word.
            // String.CompareTo uses a culture-sensitive, case-sensitive comparison, which is why
            // case must already be upper.
            if (Variant.UpperTrueString.Length == text.Length
                || Variant.UpperFalseString.Length == text.Length)
            {
                if (false == bDate)
                {
                    text = text.ToUpper();//ここでToUpper
                }
            }
            int nCmpFlag = text.CompareTo(Variant.UpperTrueString);
            if (0 == nCmpFlag)
            {
                return true;
            }
            nCmpFlag = text.CompareTo(Variant.UpperFalseString);
            if (0 == nCmpFlag)
            {
                return false;
            }
            if (bDate)
            {
                throwTypeMismatch();
                return false;
            }

            return (0.0 != (Variant.ToDouble(text)));
        }

        /// <summary>
        /// Byte型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public byte ToByte()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToByte();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                // True becomes 255 here rather than -1, since Byte is unsigned.
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return 0x00;
                    }
                    return 0xff;
                case VariantTypeCode.Byte:
                    return this.ByteValue();
                case VariantTypeCode.Integer:
                    // Integer uses the plain range check: 0 to 255 pass and anything else raises
                    // overflow, with no rounding involved.
                    return Variant.ToByte((int)(this.IntegerValue()));
                case VariantTypeCode.Long:
                    return ToByteFromNumericType((object)(this.LongValue()));
                case VariantTypeCode.LongLong:
                    return ToByteFromNumericType((object)(this.LongLongValue()));
                case VariantTypeCode.Single:
                    return ToByteFromNumericType((object)(this.SingleValue()));
                case VariantTypeCode.Double:
                    return ToByteFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    return ToByteFromNumericType((object)(this.DecimalValue()));
                case VariantTypeCode.Currency:
                    // Currency is divided by 10000 and then rounded by the VB conversion; for
                    // example, stored 25000 (2.5) gives 2 under round-half-to-even.
                    return this.ToByte(this.CurrencyRealValue());
                case VariantTypeCode.String:
                    // Strings are parsed to Double first and then rounded by the same numeric
                    // conversion; for example, '3.5' gives 4.
                    return this.ToByte(Variant.ToDouble(this.StringValue())); //四捨五入されてなかった
                case VariantTypeCode.ByteString:
                    return this.ToByte(Variant.ToDouble(Variant.ToString(this.ByteStringValue()))); //四捨五入されてなかった
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToByte(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToByte();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// Byte型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static byte ToByte(Variant var)
        {
            return var.ToByte();
        }

        /// <summary>
        /// コンバート関数では四捨五入
        /// </summary>
        /// <returns></returns>
        private byte ToByteFromNumericType(object value)
        {
            // Conversions.ToByte rounds halves to even and throws OverflowException outside 0 to
            // 255, which becomes the runtime overflow error. For example, 254.5 gives 254, while
            // 255.5 rounds to 256 and overflows.
            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToByte(value);
            }
            catch (System.OverflowException)
            {
                throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Byte型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static byte ToByte(int value)
        {
            // Plain range check with no rounding: 256 and -1 both raise overflow.
            if (0 <= value && value <= 0xff)
            {
                return (byte)value;
            }
            else
            {
                Variant.throwOverflow();
            }
            return 0x00;
        }
        /// <summary>
        /// Byte型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private byte ToByte(double value)
        {
            return ToByteFromNumericType((object)value);
        }

        /// <summary>
        /// Integer型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public short ToInteger()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToInteger();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return (short)0x00;
                    }
                    return (short)-1; //VBでは-1、vb.Netは1
                case VariantTypeCode.Byte:
                    // Byte and Integer widen losslessly, with no range check needed.
                    return this.ByteValue();
                case VariantTypeCode.Integer:
                    return this.IntegerValue();
                case VariantTypeCode.Long:
                    // Wider kinds go through Conversions.ToShort, which rounds halves to even and
                    // overflows outside -32768 to 32767.
                    return ToIntegerFromNumericType((object)(this.LongValue()));
                case VariantTypeCode.LongLong:
                    return ToIntegerFromNumericType((object)(this.LongLongValue()));
                case VariantTypeCode.Single:
                    return ToIntegerFromNumericType((object)(this.SingleValue()));
                case VariantTypeCode.Double:
                    return ToIntegerFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    return ToIntegerFromNumericType((object)(this.DecimalValue()));
                case VariantTypeCode.Currency:
                    return this.ToInteger(this.CurrencyRealValue());
                case VariantTypeCode.String:
                    return this.ToInteger(Variant.ToDouble(this.StringValue())); //四捨五入されてなかった
                case VariantTypeCode.ByteString:
                    return this.ToInteger(Variant.ToDouble(Variant.ToString(this.ByteStringValue()))); //四捨五入されてなかった
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToInteger(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToInteger();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return (short)0x00;
        }
        /// <summary>
        /// Integer型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static short ToInteger(Variant var)
        {
            return var.ToInteger();
        }
        /// <summary>
        /// Integer型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        internal static short ToInteger(int value)
        {
            return ToIntegerFromNumericType((object)value);
        }
        /// <summary>
        /// コンバート関数では四捨五入
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static short ToIntegerFromNumericType(object value)
        {
            // Shared by the instance converter and the internal ToInteger(int). For example, 40000
            // raises overflow and 2.5 gives 2.
            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToShort(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Integer型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private short ToInteger(double value)
        {
            return ToIntegerFromNumericType((object)value);
        }

        /// <summary>
        /// Long型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public int ToLong()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToLong();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return 0x00;
                    }
                    return -1;//VBでは-1、vb.Netは1
                case VariantTypeCode.Byte:
                    return this.ByteValue();
                case VariantTypeCode.Integer:
                    return this.IntegerValue();
                case VariantTypeCode.Long:
                    return this.LongValue();
                case VariantTypeCode.LongLong:
                    // Each wider kind has its own helper so common in-range values skip boxing
                    // into object.
                    return ToLongFromNumericType_long(LongLongValue());
                case VariantTypeCode.Single:
                    return ToLongFromNumericType_float(SingleValue());
                case VariantTypeCode.Double:
                    return ToLongFromNumericType_double(DoubleValue());
                case VariantTypeCode.Decimal:
                    return ToLongFromNumericType_decimal(DecimalValue());
                case VariantTypeCode.Currency:
                    return this.ToLong(this.CurrencyRealValue());
                case VariantTypeCode.String:
                    return this.ToLong(Variant.ToDouble(this.StringValue())); //四捨五入されてなかった
                case VariantTypeCode.ByteString:
                    return this.ToLong(Variant.ToDouble(Variant.ToString(this.ByteStringValue()))); //四捨五入されてなかった
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToLong(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToLong();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// Long型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static int ToLong(Variant var)
        {
            return var.ToLong();
        }
        /// <summary>
        /// Conversions.ToInteger on a decimal rounds halves to even and throws OverflowException
        /// beyond the Int32 range.
        /// </summary>
        private static int ToLongFromNumericType_decimal(decimal value)
        {
            //Decimalは.Netの組み込み型と落とし穴が全然別
            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static int ToLongFromNumericType_long(long value)
        {
            try
            {
                // Inside ±2,000,000,000 Convert.ToInt32 cannot overflow and needs no rounding.
                // Values near or past the Int32 limits go through the VB conversion, whose
                // OverflowException becomes runtime overflow.
                if (-2000000000L < value && value < 2000000000L)
                {
                    return Convert.ToInt32(value);
                }
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static int ToLongFromNumericType_float(float value)
        {
            try
            {
                // Convert.ToInt32 of a float or double also rounds halves to even, so both paths
                // round the same way.
                if (-2e+09f < value && value < 2e+09f)
                {
                    return Convert.ToInt32(value);
                }
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        public static int ToLongFromNumericType_double(double value)
        {
            try
            {
                // Examples: 2.5 gives 2, 3.5 gives 4, -2.5 gives -2, and 3e9 raises overflow
                // through the VB conversion.
                if (-2e+09 < value && value < 2e+09)
                {
                    return Convert.ToInt32(value);
                }
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Long型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private int ToLong(double value)
        {
            return ToLongFromNumericType_double(value);
        }

        /// <summary>
        /// LongLong型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public long ToLongLong()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToLongLong();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return 0x00;
                    }
                    return -1;//VBでは-1、vb.Netは1
                case VariantTypeCode.Byte:
                    return this.ByteValue();
                case VariantTypeCode.Integer:
                    return this.IntegerValue();
                case VariantTypeCode.Long:
                    return this.LongValue();
                case VariantTypeCode.LongLong:
                    return this.LongLongValue();
                case VariantTypeCode.Single:
                    // Floating and decimal kinds are boxed and rounded by Conversions.ToLong.
                    return ToLongLongFromNumericType((object)(this.SingleValue()));
                case VariantTypeCode.Double:
                    return ToLongLongFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    return ToLongLongFromNumericType((object)(this.DecimalValue()));
                case VariantTypeCode.Currency:
                    return this.ToLongLong(this.CurrencyRealValue());
                case VariantTypeCode.String:
                    return this.ToLongLong(Variant.ToDouble(this.StringValue())); //四捨五入されてなかった
                case VariantTypeCode.ByteString:
                    return this.ToLongLong(Variant.ToDouble(Variant.ToString(this.ByteStringValue()))); //四捨五入されてなかった
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToLongLong(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToLongLong();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// LongLong型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static long ToLongLong(Variant var)
        {
            return var.ToLongLong();
        }

        /// <summary>
        /// コンバート関数では四捨五入
        /// </summary>
        /// <returns></returns>
        private long ToLongLongFromNumericType(object value)
        {
            // Rounds halves to even and maps OverflowException beyond the Int64 range to runtime
            // overflow.
            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// LongLong型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private long ToLongLong(double value)
        {
            return ToLongLongFromNumericType((object)value);
        }

        /// <summary>
        /// Single型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public float ToSingle()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToSingle();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return 0x00;
                    }
                    return -1;//VBでは-1、vb.Netは1
                case VariantTypeCode.Byte:
                    // Integer kinds also go through the checked conversion.
                    return ToSingleFromNumericType((object)(this.ByteValue()));
                case VariantTypeCode.Integer:
                    return ToSingleFromNumericType((object)(this.IntegerValue()));
                case VariantTypeCode.Long:
                    return ToSingleFromNumericType((object)(this.LongValue()));
                case VariantTypeCode.LongLong:
                    return ToSingleFromNumericType((object)(this.LongLongValue()));
                case VariantTypeCode.Single:
                    return this.SingleValue();
                case VariantTypeCode.Double:
                    return ToSingleFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    return ToSingleFromNumericType((object)(this.DecimalValue()));
                case VariantTypeCode.Currency:
                    return this.ToSingle(this.CurrencyRealValue());
                case VariantTypeCode.String:
                    return this.ToSingle(Variant.ToDouble(this.StringValue())); //四捨五入されてなかった
                case VariantTypeCode.ByteString:
                    return this.ToSingle(Variant.ToDouble(Variant.ToString(this.ByteStringValue()))); //四捨五入されてなかった
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToSingle(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToSingle();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// Single型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static float ToSingle(Variant var)
        {
            return var.ToSingle();
        }
        /// <summary>
        /// Single型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        internal static float ToSingle(int value)
        {
            return ToSingleFromNumericType((object)value);
        }
        /// <summary>
        /// コンバート関数では四捨五入
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static float ToSingleFromNumericType(object value)
        {
            // A double beyond the Single range converts to infinity instead of throwing, so
            // infinity is mapped to overflow here; for example, 1e39 overflows.
            try
            {
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToSingle(value);
                if (float.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Single型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private float ToSingle(double value)
        {
            return ToSingleFromNumericType((object)value);
        }

        /// <summary>
        /// Double型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public double ToDouble()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToDouble();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return 0x00;
                    }
                    return -1;//VBでは-1、vb.Netは1
                case VariantTypeCode.Byte:
                    // Each source kind has its own helper so values in a common range return
                    // without boxing.
                    return ToDoubleFromNumericType_byte(this.ByteValue());
                case VariantTypeCode.Integer:
                    return ToDoubleFromNumericType_short(this.IntegerValue());
                case VariantTypeCode.Long:
                    return ToDoubleFromNumericType_int(this.LongValue());
                case VariantTypeCode.LongLong:
                    return ToDoubleFromNumericType_long(this.LongLongValue());
                case VariantTypeCode.Single:
                    return ToDoubleFromNumericType_float(this.SingleValue());
                case VariantTypeCode.Double:
                    return this.DoubleValue();
                case VariantTypeCode.Decimal:
                    return ToDoubleFromNumericType_decimal(this.DecimalValue());
                case VariantTypeCode.Currency:
                    return this.CurrencyRealValue();
                case VariantTypeCode.String:
                    return Variant.ToDouble(this.StringValue());
                case VariantTypeCode.ByteString:
                    return Variant.ToDouble(Variant.ToString(this.ByteStringValue()));
                case VariantTypeCode.Date:
                    return this.DateValue();
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToDouble();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// Double型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static double ToDouble(Variant var)
        {
            return var.ToDouble();
        }

        /// <summary>
        /// Double型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        internal static double ToDouble(int value)
        {
            return Variant.ToDoubleFromNumericType_int(value);
        }
        private static double ToDoubleFromNumericType_byte(byte value)
        {
            return value;
        }
        private static double ToDoubleFromNumericType_short(short value)
        {
            try
            {
                if (-32000 < value && value < 32000)
                {
                    return value;
                }
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                if (double.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static double ToDoubleFromNumericType_int(int value)
        {
            try
            {
                if (-2000000000 < value && value < 2000000000)
                {
                    return value;
                }
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                if (double.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static double ToDoubleFromNumericType_long(long value)
        {
            try
            {
                if (-2000000000L < value && value < 2000000000L)
                {
                    return value;
                }
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                if (double.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static double ToDoubleFromNumericType_float(float value)
        {
            try
            {
                if (-2e+09f < value && value < 2e+09f)
                {
                    return value;
                }
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                if (double.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        private static double ToDoubleFromNumericType_decimal(decimal value)
        {
            try
            {
                var result = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(value);
                if (double.IsInfinity(result))
                {
                    Variant.throwOverflow();
                }
                return result;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Double型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static double ToDouble(string valueType)
        {
            if (valueType == null)
            {
                Variant.throwTypeMismatch();
                return 0x00;
            }

            try
            {
                bool bSimpleType;
                String strWork = Variant.AdjustVBADoubleString(valueType, out bSimpleType);

                if (bSimpleType)
                {
                    return System.Convert.ToDouble(strWork);
                }

                return Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(strWork);
            }
            catch (System.InvalidCastException)
            {
                // Unparsable text raises type mismatch; FormatException and OverflowException are
                // both reported as overflow.
                Variant.throwTypeMismatch();
                return 0x00;
            }
            catch (System.FormatException)
            {
                Variant.throwOverflow();
                return 0x00;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0x00;
            }
        }


        /// <summary>
        /// Rewrites numeric text into a form the .NET parsers accept and reports in bSimple whether
        /// it is a plain digit run. Trailing spaces are trimmed and leading spaces skipped. 'D'/'d'
        /// becomes 'E' outside &amp;-literals, and an '&amp;' followed by an octal digit gets 'O'
        /// inserted. Examples: '1.5d2' becomes '1.5E2', and '&amp;17' becomes '&amp;O17'.
        /// </summary>
        private static string AdjustVBADoubleString(string text, out bool bSimple)
        {
            text = text.TrimEnd(' ');
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);

            bool bFirst = true;
            bool bOctal = false;
            bool bExceptional = false;
            bool bTrailSpace = false;
            bool bTrailYen = false;
            int nDigit = 0;

            char c = 'a';
            for (int i = 0; i < text.Length; ++i)
            {
                // Leading spaces are skipped until the first non-space character; from then on
                // every character is examined and copied.
                if (bFirst)
                {
                    if (text[i] != ' ')
                    {
                        bFirst = false;
                    }
                }

                if (false == bFirst)
                {
                    c = text[i];
                    switch (c)
                    {
                        case '&':
                            bExceptional = true;
                            bOctal = true;
                            builder.Append(c);
                            // Only a following digit 0 to 7 gets 'O', so '&H1F' is left as is. The
                            // octal flag is set for any '&', which keeps 'D' as a hex digit in
                            // '&HD'.
                            if (i < text.Length - 1)
                            {
                                if ('0' <= text[i + 1] && text[i + 1] <= '7')
                                {
                                    builder.Append('O');
                                }
                            }
                            break;

                        case 'd':   // JAPT
                        case 'D':
                            bExceptional = true;
                            if (bOctal)
                            {
                                builder.Append(c);
                            }
                            else
                            {
                                builder.Append('E');
                            }
                            break;

                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            nDigit++;
                            builder.Append(c);
                            break;

                        // Internal spaces are kept and mark the text as not simple.
                        case ' ':   // JAPT
                            bExceptional = true;
                            bTrailSpace = true;
                            builder.Append(c);
                            break;

                        // A backslash is kept here; trailing backslashes are trimmed later unless
                        // the text is an &-literal.
                        case '\\':  // JAPT
                            bExceptional = true;
                            bTrailYen = true;
                            builder.Append(c);
                            break;

                        default:
                            bExceptional = true;
                            builder.Append(c);
                            break;
                    }
                }
            }

            // bSimple needs 1 to 9 digits and no other character. '123456789' is simple;
            // '1234567890', '-5' and '1.5' are not.
            bSimple = false;
            if (false == bExceptional)
            {
                if (0 < nDigit && nDigit < 10)
                {
                    bSimple = true;
                }
            }

            // Spaces right after an opening parenthesis are removed when the text is wrapped in
            // parentheses; for example, '(  12)' becomes '(12)'.
            if (2 <= builder.Length && builder[0] == '(' && builder[builder.Length - 1] == ')')
            {
                int firstNonSpace = -1;
                for (int i = 1; i < builder.Length - 1; i++)
                {
                    if (builder[i] != ' ')
                    {
                        firstNonSpace = i;
                        break;
                    }
                }
                if (1 < firstNonSpace)
                {
                    builder.Remove(1, firstNonSpace - 1);
                }
            }


            string str = builder.ToString();
            if (bTrailSpace) // JAPT
            {
                str = str.TrimEnd(' ');
            }
            // For example, '100\' becomes '100'.
            if (false == bOctal && bTrailYen) // JAPT
            {
                str = str.TrimEnd('\\');
            }

            return str;
        }


        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public Variant ToCurrency()
        {
            // Wraps the scaled Currency integer in a Currency variant.
            return Variant.CreateCurrency(this.ToCurrencyValue());
        }
        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static Variant ToCurrency(Variant var)
        {
            return var.ToCurrency();
        }



        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public long ToCurrencyValue()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToCurrencyValue();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    // True becomes -1, stored as -10000.
                    return this.ToCurrencyValue(this.BooleanValue() ? -1.0 : 0.0);
                case VariantTypeCode.Byte:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.ByteValue()));
                case VariantTypeCode.Integer:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.IntegerValue()));
                case VariantTypeCode.Long:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.LongValue()));
                case VariantTypeCode.LongLong:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.LongLongValue()));
                case VariantTypeCode.Single:
                    // Single is widened to double and then converted through Decimal.
                    return this.ToCurrencyValue(this.SingleValue());
                case VariantTypeCode.Double:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Decimal:
                    return Variant.ToCurrencyValueFromNumericType((object)(this.DecimalValue()));
                case VariantTypeCode.Currency:
                    return this.CurrencyValue();
                case VariantTypeCode.String:
                    return this.ToCurrencyValue(this.StringValue());
                case VariantTypeCode.ByteString:
                    return this.ToCurrencyValue(Variant.ToString(this.ByteStringValue()));
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    return this.ToCurrencyValue(dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToCurrencyValue();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return 0x00;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return 0x00;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return 0x00;
        }
        /// <summary>
        /// Converts through Decimal, then decimal.ToOACurrency scales by 10000 and throws
        /// OverflowException beyond the Currency range. For example, 1.23456 becomes 12346, which
        /// is 1.2346.
        /// </summary>
        private static long ToCurrencyValueFromNumericType(object value)
        {
            try
            {
                return Variant.ToCurrencyValue(Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(value));
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        internal static long ToCurrencyValue(int value)
        {
            return Variant.ToCurrencyValueFromNumericType((object)value);
        }
        /// <summary>
        /// Currency型に変換する
        /// コンバート関数では四捨五入ではなく(Round-to-even)で丸められる
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private long ToCurrencyValue(float value)
        {
            try
            {
                return Variant.ToCurrencyValue(Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal((double)value));
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private long ToCurrencyValue(double value)
        {
            return Variant.ToCurrencyValueFromNumericType((object)value);
        }
        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private long ToCurrencyValue(string text)
        {
            // A null string raises type mismatch. Unparsable text surfaces from the parser as
            // InvalidCastException and maps to type mismatch, while out-of-range text maps to
            // overflow.
            if (text == null)
            {
                Variant.throwTypeMismatch();
                return 0x00;
            }

            try
            {
                return Variant.ParseStringAsCurrencyValue(text);
            }
            catch (System.InvalidCastException)
            {
                Variant.throwTypeMismatch();
                return 0x00;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0x00;
            }
        }
        private static long ToCurrencyValue(decimal value)
        {
            return decimal.ToOACurrency(value);
        }
        /// <summary>
        /// Currency型に変換する
        /// </summary>
        /// <param name="literal">変換元の値</param>
        /// <returns></returns>
        public static long ParseStringAsCurrencyValue(string literal)
        {
            // Parses through Decimal, so decimal text keeps its digits before the four-place
            // scaling.
            return Variant.ToCurrencyValue(Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(literal));
        }
        /// <summary>
        /// Currency型文字列に変換する
        /// </summary>
        /// <param name="value">currency値</param>
        /// <returns></returns>
        public static string FormatCurrencyString(long currencyValue)
        {
            // Zero is returned as '0' directly; other values are formatted from the decimal that
            // FromOACurrency produces.
            if (currencyValue == 0)
            {
                return "0";
            }
            return Decimal.FromOACurrency(currencyValue).ToString();
        }

        /// <summary>
        /// Decimal型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public decimal ToDecimal()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToDecimal();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                // True becomes -1, as in the other numeric converters.
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return Decimal.Zero;
                    }
                    return Decimal.MinusOne;
                case VariantTypeCode.Byte:
                    return Variant.ToDecimalFromNumericType((object)(this.ByteValue()));
                case VariantTypeCode.Integer:
                    return Variant.ToDecimalFromNumericType((object)(this.IntegerValue()));
                case VariantTypeCode.Long:
                    return Variant.ToDecimalFromNumericType((object)(this.LongValue()));
                case VariantTypeCode.LongLong:
                    return Variant.ToDecimalFromNumericType((object)(this.LongLongValue()));
                case VariantTypeCode.Single:
                    return Variant.ToDecimalFromNumericType((object)(this.SingleValue()));
                case VariantTypeCode.Double:
                    return Variant.ToDecimalFromNumericType((object)(this.DoubleValue()));
                case VariantTypeCode.Currency:
                    // Currency converts exactly, dividing the scaled integer by 10000.
                    return Decimal.FromOACurrency(this.CurrencyValue());
                case VariantTypeCode.Decimal:
                    return this.DecimalValue();
                case VariantTypeCode.String:
                    return this.ToDecimal(this.StringValue());
                case VariantTypeCode.ByteString:
                    return this.ToDecimal(Variant.ToString(this.ByteStringValue()));
                case VariantTypeCode.Date:
                    double dValue = this.DateValue();
                    // Date converts its serial number, so noon on 1900-01-01 gives 2.5.
                    return Variant.ToDecimalFromNumericType((object)dValue); //四捨五入されてある
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToDecimal();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return Decimal.Zero;
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return Decimal.Zero;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return Decimal.Zero;
        }
        private static decimal ToDecimalFromNumericType(object value)
        {
            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(value);
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return 0;
            }
        }
        /// <summary>
        /// Decimal型に変換する
        /// 無効な文字列でもnullにはしない
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private decimal ToDecimal(string text)
        {
            // A null string raises type mismatch. Text is parsed directly as Decimal, so '0.1' is
            // exactly 0.1 without the binary rounding a Double path would add.
            if (text == null)
            {
                Variant.throwTypeMismatch();
                return System.Decimal.Zero;
            }

            try
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal(text);
            }
            catch (System.InvalidCastException)
            {
                Variant.throwTypeMismatch();
                return System.Decimal.Zero;
            }
            catch (System.OverflowException)
            {
                Variant.throwOverflow();
                return System.Decimal.Zero;
            }
        }

        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public override string ToString()
        {
            // Unwraps ByRef and formats each kind. Booleans give 'True'/'False', integer kinds and
            // decimals use the VB conversion, and Single and Double use the custom formatters.
            // Empty gives an empty string, and Null, Error and Missing raise.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToString();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    if (false == this.BooleanValue())
                    {
                        return Variant.FalseString;
                    }
                    return Variant.TrueString;
                case VariantTypeCode.Byte:
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this.ByteValue());
                case VariantTypeCode.Integer:
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this.IntegerValue());
                case VariantTypeCode.Long:
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this.LongValue());
                case VariantTypeCode.LongLong:
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this.LongLongValue());
                case VariantTypeCode.Single:
                    return Variant.ToString(this.SingleValue());
                case VariantTypeCode.Double:
                    return Variant.ToString(this.DoubleValue());
                case VariantTypeCode.Decimal:
                    return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(this.DecimalValue());
                case VariantTypeCode.Currency:
                    return Variant.FormatCurrencyString(this.CurrencyValue());
                case VariantTypeCode.String:
                    return this.StringValue();
                case VariantTypeCode.ByteString:
                    return Variant.ToString(this.ByteStringValue());
                case VariantTypeCode.Date:
                    return Variant.ToString(Variant.ToDate(this.DateValue()));
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToString();
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        // A Byte array is decoded as UTF-16. An empty array yields null through
                        // ToStringFromByteArray.
                        return Variant.ToStringFromByteArray(this.ArrayValue());
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return string.Empty;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return string.Empty;
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static string ToString(Variant var)
        {
            return var.ToString();
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private static string ToString(float value)
        {
            return Variant.ToString(value, false);
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static string ToString(float value, bool startDecimalDot)
        {
            // Formats a Single with at most seven significant digits. Plain notation is used when
            // it fits, scientific 'E' notation otherwise, and values of 1e7 and above go to
            // Conversions.ToString. startDecimalDot drops the leading zero, so 0.5 becomes '.5'.
            if (float.IsPositiveInfinity(value))
            {
                return Variant.PositiveInfinityString;
            }
            if (float.IsNegativeInfinity(value))
            {
                return Variant.NegativeInfinityString;
            }
            if (float.IsNaN(value))
            {
                return Variant.NaNString;
            }
            float absValue = Math.Abs(value);
            bool isNegative = (value < 0.0f);
            if (absValue < 1e7)
            {
                String sci = absValue.ToString("0.#######E00");
                var expIndex = sci.IndexOf("E");
                // Zero, or a mantissa with no fractional digits after the point, is printed as a
                // whole number.
                if (sci[expIndex - 1] == '.' || 0.0 == absValue)
                {
                    if (false == isNegative)
                    {
                        return absValue.ToString("0");
                    }
                    else
                    {
                        return "-" + absValue.ToString("0");
                    }
                }

                // expIndex is the mantissa length in the scientific text and floorFigue the
                // integer part of log10. For 0.000123 the text is '1.23E-04' and 4 - (-3) = 7,
                // within 8, so '0.000123' is returned. For 0.00000123, 4 - (-5) = 9, so '1.23E-06'
                // is kept.
                var floorFigue = (int)Math.Log10(absValue);

                if (expIndex - floorFigue <= 8)
                {
                    if (startDecimalDot)
                    {
                        string result = absValue.ToString(".#######");
                        if (false == isNegative)
                        {
                            return result;
                        }
                        return "-" + result;
                    }
                    else
                    {
                        string result = absValue.ToString("0.#######");
                        if (false == isNegative)
                        {
                            return result;
                        }
                        else
                        {
                            return "-" + result;
                        }
                    }
                }
                if (false == isNegative)
                {
                    return sci;
                }
                return "-" + sci;
            }
            else
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(value);
            }
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private static string ToString(double value)
        {
            return Variant.ToString(value, false);
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static string ToString(double value, bool startDecimalDot)
        {
            // The Double version follows the Single one with 15 fractional places, a 1e15 limit
            // and 16 as the plain-notation bound.
            if (double.IsPositiveInfinity(value))
            {
                return Variant.PositiveInfinityString;
            }
            if (double.IsNegativeInfinity(value))
            {
                return Variant.NegativeInfinityString;
            }
            if (double.IsNaN(value))
            {
                return Variant.NaNString;
            }
            double absValue = Math.Abs(value);
            bool isNegative = (value < 0.0);
            if (absValue < 1e15)
            {
                String sci = absValue.ToString("0.###############E00");
                var expIndex = sci.IndexOf("E");

                if (sci[expIndex - 1] == '.' || 0.0 == absValue)
                {
                    if (false == isNegative)
                    {
                        return absValue.ToString("0");
                    }
                    else
                    {
                        return "-" + absValue.ToString("0");
                    }
                }

                var floorFigue = (int)Math.Log10(absValue);

                if (expIndex - floorFigue <= 16)
                {
                    if (startDecimalDot)
                    {
                        string result = absValue.ToString(".###############");
                        if (false == isNegative)
                        {
                            return result;
                        }
                        return "-" + result;
                    }
                    else
                    {
                        string result = absValue.ToString("0.###############");
                        if (false == isNegative)
                        {
                            return result;
                        }
                        else
                        {
                            return "-" + result;
                        }
                    }
                }
                if (false == isNegative)
                {
                    return sci;
                }
                return "-" + sci;
            }
            else
            {
                return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(value);
            }
        }
        /// <summary>
        /// StringByte型から値を取り出す
        /// </summary>
        /// <returns></returns>
        private static string ToString(byte[] value)
        {
            // An odd byte count is padded with one zero byte so the last byte becomes the low half
            // of a final UTF-16 unit; for example, 41 00 42 decodes as 'AB'.
            if ((value.Length % 2) != 0)
            {
                var copy = new byte[value.Length + 1];
                Array.Copy(value, copy, value.Length);
                copy[value.Length] = 0;
                value = copy;
            }
            return System.Text.Encoding.Unicode.GetString(value);
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private static string ToString(System.DateTime value)
        {
            // Milliseconds above 500 round up to the next whole second; exactly 500 or fewer are
            // left for the formatter.
            if (value.Millisecond > 500)
            {
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
                value = value.AddSeconds(1);//0.5秒を超える場合は切り上げ
            }
            var result = VBARuntime.Runtime.StandardFunction.DateTime.VisualBasic_Conversions_ToString(value);
            // A leading '0' followed by another digit is dropped, so a result starting '09' loses
            // its first character.
            if (result.Length >= 2)
            {
                if (result[0] == '0')
                {
                    if ('0' <= result[1] && result[1] <= '9')
                    {
                        return result.Substring(1);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// byte配列をstringに変換
        /// </summary>
        private static string ToStringFromByteArray(VariantArray byteVarArray)
        {
            var byteArray = ToStringFromByteVariantArray(byteVarArray);
            if (byteArray == null)
            {
                return null;
            }
            return System.Text.Encoding.Unicode.GetString(byteArray);
        }
        /// <summary>
        /// byte配列をstringに変換
        /// </summary>
        public static byte[] ToStringFromByteVariantArray(VariantArray byteVarArray)
        {
            // Null or empty arrays give null, and arrays with more than one dimension raise code
            // 13. Each element goes through ToByte, so each must fit 0 to 255. Element i lands at
            // i - lb, so bounds 1..4 fill indexes 0..3.
            if (byteVarArray == null)
            {
                return null;
            }
            if (byteVarArray.Length == 0)
            {
                return null;
            }
            if (byteVarArray.Rank > 1)
            {
                throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
            }
            var byteArray = new byte[byteVarArray.Length];
            int lb = byteVarArray.GetLowerBound();
            int ub = byteVarArray.GetUpperBound();
            for (int i = lb; i <= ub; i++)
            {
                byteArray[i - lb] = byteVarArray.GetElement(i).ToByte();
            }
            return byteArray;
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public Variant ToVariantString()
        {
            // String and ByteString are returned unchanged, so a ByteString stays bytes. A Byte
            // array becomes a ByteString, or a String holding null when empty, and other arrays
            // raise code 13. Everything else goes through ToString.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToVariantString();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return Variant.ToVariantStringFromByteArray(this.ArrayValue());
                    }
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
                case VariantTypeCode.String:
                case VariantTypeCode.ByteString:
                    return this;
            }
            var strVal = this.ToString();
            return Variant.CreateString(strVal);
        }
        /// <summary>
        /// String型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static Variant ToVariantString(Variant var)
        {
            return var.ToVariantString();
        }
        private static Variant ToVariantStringFromByteArray(VariantArray byteVarArray)
        {
            var byteArray = ToStringFromByteVariantArray(byteVarArray);
            if (byteArray == null)
            {
                return Variant.CreateString(null);
            }
            return Variant.CreateByteString(byteArray);
        }
        /// <summary>
        /// VarType用
        /// </summary>
        /// <param name="fixedLength"></param>
        /// <returns></returns>
        public string ToFixedLengthString(int fixedLength)
        {
            // Produces text exactly fixedLength characters long: longer text is cut and shorter
            // text is padded with spaces. ByteString and Byte arrays are measured in UTF-16 units.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToFixedLengthString(fixedLength);
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Empty:
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                case VariantTypeCode.Date:
                    {
                        string newstr = this.ToString();
                        return this.ToFixedLengthString(newstr, fixedLength);
                    }
                case VariantTypeCode.String:
                    {
                        string strVal = this.StringValue();
                        return this.ToFixedLengthString(strVal, fixedLength);
                    }
                case VariantTypeCode.ByteString:
                    return this.ToFixedLengthString(this.ByteStringValue(), fixedLength);
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToFixedLengthString(fixedLength);
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        // A Byte array is first turned into a ByteString, or a String holding null
                        // for an empty array, and then sized.
                        Variant newvar = this.ToVariantString();
                        if (VariantTypeCode.ByteString == newvar.GetTypeCode())
                        {
                            return this.ToFixedLengthString(newvar.ByteStringValue(), fixedLength);
                        }
                        return this.ToFixedLengthString(newvar.StringValue(), fixedLength);
                    }
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return string.Empty;
        }

        public static string ToFixedLengthString(Variant var, int fixedLength)
        {
            return var.ToFixedLengthString(fixedLength);
        }

        private string ToFixedLengthString(string value, int fixedLength)
        {
            // Null counts as empty. For example, 'abc' with length 5 gives 'abc  ', with length 2
            // gives 'ab', and null with length 3 gives three spaces.
            if (value == null)
            {
                value = string.Empty;
            }
            if (value.Length > fixedLength)
            {
                return value.Substring(0, fixedLength);
            }
            else if (value.Length < fixedLength)
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder(fixedLength);
                builder.Append(value);
                builder.Append(' ', fixedLength - value.Length);
                return builder.ToString();
            }
            return value;
        }
        private string ToFixedLengthString(byte[] value, int fixedLength)
        {
            // Lengths are counted in UTF-16 units of two bytes each, and an odd trailing byte is
            // dropped before padding. For example, the five bytes 41 00 42 00 43 with fixedLength
            // 3 decode 'AB' and add one space.
            var byteLength = fixedLength * 2;
            if (value.Length > byteLength)
            {
                return System.Text.Encoding.Unicode.GetString(value, 0, byteLength);
            }
            else if (value.Length < byteLength)
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder(fixedLength);
                if ((value.Length % 2) != 0)
                {
                    string newstr = System.Text.Encoding.Unicode.GetString(value, 0, value.Length - 1);
                    builder.Append(newstr);
                    builder.Append(' ', fixedLength - ((value.Length - 1) / 2));
                }
                else
                {
                    string newstr = System.Text.Encoding.Unicode.GetString(value);
                    builder.Append(newstr);
                    builder.Append(' ', fixedLength - (value.Length / 2));
                }
                return builder.ToString();
            }
            return System.Text.Encoding.Unicode.GetString(value);
        }
        public static void AdjustFixedLengthString(Variant byRefVar, int fixedLength)
        {
            // byRefVar must be ByRef. SetValue writes into the shared box, so the caller's
            // variable sees the resized text even though byRefVar is a copy.
            Variant var = Variant.CreateString(byRefVar.ByRefValue().ToFixedLengthString(fixedLength));
            byRefVar.SetValue(var);
        }

        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public System.DateTime ToDate()
        {
            // Every kind is routed through ToVariantDate and then converted from the serial
            // number.
            Variant constVar = this.ToVariantDate();
            return DateTime.FromOADate(constVar.DateValue());
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static System.DateTime ToDate(Variant var)
        {
            return var.ToDate();
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public Variant ToVariantDate()
        {
            return this.ToVariantDateSub(false);
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public Variant ToVariantDateFromNumericType()
        {
            return this.ToVariantDateSub(true);
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        private Variant ToVariantDateSub(bool fromNumericType)
        {
            Variant constVar;
            if (this.IsByRefType())
            {
                constVar = this.ByRefValue();
                return constVar.ToVariantDateSub(fromNumericType);
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                    try
                    {
                        double d = this.ToDouble();
                        // The DateTime result is unused; the call only serves to raise
                        // ArgumentException for serials outside the supported range, for example
                        // 3000000.
                        var dateval = System.DateTime.FromOADate(d);// ToDouble()の後で呼ばないと正常スローされない
                        constVar = Variant.CreateDate(d);
                    }
                    catch (System.ArgumentException)
                    {
                        if (fromNumericType)
                        {
                            throw VBARuntime.Runtime.VBARuntimeException.CreateException(6);
                        }
                        else
                        {
                            throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
                        }
                    }
                    return constVar;

                case VariantTypeCode.String:
                    return Variant.CreateDate(this.ToDate(this.StringValue()));
                case VariantTypeCode.ByteString:
                    return Variant.CreateDate(this.ToDate(Variant.ToString(this.ByteStringValue())));
                case VariantTypeCode.Date:
                    return Variant.CreateDate(this.DateValue());
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToVariantDateSub(fromNumericType);
                case VariantTypeCode.Array:
                    if (this.IsByteArrayType())
                    {
                        return Variant.CreateDate(System.DateTime.MinValue);
                    }
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Empty:
                    return Variant.CreateDate(System.DateTime.MinValue);
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    throwTypeMismatch();
                    break;
            }
            this.throwInternalError();
            return Variant.CreateDate(System.DateTime.MinValue);
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static Variant ToVariantDate(Variant var)
        {
            return var.ToVariantDate();
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static Variant ToVariantDateFromNumericType(Variant var)
        {
            return var.ToVariantDateFromNumericType();
        }

        /// <summary>
        /// Rejects texts before date parsing: anything containing '+', and a text of four or more
        /// characters ending in a one-character parenthesised part such as '1/2/3(a)', in half- or
        /// full-width brackets. It also rejects all-digit text ending in 年, 月 or 日, and
        /// slash-separated time with AM/PM.
        /// </summary>
        public static bool IsValidDateString(string valueType)
        {
            if (valueType == null)
            {
                return false;
            }
            //極力除外
            if (valueType.Contains("+"))
            {
                return false;
            }
            if (4 <= valueType.Length)
            {
                if (valueType.EndsWith(")") || valueType.EndsWith("）"))
                {
                    var openParen = valueType[valueType.Length - 3];
                    if (openParen == '(' || openParen == '（')
                    {
                        return false;
                    }
                }
            }
            //「２００５年１１月３０日」が有効と判定されてしまう対応
            if (IsNumberYearMonthDayText(valueType))
            {
                return false;
            }
            //「9/3/AM」「9/16/PM」が有効と判定されてしまう対応
            if (IsNumberSlashAmPmText(valueType))
            {
                return false;
            }
            return true;
        }

        private static bool IsNumberYearMonthDayText(string text)
        {
            if (2 <= text.Length)
            {
                // For example, '2005年' and '11日' match, but '2005年11月' does not because a
                // non-digit appears before the last character.
                var lc = text[text.Length - 1];
                if (lc == '年' || lc == '日' || lc == '月')
                {
                    for (int j = 0; j < text.Length - 1; j++)
                    {
                        if (!char.IsDigit(text[j]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        private static bool IsNumberSlashAmPmText(string text)
        {
            string hourText = null;
            string minuteText = null;
            string secondText = null;
            bool isAm = true;
            // True for texts such as '9/16 PM', which split on '/' into an hour and a minute
            // followed by AM/PM or 午前/午後.
            if (TryParseAsPeriodTimeAmPmText(text, '/', out hourText, out minuteText, out secondText, out isAm))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Date型文字列に変換する
        /// </summary>
        /// <param name="value">変換元の文字列</param>
        /// <returns></returns>
        private System.DateTime ToDate(string text)
        {
            // Steps in order: filter with IsValidDateString, and rewrite a leading year 0000 or
            // 0001 before a separator to 2000 or 2001. Then the text is tried as a numeric serial,
            // as a period-separated AM/PM time, and through the general date parser. Two-digit
            // years are mapped last.
            if (false == Variant.IsValidDateString(text))
            {
                throwTypeMismatch();
                return new DateTime(0);
            }

            bool bYear0000 = text.StartsWith("0000");
            bool bYear0001 = text.StartsWith("0001");
            if ((bYear0000 || bYear0001) && 4 < text.Length)
            {
                // For example, '0001/02/03' becomes '2001/02/03', while '00012' is left alone
                // because no separator follows the year.
                if (text[4] == ' ' || text[4] == '/' || text[4] == '-' || text[4] == ',')
                {
                    if (bYear0000)
                    {
                        text = "2000" + text.Substring(4);
                    }
                    else if (bYear0001)
                    {
                        text = "2001" + text.Substring(4);
                    }
                }
            }

            try
            {
                // Numeric text is taken as a serial date; for example, '2.5' gives noon on
                // 1900-01-01.
                double serialval = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble(text);
                return System.DateTime.FromOADate(serialval);
            }
            catch (System.InvalidCastException)
            {
                try
                {
                    var resultDate = default(DateTime);

                    DateTime localResultDate;
                    if (TryParseAsPeriodTimeAmPmText(text, out localResultDate))
                    {
                        return localResultDate;
                    }

                    resultDate = VBARuntime.Runtime.StandardFunction.DateTime.VisualBasic_Conversions_ToDate(text);
                    // A result whose date part is zero is a pure time and is returned without year
                    // mapping.
                    if (resultDate.Date.Ticks == 0x0L)
                    {
                        return resultDate;
                    }

                    //2桁年の補正
                    const int CUT_THR = 30;
                    // Years 1 to 29 become 2001 to 2029 and years 30 to 99 become 1930 to 1999;
                    // for example, year 5 becomes 2005.
                    if (resultDate.Year > 0 && resultDate.Year < CUT_THR)
                    {
                        resultDate = resultDate.AddYears(2000);
                    }
                    else if (resultDate.Year >= CUT_THR && resultDate.Year <= 99)
                    {
                        resultDate = resultDate.AddYears(1900);
                    }
                    return resultDate;
                }
                catch (System.InvalidCastException)
                {
                    throwTypeMismatch();
                    return new DateTime(0);
                }
            }
            catch (System.OverflowException)
            {
                throwOverflow();
                return new DateTime(0);
            }
            catch (System.ArgumentException)
            {
                throwTypeMismatch();
                return new DateTime(0);
            }

        }
        /// <summary>
        /// Parses period-separated times with a trailing AM/PM or 午前/午後, such as '9.30 PM' (21:30)
        /// or '11.05.20 午前'. At least one period is required, so '9 PM' fails.
        /// </summary>
        public static bool TryParseAsPeriodTimeAmPmText(string valueType, out DateTime result)
        {
            result = DateTime.MinValue;
            string hourText = null;
            string minuteText = null;
            string secondText = null;
            bool isAm = true;
            if (TryParseAsPeriodTimeAmPmText(valueType, '.', out hourText, out minuteText, out secondText, out isAm))
            {
                if (hourText == null)
                {
                    return false;
                }
                int nHo = 0;
                int nMi = 0;
                int nSe = 0;
                if (false == int.TryParse(hourText, out nHo))
                {
                    return false;
                }
                if (minuteText != null)
                {
                    if (false == int.TryParse(minuteText, out nMi))
                    {
                        return false;
                    }
                    if (secondText != null)
                    {
                        if (false == int.TryParse(secondText, out nSe))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // A second without a minute, as in '9..30 PM', is rejected.
                    if (secondText != null)
                    {
                        return false;
                    }
                }
                if (false == isAm)
                {
                    nHo += 12;
                    nHo %= 24;
                }
                // After the AM/PM adjustment the hour must be 0 to 23, and minutes and seconds 0
                // to 59.
                if (23 < nHo || 59 < nMi || 59 < nSe)
                {
                    return false;
                }
                result = VBARuntime.Runtime.StandardFunction.DateTime.GetBaseDateTime(nHo, nMi, nSe);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 9/16/AMを部分的にパースする
        /// </summary>
        private static bool TryParseAsPeriodTimeAmPmText(
            string valueText,
            char delimiter,
            out string hourText,
            out string minuteText,
            out string secondText,
            out bool isAm)
        {
            hourText = null;
            minuteText = null;
            secondText = null;
            isAm = true;
            // Requires more than two characters. The last two must be exactly 'AM', 'PM', '午前' or
            // '午後', so lower-case 'pm' fails. The rest, with trailing spaces removed, is split by
            // TryParseAsDelimiterTimeText.
            if (valueText.Length <= 2)
            {
                return false;
            }
            var amOrPmText = valueText.Substring(valueText.Length - 2);
            if (amOrPmText == "午前" || amOrPmText == "AM")
            {
                isAm = true;
            }
            else if (amOrPmText == "午後" || amOrPmText == "PM")
            {
                isAm = false;
            }
            else
            {
                return false;
            }
            return TryParseAsDelimiterTimeText(valueText.Substring(0, valueText.Length - 2).TrimEnd(' '), delimiter, out hourText, out minuteText, out secondText);
        }

        /// <summary>
        /// Splits a digit-only text on delimiter. The final segment becomes the minute after one
        /// delimiter or the second after two. A non-digit, a leading or trailing delimiter, a third
        /// delimiter or an empty final segment fails. For example, '11.05.20' gives 11, 05 and 20,
        /// and '9.30' gives 9 and 30.
        /// </summary>
        private static bool TryParseAsDelimiterTimeText(string valueText, char delimiter, out string hourText, out string minuteText, out string secondText)
        {
            hourText = null;
            minuteText = null;
            secondText = null;
            int digitStartIndex = -1;
            int index = 0;
            for (int i = 0; i < valueText.Length; i++)
            {
                var c = valueText[i];
                if (char.IsDigit(c))
                {
                    if (digitStartIndex < 0)
                    {
                        digitStartIndex = i;
                    }
                }
                else
                {
                    if (c == delimiter)
                    {
                        if (i == 0 || i == valueText.Length - 1)
                        {
                            return false;
                        }
                        // An empty segment between two delimiters still advances index but sets no
                        // text.
                        if (0 <= digitStartIndex)
                        {
                            var digitText = valueText.Substring(digitStartIndex, i - digitStartIndex);
                            switch (index)
                            {
                                case 0:
                                    hourText = digitText;
                                    break;
                                case 1:
                                    minuteText = digitText;
                                    break;
                                default:
                                    return false;
                            }
                        }
                        digitStartIndex = -1;
                        index++;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (digitStartIndex < 0)
            {
                return false;
            }
            var lastDigitText = valueText.Substring(digitStartIndex);
            switch (index)
            {
                case 1:
                    minuteText = lastDigitText;
                    return true;
                case 2:
                    secondText = lastDigitText;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Date型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static System.DateTime ToDate(double serial)
        {
            // FromOADate throws ArgumentException for serials outside the OLE Automation range.
            return System.DateTime.FromOADate(serial);
        }

        /// <summary>
        /// Error型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public Variant ToError()
        {
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToError();
            }

            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Empty:
                case VariantTypeCode.Boolean:
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                case VariantTypeCode.String:
                case VariantTypeCode.ByteString:
                case VariantTypeCode.Date:
                    {
                        // The value is rounded by ToLong, so '7.5' gives 8 (half to even) and
                        // Error 8. Codes outside 0 to 65535 raise invalid procedure call.
                        int errorCode = this.ToLong();
                        if (verifyErrorCode(errorCode))
                        {
                            return Variant.CreateError(errorCode);
                        }
                        throwInvalidProcedureCallOrArgument();
                    }
                    break;
                case VariantTypeCode.Object:
                    return this.GetDefaultMemberValueWithoutObject().ToError();
                case VariantTypeCode.Array:
                    throwTypeMismatch();
                    break;
                case VariantTypeCode.Null:
                    throwInvalidUseOfNull();
                    break;
                case VariantTypeCode.Error:
                case VariantTypeCode.Missing:
                    // Error and Missing values are returned unchanged, Missing keeping its own
                    // kind.
                    return this;
            }
            this.throwInternalError();
            return this;
        }

        private static bool verifyErrorCode(int code)
        {
            if (0 <= code && code <= 65535)
            {
                return true;
            }
            return false;
        }


        internal static string FormatErrorString(int code)
        {
            // For example, code 7 gives 'エラー 7'.
            return @"エラー " + Microsoft.VisualBasic.CompilerServices.Conversions.ToString(code);
        }

        /// <summary>
        /// Byte配列型のResizable配列に変換する
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        public static Variant ToResizableByteArray(Variant var)
        {
            // Unwraps ByRef and default members first. A Byte array is copied with CloneArray into
            // the returned variant, which keeps the source's tag. A String or ByteString is split
            // into UTF-16 bytes, and any other kind raises type mismatch.
            var.ChangeValue();
            VariantTypeCode varType = var.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Array:
                    {
                        VariantArray array = var.ArrayValue();
                        if (VariantTypeCode.Byte != array.DeclaredTypeCode)
                        {
                            throwTypeMismatch();
                        }
                        var outVar = var;
                        outVar.objValue = array.CloneArray();
                        return outVar;
                    }
                case VariantTypeCode.String:
                    return Variant.ToResizableByteArray(var.StringValue());
                case VariantTypeCode.ByteString:
                    return Variant.ToResizableByteArray(var.ByteStringValue());
                default:
                    throwTypeMismatch();
                    break;
            }
            return var;
        }
        /// <summary>
        /// Byte配列型のResizable配列に変換する
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        public static Variant ToResizableByteArray(string text)
        {
            if (text == null)
            {
                // A null string gives an empty Byte array rather than a null.
                return Variant.CreateArray(VariantArray.CreateFromSystemArray(new Variant[0], VariantTypeCode.Byte, 0));
            }
            return Variant.ToResizableByteArray(System.Text.Encoding.Unicode.GetBytes(text));
        }
        /// <summary>
        /// Byte配列型のResizable配列に変換する
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        private static Variant ToResizableByteArray(byte[] byteArray)
        {
            // One Byte variant is created per byte, so 'A' becomes the two elements 65 and 0.
            Variant[] varArray = new Variant[byteArray.Length];
            for (int i = 0; i < byteArray.Length; i++)
            {
                varArray[i] = Variant.CreateByte(byteArray[i]);
            }
            return Variant.CreateArray(VariantArray.CreateFromSystemArray(varArray, VariantTypeCode.Byte, 0));
        }
        /// <summary>
        /// Byte配列以外の型のResizable配列に変換する
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        public static Variant ToResizableNonByteArray(Variant var, int letArrayElementVariantTypeCode)
        {
            // The declared element kind must equal letArrayElementVariantTypeCode exactly; the
            // array is then copied with CloneArray.
            var.ChangeValue();
            if (VariantTypeCode.Array == var.GetTypeCode())
            {
                VariantArray array = var.ArrayValue();
                if (letArrayElementVariantTypeCode != (int)array.DeclaredTypeCode)
                {
                    throwTypeMismatch();
                }
                var outVar = var;
                outVar.objValue = array.CloneArray();
                return outVar;
            }
            throwTypeMismatch();
            return var;
        }
        /// <summary>
        /// Variant配列型に同一申告した場合の配列複製
        /// </summary>
        /// <param name="var"></param>
        /// <returns></returns>
        public static Variant CloneVariant(Variant var)
        {
            // Unwraps ByRef so the copy is never ByRef. A VariantArray is cloned so the copy gets
            // its own array object, and other values come back as plain copies.
            if (var.IsByRefType())
            {
                return Variant.CloneVariant(var.ByRefValue());
            }
            Variant retVar = var;
            if (VariantTypeCode.Array == var.GetTypeCode())
            {
                VariantArray array = var.ArrayValue().CloneArray();
                retVar.objValue = array;
            }
            return retVar;
        }
        /// <summary>
        /// Redim処理する
        /// </summary>
        public static void ReDim(Variant variant, int[] arrayLowerBounds, int[] arrayUpperBounds, int elementTypeCode)
        {
            // An existing VariantArray is redimensioned in place through the shared reference.
            // Otherwise a new array of Variant elements is built and assigned with SetValue.
            // Because variant is passed by value, that assignment reaches the caller only when
            // variant is ByRef.
            VariantTypeCode elementVariantTypeCode = (VariantTypeCode)elementTypeCode;
            VariantArray array = variant.GetArray();
            if (array != null)
            {
                array.ReDim(arrayLowerBounds, arrayUpperBounds, elementVariantTypeCode);
                return;
            }
            if (elementVariantTypeCode == VariantTypeCode.Empty)
            {
                elementVariantTypeCode = VariantTypeCode.Variant;
            }
            array = new VariantArray(VBARuntime.Util.ArrayUtil.ReDim(typeof(Variant), arrayLowerBounds, arrayUpperBounds), elementVariantTypeCode, 0, true);
            Variant newVar = Variant.CreateArray(array);
            variant.SetValue(newVar);
        }
        /// <summary>
        /// ReDim Preseve処理する
        /// </summary>
        public static void ReDimPreserve(Variant variant, int[] arrayLowerBounds, int[] arrayUpperBounds, int elementTypeCode)
        {
            VariantTypeCode elementVariantTypeCode = (VariantTypeCode)elementTypeCode;
            VariantArray array = variant.GetArray();
            if (array != null)
            {
                // An Empty element kind skips the kind check; any other kind must equal the
                // array's declared kind.
                if (elementVariantTypeCode != VariantTypeCode.Empty && array.DeclaredTypeCode != elementVariantTypeCode)
                {//元の型とRedimで指定した型が違う エラー
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
                }
                array.ReDimPreserve(arrayLowerBounds, arrayUpperBounds);
                return;
            }
            //Variant、コレクション、配列以外の変数を ReDim しようとすると、エラー 13「型が一致しません」が発生します。
            throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
        }
        /// <summary>
        /// Erase処理する
        /// </summary>
        public static void Erase(Variant variant)
        {
            // Only a VariantArray can be erased; other kinds raise code 13.
            var array = variant.GetArray();
            if (array != null)
            {
                array.EraseResizableArray();
                return;
            }
            throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);//不一致
        }

        /// <summary>
        /// オブジェクトから変数に変換する
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Variant FromObject(object value)
        {
            // Maps boxed .NET primitives to the matching kinds, and a boxed Variant is returned as
            // is. Anything else, including arrays and DBNull, becomes an Object variant, and null
            // becomes Nothing.
            if (value is Variant)
            {
                return (Variant)value;
            }
            if (value is bool)
            {
                return Variant.CreateBoolean((bool)value);
            }
            if (value is byte)
            {
                return Variant.CreateByte((byte)value);
            }
            if (value is short)
            {
                return Variant.CreateInteger((short)value);
            }
            if (value is int)
            {
                return Variant.CreateLong((int)value);
            }
            if (value is long)
            {
                return Variant.CreateLongLong((long)value);
            }
            if (value is float)
            {
                return Variant.CreateSingle((float)value);
            }
            if (value is double)
            {
                return Variant.CreateDouble((double)value);
            }
            if (value is Decimal)
            {
                return Variant.CreateDecimal((decimal)value);
            }
            if (value is string)
            {
                return Variant.CreateString((string)value);
            }
            if (value is System.DateTime)
            {
                return Variant.CreateDate((System.DateTime)value);
            }
            return Variant.CreateObject(value);
        }
        /// <summary>
        /// ByRef型の変数をオブジェクトから作る
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Variant CreateByRefVariant(object value)
        {
            // Wraps an existing ByRefVariant box so the result shares it, tagged with the target's
            // kind plus the ByRef flag. Any other argument returns default(Variant) unchanged.
            Variant retVar = new Variant();
            var refVar = value as ByRefVariant;
            if (refVar != null)
            {
                retVar.objValue = value;
                retVar.type = refVar.Value.type | VariantTypeCode.MaskByRef;
            }
            return retVar;
        }


        /// <summary>
        /// Object型に変換する
        /// </summary>
        /// <param name="asIfEmptyNull">ByRef等の処理で利用したいときはtrueとして処理する</param>
        /// <returns></returns>
        public Object ToObject(bool asIfEmptyNull)
        {
            // Converts to a plain .NET value: Currency becomes decimal, Date becomes DateTime, and
            // arrays go through GetEnsuredArrayObject. Empty becomes null and Null becomes
            // DBNull.Value unless asIfEmptyNull asks for the Variant itself. Missing, Error and
            // other kinds return the Variant boxed.
            if (this.IsByRefType())
            {
                var var = this.ByRefValue();
                return var.ToObject(asIfEmptyNull);
            }
            VariantTypeCode varType = this.GetTypeCode();
            switch (varType)
            {
                case VariantTypeCode.Boolean:
                    return this.BooleanValue();
                case VariantTypeCode.Byte:
                    return this.ByteValue();
                case VariantTypeCode.Integer:
                    return this.IntegerValue();
                case VariantTypeCode.Long:
                    return this.LongValue();
                case VariantTypeCode.LongLong:
                    return this.LongLongValue();
                case VariantTypeCode.Single:
                    return this.SingleValue();
                case VariantTypeCode.Double:
                    return this.DoubleValue();
                case VariantTypeCode.Currency:
                    return Decimal.FromOACurrency(this.CurrencyValue());
                case VariantTypeCode.Decimal:
                case VariantTypeCode.String:
                case VariantTypeCode.ByteString:
                    return this.objValue;
                case VariantTypeCode.Date:
                    return Variant.ToDate(this.DateValue());
                case VariantTypeCode.Object:
                    return this.objValue;
                case VariantTypeCode.Array:
                    return this.ArrayValue().GetEnsuredArrayObject();
                case VariantTypeCode.Empty:
                    if (asIfEmptyNull)
                    {
                        return this;
                    }
                    return null;
                case VariantTypeCode.Null:
                    if (asIfEmptyNull)
                    {
                        return this;
                    }
                    return System.DBNull.Value;
                case VariantTypeCode.Missing:
                default:
                    return this;
            }
        }
        /// <summary>
        /// Object型に変換する
        /// </summary>
        /// <returns></returns>
        public Object ToObject()
        {
            return ToObject(false);
        }
        /// <summary>
        /// Object型に変換する
        /// </summary>
        /// <param name="value">変換元の値</param>
        /// <returns></returns>
        public static Object ToObject(Variant var)
        {
            return var.ToObject();
        }

        /// <summary>
        /// Default value for an omitted optional parameter of the declared kind. It gives zeros, a
        /// String holding null, serial-0 Date, Nothing carrying objType, and Missing for Variant.
        /// Kinds without a case give Empty.
        /// </summary>
        public static Variant CreateDefaultParameterValue(VariantTypeCode typeCode
            , int objType
            )
        {
            switch (typeCode)
            {
                case VariantTypeCode.Boolean:
                    return Variant.CreateBoolean(false);
                case VariantTypeCode.Byte:
                    return Variant.CreateByte(0x00);
                case VariantTypeCode.Integer:
                    return Variant.CreateInteger(0);
                case VariantTypeCode.Long:
                    return Variant.CreateLong(0);
                case VariantTypeCode.LongLong:
                    return Variant.CreateLongLong(0);
                case VariantTypeCode.Single:
                    return Variant.CreateSingle(0.0f);
                case VariantTypeCode.Double:
                    return Variant.CreateDouble(0.0);
                case VariantTypeCode.Currency:
                    return Variant.CreateCurrency(0);
                case VariantTypeCode.String:
                    {
                        return Variant.CreateString(null);
                    }
                case VariantTypeCode.Date:
                    return Variant.CreateDate(new DateTime(0));
                case VariantTypeCode.Object:
                    return Variant.CreateObject(null, objType);
                case VariantTypeCode.Variant:
                    return Variant.CreateMissing();
                default:
                    return Variant.CreateEmpty();
            }
        }
        /// <summary>
        /// Fixed-length strings start as fixedLength NUL characters, not spaces.
        /// </summary>
        public static string GetDefaultFixedLengthString(int fixedLength)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(fixedLength);
            builder.Append('\x00', fixedLength);
            return builder.ToString();
        }
        #endregion to other type

        #region throw exception

        /// <summary>
        /// Each helper passes its code to VBARuntimeException.ThrowException. The To* converters
        /// call throwInternalError after their switch for kinds that no case handles.
        /// </summary>
        private static void throwInvalidProcedureCallOrArgument()
        {
            VBARuntime.Runtime.VBARuntimeException.ThrowException(5);
        }
        private static void throwOverflow()
        {
            VBARuntime.Runtime.VBARuntimeException.ThrowException(6);
        }
        private static void throwTypeMismatch()
        {
            VBARuntime.Runtime.VBARuntimeException.ThrowException(13);
        }
        private static void throwInvalidUseOfNull()
        {
            VBARuntime.Runtime.VBARuntimeException.ThrowException(94);
        }
        private void throwInternalError()
        {
            VBARuntime.Runtime.VBARuntimeException.ThrowException(-1);
        }

        #endregion throw exception
    }
}
