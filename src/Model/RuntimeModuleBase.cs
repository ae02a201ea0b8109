/*
 * Runs VBA module instances (default instances, class instances and forms) inside a
 * RuntimeProject: it registers each instance with the project, tracks its Created/Enable/Disposed
 * state and answers late-bound Let, Set, Get, Call and RaiseEvent requests by name. One of the
 * Initialise... methods must run first, because only InitInner sets the project, registers the
 * DispatchWrapper and leads to the Enable state; the late-bound entry points do nothing while the
 * state is anything else. Name lookups try reflected fields, then the project's compiled module
 * methods (property accessors under lowercased VBA$get_/VBA$let_/VBA$set_ names), then the base
 * COM object a form wraps. LateInvoke maps positional and named arguments onto a compiled static
 * method whose first parameter is the module instance. Disposal runs the class terminator, unloads
 * the form and drops references; a class instance whose form is still visible is parked in its
 * default instance's disposeList instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using Interop.JsForms;
using VBARuntime.Util;
using VBARuntime.Runtime;

namespace VBARuntime.Model
{
    /// <summary>
    /// VBAモジュール実装のスーパークラス
    /// </summary>
    public abstract class RuntimeModuleBase : IDisposable
    {
        /// <summary>
        /// thisオブジェクトを表す名前
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static readonly string VB_THIS_OBJECT = "VB$thisObject";

        /// <summary>
        /// デバッガ向け情報取得クラス
        /// </summary>
        private class DebuggerInfo
        {
            /// <summary>
            /// 内部インスタンス
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private RuntimeModuleBase rmb;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="rmb"></param>
            public DebuggerInfo(RuntimeModuleBase rmb)
            {
                // The back-reference is the only state; every property below reads through it when
                // the debugger evaluates it, so nothing shown here is cached or can go stale.
                this.rmb = rmb;
            }

            /// <summary>
            /// The private properties re-expose fields that the outer class marks
            /// DebuggerBrowsable(Never), so they appear only under this one debugger node rather
            /// than cluttering the module's own view.
            /// </summary>
            public State InstanceState
            {
                get
                {
                    return rmb.InstanceState;
                }
            }

            public bool IsDisposed
            {
                get
                {
                    return rmb.IsDisposed;
                }
            }

            public int DisposeDelayID
            {
                get
                {
                    return rmb.DisposeDelayID;
                }
            }

            private RuntimeProject project
            {
                get
                {
                    return rmb.project;
                }
            }

            public string ModuleName
            {
                get
                {
                    return rmb.ModuleName;
                }
            }

            private IVBAComObject baseComObj
            {
                get
                {
                    return rmb.baseComObj;
                }
            }

            public IVBAComObject BaseComObject
            {
                get
                {
                    return rmb.BaseComObject;
                }
            }

            private IComEventHandler eventHandler
            {
                get
                {
                    return rmb.eventHandler;
                }
            }

            public IComEventHandler EventHandler
            {
                get
                {
                    return rmb.EventHandler;
                }
            }

            private Dictionary<string, IComEventHandler> withEvents
            {
                get
                {
                    return rmb.withEvents;
                }
            }

            private List<RaiseEventInfo> raiseEvents
            {
                get
                {
                    return rmb.raiseEvents;
                }
            }

            public bool DefaultInstanceVariable
            {
                get
                {
                    return rmb.DefaultInstanceVariable;
                }
            }

            /// <summary>
            /// IVBAComObjectのコンテナ
            /// </summary>
            private IVBAComObject dispWrapper
            {
                get
                {
                    return rmb.dispWrapper;
                }
            }

            public IVBAComObject DispatchWrapper
            {
                get
                {
                    return rmb.DispatchWrapper;
                }
            }

            private Dictionary<string, ClassImplementsInfo> implementsMap
            {
                get
                {
                    return rmb.implementsMap;
                }
            }

            private HashSet<int> implementsUsedIdSet
            {
                get
                {
                    return rmb.implementsUsedIdSet;
                }
            }

            /// <summary>
            /// Dispose遅延用List
            /// </summary>
            public List<RuntimeModuleBase> disposeList
            {
                get
                {
                    return rmb.disposeList;
                }
            }

            /// <summary>
            /// 利用していないIndex番号を格納するスタック
            /// </summary>
            public Stack<int> disposeListEmptyIndexes
            {
                get
                {
                    return rmb.disposeListEmptyIndexes;
                }
            }
        }

        /// <summary>
        /// デバッガ向けの値取得用プロパティ
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DebuggerInfo debuggerInfo = null;

        /// <summary>
        /// デバッガ向けの値取得用プロパティ
        /// </summary>
        private DebuggerInfo VB_InnerMember
        {
            get
            {
                // Created on first access and then reused, so at most one DebuggerInfo exists per
                // module instance and runtime code that never touches this property never
                // allocates one.
                if (null == debuggerInfo)
                {
                    debuggerInfo = new DebuggerInfo(this);
                }

                return debuggerInfo;
            }
        }

        /// <summary>
        /// The constructor sets Created, the Initialise... methods (through InitInner) move an
        /// instance to Enable, and DisposeInner sets Disposed; LateLet, LateSet, LateGet, LateCall
        /// and RaiseEvent return without acting in any state other than Enable.
        /// </summary>
        public enum State
        {
            Created = 0,  // 未使用・生成直後（実体を参照している利用者がいない状態）
            Enable = 1,  // 利用できる状態
            Disposed = 2, // Disposeされた状態
        }

        /// <summary>
        /// インスタンスの状態を保持する列挙型の値
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public State InstanceState { get; private set; }

        /// <summary>
        /// オブジェクトが破棄済みか取得する
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsDisposed
        {
            get
            {
                return State.Disposed == InstanceState;
            }
        }

        /// <summary>
        /// dispose遅延用ID
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int DisposeDelayID { get; private set; }

        /// <summary>
        /// 現在起動中のプロジェクト
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private RuntimeProject project = null;

        /// <summary>
        /// この値は[VB_Name]で得られる属性定義そのもの
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string ModuleName { get; private set; }

        /// <summary>
        /// フォームの場合は、継承元のIVBAComObjectを保持する。
        /// 
        /// /// VB_BaseComObjectメソッドの置き換え用
        /// </summary>
        public IVBAComObject VB_BaseComObject
        {
            get
            {
                // Returns the same reference as BaseComObject without calling Add, so reading it
                // does not change the wrapped object's count.
                return this.BaseComObject;
            }
        }

        /// <summary>
        /// フォームの場合は、継承元のIVBAComObjectを保持する。
        /// また、モジュールの場合は保持しない。
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public IVBAComObject BaseComObject
        {
            get
            {
                return this.baseComObj;
            }
            set
            {
                // The new value is counted up before the old one is released; assigning the object
                // that is already held therefore never lets its count reach zero in between.
                // Assigning null only releases the old object.
                if (null != value)
                {
                    value.Add();
                }
                if (null != this.baseComObj)
                {
                    this.baseComObj.Release();
                }

                this.baseComObj = value;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IVBAComObject baseComObj = null;

        /// <summary>
        /// 継承元のフォームを取得する
        /// </summary>
        /// <returns>継承元のフォームかnull</returns>
        public UserForm GetUserForm()
        {
            // Goes from the base IVBAComObject to the object it wraps and returns it only when
            // that is a UserForm; modules without a base object, or whose base object is some
            // other COM type, yield null, which the form relays below turn into error 361.
            if (null != this.BaseComObject)
            {
                if (null != this.BaseComObject.GetComObject())
                {
                    if (this.BaseComObject.GetComObject() is UserForm)
                    {
                        return (UserForm)this.BaseComObject.GetComObject();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// フォームのイベント通知ハンドラを取得する
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public IComEventHandler EventHandler
        {
            get
            {
                return this.eventHandler;
            }
            private set
            {
                // A handler being replaced is unadvised and disposed first, so a form never keeps
                // two live event connections; assigning null takes the same path and just leaves
                // the field empty.
                if (null != eventHandler)
                {
                    // フォームのライフサイクル中はAdviseしているので解放時はUnAdviseしておく。
                    this.eventHandler.Unadvise();
                    this.eventHandler.Dispose();
                }
                this.eventHandler = value;
            }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IComEventHandler eventHandler = null;

        /// <summary>
        /// デフォルトインスタンスのコードかどうか取得または設定する
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool DefaultInstanceVariable { get; set; }

        /// <summary>
        /// グローバル公開用のデフォルトインスタンスを取得する
        /// </summary>
        /// <returns>デフォルトインスタンス</returns>
        public RuntimeModuleBase GetDefaultInstanceVariable()
        {
            // Asks the project for the module registered under this instance's name; for a default
            // instance this is normally itself, for a class instance it is the shared default
            // instance that can hold delayed disposals.
            return this.GetProject().GetModule(this.ModuleName);
        }

        /// <summary>
        /// Dictionary型の[WithEvents]用イベント収集用辞書
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<string, IComEventHandler> withEvents = null;

        /// <summary>
        /// [RaiseEvent]参照先の一覧
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<RaiseEventInfo> raiseEvents = null;

        /// <summary>
        /// 内部呼出し向けのIVBAComObjectのオブジェクト
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public IVBAComObject DispatchWrapper
        {
            get
            {
                // The wrapper is built lazily through VBAInteropUtil.CreateIVBAComObjectFunction
                // with this module as its target, and later reads return the same wrapper, so the
                // project, the object manager and callers all share one IVBAComObject per
                // instance.
                if (null == dispWrapper)
                {
                    dispWrapper = VBAInteropUtil.CreateIVBAComObjectFunction.Invoke(this);
                }
                return dispWrapper;
            }
        }

        /// <summary>
        /// IVBAComObjectのコンテナ
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private IVBAComObject dispWrapper = null;

        /// <summary>
        /// Addイベントを通知する
        /// </summary>
        public virtual void AddRef()
        {
            // Before DispatchWrapper has been read at least once there is no wrapper, so AddRef
            // and Release are no-ops at that point.
            if (null != dispWrapper)
            {
                this.dispWrapper.Add();
            }
        }

        /// <summary>
        /// Releaseイベントを通知する
        /// </summary>
        public virtual void Release()
        {
            if (null != dispWrapper)
            {
                this.dispWrapper.Release();
            }
        }

        /// <summary>
        /// インタフェースから仮想実装クラスを返却するためのマップ
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<string, ClassImplementsInfo> implementsMap = null;

        /// <summary>
        /// Implements用の探索済みID集合
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private HashSet<int> implementsUsedIdSet = null;

        /// <summary>
        /// Dispose遅延用List
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public List<RuntimeModuleBase> disposeList = null;

        /// <summary>
        /// 利用していないIndex番号を格納するスタック
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Stack<int> disposeListEmptyIndexes = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RuntimeModuleBase()
        {
            this.DefaultInstanceVariable = false;
            // -1 means the instance is not waiting in any default instance's disposeList; a value
            // of 0 or more is its slot there, and Dispose treats that as already handled.
            this.DisposeDelayID = -1;
            this.InstanceState = State.Created;
            this.ModuleName = "";
        }

        /// <summary>
        /// 初期化する
        /// </summary>
        internal void Initialise()
        {
            // Fields are reset first, then every class instance this module was holding for
            // delayed disposal is disposed without firing its Terminate code; finally a visible
            // base form is hidden and any base form is put into abort mode.
            this.InitialiseFields();
            this.DisposeClassInstances();           

            UserForm form = this.GetUserForm();
            if (null != form)
            {
                if (form.Visible)
                {
                    form.Hide();
                }

            }

            if (null != form)
            {
                form.__SetAbort();
            }
        }

        /// <summary>
        /// フィールドを初期化する
        /// </summary>
        public void InitialiseFields()
        {
            // モジュールインスタンス内各フィールドの初期化
            Type type = this.GetType();
            object[] invokeParam = null;

            // Both helpers are looked up by reflection as public methods on the runtime type
            // taking one parameter of that exact type, and are invoked statically with this
            // instance as the argument; a type that defines neither is left untouched.
            MethodInfo method = type.GetMethod("VB$ReleaseRefFields", new Type[] { type });
            if (null != method)
            {
                // The argument array is built once and shared by both calls. The release step runs
                // before the initialise step, so references held by the fields are let go before
                // the fields get their starting values.
                invokeParam = invokeParam ?? new object[] { this };
                method.Invoke(null, invokeParam);
            }
            method = type.GetMethod("VB$Initialize", new Type[] { type });
            if (null != method)
            {
                invokeParam = invokeParam ?? new object[] { this };
                method.Invoke(null, invokeParam);
            }
        }

        /// <summary>
        /// デフォルトインスタンスのモジュールを初期化する
        /// </summary>
        /// <param name="name">moduleの名前</param>
        /// <param name="project">プロジェクト</param>
        /// <param name="baseComObject">このmoduleがフォームの場合はそのcomオブジェクト</param>
        public void InitialiseForDefaultInstance(string name, RuntimeProject project, IVBAComObject baseComObject)
        {
            // Set before InitInner because InitInner reads it to choose AddModule over
            // AddClassModule and to skip the class initializer; the state becomes Enable only
            // after InitInner returns.
            this.DefaultInstanceVariable = true;
            this.InitInner(name, project, baseComObject, null, false);
            this.InstanceState = State.Enable;
        }

        /// <summary>
        /// フォームのデフォルトインスタンスを初期化する
        /// </summary>
        /// <param name="name">moduleの名前</param>
        /// <param name="project">プロジェクト</param>
        /// <param name="formID">フォームのID</param>
        /// <param name="objMng">Object管理クラスの参照</param>
        /// <returns></returns>
        public IVBAComObject InitialiseFormDefaultInstance(string name, RuntimeProject project, string formID, VBAObjectManager objMng)
        {
            this.DefaultInstanceVariable = true;
            // Reading DispatchWrapper creates the wrapper here, so it can be handed to objMng
            // before InitInner registers the same wrapper with the project.
            IVBAComObject ret = this.DispatchWrapper;
            if (null != objMng)
            {
                objMng.Add(ret);
            }
            // No base object is passed; if formID is not null InitInner creates the UserForm and
            // makes it the base object itself.
            this.InitInner(name, project, null, formID, false);
            this.InstanceState = State.Enable;
            return ret;
        }

        /// <summary>
        /// Class modulesを初期化する
        /// </summary>
        /// <param name="name">moduleの名前</param>
        /// <param name="project">プロジェクト</param>
        /// <param name="formID">フォームのID</param>
        /// <param name="objMng">Object管理クラスの参照</param>
        public IVBAComObject InitialiseForClassModule(string name, RuntimeProject project, string formID, VBAObjectManager objMng)
        {
            this.DefaultInstanceVariable = false;
            // Passing true for bNewClassModule means InitInner sets Enable before running the
            // class initializer or loading the form, so calls made from that code already pass the
            // Enable checks in the late-bound methods.
            IVBAComObject ret = this.DispatchWrapper;
            if (null != objMng)
            {
                objMng.Add(ret);
            }
            this.InitInner(name, project, null, formID, true);
            this.InstanceState = State.Enable;
            return ret;
        }

        /// <summary>
        /// 初期化する
        /// </summary>
        /// <param name="name">moduleの名前</param>
        /// <param name="project">プロジェクト</param>
        /// <param name="baseComObject">このmoduleがフォームの場合はそのcomオブジェクト</param>
        /// <param name="formID">モジュールがフォームの場合はそのフォームのID</param>
        /// <param name="bNewClassModule">インスタンスをNew構文で初期化したかどうか</param>
        private void InitInner(string name, RuntimeProject project, IVBAComObject baseComObject, string formID, bool bNewClassModule)
        {
            // The project is set first because everything below, from the type library manager to
            // method lookup and registration, goes through it. The BaseComObject setter adds a
            // reference to baseComObject, which may be null.
            this.project = project;
            this.ModuleName = name;
            this.BaseComObject = baseComObject;

            // Collects the member IDs of every vtable function of the interfaces already in
            // implementsMap into implementsUsedIdSet. This runs before the module's own entry is
            // added below, so only entries added earlier through AddImplements contribute; the set
            // is later handed to GetFuncDescByMemberName.
            if (null != this.implementsMap)
            {
                foreach (KeyValuePair<string, ClassImplementsInfo> pair in this.implementsMap)
                {
                    ICustomITypeInfo info = pair.Value.GetCustomITypeInfo(project.GetEnvironment().TypeLibManager);
                    if (null != info)
                    {
                        ISimpleFuncDesc[] list = null;
                        // An interface with no type info, a failed descriptor fetch or an empty
                        // list adds nothing; the set is allocated only when at least one
                        // descriptor is present.
                        if (info.GetVTBLFuncDescList(ref list) && 0 != list.Length)
                        {
                            if (null == this.implementsUsedIdSet)
                            {
                                this.implementsUsedIdSet = new HashSet<int>();
                            }
                            foreach (ISimpleFuncDesc func in list)
                            {
                                if (false == this.implementsUsedIdSet.Contains(func.MemberId))
                                {
                                    this.implementsUsedIdSet.Add(func.MemberId);
                                }
                            }
                        }
                    }
                }
            }

            // Registers the module under its own name with empty type library key and GUID, so the
            // key is the name and GetImplements with a null or empty argument finds this entry. A
            // second call for the same name would make Dictionary.Add throw.
            this.AddImplements(name, String.Empty, String.Empty);

            // A default instance is registered under its name; a class instance goes into the
            // project's class module list, where it has no name key.
            if (this.DefaultInstanceVariable)
            {
                this.project.AddModule(name, this.DispatchWrapper);
            }
            else
            {
                this.project.AddClassModule(this.DispatchWrapper);
            }

            // フォームの場合はフォームから初期化し
            // そうでない場合は、フォームには何もしない。
            if (null != formID)
            {
                // The form is built and initialised from its ID, then wrapped by the same factory
                // used for DispatchWrapper; assigning it to BaseComObject adds a reference to the
                // wrapper and releases any earlier base object.
                UserForm form = new UserForm();
                form.__Initialize(formID);

                this.BaseComObject = VBAInteropUtil.CreateIVBAComObjectFunction.Invoke(form);
            }

            // Any module whose base object is a UserForm gets an event handler advised with the
            // "UserForm" prefix, whether the form came from formID above or from the baseComObject
            // argument.
            UserForm baseForm = this.GetUserForm();
            if (null != baseForm)
            {
                this.EventHandler = VBAInteropUtil.CreateComEventHandler.Invoke();
                this.EventHandler.Advise(this, this.BaseComObject, "UserForm", true);
            }

            // A new class instance with a form is enabled and its form loaded; the class
            // initializer is not run on this path.
            if (bNewClassModule && null != formID)
            {
                this.InstanceState = State.Enable;
                this.Load();
            }
            else
            {
                // The class initializer runs only for instances that are not default instances.
                // With bNewClassModule set, Enable is assigned before it runs, so late-bound calls
                // from inside the initializer are not ignored.
                if (false == this.DefaultInstanceVariable)
                {
                    if (bNewClassModule)
                    {
                        this.InstanceState = State.Enable;
                    }
                    RuntimeMethodInfo rtMethod = this.GetMethod(RuntimeProject.CLASS_INITIALIZER_INNER_NAME);
                    if (null != rtMethod)
                    {
                        const ulong INVALID_PID = ulong.MaxValue;
                        ulong pid = INVALID_PID;

                        // Name building and ProcStart run inside TryLog; pid stays at
                        // ulong.MaxValue unless ProcStart returned a value, and that sentinel
                        // decides below whether ProcEnd is reported.
                        MacroErrInfoUtil.TryLog(() => {
                            string procName = MacroErrInfoUtil.CreateMethodCallString(this.ModuleName, rtMethod.Method.Name, null);
                            pid = MacroErrInfoUtil.ProcStart(OwnerMacroType.METHODS, procName);
                        });
                        
                        // Compiled procedures are static and take the module instance as their
                        // only argument here, so the target is null.
                        rtMethod.Method.Invoke(null, new object[] { this });

                        if (INVALID_PID != pid)
                        {
                            MacroErrInfoUtil.ProcEnd(OwnerMacroType.METHODS, pid, string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// implements情報を追加する
        /// </summary>
        /// <param name="name">implements名</param>
        /// <param name="typeLibKey">typeLibのキー</param>
        /// <param name="guid">このクラスのGUID</param>
        public void AddImplements(string name, string typeLibKey, string guid)
        {
            // Keys compare case-insensitively, so "Class1" and "CLASS1" are the same entry, and
            // the initial capacity of 5 is only a sizing hint.
            const int capacity = 5;
            if (null == this.implementsMap)
            {
                this.implementsMap = new Dictionary<string, ClassImplementsInfo>(capacity, StringComparer.OrdinalIgnoreCase);
            }

            // A non-empty GUID is the key, otherwise the name: AddImplements("IShape", key,
            // "{...}") is stored under the GUID, while the module's own entry from InitInner is
            // stored under its name.
            string key = ((null != guid) && (0 < guid.Length)) ? guid : name;
            ClassImplementsInfo info = new ClassImplementsInfo(name, typeLibKey, guid, false);
            this.implementsMap.Add(key, info);
        }

        /// <summary>
        /// ClassImplementsInfoを取得する
        /// </summary>
        /// <param name="objectType">キー（nullでディフォルト取得）</param>
        /// <returns>ClassImplementsInfoか見つからなかった場合はnull</returns>
        public ClassImplementsInfo GetImplements(string objectType)
        {
            // Both null and the empty string fall back to ModuleName, which resolves to the entry
            // InitInner added for the module itself.
            if ((null == objectType) || (0 == objectType.Length))
            {
                objectType = this.ModuleName;
            }
            ClassImplementsInfo info = null;
            // Returns null both when nothing has been registered yet and when the key is absent.
            if ((null != this.implementsMap) && this.implementsMap.TryGetValue(objectType, out info))
            {
                return info;
            }
            return null;
        }

        /// <summary>
        /// 関数名を解決する
        /// </summary>
        /// <param name="objectType">IID</param>
        /// <param name="memberName">関数名</param>
        /// <returns>解決された関数名（不明の場合はmemberNameが返る）</returns>
        public string ResolveFuncName(int objectType, string memberName)
        {
            // The numeric interface ID is turned into its GUID string and used as the
            // implementsMap key; an unknown interface or member leaves the caller's name
            // unchanged, e.g. a member not found under that GUID simply returns memberName.
            string guid = VBAInteropUtil.GetGUIDStringFunction.Invoke(objectType);
            CustomFuncDesc fdesc = this.GetFuncDescByMemberName(guid, memberName, false);
            if (null == fdesc)
            {
                return memberName;
            }
            return fdesc.FuncName;
        }

        /// <summary>
        /// MemberId（関数名）から取得する。
        /// </summary>
        /// <param name="objectType">メンバーのインタフェース名。nullの場合はCLASS自身。</param>
        /// <param name="memberId">メンバーのID</param>
        /// <param name="searchAllObjectType">対応するGUIDが見つからない場合は他のObjectTypeも検索する</param>
        /// <returns>CustomFuncDescのインスタンスかnull</returns>
        public CustomFuncDesc GetFuncDescByMemberId(string objectType, int memberId, bool searchAllObjectType)
        {
            // Only a null objectType widens the search: the first lookup uses the module's own
            // entry, and when that has no match every entry is tried in dictionary order and the
            // first hit wins. An empty string also maps to the module's own entry but does not
            // widen the search.
            ClassImplementsInfo info = this.GetImplements(objectType);
            if (null == info)
            {
                return null;
            }
            CustomFuncDesc ret = info.GetFuncDescByMemberId(memberId, this);
            if (null == ret)
            {
                if ((null == objectType) && (null != this.implementsMap))
                {
                    foreach (KeyValuePair<string, ClassImplementsInfo> pair in this.implementsMap)
                    {
                        ret = pair.Value.GetFuncDescByMemberId(memberId, this);
                        if (null != ret)
                        {
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// メンバー名（関数名）から取得する。
        /// </summary>
        /// <param name="objectType">メンバーのインタフェース名。nullの場合はCLASS自身。</param>
        /// <param name="memberName">メンバー名</param>
        /// <param name="searchAllObjectType">対応するGUIDが見つからない場合は他のObjectTypeも検索する</param>
        /// <returns>CustomFuncDescのインスタンスかnull</returns>
        public CustomFuncDesc GetFuncDescByMemberName(string objectType, string memberName, bool searchAllObjectType)
        {
            ClassImplementsInfo info = this.GetImplements(objectType);
            if (null == info)
            {
                return null;
            }
            // The used-ID set is created here if InitInner never built it, because every
            // ClassImplementsInfo lookup by name receives it.
            this.implementsUsedIdSet = this.implementsUsedIdSet ?? new HashSet<int>();
            CustomFuncDesc ret = info.GetFuncDescByMemberName(memberName, this, this.implementsUsedIdSet);
            if (null == ret)
            {
                // Same fallback as the member ID lookup: it applies only when objectType is null,
                // and the first implementsMap entry returning a descriptor wins.
                if ((null == objectType) && (null != this.implementsMap))
                {
                    foreach (KeyValuePair<string, ClassImplementsInfo> pair in this.implementsMap)
                    {
                        ret = pair.Value.GetFuncDescByMemberName(memberName, this, this.implementsUsedIdSet);
                        if (null != ret)
                        {
                            break;
                        }
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// フィールド情報を取得する
        /// </summary>
        /// <param name="name">フィールド名</param>
        /// <returns>取得したフィールド情報</returns>
        private FieldInfo GetFieldInfo(string name)
        {
            // The lookup is by case-insensitive name on the runtime type and covers instance and
            // static, public and non-public fields, so a VBA name written as "COUNT" finds a field
            // declared as "count". Null means the member is not a field, which the late-bound
            // methods treat as a cue to try methods next.
            return this.GetType().GetField(
                name,
                BindingFlags.IgnoreCase |
                BindingFlags.Instance |
                BindingFlags.Static |
                BindingFlags.Public |
                BindingFlags.NonPublic
                );
        }

        /// <summary>
        /// [WithEvents]で指定したインスタンスのイベントを受信する
        /// </summary>
        /// <param name="prefixName">インスタンスの名前</param>
        public void AdviseEvent(string prefixName)
        {
            // A disposed instance, a name with no field, or a field not holding a Variant leaves
            // the subscriptions unchanged without raising an error.
            if (this.IsDisposed)
            {
                return;
            }

            FieldInfo fi = this.GetFieldInfo(prefixName);

            if (null == fi)
            {
                return;
            }
            object obj = fi.GetValue(this);
            if (null == obj || !(obj is Variant))
            {
                return;
            }

            Variant var = (Variant)obj;
            object withEventObj = var.GetObject();
            IVBAComObject withEventComObj = null;
            // withEventComObj stays null when the Variant holds nothing or holds an object that is
            // not an IVBAComObject; Advise is still called with that null.
            if (null != withEventObj)
            {
                withEventComObj = withEventObj as IVBAComObject;
                // 実体はIVBAClassかUserFormのインスタンスとみなすが
                // combridgeで分解すると勝手にRCWされたIUnknown?が入っている。。
                // 裏を返すと、nullでない場合はCOMインスタンスだと解釈している。
                // そのため、ここではRCW解体を行なわないことで逆にRCW済みの
                // オブジェクトを保持している点に注意する。
            }

            if (null == this.withEvents)
            {
                this.withEvents = new Dictionary<string, IComEventHandler>();
            }

            IComEventHandler handler;
            // One handler per variable name is created on first use and reused, so advising again
            // after the variable is reassigned goes through the handler already stored under that
            // name.
            if (false == this.withEvents.TryGetValue(prefixName, out handler))
            {
                handler = VBAInteropUtil.CreateComEventHandler.Invoke();
                this.withEvents.Add(prefixName, handler);
            }

            handler.Advise(this, withEventComObj, prefixName, false);
        }

        /// <summary>
        /// [WithEvents]で指定したインスタンスのイベント受信を解除する
        /// </summary>
        /// <param name="prefixName">インスタンスの名前</param>
        public void UnadviseEvent(string prefixName)
        {
            if (null == this.withEvents)
            {
                return;
            }

            IComEventHandler handler;
            // The dictionary uses the default case-sensitive comparer, so the name must match the
            // spelling passed to AdviseEvent; an unknown name is ignored.
            if (this.withEvents.TryGetValue(prefixName, out handler))
            {
                handler.Unadvise();
                this.withEvents.Remove(prefixName);
            }
        }

        /// <summary>
        /// [RaiseEvent]参照先を追加する
        /// </summary>
        /// <param name="raiseEventInfo">[RaiseEvent]参照先</param>
        public void AddRaiseEvent(RaiseEventInfo raiseEventInfo)
        {
            // Null entries are never stored, and the same entry can be added more than once; each
            // copy then receives every raised event.
            if (null == raiseEventInfo)
            {
                return;
            }
            if (null == this.raiseEvents)
            {
                this.raiseEvents = new List<RaiseEventInfo>();
            }
            this.raiseEvents.Add(raiseEventInfo);
        }

        /// <summary>
        /// [RaiseEvent]参照先を削除する
        /// </summary>
        /// <param name="raiseEventInfo">[RaiseEvent]参照先</param>
        public void RemoveRaiseEvent(RaiseEventInfo raiseEventInfo)
        {
            if ((null == this.raiseEvents) || (null == raiseEventInfo))
            {
                return;
            }
            // List.Remove takes out only the first equal entry, so an entry added twice needs two
            // removals.
            this.raiseEvents.Remove(raiseEventInfo);
        }

        /// <summary>
        /// ソース名を返す
        /// </summary>
        /// <returns>ソース名</returns>
        public String GetSource()
        {
            return ModuleName;
        }


        /// <summary>
        /// 現在起動中のプロジェクトを取得する
        /// </summary>
        /// <returns></returns>
        public RuntimeProject GetProject()
        {
            // project is assigned only in InitInner, so this and every helper that goes through it
            // (GetEnvironment, GetMethod, GetErrObject and the rest) need one of the Initialise...
            // methods to have run.
            return this.project;
        }

        /// <summary>
        /// 指定した名前のプロジェクトを返す
        /// </summary>
        /// <param name="name">プロジェクト名</param>
        /// <returns></returns>
        public RuntimeProject GetProject(string name)
        {
            return this.GetEnvironment().GetProject(name);
        }

        /// <summary>
        /// プロジェクトコンテナを返す
        /// </summary>
        /// <returns></returns>
        public RuntimeVBAEnvironment GetEnvironment()
        {
            return this.project.GetEnvironment();
        }

        /// <summary>
        /// 指定した型ライブラリキーに対応するグローバルオブジェクトを取得する
        /// </summary>
        /// <param name="typeLibKey">型ライブラリキー</param>
        /// <param name="interfaceGuid">インタフェースのGUID</param>
        /// <param name="coclassGuid">クラスインスタンスのGUID</param>
        /// <returns></returns>
        public IVBAComObject GetGlobalObject(string typeLibKey, string interfaceGuid, string coclassGuid)
        {
            return this.GetProject().GetGlobalObject(typeLibKey, interfaceGuid, coclassGuid);
        }

        ///<summary>
        /// Err Object を取得する
        /// </summary>
        /// <returns></returns>
        public ErrObject GetErrObject()
        {          
            return this.GetProject().GetErrObject();
        }

        /// <summary>
        /// モジュールの実装メソッドを取得する
        /// </summary>
        /// <param name="methodName">メソッド名</param>
        /// <returns>メソッド</returns>
        public RuntimeMethodInfo GetMethod(string methodName)
        {
            // Methods are looked up per module name, not per instance, so all instances of one
            // class resolve to the same compiled procedure and tell themselves apart only by the
            // instance passed as the first argument.
            return this.GetProject().GetModuleMethod(this.ModuleName, methodName);
        }

        /// <summary>
        /// AllocCom呼出し向けnewオブジェクト生成メソッド
        /// </summary>
        /// <param name="typeLibKey"></param>
        /// <param name="typeGuid"></param>
        /// <returns></returns>
        public IVBAComObject NewObject(string typeLibKey, string typeGuid, VBAObjectManager objMng)
        {
            return this.GetEnvironment().NewObject(typeLibKey, typeGuid, objMng);
        }

        /// <summary>
        /// CreateBaseComObject呼出し向けBaseComObject取得メソッド
        /// </summary>
        /// <returns></returns>
        public Variant GetBaseComObject()
        {
            return Variant.CreateObject(this.BaseComObject);
        }

        /// <summary>
        /// InstanceVariableのCOMオブジェクトを，登場時に自生成する
        /// </summary>
        /// <param name="byRefVar"></param>
        /// <param name="typeLibKey"></param>
        /// <param name="typeGuid"></param>
        /// <param name="objMng"></param>
        /// <param name="rmb"></param>
        /// <returns></returns>
        public static Variant GetAutoInstanceVariableCom(Variant byRefVar, string typeLibKey, string typeGuid, VBAObjectManager objMng, RuntimeModuleBase rmb)
        {
            // byRefVar must be an object-typed ByRef Variant; any other kind raises ObjectRequired
            // before anything is created.
            VBARuntimeException.Ensure(byRefVar.IsObjectType() && byRefVar.IsByRefType(), VBARtError.ObjectRequired);

            // 既にaliasでNewしていたらスルー
            if (null == byRefVar.GetObject())
            {
                // An object is created only when the referenced variable is still empty; a
                // variable that already holds an object is returned as is, so repeated calls
                // create at most one object.
                IVBAComObject autoIVBAComObject = rmb.GetEnvironment().NewObject(typeLibKey, typeGuid, objMng);
                byRefVar.SetValueWithRefCounter(Variant.CreateObject(autoIVBAComObject));
            }

            return byRefVar;
        }

        /// <summary>
        /// メソッドのコンパイルエラー情報を返す
        /// </summary>
        /// <param name="methodName">メソッド名</param>
        public void ThrowCompileError(string methodName)
        {
            // Returns normally when the project recorded no compile error for this method;
            // otherwise the stored exception object is thrown.
            Exception e = this.GetProject().GetModuleCompileError(this.ModuleName, methodName);
            if (null != e)
            {
                throw e;
            }
        }

        /// <summary>
        /// プロシージャの起動を登録する。
        /// </summary>
        /// <returns>登録できたかどうか</returns>
        public bool RegistExecutingProcedure()
        {
            // Acts as a guard for top-level execution: when a procedure is already marked as
            // running, nothing changes and false is returned, so only the outermost caller starts
            // the cancel timer and should later call UnregistExecutingProcedure.
            if (this.GetProject().ExecutingProcedure)
            {
                return false;
            }
            this.GetProject().ExecutingProcedure = true;
            this.GetProject().GetEnvironment().StartCancelTimer();

            return true;
        }

        /// <summary>
        /// プロシージャ登録を解除する
        /// </summary>
        public void UnregistExecutingProcedure()
        {
            // Class module list maintenance runs only when a procedure was actually registered;
            // the flag is cleared either way.
            if (this.GetProject().ExecutingProcedure)
            {
                this.GetProject().MaintenanceClassModuleList();
            }
            this.GetProject().ExecutingProcedure = false;

        }

        /// <summary>
        /// Disposeする
        /// </summary>
        public virtual void Dispose() 
        {
            // Disposed済みの場合は終了する。
            if (this.IsDisposed || 0 <= this.DisposeDelayID)
            {
                return;
            }

            // A class instance whose form is still visible is not torn down; the default instance
            // of the same module is asked to keep it, and a slot index of 0 or more ends this call
            // with the instance parked.
            UserForm form = this.GetUserForm();
            if ((null != form) && form.Visible && (false == this.DefaultInstanceVariable))
            {
                RuntimeModuleBase defaultVar = this.GetProject().GetModule(this.ModuleName);
                if (null != defaultVar)
                {
                    // If the module found is not itself a default instance, AddDisposeInstance
                    // disposes this instance at once and returns -1; the steps below then find it
                    // already disposed and do nothing further.
                    this.DisposeDelayID = defaultVar.AddDisposeInstance(this);
                    if (0 <= this.DisposeDelayID)
                    {
                        return;
                    }
                }
            }
                       
            // 遅延しない場合やデフォルトインスタンスはここで処理する
            this.DisposeClassInstances();
            this.DisposeInner(true);
        }

        /// <summary>
        /// 登録されているClassインスタンスをDisposeする
        /// </summary>
        private void DisposeClassInstances()
        {
            // Queued instances are disposed with fireTerminateEvent false, so their terminator
            // code is not run on this path; null slots are entries DisposeInstance already freed.
            if (null != this.disposeList)
            {
                foreach (RuntimeModuleBase instance in this.disposeList)
                {
                    // 破棄済みのnullコントロールはスルー
                    if (null != instance)
                    {
                        instance.DisposeInner(false);
                    }
                }
                // Clearing the list together with the free-index stack keeps them consistent: a
                // stale index in the stack would point past the end of the emptied list.
                this.disposeList.Clear();

                if (null != this.disposeListEmptyIndexes)
                {
                    this.disposeListEmptyIndexes.Clear();
                }
            }
        }

        /// <summary>
        /// Disposeを指示したClassモジュールインスタンスを登録する
        /// </summary>
        /// <param name="instance">Disposeを指示したClassモジュールインスタンス</param>
        /// <returns>登録した位置、登録を行わない場合は-1</returns>
        private int AddDisposeInstance(RuntimeModuleBase instance)
        {
            // An instance already queued keeps its slot, so queuing it twice returns the same
            // index and never stores it twice.
            if (0 <= instance.DisposeDelayID)
            {
                return instance.DisposeDelayID;
            }

            // デフォルトインスタンスは遅延させない
            if (false == this.DefaultInstanceVariable)
            {
                // Only a default instance holds delayed instances; any other owner disposes the
                // instance straight away with its terminator and reports -1.
                instance.DisposeInner(true);
                return -1;
            }
            // The first queued instance creates the list and takes index 0.
            if (null == this.disposeList)
            {
                this.disposeList = new List<RuntimeModuleBase>();
                this.disposeList.Add(instance);
                return 0;
            }

            // Freed slots are reused before the list grows: after DisposeInstance(0) pushed 0, the
            // next instance goes back into slot 0; with no free slot and 3 entries, it is appended
            // and gets index 3.
            if ((null != disposeListEmptyIndexes) && (0 < this.disposeListEmptyIndexes.Count))
            {
                int index = this.disposeListEmptyIndexes.Pop();
                this.disposeList[index] = instance;
                return index;
            }
            else
            {
                this.disposeList.Add(instance);
                return disposeList.Count - 1;
            }
        }

        /// <summary>
        /// 指定したIDのClassモジュールインスタンスのDisposeを実行する
        /// </summary>
        /// <param name="id">対象のClassモジュールインスタンスのID</param>
        private void DisposeInstance(int id, bool fireTerminateEvent)
        {
            if (null == this.disposeList)
            {
                return;
            }

            // Ids outside 0..Count-1 are ignored.
            if ((0 <= id) && (id < this.disposeList.Count))
            {
                if (null == this.disposeListEmptyIndexes)
                {
                    this.disposeListEmptyIndexes = new Stack<int>();
                }
                // The id goes onto the free stack and the slot is nulled before DisposeInner runs,
                // so any lookup in the list during the terminator no longer finds this instance.
                this.disposeListEmptyIndexes.Push(id);
                RuntimeModuleBase instance = this.disposeList[id];
                this.disposeList[id] = null;
                instance.DisposeInner(fireTerminateEvent);
            }
        }

        /// <summary>
        /// Disposeを遅延していたインスタンスを解放する
        /// </summary>
        public void DisposeDelayInstance()
        {
            if (this.IsDisposed)
            {
                return;
            }
            // Only an instance parked by Dispose has a DisposeDelayID of 0 or more; for others
            // this call does nothing.
            if (0 <= this.DisposeDelayID)
            {
                // The slot is released through the default instance so its index is pushed onto
                // the free stack; when no default instance can be found, the instance is disposed
                // directly with its terminator.
                RuntimeModuleBase defaultVar = this.GetDefaultInstanceVariable();
                if (null != defaultVar)
                {
                    defaultVar.DisposeInstance(this.DisposeDelayID, true);
                }
                else
                {
                    //defaultVarがnullのときは別途解放が必要
                    this.DisposeInner(true);
                }
            }
        }


        /// <summary>
        /// Classモジュールインスタンスのdisposeを実行する
        /// </summary>
        /// <param name="fireTerminateEvent">Terminateイベントの通知を行うかどうか</param>
        private void DisposeInner(bool fireTerminateEvent)
        {
            // DisposeInner is reached from several paths (Dispose, the delayed queue,
            // AddDisposeInstance), so this early return makes a second call harmless.
            if (this.IsDisposed)
            {
                return;
            }

            // Classモジュールの場合のみ
            if (fireTerminateEvent && this.GetProject().IsDisposed == false)
            {
                // The terminator runs while the state is still Enable, so late-bound calls made
                // from inside it are not ignored; it is skipped when the caller asks for no
                // Terminate event or the project is already disposed.
                RuntimeMethodInfo rtMethod = this.GetMethod(RuntimeProject.CLASS_TERMINATOR_INNER_NAME);
                if (null != rtMethod)
                {
                    const ulong INVALID_PID = ulong.MaxValue;
                    ulong pid = INVALID_PID;

                    MacroErrInfoUtil.TryLog(() => {
                        string procName = MacroErrInfoUtil.CreateMethodCallString(this.ModuleName, rtMethod.Method.Name, null);
                        pid = MacroErrInfoUtil.ProcStart(OwnerMacroType.METHODS, procName);
                    });

                    rtMethod.Method.Invoke(null, new object[] { this });

                    if (INVALID_PID != pid)
                    {
                        MacroErrInfoUtil.ProcEnd(OwnerMacroType.METHODS, pid, string.Empty);
                    }
                }
            }
            // From here on the late-bound entry points and RaiseEvent ignore this instance, and
            // the delay slot is forgotten.
            this.InstanceState = State.Disposed;
            this.DisposeDelayID = -1;
            // The DispatchWrapper getter creates a wrapper if none exists yet, so StopInvoke
            // always has a target.
            this.DispatchWrapper.StopInvoke();

            // Each ClassImplementsInfo is disposed and the map cleared; later GetImplements calls
            // on this instance return null.
            if (null != this.implementsMap)
            {
                foreach (ClassImplementsInfo implements in this.implementsMap.Values)
                {
                    if (null != implements)
                    {
                        implements.Dispose();
                    }
                }
                this.implementsMap.Clear();
            }

            // The form event handler is disposed here but the field still refers to it.
            if (null != this.EventHandler)
            {
                this.EventHandler.Dispose();
            }

            // The form is found through BaseComObject, so it must be unloaded before BaseComObject
            // is cleared further down.
            UserForm form = this.GetUserForm();
            if (null != form)
            {
                form.__UnLoad(false);
            }

            // Running the generated release and initialise helpers again drops the object
            // references the fields held.
            this.InitialiseFields();

            // Every WithEvents subscription is unadvised and the dictionary emptied, as are the
            // RaiseEvent targets this instance was raising to.
            if (null != this.withEvents)
            {
                foreach (KeyValuePair<string, IComEventHandler> pair in this.withEvents)
                {
                    if (null != pair.Value)
                    {
                        pair.Value.Unadvise();
                    }
                }
                this.withEvents.Clear();
            }
            if (null != this.raiseEvents)
            {
                this.raiseEvents.Clear();
            }

            // この代入は.NETの中で循環参照を断つために必要
            this.BaseComObject = null;

            // この代入は解放のために必要
            if (null != this.dispWrapper)
            {
                // Checking the field rather than the property avoids the getter; in practice the
                // wrapper exists by now because StopInvoke above went through the getter.
                this.DispatchWrapper.Release();
            }
        }

        /// <summary>
        /// ユーザ定義型向けLetプロパティの呼出し向けメソッド
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="memberName">メンバ名</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <param name="paramNames">引数名の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        public void LateLet(VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            // Silently does nothing on an instance that is not Enable or whose project is
            // disposed, instead of raising an error.
            if (this.InstanceState != State.Enable || this.GetProject().IsDisposed)
            {
                return;
            }

            // A field of that name takes the assignment directly and no property procedure is
            // looked up.
            if (this.LateLetSetField(objMng, this.GetFieldInfo(memberName), paramValues))
            {
                return;
            }

            // The Property Let procedure is named from the lowercased member, e.g. "Value" becomes
            // "VBA$let_value"; with no such procedure the base COM object gets the assignment, and
            // with neither, error 438 is thrown.
            string propName = RuntimeModuleBase.GetPropertyLetterSetterName(memberName, true);
            RuntimeMethodInfo rtMethod = this.GetMethod(propName);

            // Property Letの呼出し
            if (null != rtMethod)
            {
                this.LateInvoke(objMng, rtMethod, paramValues, paramNames, copyBack, true);
            }
            // Property Get も Letも無い COMのLetプロパティの呼出し 
            else if (null != this.BaseComObject)
            {
                // Forms have no VBA procedure for their built-in properties, so the assignment
                // goes to the wrapped form through the interop late-bound Let.
                Variant comVar = Variant.CreateObject(this.BaseComObject);
                VBAInteropUtil.LateLetFunction.Invoke(comVar, objMng, memberName, paramValues, paramNames, copyBack); 
            }
            else
            {
                throw VBARuntimeException.CreateException(438);
            }
        }

        /// <summary>
        /// ユーザ定義型向けSetプロパティの呼出し向けメソッド
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="memberName">メンバ名</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <param name="paramNames">引数名の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        public void LateSet(VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            // Same path as LateLet, except that the procedure looked up is the Property Set one
            // and the COM fallback goes through LateSetFunction.
            if (this.InstanceState != State.Enable || this.GetProject().IsDisposed)
            {
                return;
            }

            if (this.LateLetSetField(objMng, this.GetFieldInfo(memberName), paramValues))
            {
                return;
            }

            // The Set procedure name uses the "VBA$set_" prefix, e.g. "Font" becomes
            // "VBA$set_font".
            string propName = RuntimeModuleBase.GetPropertyLetterSetterName(memberName, false);
            RuntimeMethodInfo rtMethod = this.GetMethod(propName);

            // Property Setの呼出し
            if (null != rtMethod)
            {
                this.LateInvoke(objMng, rtMethod, paramValues, paramNames, copyBack, true);
            }
            // Property Get も Setも無い COMのSetプロパティの呼出し 
            else if (null != this.BaseComObject)
            {
                Variant comVar = Variant.CreateObject(this.BaseComObject);
                VBAInteropUtil.LateSetFunction.Invoke(comVar, objMng, memberName, paramValues, paramNames, copyBack);
            }
            else
            {
                throw VBARuntimeException.CreateException(438);
            }
        }

        /// <summary>
        /// グローバルLetの呼出し
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="field">フィールド名</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <returns></returns>
        private bool LateLetSetField(VBAObjectManager objMng, FieldInfo field, Variant[] paramValues)
        {
            // Returns false only when there is no field; every other outcome either assigns or
            // throws, so the callers stop looking as soon as this returns true.
            if (null == field)
            {
                return false;
            }

            // The assigned value is the first element, so paramValues must hold at least one
            // value; a ByRef value is unwrapped so the field gets the value and not a reference to
            // the caller's variable.
            Variant value = paramValues[0];
            // value 側にバイリファレンスの仕組みがある場合はRef付きをの取り出す。
            if (value.IsByRefType())
            {
                value = value.ByRefValue();
            }

            // A field holding a Variant is updated through SetValueWithRefCounter and then stored
            // back into the field.
            object target = field.GetValue(this);
            if (null != target && target is Variant)
            {
                Variant targetVar = (Variant)target;
                targetVar.SetValueWithRefCounter(value);
                field.SetValue(this, targetVar);
            }
            else
            {
                // Other field types take the value directly; any exception here, including one
                // from the reference count calls, becomes error 13. The new value is counted up
                // and the old one released only after the store.
                try
                {
                    field.SetValue(this, value);
                    // Const/Moduleフィールド領域でのObject参照時の色が無い場合のリファレンスカウント更新
                    VBAObjectManager.AddRefOfObject(value);
                    VBAObjectManager.ReleaseRefOfObject(target);
                }
                catch
                {
                    VBARuntimeException.ThrowException(13);
                }
            }

            // With Eventsのインタフェース更新やAdvise解除処理を行なう
            if (this.withEvents != null && this.withEvents.ContainsKey(field.Name))
            {
                // The field is re-advised so the WithEvents handler follows the new object; the
                // name used is the field's declared spelling, so it matches only entries
                // AdviseEvent stored under that exact spelling.
                this.AdviseEvent(field.Name);
            }

            return true;
        }

        /// <summary>
        /// 変数の値を取得する汎用メソッド
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="memberName">メンバ名</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <param name="paramNames">引数名の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        /// <returns>実行結果</returns>
        public Variant LateGet(VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack)
        {
            // A disabled instance or a disposed project yields Empty rather than an error.
            if (this.InstanceState != State.Enable || this.GetProject().IsDisposed)
            {
                return Variant.CreateEmpty();
            }

            FieldInfo field = this.GetFieldInfo(memberName);
            if (null != field)
            {
                // Fields read this way must hold a Variant; the cast fails for any other field
                // type.
                Variant retVar = (Variant)field.GetValue(this);
                // Byref化されていないのはあり得ない
                // ただし、このメソッドは、全てのメソッドが対象なのでフォームのようなRuntimeModuleBaseから派生する
                // 初期化に成功できない。そのためここで初期化する。
                if (false == retVar.IsByRefType())
                {
                    // A field holding a plain Variant is converted to ByRef once and written back,
                    // so this read and every later one hand out a reference to the field itself.
                    retVar = retVar.ChangeByRefType();
                    field.SetValue(this, retVar);
                }
                if (null != objMng)
                {
                    // The returned Variant is registered with objMng when one is given, so the
                    // object manager can track it.
                    objMng.Add(retVar);
                }
                return retVar;
            }

            // The order is field, then a Sub or Function under the name as given, then the
            // lowercased Property Get procedure, then the base COM object, and finally error 438.
            RuntimeMethodInfo rtMethod = this.GetMethod(memberName);

            // ユーザ定義メソッドやFunctionの場合
            if (null != rtMethod)
            {
                return this.LateInvoke(objMng, rtMethod, paramValues, paramNames, copyBack, false);
            }

            string propName = RuntimeModuleBase.GetPropertyGetterName(memberName);
            rtMethod = this.GetMethod(propName);

            // Property Get の呼出し
            if (null != rtMethod)
            {
                return this.LateInvoke(objMng, rtMethod, paramValues, paramNames, copyBack, false);
            }
            // Property Get の無い COMのプロパティの呼出し
            else if (null != this.BaseComObject)
            {
                // Only forms (or other modules with a base object) reach this branch; for the rest
                // an unknown name raises 438.
                Variant comVar = Variant.CreateObject(this.BaseComObject);
                return VBAInteropUtil.LateGetFunction.Invoke(comVar, objMng, memberName, paramValues, paramNames, copyBack);            
            }

            throw VBARuntimeException.CreateException(438);
        }

        /// <summary>
        /// 呼出し向けメソッド実行メソッド
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="memberName">メンバ名</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <param name="paramNames">引数名の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        /// <param name="ignoreReturn">戻り値を利用しているかどうか</param>
        /// <returns>実行結果</returns>
        public Variant LateCall(VBAObjectManager objMng, string memberName, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            // Unlike LateGet, fields are not considered: only a module procedure or the base COM
            // object can answer, otherwise error 438 is thrown.
            if (this.InstanceState != State.Enable || this.GetProject().IsDisposed)
            {
                return Variant.CreateEmpty();
            }

            RuntimeMethodInfo rtMethod = this.GetMethod(memberName);

            // モジュールに実装されたメソッドやpublicFunctionの場合の呼出し
            if (null != rtMethod)
            {
                return this.LateInvoke(objMng, rtMethod, paramValues, paramNames, copyBack, ignoreReturn);
            }
            // メンバーがモジュール上の実装が無い場合の呼出し
            else if (null != this.BaseComObject)
            {
                Variant comVar = Variant.CreateObject(this.BaseComObject);
                return VBAInteropUtil.LateCallFunction.Invoke(comVar, objMng, memberName, paramValues, paramNames, copyBack, ignoreReturn);              
            }

            throw VBARuntimeException.CreateException(438);
        }

        /// <summary>
        /// ユーザ定義情報を使用したメソッド呼出し共通関数
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="method">呼出し先情報</param>
        /// <param name="paramValues">引数値の集合</param>
        /// <param name="paramNames">引数名の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        /// <param name="ignoreReturn">戻り値を利用しているかどうか</param>
        /// <returns>実行結果</returns>
        private Variant LateInvoke(VBAObjectManager objMng, RuntimeMethodInfo method, Variant[] paramValues, string[] paramNames, bool[] copyBack, bool ignoreReturn)
        {
            // For a Let/Set property with more than one value, the trailing assigned value is
            // moved to the front of paramValues, paramNames and copyBack together, so the three
            // arrays stay aligned.
            if ((method.IsLetSetProperty) && (null != paramValues) && (1 < paramValues.Length))
            {
                // プロパティ Let/Set問わず引数末尾にある値を先頭に移動する
                RuntimeUtil.ConvertToVBALetSetParameter(ref paramValues, ref paramNames, ref copyBack);
            }

            // One slot per formal parameter of the compiled method, slot 0 being the module
            // instance: a VBA procedure with two parameters gives length 3. Each slot records
            // which element of paramValues feeds it, -1 meaning none; the check below lets at most
            // length-1 values through, so three values for that procedure raise 450.
            int[] paramValueIdArray = new int[method.GetParameterLength()];
            for (int i = 0; i < paramValueIdArray.Length; i++)
            {
                paramValueIdArray[i] = -1;
            }

            // 実引数が仮引数の数を超えている場合はRuntimeExceptionを送出する
            VBARuntimeException.Ensure(paramValues.Length + 1 <= paramValueIdArray.Length, 450);

            // Named calls need exactly one name per value, the empty string marking a positional
            // argument.
            if ((null != paramNames) && (0 != paramNames.Length))
            {
                VBARuntimeException.Ensure(paramValues.Length == paramNames.Length, 450);

                string name = null;
                int formalIndex = 0;
                bool isNamedArg = false;
                for (int i = 0; i < paramNames.Length; i++)
                {
                    name = paramNames[i] ?? string.Empty;
                    if (name.Length == 0)
                    {
                        // A positional argument that comes after a named one raises 450; the only
                        // exception is the last argument of a Let/Set property.
                        if (!method.IsLetSetProperty || i != paramNames.Length - 1)
                        {
                            VBARuntimeException.Ensure(false == isNamedArg, 450);
                        }

                        // Positional argument i lands in slot i+1; if a named argument already
                        // took that slot, 450 is raised.
                        VBARuntimeException.Ensure(-1 == paramValueIdArray[i + 1], 450); // 仮引数が重複している。
                        paramValueIdArray[i + 1] = i;
                    }
                    else
                    {
                        // A name the method does not declare raises 448. The index from
                        // GetParameterIndex is used directly as a slot in the same array, so it
                        // already counts slot 0.
                        VBARuntimeException.Ensure(method.GetParameterIndex(name, out formalIndex), 448);
                        isNamedArg = true;

                        // The same name given twice, e.g. names ["a", "a"], fills the same slot
                        // twice and raises 450.
                        VBARuntimeException.Ensure(-1 == paramValueIdArray[formalIndex], 450); // 仮引数が重複している。
                        paramValueIdArray[formalIndex] = i;
                    }
                }
            }
            else
            {
                // Without names the mapping is straight: values [x, y] fill slots 1 and 2, and
                // later slots keep -1.
                for (int i = 0; i < paramValues.Length; i++)
                {
                    paramValueIdArray[i + 1] = i;
                }
            }

            object[] newParamValues = new object[paramValueIdArray.Length];
            List<Variant> argList = null;
            // argList is created only while logging is active and is null otherwise; each use of
            // it below is behind the same check.
            if (MacroErrInfoUtil.IsLogging())
            {
                argList = new List<Variant>();
            }
            // The callee is static, and slot 0 passes the module instance to it.
            newParamValues[0] = this;

            int valueIdx = 0;
            RuntimeParameter parameter = null;
            Variant argParam;
            for (int i = 1; i < paramValueIdArray.Length; i++)
            {
                valueIdx = paramValueIdArray[i];
                parameter = method.GetRuntimeParameter(i);
                VBARuntimeException.EnsureNotNull(parameter, 450);

                // An omitted argument is allowed only for an Optional parameter, which then gets
                // its declared default or, if none is declared, the default for its Variant type
                // and object type ID.
                if (valueIdx < 0)
                {
                    VBARuntimeException.Ensure(parameter.IsOptional, 450);

                    object defaultValue = parameter.DefaultValue;
                    if (null == defaultValue)
                    {
                        argParam = Variant.CreateDefaultParameterValue(parameter.VariantType, parameter.ObjectTypeID);
                    }
                    else
                    {
                        argParam = Variant.FromObject(defaultValue);
                    }
                }
                else if (paramValues[valueIdx].IsByRefType() && RuntimeParameter.MechanismType.ByVal == parameter.Mechanism)
                {
                    // A ByRef actual bound to a ByVal parameter is replaced with the result of
                    // Variant.GetByValValue; every other argument is passed exactly as the caller
                    // supplied it.
                    argParam = Variant.GetByValValue(paramValues[valueIdx]);
                }
                else
                {
                    argParam = paramValues[valueIdx];
                }

                // An argument that is present but holds Missing is treated like an omitted one:
                // the parameter must be Optional and receives the same default.
                if (argParam.IsMissingType())
                {
                    VBARuntimeException.Ensure(parameter.IsOptional, 450);

                    object defaultValue = parameter.DefaultValue;
                    if (null == defaultValue)
                    {
                        argParam = Variant.CreateDefaultParameterValue(parameter.VariantType, parameter.ObjectTypeID);
                    }
                    else
                    {
                        argParam = Variant.FromObject(defaultValue);
                    }
                }

                // A parameter with a convertible declared type gets the argument converted to that
                // type, unless the argument already has that type code or is a Variant-typed
                // value.
                if (Variant.CanChangeType(parameter.VariantType) && argParam.GetTypeCode() != parameter.VariantType && !argParam.IsVariantType())
                {
                    argParam.ChangeType(parameter.VariantType, parameter.ObjectTypeID);
                }
                else if (VariantTypeCode.Object == parameter.VariantType && parameter.ObjectTypeID > 1 && argParam.IsObjectType() && !VBAInteropUtil.HasGUIDFunction.Invoke(parameter.ObjectTypeID))
                {
                    // 引数の「As Type」定義がCOM型で、引数側が、C#のCOM型にキャストされている場合は
                    // 具象クラスに一致した判定メソッドが呼ばれることが確定している場合は
                    // 同時に、MacroType化を行ない
                    // それ以外のメソッド判定を行った場合は、RuntimeModuleBase経由でのメソッド呼出しを行なう。
                    string guid = VBAInteropUtil.GetGUIDStringFunction.Invoke(parameter.ObjectTypeID);
                    // For object parameters with an object type ID above 1 for which
                    // HasGUIDFunction reports false, a non-empty GUID string leads to
                    // CastRuntimeModuleBase on the argument when it is an IVBAComObject.
                    if ((null != guid) && (0 < guid.Length))
                    {
                        IVBAComObject com = argParam.GetObject() as IVBAComObject;
                        if (null != com)
                        {
                            com.CastRuntimeModuleBase();
                        }
                    }
                 }
                newParamValues[i] = argParam;

                if (MacroErrInfoUtil.IsLogging())
                {
                    argList.Add(argParam);
                }
            }

            try
            {
                const ulong INVALID_PID = ulong.MaxValue;
                ulong pid = INVALID_PID;

                MacroErrInfoUtil.TryLog(() => {
                    string procName = MacroErrInfoUtil.CreateMethodCallString(this.ModuleName, method.Method.Name, argList);
                    pid = MacroErrInfoUtil.ProcStart(OwnerMacroType.METHODS, procName);
                });

                // Only TargetInvocationException is caught below; it wraps any exception the VBA
                // procedure throws.
                object obj = method.Method.Invoke(null, newParamValues);

                if (null != objMng)
                {
                    // An object result is passed through
                    // VBAObjectManager.AddProcedureReturnOfObject with objMng before it is
                    // wrapped; a null result becomes Empty.
                    obj = VBAObjectManager.AddProcedureReturnOfObject(obj, objMng);
                }
                Variant retVar = (null == obj) ? Variant.CreateEmpty() : Variant.FromObject(obj);

                if (INVALID_PID != pid)
                {
                    // For a void procedure the log records Missing instead of the Empty result.
                    bool bVoid = typeof(void).Equals(method.Method.ReturnType);

                    MacroErrInfoUtil.TryLog(() => {
                        MacroErrInfoUtil.ProcEndArgArray(OwnerMacroType.METHODS, pid, (bVoid ? Variant.CreateMissing() : retVar), argList.ToArray(), copyBack);
                    });
                }

                return retVar;
            }
            catch (TargetInvocationException tie)
            {
                // C#のコンパイルエラー情報はスローしない。
                if (null != tie.InnerException)
                {
                    // A VBARuntimeException from the procedure is annotated with this module and
                    // method name; the rethrow keeps the TargetInvocationException and its stack,
                    // so callers receive the annotated inner exception inside it.
                    VBARuntimeException vbaE = tie.InnerException as VBARuntimeException;
                    if (null != vbaE)
                    {
                        vbaE.SetDescriptionInfo(this.ModuleName, method.Method.Name, null);
                    }
                }
                throw;
            }

        }

        /// <summary>
        /// ユーザ定義型向けプロパティの呼出し向けメソッド
        /// </summary>
        /// <param name="result">利用者が入力して再利用できる呼出し情報インスタンス</param>
        /// <param name="propertyOrMethodName">プロパティ名またはメソッド名</param>
        /// <returns>取得した情報インスタンスが有効でない場合は、falseを返す。それ以外はtrue。</returns>
        public bool GetLateInvokeInfo(out CustomFuncDesc result, string propertyOrMethodName)
        {
            // result stays null whenever false is returned.
            result = null;

            // A field yields a synthetic descriptor flagged IsField, with the caller's spelling as
            // FuncName and the declared field name as InternalFuncName.
            FieldInfo field = this.GetFieldInfo(propertyOrMethodName);
            if (null != field)
            {
                result = new CustomFuncDesc();
                result.Initialize();
                result.FuncName = propertyOrMethodName;
                result.InternalFuncName = field.Name;
                result.IsField = true;
                return true;
            }

            string methodName = propertyOrMethodName;
            // Procedures are tried in this order: the name as given, then Property Get, then
            // Property Set, then Property Let; the first one found supplies the descriptor.
            RuntimeMethodInfo rtMethod = this.GetMethod(methodName);
            if (null == rtMethod)
            {
                rtMethod = this.GetMethod(RuntimeModuleBase.GetPropertyGetterName(propertyOrMethodName));
                if (null == rtMethod)
                {
                    rtMethod = this.GetMethod(RuntimeModuleBase.GetPropertyLetterSetterName(propertyOrMethodName, false));
                }
                if (null == rtMethod)
                {
                    rtMethod = this.GetMethod(RuntimeModuleBase.GetPropertyLetterSetterName(propertyOrMethodName, true));
                }
            }
            if (null != rtMethod)
            {
                result = rtMethod.GetComFuncDesc();
                return true;
            }

            return false;
        }

        /// <summary>
        /// プロパティ取得メソッドの名前を取得する。
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        /// <returns>プロパティ取得メソッド名</returns>
        public static string GetPropertyGetterName(string propertyName)
        {
            // Lowercases through the current culture, e.g. "Caption" gives "VBA$get_caption"; a
            // null name throws.
            return "VBA$get_" + propertyName.ToLower();
        }

        /// <summary>
        /// プロパティ設定メソッドの名前を取得する。
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        /// <param name="isLet">プロパティLetのメソッドを指定する場合はtrue、プロパティSetのメソッドを指定する場合はfalse。</param>
        /// <returns>プロパティ設定メソッド名</returns>
        public static string GetPropertyLetterSetterName(string propertyName, bool isLet)
        {
            // isLet picks the prefix: ("Value", true) gives "VBA$let_value" and ("Value", false)
            // gives "VBA$set_value".
            return (isLet ? "VBA$let_" : "VBA$set_") + propertyName.ToLower();
        }

        /// <summary>
        /// イベントの通知
        /// </summary>
        /// <param name="objMng">オブジェクト管理テーブル</param>
        /// <param name="eventName">イベント名</param>
        /// <param name="paramValues">引数の集合</param>
        /// <param name="copyBack">変数のコピーバック制御ビット集合</param>
        public void RaiseEvent(VBAObjectManager objMng, string eventName, Variant[] paramValues, bool[] copyBack)
        {
            // Raising does nothing while the instance is not Enable, the project is disposed or no
            // target was ever added.
            if (this.InstanceState != State.Enable || this.GetProject().IsDisposed || null == this.raiseEvents)
            {
                return;
            }

            StringBuilder eventProcName = new StringBuilder();
            string[] paramNames = null;

            // Null arguments become empty arrays, so a parameterless event reaches handlers with
            // zero values.
            if (null == paramValues)
            {
                paramValues = new Variant[0];
            }
            if (null == copyBack)
            {
                copyBack = new bool[0];
            }
            // A snapshot is iterated, so handlers that call AddRaiseEvent or RemoveRaiseEvent
            // while running do not break the loop; changes apply from the next raise.
            foreach (RaiseEventInfo raiseEvent in raiseEvents.ToArray())
            {
                if ((null != raiseEvent) && (null != raiseEvent.PrefixName) && (null != raiseEvent.Module))
                {
                    // The handler name is the prefix, an underscore and the event, e.g. prefix
                    // "btn" and event "Click" give "btn_Click"; targets lacking such a procedure
                    // are skipped.
                    eventProcName.Clear();
                    eventProcName.Append(raiseEvent.PrefixName);
                    eventProcName.Append("_");
                    eventProcName.Append(eventName);

                    RuntimeMethodInfo method = raiseEvent.Module.GetMethod(eventProcName.ToString());
                    if (null != method)
                    {
                        // The handler runs through the target module's own LateInvoke with
                        // positional arguments only and its result ignored; every handler receives
                        // the same paramValues and copyBack arrays.
                        raiseEvent.Module.LateInvoke(objMng, method, paramValues, paramNames, copyBack, true);
                    }
                }
            }
        }

        /// <summary>
        /// 継承元のフォームをLoadする
        /// プロジェクトから直接コールしないAPIを中継する
        /// </summary>
        internal void Load()
        {
            // Each of these form relays needs a UserForm base object and raises error 361 for a
            // module that has none.
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            form.__Load();
        }

        /// <summary>
        /// 継承元のフォームをHideする
        /// プロジェクトから直接コールしないAPIを中継する
        /// UnloadModeでの戻るための再呼出し
        /// </summary>
        internal void Hide()
        {
            // Same error 361 guard as Load before the form is hidden.
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            form.Hide();
        }

        /// <summary>
        /// 継承元のフォームのQueryCloseを行う
        /// プロジェクトから直接コールしないAPIを中継する
        /// </summary>
        /// <returns>戻り値</returns>
        internal bool QueryClose()
        {
            // Returns whatever the form's __QueryClose reports; a module without a form raises 361
            // instead.
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            return form.__QueryClose();
        }

        /// <summary>
        /// 継承元のフォームのTerminateを行う
        /// プロジェクトから直接コールしないAPIを中継する
        /// </summary>
        internal void Terminate()
        {
            // Same error 361 guard before the form's __Terminate runs.
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            form.__Terminate();
        }

        /// <summary>
        /// 継承元のフォームのUnloadの再入管理を取得する。
        /// プロジェクトから直接コールしないAPIを中継する
        /// </summary>
        /// <returns>再入管理状態</returns>
        internal bool getUnloadPrcessing()
        {
            // The flag is held by the form itself, so getUnloadPrcessing and setUnloadPrcessing
            // read and write that form's state and need the form to exist.
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            return form.__UnloadPrcessing;
        }

        /// <summary>
        /// 継承元のフォームのUnloadの再入管理を設定する。
        /// プロジェクトから直接コールしないAPIを中継する
        /// </summary>
        /// <param name="processing">再入管理状態</param>
        internal void setUnloadPrcessing(bool processing)
        {
            UserForm form = this.GetUserForm();
            VBARuntimeException.EnsureNotNull(form, 361);

            form.__UnloadPrcessing = processing;
        }

        /// <summary>
        /// キャンセル要求が通知された場合にVBAマクロを中断させるかどうかチェックする
        /// </summary>
        public void CheckCanceledForce()
        {
            // CheckCanceledForce and CheckCanceled differ only in the bForce value passed on to
            // the environment.
            this.CheckCanceledInner(true);
        }

        /// <summary>
        /// キャンセル要求が通知された場合にVBAマクロを中断させるかどうかチェックする
        /// </summary>
        public void CheckCanceled()
        {
            this.CheckCanceledInner(false);
        }

         /// <summary>
        /// キャンセル要求が通知された場合にVBAマクロを中断させるかどうかチェックする
        /// </summary>
        /// <param name="bForce">強制的にチェックする場合はtrue</param>
        internal void CheckCanceledInner(bool bForce)
        {
            // 中断フラグが設定されている場合に例外を発生させる
            if (this.GetProject().EndingProcedure || this.GetProject().RequestEnd)
            {
                // An end request recorded on the project is acted on through
                // ControlStatement.EndInnder before the environment's cancel check is reached.
                ControlStatement.EndInnder();
            }

            // The environment comes from the project, and the environment check is skipped when it
            // is null.
            RuntimeVBAEnvironment vbaEnv = this.GetEnvironment();
            if (null != vbaEnv)
            {
                vbaEnv.CheckCanceled(bForce);                 
            }
        }
      
    }

}
