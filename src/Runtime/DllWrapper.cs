/*
 * Converts VBA runtime values into the managed objects that a declared DLL function receives,
 * calls the function, and converts the return value and by-reference arguments back into Variants.
 * DllCall drives each call. It builds a DllCallBackAssembly, which also serves as the notifier. It
 * gets an ArgumentListConverter from the factory, converts each argument with an ArgConverter
 * chosen by its declared type, invokes the function, writes results back, and turns failures into
 * runtime errors. User-defined types are copied field by field between each internal type and its
 * nested "$External" twin, and field walkers compute Len and LenB sizes for them. Shared state is
 * a static table of array copies that DllCall clears in its finally block, plus converter tables
 * that are built lazily.
 */
using System;
using System.Collections.Generic;
using System.Text;

using VBARuntime.Model;
using VBARuntime.Util;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;

namespace VBARuntime.Runtime
{
    //
    // DLLに渡す時のみ使用する
    //
    public partial class DllWrapper
    {
        #region 外部DLL連携
        /// <summary>
        /// Builds a new internal UDT instance from an external one. The internal type comes from
        /// ToInternalType, which strips the "$External" suffix, so Foo$External becomes the
        /// module's nested Foo. ToVariant then copies the fields into it through the given Variant.
        /// </summary>
        public static object ExternalUdtToInternal(RuntimeModuleBase module, object externalUdt, bool ReverseMarshal)
        {
            Variant v = Variant.CreateUDT(Activator.CreateInstance(ToInternalType(module, externalUdt.GetType())));
            // The bool result of ToVariant is ignored. If the types do not match, the caller gets
            // back the freshly created instance with its default field values.
            ToVariant(module, externalUdt, ref v, ReverseMarshal);
            return v.GetUDT();
        }

        /// <summary>
        /// Wraps the internal UDT in a Variant and converts it with UdtConverter.
        /// </summary>
        public static object InternalUdtToExternal(RuntimeModuleBase module, object internalUdt, bool ReverseMarshal)
        {
            Variant v = Variant.CreateUDT(internalUdt);
            // For a single UDT, UdtConverter.ToObject returns a one-element array of the external
            // type, so element 0 is the converted struct.
            return ((Array)ToExternalUDT(module, v, ReverseMarshal)).GetValue(0);
        }

        public static object ToExternalUDT(RuntimeModuleBase module, Variant va)
        {
            return ToExternalUDT(module, va, false);
        }

        /// <summary>
        /// Returns null when there is no module or no "$External" counterpart can be found.
        /// Otherwise it converts with an AbstractNotifier, whose hooks do nothing, because this
        /// path runs outside a DLL call and has nothing to record.
        /// </summary>
        public static object ToExternalUDT(RuntimeModuleBase module, Variant va, bool ReverseMarshal)
        {
            if (null == module)
            {
                return null;
            }

            Object udtObject = GetUdtObject(va);
            Type externalType = ToExternalType(module, udtObject);
            if (null == externalType)
            {
                return null;
            }

            UdtConverter ut = new UdtConverter(new ArgumentListConverter(module, new AbstractNotifier())) { 
                ReverseMarshal = ReverseMarshal,
            };
            return ut.ToObject(va);
        }

        public static bool ToVariant(RuntimeModuleBase module, object udt, ref Variant v)
        {
            return DllWrapper.ToVariant(module, udt, ref v, false);
        }

        /// <summary>
        /// Copies an external UDT back into the internal UDT held by va. It returns false, leaving
        /// va untouched, when module or udt is null or when va holds no UDT with an external twin.
        /// </summary>
        public static bool ToVariant(RuntimeModuleBase module, object udt, ref Variant va, bool ReverseMarshal)
        {
            if (null == module || null == udt)
            {
                return false;
            }

            Object udtObject = GetUdtObject(va);
            Type externalType = ToExternalType(module, udtObject);
            if (null == externalType)
            {
                return false;
            }

            // The external object must be exactly the twin of the UDT already inside va. A
            // Bar$External can never be written into a Variant holding a Foo, because fields are
            // copied by position.
            if (externalType != udt.GetType())
            {
                return false;
            }

            UdtConverter ut = new UdtConverter(new ArgumentListConverter(module, new AbstractNotifier())) {
                ReverseMarshal = ReverseMarshal
            };
            ut.ObjectToVariant(udt, ref va);
            return true;
        }

        /// <summary>
        /// 引数VaよりDll型を求め, そのDll型のサイズを取得する.
        /// </summary>
        public static Int32 SizeOfExternalUDT(RuntimeModuleBase module, Variant va, Boolean flagB)
        {
            // The external type is derived from the UDT inside va. When none exists, the size
            // reported is 0.
            Object udtObject = GetUdtObject(va);
            Type externalType = ToExternalType(module, udtObject);
            if (null == externalType)
            {
                return 0;
            }

            UdtSizeCounter walker;
            // flagB selects the LenB counter, which adds alignment padding and counts two bytes
            // per fixed-string character. The Len counter sums raw field sizes with no padding.
            if (flagB)
            {
                walker = new UdtSizeCounterForLenB();
            }
            else
            {
                walker = new UdtSizeCounterForLen();
            }
            walker.Walk(externalType);
            return walker.GetSize();
        }

        private static object GetUdtObject(Variant va)
        {
            return va.GetUDT();
        }

        /// <summary>
        /// Resolves the "$External" twin of an internal UDT instance. It first looks among the
        /// nested types of the calling module. If that fails, it looks in the module that declares
        /// the UDT, found from the '+' in the type's full name. It returns null if neither has it.
        /// </summary>
        private static Type ToExternalType(RuntimeModuleBase module, object udt)
        {
            if (null == udt)
            {
                return null;
            }

            String externalName = ToExternalName(udt);
            // GetNestedType(string) finds only public nested types, so the external twins must be
            // declared public.
            Type externalType = module.GetType().GetNestedType(externalName);
            if (null != externalType)
            {
                return externalType;
            }

            RuntimeModuleBase udtOwner = GetUdtOwner(module, udt);
            if (null == udtOwner)
            {
                return null;
            }

            return udtOwner.GetType().GetNestedType(externalName);
        }

        private static String ToExternalName(object udt)
        {
            return udt.GetType().Name + "$External";
        }

        public static Boolean IsExternalType(Type t)
        {
            return t.Name.EndsWith("$External");
        }

        /// <summary>
        /// Maps an external type back to its internal counterpart, keeping by-ref and array
        /// wrappers. For example, Foo$External[] becomes Foo$External, then the module's nested
        /// Foo, then Foo[]. Types without the suffix, such as Int32, are returned unchanged.
        /// </summary>
        public static Type ToInternalType(RuntimeModuleBase m, Type t)
        {
            if (t.IsByRef)
            {
                return ToInternalType(m, t.GetElementType()).MakeByRefType();
            }
            if (t.IsArray)
            {
                return ToInternalType(m, t.GetElementType()).MakeArrayType();
            }

            int index = t.Name.IndexOf("$External");
            if (-1 != index)
            {
                String internalName = t.Name.Substring(0, index);
                t = m.GetType().GetNestedType(internalName);
            }
            return t;
        }

        /// <summary>
        /// Unlike ToInternalType, this has no pass-through. Any type without a nested "$External"
        /// twin in module m, primitives included, yields null. The lookup checks only module m, not
        /// the UDT's owner module.
        /// </summary>
        public static Type ToExternalType(RuntimeModuleBase m, Type t)
        {
            if (t.IsByRef)
            {
                return ToExternalType(m, t.GetElementType()).MakeByRefType();
            }
            if (t.IsArray)
            {
                return ToExternalType(m, t.GetElementType()).MakeArrayType();
            }

            return m.GetType().GetNestedType(t.Name + "$External");
        }

        public static RuntimeModuleBase GetUdtOwner(RuntimeModuleBase module, object udtObject)
        {
            return GetUdtOwner(module.GetProject(), udtObject);
        }

        /// <summary>
        /// A nested type's FullName separates the outer type from the nested one with '+'. For
        /// "Proj.Module1+Point", the text before the first '+' ("Proj.Module1") is the module name
        /// passed to the project. A type that is not nested gives null.
        /// </summary>
        public static RuntimeModuleBase GetUdtOwner(RuntimeProject project, object udtObject)
        {
            String fullName = udtObject.GetType().FullName;
            int index = fullName.IndexOf("+");
            if (-1 == index)
            {
                return null;
            }

            String moduleName = fullName.Substring(0, index);
            return project.GetModule(moduleName);
        }

        /// <summary>
        /// Returns the Variant elements from the given position to the end of the whole array, as a
        /// flat array. Elements are ordered with the first dimension varying fastest. For a
        /// one-dimensional array 0..4 with indices {2}, start is 2, count is 3, and the result is
        /// elements 2, 3 and 4.
        /// </summary>
        public static Array ToSubArray(VariantArray varray, int[] indices, bool forByRefParameter)
        {
            VariantArrayHelper helper = new VariantArrayHelper(varray);
            int start = helper.GetIndex(indices);
            int count = helper.Count - start;
            Variant[] subArray = new Variant[count];
            for (int i = 0; i < count; i++)
            {
                int[] elementIndices = helper.GetIndices(start + i);
                subArray[i] = varray.GetElement(elementIndices, forByRefParameter);
            }
            return subArray;
        }

        /// <summary>
        /// UDT counterpart of the Variant overload: the same flat slice from the given position to
        /// the end, holding UDT element objects.
        /// </summary>
        public static Array ToSubArray(UDTArray uarray, int[] indices)
        {
            UDTArrayHelper helper = new UDTArrayHelper(uarray);
            int start = helper.GetIndex(indices);
            int count = helper.Count - start;
            object[] subArray = new object[count];
            for (int i = 0; i < count; i++)
            {
                int[] elementIndices = helper.GetIndices(start + i);
                subArray[i] = uarray.GetElement(elementIndices);
            }
            return subArray;
        }

        /// <summary>
        /// Proc-address elements inside arrays are only logged; they are still converted as plain
        /// numbers by ToObjectValue.
        /// </summary>
        internal static object ArrayElementToObjectValue(Variant va, Type type)
        {
            if (va.IsProcAddressType())
            {
                MacroErrInfoUtil.InfoLog("配列中のコールバックは無効です。");
            }
            return ToObjectValue(va, type);
        }

        /// <summary>
        /// Converts a Variant to the boxed CLR value for the target type through the matching
        /// Variant accessor. For example, Int32 uses ToLong and Int16 uses ToInteger. A type not
        /// listed here gives null.
        /// </summary>
        internal static object ToObjectValue(Variant va, Type type)
        {
            if (type == typeof(Int32))
            {
                return va.ToLong();
            }
            if (type == typeof(Boolean))
            {
                return va.ToBoolean();
            }
            if (type == typeof(Byte))
            {
                return va.ToByte();
            }
            if (type == typeof(Int16))
            {
                return va.ToInteger();
            }
            if (type == typeof(Int64))
            {
                return va.ToLongLong();
            }
            if (type == typeof(Single))
            {
                return va.ToSingle();
            }
            if (type == typeof(Double))
            {
                return va.ToDouble();
            }
            // A StringBuilder target yields a plain string, not a StringBuilder. StringConverter
            // is the one that builds the buffer object.
            if (type == typeof(StringBuilder))
            {
                return va.ToString();
            }
            if (type == typeof(String))
            {
                return va.ToString();
            }
            return null;
        }

