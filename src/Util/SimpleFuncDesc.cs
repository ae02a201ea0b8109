/*
 * Describes one callable function for dispatch: its name, member id, invoke kind, parameter names
 * and types, parameter defaults, and return type. GetProcedureName builds the internal procedure
 * name from a prefix and the function name, and adjusts it to the getter or setter form for
 * property invoke kinds. The last result is cached together with the prefix that produced it, and
 * is reused when the next call passes the same prefix, compared ignoring case.
 */
using System;
using System.Linq;
using System.Text;
using VBARuntime.Model;

namespace VBARuntime.Util {
    /// <summary>
    /// 関数情報
    /// </summary>
    public class SimpleFuncDesc : ISimpleFuncDesc {

        /// <summary>IDispatchの関数，それ以外の関数名</summary>
        public string Name {
            get;
            set;
        }

        /// <summary>関数ID IDispatchではメンバーIDを全て保持するか後続がいれば保持しない</summary>
        public int MemberId {
            get;
            set;
        }

        /// <summary>IDispatchの関数か</summary>
        public bool IsIDispatchFunc {
            get;
            set;
        }

        /// <summary>Sub・Function・get・let・setのどれか</summary>
        public FuncInvokeKind InvokeKind {
            get;
            set;
        }

        /// <summary>定義数カウンタ</summary>
        public int Index {
            get;
            set;
        }

        /// <summary>引数名の配列 最後の要素は戻り値 戻り値が無い場合は定義しない　エラー時はnull</summary>
        public string[] ParameterNames {
            get;
            set;
        }

        /// <summary>引数・戻り値のVARTYPEの配列　エラー時はnull</summary>
        public ushort[] ParameterVARTYPEs {
            get;
            set;
        }

        /// <summary>引数のDelegateクラスのType　エラー時はnull</summary>
        public Type[] ParameterDelegateTypes {
            get;
            set;
        }

        /// <summary>デフォルト値 戻り値ではnull　デフォルト無しではMissing.Value　エラー時はnull 配列では無く要素全体のデフォルト値 末尾まで省略可能引数用の指定</summary>
        public object[] ParameterDefaults {
            get;
            set;
        }

        /// <summary>最終引数が戻り値か</summary>
        public bool LastParameterIsReturnValue {
            get;
            set;
        }

        /// <summary>戻り値が無い場合は定義しない</summary>
        public ushort ReturnVARTYPE {
            get;
            set;
        }

        /// <summary>戻り値のDelegateクラスのType</summary>
        public Type ReturnDelegateType {
            get;
            set;
        }


        /// <summary>取得した時の名前</summary>
        private string PrefixName { 
            get; 
            set; 
        }

        /// <summary>処理名</summary>
        private string ProcedureName { 
            get; 
            set; 
        }

        /// <summary>
        /// The defaults mean no member id, no index, an ordinary function, no parameter
        /// information, and an Empty return type.
        /// </summary>
        public SimpleFuncDesc() {

            this.Name = string.Empty;
            this.MemberId = -1;
            this.IsIDispatchFunc = false;
            this.InvokeKind = FuncInvokeKind.Func;
            this.Index = -1;
            this.ParameterNames = null;
            this.ParameterVARTYPEs = null;
            this.ParameterDelegateTypes = null;
            this.ParameterDefaults = null;
            this.LastParameterIsReturnValue = false;
            this.ReturnVARTYPE = (ushort)System.Runtime.InteropServices.VarEnum.VT_EMPTY;
            this.ReturnDelegateType = null;

            this.PrefixName = null;
            this.ProcedureName = null;
        }


        /// <summary>
        /// 処理名を返却
        /// </summary>
        /// <param name="prefixName">プロパティ名+ピリオド 接頭辞</param>
        /// <returns>処理名</returns>
        public string GetProcedureName(string prefixName) {

            // A null prefix returns an empty string and leaves the cache unchanged.
            if( null == prefixName ) {
                return string.Empty;
            }
            // The cache is keyed only on the prefix, so changing Name or InvokeKind afterwards
            // does not refresh a name that is already cached.
            if( this.PrefixName != null && this.PrefixName.Equals( prefixName, StringComparison.OrdinalIgnoreCase ) ) {
                return this.ProcedureName;
            }

            // The base name is prefix + "_" + Name in lower case; for example, prefix "Obj" and
            // Name "Count" give "obj_count".
            var buff = new System.Text.StringBuilder();
            buff.Append( prefixName );
            buff.Append( "_" );
            buff.Append( this.Name );
            this.ProcedureName = buff.ToString().ToLower();		// To lower
            this.PrefixName = prefixName;

            // Property invoke kinds turn the base name into its getter form, its Let form (true)
            // or its Set form (false); any other kind keeps the base name.
            switch( this.InvokeKind ) {
                case FuncInvokeKind.PropertyGet:
                    this.ProcedureName = Model.RuntimeModuleBase.GetPropertyGetterName( this.ProcedureName );
                    break;
                case FuncInvokeKind.PropertyPut:
                    this.ProcedureName = Model.RuntimeModuleBase.GetPropertyLetterSetterName( this.ProcedureName, true );
                    break;
                case FuncInvokeKind.PropertyPutRef:
                    this.ProcedureName = Model.RuntimeModuleBase.GetPropertyLetterSetterName( this.ProcedureName, false );
                    break;
                default:
                    break;
            }//switch

            return this.ProcedureName;
        }
    }
}
