/*
 * Builds an in-memory dynamic assembly for each external DLL call and invokes the call through it.
 * The assembly holds a P/Invoke method for the target procedure, plus delegate types and static
 * wrapper methods for any procedure addresses passed to it. The object is fed as a
 * DllWrapper.AbstractNotifier: AddArgument, StartUdt/AddUdtMember/EndUdt and
 * StartUdtArray/EndUdtArray record each argument's type and value in dllArgTypes and dllArgValues,
 * and EnsureAssembly creates the assembly only when an argument needs it. UDTs that contain
 * procedure addresses get a mirror value type whose delegate fields marshal as function pointers,
 * and values are copied between the external UDT and its mirror by field position. Invoke must
 * come after all notifications: it defines the P/Invoke method, creates every type, swaps
 * placeholders for real delegates and mirror instances, then calls the procedure with this object
 * on a static stack so static helpers can reach it during callbacks.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using VBARuntime.Util;
using VBARuntime.Model;
using VBARuntime;

namespace VBARuntime.Runtime {

	/// <summary>
	/// Dllメンバー行参照のためのアセンブリ作成を行う。
	/// </summary>
	/// <remarks>
	/// 呼び出し先の DLL メンバーの行参照を行うために、アセンブリを生成する。
	/// 同、アセンブリは消去操作ができないため、ファイルは保持しない。
	/// </remarks>
	public class DllCallBackAssembly : DllWrapper.AbstractNotifier{
		/// <summary>
		/// Suffix appended to an external UDT's name to name its mirror type, e.g. the mirror of
		/// Rect is Rect$CALLBACK; IsCallBackUdt recognizes mirrors by this suffix alone.
		/// </summary>
		public static String SUFFIX_UDT_CALLBACK = "$CALLBACK";
		/// <summary>
		/// Name prefix of generated delegate types, followed by an ordinal such as Delegate$0; the
		/// UDT copy routines use it to spot delegate fields.
		/// </summary>
		public static String PREFIX_DELEGATE_CLASS = "Delegate$";
		/// <summary>
		/// Name prefix of generated wrapper methods, followed by the callback's ordinal in
		/// callBackBuilders, such as CallBack$1.
		/// </summary>
		public static String PREFIX_CALLBACK_METHOD = "CallBack$";
		/// <summary>
		/// Instances whose Invoke is in progress, innermost on top; a callback that triggers
		/// another DLL call pushes a second entry, and Invoke pops in finally so the stack also
		/// unwinds on exceptions.
		/// </summary>
		private static Stack<DllCallBackAssembly> curAssemblies = new Stack<DllCallBackAssembly>();
		/// <summary>Type used for a ByRef Any argument passed with its run-time type.</summary>
		private struct ChangeByRefAny { }
		/// <summary>Type used for a ByRef Any argument holding an object, passed as IUnknown by reference.</summary>
		private struct ByRefAnyToIUnknown { }
		/// <summary>
		/// Converts a mirror UDT instance to its external type using the innermost running
		/// assembly; valid only while some Invoke is in progress, since GetCurrentAssembly peeks
		/// the stack.
		/// </summary>
		public static object CallBackUdtToExternal(object obj){
			return GetCurrentAssembly().TransCallBackUdtToExternalUdt(obj);
		}
		/// <summary>
		/// Reverse of CallBackUdtToExternal, with the same requirement that an Invoke is in
		/// progress.
		/// </summary>
		public static object ExternalUdtToCallBack(object obj){
			return GetCurrentAssembly().TransExternalUdtToCallBackUdt(obj);
		}
		/// <summary>
		/// Stack.Peek throws InvalidOperationException when no Invoke is in progress.
		/// </summary>
		public static DllCallBackAssembly GetCurrentAssembly(){
			return curAssemblies.Peek();
		}
		/// <summary>
		/// Project of the innermost running call, as passed to its constructor.
		/// </summary>
		public static RuntimeProject GetInvokedProject(){
			return GetCurrentAssembly().project;
		}
		/// <summary>
		/// Open StartUdtArray scopes; UDTs started while one is open are also recorded in it so
		/// EndUdtArray can merge them.
		/// </summary>
		private Stack<UdtArrayInfo> udtArrayInfos = new Stack<UdtArrayInfo>();
		/// <summary>
		/// Open StartUdt scopes; AddUdtMember always appends to the top entry, so members must be
		/// reported between their UDT's StartUdt and EndUdt.
		/// </summary>
		private Stack<UdtInfo> udtInfos = new Stack<UdtInfo>();
		
		/// <summary>
		/// Shared counter giving each dynamic assembly a distinct name; it is incremented before
		/// the class name is built, so the first assembly is named &lt;proc&gt;$CallBack_1 and its
		/// class CallBackClass2.
		/// </summary>
		private static int AssemblyCount = 1;
		private static String ModuleName = "CallBackModule";
		private static String ClassName = "CallBackClass";
		private RuntimeProject project;
		private string dllName;
		private string dllProcName;
		private MethodInfo orgMethod;
		/// <summary>
		/// Argument values in call order, parallel to dllArgTypes; entries may be CallBackBuilder
		/// placeholders until Invoke replaces them.
		/// </summary>
		private System.Collections.Generic.List<Object> dllArgValues;
		/// <summary>
		/// Recorded argument types, including marker types such as TempByVal or ChangeByRefAny that
		/// DefinePinvoke maps to real parameter types.
		/// </summary>
		private List<Type> dllArgTypes;
		private Type dllReturnType;
		/// <summary>
		/// Values actually passed to the P/Invoke method; after Invoke it holds ByRef results
		/// converted back to external UDTs, exposed by GetArgValues.
		/// </summary>
		private Object[] argValues;
		private AssemblyBuilder asmBuilder;
		private ModuleBuilder modBuilder;
		private TypeBuilder typeBuilder;
		/// <summary>
		/// Delegate types keyed by the signature string from MakeDelegateId, so callbacks with
		/// equal signatures share one delegate type.
		/// </summary>
		private Dictionary<string, TypeBuilder> delegateList;
		/// <summary>
		/// One entry per distinct callback hash code, in creation order; the index is the ordinal
		/// used in the generated names.
		/// </summary>
		private List<CallBackBuilder> callBackBuilders;
		private string assemblyName;
		/// <summary>
		/// Pairs a callback hash code with its delegate type and static wrapper method; it also
		/// serves as an argument or member value placeholder that Invoke or the UDT copy turns into
		/// a delegate.
		/// </summary>
		private struct CallBackBuilder {
			internal int hashCode;
			internal TypeBuilder delegateBuilder;
			internal MethodBuilder methodBuilder;
		}

		/// <summary>
		/// Describes the UDT most recently ended or merged from an array; AddArgument and
		/// AddUdtMember consult it for the value just reported, so a UDT must end before it is
		/// reported as an argument or member.
		/// </summary>
		private UdtInfo lastUdtInfo;
		/// <summary>
		/// Pairs of external UDT type and mirror builder; cbType refers to the uncreated builder's
		/// type until Invoke replaces it with the created type.
		/// </summary>
		private List<UdtBuilder> udtBuilders;
		private struct UdtBuilder {
			internal Type exType;     // 外部プロシージャ側 ByRef UDT 型
			internal Type cbType;     // CallBack 側 ByRef UDT 型
			internal TypeBuilder udtBuilder;  // クラス
		}
		/// <summary>
		/// Collects the UdtInfo of every element of one UDT array so that a single mirror type can
		/// cover all elements.
		/// </summary>
		private class UdtArrayInfo {
			private List<UdtInfo> udtInfoList;
			private Type externalUdtType;
			internal UdtArrayInfo(int aCount){
				Count = aCount;
				udtInfoList = new List<UdtInfo>();
				externalUdtType = null;
			}
			internal int Count { get; private set; }
			internal bool IsEmpty()
			{
				return udtInfoList.Count == 0;
			}
			/// <summary>
			/// Accepts the first element and fixes the array's external type from it; later
			/// elements of a different external type are rejected with false and not recorded.
			/// </summary>
			internal bool Add(UdtInfo info){
				if(IsEmpty()){
					externalUdtType = info.externalUdtType;
					udtInfoList.Add(info);
					return true;
				} else {
					if(externalUdtType != info.externalUdtType){
						return false;
					} else {
						udtInfoList.Add(info);
						return true;
					}
				}
			}
			/// <summary>
			/// Tells EndUdt whether a finished UDT is an element of this array, comparing with the
			/// type fixed by the first Add.
			/// </summary>
			internal bool IsManagedType(Type aExternalUdtType){
				return externalUdtType.Equals(aExternalUdtType);
			}
			/// <summary>
			/// Uses the first element as the result and mutates it in place. For example, if
			/// element 0's member 1 is a plain value and element 2's member 1 is a CallBackBuilder,
			/// member 1 of the result takes that CallBackBuilder and its type, so the mirror type
			/// gets a delegate field. Members are matched by index, as all elements share one
			/// external type.
			/// </summary>
			internal UdtInfo Merge(){
				UdtInfo merged = udtInfoList[0];
				for(var idx = 1; idx < udtInfoList.Count; idx++){
					UdtInfo member = udtInfoList[idx];
					// Elements without procedure addresses contribute nothing to the merge.
					if(member.hasProcedureAddress){
						merged.hasProcedureAddress = true;
						for(var memberIdx = 0; memberIdx < member.memberValues.Count; memberIdx++){
							var value = member.memberValues[memberIdx];
							var mergedValue = merged.memberValues[memberIdx];
							// A callback already merged in is kept; only plain members are
							// overwritten, so the first callback found for an index wins.
							if(value is CallBackBuilder){
								if(!(mergedValue is CallBackBuilder)){
									merged.memberValues[memberIdx] = member.memberValues[memberIdx];
									merged.memberTypes[memberIdx] = member.memberTypes[memberIdx];
								}
							} else {
								if(IsCallBackUdt(member.memberTypes[memberIdx])){
									if(!IsCallBackUdt(merged.memberTypes[memberIdx])){
										merged.memberValues[memberIdx] = member.memberValues[memberIdx];
										merged.memberTypes[memberIdx] = member.memberTypes[memberIdx];
									}
								}
							}
						}
					}
				}
				return merged;
			}
		}
		/// <summary>
		/// Per-UDT record built while its members are reported: the external type, parallel lists
		/// of member types and values, whether any member (directly or in a nested UDT) is a
		/// procedure address, and the mirror type once one is assigned.
		/// </summary>
		internal sealed class UdtInfo {
			public UdtInfo(Type udtType){
				hasProcedureAddress = false;
				externalUdtType = udtType;
				callbackUdtType = null;
				memberTypes = new List<Type>();
				memberValues = new List<object>();
			}
			internal bool hasProcedureAddress {
				get;
				set;
			}
			internal Type externalUdtType {
				get;
				private set;
			}
			internal Type callbackUdtType {
				get;
				set;
			}
			internal List<Type> memberTypes {
				get;
				set;
			}
			internal List<Object> memberValues {
				get;
				set;
			}
		}
		/// <summary>
		/// Predicate adapter for List.FindIndex, matching a UdtBuilder by its external or its
		/// mirror type.
		/// </summary>
		private class FindUdtBuilderByType {
			private Type type;
			internal FindUdtBuilderByType(Type aType){
				type = aType;
			}
			internal bool MatchExternal(UdtBuilder b) {
				return type == b.exType;
			}
			internal bool MatchCallBack(UdtBuilder b) {
				return type == b.cbType;
			}
		}
		/// <summary>
		/// Array and ByRef types are unwrapped one level first, so Rect$CALLBACK[] and
		/// Rect$CALLBACK&amp; also count as mirrors.
		/// </summary>
		public static bool IsCallBackUdt(Type type){
			return GetBaseType(type).Name.EndsWith(SUFFIX_UDT_CALLBACK);
		}
		public static Type GetBaseType(Type type){
			return (type.IsArray || type.IsByRef) ? type.GetElementType() : type;
		}
		/// <summary>
		/// Only stores the call description; no dynamic assembly exists until an argument or
		/// callback needs one.
		/// </summary>
		public DllCallBackAssembly(RuntimeProject project_, string dllName_, string dllProcName_, Type dllReturnType_, MethodInfo orgMethod_){
			project = project_;
			dllName = dllName_;
			dllProcName = dllProcName_;
			dllArgValues = new List<Object>();
			dllArgTypes = new List<Type>();
			dllReturnType = dllReturnType_;
			orgMethod = orgMethod_;
			var p = orgMethod.GetParameters();
			this.hasCallBacks = false;
		}
		/// <summary>
		/// False when no notified argument required generated code; Invoke relies on the assembly,
		/// module and type builders this reports.
		/// </summary>
		public bool HasAssembly(){
			return null != asmBuilder;
		}
		public bool hasCallBacks {
			get;
			private set;
		}
		/// <summary>
		/// Nothing is recorded at conversion start or end; all state comes from the argument and
		/// UDT notifications.
		/// </summary>
		public override void StartConversion(RuntimeModuleBase moule, string dllName, string methodName, Type returnType) {
		}
		public override void EndConversion() {
		}
		/// <summary>
		/// Records one argument. ByValAny of a non-default runtime type, TempByVal, EmulateStrPtr,
		/// EmulateVarPtr, and ByRefAny holding an object, a string or a plain UDT force the
		/// assembly into existence. Other types are recorded as given, or as object or the default
		/// type, without creating it.
		/// </summary>
		public override void AddArgument(Type argType, Object argValue, Variant argVar) {
			// An external UDT argument whose last reported instance holds procedure addresses is
			// retyped to its mirror.
			if(DllWrapper.IsExternalType(GetBaseType(argType)) && lastUdtInfo.hasProcedureAddress){
				AddCallBackUdtArgument(argType, argValue);
			} else if(argType == typeof(DllWrapper.ByValAny)) {
				// A null value or one of ByValAny.DefaultType needs no special signature and is
				// recorded under the default type, so DefinePinvoke only sees ByValAny with a
				// non-null value.
				if((argValue != null) && (argValue.GetType() != DllWrapper.ByValAny.DefaultType)) {
					this.EnsureAssembly();
					this.dllArgTypes.Add(argType);
					this.dllArgValues.Add(argValue);
				} else {
					this.dllArgTypes.Add(DllWrapper.ByValAny.DefaultType);
					this.dllArgValues.Add(argValue);
				}
			} else if(argType == typeof(DllWrapper.TempByVal)) {
				this.EnsureAssembly();
				this.dllArgTypes.Add(argType);
				this.dllArgValues.Add(argValue);
			} else if(argType == typeof(DllWrapper.EmulateStrPtr)) {
				this.EnsureAssembly();
				this.dllArgTypes.Add(argType);
				this.dllArgValues.Add(argValue);
			} else if(argType == typeof(DllWrapper.EmulateVarPtr)) {
				this.EnsureAssembly();
				this.dllArgTypes.Add(argType);
				this.dllArgValues.Add(argValue);
			} else if(argType == typeof(DllWrapper.ByRefAny)) {
				// A ByRef Any holding an object reference is passed as IUnknown by reference
				// through the ByRefAnyToIUnknown marker.
				if(argVar.GetTypeCode() == VariantTypeCode.Object) {
					this.EnsureAssembly();
					dllArgTypes.Add(typeof(ByRefAnyToIUnknown));
					dllArgValues.Add(argValue);
				} else if(argValue == null) {
					this.dllArgTypes.Add(typeof(object));
					this.dllArgValues.Add(argValue);
				} else {
					// Other values are classified by run-time type with arrays and ByRef
					// unwrapped; ChangeByRefAny makes DefinePinvoke declare the parameter with the
					// value's run-time type.
					var type = GetBaseType(argValue.GetType());
					if(DllWrapper.IsExternalType(type)){
						if(lastUdtInfo.hasProcedureAddress){
							// typeof(object) is neither array nor ByRef, so the plain mirror type
							// is recorded.
							AddCallBackUdtArgument(typeof(object), argValue);
						} else {
							this.EnsureAssembly();
							this.dllArgTypes.Add(typeof(ChangeByRefAny));
							this.dllArgValues.Add(argValue);
						}
					} else if(type == typeof(String)) {
						this.EnsureAssembly();
						this.dllArgTypes.Add(typeof(ChangeByRefAny));
						this.dllArgValues.Add(argValue);
					} else {
						// バイナリのようなもの
						this.dllArgTypes.Add(typeof(Object));
						this.dllArgValues.Add(argValue);
					}
				}
			} else {
				this.dllArgTypes.Add(argType);
				this.dllArgValues.Add(argValue);
			}
		}
		/// <summary>
		/// Derives the argument type from the mirror of the last reported UDT, rewrapped to the
		/// declared form, e.g. a declared Rect[] becomes Rect$CALLBACK[] and Rect&amp; becomes
		/// Rect$CALLBACK&amp;.
		/// </summary>
		private void AddCallBackUdtArgument(Type argType, Object argValue){
			var instanceType = lastUdtInfo.callbackUdtType;
			if(argType.IsArray){
				instanceType = instanceType.MakeArrayType();
			}
			if(argType.IsByRef){
				instanceType = instanceType.MakeByRefType();
			}
			dllArgTypes.Add(instanceType);
			dllArgValues.Add(argValue);
		}
		/// <summary>
		/// When the project has callback info for the hash code, a CallBackBuilder placeholder is
		/// recorded under typeof(Delegate), to become the delegate type in DefinePinvoke and a
		/// delegate in Invoke; otherwise the hash code goes through as an int.
		/// </summary>
		public override void AddArgument(int hashCode){
			var info = project.GetCallBackInfo(hashCode);
			if(null == info){
				dllArgTypes.Add(typeof(int));
				dllArgValues.Add(hashCode);
			} else {
				var callBackBuilder = DefineCallbacks(hashCode, info);
				this.dllArgTypes.Add(typeof(Delegate));
				this.dllArgValues.Add(callBackBuilder);
			}
		}
		/// <summary>
		/// Opens an array scope; Count is stored, but the merge uses the elements actually added.
		/// </summary>
		public override void StartUdtArray(int Count){
			this.udtArrayInfos.Push(new UdtArrayInfo(Count));
		}
		/// <summary>
		/// Merges the collected elements into one UdtInfo and publishes it as the last UDT, so the
		/// array argument or member reported next sees the combined procedure-address layout.
		/// </summary>
		public override void EndUdtArray(int Count, object udtArrayObj){
			UdtInfo info = udtArrayInfos.Pop().Merge();
			UpdateLastUdtInfo(info);
		}
		/// <summary>
		/// Every UDT goes on udtInfos; inside an array scope it is also added to the innermost
		/// array so EndUdtArray can merge it.
		/// </summary>
		public override void StartUdt(Type udtType) {
			var info = new UdtInfo(udtType);
			if(udtArrayInfos.Count == 0) {
				udtInfos.Push(info);
			} else {
				var top = udtArrayInfos.Peek();
				top.Add(info);
				udtInfos.Push(info);
			}
		}
		public override void EndUdt(Type udtType, Object udtValue){
			// Udt構造体をメンバーに持つUdtで、メモリの状態が依存しあっていることを考慮してコールバックに渡す。
			UdtInfo info = this.udtInfos.Pop();
			// An element of the open array is not published alone; EndUdtArray publishes the
			// merged result, so no mirror type is built from a single element.
			if(0 < udtArrayInfos.Count && udtArrayInfos.Peek().IsManagedType(udtType)){
				return;
			}
			UpdateLastUdtInfo(info);
		}
		/// <summary>
		/// Records one member of the UDT on top of udtInfos; a nested external UDT holding
		/// procedure addresses is recorded with its mirror type (as an array type for array
		/// members), relying on lastUdtInfo having been set by that nested UDT's EndUdt or
		/// EndUdtArray.
		/// </summary>
		public override void AddUdtMember(Type memberType, Object memberValue){
			var type = memberType.IsArray ? memberType.GetElementType() : memberType;
			var info = udtInfos.Peek();
			if(DllWrapper.IsExternalType(type) && lastUdtInfo.hasProcedureAddress){
				info.memberTypes.Add(memberType.IsArray ? lastUdtInfo.callbackUdtType.MakeArrayType() : lastUdtInfo.callbackUdtType);
				info.memberValues.Add(memberValue);
			} else {
				info.memberTypes.Add(memberType);
				info.memberValues.Add(memberValue);
			}
		}
		/// <summary>
		/// A procedure-address member always becomes a delegate placeholder and marks the enclosing
		/// UDT as holding procedure addresses, which makes EndUdt build a mirror type for it.
		/// </summary>
		public override void AddUdtMember(int hashCode){
			var info = project.GetCallBackInfo(hashCode);
			var callBackBuilder = DefineCallbacks(hashCode, info);
			var udtInfo = udtInfos.Peek();
			udtInfo.hasProcedureAddress = true;
			udtInfo.memberTypes.Add(typeof(Delegate));
			udtInfo.memberValues.Add(callBackBuilder);
		}
		/// <summary>
		/// All notifications must be finished and the assembly must exist. The P/Invoke method is
		/// defined while typeBuilder is still open, then the delegate, global, main and mirror
		/// types are created; only then can delegates be bound and mirror instances built from
		/// created types.
		/// </summary>
		public Object Invoke(MethodInfo orgDllCall){
			this.DefinePinvoke();
			foreach(CallBackBuilder builder in callBackBuilders){
				builder.delegateBuilder.CreateType();
			}
			this.modBuilder.CreateGlobalFunctions();
			var dllAssembly = this.typeBuilder.CreateType();
		    // UdtBuilder is a struct, so the copy holding the created mirror type must be written
		    // back for GetCallBackType and GetExternalType to return created types.
		    for (int idx = 0; idx < udtBuilders.Count; idx++){
		        var builder = udtBuilders[idx];
		        builder.cbType = builder.udtBuilder.CreateType();
		        udtBuilders[idx] = builder;
		    }
			this.argValues = this.dllArgValues.ToArray();
			Type[] dllArgTypes = this.dllArgTypes.ToArray();
			// Each CallBackBuilder becomes a delegate bound to its static CallBack$ method on the
			// created class, and each value whose recorded type is a mirror is copied into a
			// mirror instance.
			for(int idx = 0; idx < this.argValues.Length; idx++) {
				if (argValues[idx] is CallBackBuilder){
					var builder = (CallBackBuilder)argValues[idx];
					argValues[idx] = Delegate.CreateDelegate(builder.delegateBuilder.CreateType(), dllAssembly, builder.methodBuilder.Name, false);
				} else if(IsCallBackUdt(dllArgTypes[idx])){
					argValues[idx] = TransExternalUdtToCallBackUdt(argValues[idx]);
				}
			}
			try {
				// Pushed before the call so callbacks running inside the native procedure reach
				// this instance through the static helpers.
				curAssemblies.Push(this);
			    // Reflection writes ByRef results back into argValues, so the loop below converts
			    // any mirror instances there back into external UDTs for GetArgValues.
			    object result = dllAssembly.GetMethod(dllProcName).Invoke(null, argValues);
			    for (int idx = 0; idx < argValues.Length; idx++){
			        var obj = argValues[idx];
			        if (obj != null && IsCallBackUdt(obj.GetType()))
			        {
			            argValues[idx] = TransCallBackUdtToExternalUdt(obj);
			        }
			    }
				return result;
			} finally {
				curAssemblies.Pop();
			}
		}
		/// <summary>
		/// Values from the last Invoke, including ByRef results; null before Invoke.
		/// </summary>
		public Object[] GetArgValues(){
			return this.argValues;
		}
		/// <summary>
		/// Maps a mirror type to its external type; an unknown type makes FindIndex return -1 and
		/// the list indexer throw ArgumentOutOfRangeException.
		/// </summary>
		public Type GetExternalType(Type cbType){
			var find = new FindUdtBuilderByType(cbType);
			int idx = udtBuilders.FindIndex(find.MatchCallBack);
			return udtBuilders[idx].exType;
		}
		/// <summary>
		/// Inverse of GetExternalType, with the same failure on an unknown type; before Invoke it
		/// returns the uncreated builder's type.
		/// </summary>
		public Type GetCallBackType(Type exType){
			var find = new FindUdtBuilderByType(exType);
			int idx = udtBuilders.FindIndex(find.MatchExternal);
			return udtBuilders[idx].cbType;
		}
		/// <summary>
		/// Builds a mirror instance from an external UDT value, element by element for arrays.
		/// Fields are paired by position, matching the order in which DefineCallBackUdt declares
		/// mirror fields from the external fields. Same-typed fields are copied, mirror UDT fields
		/// are converted recursively, and an int hash code in a delegate field becomes a delegate;
		/// fields of other differing types keep their default.
		/// </summary>
		public object TransExternalUdtToCallBackUdt(object exObj) {
			var exType = exObj.GetType();
			if(exType.IsArray){
				var srcArray = (Array)exObj;
				var cbArray = Array.CreateInstance(GetCallBackType(exType.GetElementType()), srcArray.Length);
				for(int idx = 0; idx < srcArray.Length; idx++){
					var member = srcArray.GetValue(idx);
					var converted = this.TransExternalUdtToCallBackUdt(member);
					cbArray.SetValue(converted, idx);
				}
				return cbArray;
			} else {
				var cbType = GetCallBackType(exType);
				var cbObj = Activator.CreateInstance(cbType);
				var exFields = exType.GetFields();
				var cbFields = cbType.GetFields();
				
				// オブジェクトのフィールドを順次走査
				for(int idx = 0; idx < cbFields.Length; idx++) {
					var exField = exFields[idx];
					var cbField = cbFields[idx];
					if(exField.FieldType == cbField.FieldType){
						var v = exField.GetValue(exObj);
						cbField.SetValue(cbObj, v);
					} else {
						if(IsCallBackUdt(cbField.FieldType)){
							var v = exField.GetValue(exObj);
							cbField.SetValue(cbObj, this.TransExternalUdtToCallBackUdt(v));
						} else if(cbField.FieldType.Name.StartsWith(PREFIX_DELEGATE_CLASS)){
							int hashCode = (int)exField.GetValue(exObj);
							var handler = this.CreateDelegate(hashCode);
							// A hash code with no registered callback leaves the delegate field
							// null.
							if(handler == null){
								cbField.SetValue(cbObj, null);
							} else if(handler.GetType() != cbField.FieldType){
								MacroErrInfoUtil.InfoLog("構造体配列に異なるシグネチャを持つコールバックがありました。0にします。");
								cbField.SetValue(cbObj, null);
							} else {
								cbField.SetValue(cbObj, handler);
							}
						}
					}
				}
				return cbObj;
			}
		}
		
		/// <summary>
		/// Inverse of TransExternalUdtToCallBackUdt; delegate fields become the hash code of the
		/// callback whose wrapper the delegate targets, or 0 for a null or unknown delegate.
		/// </summary>
		public object TransCallBackUdtToExternalUdt(object cbObj) {
			var cbType = cbObj.GetType();
			if(cbType.IsArray){
				var srcArray = (Array)cbObj;
				var exArray = Array.CreateInstance(GetExternalType(cbType.GetElementType()), srcArray.Length);
				for(int idx = 0; idx < srcArray.Length; idx++){
					var member = srcArray.GetValue(idx);
					var converted = this.TransCallBackUdtToExternalUdt(member);
					exArray.SetValue(converted, idx);
				}
				return exArray;
			} else {
				var exType = GetExternalType(cbType);
				var exObj = Activator.CreateInstance(exType);
				var exFields = exType.GetFields();
				var cbFields = cbType.GetFields();
				
				// オブジェクトのフィールドを順次走査
				for(int idx = 0; idx < cbFields.Length; idx++) {
					var exField = exFields[idx];
					var cbField = cbFields[idx];
					if(exField.FieldType == cbField.FieldType){
						var v = cbField.GetValue(cbObj);
						exField.SetValue(exObj, v);
					} else {
						if(IsCallBackUdt(cbField.FieldType)){
							var v = cbField.GetValue(cbObj);
							exField.SetValue(exObj, this.TransCallBackUdtToExternalUdt(v));
						} else if(cbField.FieldType.Name.StartsWith(PREFIX_DELEGATE_CLASS)){
							Delegate handler = (Delegate)cbField.GetValue(cbObj);
							if (handler == null){
								exField.SetValue(exObj, 0);
							} else {
								// The delegate's target method name (CallBack$n) identifies the
								// builder, so delegates bound to this assembly's wrappers map back
								// to their hash code.
								var find = new FindCallBackBuilderByMethodName(handler.Method.Name);
								var cbIdx = callBackBuilders.FindIndex(find.Match);
								if(-1 == cbIdx){
									exField.SetValue(exObj, 0);
								} else {
									exField.SetValue(exObj, callBackBuilders[cbIdx].hashCode);
								}
							}
						}
					}
				}
				return exObj;
			}
		}
		
		/// <summary>
		/// Publishes a finished UDT or merged array as lastUdtInfo. When it holds procedure
		/// addresses, the flag is propagated to the enclosing UDT still on udtInfos, and a mirror
		/// type is defined once per external type and reused afterwards. The builder list exists
		/// here because holding procedure addresses implies that DefineCallbacks already ran
		/// EnsureAssembly.
		/// </summary>
		private void UpdateLastUdtInfo(UdtInfo info){
			lastUdtInfo = info;
			if(lastUdtInfo.hasProcedureAddress) {
				if(0 < udtInfos.Count) {
					udtInfos.Peek().hasProcedureAddress = true;
				}
				var find = new FindUdtBuilderByType(lastUdtInfo.externalUdtType);
				int idx = udtBuilders.FindIndex(find.MatchExternal);
				if(-1 == idx) {
					UdtBuilder udt = new UdtBuilder();
					udt.exType = lastUdtInfo.externalUdtType;
					udt.udtBuilder = DefineCallBackUdt(lastUdtInfo);
					// Before Invoke creates the type, this is the builder's own type; Invoke later
					// stores the created type in the list.
					udt.cbType = udt.udtBuilder.UnderlyingSystemType;
					udtBuilders.Add(udt);
					lastUdtInfo.callbackUdtType = udt.cbType;
				} else {
					lastUdtInfo.callbackUdtType = udtBuilders[idx].cbType;
				}
			}
		}
		/// <summary>
		/// Predicate adapter for List.FindIndex, matching a CallBackBuilder by hash code.
		/// </summary>
		private class FindCallBackBuilderByHashCode {
			private int hashCode;

			internal FindCallBackBuilderByHashCode(int aHashCode)
			{
				this.hashCode = aHashCode;
			}
			/// <summary>
			/// コールバックのハッシュコードを探す
			/// </summary>
			internal bool Match (CallBackBuilder cb)
			{
				return cb.hashCode == this.hashCode;
			}
		}
		
		/// <summary>
		/// Predicate adapter for List.FindIndex, matching a CallBackBuilder by the name of its
		/// wrapper method.
		/// </summary>
		private class FindCallBackBuilderByMethodName {
			private string methodName;

			internal FindCallBackBuilderByMethodName(string aMethodName)
			{
				this.methodName = aMethodName;
			}
			/// <summary>
			/// コールバックのメソッド名を探す
			/// </summary>
			internal bool Match (CallBackBuilder cb)
			{
				return cb.methodBuilder.Name == this.methodName;
			}
		}
		
		/// <summary>
		/// Creates the dynamic assembly, its module, the public class that holds the P/Invoke and
		/// wrapper methods, and the builder lists, once per instance; later calls do nothing.
		/// AssemblyBuilderAccess.Run keeps the assembly in memory without a file.
		/// </summary>
		private void EnsureAssembly(){
			if(null == this.asmBuilder){
				this.assemblyName = dllProcName + "$CallBack_" + AssemblyCount;
				AssemblyCount++;
				AssemblyName asmName = new AssemblyName();
				asmName.Name = assemblyName;
				this.asmBuilder = Thread.GetDomain().DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
				this.modBuilder = asmBuilder.DefineDynamicModule(ModuleName);
				this.typeBuilder = modBuilder.DefineType(ClassName + AssemblyCount, TypeAttributes.Public);
				callBackBuilders = new List<CallBackBuilder>();
				delegateList = new Dictionary<String, TypeBuilder>();
				this.udtBuilders = new List<UdtBuilder>();
			}
		}
		/// <summary>
		/// Returns the existing builder for a hash code already seen, so a callback passed twice
		/// shares one wrapper. Otherwise the ordinal is the list count before adding, e.g. two
		/// different void(int) callbacks get CallBack$0 and CallBack$1 but share Delegate$0.
		/// </summary>
		private DllCallBackAssembly.CallBackBuilder DefineCallbacks(int hashCode, DllCallBackMethodInfo info) {
			this.EnsureAssembly();
			var find = new FindCallBackBuilderByHashCode(hashCode);
			int idx = this.callBackBuilders.FindIndex(find.Match);
			if(idx != -1){
				return this.callBackBuilders[idx];
			}
			var builder = new CallBackBuilder();
			int ordinal = this.callBackBuilders.Count;
			builder.hashCode = hashCode;
			builder.delegateBuilder = this.DefineDelegate(ordinal, info.returnType, info.argTypes);
			builder.methodBuilder = this.DefineCallBackMehtod(hashCode, ordinal, info.returnType, info.argTypes);
			this.callBackBuilders.Add(builder);
			return builder;
		}
		/// <summary>
		/// Reuses the delegate type of an equal signature; a new one is nested in the main class
		/// and named after the ordinal of the callback that first needed it, so delegate ordinals
		/// can skip numbers.
		/// </summary>
		private TypeBuilder DefineDelegate(int ordinal, Type returnType, Type[] argTypes) {
			var delegateId = MakeDelegateId(returnType, argTypes);
			if(delegateList.ContainsKey(delegateId)){
				return delegateList[delegateId];
			} else {
				var newDelegate = DefineDelegateClass(this.typeBuilder, PREFIX_DELEGATE_CLASS + ordinal, returnType, argTypes, false);
				delegateList[delegateId] = newDelegate;
				return newDelegate;
			}
		}
		/// <summary>
		/// Signature key: the return type's full name or void, then each argument's full name after
		/// " , ", e.g. an Int32 return with (Int32, String) gives System.Int32 , System.Int32 ,
		/// System.String.
		/// </summary>
		private static String MakeDelegateId(Type returnType, Type[] argTypes){
			var sb = new StringBuilder((null == returnType) ? "void" : returnType.FullName);
			foreach(Type type in argTypes){
				sb.Append(" , ");
				sb.Append(type.FullName);
			}
			return sb.ToString();
		}
		/// <summary>
		/// Defines the static wrapper CallBack$&lt;ordinal&gt; whose IL forwards to
		/// AddressOf.CallBackProxy, and marks this instance as having callbacks. FamANDAssem (2)
		/// and Family (4) combine to the Public access value (6).
		/// </summary>
		private MethodBuilder DefineCallBackMehtod(int hashCode, int ordinal, Type returnType, Type[] argTypes) {
			this.hasCallBacks = true;
			var methodName = PREFIX_CALLBACK_METHOD + ordinal;
			var methodAttributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static;
			var methodBuilder = this.typeBuilder.DefineMethod(methodName, methodAttributes, CallingConventions.Standard, returnType, argTypes);
			var g = methodBuilder.GetILGenerator();
			// The project is baked into the IL as an integer id, so the wrapper needs no reference
			// to this object at run time.
			var projCode = AddressOf.ProjectToId(project);
			GenerateWrapCode(g, projCode, hashCode, returnType, argTypes);
			return methodBuilder;
		}
		/// <summary>
		/// The emitted IL stores the hash and project ids in locals and copies every argument,
		/// boxed, into a new object[]; ByRef arguments are dereferenced through their Boxer and
		/// strings stored as they are. It then calls CallBackProxy(projCode, hashCode, values),
		/// writes each ByRef slot back through its pointer, and unboxes the proxy's object result
		/// to the return type or drops it for void.
		/// </summary>
		private static void GenerateWrapCode(ILGenerator g, int projCode, int hashCode, Type returnType, Type[] args) {
			var loc_hashCode = g.DeclareLocal(typeof(int));
			var loc_projCode = g.DeclareLocal(typeof(int));
			var loc_values = g.DeclareLocal(typeof(object[]));
			var loc_returnValue = g.DeclareLocal(typeof(object));
			var loc_result = (null == returnType) ? null : g.DeclareLocal(returnType);
			g.Emit(OpCodes.Ldc_I4, hashCode);
			g.Emit(OpCodes.Stloc, loc_hashCode);
			g.Emit(OpCodes.Ldc_I4, projCode);
			g.Emit(OpCodes.Stloc, loc_projCode);
			g.Emit(OpCodes.Ldc_I4, args.Length);
			g.Emit(OpCodes.Newarr, typeof(object));
			g.Emit(OpCodes.Stloc, loc_values);
			for(int idx = 0; idx < args.Length; idx++) {
				g.Emit(OpCodes.Ldloc, loc_values);
				g.Emit(OpCodes.Ldc_I4, idx);
				// The method is static, so argument index idx is the idx-th parameter with no this
				// slot.
				g.Emit(OpCodes.Ldarg, idx);
				var type = args[idx];
				if(type.IsByRef){
					var _byRefType = type.GetElementType();
					GetBoxer(_byRefType).Box(g, _byRefType);
				} else {
					if(type != typeof(string)){
						g.Emit(OpCodes.Box, type);
					}
				}
				g.Emit(OpCodes.Stelem_Ref);
			}
			var callBackProxy = typeof(AddressOf).GetMethod("CallBackProxy");
			g.Emit(OpCodes.Ldloc, loc_projCode);
			g.Emit(OpCodes.Ldloc, loc_hashCode);
			g.Emit(OpCodes.Ldloc, loc_values);
			// The proxy's result stays on the evaluation stack during the ByRef write-back below
			// and is stored into loc_returnValue afterwards.
			g.EmitCall(OpCodes.Call, callBackProxy, null);
			// Only changes that CallBackProxy leaves in the array slots reach the native caller's
			// ByRef arguments.
			for(int idx = 0; idx < args.Length; idx++) { 
				var type = args[idx];
				if(type.IsByRef){
					g.Emit(OpCodes.Ldarg, idx);
					g.Emit(OpCodes.Ldloc, loc_values);
					g.Emit(OpCodes.Ldc_I4, idx);
					g.Emit(OpCodes.Ldelem_Ref);
					var _byRefType = type.GetElementType();
					GetBoxer(_byRefType).UnBox(g, _byRefType);
				}
			}
			g.Emit(OpCodes.Stloc, loc_returnValue);
			// Unbox_Any casts for reference return types and unboxes value types.
			if(null != returnType){
				g.Emit(OpCodes.Ldloc, loc_returnValue);
				g.Emit(OpCodes.Unbox_Any, returnType);
				g.Emit(OpCodes.Stloc, loc_result);
				g.Emit(OpCodes.Ldloc, loc_result);
			}
			g.Emit(OpCodes.Ret);
		}
		static UdtBoxer udtBoxer = null;
		static Dictionary<Type, Boxer> boxers = null;
		/// <summary>
		/// Boxers are built lazily on first use and shared statically; any type without an entry,
		/// such as a UDT value type, uses UdtBoxer.
		/// </summary>
		private static Boxer GetBoxer(Type type) {
			if (boxers == null){
				udtBoxer = new UdtBoxer();
				boxers = new Dictionary<Type,Boxer>();
				boxers[typeof(Byte)]   = new ByteBoxer();
				boxers[typeof(Int16)]  = new Int16Boxer();
				boxers[typeof(Int32)]  = new Int32Boxer();
				boxers[typeof(Int64)]  = new Int64Boxer();
				boxers[typeof(Single)] = new SingleBoxer();
				boxers[typeof(Double)] = new DoubleBoxer();
				boxers[typeof(String)] = new StringBoxer();
			}
			if (boxers.ContainsKey(type)) {
				return boxers[type];
			} else {
				return udtBoxer;
			}
		}
		/// <summary>
		/// Byte is loaded unsigned and stored with Stind_I1, which writes the low byte either way.
		/// </summary>
		private class ByteBoxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_U1);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_I1);
			}
		}
		private class Int16Boxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_I2);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_I2);
			}
		}
		private class Int32Boxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_I4);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_I4);
			}
		}
		private class Int64Boxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_I8);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_I8);
			}
		}
		private class SingleBoxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_R4);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_R4);
			}
		}
		private class DoubleBoxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_R8);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stind_R8);
			}
		}
		/// <summary>
		/// Strings are references, loaded without boxing and cast back before the indirect store.
		/// </summary>
		private class StringBoxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldind_Ref);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Castclass, type);
				g.Emit(OpCodes.Stind_Ref);
			}
		}
		/// <summary>
		/// Ldobj and Stobj copy a value type of any size, so UDTs need no per-type boxer.
		/// </summary>
		private class UdtBoxer : Boxer {
			public void Box(ILGenerator g, Type type) {
				g.Emit(OpCodes.Ldobj, type);
				g.Emit(OpCodes.Box, type);
			}
			public void UnBox(ILGenerator g, Type type) {
				g.Emit(OpCodes.Unbox_Any, type);
				g.Emit(OpCodes.Stobj, type);
			}
		}
		/// <summary>
		/// Box expects an argument pointer on the stack and leaves an object; UnBox expects the
		/// pointer and an object and stores through the pointer, using the load and store opcodes
		/// matching the type.
		/// </summary>
		private interface Boxer {
			void Box(ILGenerator g, Type type);
			void UnBox(ILGenerator g, Type type);
		}
		/// <summary>
		/// Defines the P/Invoke method named after the DLL procedure on the main class, turning
		/// each recorded type into a parameter type. Delegate placeholders become their delegate
		/// type, mirror types are kept, marker types are resolved from the run-time value, and all
		/// others come from orgMethod's parameter at the same index. It must run before typeBuilder
		/// is created.
		/// </summary>
		private MethodBuilder DefinePinvoke() {
			var orgParms = this.orgMethod.GetParameters();
			object[] values = this.dllArgValues.ToArray();
			Type[] types = this.dllArgTypes.ToArray();
			for(int idx = 0; idx < types.Length; idx++) {
				if(typeof(Delegate) == types[idx]) {
					types[idx] = ((CallBackBuilder)this.dllArgValues[ idx ]).delegateBuilder.UnderlyingSystemType;
				} else {
					if(!IsCallBackUdt(types[idx])){
						if(types[idx] == typeof(DllWrapper.TempByVal)) {
							// A StringBuilder value stays a StringBuilder; any other value,
							// including null, is declared int.
							if(values[ idx ] != null && values[ idx ].GetType() == typeof (System.Text.StringBuilder)) {
								types[idx] = typeof(StringBuilder);
							} else {
								types[idx] = typeof(int);
							}
						} else if(types[idx] == typeof(DllWrapper.ByValAny)) {
							var value = dllArgValues[idx];
							// COM objects are declared object and marshalled as IUnknown by
							// CopyPinvokeParameterAttributes; other values use their run-time
							// type.
							if(System.Runtime.InteropServices.Marshal.IsComObject(value)){
								types[idx] = typeof(object);
							} else {
								types[idx] = value.GetType();
							}
						} else if(types[idx] == typeof(DllCallBackAssembly.ChangeByRefAny)) {
							// データ型は、実行時のデータ型で行う
							types[idx] = dllArgValues[ idx ].GetType();
						} else if(types[idx] == typeof(DllCallBackAssembly.ByRefAnyToIUnknown)) {
							types[idx] = typeof(object).MakeByRefType();
						} else if(types[idx] == typeof(DllWrapper.ByRefAny)) {
							types[idx] = typeof(object);
						} else if(types[idx] == typeof(DllWrapper.EmulateStrPtr)) {
							types[idx] = dllArgValues[ idx ].GetType();
						} else if(types[idx] == typeof(DllWrapper.EmulateVarPtr)) {
							types[idx] = dllArgValues[ idx ].GetType();
						} else {
							types[idx] = orgParms[ idx ].ParameterType;
						}
					}
				}
			}
			// A null return type means the procedure returns nothing.
			Type rtnType = (dllReturnType == null) ? typeof(void) : dllReturnType;
			var methodAttributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.PinvokeImpl;
			var methodBuilder = this.typeBuilder.DefineMethod(dllProcName, methodAttributes, CallingConventions.Standard, rtnType, types);
			
			methodBuilder.SetCustomAttribute(DllImportAttributeHelper.CreateDllImportAttribute(dllName, null));
			CopyPinvokeParameterAttributes(methodBuilder, orgMethod);
			return methodBuilder;
		}
		/// <summary>
		/// Sets parameter marshalling on the P/Invoke method at position 1 + idx, since position 0
		/// is the return value. Delegate and TempByVal parameters get no attributes, COM ByValAny
		/// values are In IUnknown, ByRefAnyToIUnknown is In and Out IUnknown, and ChangeByRefAny is
		/// In and Out. Every other parameter copies its orgMethod counterpart's flags and MarshalAs
		/// value.
		/// </summary>
		private void CopyPinvokeParameterAttributes(MethodBuilder mb, MethodInfo orgMethod) {
			System.Type[] callBackTypes = dllArgTypes.ToArray();
			var orgParms = orgMethod.GetParameters();
			for(int idx = 0; idx < callBackTypes.Length; idx++) {
				if(typeof(Delegate) == callBackTypes[idx]) continue;
				if(typeof(DllWrapper.TempByVal) == callBackTypes[idx]) continue;
				if(typeof(DllWrapper.ByValAny) == callBackTypes[idx]) {
					var value = dllArgValues[idx];
					if(System.Runtime.InteropServices.Marshal.IsComObject(value)){
						ParameterAttributes attrs = ParameterAttributes.HasFieldMarshal;
						attrs = attrs | ParameterAttributes.In;
						ParameterBuilder paramBuilder = mb.DefineParameter(1 + idx, attrs, null);
						ConstructorInfo unmanagedTypeCtor 
							= typeof(MarshalAsAttribute).GetConstructor(new Type[]{
								typeof(UnmanagedType)
							});
						CustomAttributeBuilder unmanagedTypeAttr = 
							new CustomAttributeBuilder(unmanagedTypeCtor, new Object[]{
								UnmanagedType.IUnknown
							});
						paramBuilder.SetCustomAttribute(unmanagedTypeAttr);
					}
				} else if(callBackTypes[idx] == typeof(DllCallBackAssembly.ByRefAnyToIUnknown)) {
					// もともと object 型を受け取っている個所を IUnknown にする。
					ParameterAttributes attrs = ParameterAttributes.HasFieldMarshal;
					attrs = attrs | ParameterAttributes.In | ParameterAttributes.Out;
					ParameterBuilder paramBuilder = mb.DefineParameter(1 + idx, attrs, null);
					ConstructorInfo unmanagedTypeCtor
						= typeof(MarshalAsAttribute).GetConstructor(new Type[]{
						typeof(UnmanagedType)
					});
					CustomAttributeBuilder unmanagedTypeAttr =
						new CustomAttributeBuilder(unmanagedTypeCtor, new Object[]{
						                           	UnmanagedType.IUnknown
						                           });
					paramBuilder.SetCustomAttribute(unmanagedTypeAttr);
				} else if(typeof(DllCallBackAssembly.ChangeByRefAny) == callBackTypes[idx]) {
					ParameterAttributes attrs = ParameterAttributes.HasFieldMarshal;
					attrs = attrs | ParameterAttributes.In | ParameterAttributes.Out;
					mb.DefineParameter(1 + idx, attrs, null);
				} else {
					ParameterInfo parmInfo = orgParms[idx];
					if(parmInfo.Attributes != ParameterAttributes.None) {
						ParameterAttributes attrs = parmInfo.Attributes;
						var paramBuilder = mb.DefineParameter(1 + idx, attrs, null);
						var unmanagedTypes = new System.Collections.Generic.List<Object>();
						foreach(Attribute attr in parmInfo.GetCustomAttributes(true)) {
							if(attr is InAttribute || attr is OutAttribute) {
							} else if(attr is MarshalAsAttribute) {
								unmanagedTypes.Add(((MarshalAsAttribute)attr).Value);
							} else {
								// Only In, Out and MarshalAs are carried over; any other custom
								// attribute on the orgMethod parameter throws
								// NotSupportedException.
								throw new NotSupportedException();
							}
						}
						if(0 < unmanagedTypes.Count) {
							var unmanagedTypeCtor 
								= System.Type.GetType("System.Runtime.InteropServices.MarshalAsAttribute").GetConstructor(
									new Type[]{ System.Type.GetType("System.Runtime.InteropServices.UnmanagedType") });
							var unmanagedTypeAttr = new CustomAttributeBuilder(unmanagedTypeCtor, unmanagedTypes.ToArray());
							paramBuilder.SetCustomAttribute(unmanagedTypeAttr);
						}
					}
				}
			}
		}
		/// <summary>
		/// Defines a nested sealed MulticastDelegate whose constructor, Invoke, BeginInvoke and
		/// EndInvoke are runtime-implemented, so the type can be bound to a static method and
		/// passed where the native side expects a function pointer.
		/// </summary>
		public static TypeBuilder DefineDelegateClass(TypeBuilder tb, string name, Type returnType, Type[] argTypes, bool usesDynamicMethod){
			TypeAttributes delegateTypeAttributes 
				= TypeAttributes.NestedPublic 
				| TypeAttributes.Sealed;
			var typeBuilder = tb.DefineNestedType(name, delegateTypeAttributes, typeof( System.MulticastDelegate));
			
			// 3-1.デリゲートクラスのコンストラクタの作成
			MethodAttributes ctorMethodAttributs 
				= MethodAttributes.FamANDAssem 
				| MethodAttributes.Family 
				| MethodAttributes.HideBySig 
				| MethodAttributes.SpecialName 
				| MethodAttributes.RTSpecialName;
			Type[] ctorTypes = new Type[] { typeof(object), typeof(int) };
			typeBuilder
				.DefineConstructor(ctorMethodAttributs, CallingConventions.Standard, ctorTypes)
				.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
			
			// 3-2.デリゲートクラスのInvokeメソッドの作成
			MethodAttributes methodAttributs = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual;
			// The argument array is cloned so the builder keeps its own copy.
			typeBuilder
				.DefineMethod("Invoke", methodAttributs, CallingConventions.Standard, returnType, (Type[]) argTypes.Clone())
				.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
			
			// 3-3.デリゲートクラスのBeginInvokeメソッド用引数の作成
			Type[] beginInvokeArgTypes = new Type[argTypes.Length + 2];
			Array.Copy(argTypes, beginInvokeArgTypes, argTypes.Length);
			beginInvokeArgTypes[argTypes.Length] = typeof(AsyncCallback);
			beginInvokeArgTypes[argTypes.Length + 1] = typeof(object);
			
			//3-4.デリゲートクラスのBeginInvokeメソッドの作成
			typeBuilder.DefineMethod(
					"BeginInvoke", //メソッド名
					methodAttributs, //属性
					typeof (System.IAsyncResult), //戻り値
					beginInvokeArgTypes) 
				.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
			
			// 3-5.デリゲートクラスのEndInvokeメソッドの作成
			// 戻り値
			typeBuilder
				.DefineMethod("EndInvoke", methodAttributs, returnType, new Type[] {typeof(System.IAsyncResult)})
				.SetImplementationFlags(MethodImplAttributes.Runtime | MethodImplAttributes.Managed);
			return typeBuilder;
		}
		/// <summary>
		/// Defines the mirror value type &lt;name&gt;$CALLBACK with sequential layout and 4-byte
		/// packing, with one field per recorded member named like the external field at the same
		/// index. Callback members become delegate fields marshalled as FunctionPtr, and mirror UDT
		/// members keep the mirror type. Other fields copy the external field's type, attributes
		/// and MarshalAs (LPStr alone, other values with SizeConst); any other custom attribute
		/// throws NotSupportedException.
		/// </summary>
		private TypeBuilder DefineCallBackUdt(UdtInfo info) {
			this.EnsureAssembly();
			var udtName = info.externalUdtType.Name + SUFFIX_UDT_CALLBACK;
			var attributes = TypeAttributes.NestedPublic | 
					TypeAttributes.SequentialLayout | 
					TypeAttributes.Sealed;
			var udtBuilder = this.typeBuilder.DefineNestedType(udtName, attributes, typeof(ValueType), PackingSize.Size4);
			var fields = info.externalUdtType.GetFields();
			// Iterates the recorded members, so the external type must expose at least that many
			// fields in the same order.
			for(int idx = 0; idx < info.memberValues.Count(); idx++) {
				var field = fields[idx];
				var memberType = info.memberTypes[idx];
				var memberValue = info.memberValues[idx];
				if(memberValue is CallBackBuilder) {
					CallBackBuilder cb = (CallBackBuilder)memberValue;
					var attrs = FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.HasFieldMarshal;
					var fieldBuilder = udtBuilder.DefineField(field.Name, cb.delegateBuilder.UnderlyingSystemType, attrs);
					var attrBuilder = new CustomAttributeBuilder(
						typeof(MarshalAsAttribute).GetConstructor(new Type[]{typeof(UnmanagedType)}),
						new Object[] { UnmanagedType.FunctionPtr }
					);
					fieldBuilder.SetCustomAttribute(attrBuilder);
				} else if(IsCallBackUdt(memberType)){
					var attrs = FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.HasFieldMarshal;
					udtBuilder.DefineField(field.Name, memberType, attrs);
				} else {
					var attrs = field.Attributes;
					var type = field.FieldType;
					var fieldBuilder = udtBuilder.DefineField(field.Name, type, attrs);
					foreach(var attr in field.GetCustomAttributes(false)) {
						if(attr is MarshalAsAttribute) {
							var a = (MarshalAsAttribute)attr;
							if(a.Value == UnmanagedType.LPStr){
								// これが存在しないと inout、outプロシージャがパラメータを正常に更新しない。
								var attrBuilder =new CustomAttributeBuilder(
										typeof(MarshalAsAttribute).GetConstructor(new Type[] { typeof (UnmanagedType)}),
										new Object[]{ UnmanagedType.LPStr }				// プレーン文字列
								);
								fieldBuilder.SetCustomAttribute(attrBuilder);
							} else {
								// これが存在しないと inout、outプロシージャがパラメータを正常に更新しない。
								var attrBuilder = new CustomAttributeBuilder(
									typeof(MarshalAsAttribute).GetConstructor(new Type[] { typeof (UnmanagedType)}),
									new Object[]{ a.Value },
									new FieldInfo[] { typeof(MarshalAsAttribute).GetField("SizeConst") },
									new Object[] { a.SizeConst }
								);
								fieldBuilder.SetCustomAttribute(attrBuilder);
							}
						} else {
							throw new NotSupportedException();
						}
					}
				}
			}
			return udtBuilder;
		}
		/// <summary>
		/// Returns a delegate bound to the wrapper for a hash code, or null when no callback with
		/// that code was defined in this assembly.
		/// </summary>
		private Delegate CreateDelegate(int hashCode){
			var find = new FindCallBackBuilderByHashCode(hashCode);
			int ordinal = this.callBackBuilders.FindIndex(find.Match);
			if(-1 == ordinal){
				return null;			// 外部コールバックと呼ばれることはないだろうが。
			}
			var builder = callBackBuilders[ordinal];
			return Delegate.CreateDelegate(builder.delegateBuilder.CreateType(), this.typeBuilder.CreateType(), builder.methodBuilder.Name, false);
		}
	}
}