        /// <summary>
        /// Runs one declared DLL function. The steps are: convert the arguments, log the start,
        /// invoke, copy by-reference results back into args, record LastDllError, convert the
        /// return value and log the end. args is updated in place through DllToVba. The finally
        /// block releases the array copies the converters stored during the call.
        /// </summary>
        public static Variant DllCall(Variant[] args, Type[] runtimeTypes, Type returnType, int[] marshalIndexes, RuntimeModuleBase module, String methodName, String aliasName, String dllName)
        {
            try
            {
                // The alias, when given, is the name the callback assembly is built for. The
                // reflection lookup below still uses methodName.
                String funcName = (null == aliasName) ? methodName : aliasName;
                MethodInfo method = module.GetType().GetMethod(methodName);
                DllCallBackAssembly callBack = new DllCallBackAssembly(module.GetProject(), dllName, funcName, returnType, method);
                // The callback assembly is handed to the factory as the notifier. Every
                // AddArgument and UDT notification made during VbaToDll therefore reaches it,
                // between the StartConversion and EndConversion calls.
                ArgumentListConverter converter = ArgumentListConverterFactory.Create(module, callBack, dllName, methodName, aliasName);
                callBack.StartConversion(module, dllName, funcName, returnType);
                object[] arguments = converter.VbaToDll(args, runtimeTypes, marshalIndexes);
                callBack.EndConversion();

                // ulong.MaxValue marks that no log process was started. It stays set if TryLog
                // does not run the lambda, and then the end log is skipped.
                ulong pid = ulong.MaxValue;
                MacroErrInfoUtil.TryLog(new MacroErrInfoUtil.LogProc(() =>
                {
                    String startLog = ForLogger.ToLogStartString(dllName, methodName, returnType, runtimeTypes);
                    pid = MacroErrInfoUtil.ProcStart((int)MacroErrInfoUtil.ProcID.MACRO_FUNCTION_CALL, startLog);
                }));

                object returnValue = null;
                try
                {
                    // When the callback assembly built an assembly, the call goes through it and
                    // by-reference values are read from its own argument list. Otherwise the
                    // module's static method is invoked directly with the converted arguments, and
                    // those same array slots are read back.
                    if (callBack.HasAssembly())
                    {
                        returnValue = callBack.Invoke(method);
                        converter.DllToVba(callBack.GetArgValues(), ref args, runtimeTypes, marshalIndexes);
                        // Callback assemblies that registered callbacks are kept by the project
                        // after this call returns.
                        if (callBack.hasCallBacks)
                        {
                            module.GetProject().addDllCallBack(callBack);
                        }
                    }
                    else
                    {
                        returnValue = method.Invoke(null, arguments);
                        converter.DllToVba(arguments, ref args, runtimeTypes, marshalIndexes);
                    }
                    // LastDllError is read right after a successful call. Any conversion in
                    // between could overwrite the last Win32 error.
                    module.GetErrObject().LastDllError = Marshal.GetLastWin32Error();
                }
                catch (Exception e)
                {
                    // The check reads InnerException because reflection Invoke wraps exceptions
                    // thrown by the target. A missing DLL becomes runtime error 53 carrying the
                    // DLL name, and every failure branch sets LastDllError to 1400.
                    if (e.InnerException is DllNotFoundException)
                    {
                        VBARuntimeException notFound = VBARuntimeException.CreateException(53);
                        notFound.SetDescriptionInfo(dllName, null, null);
                        notFound.Information.LastDllError = 1400;
                        throw notFound;
                    }
                    // A missing entry point becomes runtime error 453, described with the function
                    // name (alias first) and the DLL name.
                    if (e.InnerException is EntryPointNotFoundException)
                    {
                        VBARuntimeException noEntry = VBARuntimeException.CreateException(453);
                        noEntry.SetDescriptionInfo(funcName, dllName, null);
                        noEntry.Information.LastDllError = 1400;
                        throw noEntry;
                    }
                    // Any other failure, including one thrown while copying results back, becomes
                    // runtime error 49 described with the DLL name.
                    VBARuntimeException badCall = VBARuntimeException.CreateException(49);
                    badCall.SetDescriptionInfo(dllName, null, null);
                    badCall.Information.LastDllError = 1400;
                    throw badCall;
                }

                Variant result = ConvertDllToVBA(returnValue, returnType);
                if (ulong.MaxValue != pid)
                {
                    String endLog = ForLogger.ToLogEndString(dllName, methodName, returnType, result, module.GetErrObject().LastDllError);
                    MacroErrInfoUtil.ProcEnd((int)MacroErrInfoUtil.ProcID.MACRO_FUNCTION_CALL, pid, endLog);
                }
                return result;
            }
            finally
            {
                // Runs on both success and failure, so array copies from one call never linger
                // into the next.
                DllArrayArgumentManager.ReleaseCache();
            }
        }

        /// <summary>
        /// A null return type means a Sub, which returns Empty. Supported scalar and string type
        /// codes are wrapped with Variant.FromObject. Any other return type, such as an external
        /// UDT, also returns Empty. A by-ref return type throws NotImplementedException.
        /// </summary>
        private static Variant ConvertDllToVBA(object returnValue, Type returnType)
        {
            if (null == returnType)
            {
                return Variant.CreateEmpty();
            }
            if (returnType.IsByRef)
            {
                throw new NotImplementedException();
            }

            switch (Type.GetTypeCode(returnType))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.String:
                    return Variant.FromObject(returnValue);
            }
            return Variant.CreateEmpty();
        }

        //
        // ダミークラス
        //
        public struct ByValAny
        {
            /// <summary>
            /// StringBuilder is the CLR type for an As Any argument passed ByVal, matching
            /// ByValAnyConverter's default of passing strings as buffers.
            /// </summary>
            public static Type DefaultType = typeof(StringBuilder);
        }

        /// <summary>Type used for a ByVal argument that is passed as a string buffer or an integer.</summary>
        public struct TempByVal { }

        /// <summary>Type used for the value of StrPtr passed to a DLL.</summary>
        public struct EmulateStrPtr { }

        /// <summary>Type used for the value of VarPtr passed to a DLL.</summary>
        public struct EmulateVarPtr { }

        /// <summary>Type used for an untyped ByRef argument.</summary>
        public struct ByRefAny { }

        /// <summary>Type used for an object argument passed ByVal.</summary>
        public struct ByValObject { }

        /// <summary>Type used for an object argument passed ByRef.</summary>
        public struct ByRefObject { }

        /// <summary>
        /// Visits a UDT's layout field by field and calls an abstract hook per primitive, string
        /// pointer or fixed string. Nested external UDTs and fixed arrays are flattened into those
        /// same hooks. Walk wraps the visit in Start and Finish.
        /// </summary>
        private abstract class UdtFieldWalker
        {
            protected abstract void WalkPrimitive(Type type);

            protected abstract void WalkStringPtr();

            protected abstract void WalkFixedString(Int32 size);

            public virtual void Walk(Type udtType)
            {
                Start();
                WalkUdt(udtType);
                Finish();
            }

            protected virtual void WalkUdt(Type udtType)
            {
                // Nested "$External" fields are walked inline, with no boundary of their own. A
                // string field is a pointer unless it carries ByValTStr, and any other type counts
                // as one primitive.
                FieldInfo[] fs = udtType.GetFields();
                foreach (FieldInfo f in fs)
                {
                    Type fieldType = f.FieldType;
                    if (IsExternalType(fieldType))
                    {
                        // UDT
                        WalkUdt(fieldType);
                    }
                    else if (fieldType == typeof(String))
                    {
                        // String
                        WalkString(f);
                    }
                    else if (fieldType.IsArray)
                    {
                        // Array
                        WalkArray(f);
                    }
                    else
                    {
                        // プリミティブ型
                        WalkPrimitive(fieldType);
                    }
                }
            }

            protected virtual void WalkString(FieldInfo field)
            {
                // Only a MarshalAs ByValTStr attribute makes a string fixed-length, with SizeConst
                // characters. Without it, the field counts as a pointer.
                object[] attrs = field.GetCustomAttributes(typeof(MarshalAsAttribute), true);
                foreach (object attr in attrs)
                {
                    MarshalAsAttribute ma = attr as MarshalAsAttribute;
                    if (null != ma)
                    {
                        if (ma.Value == UnmanagedType.ByValTStr)
                        {
                            WalkFixedString(ma.SizeConst);
                            return;
                        }
                    }
                }
                WalkStringPtr();
            }

