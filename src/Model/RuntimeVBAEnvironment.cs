/*
 * Holds the state of one VBA execution environment: projects registered by name, global objects
 * from the host and a form global object, and a type-library manager. The global objects are
 * wrapped as IVBAComObject, with an Add call paired with a Release call. NewObject creates COM
 * objects through a collection path or through type libraries and can hand them to an object
 * manager. Error display goes through ShowMessageBox, which shows a dialog and then resets or
 * stops the project through CleanProject. Cancel-key polling combines a 1.5-second timer that
 * raises a flag with static key-state fields read through GetAsyncKeyState, and CheckCanceled
 * prompts, ends execution or raises a runtime error. Dispose stops the timer and releases
 * projects, globals and caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using VBARuntime.Runtime;
using VBARuntime.Util;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace VBARuntime.Model
{

    /// <summary>
    ///     VBA（ExcelやPowerpointで使用可能なマクロ言語）言語の実行環境定義クラス
    ///     
    /// </summary>
    public class RuntimeVBAEnvironment : IDisposable
    {
        /// <summary>
        /// プロジェクト名 vs プロジェクト
        /// </summary>
        private Dictionary<string, RuntimeProject> projects = new Dictionary<string, RuntimeProject>();

        /// <summary>
        /// すべてのプロジェクトが参照可能な、グローバルオブジェクトつまりは、VBAマクロのホストアプリケーション標準で実装されているオブジェクト（たとえばPowerpointであれば、Powerpointアプリケーション、ExcelであればExcelアプリケーション）を保持する
        /// </summary>
        private Dictionary<string, IVBAComObject> globalObjects;

        /// <summary>
        /// フォームから参照できるグローバルオブジェクト
        /// </summary>
        private IVBAComObject formGlobalObject;

        /// <summary>
        /// キー入力によるキャンセルの対象プロセス情報
        /// </summary>
        private Process vbaProcess;

        /// <summary>
        /// キー入力によるキャンセルのモード
        /// </summary>
        public enum EnableCancelKeyBehavior
        {
            /// <summary>キー入力によるキャンセルは無効である</summary>
            Disabled,
            /// <summary>キー入力によるキャンセルでマクロ処理を中断する</summary>
            Interrupt,
            /// <summary>キー入力によるキャンセルでエラー処理を起動する</summary>
            ErrorHandler,
        }
        /// <summary>キー入力によるキャンセル要否チェック定期実行タイマー</summary>
        private System.Threading.Timer notifyCancelCheckTimingTimer = null;
        /// <summary>
        /// This is true only after the timer was created successfully. IsCanceled uses it to choose
        /// between the timer-flag path and the time-throttled path.
        /// </summary>
        private bool enabledNotifyCancelCheckTimingTimer = false;

        /// <summary>キャンセルチェック要求</summary>
        private bool needCancelCheck = false;
        /// <summary>
        /// Backing field of EnableCancelKey; writes go through the setter, which also clears key
        /// state.
        /// </summary>
        RuntimeVBAEnvironment.EnableCancelKeyBehavior enableCancelKey;

        //  ブレーク開放用の時刻
        private static long escDelayStart = 0;
        // 最終チェック時刻（定期実行タイマー機能なしの場合に利用）
        private static long lastCheckedTicks = DateTime.Now.Ticks;
        // 状態クリア要求
        private static bool requestClearAndDelayEscapeKeyState = false;
        /// <summary>
        /// These key-check fields are static, so every environment in the process shares them,
        /// unlike needCancelCheck, which belongs to each instance. Each request flag is set by its
        /// public Clear method and carried out at the next IsCanceledInner2.
        /// </summary>
        private static bool requestClearKeyState = false;

        /// <summary>コンパイルテストモードであることを示すフラグ</summary>
        private static bool compileTestMode = false;


        /// <summary>
        ///VBAマクロで呼び出されるユーザ定義関数を呼び出して実行中の場合はtrue、それ以外はfalse
        /// </summary>
        private bool userDefinedFunctionRunning = false;

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it affect this
        /// environment.
        /// </summary>
        internal Dictionary<string, RuntimeProject> GetProjects()
        {
            return projects;
        }

        // Getter/Setter
        /// <summary>Collectionの生成にVBAのCollectionを使うかどうかのフラグ</summary>
        public bool UsesVBACollection { get; set; }

        /// <summary>アクティブなプロジェクト</summary>
        public RuntimeProject ActiveProject { get; set; }

        /// <summary>タイプライブラリマネージャ</summary>
        public TypeLibManager TypeLibManager { get; set; }

        /// <summary>MessageBoxのキャプションなどに利用する共通名称</summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// キー入力によるキャンセルの対象となるプロセス情報の取得
        /// </summary>
        private Process Process
        {
            // The first read caches the current process. Later reads call Refresh so that
            // MainWindowHandle reflects the window that exists now.
            get
            {
                if (null == vbaProcess)
                {
                    vbaProcess = Process.GetCurrentProcess();
                }
                else
                {
                    vbaProcess.Refresh();
                }
                return vbaProcess;
            }
        }

        /// <summary>
        ///     VBAデバッガ機能の利用と、プログラム中断時のエラーダイアログ送出を抑制するためのフラグ
        /// </summary>
        public bool IsVBADebugMode { get; set; }

        /// <summary>
        /// VBAソースのデバッグ用フォルダのルートフルパスを返す
        /// もし、現在の環境に指定されていなかったら、空文字列を返す
        /// </summary>
        /// <returns></returns>
        public string VBADebugFolder { get; set; } = string.Empty;

        /// <summary>
        /// VBAソースのデバッグ用フォルダを作成し、フォルダ完全パスを返す
        /// 環境に VBAソースのデバッグ用フォルダの指定がなかったら、システムのテンポラリフォルダを利用する
        /// </summary>
        /// <param name="projectName"></param>
        /// <returns>作成した、プロジェクト固有デバッグフォルダのフルパス</returns>
        public string CreateVBAFolder(string projectName)
        {
            // A null or empty project name creates nothing and gives an empty string.
            if (null == projectName || 0 == projectName.Length) { return string.Empty; }

            string folderPath = this.VBADebugFolder;
            // With no debug folder configured, fixed subfolders under the system temp path are
            // used. Example: a debug folder of "D:\dbg" and project "P" give "D:\dbg\P".
            if (0 == folderPath.Length)
            {
                folderPath = System.IO.Path.GetTempPath();
                folderPath = System.IO.Path.Combine(folderPath, "WelmeTec", "VBASource");
            }
            folderPath = System.IO.Path.Combine(folderPath, projectName);

            if (!System.IO.Directory.Exists(folderPath))
            {
                // CreateDirectory also creates any missing parent folders, so the temp subfolders
                // need not exist beforehand.
                System.IO.Directory.CreateDirectory(folderPath);
            }

            return folderPath;
        }

        /// <summary>
        /// エラー時のスタックトレース用のログ表示機能の利用と取りやめのフラグ
        /// </summary>
        public bool StackProcedureTrace { get; set; } = false;

        /// <summary>
        /// 実行中の手続き情報
        /// </summary>
        private LinkedList<string> ExecutingProcedureInfoList { get; set; }
        /// <summary>
        /// 実行中の手続き情報を追加する
        /// </summary>
        /// <param name="procedureInfo">手続き情報</param>
        public void AddExecutingProcedureInfo(string procedureInfo)
        {
            // Push, pop and clear all do nothing while tracing is off. Entries pushed while it was
            // on therefore stay if it is switched off mid-run.
            if (!this.StackProcedureTrace) { return; }

            if (null == ExecutingProcedureInfoList) { ExecutingProcedureInfoList = new LinkedList<string>(); }
            ExecutingProcedureInfoList.AddLast(procedureInfo);
        }
        /// <summary>
        /// 最後に追加した手続き情報を削除する
        /// </summary>
        public void PopExecutingProcedureInfo()
        {
            if (!this.StackProcedureTrace) { return; }

            // Popping an empty or never-created list is ignored.
            if (null != ExecutingProcedureInfoList && 0 < ExecutingProcedureInfoList.Count)
            {
                ExecutingProcedureInfoList.RemoveLast();
            }
        }
        /// <summary>
        /// 追加した手続き情報をすべて削除する
        /// </summary>
        public void ClearExecutingProcedureInfos()
        {
            if (!this.StackProcedureTrace) { return; }

            if (null != ExecutingProcedureInfoList)
            {
                ExecutingProcedureInfoList.Clear();
            }
        }
        /// <summary>
        /// 実行中の手続きの情報を組み立て、本メソッド呼び出しまでに積まれた実行中手続き情報を番号付きで連結した文字列を返す
        /// </summary>
        /// <returns></returns>
        public string CreateExecutingProcedureInfos()
        {
            // Gives null, not an empty string, when tracing is off. Example: entries "A" and "B"
            // give "(1)A\n(2)B", and no entries give "".
            if (!this.StackProcedureTrace) { return null; }

            StringBuilder builder = new StringBuilder();
            if (null != ExecutingProcedureInfoList)
            {
                int i = 1;
                foreach (string prproInfo in ExecutingProcedureInfoList)
                {
                    if (0 < builder.Length) { builder.Append("\n"); }
                    builder.Append("(");
                    builder.Append(i);
                    builder.Append(")");
                    builder.Append(prproInfo);
                    i++;
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// VBA実行環境を生成する
        /// </summary>
        public RuntimeVBAEnvironment()
        {
            this.TypeLibManager = new TypeLibManager();
            // Assigning through the property runs ClearKeyState(true), so construction already
            // reads the Esc and Cancel key states once.
            this.EnableCancelKey = RuntimeVBAEnvironment.EnableCancelKeyBehavior.Interrupt;
            this.UsesVBACollection = true;
        }

        /// <summary>
        /// グローバルオブジェクトがひとつでも登録されているかどうかを返す
        /// </summary>
        /// <returns>グローバルオブジェクトがひとつでも登録されていたらtrue、されていなければfalse</returns>
        public bool HasGlobalObject()
        {
            // Counts entries even when their stored wrapper is null.
            return null != this.globalObjects && 0 < this.globalObjects.Count;
        }

        /// <summary>
        /// グローバルオブジェクト取得
        /// </summary>
        /// <param name="typeLibKey"></param>
        /// <param name="interfaceGuid">IID（Interface type Guid）</param>
        /// <returns>グローバルオブジェクト</returns>
        public IVBAComObject GetGlobalObject(string typeLibKey, string interfaceGuid)
        {

            // The key is typeLibKey, '_', and interfaceGuid, for example "Lib_{guid}". It matches
            // case-insensitively, because the dictionary uses OrdinalIgnoreCase.
            StringBuilder builder = new StringBuilder();
            builder.Append(typeLibKey);
            builder.Append('_');
            builder.Append(interfaceGuid);

            string key = builder.ToString();

            IVBAComObject result = null;
            if (null != this.globalObjects)
            {
                this.globalObjects.TryGetValue(key, out result);
            }

            return result;
        }

        /// <summary>
        /// グローバルオブジェクト登録
        /// </summary>
        /// <param name="typeLibKey"></param>
        /// <param name="interfaceGuid"></param>
        /// <param name="globalObject"></param>
        public void SetGlobalObject(string typeLibKey, string interfaceGuid, object globalObject)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(typeLibKey);
            builder.Append('_');
            builder.Append(interfaceGuid);

            string key = builder.ToString();

            // 既に登録されていた場合は登録を解除する
            if (null != this.globalObjects)
            {
                IVBAComObject oldValue = null;
                // An object already registered under the same key is released before it is
                // replaced, keeping Add and Release balanced.
                if (this.globalObjects.TryGetValue(key, out oldValue))
                {
                    if (null != oldValue) { oldValue.Release(); }
                    this.globalObjects.Remove(key);
                }
            }

            // A null object only unregisters the existing entry.
            if (null == globalObject) { return; }

            //最後にRelease メソッドを呼ばないといけない
            this.globalObjects = this.globalObjects ?? new Dictionary<string, IVBAComObject>(StringComparer.OrdinalIgnoreCase);
            // The wrapper may be null and is still stored. GetGlobalObject then returns null for
            // that key, yet HasGlobalObject counts it.
            IVBAComObject comObject = VBAInteropUtil.CreateIVBAComObjectFunction(globalObject);
            if (null != comObject) { comObject.Add(); }
            this.globalObjects.Add(key, comObject);
        }

        // グローバルオブジェクトの解放を行う
        public void ClearGlobalObjects()
        {
            // Releases every stored wrapper but keeps the dictionary instance for later
            // registrations.
            if (null == this.globalObjects) { return; }
            foreach (IVBAComObject com in this.globalObjects.Values)
            {
                if (null != com) { com.Release(); }
            }
            this.globalObjects.Clear();
        }

        /// <summary>
        /// フォーム用のグローバルオブジェクト取得
        /// </summary>
        /// <returns></returns>
        public IVBAComObject GetFormGlobalObject()
        {
            return this.formGlobalObject;
        }

        /// <summary>
        /// フォーム用のグローバルオブジェクトを設定する
        /// </summary>
        /// <param name="formGlobalObject"></param>
        public void SetFormGlobalObject(object formGlobalObject)
        {
            // The previous object is released first. Dispose passes null here to release the
            // current one.
            if (null != this.formGlobalObject)
            {
                this.formGlobalObject.Release();
                this.formGlobalObject = null;
            }
            this.formGlobalObject = VBAInteropUtil.CreateIVBAComObjectFunction(formGlobalObject);
            if (null != this.formGlobalObject)
            {
                this.formGlobalObject.Add();
            }
        }

        /// <summary>呼び出し元の関数等でキャッチした例外に応じて終了処理を行う。</summary>
        /// <param name="ex">例外</param>
        /// <param name="pro">対象プロジェクト</param>
        public void CheckEndException(VBARuntimeEndException ex, RuntimeProject pro)
        {
            // 終了処理
            CleanProject(pro, ex.NeedCleanProject);
        }

        /// <summary>エラーメッセージをメッセージボックスで表示し、終了処理を行う</summary>
        public void ShowMessageBox(VBARuntimeException ex, RuntimeProject pro)
        {
            //コンパイルテストモード中ならば、送出する
            if (RuntimeVBAEnvironment.compileTestMode)
            {
                // In compile-test mode the exception goes back to the caller, with no dialog and
                // no project cleanup.
                throw ex;
            }
            // While a user-defined function runs, both the dialog and CleanProject are skipped.
            if (this.userDefinedFunctionRunning) { return; }

            if (null == ex) { return; }
            bool isShowFlag;
            isShowFlag = true;
            if (this.IsVBADebugMode)
            {
                // In debug mode the dialog is suppressed when the exception reports one was
                // already shown; cleanup still runs.
                if (ex.ShownErrorDialog != false) { isShowFlag = false; }
            }
            Process process = Process;
            if (null != process)
            {
                // The process's main window becomes the dialog owner. With no main window, the
                // handle is zero and the ownerless MessageBox below is used instead.
                IntPtr hwnd = process.MainWindowHandle;
                if (!IntPtr.Zero.Equals(hwnd))
                {
                    if (isShowFlag) { MessageBox.Show(new WindowHandleWrapper(hwnd), ex.CreateMessage(), this.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Hand); }

                    // 終了処理
                    CleanProject(pro, ex.NeedCleanProject);
                    return;
                }
            }
            if (isShowFlag) { MessageBox.Show(ex.CreateMessage(), this.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            // 終了処理
            CleanProject(pro, ex.NeedCleanProject);
        }

        /// <summary>プロジェクトの状態をクリーンな状態に戻す</summary>
        /// <param name="pro">対象プロジェクト</param>
        /// <param name="needCleanProject">クリアフラグ</param>
        private void CleanProject(RuntimeProject pro, bool needCleanProject)
        {
            // needCleanProject chooses a full Initialise. Otherwise the running procedure is
            // flagged to end and the user forms are hidden.
            if (pro == null) { return; }
            if (needCleanProject)
            {
                // プロジェクトの初期化
                pro.Initialise();
            }
            else
            {
                // プロジェクトの手続きを終了指示
                // ユーザーフォームを閉じる
                if (pro.ExecutingProcedure)
                {
                    // EndingProcedure is set only when a procedure is executing, but forms are
                    // hidden either way.
                    pro.EndingProcedure = true;
                }
                pro.HideAllUserForm();
            }
        }

        // プロジェクトの管理

        /// <summary>
        /// プロジェクトを登録する
        /// </summary>
        /// <param name="name">プロジェクト名</param>
        /// <param name="project">プロジェクト情報</param>
        public void AddProject(string name, RuntimeProject project)
        {
            // Dictionary.Add throws ArgumentException for a name already present. Project names
            // compare case-sensitively, unlike global-object keys.
            this.projects.Add(name, project);
        }

        /// <summary>
        /// プロジェクト名を指定して、プロジェクトを削除する
        /// </summary>
        /// <param name="name">プロジェクト名</param>
        public void DeleteProject(string name)
        {
            // The project is disposed before it leaves the dictionary, and an unknown name is
            // ignored.
            RuntimeProject pro = GetProject(name);
            if (null != pro)
            {
                // プロジェクトを破棄する
                pro.Dispose();
                // プロジェクトを削除する
                this.projects.Remove(name);
            }
        }

        /// <summary>
        /// プロジェクト名を指定して、プロジェクトの情報を取得する
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public RuntimeProject GetProject(string name)
        {
            // A missing name gives null rather than an exception.
            if (this.projects.ContainsKey(name))
            {
                return this.projects[name];
            }
            return null;
        }

        /// <summary>タイプライブラリの別名</summary>
        public System.Collections.Generic.Dictionary<string, string> TypeLibAlias = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// オブジェクトの生成る
        /// </summary>
        /// <param name="objMng">オブジェクトのマネージャー</param>
        /// <param name="typeLibKey">ライブラリーのキー</param>
        /// <param name="typeGuid">型GUID</param>
        /// <returns></returns>
        public IVBAComObject NewObject(string typeLibKey, string typeGuid, VBAObjectManager objMng)
        {
            object newObj = null;

            // A malformed GUID string makes the Guid constructor throw FormatException before any
            // object is created.
            Guid guid = new Guid(typeGuid);

            // Collectionだったら
            if (this.UsesVBACollection && VBAInteropUtil.VBAObjectCollectionGuid.Equals(guid))
            {
                // The Collection type is created from a different class GUID and then set up
                // through a call on it. The returned object, not the created one, becomes the
                // result.
                newObj = VBAInteropUtil.CoCreateInstanceFunction(VBAInteropUtil.JsCollectionGuid, true);
                if (null != newObj)
                {
                    object obj = newObj;
                    // An extra reference is held on obj during the set-up call and dropped in the
                    // finally block, even if the call throws.
                    VBAObjectManager.AddRefOfObject(obj);
                    try
                    {
                        Variant vObj = Variant.CreateObject(obj);
                        // 初期化を行う
                        Variant result = VBAInteropUtil.EarlyCallFunction(vObj, objMng, 1610809344,
                            null, null, null, false);
                        object procRet = result.GetObject();
                        // オブジェクトの親参照設定
                        if (obj is IVBAComObject && procRet is IVBAComObject)
                        {
                            ((IVBAComObject)procRet).SetParent((IVBAComObject)obj);
                        }
                        // obj is released in the finally block, so procRet, which got obj as
                        // parent when both are IVBAComObject, is what the caller keeps.
                        newObj = procRet;
                    }
                    finally
                    {
                        VBAObjectManager.ReleaseRefOfObject(obj);
                    }
                }
            }
            else
            {
                // A type library or type info that cannot be found leaves newObj null, which leads
                // to error 450 below.
                ITypeLib typeLib = this.TypeLibManager.GetTypeLib(typeLibKey);
                if (null != typeLib)
                {
                    ITypeInfo outTypeInfo;
                    typeLib.GetTypeInfoOfGuid(ref guid, out outTypeInfo);
                    if (null != outTypeInfo)
                    {
                        try
                        {
                            // IUnknown is the interface asked for. CreateInstance takes the IID by
                            // ref, so a local Guid is built.
                            Guid riid = new Guid(VBAInteropUtil.IUnknownGuid.ToByteArray());
                            outTypeInfo.CreateInstance(null, ref riid, out newObj);
                        }
                        catch (COMException comEx)
                        {
                            // EnsureHRESULT turns the COM failure code into a runtime error. If it
                            // returns instead, newObj stays null and error 450 follows.
                            VBAInteropUtil.EnsureHRESULT(comEx.ErrorCode);
                        }
                        finally
                        {
                            // The type info is released whether creation succeeded or failed.
                            Marshal.ReleaseComObject(outTypeInfo);
                        }
                    }
                }
            }

            if (null == newObj)
            {
                throw VBARuntimeException.CreateException(450);
            }

            // オブジェクトをランタイムで管理する
            if (null != objMng)
            {
                // With a manager, the object it registers is returned and must be an
                // IVBAComObject, otherwise error 430. Without a manager, the object is only
                // wrapped.
                newObj = objMng.AddOfObject(newObj);
                VBARuntimeException.Ensure(newObj is IVBAComObject, 430);
                return (IVBAComObject)newObj;
            }
            else
            {
                return VBAInteropUtil.CreateIVBAComObjectFunction(newObj);
            }
        }

        /// <summary>
        /// The timer is created once per environment, until Dispose, with a 0 ms start and a 1500
        /// ms period. Every call resets the check flag and both static clear requests. If creation
        /// fails, it is only logged, and IsCanceled falls back to time throttling.
        /// </summary>
        public void StartCancelTimer()
        {
            // メイン処理開始時にのみログ出力有無を更新する
            MacroErrInfoUtil.UpdateIsLogging();

            if (this.notifyCancelCheckTimingTimer == null)
            {
                // キー入力によるキャンセルチェックの必要性を定期的に通知
                // するタイマを設定
                try
                {
                    this.notifyCancelCheckTimingTimer = new System.Threading.Timer(NotifyCancelCheckTiming, this, 0, 1500);
                    this.enabledNotifyCancelCheckTimingTimer = true;
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.ExceptionLog("VBA Check Timer: Error TimerStart: ", ex);
                }
            }
            this.needCancelCheck = false;
            requestClearAndDelayEscapeKeyState = false;
            requestClearKeyState = false;
        }
        /// <summary>
        /// Runs on a thread-pool thread and only raises needCancelCheck, which IsCanceled consumes.
        /// Exceptions are swallowed so a timer tick never throws.
        /// </summary>
        public static void NotifyCancelCheckTiming(object runtimeVBAEnv)
        {
            try
            {
                RuntimeVBAEnvironment that = runtimeVBAEnv as RuntimeVBAEnvironment;
                if (null != that)
                {
                    if (!that.needCancelCheck)
                    {
                        that.needCancelCheck = true;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// マクロ処理にともなって生成されたオブジェクトなどの終了処理を行う
        /// </summary>
        public void Dispose()
        {
            if (null != this.notifyCancelCheckTimingTimer)
            {
                //キー入力によるキャンセルチェックの必要性を定期的に通知 しているタイマの停止する
                try
                {
                    // The timer is stopped before disposal so no further ticks fire, and each step
                    // logs and continues on failure.
                    this.notifyCancelCheckTimingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.ExceptionLog("VBA Check Timer: Error TimerEnd:", ex);
                }
                try
                {
                    this.notifyCancelCheckTimingTimer.Dispose();
                }
                catch (Exception ex)
                {
                    MacroErrInfoUtil.ExceptionLog("VBA Check Timer: Error Dispose:", ex);
                }
                this.notifyCancelCheckTimingTimer = null;
                this.enabledNotifyCancelCheckTimingTimer = false;
            }

            // キー入力によるキャンセルチェックの停止処理
            this.needCancelCheck = false;
            // These are static, so disposing one environment also drops pending clear requests for
            // any other environment.
            requestClearAndDelayEscapeKeyState = false;
            requestClearKeyState = false;

            // 管理しているプロジェクトすべてに対して終了処理を行う
            foreach (RuntimeProject pro in this.projects.Values)
            {
                // Every project is disposed, then the dictionary is emptied, so later GetProject
                // calls give null.
                pro.Dispose();
            }
            this.projects.Clear();

            //グローバルオブジェクトの解放
            ClearGlobalObjects();

            //フォームのグローバルオブジェクトも解放
            SetFormGlobalObject(null);

            //タイプライブラリマネージャーも disponse の対象
            this.TypeLibManager.Dispose();

            //キー入力によるキャンセルの対象プロセスから取得したプロセス情報
            this.vbaProcess = null;

            //Type / TypeInfo(COM)のキャッシュの削除
            VBARuntime.Util.VBAInteropUtil.ClearComCacheFunction();
        }

        /// <summary>
        /// キー入力のよるキャンセルのモードの取得・設定
        /// </summary>
        public RuntimeVBAEnvironment.EnableCancelKeyBehavior EnableCancelKey
        {
            get
            {
                return this.enableCancelKey;
            }
            set
            {
                // Each mode change forces a key-state clear, so a key press made before the change
                // does not count as a cancel afterwards.
                this.enableCancelKey = value;
                ClearKeyState(true);
            }
        }

        #region キーキャンセル

        /// <summary>
        /// The high bit of the result means the key is down now; the low bit means it was pressed
        /// since the previous call, and each call resets that bit. The clear methods rely on this
        /// by reading and discarding the result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern int GetAsyncKeyState(int vKey);

        /// <summary>
        /// hWnd zero means messages for any window of the calling thread; the last argument 1 is
        /// PM_REMOVE, so matched messages are taken off the queue.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool PeekMessage(
             out Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);

        // System.Windows.Forms.Messageと構造体名が被っていたため
        private struct Message
        {
            /// <summary>
            /// The fields follow the Win32 MSG layout in order, which marshalling of the out
            /// argument requires.
            /// </summary>
            public IntPtr hWnd;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point pt;
        }

        static RuntimeVBAEnvironment()
        {
            escDelayStart = 0;
            lastCheckedTicks = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Escキーの状態を初期化し、Escキーが押されていた場合はその時刻を記録する
        /// </summary>
        public static void ClearAndDelayEscapeKeyState(bool bForce)
        {
            // A forced call clears now. Either way the request flag is left set, so the next check
            // clears once more.
            if (bForce)
            {
                ClearAndDelayEscapeKeyStateInner();
            }
            if (!requestClearAndDelayEscapeKeyState)
            {
                // キャンセルチェックタイミングで Escキー初期化要求
                requestClearAndDelayEscapeKeyState = true;
            }
        }
        /// <summary>
        /// If Esc is down at this moment, its time is recorded so IsCanceledInner2 ignores Esc for
        /// a short while; otherwise the delay is switched off.
        /// </summary>
        private static void ClearAndDelayEscapeKeyStateInner()
        {
            requestClearAndDelayEscapeKeyState = false;
            int state = GetAsyncKeyState((int)Keys.Escape);
            if ((0x8000 & state) != 0)
            {
                escDelayStart = DateTime.Now.Ticks;
            }
            else
            {
                escDelayStart = 0;
            }
        }

        /// <summary>
        /// キー入力キャンセル用のキーの状態をクリアする
        /// </summary>
        public static void ClearKeyState(bool bForce)
        {
            // As with the Esc method, a forced call clears immediately and also leaves a request
            // that repeats the clear at the next check.
            if (bForce)
            {
                ClearKeyStateInner();
            }
            if (!requestClearKeyState) { requestClearKeyState = true; } // キャンセルチェックタイミングでキー状態初期化要求
        }
        private static void ClearKeyStateInner()
        {
            requestClearKeyState = false;
            // The results are discarded; the reads only reset each key's "pressed since last call"
            // bit.
            GetAsyncKeyState((int)Keys.Escape);
            GetAsyncKeyState((int)Keys.Cancel);
        }

        /// <summary>
        /// キー入力キャンセルの要求の有無をチェック
        /// </summary>
        /// <param name="bForce"></param>
        /// <returns></returns>
        public bool IsCanceled(bool bForce)
        {
            if (this.enabledNotifyCancelCheckTimingTimer)
            {
                // On the timer path, keys are read at most once per tick. For example, 1000 calls
                // within 1.5 seconds check keys only on the first call after the tick, because
                // that call consumes the flag.
                if (!this.needCancelCheck) { return false; }
                this.needCancelCheck = false;
                return IsCanceledInner2(bForce);
            }
            else
            {
                return IsCanceledInner1(bForce);
            }
        }

        /// <summary>
        /// 前回チェックから一定時間経過していればキャンセルチェックを行う
        /// </summary>
        private bool IsCanceledInner1(bool bForce)
        {
            // The value 1,000,000 ticks equals 0.1 seconds. lastCheckedTicks is updated in
            // finally only when the check is made, so steady calls still reach it.
            if (DateTime.Now.Ticks - lastCheckedTicks < 1000000) //0.1 sec 
            {
                return false; // 前回チェックから間もない
            }
            try
            {
                return IsCanceledInner2(bForce);
            }
            finally
            {
                lastCheckedTicks = DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// キー入力キャンセルの要求のチェック
        /// </summary>
        /// <param name="bForce"></param>
        private bool IsCanceledInner2(bool bForce)
        {
            // Pending clear requests are carried out first, so their reads reset the key bits
            // before this check reads them.
            if (requestClearAndDelayEscapeKeyState)
            {
                ClearAndDelayEscapeKeyStateInner();
            }
            if (requestClearKeyState)
            {
                ClearKeyStateInner();
            }

            // チェック（呼び出し頻度の抑制は、呼び出し側にて実施）
            int state;

            // Esc is read when forced or when no delay is running; forcing also ends a running
            // delay.
            if (bForce || 0 == escDelayStart)
            {
                escDelayStart = 0;
                state = GetAsyncKeyState((int)Keys.Escape);
                // Any nonzero state counts, including only the "pressed since last call" bit.
                if (0 != state)
                {
                    return true;
                }
            }

            if (0 != escDelayStart)
            {
                // 100000 ticks is 10 ms. Example: Esc held at a clear at time t; a check at t+5 ms
                // ignores Esc; at t+12 ms the state is discarded and the delay ends; the next
                // check reads Esc normally.
                if (100000 < DateTime.Now.Ticks - escDelayStart)
                {
                    escDelayStart = 0;
                    // 一定時間経過したらEscキーの状態を読み捨てる
                    GetAsyncKeyState((int)Keys.Escape);
                }
            }
            // The Cancel key is checked on every pass, whatever the Esc delay is doing.
            state = GetAsyncKeyState((int)Keys.Cancel);
            return (0 != state);
        }

        /// <summary>
        /// キー入力キャンセルの要求の有無をチェックし、要求があった場合は、処理を中断させる
        /// </summary>
        /// <param name="bForce"></param>
        public void CheckCanceled(bool bForce)
        {
            //キー入力キャンセルを行わない場合は何もしない
            if (EnableCancelKeyBehavior.Disabled == EnableCancelKey)
            {
                return;
            }

            // IsCanceled applies its own throttling, so most calls return here without reading any
            // key.
            if (!IsCanceled(bForce))
            {
                return;
            }

            CheckCanceledInner(bForce);
        }

        private void CheckCanceledInner(bool bForce)
        {
            // モードにより処理を変更
            if (EnableCancelKeyBehavior.Interrupt == EnableCancelKey)
            {
                // In Interrupt mode the user is asked whether to continue.
                MacroErrInfoUtil.InfoLog("CancelKey: interrupted.");
                MsgBoxResult answer = Interaction.MsgBox("キー入力によってマクロ実行が停止しました。\n処理を継続しますか？", MsgBoxStyle.YesNo, ApplicationName);
                // The clear runs after the dialog closes, so the key press that led to the prompt,
                // and any made while it was open, are not taken as a new cancel.
                ClearKeyState(true);
                if (MsgBoxResult.Yes != answer)
                {
                    MacroErrInfoUtil.InfoLog("CancelKey: aborted.");
                    // Any answer other than Yes calls ControlStatement.EndInnder.
                    ControlStatement.EndInnder();
                }
                MacroErrInfoUtil.InfoLog("CancelKey: continued.");
                return;
            }

            // From here on this is ErrorHandler mode, since Disabled returned earlier and
            // Interrupt returned above.
            ClearKeyState(true);

            // ErrorHandlerモードなので、この時点までに送出された
            // 押しっぱなしで溜まったメッセージを取って破棄する。

            bool ret;
            Message msg;
            do
            {
                // Removes matching queued messages one at a time until PeekMessage finds none, so
                // a held key does not replay queued key presses later.
                ret = PeekMessage(out msg, IntPtr.Zero, /*WM_KEYFIRST*/0x100, /*WM_KEYFIRST*/0x100, /*PM_REMOVE*/1);
            } while (ret);

            // Raises runtime error 18 through ThrowException, so the running code's error handling
            // receives it.
            VBARuntimeException.ThrowException(18);
            return;
        }

        #endregion

        internal static bool IsCompileTestMode()
        {
            // The flag is static, so it affects ShowMessageBox in every environment in the
            // process.
            return RuntimeVBAEnvironment.compileTestMode;
        }

        /// <summary>
        /// VBAコードの文法チェックを行うモード
        /// </summary>
        public static void SetCompileTestMode()
        {
            // Nothing in this class sets the flag back to false.
            RuntimeVBAEnvironment.compileTestMode = true;
        }

        /// <summary>
        ///VBAマクロで呼び出されるユーザ定義関数を呼び出して実行中の場合はtrue、それ以外はfalse
        /// ユーザ定義関数を呼び出して実行中の状態かを取得する
        /// </summary>
        /// <returns></returns>
        public bool IsUserDefinedFunctionRunning()
        {
            return this.userDefinedFunctionRunning;
        }

        /// <summary>
        ///ユーザ定義関数を呼び出して実行中の状態かを設定する
        /// </summary>
        /// <param name="running"></param>
        public void SetUserDefinedFunctionRunning(bool running)
        {
            // While this is true, ShowMessageBox returns without a dialog or project cleanup.
            this.userDefinedFunctionRunning = running;
        }

    }
}
