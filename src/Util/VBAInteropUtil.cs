/*
 * Collects COM interop helpers for the VBA runtime: it turns HRESULT failures into VBA runtime
 * error numbers, matches VARTYPE values against the runtime's variant type codes, unwraps runtime
 * wrapper objects to reach the COM object beneath, and reads a COM object's type name or ITypeInfo
 * through IDispatch. Behaviour that depends on the rest of the runtime is reached through public
 * static delegate fields, which other code must assign before they are called; the static
 * constructor only fills the set of IDispatch method names. GetComName and GetComTypeInfo first
 * unwrap their argument, then pass the original argument to IsIDispatchFunction before querying
 * IDispatch, and release the interface references they take, except the ITypeInfo that
 * GetComTypeInfo returns.
 */
using VBARuntime.Model;
using VBARuntime.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace VBARuntime.Util
{
    /// <summary>
    /// <para>
    /// COM相互運用に関するユーティリティ群を定義するクラスです。
    /// </para>
    /// </summary>
    public class VBAInteropUtil
    {
        #region リフレクションの定数
        /* 
         * MSDNからの定数のコピペです。
         */
        public const int DISPID_UNKNOWN = -1;// DISPID_UNKNOWN
        /// <summary>
        /// Negative DISPIDs are the reserved dispatch identifiers, so they cannot clash with the
        /// non-negative member IDs a type normally assigns.
        /// </summary>
        public const int DISPID_PROPERTYPUT = -3;// DISPID_PROPERTYPUT
        public const int DISPID_EVALUATE = -5;// DISPID_EVALUATE
        /// <summary>
        /// The DISPATCH_ values are separate bits (1, 2, 4, 8), so a caller can OR them together,
        /// for example METHOD | PROPERTYGET = 3 when it is unclear whether a name is a method or a
        /// property.
        /// </summary>
        public const int DISPATCH_METHOD = 0x1;// DISPATCH_METHOD  
        public const int DISPATCH_PROPERTYGET = 0x2;// DISPATCH_PROPERTYGET 
        public const int DISPATCH_PROPERTYPUT = 0x4;// DISPATCH_PROPERTYPUT 
        public const int DISPATCH_PROPERTYPUTREF = 0x8;// DISPATCH_PROPERTYPUTREF
        #endregion リフレクションの定数

        #region GUID
        /* 
         * IUnknownのインターフェースID。
         */
        public static readonly Guid IUnknownGuid = new Guid("00000000-0000-0000-C000-000000000046");

        /* 
         * コレクションのGUID
         */ 
        public static Guid VBA_CollectionGuid = new Guid("A4C46780-499F-101B-BB78-00AA00383CBB");
        /// <summary>
        /// These identifiers are only declared here and are compared by other code; nothing in this
        /// class reads them.
        /// </summary>
        public static readonly Guid VBAObject_CollectionGuid = new Guid("5C03F138-C6E8-4C6B-94BD-3B4C76523962");
        public static readonly Guid VBAObjectCollectionGuid = new Guid("075AC57A-89FE-4186-B96C-8D04282447A8");
        public static readonly Guid JsCollectionGuid = new Guid("BFE64726-A0D0-4306-B3ED-092D9759ED0D");
        public static readonly Guid IDispatchWrapperGuid = new Guid("7516E3A5-72D1-4C0D-94AA-5940FB7FE960");
        #endregion GUID

        #region WindowsAPI
        /// <summary>
        /// ユーザー既定のロケールID(LCID)を取得する。
        /// </summary>
        /// <returns>LCID</returns>
        [DllImport("kernel32.dll")]
        public static extern int GetUserDefaultLCID();
        #endregion WindowsAPI

        #region 静的フィールド
        /// <summary>
        /// IDispatchのメソッド名称の集合です。
        /// </summary>
        private static HashSet<string> idispatchMethods;
        #endregion 静的フィールド

        #region 静的プロパティ
        /// <summary>
        /// <para>
        /// COMイベントハンドラを生成します。
        /// </para>
        /// </summary>
        public static Delegate_CreateComEventHandler CreateComEventHandler;
        /// <summary>
        /// <para>
        /// COMイベント用のITypeInfo生成関数を設定します。
        /// </para>
        /// </summary>
        public static Delegate_CreateCustomITypeInfoFunction CreateCustomITypeInfoFunction;

        /// <summary>
        /// <para>
        /// Let代入を行います。
        /// </para>
        /// </summary>
        public static Delegate_LateLetFunction LateLetFunction;
        /// <summary>
        /// <para>
        /// Set代入を行います。
        /// </para>
        /// </summary>
        public static Delegate_LateSetFunction LateSetFunction;
        /// <summary>
        /// <para>
        /// プロパティの取得を行います。
        /// </para>
        /// </summary>
        public static Delegate_LateGetFunction LateGetFunction;
        /// <summary>
        /// <para>
        /// メソッドの呼出しを行います。
        /// </para>
        /// </summary>
        public static Delegate_LateCallFunction LateCallFunction;
        /// <summary>
        /// <para>
        /// IUnknownのプロパティの取得を行います。
        /// </para>
        /// </summary>
        public static Delegate_EarlyGetFunction EarlyGetFunction;
        /// <summary>
        /// <para>
        /// IUnknownのメソッドの呼出しを行います。
        /// </para>
        /// </summary>
        public static Delegate_EarlyCallFunction EarlyCallFunction;

        /// <summary>
        /// Like the other delegate fields in this region, these start out null and are never
        /// assigned in this class, so whoever sets up the runtime must fill them before any helper
        /// that calls them runs.
        /// </summary>
        public static Delegate_HasMember HasMemberFunction;
        public static Delegate_HasMemberId HasMemberIdFunction;

        /// <summary>
        /// IEnumVARIANTのEnumeratorを返却する関数を設定します。
        /// </summary>
        public static Delegate_CreateIEnumVARIANTEnumeratorFunction CreateIEnumVARIANTEnumeratorFunction;

        /// <summary>
        /// Factory hooks for wrapping plain objects as IVBAComObject; this class only declares them
        /// and never calls them.
        /// </summary>
        public static Delegate_CreateVBAComObjectFromObject CreateVBAComObjectFromObjectFunction;
        public static Delegate_CreateIVBAComObject CreateIVBAComObjectFunction;

        public static Delegate_CoCreateInstance CoCreateInstanceFunction;

        /// <summary>
        /// IsIDispatchFunction is called without a null check by GetComName and GetComTypeInfo, so
        /// if it is unassigned, those methods throw a NullReferenceException, which their
        /// COMException handlers do not catch.
        /// </summary>
        public static Delegate_IsTypeOfRuntimeModuleBase IsTypeOfRuntimeModuleBaseFunction;
        public static Delegate_IsTypeOfIUnknown IsTypeOfIUnknownFunction;
        public static Delegate_IsIDispatch IsIDispatchFunction;

        /// <summary>
        /// Cache and GUID registry hooks whose behaviour lives entirely in the assigned delegate.
        /// </summary>
        public static Delegate_ClearComCache ClearComCacheFunction;

        public static Delegate_GetGUIDString GetGUIDStringFunction;
        public static Delegate_HasGUID HasGUIDFunction;
        public static Delegate_RegistGUID RegistGUIDFunction;

        /// <summary>
        /// A separate hook from GetComName below; the two are not linked in this class.
        /// </summary>
        public static Delegate_GetComObjectName GetComObjectNameFunction;
        #endregion 静的プロパティ

        /// <summary>
        /// <para>
        /// この VBAInteropUtil クラスの静的メンバを初期化します。
        /// </para>
        /// </summary>
        static VBAInteropUtil()
        {
            // The comparer ignores case, so "invoke" or "QUERYINTERFACE" match just as the
            // canonical spellings do.
            idispatchMethods = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase
            );

            // The seven names are the three IUnknown methods followed by the four IDispatch
            // methods, since IDispatch inherits from IUnknown.
            idispatchMethods.Add("QueryInterface");
            idispatchMethods.Add("AddRef");
            idispatchMethods.Add("Release");
            idispatchMethods.Add("GetTypeInfoCount");
            idispatchMethods.Add("GetTypeInfo");
            idispatchMethods.Add("GetIDsOfNames");
            idispatchMethods.Add("Invoke");
        }

        /// <summary>
        /// <para>
        /// 与えられた文字列がIDispatchメソッド名称のいずれかと一致するかを判定します。
        /// </para>
        /// </summary>
        /// <param name="methodName">メソッド名称</param>
        /// <returns>true:IDispatchのメソッド名称と一致する、false:一致しない</returns>
        public static bool IsIDispatchMethodName(string methodName)
        {
            // A simple set lookup; because of the comparer, "getidsofnames" returns true.
            return idispatchMethods.Contains(methodName);

        }

        /// <summary>
        /// Unwraps at most one level: null comes back as null, any object that is not an
        /// IVBAComObject comes back unchanged, and an IVBAComObject is replaced by whatever its own
        /// GetComObject returns, which may itself be null.
        /// </summary>
        public static object GetComObject(object obj)
        {
            object returnObj = obj;

            // Nothingであれば、Nothingのまま返却する。
            if (obj == null)
            {
                return returnObj;
            }

            // IVBAComObjectでなければ、objのまま返却する。
            IVBAComObject vbaComObj = obj as IVBAComObject;
            if (vbaComObj == null)
            {
                return returnObj;
            }

            // IVBAComObjectのGetComObjectメソッドの返却値を返す。
            returnObj = vbaComObj.GetComObject();
            return returnObj;
        }
        /// <summary>
        /// デフォルトメンバを、処理に応じて取得します。
        /// </summary>
        public static TemporaryVariant GetDefaultMemberOfComObject(out int errorCode, Variant var)
        {
            // errorCode stays 0 only when a value is actually returned; every path that reaches
            // the end sets it.
            errorCode = 0;
            // result records whether the object was of a kind that can have a default member at
            // all; it later chooses between error 438 (kind known but no default member) and 91
            // (no usable object).
            bool result = false;
            // GetObject may yield null or a non-object value, in which case all three casts fail
            // and the method ends with error 91.
            IVBAComObject vbaComObject = var.GetObject() as IVBAComObject;
            if (vbaComObject != null)
            {
                result = true;
                TemporaryVariant vbaVal = TemporaryVariant.CreateEmpty();
                // The false argument is passed through to GetDefaultMember unchanged; a false
                // return falls through to the error selection with result already true, giving
                // 438.
                if (vbaComObject.GetDefaultMember(out vbaVal, false))
                {
                    return vbaVal;
                }
            }
            else
            {
                // An ErrObject's default member is its Number, returned as a Long variant; this
                // branch always succeeds.
                ErrObject vbaObj = var.GetObject() as ErrObject;
                if (vbaObj != null)
                {
                    result = true;
                    return TemporaryVariant.Create(Variant.CreateLong(vbaObj.Number));
                }
                else
                {
                    RuntimeModuleBase runtimeModule = var.GetObject() as RuntimeModuleBase;
                    // A runtime module counts as an object with a default member only when it has
                    // a base COM object; a module without one leaves result false and so ends with
                    // 91, not 438.
                    if (runtimeModule != null && runtimeModule.BaseComObject != null)
                    {
                        result = true;
                        TemporaryVariant vbaVal = TemporaryVariant.CreateEmpty();
                        if (runtimeModule.BaseComObject.GetDefaultMember(out vbaVal, false))
                        {
                            return vbaVal;
                        }
                    }
                }
            }
            // Example: an IVBAComObject whose GetDefaultMember returns false gives errorCode 438
            // and an Empty value; a Variant holding no object gives 91 and Empty.
            if (result == true)
            {
                errorCode = 438;
            }
            else
            {
                errorCode = 91;
            }
            return TemporaryVariant.CreateEmpty();
        }

        /// <summary>
        /// <para>
        /// 指定した値の失敗判定を行い、失敗状態の場合、例外を送出します。
        /// </para>
        /// </summary>
        /// <param name="hr">HRESULT</param>
        public static void EnsureHRESULT(int hr)
        {
            // HRESULTs signal failure through the sign bit, so only negative values throw; S_OK
            // (0) and positive success codes such as S_FALSE (1) pass silently.
            if (0 > hr)
            {
                // The exception carries the VBA error number from ConvertHRESULT, not the raw
                // HRESULT.
                throw VBARuntimeException.CreateException(
                    ConvertHRESULT(hr)
                );
            }
        }

        /// <summary>
        /// HRESULTを実行時エラー番号に変換します。
        /// </summary>
        /// <param name="hr">HRESULT</param>
        /// <returns>実行時エラー番号</returns>
        public static int ConvertHRESULT(int hr)
        {
            // Failure codes listed below map to fixed VBA error numbers; any other value passes
            // through unchanged and may then be trimmed by the range check after the switch.
            int runtimeError;
            switch (hr)
            {
                // unchecked is needed because these hexadecimal literals exceed int.MaxValue; the
                // cast reinterprets them as the negative int an HRESULT holds.
                case unchecked((int)0x80004001): runtimeError = 445; break;// E_NOTIMPL
                case unchecked((int)0x80004002): runtimeError = 430; break;// E_NOINTERFACE
                case unchecked((int)0x80004004): runtimeError = 287; break;// E_ABORT
                // Several distinct dispatch failures collapse onto the same VBA number, so the
                // original HRESULT cannot be recovered from the result.
                case unchecked((int)0x80020001): runtimeError = 438; break;// DISP_E_UNKNOWNINTERFACE
                case unchecked((int)0x80020003): runtimeError = 438; break;// DISP_E_MEMBERNOTFOUND
                case unchecked((int)0x80020004): runtimeError = 448; break;// DISP_E_PARAMNOTFOUND
                case unchecked((int)0x80020005): runtimeError = 13; break;// DISP_E_TYPEMISMATCH
                case unchecked((int)0x80020006): runtimeError = 438; break;// DISP_E_UNKNOWNNAME
                case unchecked((int)0x80020007): runtimeError = 446; break;// DISP_E_NONAMEDARGS
                case unchecked((int)0x80020008): runtimeError = 458; break;// DISP_E_BADVARTYPE
                case unchecked((int)0x80020009): runtimeError = 440; break;// DISP_E_EXCEPTION
                case unchecked((int)0x8002000A): runtimeError = 6; break;// DISP_E_OVERFLOW
                // Two bounds-related codes use the named SubscriptOutOfRange constant instead of a
                // literal; see also the TYPE_E_OUTOFBOUNDS case.
                case unchecked((int)0x8002000B): runtimeError = VBARtError.SubscriptOutOfRange; break;// DISP_E_BADINDEX
                case unchecked((int)0x8002000C): runtimeError = 447; break;// DISP_E_UNKNOWNLCID
                case unchecked((int)0x8002000D): runtimeError = 10; break;// DISP_E_ARRAYISLOCKED
                case unchecked((int)0x8002000E): runtimeError = 450; break;// DISP_E_BADPARAMCOUNT
                case unchecked((int)0x8002000F): runtimeError = 449; break;// DISP_E_PARAMNOTOPTIONAL
                case unchecked((int)0x80020011): runtimeError = 451; break;// DISP_E_NOTACOLLECTION
                case unchecked((int)0x80020012): runtimeError = 11; break;// DISP_E_DIVBYZERO
                case unchecked((int)0x80028017): runtimeError = 461; break;// TYPE_E_LIBNOTREGISTERED
                case unchecked((int)0x8002802F): runtimeError = 453; break;// TYPE_E_DLLFUNCTIONNOTFOUND
                case unchecked((int)0x80028CA0): runtimeError = 13; break;// TYPE_E_TYPEMISMATCH
                case unchecked((int)0x80028CA1): runtimeError = VBARtError.SubscriptOutOfRange; break;// TYPE_E_OUTOFBOUNDS
                case unchecked((int)0x80028CA2): runtimeError = 57; break;// TYPE_E_IOERROR
                case unchecked((int)0x80028CA3): runtimeError = 322; break;// TYPE_E_CANTCREATETMPFILE
                case unchecked((int)0x80029C4A): runtimeError = 48; break;// TYPE_E_CANTLOADLIBRARY
                case unchecked((int)0x80030002): runtimeError = 432; break;// STG_E_FILENOTFOUND
                case unchecked((int)0x80030003): runtimeError = 76; break;// STG_E_PATHNOTFOUND
                case unchecked((int)0x80030004): runtimeError = 67; break;// STG_E_TOOMANYOPENFILES
                case unchecked((int)0x80030005): runtimeError = 70; break;// STG_E_ACCESSDENIED
                case unchecked((int)0x80030008): runtimeError = 7; break;// STG_E_INSUFFICIENTMEMORY
                case unchecked((int)0x80030012): runtimeError = 67; break;// STG_E_NOMOREFILES
                case unchecked((int)0x80030013): runtimeError = 70; break;// STG_E_DISKISWRITEPROTECTED
                case unchecked((int)0x80030020): runtimeError = 75; break;// STG_E_SHAREVIOLATION
                case unchecked((int)0x80030021): runtimeError = 70; break;// STG_E_LOCKVIOLATION
                case unchecked((int)0x80030050): runtimeError = 58; break;// STG_E_FILEALREADYEXISTS
                case unchecked((int)0x80030070): runtimeError = 61; break;// STG_E_MEDIUMFULL
                case unchecked((int)0x800300FC): runtimeError = 53; break;// STG_E_INVALIDNAME
                case unchecked((int)0x80030100): runtimeError = 70; break;// STG_E_INUSE
                case unchecked((int)0x80030101): runtimeError = 70; break;// STG_E_NOTCURRENT
                case unchecked((int)0x80030103): runtimeError = 57; break;// STG_E_CANTSAVE
                case unchecked((int)0x80040112): runtimeError = 429; break;// CLASS_E_NOTLICENSED
                case unchecked((int)0x80040154): runtimeError = 429; break;// REGDB_E_CLASSNOTREG
                case unchecked((int)0x800401E3): runtimeError = 429; break;// MK_E_UNAVAILABLE
                // These two codes have no symbolic name here; both map to 432.
                case unchecked((int)0x800401E6): runtimeError = 432; break;
                case unchecked((int)0x800401EA): runtimeError = 432; break;
                case unchecked((int)0x800401F3): runtimeError = 429; break;// CO_E_CLASSSTRING
                case unchecked((int)0x800401F5): runtimeError = 429; break;// CO_E_APPNOTFOUND
                case unchecked((int)0x800401FE): runtimeError = 429; break;// CO_E_APPDIDNTREG
                case unchecked((int)0x80070005): runtimeError = 70; break;// E_ACCESSDENIED
                case unchecked((int)0x8007000E): runtimeError = 7; break;// E_OUTOFMEMORY
                case unchecked((int)0x80070057): runtimeError = 5; break;// E_INVALIDARG
                case unchecked((int)0x800706BA): runtimeError = 462; break;// RPC_S_SERVER_UNAVAILABLE
                case unchecked((int)0x80080005): runtimeError = 429; break;// CO_E_SERVER_EXEC_FAILURE
                // 0x800A0000 is listed explicitly because it lies just below the masked range that
                // follows, which starts at 0x800A0001; without this case it would pass through
                // unchanged as a negative number.
                case unchecked((int)0x800A0000): runtimeError = 440; break;
                // This code lies inside the 0x800A range but is matched here first, so it yields
                // 440 instead of its low 16 bits.
                case unchecked((int)0x800A9C68): runtimeError = 440; break;
                default:
                    // Unmapped codes fall through as the raw HRESULT, so a caller can receive a
                    // large negative number as the "error number".
                    runtimeError = hr;
                    break;
            }

            // VBAのエラー番号を含むHRESULTは下位16ビットをエラー番号とする。
            if ((unchecked((int)0x800A0001) <= (runtimeError)) &&
                (runtimeError <= unchecked((int)0x800AFFFF)))
            {
                // Both bounds are negative ints, so mapped results such as 445 never fall in the
                // range. Example: an unmapped 0x800A000D passes the default branch, lies in range
                // and becomes 0x000D = 13.
                runtimeError &= 0xFFFF;
            }
            // Return values are therefore either a mapped VBA number, a low 16-bit value from the
            // 0x800A range, or an unmapped negative HRESULT.
            return runtimeError;

        }

        /// <summary>
        /// COMオブジェクトの名称を取得します。
        /// </summary>
        /// <param name="obj">対象オブジェクト</param>
        /// <param name="defaultName">デフォルトのCOM Object名があれば指定する</param>
        /// <returns>COMオブジェクトの名称</returns>
        public static string GetComName(object obj, string defaultName)
        {

            // An ErrObject is named directly, before any unwrapping, because it is not reached
            // through COM.
            ErrObject vbaErrObject = obj as ErrObject;
            if (obj != null && vbaErrObject != null)
            {
                return "ErrObject";
            }

            // The untouched argument is kept because IsIDispatchFunction is later asked about the
            // original object, not the unwrapped COM object.
            object originalObj = obj;
            // Only the direct RuntimeModuleBase path sets this flag; a module reached through an
            // IVBAComObject updates defaultName but leaves the flag false, so the _UserForm
            // substitution below does not apply to it.
            bool isCustomModule = false;

            // カスタムモジュールかどうか
            if (obj != null)
            {
                IVBAComObject vbaComObj = obj as IVBAComObject;
                if (vbaComObj != null)
                {
                    if (vbaComObj.GetRuntimeModuleBase() != null)
                    {
                        // A wrapped runtime module replaces the caller's default name with its
                        // ModuleName, which is what is returned whenever no type name can be read.
                        defaultName = vbaComObj.GetRuntimeModuleBase().ModuleName;
                    }
                    if ((vbaComObj.GetRuntimeModuleBase() != null) &&
                        (vbaComObj.GetRuntimeModuleBase().BaseComObject != null) &&
                        (vbaComObj.GetRuntimeModuleBase().BaseComObject.GetComObject() != null))
                    {
                        // A module's base COM object takes priority over the wrapper's own COM
                        // object; the chain of null checks avoids calling members on a missing
                        // module or base.
                        obj = vbaComObj.GetRuntimeModuleBase().BaseComObject.GetComObject();
                    }
                    else
                    {
                        // Falls back to the wrapper's own COM object, which may be null and then
                        // yields defaultName below.
                        obj = vbaComObj.GetComObject();
                    }
                }
                else
                {
                    RuntimeModuleBase runtimeModule = obj as RuntimeModuleBase;
                    if (runtimeModule != null)
                    {
                        isCustomModule = true;
                        defaultName = runtimeModule.ModuleName;
                    }
                    if ((runtimeModule != null) &&
                        (runtimeModule.BaseComObject != null) &&
                        (runtimeModule.BaseComObject.GetComObject() != null))
                    {
                        // Without a base COM object, obj stays the RuntimeModuleBase itself, which
                        // normally fails the IsComObject test and returns the module name.
                        obj = runtimeModule.BaseComObject.GetComObject();
                    }
                }
            }

            // Anything that is not a runtime callable wrapper, including null, cannot be queried
            // through IDispatch, so the default name is the answer.
            if (obj == null || !Marshal.IsComObject(obj))
            {
                return defaultName;
            }

            // The three resources are declared before the try so the finally block can release
            // whichever were acquired, in reverse order of acquisition.
            IntPtr pUnkForObj = IntPtr.Zero;
            IDispatch disp = null;
            ITypeInfo iTypeInfoForObj = null;
            try
            {
                // Objects the hook does not accept as IDispatch skip the query entirely and end at
                // the final return of defaultName.
                if (IsIDispatchFunction(originalObj))
                {
                    // IDispatch取得
                    pUnkForObj = Marshal.GetIDispatchForObject(obj);

                    // GetIDispatchForObject returns a counted reference, which is why the finally
                    // block calls Marshal.Release on this pointer as well as releasing the typed
                    // wrapper.
                    if (IntPtr.Zero != pUnkForObj)
                    {
                        // IDispatchにキャスト
                        disp = (IDispatch)Marshal.GetTypedObjectForIUnknown(
                            pUnkForObj, typeof(IDispatch)
                        );

                        // Each step of the condition below must succeed in order: a non-negative
                        // HRESULT and a count above zero are required before GetTypeInfo is
                        // called, and a null ITypeInfo also falls through to defaultName.
                        int typeInfoCount = 0;

                        // ITypeInfo取得
                        if (disp != null &&
                            0 <= disp.GetTypeInfoCount(out typeInfoCount) &&
                            0 < typeInfoCount &&
                            0 <= disp.GetTypeInfo(
                                0, GetUserDefaultLCID(), out iTypeInfoForObj) &&
                            iTypeInfoForObj != null)
                        {
                            // ITypeInfoからComオブジェクト名取得
                            string comName = Marshal.GetTypeInfoName(
                                iTypeInfoForObj
                            );

                            // A null name leaves this block, and the method ends with defaultName.
                            if (comName != null)
                            {
                                // カスタムモジュールか判定して
                                // 自モジュールの名称を返す
                                if (isCustomModule == true && comName == "_UserForm")
                                {
                                    // The module name replaces the generic form type name; control
                                    // then reaches the return of comName below rather than the
                                    // underscore branch.
                                    comName = defaultName;
                                }
                                else if (1 < comName.Length && '_' == comName[0])
                                {
                                    // 先頭の'_'を除いた名称を返す
                                    return comName.Substring(1);
                                }
                                else if (comName.Length > 1 && 'I' == comName[0] && comName == "IDictionary")
                                {
                                    // The IDictionary name alone is not enough, so the type
                                    // attributes are read to compare the type's GUID with a fixed
                                    // value before renaming it.
                                    IntPtr ptrTypeAttr = IntPtr.Zero;
                                    try
                                    {
                                        // GetTypeAttr hands out memory that must be returned
                                        // through ReleaseTypeAttr, not freed any other way; the
                                        // finally block does this even when the GUID does not
                                        // match.
                                        iTypeInfoForObj.GetTypeAttr(out ptrTypeAttr);
                                        // PtrToStructure copies the native TYPEATTR into a managed
                                        // struct, so the pointer can be released right after the
                                        // comparison.
                                        System.Runtime.InteropServices.ComTypes.TYPEATTR typeAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrTypeAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));

                                        Guid scriptingDictionaryClsid = new Guid("42C642C1-97E1-11CF-978F-00A02463E06F");
                                        // On a match the name becomes "Dictionary"; otherwise
                                        // "IDictionary" is returned as read.
                                        if (typeAttr.guid == scriptingDictionaryClsid)
                                        {
                                            comName = "Dictionary";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        // Exceptions while reading the attributes are swallowed,
                                        // leaving comName as "IDictionary"; the pointer is
                                        // released only if GetTypeAttr actually filled it.
                                        if (ptrTypeAttr != IntPtr.Zero)
                                        {
                                            iTypeInfoForObj.ReleaseTypeAttr(ptrTypeAttr);
                                        }
                                    }
                                }
                                // Reached for the _UserForm substitution, the Dictionary check and
                                // any name without a leading underscore. Example: "_Workbook"
                                // returned earlier as "Workbook", while "_" alone (length 1)
                                // arrives here unchanged.
                                return comName;
                            }
                        }
                    }
                }
            }
            catch (COMException)
            {
                // 取得に失敗した場合、任意とする。
                return defaultName;
            }
            finally
            {
                // The finally runs on every return inside the try, so the ITypeInfo, the IDispatch
                // wrapper and the raw pointer are released after the name string has already been
                // taken.
                if (iTypeInfoForObj != null)
                {
                    // ITypeInfoがnullでない場合、
                    // リリースして、nullを設定する。
                    Marshal.ReleaseComObject(iTypeInfoForObj);
                    // Resetting the locals has no effect outside the method once it returns.
                    iTypeInfoForObj = null;
                }
                if (disp != null)
                {
                    // IDispatchがnullでない場合、
                    // リリースして、nullを設定する。
                    Marshal.ReleaseComObject(disp);
                    disp = null;
                }
                // This balances the reference count taken by GetIDispatchForObject; skipping it
                // would keep the COM object alive.
                if (IntPtr.Zero != pUnkForObj)
                {
                    // IUnknownのIntPtrがゼロ以外、
                    // リリースして、Zeroを設定する。
                    Marshal.Release(pUnkForObj);
                    pUnkForObj = IntPtr.Zero;
                }
            }

            // 取得に失敗した場合、任意とする。
            return defaultName;
        }

        /// <summary>
        /// Returns the first ITypeInfo of a COM object's IDispatch, or null when the object is an
        /// ErrObject, null, not a COM object, rejected by IsIDispatchFunction, reports no type
        /// info, or throws a COMException.
        /// </summary>
        public static ITypeInfo GetComTypeInfo(object obj)
        {

            // An ErrObject has no COM type information, so it yields null at once.
            ErrObject vbaErrObject = obj as ErrObject;
            if (obj != null && vbaErrObject != null)
            {
                return null;
            }

            object originalObj = obj;
            // Unlike GetComName, this unwraps only through GetComObject, so a RuntimeModuleBase is
            // not replaced by its base COM object and normally fails the IsComObject test.
            obj = GetComObject(obj);

            if (obj == null || !Marshal.IsComObject(obj))
            {
                return null;
            }

            IntPtr pUnkForObj = IntPtr.Zero;
            IDispatch disp = null;
            ITypeInfo iTypeInfoForObj = null;
            try
            {
                // The hook is asked about the original argument, matching GetComName, while the
                // IDispatch query below uses the unwrapped object.
                if (IsIDispatchFunction(originalObj))
                {
                    // IDispatch取得
                    pUnkForObj = Marshal.GetIDispatchForObject(obj);

                    if (IntPtr.Zero != pUnkForObj)
                    {
                        // IDispatchにキャスト
                        disp = (IDispatch)Marshal.GetTypedObjectForIUnknown(
                            pUnkForObj, typeof(IDispatch)
                        );

                        // typeInfoCount must be above zero before index 0 is requested; a zero
                        // count falls through to the null return.
                        int typeInfoCount = 0;

                        // ITypeInfo取得
                        if (disp != null &&
                            0 <= disp.GetTypeInfoCount(out typeInfoCount) &&
                            0 < typeInfoCount)
                        {
#pragma warning disable CC0022

                            // The HRESULT of GetTypeInfo is not examined here, so the result is
                            // whatever the out parameter holds, possibly null.
                            disp.GetTypeInfo(
                                0, GetUserDefaultLCID(), out iTypeInfoForObj);

#pragma warning restore CC0022

                            // The finally block releases the IDispatch wrapper and the raw pointer
                            // but not this ITypeInfo, so the reference passes to the caller, who
                            // is then responsible for releasing it.
                            return iTypeInfoForObj;
                        }
                    }
                }
            }
            catch (COMException)
            {
                // 取得に失敗した場合、任意とする。
                return null;
            }
            finally
            {
                // The same release order as in GetComName, minus the ITypeInfo step.
                if (disp != null)
                {
                    // IDispatchがnullでない場合、
                    // リリースして、nullを設定する。
                    Marshal.ReleaseComObject(disp);
                    disp = null;
                }
                if (IntPtr.Zero != pUnkForObj)
                {
                    // IUnknownのIntPtrがゼロ以外、
                    // リリースして、Zeroを設定する。
                    Marshal.Release(pUnkForObj);
                    pUnkForObj = IntPtr.Zero;
                }
            }

            // 取得に失敗した場合、任意とする。
            return null;
        }

        /// <summary>
        /// 
        ///     VARTYPEの定義については、以下のドキュメントを参照のこと
        ///         VARTYPEの定義
        ///             http://msdn.microsoft.com/ja-jp/library/cc237865.aspx
        ///         VARENUM の定義
        ///             http://msdn.microsoft.com/ja-jp/library/cc237866.aspx
        /// 
        /// </summary>
        public static bool EqualsVARTYPE(VariantTypeCode code, ushort varType)
        {
            // By-Refをチェック
            bool isByRef = (varType & 0x4000) != 0;
            // 0x4000 is the VT_BYREF flag; a mismatch in by-reference status fails the comparison
            // before the base type is looked at. Example: varType 0x4003 matches Long with the
            // by-ref bit, but not plain Long.
            if (((code & VariantTypeCode.MaskByRef) != 0) != isByRef)
            {
                // By-Ref指示が一致しない
                return false;
            }

            // Masking with 0xFFF strips the VT_BYREF (0x4000) and VT_ARRAY (0x2000) flags, so
            // 0x4003 and 0x2003 both reduce to 3.
            ushort varType2 = (ushort)(varType & 0xFFF);
            // By-Ref指示を除いて列挙値の判定
            switch (code & VariantTypeCode.MaskValue)
            {
                // Each case accepts every VARTYPE that a VBA type of that kind can hold, so
                // several case groups allow signed and unsigned or platform-sized variants of the
                // same width.
                case VariantTypeCode.Empty: //vbEmpty 0 データなし
                    return varType2 == 0;

                case VariantTypeCode.Boolean: //vbBoolean 11 ブール型
                    return varType2 == /* VT_BOOL */ 11;

                case VariantTypeCode.Byte: //vbByte 17 バイト値
                    // VBA's Byte also accepts the signed one-byte VT_I1.
                    return varType2 == /* VT_UI1 */ 17 ||
                           varType2 == /* VT_I1 */ 16;

                case VariantTypeCode.Integer: //vbInteger 2 16 ビット整数
                    return varType2 == /* VT_I2 */ 2 ||
                           varType2 == /* VT_UI2 */ 18;

                case VariantTypeCode.Long: //vbLong 3 32 ビット整数
                    // Long covers every 32-bit-style integer VARTYPE, including the pointer-sized
                    // ones and VT_HRESULT.
                    return varType2 == /* VT_I4 */ 3 ||
                           varType2 == /* VT_UI4 */ 19 ||
                           varType2 == /* VT_INT */ 22 ||
                           varType2 == /* VT_UINT */ 23 ||
                           varType2 == /* VT_INT_PTR */ 37 ||
                           varType2 == /* VT_UINT_PTR */ 38 ||
                           varType2 == /* VT_HRESULT */ 25;

                case VariantTypeCode.LongLong: //vbLongLong 20 64 ビット整数 (有効なプラットフォームに限る)
                    return varType2 == /* VT_I8 */ 20 ||
                           varType2 == /* VT_UI8 */ 21;

                case VariantTypeCode.Single: //vbSingle 4 単精度浮動小数点数
                    return varType2 == /* VT_R4 */ 4;

                case VariantTypeCode.Double: //vbDouble 5 倍精度浮動小数点数
                    return varType2 == /* VT_R8 */ 5;

                case VariantTypeCode.Currency: //vbCurrency 6 通貨
                    return varType2 == /* VT_CY */ 6;

                case VariantTypeCode.Decimal: //vbDecimal 14 小数
                    return varType2 == /* VT_DECIMAL */ 14;

                case VariantTypeCode.String: //vbString 8 文字列
                    return varType2 == /* VT_BSTR */ 8;

                case VariantTypeCode.Date: //vbDate 7 日付
                    return varType2 == /* VT_DATE */ 7;

                case VariantTypeCode.Object: //vbObject 9 オブジェクト
                    // VT_USERDEFINED is treated as an object here alongside the two interface
                    // types.
                    return varType2 == /* VT_DISPATCH */ 9 ||
                           varType2 == /* VT_UNKNOWN */ 13 ||
                           varType2 == /* VT_USERDEFINED */ 29;

                case VariantTypeCode.Array: //vbArray 8192 配列のための修飾子
                    // The array flag is tested on the unmasked varType because the 0xFFF mask has
                    // already removed it from varType2; for example 0x2003 (an array of VT_I4)
                    // matches Array, and a bare VT_SAFEARRAY (27) also matches.
                    return (varType & 0x2000) != 0 ||
                        varType2 == /* VT_SAFEARRAY */ 27;       // SafeArray

                case VariantTypeCode.Null: //vbNull 1 データなし
                    return varType2 == /* VT_NULL */ 1;

                case VariantTypeCode.Error: //vbError 10 エラー値
                    return varType2 == /* VT_ERROR */ 10;

                case VariantTypeCode.Missing: //vbError 10 存在しないパラメータ (パラメータを Variant 型、省略可能として記述)
                    // Missing and Error both map to VT_ERROR, so this comparison alone cannot tell
                    // them apart.
                    return varType2 == /* VT_ERROR */ 10;

                case VariantTypeCode.Variant: //vbVariant 12 バリアント型
                    return varType2 == /* VT_VARIANT */ 12;
            }
            // Any type code not handled above never matches any VARTYPE.
            return false;
        }

        /// <summary>
        /// Requires a concrete, non-abstract class other than string whose COM visibility resolves
        /// to true.
        /// </summary>
        public static bool IsComAvailable(Type type)
        {
            // クラス型かつ
            // 抽象クラスではなく
            // ビルトイン型の'string'ではなく
            // COM公開されているなら
            return (type.IsClass && !type.IsAbstract &&
                    !type.Equals(typeof(string)) && IsComVisible(type));
        }

        public static bool IsComVisible(Type type)
        {
            // Starts as true, so a type with no ComVisibleAttribute on itself or its assembly
            // counts as visible.
            bool isComVisible = true;
            // inherit is false, so only an attribute placed directly on this type counts, not one
            // on a base class.
            object[] attributes =
                type.GetCustomAttributes(
                    typeof(ComVisibleAttribute), false);

            // An attribute on the type wins over one on the assembly; for example, a type marked
            // ComVisible(true) in an assembly marked ComVisible(false) is visible.
            if (0 != attributes.Length)
            {
                isComVisible =
                    ((ComVisibleAttribute)attributes[0]).Value;
            }
            else
            {
                // The assembly-level attribute is consulted only when the type itself carries
                // none.
                attributes =
                    type.Assembly.GetCustomAttributes(
                        typeof(ComVisibleAttribute), false);

                if (0 != attributes.Length)
                {
                    isComVisible =
                        ((ComVisibleAttribute)attributes[0]).Value;
                }
            }
            // The result follows the first attribute found, type first, then assembly, else true.
            return isComVisible;
        }
    }
}