            protected virtual void WalkArray(FieldInfo field)
            {
                // Only arrays marked MarshalAs ByValArray are walked, as SizeConst copies of their
                // element type. An array field without that attribute adds nothing to the size.
                object[] attrs = field.GetCustomAttributes(typeof(MarshalAsAttribute), true);
                foreach (object attr in attrs)
                {
                    MarshalAsAttribute ma = attr as MarshalAsAttribute;
                    if (null != ma)
                    {
                        if (ma.Value == UnmanagedType.ByValArray)
                        {
                            Type etype = field.FieldType.GetElementType();
                            int count = ma.SizeConst;
                            WalkArrayElement(etype, count);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// String elements of a fixed array are always counted as pointers, never as fixed
            /// strings.
            /// </summary>
            protected virtual void WalkArrayElement(Type etype, Int32 count)
            {
                if (IsExternalType(etype))
                {
                    for (int i = 0; i < count; i++)
                    {
                        WalkUdt(etype);
                    }
                }
                else if (etype == typeof(String))
                {
                    for (int i = 0; i < count; i++)
                    {
                        WalkStringPtr();
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        WalkPrimitive(etype);
                    }
                }
            }

            protected virtual void Start() { }

            protected virtual void Finish() { }
        }

        private abstract class UdtSizeCounter : UdtFieldWalker
        {
            public abstract Int32 GetSize();
        }

        /// <summary>
        /// Len counter: sums raw sizes with no alignment. For example, a Byte, an Int32 and a fixed
        /// string of 3 give 1 + 4 + 3 = 8. A string pointer adds the process's IntPtr size.
        /// </summary>
        private class UdtSizeCounterForLen : UdtSizeCounter
        {
            Int32 total;

            public UdtSizeCounterForLen()
            {
                total = 0;
            }

            public override Int32 GetSize()
            {
                return total;
            }

            protected override void WalkPrimitive(Type type)
            {
                total += Marshal.SizeOf(type);
            }

            protected override void WalkStringPtr()
            {
                total += Marshal.SizeOf(typeof(IntPtr));
            }

            protected override void WalkFixedString(Int32 size)
            {
                // Fixed strings count one byte per character, so SizeConst 10 adds 10.
                total += size; // byte array なので文字数分
            }
        }

        /// <summary>
        /// LenB counter: aligns each field to the smaller of its size and packSize, then pads the
        /// total to the largest alignment seen. For a Byte, an Int32 and a fixed string of 3: Byte
        /// puts total at 1. Int32 aligns to 4 and makes it 8, with max 4. The string aligns to 2,
        /// adds 6 to make 14, and GetSize pads 14 up to 16.
        /// </summary>
        private class UdtSizeCounterForLenB : UdtSizeCounter
        {
            const Int32 packSize = 4; // よくわからないが多分4に固定されている
            Int32 total;
            Int32 maxFieldSize;

            public UdtSizeCounterForLenB()
            {
                total = 0;
                maxFieldSize = 1;
            }

            /// <summary>
            /// Rounds the total up to a multiple of maxFieldSize. For example, 14 with max 4 gives
            /// (3 + 1) * 4 = 16, while 12 stays 12.
            /// </summary>
            public override Int32 GetSize()
            {
                if (0 == (total % maxFieldSize))
                {
                    return total;
                }
                return ((total / maxFieldSize) + 1) * maxFieldSize;
            }

            protected override void WalkPrimitive(Type type)
            {
                Int32 curSize = Marshal.SizeOf(type);

                CorrectTotal(curSize);
                total += curSize;
                UpdateMaxFieldSize(curSize);
            }

            protected override void WalkStringPtr()
            {
                WalkPrimitive(typeof(IntPtr));
            }

            protected override void WalkFixedString(Int32 size)
            {
                // Fixed strings are laid out as two-byte characters here, aligned to 2. SizeConst
                // 3 adds 6 bytes.
                CorrectTotal(2);
                total += 2 * size;
                UpdateMaxFieldSize(2);
            }

            private void CorrectTotal(Int32 addSize)
            {
                // Alignment is capped at packSize, so an 8-byte Int64 aligns to 4. With total 5
                // and an Int32, (5 + 3) / 4 * 4 gives 8.
                Int32 theSize = (packSize < addSize) ? packSize : addSize;
                total = ((total + theSize - 1) / theSize) * theSize;
            }

            /// <summary>
            /// Tracks the largest alignment seen, capped at packSize. It starts at 1, so a UDT of
            /// only Bytes is never padded.
            /// </summary>
            private void UpdateMaxFieldSize(Int32 curSize)
            {
                if (packSize < curSize)
                {
                    maxFieldSize = packSize;
                }
                else if (maxFieldSize < curSize)
                {
                    maxFieldSize = curSize;
                }
            }
        }

        /// <summary>
        /// A process-wide table, keyed by array reference, of copies of the arrays ByRefConverter
        /// hands to a DLL. Writing back can then skip elements the DLL left unchanged. DllCall's
        /// finally block clears the table after each call.
        /// </summary>
        private class DllArrayArgumentManager
        {
            private static Dictionary<Array, Array> dupTable;

            internal static void Add(Array src)
            {
                if (null == dupTable)
                {
                    dupTable = new Dictionary<Array, Array>();
                }
                // Clone is shallow. For the value-type element arrays ByRefConverter stores, that
                // is a full snapshot of the values before the call.
                Array dst = (Array)src.Clone();
                dupTable[src] = dst;
            }

            /// <summary>
            /// Returns and forgets the stored copy, or null when the array was never added or the
            /// table was already released.
            /// </summary>
            internal static Array Remove(Array src)
            {
                if (null == dupTable)
                {
                    return null;
                }
                if (!dupTable.ContainsKey(src))
                {
                    return null;
                }
                Array dst = dupTable[src];
                dupTable.Remove(src);
                return dst;
            }

            internal static void ReleaseCache()
            {
                if (null != dupTable)
                {
                    dupTable.Clear();
                    dupTable = null;
                }
            }
        }

        /// <summary>
        /// Passes ByVal strings as StringBuilder buffers and copies text the DLL wrote back into
        /// the original VBA string without changing its length. If the argument is an array, its
        /// first element stands in for it.
        /// </summary>
        private class StringConverter : ArgConverter
        {
            const char NULL_CHAR = '\0';

            protected virtual Boolean isNullTerminate()
            {
                return true;
            }

            /// <summary>
            /// Unwraps a by-ref Variant. An array argument is read through its first element in
            /// flat order, and an empty array gives null.
            /// </summary>
            protected string getString(Variant var)
            {
                Variant work = var;
                if (var.IsByRefType())
                {
                    work = var.ByRefValue();
                }

                // 配列指定の場合, 0 を指定したものとして扱う
                if (work.IsArrayType())
                {
                    VariantArrayHelper helper = new VariantArrayHelper(work.GetArray());
                    if (helper.Count <= 0)
                    {
                        return null;
                    }
                    int[] indices = helper.GetIndices(0);
                    work = work.GetArray().GetElement(indices, false);
                }
                return work.ToString();
            }

            /// <summary>
            /// Writes into the first element when var holds an array, and does nothing for an empty
            /// array.
            /// </summary>
            protected void setString(ref Variant var, String str)
            {
                if (!var.IsArrayType())
                {
                    var.SetValue(Variant.CreateString(str));
                    return;
                }

                VariantArrayHelper helper = new VariantArrayHelper(var.GetArray());
                if (helper.Count <= 0)
                {
                    return;
                }

                int[] indices = helper.GetIndices(0);
                var.GetArray().SetElement(indices, Variant.CreateString(str), false);
            }

            /// <summary>
            /// A null string, as from an empty array, is passed as null instead of an empty buffer.
            /// </summary>
            public virtual Object ToObject(Variant var)
            {
                String str = getString(var);
                if (null == str)
                {
                    return null;
                }
                return new StringBuilder(str);
            }

            public virtual void ObjectToVariant(Object obj, ref Variant dst)
            {
                // 値型, String 型 のみ処理する
                VariantTypeCode code = dst.GetTypeCode();
                // Only String, ByteString and Array destinations receive text back. Numeric
                // Variants are left as they were.
                if ((code != VariantTypeCode.ByteString)
                    && (code != VariantTypeCode.String)
                    && (code != VariantTypeCode.Array))
                {
                    return;
                }
                // An empty or null current string is never overwritten, because the write-back
                // keeps the original length and would have no room.
                String curStr = getString(dst);
                // NULL の場合は処理しない
                if (null == curStr || curStr.Length == 0)
                {
                    return;
                }
                if (null == obj || !(obj is StringBuilder))
                {
                    return;
                }

                // .NET と VBA で Unicode と Ascii が逆になるので, StringBuilder に渡すと UnicodeEncoding の処理が呼ばれて
                // おかしな値を返却するため, ここで処理しなければならない.
                String newStr = "";
                StringBuilder sb = (StringBuilder)obj;
                // The appended NUL terminates shorter results. The loop below keeps the original
                // length, so the tail of the old text after the NUL is kept.
                if (isNullTerminate())
                {
                    sb.Append(NULL_CHAR);
                }
                // Result lengths are fitted to the original. With "abcde", a returned "xy" becomes
                // "xy\0" and yields "xy\0de". A returned "abcdefg" plus NUL is cut to "abcde". An
                // equal length is taken whole.
                if (curStr.Length < sb.Length)
                {
                    newStr = obj.ToString().Substring(0, curStr.Length);
                }
                else if (curStr.Length == sb.Length)
                {
                    newStr = obj.ToString();
                }
                else
                {
                    char[] org = curStr.ToCharArray();
                    char[] val = sb.ToString().ToCharArray();
                    Array.Copy(val, org, val.Length);
                    newStr = new String(org);
                }
                setString(ref dst, newStr);
            }
        }

        /// <summary>
        /// Used for arguments listed in marshalIndexes. The string goes as Encoding.Default bytes
        /// instead of a buffer, and the result is read back without the extra NUL.
        /// </summary>
        private class SelfMarshallingConverter : StringConverter
        {
            protected override bool isNullTerminate()
            {
                return false;
            }

            public override Object ToObject(Variant var)
            {
                String str = getString(var);
                if (null == str)
                {
                    return null;
                }
                return Encoding.Default.GetBytes(str);
            }

            public override void ObjectToVariant(object obj, ref Variant dst)
            {
                if (!(obj is Byte[]))
                {
                    return;
                }
                byte[] bytes = (byte[])obj;
                StringBuilder sb = new StringBuilder(Encoding.Default.GetString(bytes));
                // Decodes the bytes the DLL filled and reuses the base length-preserving
                // write-back.
                base.ObjectToVariant(sb, ref dst);
            }
        }

        /// <summary>
        /// For As Any ByRef arguments, chooses a converter from the Variant's runtime type. For an
        /// array, the declared element type decides; for example, an array of Long goes through
        /// ByRefConverter of Int32. UDTs share the parent list converter.
        /// </summary>
        private class ByRefAnyConverter : ArgConverter
        {
            private ArgumentListConverter parent;
            public ByRefAnyConverter(ArgumentListConverter aParent)
            {
                this.parent = aParent;
            }

            public Object ToObject(Variant v)
            {
                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                ArgConverter converter = GetConverter(GetTypeCode(v));
                if (null == converter)
                {
                    return null;
                }
                return converter.ToObject(v);
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                ArgConverter converter = GetConverter(GetTypeCode(v));
                if (null != converter)
                {
                    converter.ObjectToVariant(obj, ref v);
                }
            }

            private VariantTypeCode GetTypeCode(Variant v)
            {
                VariantTypeCode code = v.GetTypeCode();
                if (code == VariantTypeCode.Array)
                {
                    code = v.GetArray().DeclaredTypeCode;
                }
                return code;
            }

            /// <summary>
            /// New converter instances are made on each call. Type codes not listed give null, so
            /// the argument is passed as null and nothing is written back.
            /// </summary>
            private ArgConverter GetConverter(VariantTypeCode code)
            {
                switch (code)
                {
                    case VariantTypeCode.Boolean:
                        return new ByRefConverter<Boolean>();
                    case VariantTypeCode.Byte:
                        return new ByRefConverter<Byte>();
                    case VariantTypeCode.Integer:
                        return new ByRefConverter<Int16>();
                    case VariantTypeCode.Long:
                        return new ByRefConverter<Int32>();
                    case VariantTypeCode.LongLong:
                        return new ByRefConverter<Int64>();
                    case VariantTypeCode.Single:
                        return new ByRefConverter<Single>();
                    case VariantTypeCode.Double:
                        return new ByRefConverter<Double>();
                    case VariantTypeCode.String:
                    case VariantTypeCode.ByteString:
                        return new ByRefStringConverter();
                    case VariantTypeCode.Object:
                        return new ByRefObjectConverter();
                    case VariantTypeCode.UDT:
                        return new UdtConverter(parent);
                }
                return null;
            }
        }

        /// <summary>
        /// ByVal scalar: the value is converted to XType and nothing is ever copied back.
        /// </summary>
        private class ByValConverter<XType> : ArgConverter
        {
            public Object ToObject(Variant va)
            {
                Type type = typeof(XType);
                XType val = (XType)ToObjectValue(va, type);
                return val;
            }

            public void ObjectToVariant(Object obj, ref Variant va)
            {
                return;
            }
        }

        /// <summary>
        /// Passes a ByRef scalar, or a whole VBA array, as an XType array the DLL can write
        /// through. A scalar becomes a one-element array. On return, only changed array elements
        /// are written back to the VBA array.
        /// </summary>
        private class ByRefConverter<XType> : ArgConverter where XType : IComparable
        {
            public Object ToObject(Variant var)
            {
                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                var.ChangeComDefaultPropertyValue();

                XType[] argArray = null;
                if (!var.IsArrayType())
                {
                    argArray = new XType[1];
                    argArray[0] = (XType)ToObjectValue(var, typeof(XType));
                }
                else
                {
                    // Reads elements from the lower bound through GetElement(int), so size = upper
                    // - lower + 1. Bounds 1..3 give a 3-element array whose slot 0 is VBA element
                    // 1.
                    VariantArray vva = var.GetArray();
                    int min = vva.GetLowerBound();
                    int size = vva.GetUpperBound() - min + 1;

                    argArray = new XType[size];
                    for (int i = 0; i < size; i++)
                    {
                        Variant v = vva.GetElement(i + min);
                        argArray[i] = (XType)ArrayElementToObjectValue(v, typeof(XType));
                    }

                    // 配列の場合は Dims Preserve の要領で関数側で 要素数を変更してくることを
                    // 前提としてしまうので, 渡す前にコピーを保存しておき, 後で変更があるか
                    // 比較する.
                    DllArrayArgumentManager.Add(argArray);
                }
                return argArray;
            }

            /// <summary>
            /// Results that are not XType arrays are ignored. A scalar takes slot 0; an array maps
            /// slot i to VBA element lower bound + i.
            /// </summary>
            public void ObjectToVariant(Object obj, ref Variant var)
            {
                if (!(obj is XType[]))
                {
                    return;
                }

                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                var.ChangeComDefaultPropertyValue();

                XType[] argArray = (XType[])obj;
                if (!var.IsArrayType())
                {
                    var.SetValue(Variant.FromObject(argArray[0]));
                }
                else
                {
                    VariantArray vva = var.GetArray();
                    // Without a stored copy, every element is written back. With one, only
                    // elements whose CompareTo differs are written. For example, copy [1,2,3] and
                    // result [1,9,3] update only the element at lower bound + 1.
                    XType[] cloneArray = (XType[])DllArrayArgumentManager.Remove(argArray);
                    int min = vva.GetLowerBound();
                    if (null == cloneArray)
                    {
                        for (int i = 0; i < argArray.Length; i++)
                        {
                            vva.GetElement(i + min).SetValue(Variant.FromObject(argArray[i]));
                        }
                        return;
                    }
                    for (int i = 0; i < argArray.Length; i++)
                    {
                        if (cloneArray[i].CompareTo(argArray[i]) != 0)
                        {
                            vva.GetElement(i + min).SetValue(Variant.FromObject(argArray[i]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles an argument that holds a value produced by StrPtr. The number is looked up in
        /// the project's StrPtr cache to find the original string, and the string's bytes are
        /// passed to the DLL.
        /// </summary>
        private class StrPtrConverter : ArgConverter
        {
            RuntimeModuleBase module { get; set; }

            public StrPtrConverter(RuntimeModuleBase aModule)
            {
                module = aModule;
            }

            public virtual Object ToObject(Variant var)
            {
                // The Long value of the argument is the key into the project's StrPtr cache, not a
                // real address.
                Variant va = module.GetProject().GetStrPtr(var.ToLong());
                if (va.IsByRefType())
                {
                    va = va.ByRefValue();
                }

                VariantTypeCode code = va.GetTypeCode();
                if (code == VariantTypeCode.ByteString)
                {
                    byte[] bytes = va.ByteStringValue();
                    // ByteString content gets one extra 0 byte, so "ab" becomes [a, b, 0].
                    byte[] narr = new byte[bytes.Length + 1]; // null terminate
                    bytes.CopyTo(narr, 0);
                    narr[bytes.Length] = (byte)0;
                    return narr;
                }
                else if (code == VariantTypeCode.String)
                {
                    string str = va.StringValue();
                    // Unicode strings go as UTF-16LE bytes without a terminator, two bytes per
                    // character.
                    return Encoding.Unicode.GetBytes(str);
                }

                throw new NotImplementedException();
            }

            /// <summary>
            /// Copies the DLL's bytes back into the cached source. A ByteString's own byte array is
            /// overwritten in place for the shorter of the two lengths. A String is rebuilt at its
            /// old length and stored back into the cache.
            /// </summary>
            public virtual void ObjectToVariant(object obj, ref Variant dst)
            {
                byte[] bytes = obj as byte[];
                if (null == bytes)
                {
                    return;
                }

                Variant va = module.GetProject().GetStrPtr(dst.ToLong());
                if (va.IsByRefType())
                {
                    va = va.ByRefValue();
                }

                VariantTypeCode code = va.GetTypeCode();
                if (code == VariantTypeCode.ByteString)
                {
                    byte[] orgBytes = va.ByteStringValue();
                    int count = orgBytes.Length;
                    if (bytes.Length < count)
                    {
                        count = bytes.Length;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        orgBytes[i] = bytes[i];
                    }
                }
                else if (code == VariantTypeCode.String)
                {
                    // VBA で文字列長を超えた文字列にいると $safeitemarray_XXXXX とかで落ちるので,
                    // この処理は必要
                    String orgStr = va.ToString();
                    String argStr = Encoding.Unicode.GetString(bytes);
                    String relStr;
                    // Same length rule as StringConverter. With the original "abcd" and a decoded
                    // "xy", the result is "xycd". A longer decoded string is cut to 4 characters.
                    if (orgStr.Length < argStr.Length)
                    {
                        relStr = argStr.Substring(0, orgStr.Length);
                    }
                    else if (orgStr.Length == argStr.Length)
                    {
                        relStr = argStr;
                    }
                    else
                    {
                        char[] org = orgStr.ToCharArray();
                        char[] val = argStr.ToCharArray();
                        Array.Copy(val, org, val.Length);
                        relStr = new String(org);
                    }

                    Variant cache = module.GetProject().GetStrPtr(dst.ToLong());
                    cache.SetValue(Variant.CreateString(relStr));
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Handles an argument that holds a value produced by VarPtr, looked up in the project's
        /// VarPtr cache. Only Byte arrays are supported: they are passed as a flat byte[] and
        /// copied back element by element. Anything else throws NotImplementedException.
        /// </summary>
        private class VarPtrConverter : ArgConverter
        {
            RuntimeModuleBase module { get; set; }

            public VarPtrConverter(RuntimeModuleBase aModule)
            {
                module = aModule;
            }

            public virtual Object ToObject(Variant var)
            {
                Variant va = module.GetProject().GetVarPtr(var.ToLong());
                if (va.IsByRefType())
                {
                    va = va.ByRefValue();
                }

                // Elements are read in flat order, with the first dimension varying fastest, so a
                // multi-dimensional Byte array is passed as one buffer.
                if (va.GetTypeCode() == VariantTypeCode.Array)
                {
                    VariantArray array = va.GetArray();
                    if (array.DeclaredTypeCode != VariantTypeCode.Byte)
                    {
                        throw new NotImplementedException();
                    }
                    VariantArrayHelper helper = new VariantArrayHelper(array);
                    byte[] bytes = new byte[array.Length];
                    for (int i = 0; i < array.Length; i++)
                    {
                        int[] indices = helper.GetIndices(i);
                        Variant element = array.GetElement(indices, false);
                        bytes[i] = element.ToByte();
                    }
                    return bytes;
                }
                throw new NotImplementedException();
            }

            public virtual void ObjectToVariant(object obj, ref Variant dst)
            {
                byte[] bytes = obj as byte[];
                if (null == bytes)
                {
                    return;
                }

                Variant va = module.GetProject().GetVarPtr(dst.ToLong());
                if (va.IsByRefType())
                {
                    va = va.ByRefValue();
                }

                if (va.GetTypeCode() == VariantTypeCode.Array)
                {
                    VariantArray array = va.GetArray();
                    if (array.DeclaredTypeCode != VariantTypeCode.Byte)
                    {
                        throw new NotImplementedException();
                    }

                    VariantArrayHelper helper = new VariantArrayHelper(array);
                    // Copies min(returned length, array length) bytes, so a shorter or longer DLL
                    // buffer never resizes the VBA array.
                    int count = bytes.Length;
                    if (array.Length < count)
                    {
                        count = array.Length;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        int[] indices = helper.GetIndices(i);
                        Variant element = Variant.CreateByte(bytes[i]);
                        array.SetElement(indices, element, false);
                    }
                    return;
                }
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps between per-dimension indices and a flat position in which the first dimension
        /// varies fastest. subTotal[i] is the product of the sizes of the lower dimensions, and
        /// Count is the total number of elements.
        /// </summary>
        public abstract class MultiDimArrayHelper
        {
            protected int rank;
            protected int[] min;
            protected int[] max;
            protected int[] size;
            protected int[] subTotal;
            public int Count { get; protected set; }

            protected MultiDimArrayHelper(int rank)
            {
                this.rank = rank;
                min = new int[rank];
                max = new int[rank];
                size = new int[rank];
                subTotal = new int[rank];
                Count = 0;
            }

            /**
             * 1次元にしたときのindexから, 配列の次元ごとのindex配列に
             * 変換する.
             * @param index 1次元化したときの指定の位置
             */
            public int[] GetIndices(int index)
            {
                // Peels dimensions from the last one down. For bounds 1..3 by 0..1, subTotal is
                // [1, 3]. Index 4 gives 0 + 4 / 3 = 1 for the last dimension with remainder 1,
                // then 1 + 1 = 2 for the first, so the result is (2, 1).
                int[] indices = new int[rank];
                int mod = index;
                for (int i = rank - 1; 0 <= i; i--)
                {
                    indices[i] = min[i] + mod / subTotal[i];
                    mod = mod % subTotal[i];
                }
                return indices;
            }

            /**
             * 次元ごとのindex配列から, 1次元にしたときのindexに
             * 変換する.
             * @param indices 次元ごとのindex配列
             */
            public int GetIndex(int[] indices)
            {
                // Inverse of GetIndices. (2, 1) with the bounds above gives (1 - 0) * 3 + (2 - 1)
                // * 1 = 4.
                int ind = 0;
                for (int i = rank - 1; 0 <= i; i--)
                {
                    int delta = indices[i] - min[i];
                    ind += delta * subTotal[i];
                }
                return ind;
            }
        }

        public class UDTArrayHelper : MultiDimArrayHelper
        {
            public UDTArrayHelper(UDTArray udtArray) : base(udtArray.Rank)
            {
                // For each dimension, size = upper - lower + 1. For example, 1..3 by 0..1 gives
                // sizes [3, 2], subTotal [1, 3] and Count 6.
                for (int i = 0; i < udtArray.Rank; i++)
                {
                    min[i] = udtArray.GetLowerBound(i);
                    max[i] = udtArray.GetUpperBound(i);
                    size[i] = max[i] - min[i] + 1;

                    if (i == 0)
                    {
                        subTotal[i] = 1;
                        Count = size[i];
                    }
                    else
                    {
                        subTotal[i] = subTotal[i - 1] * size[i - 1];
                        Count = Count * size[i];
                    }
                }
            }
        }

        public class VariantArrayHelper : MultiDimArrayHelper
        {
            public VariantArrayHelper(VariantArray varArray) : base(varArray.Rank)
            {
                // Same layout computation as UDTArrayHelper, read from a VariantArray's bounds.
                for (int i = 0; i < varArray.Rank; i++)
                {
                    min[i] = varArray.GetLowerBound(i);
                    max[i] = varArray.GetUpperBound(i);
                    size[i] = max[i] - min[i] + 1;

                    if (i == 0)
                    {
                        subTotal[i] = 1;
                        Count = size[i];
                    }
                    else
                    {
                        subTotal[i] = subTotal[i - 1] * size[i - 1];
                        Count = Count * size[i];
                    }
                }
            }
        }

        /// <summary>
        /// Converts a Variant array held in a UDT field to a flat XType array, and back, in
        /// first-dimension-fastest order.
        /// </summary>
        private class UdtFieldArrayConverter<XType> : ArgConverter where XType : IComparable
        {
            public Object ToObject(Variant v)
            {
                // コレクションドクラスの場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                // ありえないが, 万一のために判定
                if (!v.IsArrayType())
                {
                    return null;
                }

                System.Type type = typeof(XType);
                VariantArray varray = v.GetArray();
                VariantArrayHelper helper = new VariantArrayHelper(varray);
                XType[] dst = new XType[varray.Length];
                // The flat array is sized to the Variant array's total length, so bounds are lost.
                // GetIndices restores them on the way back.
                for (int i = 0; i < varray.Length; i++)
                {
                    int[] indices = helper.GetIndices(i);
                    Variant element = varray.GetElement(indices, false);
                    dst[i] = (XType)ArrayElementToObjectValue(element, type);
                }
                return dst;
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                // コレクションドクラスの場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                // ありえないが, 万一のために判定
                if (!v.IsArrayType())
                {
                    return;
                }

                VariantArray varray = v.GetArray();
                VariantArrayHelper helper = new VariantArrayHelper(varray);
                XType[] array = (XType[])obj;
                // Writes back as many elements as the returned array holds, starting at the first
                // position.
                for (int i = 0; i < array.Length; i++)
                {
                    Variant src = Variant.FromObject(array[i]);
                    int[] indices = helper.GetIndices(i);
                    varray.SetElement(indices, src, false);
                }
            }
        }

        /// <summary>
        /// Converts a String field of a UDT. Normally the field's text is passed. With
        /// ReverseMarshal, the value goes through AddressOf.VariantToObject instead.
        /// </summary>
        private class UdtFieldStringConverter : ArgConverter
        {
            bool ReverseMarshal;
            internal UdtFieldStringConverter(Boolean ReverseMarshal)
            {
                this.ReverseMarshal = ReverseMarshal;
            }
            public Object ToObject(Variant v)
            {
                if (!ReverseMarshal)
                {
                    return v.ToString();
                }
                return AddressOf.VariantToObject(v);
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                return;
            }

            /// <summary>
            /// Copies a DLL string into a String or ByteString field without shortening it. Other
            /// field types are returned unchanged, and a null str gives a null string. For example,
            /// "hello" overwritten with "hi" becomes "hi\0lo".
            /// </summary>
            internal static Variant StringToVariant(String str, Variant org)
            {
                VariantTypeCode code = org.GetTypeCode();
                if ((code != VariantTypeCode.ByteString)
                    && (code != VariantTypeCode.String))
                {
                    return org;
                }

                if (null == str)
                {
                    return Variant.CreateString(null);
                }

                // 文字列長より短い場合は, 元の文字列に上書きし \0 を入れる.
                String orgStr = org.ToString();
                if (null == orgStr)
                {
                    return Variant.CreateString(str);
                }
                // A result as long as or longer than the original replaces it whole; it is not cut
                // to the old length.
                if (str.Length < orgStr.Length)
                {
                    char[] orgChars = orgStr.ToCharArray();
                    char[] val = str.ToCharArray();
                    Array.Copy(val, orgChars, val.Length);
                    orgChars[val.Length] = '\0';
                    str = new String(orgChars);
                }

                return Variant.CreateString(str);
            }
        }

        /// <summary>
        /// Converts VBA UDTs, single or in arrays, to arrays of their "$External" struct, and
        /// copies results back field by field. Fields are paired by position between the internal
        /// and external types. Each UDT and UDT array is reported to the parent's notifier.
        /// </summary>
        private class UdtConverter : ArgConverter
        {
            private ArgumentListConverter parent;
            public Boolean ReverseMarshal { get; set; }

            public UdtConverter(ArgumentListConverter aParent)
            {
                this.parent = aParent;
                this.ReverseMarshal = false;
            }

            /// <summary>
            /// Built once and shared by all instances. It maps CLR array types of UDT fields to
            /// element converters; other array types give null.
            /// </summary>
            private static Dictionary<Type, ArgConverter> fieldArrayConverters;

            private static ArgConverter GetFieldArrayConverter(Type type)
            {
                if (null == fieldArrayConverters)
                {
                    fieldArrayConverters = new Dictionary<Type, ArgConverter>();
                    fieldArrayConverters[System.Type.GetType("System.Int16[]")] = new UdtFieldArrayConverter<Int16>();
                    fieldArrayConverters[System.Type.GetType("System.Int32[]")] = new UdtFieldArrayConverter<Int32>();
                    fieldArrayConverters[System.Type.GetType("System.Int64[]")] = new UdtFieldArrayConverter<Int64>();
                    fieldArrayConverters[System.Type.GetType("System.Byte[]")] = new UdtFieldArrayConverter<Byte>();
                    fieldArrayConverters[System.Type.GetType("System.Boolean[]")] = new UdtFieldArrayConverter<Boolean>();
                    fieldArrayConverters[System.Type.GetType("System.Single[]")] = new UdtFieldArrayConverter<Single>();
                    fieldArrayConverters[System.Type.GetType("System.Double[]")] = new UdtFieldArrayConverter<Double>();
                }
                if (fieldArrayConverters.ContainsKey(type))
                {
                    return fieldArrayConverters[type];
                }
                return null;
            }

            /// <summary>
            /// Finds the external type only among the nested types of the parent's module and makes
            /// a one-dimensional array of it.
            /// </summary>
            private Array CreateDllArray(Type vbaType, Int32 size)
            {
                Type type = parent.module.GetType().GetNestedType(vbaType.Name + "$External").MakeArrayType();
                return (Array)Activator.CreateInstance(type, new object[] { size });
            }

            /// <summary>
            /// Always returns an array of the external type. A single UDT is wrapped in a
            /// one-element array, so the DLL receives a reference to its first element.
            /// </summary>
            public Object ToObject(Variant va)
            {
                Object udtObject = va.GetUDT();

                // Dll宣言では ByRef xxx() as UDT と配列で宣言されていれば配列として渡されてくるので外部UDTの配列として評価する
                if (udtObject.GetType().IsArray)
                {
                    // All elements are converted to the external type of element 0, so the array
                    // must hold UDTs of one type.
                    Object[] udtObjects = (Object[])udtObject;
                    Array converted = CreateDllArray(udtObjects[0].GetType(), udtObjects.Length);
                    // The notifier sees StartUdtArray, then each UDT's own Start, members and End,
                    // then EndUdtArray with the finished array.
                    parent.notifier.StartUdtArray(udtObjects.Length);
                    for (int i = 0; i < udtObjects.Length; i++)
                    {
                        converted.SetValue(ToExternalObject(udtObjects[i]), i);
                    }
                    parent.notifier.EndUdtArray(udtObjects.Length, converted);
                    return converted;
                }
                else
                {
                    Array converted = CreateDllArray(udtObject.GetType(), 1);
                    parent.notifier.StartUdtArray(1);
                    converted.SetValue(ToExternalObject(udtObject), 0);
                    parent.notifier.EndUdtArray(1, converted);
                    return converted;
                }
            }

            /// <summary>
            /// Converts a UDT-array field to a flat external array in first-dimension-fastest
            /// order.
            /// </summary>
            private Array ToExternalObjects(UDTArray vbaUdts)
            {
                UDTArrayHelper helper = new UDTArrayHelper(vbaUdts);
                // コンバートしたUDT Objectを作る
                Array converted = CreateDllArray(vbaUdts.RuntimeType, helper.Count);

                parent.notifier.StartUdtArray(helper.Count);
                for (int i = 0; i < helper.Count; i++)
                {
                    int[] indices = helper.GetIndices(i);
                    converted.SetValue(ToExternalObject(vbaUdts.GetElement(indices)), i);
                }
                parent.notifier.EndUdtArray(helper.Count, converted);
                return converted;
            }

            /// <summary>
            /// Returns null when no external twin exists. Otherwise it creates the twin and fills
            /// its fields by index: nested UDTs recursively, UDT arrays flattened, other members
            /// through a converter.
            /// </summary>
            private object ToExternalObject(object vbaUdt)
            {
                Type vbaType = vbaUdt.GetType(); // 内部UDTの型情報
                Type dllType = DllWrapper.ToExternalType(parent.module, vbaUdt); // 外部UDTのType情報
                if (null == dllType)
                {
                    return null;
                }

                parent.notifier.StartUdt(dllType);
                object dllUDT = Activator.CreateInstance(dllType);

                // 各項目を代入
                FieldInfo[] vbaFields = vbaType.GetFields();
                FieldInfo[] dllFields = dllType.GetFields();
                // Pairing is by index, so both types must list their fields in the same order, and
                // the external type must have at least as many.
                for (int i = 0; i < vbaFields.Length; i++)
                {
                    FieldInfo vbaField = vbaFields[i];
                    FieldInfo dllField = dllFields[i];
                    object vbaVar = vbaField.GetValue(vbaUdt);

                    if (IsExternalType(dllField.FieldType))
                    {
                        // UDTの再帰展開
                        object converted = ToExternalObject(vbaVar);
                        dllField.SetValue(dllUDT, converted);
                        parent.notifier.AddUdtMember(dllField.FieldType, converted);
                        continue;
                    }
                    if (vbaVar is UDTArray)
                    {
                        // UDTの配列
                        object converted = ToExternalObjects((UDTArray)vbaVar);
                        dllField.SetValue(dllUDT, converted);
                        parent.notifier.AddUdtMember(dllField.FieldType, converted);
                        continue;
                    }

                    ArgConverter fieldConverter = null;
                    // Members that are neither nested UDTs nor UDT arrays are Variants. Arrays use
                    // the field-array table, strings use UdtFieldStringConverter, and other types
                    // use the parent list's converter.
                    Variant vaVar = (Variant)vbaVar;
                    if (vaVar.IsArrayType())
                    {
                        fieldConverter = GetFieldArrayConverter(dllField.FieldType);
                    }
                    else if (dllField.FieldType == typeof(String))
                    {
                        fieldConverter = new UdtFieldStringConverter(ReverseMarshal);
                    }
                    else
                    {
                        fieldConverter = parent.GetConverter(dllField.FieldType);
                    }

                    if (null != fieldConverter)
                    {
                        Object converted = fieldConverter.ToObject(vaVar);
                        dllField.SetValue(dllUDT, converted);
                        // A proc-address member is reported by its Long value so the notifier can
                        // tie it to a callback. Other members are reported with their type and
                        // converted value.
                        if (vaVar.IsProcAddressType())
                        {
                            parent.notifier.AddUdtMember(vaVar.ToLong());
                        }
                        else
                        {
                            parent.notifier.AddUdtMember(dllField.FieldType, converted);
                        }
                    }
                }
                parent.notifier.EndUdt(dllType, dllUDT);

                return dllUDT;
            }

            /// <summary>
            /// Copies a returned external object or array back into the UDT held by va. Array UDTs
            /// pair elements by index. A single UDT that came back as an array takes element 0,
            /// which matches the one-element wrapping done by ToObject.
            /// </summary>
            public void ObjectToVariant(Object obj, ref Variant va)
            {
                Object udtObject = va.GetUDT();

                // Dll宣言では ByRef xxx() as UDT と配列で宣言されていれば配列として渡されてくるので外部UDTの配列として評価する
                if (udtObject.GetType().IsArray)
                {
                    // 引数 raw_UDT as (UDT)() が配列で宣言されている場合は配列として評価する
                    System.Array candidateObjs = (System.Array)obj;

                    // VBA型情報を求める
                    Object[] vbaObjects = (Object[])udtObject;
                    for (int i = 0; i < vbaObjects.Length; i++)
                    {
                        ToInternalObject(candidateObjs.GetValue(i), vbaObjects[i]);
                    }
                }
                else
                {
                    if (obj is System.Array)
                    {
                        // 配列で渡された外部UDTは先頭要素を使う
                        System.Array candidateObjs = (System.Array)obj;
                        ToInternalObject(candidateObjs.GetValue(0), udtObject);
                        return;
                    }

                    ToInternalObject(obj, udtObject);
                }
            }

            /// <summary>
            /// Walks the UDT array in flat order. Element i of the DLL array goes back into the
            /// element at GetIndices(i).
            /// </summary>
            private void ToInternalObject(object dllValue, UDTArray udtArray)
            {
                UDTArrayHelper helper = new UDTArrayHelper(udtArray);
                System.Array candidateObjs = (System.Array)dllValue;
                for (int i = 0; i < helper.Count; i++)
                {
                    object candObj = candidateObjs.GetValue(i);
                    int[] indices = helper.GetIndices(i);
                    Object vbaObject = udtArray.GetElement(indices);

                    ToInternalObject(candObj, vbaObject);
                }
            }

            /// <summary>
            /// Iterates the external type's fields and writes each into the internal field at the
            /// same index. The order of checks decides how each field is copied: nested UDT, UDT
            /// array, plain array, the ReverseMarshal case, string, then any other value.
            /// </summary>
            private void ToInternalObject(object dll, object vba)
            {
                Type dllType = dll.GetType();
                Type vbaType = vba.GetType();

                FieldInfo[] dllFields = dllType.GetFields();
                FieldInfo[] vbaFields = vbaType.GetFields();
                for (int i = 0; i < dllFields.Length; i++)
                {
                    FieldInfo vbaField = vbaFields[i];
                    FieldInfo dllField = dllFields[i];
                    object dllMember = dllField.GetValue(dll);
                    object vbaMember = vbaField.GetValue(vba);

                    if (IsExternalType(dllField.FieldType))
                    {
                        // UDTの再帰展開
                        ToInternalObject(dllMember, vbaMember);
                    }
                    else if (vbaMember is UDTArray)
                    {
                        // UDTの配列
                        ToInternalObject(dllMember, (UDTArray)vbaMember);
                    }
                    else if (dllMember is Array)
                    {
                        // Fieldへの変換
                        ArgConverter converter = GetFieldArrayConverter(dllField.FieldType);
                        // The plain array is written back through its element converter into the
                        // field's existing Variant array. Its element count comes from the DLL
                        // array.
                        Variant vaVar = (Variant)vbaMember;
                        converter.ObjectToVariant(dllMember, ref vaVar);
                    }
                    else if (this.ReverseMarshal && ((null == dllMember && dllField.FieldType != typeof(String)) || (null != dllMember && dllMember.GetType() == typeof(String))))
                    {
                        // Applies only with ReverseMarshal, for a null member of a non-string
                        // field or for a member whose value is a string. The Variant then comes
                        // from AddressOf.ObjectToVariant.
                        Variant val = AddressOf.ObjectToVariant(dllMember);
                        vbaField.SetValue(vba, val);
                    }
                    else if (dllField.FieldType == typeof(String) || (dllMember is String))
                    {
                        // String fields keep the length of their current text, as in
                        // StringToVariant.
                        Variant str = UdtFieldStringConverter.StringToVariant((String)dllMember, (Variant)vbaField.GetValue(vba));
                        vbaField.SetValue(vba, str);
                    }
                    else
                    {
                        // Fieldへの変換
                        Variant va = Variant.FromObject(dllMember);
                        // Any other member is boxed back into a new Variant that replaces the
                        // field.
                        vbaField.SetValue(vba, va);
                    }
                }
            }
        }

        /// <summary>
        /// For the TempByVal marker: a string is passed as a StringBuilder buffer, Null as null,
        /// and any other value as Int32.
        /// </summary>
        private sealed class TempByValConverter : ArgConverter
        {
            public Object ToObject(Variant v)
            {
                VariantTypeCode code = v.GetTypeCode();
                if (code == VariantTypeCode.String || code == VariantTypeCode.ByteString)
                {
                    StringConverter c = new StringConverter();
                    return c.ToObject(v);
                }
                else if (code == VariantTypeCode.Null)
                {
                    return null;
                }
                ByValConverter<int> cv = new ByValConverter<int>();
                return cv.ToObject(v);
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                // Only a StringBuilder result is written back, and only through StringConverter's
                // length-preserving copy. Integer results are ignored.
                if (null != obj && obj.GetType() == typeof(StringBuilder))
                {
                    StringConverter c = new StringConverter();
                    Object val = c.ToObject(v);
                    if (!val.Equals(obj))
                    {
                        c.ObjectToVariant(obj, ref v);
                    }
                }
            }
        }

        /// <summary>
        /// For ByVal As Any: Null gives null, strings give StringBuilder, Single gives float,
        /// objects give their COM object, and every other type goes as Int32.
        /// </summary>
        private sealed class ByValAnyConverter : ArgConverter
        {
            public Object ToObject(Variant v)
            {
                switch (v.GetTypeCode())
                {
                    case VariantTypeCode.Null:
                        return null;
                    case VariantTypeCode.String:
                    case VariantTypeCode.ByteString:
                        return new StringConverter().ToObject(v);
                    case VariantTypeCode.Single:
                        return new ByValConverter<Single>().ToObject(v);
                    case VariantTypeCode.Object:
                        return new ByValObjectConverter().ToObject(v);
                }
                return new ByValConverter<Int32>().ToObject(v);
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                VariantTypeCode code = v.GetTypeCode();
                // Only string Variants receive a result back.
                if (code == VariantTypeCode.String || code == VariantTypeCode.ByteString)
                {
                    StringConverter c = new StringConverter();
                    c.ObjectToVariant(obj, ref v);
                }
            }
        }

        /// <summary>
        /// Passes a ByRef String as a one-element string array the DLL can replace. If the argument
        /// is an array, its first element stands in, and an empty array passes a null element.
        /// </summary>
        private sealed class ByRefStringConverter : ArgConverter
        {
            public Object ToObject(Variant v)
            {
                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                String str = null;
                if (!v.IsArrayType())
                {
                    str = v.ToString();
                }
                else
                {
                    // 配列が渡ってきた場合, 0 を指定したことにして対応する.
                    VariantArray varr = v.GetArray();
                    VariantArrayHelper helper = new VariantArrayHelper(varr);
                    if (0 < helper.Count)
                    {
                        int[] indices = helper.GetIndices(0);
                        str = varr.GetElement(indices, false).ToString();
                    }
                }
                return new string[] { str };
            }

            public void ObjectToVariant(Object obj, ref Variant var)
            {
                // Only a string array result is taken. Its slot 0 replaces the scalar or the first
                // array element.
                if (obj.GetType() != typeof(string).MakeArrayType())
                {
                    return;
                }
                string[] strArr = (string[])obj;
                if (!var.IsArrayType())
                {
                    var.SetValue(Variant.FromObject(strArr[0]));
                }
                else
                {
                    // 配列が渡ってきた場合, 0 を指定したことにして対応する.
                    VariantArray varr = var.GetArray();
                    VariantArrayHelper helper = new VariantArrayHelper(varr);
                    if (0 < helper.Count)
                    {
                        int[] indices = helper.GetIndices(0);
                        varr.GetElement(indices, false).SetValue(Variant.FromObject(strArr[0]));
                    }
                }
            }
        }

        /// <summary>
        /// ByVal objects go as their COM object and nothing is copied back.
        /// </summary>
        private sealed class ByValObjectConverter : ArgConverter
        {
            public Object ToObject(Variant v)
            {
                return toNative(v);
            }
            public void ObjectToVariant(Object obj, ref Variant v)
            {
                return;
            }

            /// <summary>
            /// Module instances yield their base COM object, IVBAComObject wrappers yield the
            /// wrapped COM object, and anything else passes unchanged.
            /// </summary>
            public static Object toNative(Variant v)
            {
                Object obj = v.GetObject();

                RuntimeModuleBase module = obj as RuntimeModuleBase;
                if (null != module)
                {
                    return module.BaseComObject.GetComObject();
                }

                IVBAComObject com = obj as IVBAComObject;
                if (null != com)
                {
                    return com.GetComObject();
                }

                return obj;
            }
        }

        /// <summary>
        /// ByRef objects go in as in ByValObjectConverter. On return, the object the DLL left is
        /// wrapped by VBAInteropUtil and stored with reference counting.
        /// </summary>
        private sealed class ByRefObjectConverter : ArgConverter
        {
            public Object ToObject(Variant v)
            {
                // コレクションドクラスをByRefで渡す場合, Default値に置換しないとダメ
                v.ChangeComDefaultPropertyValue();

                Object obj = ByValObjectConverter.toNative(v);
                return (null == obj) ? null : obj;
            }

            public void ObjectToVariant(Object obj, ref Variant v)
            {
                // ユーザーフォームの場合は処理としてスルー
                Object current = v.GetObject();
                // When the variable currently holds a module instance, it is left as it was.
                if (! (current is RuntimeModuleBase))
                {
                    Object converted = VBAInteropUtil.CreateIVBAComObjectFunction.Invoke(obj);
                    Variant va = Variant.FromObject(converted);
                    v.SetValueWithRefCounter(va);
                }
            }
        }

        /// <summary>
        /// Translates window class names between two naming sets for the class-name converters.
        /// Keys are stored lower-case, so lookups ignore case. Unknown names give null.
        /// </summary>
        private sealed class WindowClassNameConverter
        {
            private static string calcForm = "JsForms";
            private static string calcMain = "js:JUSTCalc1";

            private static string excelForm97 = "ThunderXFrame";
            private static string excelForm = "ThunderDFrame";
            private static string excelMain = "XLMAIN";

            private static Dictionary<String, String> calcTable = null;
            private static Dictionary<String, String> excelTable = null;

            /// <summary>
            /// excelForm97 and excelForm both map to calcForm, so both directions of the round trip
            /// are not one-to-one.
            /// </summary>
            internal static String GetCalcClassName(String excelName)
            {
                if (null == calcTable)
                {
                    calcTable = new Dictionary<String, String>();
                    calcTable[excelForm97.ToLower()] = calcForm;
                    calcTable[excelForm.ToLower()] = calcForm;
                    calcTable[excelMain.ToLower()] = calcMain;
                }
                // ここ Excel の / Calc のどっちか
                String key = excelName.ToLower();
                if (calcTable.ContainsKey(key))
                {
                    return calcTable[key];
                }
                return null;
            }

            /// <summary>
            /// The reverse table maps calcForm only to excelForm, never to excelForm97.
            /// </summary>
            internal static String GetExcelClassName(String calcName)
            {
                if (null == excelTable)
                {
                    excelTable = new Dictionary<String, String>();
                    excelTable[calcForm.ToLower()] = excelForm;
                    excelTable[calcMain.ToLower()] = excelMain;
                }
                // ここ Calc のみ
                String key = calcName.ToLower();
                if (excelTable.ContainsKey(key))
                {
                    return excelTable[key];
                }
                return null;
            }
        }

        /// <summary>
        /// Converts a whole argument list in both directions. Each argument's converter is picked
        /// by its marker (proc address, self-marshalled, StrPtr, VarPtr) or else by its declared
        /// type. Subclasses override ToDll and ToVba per argument index to adjust specific
        /// functions.
        /// </summary>
        private class ArgumentListConverter
        {
            /// <summary>
            /// Built on first use for this list converter and reused for every argument it
            /// converts.
            /// </summary>
            private Dictionary<Type, ArgConverter> converterTable;
            private UdtConverter udtConverter;

            public RuntimeModuleBase module { get; set; }
            public INotifier notifier { get; set; }

            public ArgumentListConverter(RuntimeModuleBase aModule, INotifier aNotifier)
            {
                module = aModule;
                notifier = aNotifier;
            }

            /// <summary>
            /// args, runtimeType and marshalIndexes are parallel by position. Null args gives null,
            /// which DllToVba then skips.
            /// </summary>
            public virtual object[] VbaToDll(Variant[] args, Type[] runtimeType, int[] marshalIndexes)
            {
                object[] arguments = null;
                if (null != args)
                {
                    arguments = new Object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        bool marshalSelf = null != marshalIndexes && marshalIndexes.Contains<int>(i);
                        arguments[i] = ToDll(i, args[i], runtimeType[i], marshalSelf);
                    }
                }
                return arguments;
            }

            /// <summary>
            /// Priority of converters: proc addresses pass as their Long value, then
            /// self-marshalling, then StrPtr and VarPtr values, then the declared type. For StrPtr
            /// and VarPtr, the marker type replaces the declared type in the notification.
            /// </summary>
            protected virtual Object ToDll(int index, Variant arg, Type type, Boolean marshalSelf)
            {
                if (arg.IsProcAddressType())
                {
                    notifier.AddArgument(arg.ToLong());
                    return arg.ToLong();
                }

                ArgConverter c = null;
                if (marshalSelf)
                {
                    c = new SelfMarshallingConverter();
                }
                else if (arg.IsStrPtrAddressType())
                {
                    c = new StrPtrConverter(module);
                    type = typeof(EmulateStrPtr);
                }
                else if (arg.IsVarPtrAddressType())
                {
                    c = new VarPtrConverter(module);
                    type = typeof(EmulateVarPtr);
                }
                else
                {
                    c = GetConverter(type);
                }

                object obj = c.ToObject(arg);
                notifier.AddArgument(type, obj, arg);
                return obj;
            }

            /// <summary>
            /// Walks args.Length entries, so objects must have at least as many slots as args.
            /// </summary>
            public void DllToVba(object[] objects, ref Variant[] args, Type[] runtimeType, int[] marshalIndexes)
            {
                if (null == objects)
                {
                    return;
                }

                for (int i = 0; i < args.Length; i++)
                {
                    bool marshalSelf = null != marshalIndexes && marshalIndexes.Contains<int>(i);
                    ToVba(i, objects[i], ref args[i], runtimeType[i], marshalSelf);
                }
            }

            /// <summary>
            /// Proc-address arguments are never written back. The converter is chosen with the same
            /// priority as in ToDll, without touching the type.
            /// </summary>
            protected virtual void ToVba(int index, object o, ref Variant va, Type type, Boolean marshalSelf)
            {
                if (va.IsProcAddressType())
                {
                    return;
                }

                ArgConverter c = null;
                if (marshalSelf)
                {
                    c = new SelfMarshallingConverter();
                }
                else if (va.IsStrPtrAddressType())
                {
                    c = new StrPtrConverter(module);
                }
                else if (va.IsVarPtrAddressType())
                {
                    c = new VarPtrConverter(module);
                }
                else
                {
                    c = GetConverter(type);
                }

                c.ObjectToVariant(o, ref va);
            }

            /// <summary>
            /// By-ref CLR types, such as "System.Int32&amp;", map to array-passing converters, and
            /// plain types map to ByVal ones. Marker types choose the special converters. An
            /// external UDT array type gets one cached UdtConverter. Any other type throws
            /// NotImplementedException.
            /// </summary>
            internal ArgConverter GetConverter(Type type)
            {
                if (null == converterTable)
                {
                    converterTable = new Dictionary<Type, ArgConverter>();
                    converterTable[Type.GetType("System.Int32&")] = new ByRefConverter<Int32>();
                    converterTable[Type.GetType("System.Int16&")] = new ByRefConverter<Int16>();
                    converterTable[Type.GetType("System.Int64&")] = new ByRefConverter<Int64>();
                    converterTable[Type.GetType("System.Byte&")] = new ByRefConverter<Byte>();
                    converterTable[Type.GetType("System.Boolean&")] = new ByRefConverter<Boolean>();
                    converterTable[Type.GetType("System.Single&")] = new ByRefConverter<Single>();
                    converterTable[Type.GetType("System.Double&")] = new ByRefConverter<Double>();
                    converterTable[Type.GetType("System.Int32")] = new ByValConverter<Int32>();
                    converterTable[Type.GetType("System.Int16")] = new ByValConverter<Int16>();
                    converterTable[Type.GetType("System.Int64")] = new ByValConverter<Int64>();
                    converterTable[Type.GetType("System.Byte")] = new ByValConverter<Byte>();
                    converterTable[Type.GetType("System.Boolean")] = new ByValConverter<Boolean>();
                    converterTable[Type.GetType("System.Single")] = new ByValConverter<Single>();
                    converterTable[Type.GetType("System.Double")] = new ByValConverter<Double>();
                    converterTable[typeof(StringBuilder)] = new StringConverter();
                    converterTable[typeof(TempByVal)] = new TempByValConverter();
                    converterTable[typeof(ByValAny)] = new ByValAnyConverter();
                    converterTable[typeof(String).MakeByRefType()] = new ByRefStringConverter();
                    converterTable[typeof(ByValObject)] = new ByValObjectConverter();
                    converterTable[typeof(ByRefObject)] = new ByRefObjectConverter();
                    converterTable[typeof(ByRefAny)] = new ByRefAnyConverter(this);
                }

                if (converterTable.ContainsKey(type))
                {
                    return converterTable[type];
                }
                if (type.FullName.EndsWith("$External[]"))
                {
                    if (null == udtConverter)
                    {
                        udtConverter = new UdtConverter(this);
                    }
                    return udtConverter;
                }
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// For the first argument only, it replaces a known class name with its counterpart from
        /// WindowClassNameConverter before the call, and never copies that argument back.
        /// </summary>
        private sealed class FindWindowConverter : ArgumentListConverter
        {
            public FindWindowConverter(RuntimeModuleBase aModule, INotifier aNotifier) : base(aModule, aNotifier)
            {
            }

            protected override Object ToDll(int index, Variant arg, Type type, Boolean marshalSelf)
            {
                // 第一引数以外は処理しない
                if (index != 0)
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                // とりあえず普通の処理を受ける
                object orgObj = base.ToDll(index, arg, type, marshalSelf);

                // Nullの場合は処理しない
                if (null == orgObj)
                {
                    return orgObj;
                }

                // Excel から Calc に名前を変更
                String calcClassName = WindowClassNameConverter.GetCalcClassName(orgObj.ToString());
                // A name with no mapping is passed through unchanged; a mapped one is passed as a
                // new StringBuilder.
                if (null == calcClassName)
                {
                    return orgObj;
                }
                return new StringBuilder(calcClassName);
            }

            /// <summary>
            /// Skipping index 0 keeps the translated class name out of the caller's variable.
            /// </summary>
            protected override void ToVba(int index, object o, ref Variant va, Type type, Boolean marshalSelf)
            {
                // 第一引数は処理しない
                if (index == 0)
                {
                    return;
                }

                // とりあえず普通の処理を受ける
                base.ToVba(index, o, ref va, type, marshalSelf);
            }
        }

        /// <summary>
        /// Remembers the buffer length given as the third argument. After the call, it translates
        /// the class name returned in the second argument and cuts it to that length.
        /// </summary>
        private sealed class GetClassNameConverter : ArgumentListConverter
        {
            int count;
            public GetClassNameConverter(RuntimeModuleBase module, INotifier notifier) : base(module, notifier) { }

            protected override object ToDll(int index, Variant arg, Type type, Boolean marshalSelf)
            {
                // とりあえず全部普通の処理を受ける
                object val = base.ToDll(index, arg, type, marshalSelf);
                // 文字列の大きさを覚えておく
                if (2 == index)
                {
                    // The converted third argument is a ByVal integer, so its text parses back to
                    // the same count.
                    count =  Int32.Parse(val.ToString());
                }
                return val;
            }

            protected override void ToVba(int index, object o, ref Variant va, Type type, Boolean marshalSelf)
            {
                // 第二引数以外はとりあえず普通の処理を受ける
                if (1 != index)
                {
                    base.ToVba(index, o, ref va, type, marshalSelf);
                    return;
                }

                // 返却文字を Calc クラスから Excel クラスに変更する
                String name = WindowClassNameConverter.GetExcelClassName(o.ToString());
                // Names with no mapping are written back unchanged.
                if (null == name)
                {
                    base.ToVba(index, o, ref va, type, marshalSelf);
                    return;
                }

                // A translated name longer than the buffer is cut. For example, a count of 5 keeps
                // the first 5 characters of a 13-character name.
                if (count < name.Length)
                {
                    // 指定された文字列長に切り詰める
                    name = name.Substring(0, count);
                }

                // とりあえず普通の処理を受ける
                base.ToVba(index, new StringBuilder(name), ref va, type, marshalSelf);
            }
        }

        /// <summary>
        /// Before the call, it clears bit 0x40 of the fifth field of the first argument's UDT,
        /// which the code's own comments call the new dialog style. After the call it sets the bit
        /// again.
        /// </summary>
        private sealed class SHBrowseForFolderConverter : ArgumentListConverter
        {
            bool IsNewDialogStyle;
            public SHBrowseForFolderConverter(RuntimeModuleBase module, INotifier notifier) : base(module, notifier)
            {
                IsNewDialogStyle = false;
            }

            protected override object ToDll(int index, Variant arg, Type type, Boolean marshalSelf)
            {
                // 第一引数以外は処理しない
                if (index != 0)
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                arg.ChangeComDefaultPropertyValue();

                // UDTでない場合は処理しない
                if (arg.GetTypeCode() != VariantTypeCode.UDT)
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                // UDTでないなにかが渡ってきている場合は処理しない
                object obj = arg.GetUDT();
                if (null == obj)
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                //  UDTの配列を渡してきたら UDTに戻す
                if (obj is Array)
                {
                    obj = ((Array)obj).GetValue(0);
                    if (null == obj)
                    {
                        return base.ToDll(index, arg, type, marshalSelf);
                    }
                }

                // UDTを解析可能な場合はそれを解析して, 新しいダイアログ形式か判定
                FieldInfo[] fields = obj.GetType().GetFields();
                // The UDT needs more than five fields before fields[4] is read. Anything shorter,
                // or a fifth field that is not a Variant, passes unchanged.
                if (fields.Length <= 5)
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                object fieldObj = fields[4].GetValue(obj);
                if (!(fieldObj is Variant))
                {
                    return base.ToDll(index, arg, type, marshalSelf);
                }

                Variant fieldVar = (Variant)fieldObj;
                Int32 flags = fieldVar.ToLong();

                // 新しいダイアログ形式の場合は　使用可能な中で一番古い形式に変換する
                if (0 != (0x40 & flags))
                {
                    // The state is kept on this instance, which the factory creates for each call,
                    // so it cannot leak into another call.
                    IsNewDialogStyle = true;
                    // フラグを落とす
                    fields[4].SetValue(obj, Variant.CreateLong(flags & ~0x40));
                }

                // とりあえず普通の処理を受ける
                return base.ToDll(index, arg, type, marshalSelf);
            }

            protected override void ToVba(int index, object o, ref Variant va, Type type, Boolean marshalSelf)
            {
                // とりあえず普通の処理を受ける
                base.ToVba(index, o, ref va, type, marshalSelf);

                // 第一引数以外は後処理しない
                if (index != 0)
                {
                    return;
                }

                // 新しいダイアログ形式だった場合のみ処理する
                if (IsNewDialogStyle)
                {
                    // 落としたフラグを元に戻す
                    try
                    {
                        // Any failure while restoring the bit is swallowed, so the call's result
                        // still reaches the caller.
                        object obj = va.GetUDT();
                        if (obj is Array)
                        {
                            obj = ((Array)obj).GetValue(0);
                        }

                        FieldInfo[] fields = obj.GetType().GetFields();
                        Variant flagsVar = (Variant)fields[4].GetValue(obj);

                        Variant restoredFlags = Variant.CreateLong(0x40 | flagsVar.ToLong());
                        fields[4].SetValue(obj, restoredFlags);
                    }
                    catch { }
                } 
            }
        }

        private sealed class ArgumentListConverterFactory
        {
            internal static ArgumentListConverter Create(RuntimeModuleBase aModule, INotifier aNotifier, String dllName, String funcName, String aliasName)
            {
                // The DLL name is reduced to a lower-case base name before matching.
                dllName = GetDllName(dllName);
                // user32.dll の FindWindow, GetClassName と shell32.dll の SHBrowseForFolder のみ変換を入れる
                if (dllName.CompareTo("user32") == 0)
                {
                    // For user32 the alias, when given, takes the place of the declared name, and
                    // both the plain and A-suffixed names match.
                    if (null != aliasName)
                    {
                        funcName = aliasName;
                    }
                    if (funcName.CompareTo("FindWindow") == 0
                        || funcName.CompareTo("FindWindowA") == 0)
                    {
                        return new FindWindowConverter(aModule, aNotifier);
                    }
                    else if (funcName.CompareTo("GetClassName") == 0
                        || funcName.CompareTo("GetClassNameA") == 0)
                    {
                        return new GetClassNameConverter(aModule, aNotifier);
                    }
                }
                else if (dllName.CompareTo("shell32") == 0)
                {
                    // The shell32 check uses funcName only; the alias is not consulted here.
                    if (funcName.CompareTo("SHBrowseForFolder") == 0
                        || funcName.CompareTo("SHBrowseForFolderA") == 0)
                    {
                        return new SHBrowseForFolderConverter(aModule, aNotifier);
                    }
                }
                // Every other function gets the plain list converter.
                return new ArgumentListConverter(aModule, aNotifier);
            }

            /// <summary>
            /// Drops everything up to the last backslash and from the last dot, then lowers the
            /// case. A path ending in "User32.DLL" gives "user32", and "shell32" stays "shell32".
            /// </summary>
            private static String GetDllName(String path)
            {
                // パスを除く
                int sepalatorIndex = path.LastIndexOf('\\');
                if (-1 != sepalatorIndex)
                {
                    path = path.Substring(sepalatorIndex + 1);
                }

                // 拡張子を除く
                int dotIndex = path.LastIndexOf('.');
                if (-1 != dotIndex)
                {
                    path = path.Substring(0, dotIndex);
                }

                return path.ToLower();
            }
        }

        private class ForLogger
        {
            /// <summary>
            /// Names for the log: void for no type, "string" for StringBuilder, and an external UDT
            /// without its "$External" suffix.
            /// </summary>
            private static String ToTypeName(Type type)
            {
                if (null == type)
                {
                    return "void";
                }
                if (type == typeof(StringBuilder))
                {
                    return "string";
                }
                int index = type.Name.IndexOf("$External");
                if (-1 == index)
                {
                    return type.Name;
                }
                return type.Name.Substring(0, index);
            }

            /// <summary>
            /// "kernel32" becomes "KERNEL32.DLL". A name that already has a dot is only
            /// upper-cased.
            /// </summary>
            private static String RegulateDllName(String dllName)
            {
                // 拡張子なしだったらつける
                if (-1 == dllName.IndexOf('.', 0))
                {
                    dllName = dllName + ".dll";
                }
                // 大文字にそろえる
                dllName = dllName.ToUpper();

                return dllName;
            }

            /// <summary>
            /// Builds, for example, "Int32 USER32.DLL/GetClassName(Int32, string, Int32)". The loop
            /// adds every parameter but the last with a separator, and the last is appended alone.
            /// </summary>
            internal static String ToLogStartString(String dllName, String methodName, Type returnType, Type[] parameters)
            {
                dllName = RegulateDllName(dllName);
                String logString = ToTypeName(returnType) + " " + dllName + "/" + methodName + "(";
                if (null != parameters)
                {
                    for (int i = 0; i < parameters.Length - 1; i++)
                    {
                        logString = logString + ToTypeName(parameters[i]) + ", ";
                    }
                    if (0 != parameters.Length)
                    {
                        logString = logString + ToTypeName(parameters[parameters.Length - 1]);
                    }
                }
                logString = logString + ")";
                return logString;
            }
            /// <summary>
            /// A Sub logs only LastDllError; a function also logs the converted result.
            /// </summary>
            internal static String ToLogEndString(String dllName, String methodName, Type returnType, Variant result, int errorCode)
            {
                dllName = RegulateDllName(dllName);
                String logString;
                if (null == returnType)
                {
                    logString = dllName + "/" + methodName + " LastDllError:" + errorCode;
                }
                else
                {
                    logString = dllName + "/" + methodName + ", result:" + result.ToString() + ", LastDllError:" + errorCode;
                }
                return logString;
            }
        }

        /// <summary>
        /// A notifier whose hooks all do nothing. It is used when UDTs are converted outside a DLL
        /// call.
        /// </summary>
        public class AbstractNotifier : INotifier
        {
            public virtual void StartConversion(RuntimeModuleBase moule, String dllName, String methodName, Type returnType)
            {
            }
            public virtual void EndConversion()
            {
            }
            public virtual void AddArgument(Type argType, Object argValue, Variant argVar)
            {
            }
            public virtual void AddArgument(int hashCode)
            {
            }
            public virtual void StartUdtArray(int Count)
            {
            }
            public virtual void StartUdt(Type udtType)
            {
            }
            public virtual void AddUdtMember(Type memberTye, Object memberValue)
            {
            }
            public virtual void AddUdtMember(int hashCode)
            {
            }
            public virtual void EndUdt(Type udtType, Object udtObj)
            {
            }
            public virtual void EndUdtArray(int Count, Object udtArrayObj)
            {
            }
        }

        /// <summary>
        /// One converter per argument kind: ToObject makes the value passed to the DLL, and
        /// ObjectToVariant copies the DLL's result back into the caller's Variant.
        /// </summary>
        private interface ArgConverter
        {
            Object ToObject(Variant var);
            void ObjectToVariant(Object obj, ref Variant var);
        }

        /// <summary>
        /// Receives StartConversion, one AddArgument per argument with UDT Start/Member/End events
        /// nested inside, then EndConversion. The int overloads carry a proc-address value instead
        /// of a converted object.
        /// </summary>
        public interface INotifier
        {
            void StartConversion(RuntimeModuleBase moule, String dllName, String methodName, Type returnType);
            void EndConversion();
            void AddArgument(Type argType, Object argValue, Variant argVar);
            void AddArgument(int hashCode);
            void StartUdtArray(int Count);
            void StartUdt(Type udtType);
            void AddUdtMember(Type memberTye, Object memberValue);
            void AddUdtMember(int hashCode);
            void EndUdt(Type udtType, Object udtValue);
            void EndUdtArray(int Count, Object endUdtArray);
        }
        #endregion
    }
}
