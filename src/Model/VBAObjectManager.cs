/*
 * Tracks reference-counted values that live only for one procedure call and releases them when the
 * call ends. Temporaries are registered through Add, AddOfObject or the AddProcedureReturn
 * helpers, which either take a count now or adopt one already taken, and Clear releases each list
 * entry once. Before a call, AddProcedureParam may swap a ByRef object, array or
 * fixed-length-string argument for a temporary, recording the original and the temporary side by
 * side. After the call, ReflectProcedureParams writes the temporaries back and
 * ClearProcedureParams releases them. The static AddRef and ReleaseRef helpers unwrap ByRef
 * variants and dispatch on the runtime type of the value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Permissions;
using VBARuntime.Util;

namespace VBARuntime.Model
{
    /// <summary>
    /// WrapperClassからダイナミック・コールらコールされるためのテンポラリ・オブジェクトを管理するクラス
    /// 
    /// プロシージャを実行する前に VBAObjectManager インスタンスを生成する。
    /// このクラスでは、次のような操作を行う。
    /// * テンポラリ・オブジェクトの参照カウントをインクリメントして、その参照リストに登録
    /// * プロシージャの実行が終われば、それらの参照カウントをデクリメントし、
    ///   リストをクリアする
    /// 
    /// </summary>
    public class VBAObjectManager
    {
        /// <summary>
        /// クリアが必要か否か。リストへの登録が行われた時点で true となる.
        /// </summary>
        private bool needClear;
        /// <summary>
        /// テンポラリ・オブジェクトのリスト.
        /// </summary>
        private List<IVBAComObject> objectList;
        /// <summary>
        /// UDT配列のリスト.
        /// </summary>
        private List<UDTArray> udtArrayList;
        /// <summary>
        /// Variant配列のリスト.
        /// </summary>
        private List<VariantArray> variantArrayList;
        /// <summary>
        /// UDTのリリース情報のリスト.
        /// </summary>
        private List<UDTReleaseInfo> udtList;
        /// <summary>
        /// 参照カウントを管理するために、このインスタンスを所有しているモジュール.
        /// </summary>
        private RuntimeModuleBase ownerModule;

        /// <summary>
        /// プロシージャ実行が終わった時い、残った参照カウントを後始末が必要である場合、つまり、trueの場合はクリアすることを要求する。
        /// </summary>
        private bool needParamClear = false;
        /// <summary>
        /// パラメータのうち、ByRefのオブジェクトもしくは配列を格納するリスト.
        /// このリストの要素は、プロシージャ呼び出し後、対応する before リストの要素に反映される.
        /// </summary>
        private List<Variant> procAfterParams = null;
        /// <summary>
        /// パラメータのうち、ByVal のオブジェクトを格納するリスト.
        /// 参照カウントをデクリメントするためのリストで、プロシージャ呼び出し後、参照カウントがデクリメントされる.
        /// </summary>
        private List<Variant> procByValObjectParams = null;
        /// <summary>
        /// パラメータのうち、ByRefのオブジェクトもしくは配列を格納するリスト.
        /// プロシージャ呼び出し後、この値の対応先の変数に after リストの要素の値が反映される.
        /// </summary>
        private List<Variant> procBeforeParams = null;
        /// <summary>
        /// パラメータのうち、ByRefの固定長文列の対応先の変数の固定長を格納するリスト.
        /// ただし、この値が正の値の場合のみ.
        /// </summary>
        private List<int> procBeforeFixedLengths = null;

        /// <summary>
        /// テンポラリ・オブジェクトのリストへの参照
        /// </summary>
        private List<IVBAComObject> ReleaseObjectList
        {
            // Getting any of these lists marks the manager as needing a full Clear; the list
            // itself is created only on first use, so a manager that never registers anything
            // allocates none.
            get
            {
                this.needClear = true;
                if (null == this.objectList)
                {
                    this.objectList = new List<IVBAComObject>();
                }
                return this.objectList;
            }
        }
        /// <summary>
        /// Variant配列のリストへの参照
        /// </summary>
        private List<VariantArray> ReleaseVariantArrayList
        {
            // Uses the same lazy creation and dirty marking as ReleaseObjectList.
            get
            {
                this.needClear = true;
                if (null == this.variantArrayList)
                {
                    this.variantArrayList = new List<VariantArray>();
                }
                return this.variantArrayList;
            }
        }
        /// <summary>
        /// UDT配列のリストへの参照
        /// </summary>
        private List<UDTArray> ReleaseUDTArrayList
        {
            // Uses the same pattern for UDT arrays.
            get
            {
                this.needClear = true;
                if (null == this.udtArrayList)
                {
                    this.udtArrayList = new List<UDTArray>();
                }
                return this.udtArrayList;
            }
        }

        /// <summary>
        /// UDTのリリース情報のリストへの参照
        /// </summary>
        private List<UDTReleaseInfo> ReleaseUDTList
        {
            // Uses the same pattern; within this class, only AddProcedureReturnOfUDT adds to this
            // list.
            get
            {
                this.needClear = true;
                if (null == this.udtList)
                {
                    this.udtList = new List<UDTReleaseInfo>();
                }
                return this.udtList;
            }
        }

        #region プロシージャの引数や戻り値の参照カウントを操作するスタティック・メソッド
        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをインクリメントする
        /// </summary>
        /// <param name="v">引数</param>
        public static void AddRef(Variant v)
        {
            // ByRef なら、参照先の Variant の参照できる
            if (v.IsByRefType())
            {
                // A ByRef variant is followed to its target, recursively, so the count is taken on
                // the referenced value rather than on the reference.
                VBAObjectManager.AddRef(v.ByRefValue());
                return;
            }

            // The object value takes priority; the array is used only when there is no object, and
            // a plain value leaves obj null, which AddRefOfObject ignores.
            object obj = v.IsObjectType() ? v.GetObject() : null;
            if ((null == obj) && v.IsArrayType())
            {
                obj = v.GetArray();
            }
            VBAObjectManager.AddRefOfObject(obj);
        }

        /// <summary>
        /// オブジェクトの参照カウントをインクリメントする
        /// </summary>
        /// <param name="obj">オブジェクト</param>
        public static void AddRefOfObject(object obj)
        {
            // Dispatches on the runtime type; null and any type not listed below are ignored
            // without error.
            if (obj == null)
            {
                return;
            }
            else if (obj is IVBAComObject)
            {
                ((IVBAComObject)obj).Add();
                return;
            }
            else if (obj is UDTArray)
            {
                UDTArray.AddRef((UDTArray)obj);
                return;
            }
            else if (obj is VariantArray)
            {
                VariantArray.AddRef((VariantArray)obj);
                return;
            }
            else if (obj is Variant)
            {
                // A Variant stored as an object goes back through AddRef, so nested ByRef and
                // array cases are handled the same way.
                VBAObjectManager.AddRef((Variant)obj);
                return;
            }
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをデクリメントする
        /// </summary>
        /// <param name="v">引数</param>
        public static void ReleaseRef(Variant v)
        {
            // ByRef なら、参照先の Variant の参照できる
            if (v.IsByRefType())
            {
                // Mirrors AddRef, with the same unwrapping and dispatch but decrementing instead.
                VBAObjectManager.ReleaseRef(v.ByRefValue());
                return;
            }

            object obj = v.IsObjectType() ? v.GetObject() : null;
            if ((null == obj) && v.IsArrayType())
            {
                obj = v.GetArray();
            }
            VBAObjectManager.ReleaseRefOfObject(obj);
        }

        /// <summary>
        /// オブジェクトの参照カウントをデクリメントする
        /// </summary>
        /// <param name="obj">オブジェクト</param>
        public static void ReleaseRefOfObject(object obj)
        {
            // Uses the same type dispatch as AddRefOfObject; null and unknown types are ignored.
            if (obj == null)
            {
                return;
            }
            else if (obj is IVBAComObject)
            {
                ((IVBAComObject)obj).Release();
                return;
            }
            else if (obj is UDTArray)
            {
                UDTArray.ReleaseRef((UDTArray)obj);
                return;
            }
            else if (obj is VariantArray)
            {
                VariantArray.ReleaseRef((VariantArray)obj);
                return;
            }
            else if (obj is Variant)
            {
                VBAObjectManager.ReleaseRef((Variant)obj);
                return;
            }
        }

        /// <summary>
        /// プロシージャの戻り値をobjMngに追加し、追加した値を返す.
        /// </summary>
        /// <param name="var">プロシージャの戻り値</param>
        /// <param name="objMng">プロシージャの引数や戻り値の参照カウントを操作するための管理クラスのインスタンス</param>
        /// <returns>追加したプロシージャの戻り値</returns>
        public static Variant AddProcedureReturn(Variant var, VBAObjectManager objMng)
        {
            // With no manager, the value passes through untouched and nothing here will release
            // it.
            if (null != objMng)
            {
                // プロシージャの戻り値であるので、参照カウントはインクリメント済みである
                objMng.AddVariantInner(var, false);
            }
            return var;
        }

        /// <summary>
        /// プロシージャの戻り値をobjMngに追加し、追加した値を返す.
        /// </summary>
        /// <param name="obj">プロシージャの戻り値</param>
        /// <param name="objMng">プロシージャの引数や戻り値の参照カウントを操作するための管理クラスのインスタンス</param>
        /// <returns>追加したプロシージャの戻り値</returns>
        public static object AddProcedureReturnOfObject(object obj, VBAObjectManager objMng)
        {
            // With no manager nothing is recorded; in either case the same object is returned, so
            // the caller keeps using it.
            if (null != objMng)
            {
                // プロシージャの戻り値であるので、参照カウントはインクリメント済みである
                objMng.AddObjectInner(obj, false);
            }
            return obj;
        }

        /// <summary>
        /// プロシージャの戻り値である構造体をobjMngに追加する.
        /// </summary>
        /// <param name="udtObject">プロシージャの戻り値</param>
        /// <param name="releaseMethod">構造体の参照カウントをデクリメントするメソッドハンドル。</param>
        /// <param name="objMng">プロシージャの引数や戻り値の参照カウントを操作するための管理クラスのインスタンス</param>
        public static void AddProcedureReturnOfUDT(object udtObject, System.RuntimeMethodHandle releaseMethod, VBAObjectManager objMng)
        {
            if (null != objMng)
            {
                UDTReleaseInfo info;
                // The handle is resolved to a MethodBase now, so Clear can later call it through
                // reflection as a static method with the UDT as its only argument.
                info.releaseMethod = System.Reflection.MethodBase.GetMethodFromHandle(releaseMethod);
                info.releaseObject = udtObject;
                // プロシージャの戻り値であるので、参照カウントはインクリメント済みである
                objMng.ReleaseUDTList.Add(info);
            }
        }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// デフォルト・コンストラクタ.
        /// </summary>
        public VBAObjectManager()
        {
        }
        #endregion

        #region ダイナミック・コールを使用したプロシージャ呼び出しのエミュレートのための再定義オブジェクトメソッド

        /// <summary>
        /// このインスタンスを所有するモジュールを設定します。
        /// </summary>
        /// <param name="rmb">このインスタンスを所有するモジュール</param>
        public void SetOwnerModule(RuntimeModuleBase rmb)
        {
            // The owner module is the route to the project and environment used by the
            // executing-procedure methods at the end of this class.
            this.ownerModule = rmb;
        }

        /// <summary>
        /// このインスタンスが所有されているモジュールへの参照を返します。
        /// </summary>
        /// <returns>所有しているモジュール</returns>
        public RuntimeModuleBase GetOwnerModule()
        {
            return this.ownerModule;
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="var">引数</param>
        public void Add(TemporaryVariant var)
        {
            // Registers the COM wrapper held by the temporary; a null wrapper is ignored by
            // Add(IVBAComObject).
            this.Add(var.GetComObject());
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="var">引数</param>
        public void Add(Variant var)
        {
            // needAdd is true, so the count is taken now and given back by Clear, unlike the
            // procedure-return helpers, which adopt a count already taken.
            this.AddVariantInner(var, true);
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="obj">引数</param>
        public object AddOfObject(object obj)
        {
            // The value is first wrapped by the interop helper, and the wrapper is what gets
            // counted and listed, so callers must use the returned object rather than the one
            // passed in.
            object newObj = VBAInteropUtil.CreateVBAComObjectFromObjectFunction(obj);
            AddObjectInner(newObj, true);
            return newObj;
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="comObj">引数</param>
        public void Add(IVBAComObject comObj)
        {
            if (null != comObj)
            {
                // Increment and listing go together, so each Add is matched by one Release in
                // Clear; adding the same object twice yields two increments and two releases.
                comObj.Add();
                this.ReleaseObjectList.Add(comObj);
            }
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="var">引数</param>
        private void AddVariantInner(Variant var, bool needAdd)
        {
            // ByRef variants are unwrapped first; the array check comes before GetObject, and a
            // value with neither gives a null that AddObjectInner ignores.
            if (var.IsByRefType())
            {
                AddVariantInner(var.ByRefValue(), needAdd);
            }
            else if (var.IsArrayType())
            {
                this.AddObjectInner(var.GetArray(), needAdd);
            }
            else
            {
                this.AddObjectInner(var.GetObject(), needAdd);
            }
        }

        /// <summary>
        /// 引数で指定されたオブジェクトの参照カウントをメモリ管理クラスに登録する。
        /// プロシージャの実行が終了した時点で、自動的にメモリ管理クラスは、登録したオブジェクトの参照カウントを
        /// デクリメントする。
        /// </summary>
        /// <param name="obj">引数</param>
        private void AddObjectInner(object obj, bool needAdd)
        {
            if (null == obj)
            {
                return;
            }
            else if (obj is Variant)
            {
                // A Variant held as an object is routed back through AddVariantInner.
                this.AddVariantInner((Variant)obj, needAdd);
            }
            else if (obj is IVBAComObject)
            {
                IVBAComObject comObj = (IVBAComObject)obj;
                // When needAdd is false, the caller is handing over a count it already holds; the
                // entry is still listed so that Clear releases it.
                if (needAdd)
                {
                    comObj.Add();
                }
                this.ReleaseObjectList.Add(comObj);
            }
            else if (obj is VariantArray)
            {
                // The result of CloneArray, not the array passed in, is counted and listed, and
                // Clear later releases that same instance.
                VariantArray array = ((VariantArray)obj).CloneArray();
                if (needAdd)
                {
                    VariantArray.AddRef(array);
                }
                this.ReleaseVariantArrayList.Add(array);
            }
            else if (obj is UDTArray)
            {
                // UDT arrays are handled the same way as Variant arrays.
                UDTArray array = ((UDTArray)obj).CloneArray();
                if (needAdd)
                {
                    UDTArray.AddRef(array);
                }
                this.ReleaseUDTArrayList.Add(array);
            }
            // Objects of any other type fall through without being tracked.
            return;
        }

        /// <summary>
        /// 管理クラスのなかで、リストに登録されているすべての参照カウントをデクリメントする。
        /// </summary>
        public void Clear()
        {
            // This is the fast path when nothing was registered through the lists: only parameter
            // temporaries, if any, are released.
            if (!this.needClear)
            {
                // 引数だけクリアする
                if (needParamClear)
                    ClearProcedureParams();
                return;
            }

            if (null != this.objectList)
            {
                foreach (IVBAComObject obj in this.objectList)
                {
                    // One Release per entry balances the increment or adopted count recorded with
                    // it.
                    obj.Release();
                }
                // The lists are emptied but kept, so the manager can be reused for another call.
                this.objectList.Clear();
            }
            if (null != this.variantArrayList)
            {
                foreach (VariantArray array in this.variantArrayList)
                {
                    VariantArray.ReleaseRef(array);
                }
                this.variantArrayList.Clear();
            }
            if (null != this.udtArrayList)
            {
                foreach (UDTArray array in this.udtArrayList)
                {
                    UDTArray.ReleaseRef(array);
                }
                this.udtArrayList.Clear();
            }
            if (null != this.udtList)
            {
                foreach (UDTReleaseInfo info in this.udtList)
                {
                    if (null != info.releaseObject)
                    {
                        // This is a static invoke: the resolved method receives the UDT instance
                        // as its single argument, and null instances are skipped.
                        info.releaseMethod.Invoke(null, new object[] { info.releaseObject });
                    }
                }
                this.udtList.Clear();
            }

            // Parameter temporaries are released on the full path as well, so Clear alone is
            // enough at the end of a call when nothing needs writing back.
            ClearProcedureParams();

            // The flag is reset last, after every list has been walked.
            needClear = false;
        }
        #endregion 再定義オブジェクトメソッド

        #region プロシージャの引数や戻り値の参照カウントを操作するメソッド
        /// <summary>
        /// プロシージャの引数を objMng に追加し、追加した値を返す. ByRef を ByVal に置き換える処理も行う.
        /// </summary>
        /// <param name="param">プロシージャの引数</param>
        /// <returns>変換された引数。</returns>
        public static Variant AddProcedureParam(Variant param, bool isVariantType, int paramObjectType, int fixedLength, VBAObjectManager objMng)
        {
            // プロシージャ実行後にクリアするリストがなにも登録されていないので、特になにもする必要がない.
            if (null == objMng)
            {
                // With no manager, nothing is swapped or recorded and the argument is passed as
                // given.
                return param;
            }

            // 引数で与えられた型が ByVal である場合
            if (!param.IsByRefType())
            {
                // それが Object であればプロシージャ実行後にクリアする support variable を登録する.
                // ByVal の場合であるが、プロシージャ内のアクションで値代入された時点で、意味が ByRef になるため、ByRef として登録しておく.
                if (param.IsObjectType())
                {
                    // Variant.ByRef に変換する
                    param = param.ChangeByRefType();
                    // 参照カウントをインクリメント
                    VBAObjectManager.AddRef(param);
                    // The ByRef form is counted and listed in procByValObjectParams, and
                    // ClearProcedureParams later releases it once.
                    objMng.needParamClear = true;
                    if (null == objMng.procByValObjectParams)
                    {
                        objMng.procByValObjectParams = new List<Variant>(8);
                    }
                    // プロシージャ実行後、参照カウントをデクリメントするリストに登録する
                    objMng.procByValObjectParams.Add(param);

                    // 引数の型情報が Variant の場合、プロシージャ実行中は、ByRef で高速にアクセスするために、
                    // ByRef として擬装するが、値の型情報が無くなってしまい、引数情報にオブジェクトのみが格納され、値は ByRef になる。
                    // つまり、*Variant. となり、値が代入された場合（つまり、*Variant.Set）にオブジェクトの型情報が変わるという動作になる。
                    if (isVariantType)
                    {
                        // hack: 特別な処理
                        Variant byRefValue = param.ByRefValue();
                        // For a Variant parameter, the target's object type is reset to 0 and the
                        // value is wrapped in a new Variant, which the procedure receives; the
                        // listed entry remains the ByRef param built earlier.
                        byRefValue.SetObjectType(0);
                        // Variant と Variant.ByRef からなる Variant を作る
                        param = Variant.CreateVariantEmpty();
                        param.SetValue(byRefValue);
                        param.ChangeByRefType();
                    }
                }
                // Non-object ByVal arguments are returned unchanged.
                return param;
            }

            // 引数の型情報が Variant とオブジェクトの場合。または固定長文字列型情報が未確定の場合（そもそも、無いかもしれないので、ここでのケアは負担にならない）
            if ((isVariantType) || param.IsObjectType() || param.IsArrayType())
            {
                // The argument is swapped only when HasObjectType(true) holds; otherwise it falls
                // through to the fixed-length check below.
                if (param.HasObjectType(true))
                {
                    // 古い引数は value にリストアップし、新しい引数インスタンスを作る
                    Variant value = param.ByRefValue();
                    // The referenced value itself becomes the content of the new temporary.
                    value.ChangeByRefType();

                    Variant newVar;
                    // ByRef ユーザ定義Variant の場合, これが true になるが、別カテゴリの ByRef であるので new_var を作り直す
                    // hack: 本来は値を直接取得しなければならない
                    if (isVariantType)
                    {
                        // Variant を ByValue なオブジェクトに置き換えてから
                        value.SetObjectType(0);
                        // For Variant parameters, the object type is cleared on the value and the
                        // declared type on its array, if any; ReflectProcedureParams restores the
                        // array's declared type on the caller's variable afterwards.
                        if (value.IsArrayType())
                        {
                            VariantArray array = value.GetArray();
                            if (null != array)
                            {
                                array.DeclaredObjectType = 0;
                            }
                        }
                        // 新しい Variant を作り、その参照 Variant を作る
                        newVar = Variant.CreateVariantEmpty();
                        newVar.SetValue(value);
                        newVar.ChangeByRefType();
                    }
                    else
                    {
                        // For typed object parameters, a temporary of the declared type is built,
                        // and the GUID strings of the declared type and of the argument's own type
                        // are compared without regard to case.
                        newVar = Variant.CreateObject(null, paramObjectType);
                        string typeGuid1 = VBAInteropUtil.GetGUIDStringFunction(paramObjectType);
                        // When both GUID strings are non-null, the first is non-empty and they
                        // match, the original ByRef argument is passed through, and nothing is
                        // counted or recorded for it.
                        string typeGuid2 = VBAInteropUtil.GetGUIDStringFunction(param.GetObjectType());
                        newVar.SetValue(value);
                        // 引数で与えられた変数の型と、変換先の ByRef 型のGUIDが一致している場合
                        if ((null != typeGuid1) && (null != typeGuid2) && (typeGuid1.Length > 0) && (typeGuid1.Equals(typeGuid2, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            // 一致している場合、そのまま ByRef を返すだけ
                            return param;
                        }
                        // This is reached only when the types differ.
                        newVar.ChangeByRefType();
                    }

                    // 古い引数が捨てられてしまうので参照カウントを上げる
                    VBAObjectManager.AddRef(value);

                    // プロシージャ実行中には新しい引数を提供する
                    objMng.needParamClear = true;
                    // 比較用として以前の引数を格納
                    if (null == objMng.procBeforeParams)
                    {
                        objMng.procBeforeParams = new List<Variant>(8);
                    }
                    // The original goes into procBeforeParams, -1 into procBeforeFixedLengths and
                    // the temporary into procAfterParams, one entry each, so index i in all three
                    // lists describes the same argument; ReflectProcedureParams relies on this.
                    objMng.procBeforeParams.Add(param);
                    if (null == objMng.procBeforeFixedLengths)
                    {
                        objMng.procBeforeFixedLengths = new List<int>(8);
                    }
                    // プロシージャ実行後に引数を書き戻すためにリストアップ
                    objMng.procBeforeFixedLengths.Add(-1);
                    // プロシージャ実行後に引数を書き戻すためにリストアップ
                    if (null == objMng.procAfterParams)
                    {
                        objMng.procAfterParams = new List<Variant>(8);
                    }
                    objMng.procAfterParams.Add(newVar);
                    // The procedure runs against the temporary, and the caller's variable is
                    // updated only by ReflectProcedureParams.
                    return newVar;
                }
            }
            // Fixed-length strings, including a length of 0, also get a temporary, with the length
            // stored so it can be applied on write-back; a negative fixedLength means the argument
            // is not fixed-length.
            if (0 <= fixedLength)
            {
                objMng.needParamClear = true;
                // Here the temporary is the dereferenced value itself; no new Variant is built and
                // no count is taken.
                Variant value = param.ByRefValue();
                value.ChangeByRefType();
                if (null == objMng.procBeforeParams)
                {
                    objMng.procBeforeParams = new List<Variant>(8);
                }
                objMng.procBeforeParams.Add(param);
                if (null == objMng.procBeforeFixedLengths)
                {
                    objMng.procBeforeFixedLengths = new List<int>(8);
                }
                // 固定長文字列の場合
                objMng.procBeforeFixedLengths.Add(fixedLength);
                if (null == objMng.procAfterParams)
                {
                    objMng.procAfterParams = new List<Variant>(8);
                }
                // プロシージャ実行後に引数を書き戻すためにリストアップ
                objMng.procAfterParams.Add(value);
                return value;
            }
            // All other arguments are passed through unchanged.
            return param;
        }

        /// <summary>
        /// 実行に使用した仮変数から実変数にデータを反映させます。
        /// Object型にはデータをそのまま代入します。
        /// </summary>
        public void ReflectProcedureParams()
        {
            // プロシージャ実行後にクリアするリストがなにも登録されていないので、特になにもする必要がない.
            if (!needParamClear)
            {
                // Nothing was swapped, so there is nothing to write back.
                return;
            }

            if ((null == procBeforeParams) || (null == procAfterParams))
            {
                // Without both lists there is no pairing to write back, so only the release step
                // runs.
                ClearProcedureParams();
                return;
            }

            // 実行に使用した仮変数から実変数にデータを反映させる
            int size = procBeforeParams.Count;
            if (0 == size)
            {
                ClearProcedureParams();
                return;
            }

            Variant paramBefore;
            Variant paramAfter;
            int fixedLength = -1;
            // Walks by index, relying on the alignment that AddProcedureParam keeps between the
            // before, length and after lists.
            for (int i = 0; i < size; i++)
            {
                paramBefore = procBeforeParams[i];
                // Only entries that are still ByRef are written back; the others are skipped and
                // only released.
                if (paramBefore.IsByRefType())
                {
                    fixedLength = procBeforeFixedLengths[i];
                    if (0 <= fixedLength)
                    {
                        // 固定長文字列の場合
                        paramAfter = procAfterParams[i];
                        // The temporary is adjusted to the stored length, for instance 5, before
                        // it is assigned to the caller's variable.
                        Variant.AdjustFixedLengthString(paramAfter, fixedLength);
                        paramBefore.SetValue(paramAfter);
                    }
                    else if (paramBefore.IsObjectType())
                    {
                        // Object型にはすべてのデータをそのまま代入します
                        paramBefore.SetValueWithRefCounter(procAfterParams[i]);
                    }
                    else if (paramBefore.IsArrayType())
                    {
                        // Assigning the temporary replaces the array, so its DeclaredObjectType,
                        // which is cleared to 0 for Variant parameters, is saved first and then
                        // put back on the array the variable holds afterwards.
                        VariantArray before = paramBefore.GetArray();
                        if (null != before)
                        {
                            // もし元ならば、型を元に戻す
                            int orgDObjectType = before.DeclaredObjectType;
                            paramBefore.SetValueWithRefCounter(procAfterParams[i]);
                            before = paramBefore.GetArray();
                            if (null != before)
                            {
                                before.DeclaredObjectType = orgDObjectType;
                            }
                        }
                        else
                        {
                            paramBefore.SetValueWithRefCounter(procAfterParams[i]);
                        }
                    }
                }
            }
            // The release comes after the write-back, so the temporaries stay alive while their
            // values are copied.
            ClearProcedureParams();
        }

        /// <summary>
        /// メモリ管理クラスが保持している ByRef から ByVal に置き換えのために作成した仮の Variant の参照カウントをデクリメントし、リストをクリアします。<br/>
        /// ReflectProcedureParams() でリフレクトする前のクリア、もしくは ReflectProcedureParams() でリフレクトした後のクリアを行います。
        /// </summary>
        public void ClearProcedureParams()
        {
            // プロシージャ実行後にクリアするリストがなにも登録されていないので、特になにもする必要がない.
            if (!needParamClear)
            {
                // The flag check makes a second call, such as Clear after ReflectProcedureParams,
                // a no-op for parameters.
                return;
            }

            // プロシージャ実行前に引数を置き換えた仮引数リストのので、使用済の仮変数の参照カウントをデクリメントする
            if ((null != procAfterParams)
                && (null != procBeforeParams) && (0 < procBeforeParams.Count))
            {
                // The before and length lists hold only the caller's variables and stored lengths,
                // which are not released here.
                procBeforeParams.Clear();
                procBeforeFixedLengths.Clear();

                foreach (Variant proc in procAfterParams)
                {
                    if (proc.IsByRefType())
                    {
                        // Only temporaries that are ByRef are released; any others are dropped
                        // from the list without a release.
                        VBAObjectManager.ReleaseRef(proc);
                    }
                }
                procAfterParams.Clear();
            }

            if (null != procByValObjectParams)
            {
                // この引数リストに含まれているのは ByRef だけなので、この要素は必ず ByRefType.
                foreach (Variant proc in procByValObjectParams)
                {
                    if (proc.IsByRefType())
                    {
                        // Each ByVal object argument counted by AddProcedureParam is released here
                        // once.
                        VBAObjectManager.ReleaseRef(proc);
                    }
                }
                procByValObjectParams.Clear();
            }
            // The flag is reset so the next call starts with no pending parameters.
            needParamClear = false;
        }
        #endregion プロシージャの引数や戻り値の参照カウントを操作するメソッド

        /// <summary>
        /// 構造体の参照カウントをデクリメントするメソッドを作成し、参照を保持する構造体です。
        /// </summary>
        private struct UDTReleaseInfo
        {
            /// <summary>構造体の参照カウントをデクリメントするメソッドへの参照を保持します。</summary>
            public MethodBase releaseMethod;
            /// <summary>構造体インスタンスへの参照を保持します。</summary>
            public object releaseObject;
        }

        #region ExcecutingInfoのスタック管理
        /// <summary>
        /// このインスタンスを保持する最上位の実行環境への参照を取得します。
        /// </summary>
        /// <returns>実行環境への参照</returns>
        private RuntimeVBAEnvironment GetEnvironment()
        {
            // Returns null when there is no owner module or the owner has no project; the three
            // methods below then do nothing.
            RuntimeModuleBase rmb = GetOwnerModule();
            if ((null == rmb) || (null == rmb.GetProject()))
            {
                return null;
            }
            return rmb.GetEnvironment();
        }

        /// <summary>
        /// 実行中のプロシージャの情報を追加します。
        /// </summary>
        /// <param name="procedureInfo">プロシージャの情報を表す文字列</param>
        public void AddExecutingProcedureInfo(string procedureInfo)
        {
            RuntimeVBAEnvironment env = GetEnvironment();
            if (null != env)
            {
                // Forwards to the environment's executing-procedure stack; without an environment,
                // the information is dropped silently.
                env.AddExecutingProcedureInfo(procedureInfo);
            }
        }

        /// <summary>
        /// 実行中のプロシージャの情報を取り除きます。
        /// </summary>
        public void PopExecutingProcedureInfo()
        {
            RuntimeVBAEnvironment env = GetEnvironment();
            if (null != env)
            {
                // Forwards the removal in the same way.
                env.PopExecutingProcedureInfo();
            }
        }

        /// <summary>
        /// 実行中のプロシージャの情報をクリアします。
        /// </summary>
        public void ClearExecutingProcedureInfos()
        {
            RuntimeVBAEnvironment env = GetEnvironment();
            if (null != env)
            {
                // Forwards the clearing in the same way.
                env.ClearExecutingProcedureInfos();
            }
        }
        #endregion ExcecutingInfoのスタック管理
    }
}
