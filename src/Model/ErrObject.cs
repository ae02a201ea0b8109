/*
 * Models the state of a VBA-style Err object: seven error fields, a reset, a Raise that fills the
 * fields from positional or named script arguments, and late-bound Let/Get/Call entry points that
 * dispatch on member names without regard to case. Raise then throws a VBARuntimeException whose
 * Information receives a copy of those fields. Raise and Clear both start from ClearInner, so any
 * field the caller does not supply ends up at its reset value. Name-to-ID lookups and the
 * CustomFuncDesc tables used for member metadata are built lazily on first use and then reused for
 * the life of the instance.
 */
using System;
using System.Collections.Generic;
using VBARuntime.Runtime;
using VBARuntime.Util;

namespace VBARuntime.Model
{
    /// <summary>
    /// ランタイムエラーの情報を保持するためのクラス
    /// </summary>
    public class ErrObject : IDisposable
    {
        /// <summary>Number.</summary>
        private const int PROPID_NUMBER = 0;
        /// <summary>Source.</summary>
        private const int PROPID_SOURCE = unchecked((int)0x60020002); 
        /// <summary>Description.</summary>
        private const int PROPID_DESCRIPTION = unchecked((int)0x60020004);
        /// <summary>HelpFile.</summary>
        private const int PROPID_HELPFILE = unchecked((int)0x60020006); 
        /// <summary>HelpContext.</summary>
        private const int PROPID_HELPCONTEXT = unchecked((int)0x60020008); 
        /// <summary>LastDllError.</summary>
        private const int PROPID_LASTDLLERROR = unchecked((int)0x6002000C);
        /// <summary>Raise.</summary>
        private const int MEMID_RAISE = unchecked((int)0x6002000A);
        /// <summary>Clear.</summary>
        private const int MEMID_CLEAR = unchecked((int)0x6002000B);

        /// <summary>
        /// Case-insensitive map from member name to member ID, created by the first GetMemberId
        /// call and null until then.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Collections.Generic.Dictionary<string, int> memberNames = null;

        /// <summary>
        /// Case-insensitive name lookup into the member descriptors; InitialiseFuncDesc fills this
        /// map and funcDescById together, and a non-null value here is its sign that both are
        /// ready.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Collections.Generic.Dictionary<string, VBARuntime.Util.CustomFuncDesc> funcDescByName = null;
        /// <summary>
        /// Holds the same descriptor objects as funcDescByName, keyed by member ID; each descriptor
        /// instance is shared by both maps, so a change made through one is seen through the other.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Collections.Generic.Dictionary<int, VBARuntime.Util.CustomFuncDesc> funcDescById = null;

        /// <summary>
        /// エラーの説明を取得/設定します。
        /// </summary>
        public string Description { set; get; }

        /// <summary>
        /// エラー発生時に表示する、ヘルプ コンテキストを取得/設定します。
        /// </summary>
        public int HelpContext { set; get; }

        /// <summary>
        /// エラー発生時に表示する、Microsoft Windows のヘルプ ファイルを取得/設定します。
        /// </summary>
        public string HelpFile { set; get; }

        /// <summary>最後に同期呼び出しを行った DLL が返したエラー コードを取得/設定します。</summary>
        public int LastDllError { set; get; }

        /// <summary>
        /// エラーを識別する、固有の数値を取得/設定します。
        /// </summary>
        public int Number { set; get; }

        /// <summary>
        /// エラーの発生原因となった、オブジェクト、アプリケーション、プロジェクトなどの名前を取得/設定します。
        /// </summary>
        public string Source { set; get; }

        /// <summary>
        /// エラー発生時に実行中であった行の番号を取得/設定します。
        /// </summary>
        public int SourceLine { set; get; }

        /// <summary>
        /// RuntimeExceptionのダイアログ表示を行うかどうかを取得/設定します。
        /// </summary>
        public bool ShowRuntimeExceptionDialog { get; set; }

        /// <summary>
        /// Rasire/LateXxxの呼び出し元のランタイムプロジェクトオブジェクト
        /// </summary>
        public RuntimeProject Project { get; internal set; }

