/*
 * Prepares a DllImportAttribute for code emitted at run time, as a CustomAttributeBuilder. The
 * constructor finds the attribute's string constructor, stores the DLL name as its only argument,
 * and fills two parallel lists of named fields and their values. It always sets PreserveSig,
 * SetLastError, CallingConvention and CharSet, and adds EntryPoint only when an alias is given.
 * CreateDllImportAttribute reads the four parts back through the getters and passes them to the
 * builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace VBARuntime.Util {
    /// <summary>
    /// DllImportAttribute取得共通クラス
    /// </summary>
    public sealed class DllImportAttributeHelper {

        /// <summary>コンストラクタ情報</summary>
        private ConstructorInfo constructorInfo;

        /// <summary>コンストラクタ引数</summary>
        private object[] constructorArgs;

        /// <summary>値の付与するフィールド</summary>
        private List<FieldInfo> fieldInfos;

        /// <summary>フィールドの付与内容</summary>
        private List<object> fieldValues;

        /// <summary>
        /// CustomAttributeBuilderを生成
        /// </summary>
        /// <param name="dllName">dll名</param>
        /// <param name="aliasName">別名</param>
        /// <returns>CustomAttributeBuilder</returns>
        public static CustomAttributeBuilder CreateDllImportAttribute(string dllName, string aliasName) {

            // The helper is built, read and thrown away within this call; callers normally need
            // only this static entry point.
            var helper = new DllImportAttributeHelper( dllName, aliasName );
            return new CustomAttributeBuilder( helper.GetConstructorInfo(), helper.GetConstructorArgs(), helper.GetFieldInfos(), helper.GetFieldValues() );
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="dllName">dll名</param>
        /// <param name="aliasName">別名</param>
        public DllImportAttributeHelper(string dllName, string aliasName) {

            // Looks up the framework type by its full name and selects the constructor that takes
            // a single string, the library name.
            var type = Type.GetType( "System.Runtime.InteropServices.DllImportAttribute" );
            var paramType = new Type[] { typeof( String ) };
            this.constructorInfo = type.GetConstructor( paramType );
            this.constructorArgs = new object[1];
            this.constructorArgs[0] = dllName;
            // The names and defaults are paired by position, so the two arrays must stay the same
            // length and in the same order.
            var fieldNames = new string[] { "PreserveSig", "SetLastError", "CallingConvention", "CharSet" };
            var fieldDefaultValues = new object[] { true, true, CallingConvention.Winapi, CharSet.Ansi };
            this.fieldInfos = new List<FieldInfo>();
            this.fieldValues = new List<object>();
            for( int i=0; i < fieldNames.Length; ++i ) {
                this.fieldInfos.Add( type.GetField( fieldNames[i] ) );
                this.fieldValues.Add( fieldDefaultValues[i] );
            }

            // EntryPoint is set only for a non-null alias; otherwise the imported function is
            // looked up under the emitted method's own name.
            if( null != aliasName ) {
                this.fieldInfos.Add( type.GetField( "EntryPoint" ) );
                this.fieldValues.Add( aliasName );
            }
        }

        /// <summary>
        /// ConstructorInfo返却
        /// </summary>
        /// <returns>ConstructorInfo</returns>
        public ConstructorInfo GetConstructorInfo() {

            return this.constructorInfo;
        }

        /// <summary>
        /// コンストラクタ引数返却
        /// </summary>
        /// <returns>コンストラクタ引数</returns>
        public object[] GetConstructorArgs() {

            return this.constructorArgs;
        }

        /// <summary>
        /// FieldInfo返却
        /// </summary>
        /// <returns>FieldInfo</returns>
        public FieldInfo[] GetFieldInfos() {

            // The returned array is new on each call and pairs by index with GetFieldValues, as
            // the builder requires.
            return this.fieldInfos.ToArray();
        }

        /// <summary>
        /// フィールドの付与内容返却
        /// </summary>
        /// <returns>フィールドの付与内容</returns>
        public object[] GetFieldValues() {

            return this.fieldValues.ToArray();
        }
    }
}
