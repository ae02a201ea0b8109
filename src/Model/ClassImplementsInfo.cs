/*
 * Describes one interface that a macro class module implements or raises events for, and links the
 * type library's view of that interface to the module's compiled members. The interface's
 * ITypeInfo is resolved lazily from TypeLibKey and GUID, at most once until Dispose or
 * SetCustomITypeInfo resets it. Member lookups by dispatch id or by name build a CustomFuncDesc
 * with the module-side name, whether the module defines the member, and its internal method name,
 * caching each result under both keys. For dual interfaces without fields, GetDelegateMethods
 * binds each vtable entry to a module method and returns native function pointers.
 */
namespace VBARuntime.Model
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;
    using VBARuntime.Runtime;
    using VBARuntime.Util;

    public class ClassImplementsInfo : IDisposable
    {
        /// <summary>
        /// Set once a type info lookup has been attempted or a type info was supplied, so a failed
        /// lookup is not retried until Dispose clears it.
        /// </summary>
        bool resolveTypeInfo = false;
        ICustomITypeInfo customTypeInfo = null;
        /// <summary>
        /// Caches keyed by dispatch id and by lower-cased member name; both are created on first
        /// store and shared by the two lookup methods, so an entry stored by one is returned by the
        /// other.
        /// </summary>
        Dictionary<int, CustomFuncDesc> funcDescById = null;
        Dictionary<string, CustomFuncDesc> funcDescByName = null;

        /// <summary>
        /// Guards GetDelegateMethods so the delegate table is built only once; a failed build also
        /// counts and leaves the pointer array null.
        /// </summary>
        bool createdDelegateList = false;
        /// <summary>
        /// Holds the delegates behind delegatePointerArray; a pointer from
        /// Marshal.GetFunctionPointerForDelegate stays valid only while its delegate is reachable,
        /// so this array must live as long as the pointers are used.
        /// </summary>
        Delegate[] delegateArray = null;
        IntPtr[] delegatePointerArray = null;

        public bool IsForEvent { get; private set; }

        public string Name { get; private set; }

        public string GUID { get; private set; }

        public string TypeLibKey { get; private set; }

        /// <summary>
        /// Null arguments become empty strings so the private type info lookup can test lengths; an
        /// empty key or GUID means no type info is loaded from a library.
        /// </summary>
        public ClassImplementsInfo(string name, string tLibKey, string guid, bool isForEvent)
        {
            Name       = (name ?? string.Empty);
            GUID       = (guid ?? string.Empty);
            TypeLibKey = (tLibKey ?? string.Empty);
            IsForEvent = isForEvent;
        }

        /// <summary>
        /// True only when type info resolves and reports a dual interface with no fields; the
        /// vtable binding in GetDelegateMethods requires both.
        /// </summary>
        public bool IsDualInterface(TypeLibManager tlm)
        {
            ICustomITypeInfo custITypeInfo = this.GetCustomITypeInfo(tlm); ;

            if (custITypeInfo != null)
            {
                return (custITypeInfo.IsDualInterface() && (! custITypeInfo.HasField()));
            }

            return false;
        }

        /// <summary>
        /// Dispose runs first so the previous type info is released and the delegate table is
        /// rebuilt; marking it resolved stops the lazy lookup from replacing the supplied value,
        /// even when that value is null.
        /// </summary>
        public void SetCustomITypeInfo(ICustomITypeInfo typeInfo)
        {
            this.Dispose();

            this.customTypeInfo = typeInfo;
            this.resolveTypeInfo = true;
        }

        public ICustomITypeInfo GetCustomITypeInfo(RuntimeModuleBase rmb)
        {
            return this.GetCustomITypeInfo(rmb.GetEnvironment().TypeLibManager);
        }
        /// <summary>
        /// Returns null when no type info is available.
        /// </summary>
        public ICustomITypeInfo GetCustomITypeInfo(TypeLibManager tlm)
        {
            ICustomITypeInfo ret;

            if (this.GetCustomITypeInfo(out ret, tlm))
            {
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Builds the lower-cased name under which the module defines the member: the bare name
        /// when the interface is the module's own class and not an event source, otherwise Name,
        /// '_' and the member. E.g. Name 'IShape' and member 'Area' give 'ishape_area' in module
        /// 'Circle' and 'area' in module 'IShape'.
        /// </summary>
        private string CreateVBAMemberName(string memberName, RuntimeModuleBase rmb)
        {
            if (!this.IsForEvent && rmb.ModuleName.Equals(this.Name, StringComparison.OrdinalIgnoreCase))
            {
                return memberName.ToLower();
            }

            StringBuilder sb = new StringBuilder(this.Name);
            sb.Append("_");
            sb.Append(memberName);

            return sb.ToString().ToLower();
        }

        // ICustomITypeInfo tiと rmbを利用し、Eventを除くメソッドと要素の名称と存在情報(VBAの中で存在するかどうか)
        // OutのCustomFuncDescを生成します
        public CustomFuncDesc GetFuncDescByMemberId(int memId, RuntimeModuleBase rmb)
        {
            // Cached descriptors are returned as is; on a miss the result is null when type info
            // is unavailable or has no member with this id, and nothing is cached, so the next
            // call tries again.
            CustomFuncDesc funcDesc = null;

            if (this.funcDescById != null && this.funcDescById.TryGetValue(memId, out funcDesc))
            {
                return funcDesc;
            }

            ICustomITypeInfo tiTmp;
            if (this.GetCustomITypeInfo(out tiTmp, rmb.GetEnvironment().TypeLibManager))
            {
                funcDesc = new CustomFuncDesc();

                if (tiTmp.GetFuncDesc(ref funcDesc, memId))
                {
                    // The lower-cased type library name is kept as the name-cache key, while
                    // FuncName is replaced by the module-side name used for the late-invoke
                    // lookup.
                    string funcName = funcDesc.FuncName.ToLower();
                    CustomFuncDesc lateInvokeFuncDesc = null;

                    funcDesc.FuncName = this.CreateVBAMemberName(funcName, rmb);
                    funcDesc.ExistVBA = rmb.GetLateInvokeInfo(out lateInvokeFuncDesc, funcDesc.FuncName);

                    if (funcDesc.ExistVBA)
                    {
                        funcDesc.InternalFuncName = lateInvokeFuncDesc.InternalFuncName;
                        // Module parameter names replace the library's only when both lists exist
                        // and have the same count, so positional binding never sees a list of a
                        // different length.
                        if (funcDesc.ParameterNames != null && lateInvokeFuncDesc.ParameterNames != null &&
                            funcDesc.ParameterNames.Length == lateInvokeFuncDesc.ParameterNames.Length)
                        {
                            funcDesc.ParameterNames = lateInvokeFuncDesc.ParameterNames;
                        }
                    }

                    this.funcDescById = (this.funcDescById ?? new Dictionary<int, CustomFuncDesc>());
                    this.funcDescById.Add(memId, funcDesc);

                    this.funcDescByName = (this.funcDescByName ?? new Dictionary<string, CustomFuncDesc>());
                    this.funcDescByName.Add(funcName, funcDesc);
                }
                else
                {
                    funcDesc = null;
                }
            }

            return funcDesc;
        }

        // ICustomITypeInfo を利用しEventを除くメソッドと要素の名称と存在情報(VBAの中で存在するかどうか)
        // OutのCustomFuncDescを生成します
        public CustomFuncDesc GetFuncDescByMemberName(string memberName, RuntimeModuleBase rmb, HashSet<int> existIds)
        {
            CustomFuncDesc funcDesc = null;
            // Names are compared lower-cased; this form is both the cache key and the input to the
            // module-side name.
            string memberLowerName = memberName.ToLower();

            if (this.funcDescByName != null && funcDescByName.TryGetValue(memberLowerName, out funcDesc))
            {
                return funcDesc;
            }

            ICustomITypeInfo tiTmp;
            string VBAName = this.CreateVBAMemberName(memberLowerName, rmb);

            if (this.GetCustomITypeInfo(out tiTmp, rmb.GetEnvironment().TypeLibManager))
            {
                funcDesc = new CustomFuncDesc();

                // With type info, the member must exist in the library; the descriptor is then
                // completed as in GetFuncDescByMemberId and cached under the library's member id.
                if (tiTmp.GetFuncDescByMemberName(ref funcDesc, memberLowerName))
                {
                    CustomFuncDesc lateInvokeFuncDesc = null;

                    funcDesc.FuncName = VBAName;
                    funcDesc.ExistVBA = rmb.GetLateInvokeInfo(out lateInvokeFuncDesc, VBAName);

                    if (funcDesc.ExistVBA)
                    {
                        funcDesc.InternalFuncName = lateInvokeFuncDesc.InternalFuncName;
                        if (funcDesc.ParameterNames != null && lateInvokeFuncDesc.ParameterNames != null &&
                            funcDesc.ParameterNames.Length == lateInvokeFuncDesc.ParameterNames.Length)
                        {
                            funcDesc.ParameterNames = lateInvokeFuncDesc.ParameterNames;
                        }
                    }
                    this.funcDescById = (this.funcDescById ?? new Dictionary<int, CustomFuncDesc>());
                    this.funcDescByName = (this.funcDescByName ?? new Dictionary<string, CustomFuncDesc>());

                    this.funcDescById.Add(funcDesc.FuncId, funcDesc);
                    this.funcDescByName.Add(memberLowerName, funcDesc);
                }
                else
                {
                    funcDesc = null;
                }
            }
            else if (rmb.GetLateInvokeInfo(out funcDesc, VBAName))
            {
                // Without type info, a member the module defines late-bound is given a dispatch id
                // that is neither in existIds nor already answered by the module's COM object.
                this.funcDescById = (this.funcDescById ?? new Dictionary<int, CustomFuncDesc>());
                this.funcDescByName = (this.funcDescByName ?? new Dictionary<string, CustomFuncDesc>());

                // Scans ids upward from 1 and adds each id it checks to existIds, so the caller's
                // set grows across calls and later scans skip those ids. E.g. existIds {1, 2} with
                // id 3 already on the object: 3 is recorded as taken and 4 is assigned.
                for (int i = 1; i < int.MaxValue; i++)
                {
                    if (!existIds.Contains(i))
                    {
                        if (!VBAInteropUtil.HasMemberIdFunction.Invoke(rmb.BaseComObject, i))
                        {
                            funcDesc.FuncId = i;
                            existIds.Add(i);
                            break;
                        }

                        existIds.Add(i);
                    }
                }

                // This descriptor is the one the module returned, now carrying the new id; it is
                // cached under that id and the lower-cased name.
                this.funcDescById.Add(funcDesc.FuncId, funcDesc);
                this.funcDescByName.Add(memberLowerName, funcDesc);
            }

            return funcDesc;
        }

        /// <summary>
        /// Tries the type library once. The attempt needs a non-empty key and GUID and a library
        /// the manager returns; a GUID that fails to parse or a failing GetTypeInfoOfGuid is
        /// swallowed and leaves no type info. Later calls only report the cached value.
        /// </summary>
        private bool GetCustomITypeInfo(out ICustomITypeInfo result, TypeLibManager tlMng)
        {
            result = null;

            if (!this.resolveTypeInfo)
            {
                // Set before the attempt so any failure below stays final until Dispose.
                this.resolveTypeInfo = true;

                if ((0 < this.TypeLibKey.Length) && (0 < this.GUID.Length))
                {
                    ITypeLib tLib = tlMng.GetTypeLib(this.TypeLibKey);

                    if (tLib != null)
                    {
                        try
                        {
                            Guid guid = new Guid(this.GUID);

                            ITypeInfo ITypeInfoTmp = null;
                            tLib.GetTypeInfoOfGuid(ref guid, out ITypeInfoTmp);

                            if (ITypeInfoTmp != null)
                            {
                                // The resulting wrapper is what Dispose later disposes.
                                this.customTypeInfo = VBAInteropUtil.CreateCustomITypeInfoFunction.Invoke(ITypeInfoTmp, true);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
            }

            if (this.customTypeInfo == null)
            {
                return false;
            }

            result = this.customTypeInfo;

            return true;
        }

        /// <summary>
        /// E.g. Name 'IShape', member 'Area' and PropertyGet give 'VBA$impl_func_get_IShape_Area'.
        /// The delegate type name differs only in its 'VBA$impl_delegate_' prefix, and
        /// GetDelegateMethods pairs the two by these names.
        /// </summary>
        public string GetDelegateMethodName(string memberName, FuncInvokeKind funcKind)
        {
            StringBuilder sb = new StringBuilder("VBA$impl_func_");
            this.GetMethodName(ref sb, memberName, funcKind);

            return sb.ToString();
        }

        public string GetDelegateName(string memberName, FuncInvokeKind funcKind)
        {
            StringBuilder sb = new StringBuilder("VBA$impl_delegate_");
            this.GetMethodName(ref sb, memberName, funcKind);

            return sb.ToString();
        }

        /// <summary>
        /// Appends the accessor prefix (get_, let_ or set_, none for other kinds), then Name and
        /// '_' when Name is non-empty, then the member name with its case unchanged.
        /// </summary>
        private void GetMethodName(ref StringBuilder result, string memberName, FuncInvokeKind funcKind)
        {
            switch (funcKind)
            {
            case FuncInvokeKind.PropertyGet:
                result.Append("get_");
                break;
            case FuncInvokeKind.PropertyPut:
                result.Append("let_");
                break;
            case FuncInvokeKind.PropertyPutRef:
                result.Append("set_");
                break;
            default:
                break;
            }

            if ((this.Name != null) && (0 < this.Name.Length))
            {
                result.Append(this.Name);
                result.Append("_");
            }

            result.Append(memberName);

        }

        /// <summary>
        /// Builds the native pointer table once per Dispose cycle. The result is null when type
        /// info is missing, the interface is not dual or has fields, the vtable list is unavailable
        /// or empty, or any entry cannot be bound.
        /// </summary>
        public IntPtr[] GetDelegateMethods(RuntimeModuleBase rmb)
        {
            if (!this.createdDelegateList)
            {
                this.createdDelegateList = true;

                TypeLibManager tlMng = rmb.GetEnvironment().TypeLibManager;

                ICustomITypeInfo customTypeInfo = this.GetCustomITypeInfo(tlMng);
                if ((customTypeInfo != null) && this.IsDualInterface(tlMng))
                {
                    ISimpleFuncDesc[]  dgFuncDescArray = null;

                    if (customTypeInfo.GetVTBLFuncDescList(ref dgFuncDescArray))
                    {
                        if (0 < dgFuncDescArray.Length)
                        {
                            List<Delegate> delegates = new List<Delegate>(dgFuncDescArray.Length);
                            List<IntPtr> pointers = new List<IntPtr>(dgFuncDescArray.Length);

                            Delegate dgTmp = null;
                            for (int i = 0; i < dgFuncDescArray.Length; i++)
                            {
                                ISimpleFuncDesc fd = dgFuncDescArray[i];

                                // IDispatch entries are skipped only while they come before every
                                // bound entry; one found after an interface member aborts the
                                // whole table.
                                if (fd.IsIDispatchFunc)
                                {
                                    if (0 < delegates.Count)
                                    {
                                        return null;
                                    }
                                    continue;
                                }

                                string dgName = this.GetDelegateName(fd.Name, fd.InvokeKind);
                                string methodName = this.GetDelegateMethodName(fd.Name, fd.InvokeKind);
                                // The delegate type is a public nested type of the module's
                                // runtime type, and the target is found through the project by
                                // module and method name; if either is missing, the table is null.
                                Type dgType = rmb.GetType().GetNestedType(dgName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
                                RuntimeMethodInfo rt = rmb.GetProject().GetModuleMethod(rmb.ModuleName, methodName);

                                if (dgType == null || rt == null)
                                {
                                    return null;
                                }
                                try
                                {
                                    // A DynamicMethod binds to the delegate type directly;
                                    // otherwise the public static method of the same name on the
                                    // module type is used.
                                    if (rt.Method is DynamicMethod)
                                    {
                                        dgTmp = (rt.Method as DynamicMethod).CreateDelegate(dgType);
                                    }
                                    else
                                    {
                                        var minfo = rmb.GetType().GetMethod(rt.Method.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
                                        if(minfo == null)
                                        {
                                            return null;
                                        }
                                        dgTmp = Delegate.CreateDelegate(dgType, minfo);
                                    }

                                    delegates.Add(dgTmp);
                                    // Pointer order follows the vtable order of the non-IDispatch
                                    // entries.
                                    pointers.Add(Marshal.GetFunctionPointerForDelegate(dgTmp));
                                }
                                catch
                                {
                                    // Any binding or marshalling failure yields null, and because
                                    // createdDelegateList is already set, later calls also return
                                    // null until Dispose.
                                    return null;
                                }
                            }

                            // Stored only after every entry is bound, so a partial table is never
                            // returned.
                            this.delegateArray = delegates.ToArray();
                            this.delegatePointerArray = pointers.ToArray();
                        }
                    }
                }
            }

            return this.delegatePointerArray;
        }

        /// <summary>
        /// Releases the type info wrapper and clears resolution and delegate state, so the next
        /// call resolves type info from the library again; pointers handed out earlier lose their
        /// delegates here and must not be called afterwards.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.customTypeInfo != null)
            {
                this.customTypeInfo.Dispose();
                this.customTypeInfo = null;
            }
            this.resolveTypeInfo = false;

            // createdDelegateList is reset after Dispose, so the pointers are built again on the
            // next call.
            this.createdDelegateList = false;
            this.delegateArray = null;
            this.delegatePointerArray = null;
        }
    }
}
