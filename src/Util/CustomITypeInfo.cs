/*
 * Declares COM-facing contracts for describing object members: a raw IDispatch import, an
 * interface for looking up function descriptions in type info, a per-function description, and the
 * kinds of invocation a function can have.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

namespace VBARuntime.Util {
    /// <summary>
    /// The GUID is the standard IID of IDispatch, and InterfaceIsIUnknown makes the declared
    /// methods follow the IUnknown slots in vtable order, so their order here must match
    /// IDispatch's.
    /// </summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDispatch {
        /// <summary>
        /// PreserveSig makes each method return the raw HRESULT as an int instead of raising an
        /// exception, so callers must check for failure themselves.
        /// </summary>
        [PreserveSig]
        int GetTypeInfoCount(out int pctinfo);

        [PreserveSig]
        int GetTypeInfo([In] int iTInfo, [In] int lcid, out ITypeInfo typeInfo);

        [PreserveSig]
        int GetIDsOfNames([In] ref Guid riid,
           [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.BStr)] String[] rgszNames,
           [In] int cNames, [In] int lcid, out int rgDispId);

        [PreserveSig]
        int Invoke();
    }

    /// <summary>
    /// The lookup methods report success through the bool return and hand back their data through
    /// out or ref parameters, so a failed lookup does not throw; implementations must also support
    /// disposal.
    /// </summary>
    public interface ICustomITypeInfo : IDisposable {
        ITypeInfo GetITypeInfo();

        bool GetFuncName(out string result, int memid);
        bool GetFuncDesc(ref CustomFuncDesc result, int memid);
        bool GetFuncDescByMemberName(ref CustomFuncDesc result, string memName);
        bool IsDualInterface();
        bool HasField();
        bool GetVTBLFuncDescList(ref ISimpleFuncDesc[] result);
    }


    public interface ISimpleFuncDesc {
        string Name { get; }
        int MemberId { get; }
        bool IsIDispatchFunc { get; }
        FuncInvokeKind InvokeKind { get; }

        int Index { get; }
        string[] ParameterNames { get; }
        ushort[] ParameterVARTYPEs { get; }
        Type[] ParameterDelegateTypes { get; }
        object[] ParameterDefaults { get; }

        bool LastParameterIsReturnValue { get;  }
        ushort ReturnVARTYPE { get; }
        Type ReturnDelegateType { get; }

        string GetProcedureName(string prefixName);
    }

    /// <summary>
    /// Separates a plain call from property get, property put by value, and property put by
    /// reference, following COM's invoke kinds.
    /// </summary>
    public enum FuncInvokeKind {
        Func,
        PropertyGet,
        PropertyPut,
        PropertyPutRef,
    }
}
