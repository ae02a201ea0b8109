/*
 * Defines the delegate signatures through which the runtime reaches COM services: registering
 * object types and looking up GUIDs and names by an integer id, checking instances for members and
 * interface types, creating COM objects, enumerators, type-info wrappers and event handlers, and
 * invoking members with late or early binding.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using VBARuntime.Model;

namespace VBARuntime.Util {
    // System/Interfaces
    public delegate int Delegate_RegistGUID(string objectType);
    /// <summary>
    /// These lookups take the same int id form that Delegate_RegistGUID returns for an object type,
    /// instead of a Guid value.
    /// </summary>
    public delegate bool Delegate_HasGUID(int id);
    public delegate string Delegate_GetGUIDString(int id);
    public delegate string Delegate_GetComObjectName(int id);

    public delegate bool Delegate_HasMember(object instance, string memberName);
    public delegate bool Delegate_HasMemberId(object instance, int memid);
    public delegate bool Delegate_IsTypeOfRuntimeModuleBase(object instance, string className);
    public delegate bool Delegate_IsTypeOfIUnknown(object instance, int comGuid);
    public delegate bool Delegate_IsIDispatch(object instance);

    public delegate object Delegate_CreateVBAComObjectFromObject(object instance);
    public delegate object Delegate_CoCreateInstance(Guid rclsid, bool isIDispatch);

    public delegate IDisposableEnumerator Delegate_CreateIEnumVARIANTEnumeratorFunction(object instance);
    public delegate IVBAComObject Delegate_CreateIVBAComObject(object instance);
    /// <summary>
    /// The needRelease flag is passed in alongside the ITypeInfo when the wrapper is created.
    /// </summary>
    public delegate ICustomITypeInfo Delegate_CreateCustomITypeInfoFunction(ITypeInfo typeInfo, bool needRelease);
    public delegate IComEventHandler Delegate_CreateComEventHandler();
    public delegate void Delegate_ClearComCache();


    // Late Bind
    public delegate Variant Delegate_LateGetFunction(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack);
    /// <summary>
    /// Set and Let return nothing, while Get returns a Variant; otherwise they share the same
    /// signature, matching VBA's Set for object references and Let for plain values.
    /// </summary>
    public delegate void Delegate_LateSetFunction(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack);
    public delegate void Delegate_LateLetFunction(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack);
    /// <summary>
    /// Call extends the late Get signature with an ignoreReturn flag.
    /// </summary>
    public delegate Variant Delegate_LateCallFunction(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn);

    // Early Bind
    public delegate Variant Delegate_EarlyGetFunction(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack);
    /// <summary>
    /// Early binding identifies the member by an int member id and the named arguments by int ids
    /// rather than strings, so no member name has to be resolved on each call.
    /// </summary>
    public delegate Variant Delegate_EarlyCallFunction(Variant instance, VBAObjectManager objMng, int memid, Variant[] paramValues, int[] paramNames, bool[] copyBack, bool ignoreReturn);
}
