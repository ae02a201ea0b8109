/*
 * Gives runtime projects small integer IDs held through weak references, and emulates callback
 * addresses. Emulate registers a module procedure on its project under a hash of the module source
 * and procedure name, and returns that hash as a proc-address Variant. CallBackProxy later
 * receives a project ID, that hash and raw argument values. It finds the project and the
 * registered callback, converts the arguments into runtime values, and invokes the module method
 * through reflection. It then copies ByRef results back into the caller's argument array. Strings
 * cross in both directions as byte strings in the code page Strings.CP_SJIS.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VBARuntime.Model;
using System.Reflection;
using VBARuntime.Runtime.StandardFunction;

namespace VBARuntime.Runtime
{
    public class AddressOf
    {
        /// <summary>
        /// One static converter is shared by all calls, so an ID handed out stays valid for as long
        /// as its project is alive.
        /// </summary>
        private static ProjectCodeConverter projConverter = new ProjectCodeConverter();

        /// <summary>
        /// AddressOfを取得するための機能提供. ProjectをIDに紐づける機能
        /// </summary>
        private class ProjectCodeConverter
        {
            /// <summary>
            /// Weak references keep the map from holding a project alive; entries whose target was
            /// collected are pruned by maintain before every lookup.
            /// </summary>
            private Dictionary<int, WeakReference> projectMap = new Dictionary<int, WeakReference>();
            /// <summary>
            /// IDs start at 1 and only grow, so a pruned ID is not handed out again and 0 is never
            /// assigned.
            /// </summary>
            private int currentId = 1;
            public int encode(RuntimeProject proj)
            {
                maintain();
                foreach (KeyValuePair<int, WeakReference> kv in projectMap)
                {
                    // The casts to object force a reference-identity comparison, so only the very
                    // same project instance matches.
                    if ((object)(kv.Value.Target as RuntimeProject) == (object)proj)
                    {
                        return kv.Key;
                    }
                }

                // Post-increment hands out the current value: the first project gets 1, the next
                // 2.
                int id = currentId++;
                WeakReference projWeakRef = new WeakReference(proj);
                projectMap.Add(id, projWeakRef);
                return id;
            }
            public RuntimeProject decode(int key)
            {
                maintain();
                if (!projectMap.ContainsKey(key))
                {
                    // Unknown or already pruned keys give null, and so does a key whose target is
                    // collected after maintain ran, because of the as-cast below.
                    return null;
                }
                else
                {
                    return projectMap[key].Target as RuntimeProject;
                }
            }
            private void maintain()
            {
                // Keys are gathered first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws.
                List<int> tmpDeleteKeys = new List<int>();
                foreach (KeyValuePair<int, WeakReference> kv in projectMap)
                {
                    if (!kv.Value.IsAlive)
                    {
                        tmpDeleteKeys.Add(kv.Key);
                    }
                }
                foreach (int deleteKey in tmpDeleteKeys)
                {
                    projectMap.Remove(deleteKey);
                }
            }
        }
        /// <summary>
        /// AddressOfが示しているプロジェクトの番号を返します
        /// </summary>
        /// <param name="proj">プロジェクト</param>
        /// <returns>プロジェクトに紐づいたID</returns>
        public static int ProjectToId(RuntimeProject proj)
        {
            return projConverter.encode(proj);
        }
        /// <summary>
        /// IDからプロジェクトを返します。
        /// </summary>
        /// <param name="id"></param>
        /// <returns>IDに一致するプロジェクト</returns>
        public static RuntimeProject IdToProject(int id)
        {
            return projConverter.decode(id);
        }
        /// <summary>
        /// コールバック疑似機能
        /// </summary>
        /// <param name="returnType">コールバックの返り値</param>
        /// <param name="module">コールバックのあるモジュール</param>
        /// <param name="procName">コールバック名</param>
        /// <param name="procParams">コールバックの引数の型一覧</param>
        /// <returns>AddressOfに設定された値を返却</returns>
        public static Variant Emulate(Type returnType, RuntimeModuleBase module, string procName, Type[] procParams)
        {
            RuntimeProject proj = module.GetProject();
            // The same module source and procedure name always give the same key, so registering a
            // procedure again reuses its key.
            int hashCode = (module.GetSource() + "." + procName).GetHashCode();
            DllCallBackMethodInfo callbackV = new DllCallBackMethodInfo();
            callbackV.argTypes = procParams;
            callbackV.returnType = returnType;
            callbackV.methodName = procName;
            callbackV.methodOwner = module;
            proj.AddCallBackInfo(hashCode, callbackV);

            // The result carries only the hash; the project ID reaches CallBackProxy as a separate
            // argument.
            return Variant.CreateProcAddress(hashCode);
        }
        /// <summary>
        /// エミュレートのコールバック委譲先
        /// </summary>
        /// <param name="projCode">プロジェクトコード</param>
        /// <param name="hashCode">関数のコード</param>
        /// <param name="argValues">引数</param>
        /// <returns>コールバック関数の返り値</returns>
        public static object CallBackProxy(int projCode, int hashCode, object[] argValues)
        {
            // Every lookup failure below returns a boxed int 0 instead of throwing.
            RuntimeProject project = IdToProject(projCode);
            if (project == null)
            {
                //起動してるアプリケーション（プロジェクト）がない
                return 0;
            }
            DllCallBackMethodInfo callback = project.GetCallBackInfo(hashCode);
            if (callback == null)
            {
                return 0;
            }
            MethodInfo method = project.GetModuleMethod(callback.methodOwner.GetType().Name, callback.methodName).Method;
            if (null == method)
            {
                return 0;
            }

            //引数の値調整
            object[] vArgs = new object[argValues.Length + 1];
            // Slot 0 holds the owning module instance and the callback arguments shift up by one,
            // because the method is invoked with a null target.
            vArgs[0] = project.GetModule(callback.methodOwner.GetType().Name);
            for (int i = 0; i < argValues.Length; i++)
            {
                object argVal = argValues[i];

                // Three cases: a callback UDT is first made external and then internal; a type
                // whose name contains "$External" is already external; any other value becomes a
                // Variant, flagged ByRef when the declared parameter type is by-reference.
                if (DllCallBackAssembly.IsCallBackUdt(argVal.GetType()))
                {
                    object externalUdt = DllCallBackAssembly.CallBackUdtToExternal(argVal);
                    VBARuntime.Model.RuntimeModuleBase owner = VBARuntime.Runtime.DllWrapper.GetUdtOwner(project, externalUdt);
                    vArgs[i + 1] = VBARuntime.Runtime.DllWrapper.ExternalUdtToInternal(owner, externalUdt, true);
                }
                else if (-1 != argVal.GetType().Name.IndexOf("$External"))
                {
                    VBARuntime.Model.RuntimeModuleBase owner = VBARuntime.Runtime.DllWrapper.GetUdtOwner(project, argVal);
                    vArgs[i + 1] = VBARuntime.Runtime.DllWrapper.ExternalUdtToInternal(owner, argVal, true);
                }
                else
                {
                    Variant v = ObjectToVariant(argVal);
                    if (callback.argTypes[i].IsByRef)
                    {
                        v = v.ChangeByRefType();
                    }
                    vArgs[i + 1] = v;
                }
            }

            //メソッドをだす
            Object retVal = method.Invoke(null, vArgs);
            if (retVal is Variant)
            {
                retVal = ((Variant)retVal).ToObject();  
            }

            // After Invoke, which updates vArgs for by-reference parameters, only ByRef slots are
            // copied back into the caller's array.
            for (int i = 0; i < argValues.Length; i++)
            {
                if (callback.argTypes[i].IsByRef)
                {
                    if (vArgs[i + 1] is Variant)
                    {
                        Variant v = (Variant)vArgs[i + 1];
                        Strings.EnsureVariant(ref v);
                        argValues[i] = VariantToObject(v);
                    }
                    else
                    {
                        // The original value is kept so that a callback-shaped UDT is returned to
                        // the caller in the same callback form.
                        object orgVal = argValues[i];
                        VBARuntime.Model.RuntimeModuleBase owner = VBARuntime.Runtime.DllWrapper.GetUdtOwner(project, vArgs[i + 1]);
                        argValues[i] = VBARuntime.Runtime.DllWrapper.InternalUdtToExternal(owner, vArgs[i + 1], true);
                        if (DllCallBackAssembly.IsCallBackUdt(orgVal.GetType()))
                        {
                            argValues[i] = DllCallBackAssembly.ExternalUdtToCallBack(argValues[i]);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// var値をコールバック用通常値
        /// </summary>
        /// <param name="v"></param>
        internal static Object VariantToObject(Variant v)
        {
            //String型でConvertすると文字列が勝手にEncodedされ文字列数がぶれるケースがあたっため調整
            if (VariantTypeCode.ByteString != v.GetTypeCode())
            {
                // Any type other than ByteString is handed back through ToObject.
                return v.ToObject();
            }
            else
            {
                // Byte strings are decoded with the CP_SJIS code page, mirroring ObjectToVariant,
                // so that strings make a round trip through the same encoding.
                byte[] bytes = v.ByteStringValue();
                return Encoding.GetEncoding(Strings.CP_SJIS).GetString(bytes);
            }
        }

        /// <summary>
        /// 普通の値をVariantに変換(コールバック用)
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        internal static Variant ObjectToVariant(object o)
        {
            // o must be non-null, since GetType is called on it; only an exact string takes the
            // byte-string path.
            if (o.GetType() != typeof(string))
            {
                return Variant.FromObject(o);                
            }
            else
            {
                string s = (string)o;
                return Variant.CreateByteString(Encoding.GetEncoding(Strings.CP_SJIS).GetBytes(s));
            }
        }
    }
}
