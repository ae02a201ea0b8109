/*
 * Wraps a reflected method that stands for a VBA procedure, together with optional per-parameter
 * runtime metadata. The Parameters array, when set, decides the parameter count; otherwise
 * reflection does. GetRuntimeParameter falls back to a shared ByRef Variant default whenever no
 * entry exists. GetParameterIndex lazily builds and caches a case-insensitive map from name to
 * reflection position. GetComFuncDesc builds and caches a COM function descriptor. It skips a
 * leading this-object parameter and uses GetRuntimeParameter to mark ByRef parameters for
 * copy-back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VBARuntime.Runtime;
using VBARuntime.Util;

namespace VBARuntime.Model
{
    public class RuntimeMethodInfo
    {
        /// <summary>
        /// Created on first need and then returned for every index that has no entry of its own, so
        /// all such indices share one instance.
        /// </summary>
        private RuntimeParameter defParam;
        /// <summary>
        /// Built once, from Method's reflected parameters, on the first GetParameterIndex call, and
        /// reused after that.
        /// </summary>
        private Dictionary<string, int> paramNameToIndex;
        /// <summary>
        /// Cached result of GetComFuncDesc; once built, later calls return it unchanged.
        /// </summary>
        private CustomFuncDesc comFuncDesc;

        public MethodInfo Method { get; private set;}
        public string MethodName { get; private set;}

        /// <summary>
        /// PropertyのLetまたはSetアクセサかどうかを表す値を取得
        /// </summary>
        public bool IsLetSetProperty { get; private set; }

        /// <summary>
        /// The setter is public but the getter is private. A null value means counts come from
        /// reflection and every index gets the shared default parameter.
        /// </summary>
        public RuntimeParameter[] Parameters { private get; set; }
        public VariantTypeCode ReturnType { get; set; }

        /// <summary>
        /// IsLetSetProperty is decided from the reflected method's name, not from name: for example
        /// "VBA$Let_Value" or "vba$set_Obj" gives true, ignoring case. A null mInfo leaves it
        /// false. ReturnType stays Empty until a caller sets it.
        /// </summary>
        public RuntimeMethodInfo(string name, MethodInfo mInfo)
        {
            defParam = null;
            paramNameToIndex = null;
            comFuncDesc = null;

            Method = mInfo;
            Parameters = null;
            MethodName = name;
            IsLetSetProperty = false;
            if (null != mInfo)
            {
                string methodName = mInfo.Name;
                if (null != methodName)
                {
                    if (methodName.StartsWith("VBA$let_", StringComparison.OrdinalIgnoreCase)
                        || methodName.StartsWith("VBA$set_", StringComparison.OrdinalIgnoreCase))
                    {
                        IsLetSetProperty = true;
                    }
                }
            }
            ReturnType = VariantTypeCode.Empty;
        }

        /// <summary>
        /// Only Method changes; MethodName, IsLetSetProperty and any map or descriptor already
        /// cached are left as they were.
        /// </summary>
        public void ReplaceMethodInfo(MethodInfo mInfo)
        {
            Method = mInfo;
        }

        /// <summary>
        /// When set, the Parameters length wins even if it differs from the reflected count.
        /// </summary>
        public int GetParameterLength()
        {
            if (null != Parameters)
            {
                return Parameters.Length;
            }
            ParameterInfo[] paramsInfo = this.Method.GetParameters();
            if (null != paramsInfo)
            {
                return paramsInfo.Length;
            }
            return 0;
        }

        /// <summary>
        /// When Parameters is set, an index outside it gives null. When Parameters is null, any
        /// index, negative included, gets the default. Example: Parameters of length 2 with a null
        /// at [1] gives the default for 1 and null for 2.
        /// </summary>
        public RuntimeParameter GetRuntimeParameter(int index)
        {
            RuntimeParameter param = null;
            if (null != this.Parameters)
            {
                if (index < 0 || this.Parameters.Length <= index)
                {
                    return null;
                }
                param = this.Parameters[index];
            }
            if (null == param)
            {
                if (null == this.defParam)
                {
                    this.defParam = new RuntimeParameter(VariantTypeCode.MaskVariant, null,
                        RuntimeParameter.MechanismType.ByRef, false, false, false, null);
                }
                param = this.defParam;
            }
            return param;
        }

        /// <summary>
        /// Returned indices are reflection positions, so a leading this-object parameter counts as
        /// position 0. Matching ignores case, and a name that is not found gives false with result
        /// -1.
        /// </summary>
        public bool GetParameterIndex(string paramName, out int result)
        {
            result = -1;
            if (null == this.Method || paramName == null) { return false; }
            if (this.paramNameToIndex == null)
            {
                ParameterInfo[] paramsInfo = this.Method.GetParameters();
                int length = (paramsInfo == null) ? 0 : paramsInfo.Length;
                this.paramNameToIndex = new Dictionary<string, int>(length, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < length; i++)
                {
                    this.paramNameToIndex.Add(paramsInfo[i].Name, i);
                }
            }
            return this.paramNameToIndex.TryGetValue(paramName, out result);
        }

        /// <summary>
        /// Example: parameters (this-object, a ByRef, b ByVal) give funcIndex 1 and funcLen 2,
        /// names [a, b] and copy-backs [true, false]. ParameterCopyBacks stays null if no parameter
        /// is ByRef. Because the default is ByRef, a null Parameters marks every parameter.
        /// </summary>
        public CustomFuncDesc GetComFuncDesc()
        {
            if (null != this.comFuncDesc)
            {
                return this.comFuncDesc;
            }

            this.comFuncDesc = new CustomFuncDesc();
            this.comFuncDesc.Initialize();
            this.comFuncDesc.FuncName = this.MethodName;
            this.comFuncDesc.InternalFuncName = this.Method.Name;

            this.comFuncDesc.ExistVBA = true;

            ParameterInfo[] paramsInfo = this.Method.GetParameters();
            if (null != paramsInfo && 0 < paramsInfo.Length)
            {
                int funcIndex = 0;
                int funcLen = paramsInfo.Length;
                // This is an ordinal, case-sensitive comparison, and only position 0 is checked.
                if (RuntimeModuleBase.VB_THIS_OBJECT == paramsInfo[0].Name)
                {
                    funcIndex = 1; funcLen--;
                }
                if (0 < funcLen)
                {
                    this.comFuncDesc.ParameterNames = new string[funcLen];
                    ParameterInfo paramInfo = null;
                    RuntimeParameter param = null;
                    int j = 0;
                    while (funcIndex < paramsInfo.Length)
                    {
                        paramInfo = paramsInfo[funcIndex];
                        this.comFuncDesc.ParameterNames[j] = (null == paramInfo) ? string.Empty : paramInfo.Name;
                        // The index passed is the reflection position, not j, so Parameters is
                        // expected to include the this-object slot.
                        param = GetRuntimeParameter(funcIndex);
                        if (null != param && RuntimeParameter.MechanismType.ByRef == param.Mechanism)
                        {
                            if (null == this.comFuncDesc.ParameterCopyBacks)
                            {
                                this.comFuncDesc.ParameterCopyBacks = new bool[funcLen];
                                Array.Clear(this.comFuncDesc.ParameterCopyBacks, 0, funcLen);
                            }
                            this.comFuncDesc.ParameterCopyBacks[j] = true;
                        }
                        funcIndex++; j++;
                    }
                }
            }
            return this.comFuncDesc;
        }

    }
}