        /// <summary>コンストラクタ。</summary>
        internal ErrObject()
        {
            // Project starts unset; outside the assembly it can only be read.
            Project = null;
            ShowRuntimeExceptionDialog = false;
            // Puts every error field at its reset value, so a new instance reads the same as one
            // that has just been cleared.
            ClearInner();
        }

        /// <summary>
        /// ErrObject のすべてのプロパティが初期設定値にリセットされます。
        /// </summary>
        public void Clear()
        {
            ClearInner();
        }

        /// <summary>
        /// ErrObject のすべてのプロパティが初期設定値にリセットされます。
        /// </summary>
        /// <param name="paramValues">パラメータの値</param>
        /// <param name="paramNames">パラメータ名</param>
        public void Clear(Variant[] paramValues, string[] paramNames)
        {
            // Clear takes no arguments: the count check allows zero to zero, and the error number
            // it returns is passed to Ensure with a false condition, so whether a runtime error
            // results rests on that number.
            int errorNumber = RuntimeUtil.EnsureParameterCount(0, 0, paramValues, paramNames);
            VBARuntimeException.Ensure(false, errorNumber);

            ClearInner();
        }

        /// <summary>
        /// Clearメソッドの内部実装です。
        /// </summary>
        private void ClearInner()
        {
            // Strings reset to empty rather than null, so Description, HelpFile and Source can be
            // read and converted without a null check.
            Description = "";
            HelpContext = 0;
            HelpFile = "";
            LastDllError = 0;
            Number = 0;
            Source = "";
            // SourceLine resets to -1 rather than 0, unlike the other numeric fields.
            SourceLine = -1;
        }

        /// <summary>
        /// 引数で指定されたErrObjectの変数の値をこのインスタンスの変数に設定します。
        /// </summary>
        /// <param name="src"></param>
        internal void SetErrObject(ErrObject src)
        {
            // Copies only the seven error fields; this instance keeps its own Project and
            // ShowRuntimeExceptionDialog, which lets Raise and SetException move error data
            // between instances without touching those settings.
            Description = src.Description;
            HelpContext = src.HelpContext;
            HelpFile = src.HelpFile;
            LastDllError = src.LastDllError;
            Number = src.Number;
            Source = src.Source;
            SourceLine = src.SourceLine;
        }

        /// <summary>
        /// 本体との差分に注意してください
        /// 引数から取得できる情報に基づいてランタイムエラーを発生させる（例外を発生させる）メソッドです。
        /// </summary>
        /// <param name="paramValues">パラメータの値</param>
        /// <param name="paramNames">パラメータ名</param>
        public void Raise(Variant[] paramValues, string[] paramNames)
        {
            // Raise accepts one to five arguments, which matches the five slots handled by
            // RaiseParamIndexToPropertyId.
            int errorNumber = RuntimeUtil.EnsureParameterCount(1, 5, paramValues, paramNames);
            VBARuntimeException.Ensure(false, errorNumber);

            // The reset comes first, so any field not supplied in this call holds its cleared
            // value rather than data from an earlier error.
            ClearInner();
            // Tracks whether a non-missing Description was supplied; if none was, the default
            // message for Number is filled in after the loop.
            bool hasDescription = false;

            int propId = -1;
            // Without names every argument is positional: index 0 is Number, 1 Source, 2
            // Description, 3 HelpFile and 4 HelpContext.
            if (null == paramNames)
            {
                for (int i = 0; i < paramValues.Length; i++)
                {
                    propId = RaiseParamIndexToPropertyId(i);
                    // An omitted Description in the middle of the list counts as not supplied, so
                    // Raise 5, , , "help" still gets the default message for 5.
                    hasDescription = ((PROPID_DESCRIPTION == propId && !paramValues[i].IsMissingType()) ? true : hasDescription);
                    SetProperty(propId, paramValues[i]);
                }
            }
            else
            {
                string paramName = null;
                bool hasName = false;
                // With names, each slot is taken by position while its name is empty and by name
                // once one is given; for values [1001, "x"] and names [null, "Description"], slot
                // 0 sets Number to 1001, and slot 1 looks up "Description" and sets it to "x".
                for (int i = 0; i < paramNames.Length; i++)
                {
                    propId = RaiseParamIndexToPropertyId(i);
                    paramName = paramNames[i];
                    if ((null == paramName) || (paramName.Length == 0))
                    {
                        // A positional argument that follows a named one is refused with error
                        // 450.
                        VBARuntimeException.Ensure(!hasName, 450);
                        SetProperty(propId, paramValues[i]);
                    }
                    else
                    {
                        // Once this is set, every later unnamed argument is rejected by the check
                        // above.
                        hasName = true;
                        // DLLErorコードを設定しようとしたらエラー
                        VBARuntimeException.Ensure(GetPropId(paramNames[i], out propId) && !(PROPID_LASTDLLERROR == propId), 450);
                    }
                    // propId is either the positional ID or the one GetPropId wrote, so the
                    // Description test works for both forms.
                    hasDescription = ((PROPID_DESCRIPTION == propId && !paramValues[i].IsMissingType()) ? true : hasDescription);
                    SetProperty(propId, paramValues[i]);
                }
            }

            // 引数に値が入っていなかった場合
            if (!hasDescription)
            {
                // 既定のエラーメッセージを設定
                Description = VBARuntimeException.CreateInnerMessage(Number);
            }

            // The exception is built from the final Number, and its Information receives a copy of
            // every field, including any default Description filled in above.
            VBARuntimeException ex_obj = VBARuntimeException.CreateException(Number);
            ex_obj.Information.SetErrObject(this);
            ex_obj.HasCustomInformation = true;
            // Raise never returns normally: once the checks pass, this throw ends it.
            throw ex_obj;
        }

