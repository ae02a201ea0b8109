/*
 * Describes one function of a custom library: its id, its public and internal names, its parameter
 * names and which parameters are passed by reference. Parameter ids map to names and by-reference
 * flags through ConvertIdToParameterName and ConvertIdToCopyBack; in the property-put case the
 * assigned value takes slot 0 and the other ids shift up by one. ConvertParameterNameToId builds a
 * case-insensitive name-to-index table on first use and keeps it. GetFuncName and
 * GetParameterLength treat internal names that start with get_ or VBA$get_ as property getters, so
 * that a put operation can be sent to the matching setter.
 */
using System;
using System.Collections.Generic;

namespace VBARuntime.Util {
    /// <summary>
    /// 独自ライブラリの関数定義取得クラス
    /// </summary>
    public class CustomFuncDesc {
        /// <summary>
        /// 独自関数の型
        /// </summary>
        public enum PropertyPutType {
            /// <summary>
            /// その他
            /// </summary>
            TYPE_NONE = 0,

            /// <summary>
            /// Let
            /// </summary>
            TYPE_LET = 1,

            /// <summary>
            /// Set
            /// </summary>
            TYPE_SET = 2,
        }

        /// <summary>
        /// パラメータ名をIDへ変換するための連想配列
        /// </summary>
        private Dictionary<string, int> parameterNamesToId = null;

        /// <summary>独自ライブラリの関数番号 -1で関数番号指定無し</summary>
        public int FuncId {
            get;
            set;
        }

        /// <summary>独自ライブラリの関数名</summary>
        public string FuncName {
            get;
            set;
        }

        /// <summary>独自ライブラリのコード上で付与された関数名 get_,let_, set_, g_ 等の付与された名称</summary>
        public string InternalFuncName {
            internal get;
            set;
        }

        /// <summary>独自ライブラリの引数名配列</summary>
        public string[] ParameterNames {
            get;
            set;
        }

        /// <summary>独自ライブラリの引数参照渡し配列</summary>
        public bool[] ParameterCopyBacks {
            get;
            set;
        }

        /// <summary>フィールドプロパティか</summary>
        public bool IsField {
            get;
            set;
        }

