/*
 * Dispatches VBA late-bound Let, Set, Get and Call operations, as well as indexed access, onto
 * three kinds of target: VBA arrays, runtime module objects that expose
 * LateSet/LateLet/LateGet/LateCall, and COM objects reached through the Visual Basic
 * NewLateBinding helpers. Each entry point first calls IsArrayType on the target and routes array
 * targets to the index helpers. For non-array targets, Variant.GetRuntimeModuleBase decides
 * between a runtime module object, an ErrObject and the error path. Let/Set arguments arrive with
 * the target value first, and ConvertToVBALetSetParameter rotates that value to the end before the
 * index helpers run. The index helpers treat the last argument as the assigned value and the rest
 * as indices.
 */
using VBARuntime.Model;

namespace VBARuntime.Util {
    /**
     * @brief ランタイム用のヘルパークラスです。
     */
    public class RuntimeUtil {
        /**
         * @brief デフォルトメンバー/プロパティ名を示す定数です。
         * @remark VBAではVBA$Defaultが使用されています。
         */
        public static readonly string DefaultMemberName = "VBA$Default";

        /**
         * @brief 関数/プロパティがデフォルトメンバーであるかを判定します。
         * @param [in] name 関数/プロパティ名称
         * @return デフォルトメンバーの場合はtrue, それ以外の場合はfalse
         */
        public static bool IsDefaultMember(string name) {
            // The comparison is exact and case-sensitive, and a null name yields false.
            return name == DefaultMemberName;
        }