        /// <summary>
        /// ランタイムエラー発行時の引数のインデックスから、Errオブジェクトだった場合の対応するIDを取得します。
        /// </summary>
        /// <param name="paramIndex">パラメータのインデックス</param>
        /// <returns>Errオブジェクトのプロパティ・ID</returns>
        private int RaiseParamIndexToPropertyId(int paramIndex)
        {
            // Maps positions in the Raise argument list to property IDs; LastDllError has no slot
            // and so can't be set by position, and any index past 4 gives -1, which SetProperty
            // ignores.
            switch (paramIndex)
            {
                case 0:  return PROPID_NUMBER;
                case 1:  return PROPID_SOURCE;
                case 2:  return PROPID_DESCRIPTION;
                case 3:  return PROPID_HELPFILE;
                case 4:  return PROPID_HELPCONTEXT;
                default: return -1;
            }
        }

        /// <summary>
        /// メンバーのIDからメンバー名を取得します。
        /// </summary>
        /// <param name="memberId">メンバーのID</param>
        /// <returns>メンバー名。該当するメンバーが無い場合は null</returns>
        private string GetMemberName(int memberId)
        {
            // These strings are the single source of member names: GetMemberId, InitialiseFuncDesc
            // and the Raise parameter names all derive from them, so renaming one here changes
            // lookup for all three.
            switch (memberId)
            {
                case PROPID_NUMBER:        return "Number";
                case PROPID_SOURCE:        return "Source";
                case PROPID_DESCRIPTION:   return "Description";
                case PROPID_HELPFILE:      return "HelpFile";
                case PROPID_HELPCONTEXT:   return "HelpContext";
                case PROPID_LASTDLLERROR:  return "LastDllError";

                case MEMID_RAISE: return "Raise";
                case MEMID_CLEAR: return "Clear";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the member ID for a name, ignoring case, or -1 when the name is null or unknown;
        /// -1 serves as the sentinel because Number already uses 0.
        /// </summary>
        private int GetMemberId(string memberName)
        {
            int propId = -1;

            if (null == memberName)
            {
                return propId;
            }

            if (null == memberNames)
            {
                // OrdinalIgnoreCase makes "number", "Number" and "NUMBER" resolve to the same ID;
                // the capacity of 8 matches the eight entries added below.
                memberNames = new Dictionary<string, int>(8, System.StringComparer.OrdinalIgnoreCase);
                memberNames.Add(GetMemberName(PROPID_NUMBER), PROPID_NUMBER);
                memberNames.Add(GetMemberName(PROPID_SOURCE), PROPID_SOURCE);
                memberNames.Add(GetMemberName(PROPID_DESCRIPTION), PROPID_DESCRIPTION);
                memberNames.Add(GetMemberName(PROPID_HELPFILE), PROPID_HELPFILE);
                memberNames.Add(GetMemberName(PROPID_HELPCONTEXT), PROPID_HELPCONTEXT);
                memberNames.Add(GetMemberName(PROPID_LASTDLLERROR), PROPID_LASTDLLERROR);

                memberNames.Add(GetMemberName(MEMID_RAISE), MEMID_RAISE);
                memberNames.Add(GetMemberName(MEMID_CLEAR), MEMID_CLEAR);
            }

            // TryGetValue writes 0 into propId on a miss, and 0 is Number's ID, so the explicit -1
            // below is needed to keep the sentinel.
            if (memberNames.TryGetValue(memberName, out propId))
            {
                return propId;
            }
            return -1;
        }

        /// <summary>
        /// Succeeds only for the six property names; Raise, Clear and unknown names return false,
        /// although propId still receives the looked-up ID or -1.
        /// </summary>
        private bool GetPropId(string name, out int propId)
        {
            propId = GetMemberId(name);
            if ((-1 == propId) || (MEMID_RAISE == propId) || (MEMID_CLEAR == propId))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 概念レベルでの変数のプロパティの変更を表します。
        /// 普通の変数にはない概念なので、プロパティの情報を保持するクラスに代入します。
        /// </summary>
        private void SetProperty(int propId, Variant newVal)
        {
            // An omitted optional argument arrives as Missing; turning it into Empty lets the
            // conversions below run on an Empty value instead.
            if (newVal.IsMissingType())
            {
                newVal = Variant.CreateEmpty();
            }
            // An ID that matches no case, such as -1 from an extra positional slot, changes
            // nothing.
            switch (propId)
            {
                case PROPID_NUMBER:        Number = newVal.ToLong(); break;
                case PROPID_SOURCE:        Source = newVal.ToString(); break;
                case PROPID_DESCRIPTION:   Description = newVal.ToString(); break;
                case PROPID_HELPFILE:      HelpFile = newVal.ToString(); break;
                case PROPID_HELPCONTEXT:   HelpContext = newVal.ToLong(); break;
                case PROPID_LASTDLLERROR:  LastDllError = newVal.ToLong(); break;
            }
        }

        /// <summary>
        /// 概念レベルでの変数のプロパティを取得します。
        /// 普通の変数にはない概念なので、プロパティの情報を保持するクラスから値を返します。
        /// </summary>
        private Variant GetProperty(int propId)
        {
            // Numeric fields come back as Long variants and text fields as String variants; an ID
            // that is not a property yields Null.
            switch (propId)
            {
                case PROPID_NUMBER:        return Variant.CreateLong(Number);
                case PROPID_SOURCE:        return Variant.CreateString(Source);
                case PROPID_DESCRIPTION:   return Variant.CreateString(Description);
                case PROPID_HELPFILE:      return Variant.CreateString(HelpFile);
                case PROPID_HELPCONTEXT:   return Variant.CreateLong(HelpContext);
                case PROPID_LASTDLLERROR:  return Variant.CreateLong(LastDllError);
                default:                   return Variant.CreateNull();
            }
        }

        /// <summary>
        /// VBAの例外の内容をErrObjにセットします。
        /// </summary>
        /// <param name="ex">VBAの例外</param>
        internal void SetException(VBARuntimeException ex)
        {
            // Takes over the error fields the exception carries, the same copy Raise placed into
            // it.
            SetErrObject(ex.Information);
        }

        /// <summary>
        /// Funcdesc配列を初期化する。 
        /// </summary>
        private void InitialiseFuncDesc()
        {
            // This guard makes the build happen once; both maps are filled together, so checking
            // one of them is enough.
            if (null != funcDescByName)
            {
                return;
            }

            // The capacity of 9 leaves room for the eight descriptors added below.
            funcDescByName = new Dictionary<string, CustomFuncDesc>(9, System.StringComparer.OrdinalIgnoreCase);
            funcDescById = new Dictionary<int, CustomFuncDesc>();

            // Each property gets a descriptor marked as a field, named by GetMemberName and keyed
            // by its property ID in both maps.
            AddPropertyFuncDesc(PROPID_NUMBER, funcDescByName, funcDescById);
            AddPropertyFuncDesc(PROPID_SOURCE, funcDescByName, funcDescById);
            AddPropertyFuncDesc(PROPID_DESCRIPTION, funcDescByName, funcDescById);
            AddPropertyFuncDesc(PROPID_HELPFILE, funcDescByName, funcDescById);
            AddPropertyFuncDesc(PROPID_HELPCONTEXT, funcDescByName, funcDescById);
            AddPropertyFuncDesc(PROPID_LASTDLLERROR, funcDescByName, funcDescById);

            AddPropertyFuncDesc(MEMID_CLEAR, funcDescByName, funcDescById);
            // Clear and Raise are marked as non-fields again after AddPropertyFuncDesc, which
            // marks every entry as a field.
            funcDescById[MEMID_CLEAR].IsField = false;

            AddPropertyFuncDesc(MEMID_RAISE, funcDescByName, funcDescById);
            CustomFuncDesc funcDesc = funcDescById[MEMID_RAISE];
            funcDesc.IsField = false;
            // Raise's parameter names follow the same order as RaiseParamIndexToPropertyId, so a
            // named argument and its positional slot describe the same property.
            funcDesc.ParameterNames = new String[5];
            funcDesc.ParameterNames[0] = GetMemberName(PROPID_NUMBER);
            funcDesc.ParameterNames[1] = GetMemberName(PROPID_SOURCE);
            funcDesc.ParameterNames[2] = GetMemberName(PROPID_DESCRIPTION);
            funcDesc.ParameterNames[3] = GetMemberName(PROPID_HELPFILE);
            funcDesc.ParameterNames[4] = GetMemberName(PROPID_HELPCONTEXT);
        }

        /// <summary>
        /// 引数で指定された情報からCustomFuncDescを作成して、引数で指定されたプロパティ情報へ追加するメソッド
        /// </summary>
        /// <param name="propId">Err. オブジェクトの概念上の変数名を表すID。</param>
        /// <param name="byName">カスタムファンクションの名前からCustomFuncDescを引くハッシュマップ</param>
        /// <param name="byId">カスタムファンクションのIDからCustomFuncDescを引くハッシュマップ</param>
        private void AddPropertyFuncDesc(int propId, Dictionary<string, CustomFuncDesc> byName, System.Collections.Generic.Dictionary<int, VBARuntime.Util.CustomFuncDesc> byId)
        {
            CustomFuncDesc funcDesc = new CustomFuncDesc();
            funcDesc.Initialize();
            funcDesc.FuncName = GetMemberName(propId);
            funcDesc.InternalFuncName = funcDesc.FuncName;
            funcDesc.FuncId = propId;
            funcDesc.IsField = true;
            // Dictionary.Add throws on a repeated key, so calling this twice for the same member
            // ID or name fails.
            byName.Add(funcDesc.FuncName, funcDesc);
            byId.Add(funcDesc.FuncId, funcDesc);
        }

        ///<summary>
        ///実装しているメンバーのCustomFuncDescという情報を扱うクラスを取得します。
        ///</summary>
        ///<returns>CustomFuncDescそのもの。またはnull</returns>
        public CustomFuncDesc GetFuncDesc(string memberName)
        {
            // The tables are built on the first call; after that, each lookup is a single
            // dictionary access.
            InitialiseFuncDesc();

            CustomFuncDesc funcDesc = null;
            // Name matching ignores case, and an unknown name returns null rather than throwing.
            if (funcDescByName.TryGetValue(memberName, out funcDesc))
            {
                return funcDesc;
            }
            return null;
        }

        /// <summary>
        /// IDから実装しているメンバーのCustomFuncDescという情報を扱うクラスを取得します。
        /// </summary>
        /// <param name="memberId">メンバーのIdentifier。クラス内でユニーク。</param>
        /// <returns></returns>
        public CustomFuncDesc GetFuncDescFromId(int memberId)
        {
            InitialiseFuncDesc();

            CustomFuncDesc funcDesc = null;
            // ID lookup is exact; any ID outside the eight members gives null.
            if (funcDescById.TryGetValue(memberId, out funcDesc))
            {
                return funcDesc;
            }
            return null;
        }

        /// <summary>
        /// メンバー名に基づいて、LateLetと同様の動作を行います。
        /// </summary>
        /// <param name="paramValues">パラメータの値</param>
        /// <param name="paramNames">パラメータ名</param>
        public void LateLet(string memberName, Variant[] paramValues, string[] paramNames)
        {
            // An assignment to the default member is refused with error 451 before any argument
            // checks.
            VBARuntimeException.Ensure(!RuntimeUtil.IsDefaultMember(memberName), 451);

            // Let takes exactly one value, and the next line also refuses named arguments, reusing
            // the count check's error number.
            int errorNumber = RuntimeUtil.EnsureParameterCount(1, 1, paramValues, paramNames);
            VBARuntimeException.Ensure(null == paramNames, errorNumber);

            int propId = 0;
            // Unknown names, Raise, Clear and LastDllError are all refused with error 438, so
            // LastDllError can be read through LateGet but not written through LateLet.
            VBARuntimeException.Ensure((null != memberName) && GetPropId(memberName, out propId) && !(PROPID_LASTDLLERROR == propId), 438);
            // The value is stored through SetProperty, so it goes through the same conversion as a
            // Raise argument.
            SetProperty(propId, paramValues[0]);
        }

        /// <summary>
        /// 本体との差分に注意してください
        /// メンバー名に基づいて、LateGetと同様の動作を行います。メンバー名に基づいて、LateCallと同様の動作を行います。
        /// </summary>
        /// <param name="paramValues">パラメータの値</param>
        /// <param name="paramNames">パラメータ名</param>
        public Variant LateGet(string memberName, Variant[] paramValues, string[] paramNames)
        {
            // Get and Call share one path, so a LateGet on "Raise" raises the error just as a call
            // would.
            return LateCall(memberName, paramValues, paramNames);
        }

        /// <summary>
        /// 本体との差分に注意してください
        /// メンバー名に基づいて、LateCallと同様の動作を行います。
        /// </summary>
        /// <param name="paramValues">パラメータの値</param>
        /// <param name="paramNames">パラメータ名</param>
        public Variant LateCall(string memberName, Variant[] paramValues, string[] paramNames)
        {
            // As in LateLet, the default member is refused with error 451.
            VBARuntimeException.Ensure(!RuntimeUtil.IsDefaultMember(memberName), 451);

            // 小文字で取得
            memberName = memberName.ToLower();

            // calls the Clear method
            if ("clear" == memberName)
            {
                // Clear runs its own argument check, and Empty is then returned as the value of
                // the call.
                Clear(paramValues, paramNames);
                return Variant.CreateEmpty();
            }

            // calls the Raise method
            if ("raise" == memberName)
            {
                // Raise throws once its checks pass, so the Empty return below is not reached in
                // that case.
                Raise(paramValues, paramNames);
                return Variant.CreateEmpty();
            }

            // gets the property
            int errorNumber = RuntimeUtil.EnsureParameterCount(0, 0, paramValues, paramNames);
            // Property reads take no arguments.
            VBARuntimeException.Ensure(false, errorNumber);

            int propId = 0;
            // Method names were handled above, so here GetPropId must find one of the six
            // properties, or error 438 follows.
            VBARuntimeException.Ensure((null != memberName) && GetPropId(memberName, out propId), 438);
            return GetProperty(propId);
        }

        /// <summary>
        /// このインスタンスが使用しているリソースを解放する。
        /// </summary>
        public void Dispose()
        {
        }
    }
}