        /// <summary>VBLから呼び出されるか</summary>
        public bool ExistVBA {
            get;
            set;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CustomFuncDesc() {
            // The constructor leaves ParameterNames null, whereas Initialize sets it to an empty
            // array; the parameter methods handle both the same way.
            FuncId = -1;
            InternalFuncName = String.Empty;
            ParameterNames = null;
            ParameterCopyBacks = null;
            this.parameterNamesToId = null;
            IsField = false;
            ExistVBA = false;
        }


        /// <summary>
        /// オブジェクトの初期化処理
        /// </summary>
        public void Initialize() {
            FuncId = -1;
            InternalFuncName = String.Empty;
            // Clearing parameterNamesToId here makes the next name lookup rebuild the table from
            // the current ParameterNames.
            ParameterNames = new string[0];
            ParameterCopyBacks = null;
            this.parameterNamesToId = null;
            IsField = false;
            ExistVBA = false;
        }

        /// <summary>
        /// この関数はユーザーフォームの Form_Initialise か
        /// </summary>
        /// <returns>Form_Initialiseならtrue</returns>
        public bool IsUserFormInitialiseFunc() {

            // Requires both the fixed FuncId and an internal name ending in "_Initialize",
            // compared ignoring case; a matching name alone is not enough.
            return 1026 == this.FuncId && this.InternalFuncName.EndsWith( "_Initialize", StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// パラメータの数を取得
        /// </summary>
        /// <param name="isPut">プロパティ用get取得　true:set false:get　引数の数が変わることがある</param>
        /// <returns>パラメータの数</returns>
        public int GetParameterLength(bool isPut) {

            // Without parameter names the count starts at 0, and the two cases below can override
            // it.
            int length = 0;
            if( null != ParameterNames ) {
                length = ParameterNames.Length;
            }
            // A field is counted as taking exactly one argument, whatever names are recorded.
            if( this.IsField ) {			// フィールドの場合引数は1つ用意しておく
                length = 1;
            }
            else if( isPut ) {
                string funcName = this.InternalFuncName;
                if( null != funcName ) {
                    // For a put on a getter name, the count becomes 1 for the assigned value; for
                    // example, "get_Value" with isPut true yields 1. The length checks require at
                    // least one character after the prefix.
                    if( 4 < funcName.Length && funcName.StartsWith( "get_" ) ) {
                        length = 1;
                    }
                    else if( 8 < funcName.Length && funcName.StartsWith( "VBA$get_" ) ) {
                        length = 1;
                    }
                }
            }

            return length;
        }

        /// <summary>
        /// 独自関数のオーバーロード時に呼び出す正しい名前を取得
        /// </summary>
        /// <param name="putType">独自関数型</param>
        /// <returns>正しい名前</returns>
        public string GetFuncName(PropertyPutType putType) {

            // A TYPE_NONE request, or a name without a getter prefix, returns InternalFuncName
            // unchanged.
            string funcName = this.InternalFuncName;
            if( null != funcName && putType != PropertyPutType.TYPE_NONE ) {
                if( 4 < funcName.Length && funcName.StartsWith( "get_" ) ) {
                    // A plain getter maps to the set_ form for both Let and Set, so "get_Value"
                    // becomes "set_Value".
                    return "set_" + funcName.Substring( 4 );
                }
                else if( 8 < funcName.Length && funcName.StartsWith( "VBA$get_" ) ) {
                    switch( putType ) {
                        case PropertyPutType.TYPE_LET:
                            // For a VBA$get_ name, the part after the 8-character prefix is passed
                            // on, with true for Let and false for Set, so the two put kinds can
                            // resolve to different names.
                            return Model.RuntimeModuleBase.GetPropertyLetterSetterName( funcName.Substring( 8 ), true );
                        case PropertyPutType.TYPE_SET:
                            return Model.RuntimeModuleBase.GetPropertyLetterSetterName( funcName.Substring( 8 ), false );
                    }
                }
            }

            return funcName;
        }

        /// <summary>
        /// IDから関数引数が参照渡しかを取得
        /// </summary>
        /// <param name="parameterId">関数引数のID 参照CustomVBAStaticVariableUtil.GetParameterIndex</param>
        /// <param name="isLetSet">引数番号が変換を必要とするか</param>
        /// <returns>参照渡しならtrue</returns>
        public bool ConvertIdToCopyBack(int parameterId, bool isLetSet) {
            
            // With no by-reference information, every parameter counts as passed by value.
            if( null==this.ParameterCopyBacks || this.ParameterCopyBacks.Length == 0 ) {
                return false;
            }

            //値はCustomVBAStaticVariableUtilにある

            if( isLetSet ) {
                // In the put case the assigned value's DISPID maps to slot 0 and every other id
                // moves up one: id 0 reads slot 1, id 1 reads slot 2.
                parameterId = VBAInteropUtil.DISPID_PROPERTYPUT == parameterId ? 0 : parameterId + 1;
            }

            // Any id outside the array after remapping, including negative ones, gives false
            // instead of throwing.
            return 0 <= parameterId && parameterId < this.ParameterCopyBacks.Length && this.ParameterCopyBacks[parameterId];
        }

        /// <summary>
        /// IDを関数引数の名前に変換
        /// </summary>
        /// <param name="parameterId">関数引数のID 参照CustomVBAStaticVariableUtil.GetParameterIndex</param>
        /// <param name="isLetSet">引数番号が変換を必要とするか</param>
        /// <returns>関数の引数名</returns>
        public string ConvertIdToParameterName(int parameterId, bool isLetSet) {

            // Returns an empty string rather than null both when there are no names and when the
            // id is out of range.
            if( null == this.ParameterNames || this.ParameterNames.Length == 0 ) {
                return String.Empty;
            }

            //値はCustomVBAStaticVariableUtilにある

            if( isLetSet ) {
                parameterId = VBAInteropUtil.DISPID_PROPERTYPUT == parameterId ? 0 : parameterId + 1;
            }

            // The id is remapped in the same way as in ConvertIdToCopyBack, so both methods refer
            // to the same slot for a given id.
            if( 0 <= parameterId && parameterId < this.ParameterNames.Length ) {
                return this.ParameterNames[parameterId];
            }

            return String.Empty;
        }

        /// <summary>
        /// 関数引数の名前からIDに変換
        /// </summary>
        /// <param name="parameterName">関数引数の名前</param>
        /// <returns>関数の引数コード, 参照CustomVBAStaticVariableUtil.GetParameterIndex　(-1: エラー)</returns>
        public int ConvertParameterNameToId(string parameterName) {

            // A null name and an unknown name both return -1.
            if( null == parameterName ) {
                return -1;
            }

            //値はCustomVBAStaticVariableUtilにある

            if( null == this.parameterNamesToId ) {
                // The lookup table is built only once, on the first call that finds names; later
                // changes to ParameterNames are not reflected until Initialize clears it.
                string[] parameterNames = this.ParameterNames;
                if( null == parameterNames || parameterNames.Length == 0 ) {
                    return -1;
                }

                // Keys are lowercased so that lookups ignore case. Two names that differ only in
                // case would make Add throw, so names must be unique regardless of case.
                this.parameterNamesToId = new Dictionary<string, int>();
                for( int i = 0; i < parameterNames.Length; i++ ) {
                    this.parameterNamesToId.Add( parameterNames[i].ToLower(), i );
                }
            }

            int index = -1;
            // The lookup key is lowercased the same way, so "Value" and "VALUE" both find the
            // index stored for "value".
            if( !this.parameterNamesToId.TryGetValue( parameterName.ToLower(), out index ) ) {
                return -1;
            }

            return index;
        }
    }
}