        /**
         * 引数の数をチェックします。
         * @param paramValues       引数
         * @param paramNames        引数名
         * @param minLength         最小引数数
         * @param maxLength         最大引数数
         * @return ユーザーエラーコード。エラーが無い時は0。
         */
        public static int EnsureParameterCount(int minLength, int maxLength, Variant[] paramValues, string[] paramNames) {
            // 引数の数が指定された引数の数を満たしているかをチェック
            int length = paramValues == null ? 0 : paramValues.Length;
            // A null paramValues counts as zero arguments; for example, with min 1 and max 2,
            // three values or none both return error code 450.
            if (length < minLength || maxLength < length) {
                return 450;
            }
            // 更に引数名のチェック
            if (paramNames != null) {
                // When names are given, their count must also lie within the range and equal the
                // value count, so 2 values with 1 name fail.
                if (paramNames.Length < minLength || maxLength < paramNames.Length ||
                    length != paramNames.Length) {
                    return 450;
                }
            }
            return 0;
        }
        /**
         * Setステートメントで呼んでいるかもです(保証できない)
         */
        public static void LateSet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack) {
            // Arrays have no members, so the named member is ignored and the call becomes an
            // indexed Set on the array, with the values rotated so that the assigned value comes
            // last and reference counting enabled.
            if (instance.IsArrayType()) {
                ConvertToVBALetSetParameter(ref paramValues, ref paramNames, ref copyBack);
                LateIndexSet(instance, objMng, paramValues, paramNames, true);
            } else {
                // For non-array targets, the member name is first mapped through ResolveFuncName
                // against the target's object type, and the module object then performs the
                // assignment.
                RuntimeModuleBase rtBase = Variant.GetRuntimeModuleBase(instance);
                if (rtBase != null) {
                    rtBase.LateSet(objMng, rtBase.ResolveFuncName(instance.GetObjectType(), memberName), paramValues, paramNames, copyBack);
                } else {
                    // No module object backs this value, so an object-required style error is
                    // reported based on what the instance holds.
                    throwObjectRequired(instance);
                }
            }
        }
        /**
         * Letステートメントで呼んでいるかもです(保証できない)
         */
        public static void LateLet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack) {
            // Same routing as LateSet, but the array path uses LateIndexLet, which does no
            // reference counting.
            if (instance.IsArrayType()) {
                ConvertToVBALetSetParameter(ref paramValues, ref paramNames, ref copyBack);
                LateIndexLet(instance, objMng, paramValues, paramNames);
            } else {
                RuntimeModuleBase rtBase = Variant.GetRuntimeModuleBase(instance);
                if (rtBase != null) {
                    rtBase.LateLet(objMng, rtBase.ResolveFuncName(instance.GetObjectType(), memberName), paramValues, paramNames, copyBack);
                } else {
                    // An ErrObject is not a runtime module, so Let on it is handled separately;
                    // copyBack is not passed to it.
                    object obj = instance.GetObject();
                    if (obj != null && obj is ErrObject) {
                        ErrObject tempErr = (ErrObject)obj;
                        tempErr.LateLet(memberName, paramValues, paramNames);
                    } else {
                        throwObjectRequired(instance);
                    }
                }
            }
        }
        /**
         * LateGetで呼んでいるかもです。
         */
        public static Variant LateGet(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack) {
            // Array reads pass the arguments unchanged as indices, and memberName and copyBack are
            // unused on this path.
            if (instance.IsArrayType()) {
                return LateIndexGet(instance, objMng, paramValues, paramNames, false);
            } else {
                RuntimeModuleBase rtBase = Variant.GetRuntimeModuleBase(instance);
                if (rtBase != null) {
                    return rtBase.LateGet(objMng, rtBase.ResolveFuncName(instance.GetObjectType(), memberName), paramValues, paramNames, copyBack);
                } else {
                    object obj = instance.GetObject();
                    if (obj != null && obj is ErrObject) {
                        ErrObject tempErr = (ErrObject)obj;
                        return tempErr.LateGet(memberName, paramValues, paramNames);
                    } else {
                        throwObjectRequired(instance);
                        return Variant.CreateEmpty();
                    }
                }
            }
        }
        /**
         * LateCallで呼んでいるかもです。
         */
        public static Variant LateCall(Variant instance, VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn) {
            // On arrays, a call behaves exactly like an indexed read, so memberName, copyBack and
            // ignoreReturn have no effect here.
            if (instance.IsArrayType()) {
                return LateIndexGet(instance, objMng, paramValues, paramNames, false);
            } else {
                RuntimeModuleBase rtBase = Variant.GetRuntimeModuleBase(instance);
                if (rtBase != null) {
                    return rtBase.LateCall(objMng, rtBase.ResolveFuncName(instance.GetObjectType(), memberName), paramValues, paramNames, copyBack, ignoreReturn);
                } else {
                    object obj = instance.GetObject();
                    if (obj != null && obj is ErrObject) {
                        return ((ErrObject)obj).LateCall(memberName, paramValues, paramNames);
                    } else {
                        throwObjectRequired(instance);
                        return Variant.CreateEmpty();
                    }
                }
            }
        }

        /// <summary>
        /// Picks the error to raise. A ByRef value is examined through what it references first,
        /// and an object or a Nothing Variant gives error 91. Any other value falls through to
        /// ObjectRequired.
        /// </summary>
        private static void throwObjectRequired(Variant instance) {
            if (instance.IsByRefType()) {
                // The recursion checks the referenced value; the checks below then look at the
                // ByRef wrapper itself.
                throwObjectRequired(instance.ByRefValue());
            }
            if (instance.IsObjectType()) {
                VBARuntime.Runtime.VBARuntimeException.ThrowException(91);
            }
            if (instance.IsVariantType() && instance.IsNothingType()) {
                VBARuntime.Runtime.VBARuntimeException.ThrowException(91);
            }
            // Reached for values that are neither objects nor Nothing, such as numbers or strings.
            VBARuntime.Runtime.VBARuntimeException.ThrowException(VBARuntime.Runtime.VBARtError.ObjectRequired);
        }

        /**
         * VBARuntimeDotNetにおける遅延結合されたプロパティのLet対象の引数の順番は以下のようになる。
         * Put var1, idx1, idx2, val
         * LateLet = {idx1, idx2, val, var1}
         * ※代入以外は、idxを後ろにして対応
         * Let var1, val
         * LateLet = {val, var1}
         * ※代入以外は、varを後ろにして対応
         */
        public static void ConvertToVBALetSetParameter(ref Variant[] paramValues, ref string[] paramNames, ref bool[] copyBack) {
            // Rotates left by one, moving the first element to the end; for example, {var1, idx1,
            // idx2, val} becomes {idx1, idx2, val, var1}. paramValues must not be null.
            int destIdx = 0;
            Variant[] newParameters = new Variant[paramValues.Length];
            for (int i=0; i<paramValues.Length; i++) {
                destIdx = 0 == i ? paramValues.Length - 1 : i - 1;
                newParameters[destIdx] = paramValues[i];
            }
            paramValues = newParameters;
            // Names and copyBack flags are rotated the same way so they stay aligned with their
            // values. A single element, or a null array, is left as it is.
            if (paramNames != null && 1 < paramNames.Length) {
                string[] newParameterNames = new string[paramNames.Length];
                for (int i = 0; i < paramNames.Length; i++) {
                    destIdx = 0 == i ? paramNames.Length - 1 : i - 1;
                    newParameterNames[destIdx] = paramNames[i];
                }
                paramNames = newParameterNames;
            }
            if (copyBack != null && 1 < copyBack.Length) {
                bool[] newCopyBack = new bool[copyBack.Length];
                for (int i = 0; i < copyBack.Length; i++) {
                    destIdx = 0 == i ? copyBack.Length - 1 : i - 1;
                    newCopyBack[destIdx] = copyBack[i];
                }
                copyBack = newCopyBack;
            }
        }
        /**
         * LateIndexLetで呼んでいるかもです(保証できない)
         */
        public static void LateIndexLet(Variant variant, VBAObjectManager objMng, Variant[] arguments, string[] argumentNames) {
            // Resolves a ByRef wrapper first, so the type checks below see the referenced value.
            variant.ChangeByRefValue();
            if (variant.IsArrayType()) {
                // 配列型なら配列の要素に代入
                VariantArray array = variant.GetArray();
                // The last argument is the value and the others are indices; for example, {2, 3,
                // v} writes v to element (2, 3).
                int[] intCoercedIndex = ArrayUtil.ToLongArray(arguments, arguments.Length - 1);
                array.LetCoercedElement(intCoercedIndex, arguments[arguments.Length - 1]);
            } else if (variant.IsObjectType()) {
                // オブジェクト型ならデフォルトプロパティに代入
                if (1 == arguments.Length) {
                    // With only the value supplied and no index, the assignment goes to the COM
                    // default property.
                    variant.SetComDefaultPropertyValue(arguments[0]);
                } else {
                    // COMじゃないとエラー
                    object[] tempArgs = ArrayUtil.ToObjects(arguments);
                    // Every argument is unwrapped to its underlying COM object before it is handed
                    // to NewLateBinding.
                    for (int i = 0; i < tempArgs.Length; i++) {
                        tempArgs[i] = VBAInteropUtil.GetComObject(tempArgs[i]);
                    }
                    var comObj = VBAInteropUtil.GetComObject(variant.GetObject());
                    var argCount = arguments.Length;
                    // argCount is either zero or at least two here, because a single argument was
                    // handled above; with zero arguments, the plain call in the else branch runs.
                    if (argCount > 1) {
                        var assignmentSucceeded = false;
                        var useVBAComLetHack = false;
                        try {
                            Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateIndexSet(comObj, tempArgs, argumentNames);
                            assignmentSucceeded = true;
                        }
                        catch (System.Runtime.InteropServices.COMException comException) {
                            // For a COM object, a failed indexed assignment that returns this
                            // HRESULT is retried only when the assigned value is itself a COM
                            // object. Any other failure with this HRESULT is rethrown. A
                            // COMException with a different HRESULT is rethrown as well.
                            if (0x80020003 == (uint)comException.HResult) {
                                useVBAComLetHack = arguments[argCount - 1].IsComObjectType();
                                if (!useVBAComLetHack) {
                                    throw;
                                }
                            } else {
                                throw;
                            }
                        }
                        // The retry moves the value from last to first position; for example, {i,
                        // j, v} becomes {v, i, j}. It then assigns through the late Let function
                        // on the default member.
                        if (!assignmentSucceeded && useVBAComLetHack) {
                            VBARuntime.Model.Variant[] swappedArgs = new VBARuntime.Model.Variant[argCount];
                            for (int i = 1; i < argCount; i++) {
                                swappedArgs[i] = arguments[i-1];
                            }
                            swappedArgs[0] = arguments[argCount-1];

                            string[] swappedArgNames = new string[argCount];
                            // Names are rotated only when there is one per argument; otherwise
                            // every slot gets an empty string so the array length still matches.
                            if (argumentNames != null && argumentNames.Length == argCount) {
                                for (int i = 1; i < argCount; i++)
                                {
                                    swappedArgNames[i] = argumentNames[i - 1];
                                }
                                swappedArgNames[0] = argumentNames[argCount - 1];
                            }
                            else
                            {
                                for (int i = 0; i < swappedArgNames.Length; i++)
                                {
                                    swappedArgNames[i] = string.Empty;
                                }
                            }
                            // Runs only after the first COM assignment has failed and the assigned
                            // value is itself a COM object.
                            VBAInteropUtil.LateLetFunction.Invoke(variant, objMng, DefaultMemberName, swappedArgs, swappedArgNames, null);
                        }
                    } else {
                        // Zero-argument case: the COM assignment is attempted with no retry.
                        Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateIndexSet(comObj, tempArgs, argumentNames);
                    }
                }
            } else {
                // A target that is neither an array nor an object gives SubscriptOutOfRange when
                // only a value is supplied, and error 13 otherwise.
                if (1 == arguments.Length) {
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(VBARuntime.Runtime.VBARtError.SubscriptOutOfRange);
                } else {
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);
                }
            }
        }
        /**
         * LateIndexSetで呼んでいるかもです(保証できない)
         * @remark
         * CallByName(obj,"Item",VbSet,aaa,val)<->LateIndexSet(lValueVariant,argumentsVariant,null)<->Set obj.Item(aaa) = val
         * CallByName(obj,"Item",VbLet,aaa,val)<->LateIndexSet(obj,new object[]{aaa,val},null)<->Obj.Item(aaa) = val
         */
        public static void LateIndexSet(Variant variant, VBAObjectManager objMng, Variant[] arguments, string[] argumentNames, bool needRefCounter) {
            // ByRef is resolved before the type checks, as in LateIndexLet.
            variant.ChangeByRefValue();
            if (variant.IsArrayType()) {
                VariantArray array = variant.GetArray();
                int[] intCoercedIndex = ArrayUtil.ToLongArray(arguments, arguments.Length - 1);
                // The last argument is the element and the rest are indices. needRefCounter is
                // passed to the array so it can manage the references for the new and old
                // elements.
                array.SetCoercedElement(intCoercedIndex, arguments[arguments.Length - 1], needRefCounter);
            } else if (variant.IsObjectType()) {
                if (1 == arguments.Length) {
                    // A Set with only a value and no index cannot target an object: error 438 if
                    // the value is an object, and ObjectRequired otherwise.
                    if (arguments[0].IsObjectType()) {
                        throw VBARuntime.Runtime.VBARuntimeException.CreateException(438);
                    } else {
                        throw VBARuntime.Runtime.VBARuntimeException.CreateException(VBARuntime.Runtime.VBARtError.ObjectRequired);
                    }
                }
                // COMじゃないとエラー
                object[] tempArgs = ArrayUtil.ToObjects(arguments);
                for (int i = 0; i < tempArgs.Length; i++) {
                    tempArgs[i] = VBAInteropUtil.GetComObject(tempArgs[i]);
                }
                // To keep reference counts balanced, the element currently at the indices is read
                // before it is overwritten; the new value is AddRef'd and the old one is released.
                if (needRefCounter && 0 != arguments.Length) {
                    Variant[] tempArguments = new Variant[arguments.Length - 1];
                    string[] tempArgumentNames;
                    for (int i = 0; i < tempArguments.Length; i++) {
                        tempArguments[i] = arguments[i];
                    }
                    if (argumentNames == null || 0 == argumentNames.Length) {
                        tempArgumentNames = null;
                    } else {
                        // The name of the assigned value is dropped so that only the index names
                        // remain, matching tempArguments.
                        tempArgumentNames = new string[argumentNames.Length - 1];
                        for (int i = 0; i < tempArgumentNames.Length; i++) {
                            tempArgumentNames[i] = argumentNames[i];
                        }
                    }
                    // The read passes objMng and no ByRef request. Its result is only used for
                    // ReleaseRef.
                    Variant beforeVal = LateIndexGet(variant, objMng, tempArguments, tempArgumentNames, false);
                    // 代入時は参照カウンダを上げる
                    VBAObjectManager.AddRef(arguments[arguments.Length - 1]);
                    // 上書き前の値はDecRef
                    VBAObjectManager.ReleaseRef(beforeVal);
                }
                // The actual assignment goes through NewLateBinding on the unwrapped COM target,
                // using all arguments including the value.
                Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateIndexSet(VBAInteropUtil.GetComObject(variant.GetObject()), tempArgs, argumentNames);
            } else {
                if (1 == arguments.Length) {
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(VBARuntime.Runtime.VBARtError.SubscriptOutOfRange);
                } else {
                    throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);
                }
            }
        }

        /**
         * Variantで呼んでいるかもです(保証できない)
         */
        public static Variant LateIndexGetOrLateGet(Variant variant, VBAObjectManager objMng, Variant[] arguments, bool[] copyBack) {
            // Non-array objects go through the early-get function with member index 0 and
            // copyBack. Everything else becomes an indexed read without names.
            if (!variant.IsArrayType() && variant.IsObjectType()) {
                return VBAInteropUtil.EarlyGetFunction.Invoke(variant, objMng, 0, arguments, null, copyBack);
            }
            return LateIndexGet(variant, objMng, arguments, null, false);
        }
        /**
         * LateIndexGetやLateIndexGetByRefなどで呼んでいるかもです(保証できない)
         */
        public static Variant LateIndexGet(Variant variant, VBAObjectManager objMng, Variant[] arguments, string[] argumentNames, bool forByRefParameter) {
            // Resolves ByRef before type checks; forByRefParameter is only forwarded to the array
            // element lookup.
            variant.ChangeByRefValue();
            if (variant.IsArrayType()) {
                VariantArray array = variant.GetArray();
                // Unlike the Let/Set helpers, every argument is an index here; for example, {1, 2}
                // reads element (1, 2).
                int[] intCoercedIndex = ArrayUtil.ToLongArray(arguments, arguments.Length);
                return array.GetElement(intCoercedIndex, forByRefParameter);
            } else if (variant.IsObjectType()) {
                if (0 == arguments.Length) {
                    int comError;
                    // With no arguments, the object's default member value is fetched; any nonzero
                    // COM error code is raised through Ensure. The temporary is registered with
                    // objMng when one is supplied.
                    using (TemporaryVariant temp = VBAInteropUtil.GetDefaultMemberOfComObject(out comError, variant)) {
                        VBARuntime.Runtime.VBARuntimeException.Ensure(0 == comError, comError);
                        if (objMng != null) {
                            objMng.Add(temp);
                        }
                        return temp.GetVariant();
                    }
                } else {
                    // COMじゃないとエラー
                    object comObj = VBAInteropUtil.GetComObject (variant.GetObject ());
                    object[] tempArgs = ArrayUtil.ToObjects (arguments);
                    for (int i = 0; i < tempArgs.Length; i++) {
                        tempArgs [i] = VBAInteropUtil.GetComObject (tempArgs [i]);
                    }
                    // The COM result is passed through objMng.AddOfObject when a manager exists.
                    // The object that call returns replaces the raw result.
                    object obj = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateIndexGet (comObj, tempArgs, argumentNames);
                    if (objMng != null) {
                        obj = objMng.AddOfObject(obj);
                    }
                    // A null result from the COM indexed get leads to a retry through the default
                    // member. The retry result is returned only when it is not Empty. In every other
                    // case, including when the retry throws, the null from the first call is
                    // returned.
                    if (obj == null) {
                        //  Getで失敗したら、LateGetをリトライ
                        try {
							Variant retVal = VBAInteropUtil.LateGetFunction.Invoke(variant, objMng, DefaultMemberName, arguments, argumentNames, null);
							if (!retVal.IsEmptyType ()) {
								return retVal;
							}
                        } catch {
                            // ステートを維持
                        }
                    }
                    // Converts whatever object the indexed get produced, including null, into a
                    // Variant.
                    return Variant.FromObject(obj);
                }
            } else {
                // Indexing a value that is neither an array nor an object raises error 13.
                throw VBARuntime.Runtime.VBARuntimeException.CreateException(13);
            }
        }
    }
}
