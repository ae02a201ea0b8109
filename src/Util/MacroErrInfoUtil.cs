/*
 * Wraps a native logging library for macro processing, using Cdecl calls with wide-string
 * arguments. A static flag, set only by UpdateIsLogging from the library's own answer, gates
 * almost every public method: until UpdateIsLogging runs and the library reports logging as on,
 * calls return immediately and ProcStart returns ulong.MaxValue. ProcStart returns a trace id that
 * must be passed back to ProcEnd. Exceptions from native calls are caught and routed to
 * ExceptionLog, which swallows its own failures. The Append methods turn Variants, user-defined
 * types and arrays into compact text for these entries.
 */
using System;
using System.Security;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using VBARuntime.Model;

namespace VBARuntime.Util {
    /// <summary>
    /// MacroErrInfo.dll(C)を.NET化
    /// </summary>
    public class MacroErrInfoUtil {

        /// <summary>
        /// log proc definition
        /// </summary>
        public delegate void LogProc();

        /// <summary>
        /// 処理ID
        /// </summary>
        public enum ProcID : int {
            /// <summary>
            /// 形式ファイル読込
            /// </summary>
            FILE_LOAD = 0,
            /// <summary>
            /// マクロ実行時の読込処理
            /// </summary>
            MACRO_LOAD = 1,
            /// <summary>
            /// マクロ解析処理
            /// </summary>
            MACRO_PARSE = 2,
            /// <summary>
            /// マクロ スケルトン生成
            /// </summary>
            MACRO_CREATE_SKELTON = 3,
            /// <summary>
            /// マクロ　モジュールのコンパイル
            /// </summary>
            MACRO_COMPILE_MODULE = 4,
            /// <summary>
            /// マクロ　コード生成(.NET Assembly作成,dll作成)
            /// マクロデバッグ機能でも使用
            /// </summary>
            MACRO_COMPILE = 5,
            /// <summary>
            /// マクロの実行
            /// </summary>
            MACRO_EXECUTE = 6,
            /// <summary>
            /// VBAマクロの関数コール
            /// </summary>
            MACRO_FUNCTION_CALL = 7,
            /// <summary>
            /// VBAマクロからのイベント収得
            /// ハンドラ(Form_ initialise, click event)呼出は含まない
            /// </summary>
            MACRO_COM_EVENT_HANDLE = 8,
            /// <summary>
            /// RuntimeからのVBAマクロ呼出
            /// </summary>
            MACRO_RUNTIME_MODULE_CALL = 9,
            /// <summary>
            /// アプリ組込関数呼出
            /// </summary>
            APP_FUNCTION_CALL = 10,
            /// <summary>
            /// ファイル保存
            /// </summary>
            FILE_SAVE = 11,
            /// <summary>
            /// マクロ保存
            /// </summary>
            MACRO_SAVE = 12,
            /// <summary>
            /// その他
            /// </summary>
            OTHER = 13
        }//PID

        /// <summary>
        /// ログ出力が設定されているか
        /// </summary>
        private static bool bIsLoggingMode = false;

        /// <summary>
        /// ロギング設定されているかを更新
        /// </summary>
        public static void UpdateIsLogging() {
            // The flag is cleared first, so a failed query leaves logging off rather than keeping
            // an earlier value.
            bIsLoggingMode = false;
            try {
                // Any nonzero answer from the library counts as logging enabled.
                if( DoIsLogging() != 0 ) {
                    bIsLoggingMode = true;
                }
            }
            catch {
                // A native library that cannot be loaded or called just disables logging instead
                // of propagating the error.
                bIsLoggingMode = false;
            }
        }

        /// <summary>
        /// Macro Error is-in-logging state
        /// </summary>
        /// <returns>ログ出力中ならtrue</returns>
        public static bool IsLogging() {
            // Reads the cached flag without calling native code, so it reflects only the last
            // UpdateIsLogging call.
            return bIsLoggingMode;
        }

        /// <summary>
        /// record exception event (error level) to logging
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="e">exception</param>
        public static void ExceptionLog(String message, Exception e) {
            // Always logged under the OTHER process id, with the exception text appended directly
            // after the message.
            if( !bIsLoggingMode ) {
                return;
            }
            try {
                // Failures here are swallowed silently, because reporting them would call this
                // same method again.
                DoErrLog( (int)ProcID.OTHER, message + e.ToString() );
            }
            catch {
            }
        }

        /// <summary>
        /// record exception event (error level) to logging
        /// </summary>
        /// <param name="e">exception</param>
        public static void ExceptionLog(Exception e) {
            if( !bIsLoggingMode ) {
                return;
            }
            try {
                DoErrLog( (int)ProcID.OTHER, "EXCEPTION: " + e.ToString() );
            }
            catch {
            }
        }

        /// <summary>
        /// log support functions for managed code running in PelroRa exe 
        /// with try-catch protection 
        /// </summary>
        /// <param name="proc">ログ出力処理</param>
        public static void TryLog( LogProc proc ) {
            // Checks the cached flag and then asks the library again, so proc runs only when both
            // agree that logging is on.
            if( !bIsLoggingMode ) {
                return;
            }

            try {
                // An exception thrown by proc is logged rather than propagated, so the caller's
                // work continues.
                if( DoIsLogging() != 0 ) {
                    proc();
                }
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
        }


        /// <summary>
        /// 初期化 AlroTix.exeに組込む場合は外部に初期化させる
        /// </summary>
        /// <param name="regBaseKey">レジストリベースキー</param>
        /// <param name="appFolder">アプリケーションフォルダ</param>
        public static void Init(string regBaseKey, string appFolder) {


            // Unlike the logging methods, Init is not gated by the flag, so it can run before
            // UpdateIsLogging.
            try {
                DoInit( regBaseKey, appFolder );
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="pid">処理ID(uint)</param>
        /// <param name="info">イベント情報</param>
        public static void ErrLog( int pid,string info) {
            if( !bIsLoggingMode ) {
                return;
            }

            try {
                DoErrLog( pid, info );
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
        }

        /// <summary>
        /// ログ出力 + 処理開始トレース 
        /// メモリー割当て
        /// </summary>
        /// <param name="pid">処理ID(uint)</param>
        /// <param name="info">イベント情報</param>
        /// <returns>If fail, 0x FF FF FF FF FF FF FF FF (ulong)</returns>
        public static ulong ProcStart( int pid,string info) {
            // ulong.MaxValue is the failure id, returned both when logging is off and when the
            // native call throws.
            if( !bIsLoggingMode ) {
                return ulong.MaxValue;
            }
            try {
                return DoProcStart( pid, info );
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
            return ulong.MaxValue;
        }

        /// <summary>
        ///　ログ出力 + 処理開始トレース + 引数記録
        /// </summary>
        /// <param name="pid">処理ID(uint)</param>
        /// <param name="info">イベント情報</param>
        /// <param name="args">引数 Variant[] { (type)value, (type)byref:value,.... })</param>
        /// <returns>If fail, 0x FF FF FF FF FF FF FF FF (ulong) </returns>
        public static ulong ProcStartArgs( int pid, string info, IEnumerable<Variant> args ) {
            if( !bIsLoggingMode ) {
                return ulong.MaxValue;
            }

            // The argument list is formatted only after the flag check, so no text is built while
            // logging is off.
            return ProcStart( pid, info + CreateArgsString( args ) );
        }

        /// <summary>
        /// ログ出力 + 処理完了トレース 
        /// 開始トレースID割当てメモリー開放
        /// </summary>
        /// <param name="pid">処理ID</param>
        /// <param name="id">開始トレースID</param>
        /// <param name="info">イベント情報</param>
        public static void ProcEnd(int pid, ulong id, string info) {
            if( !bIsLoggingMode ) {
                return;
            }
            try {
                DoProcEnd( pid, id, info );
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
        }

        /// <summary>
        /// ログ出力 + 処理完了トレース 
        /// 引数記録記録付き
        /// arrayの要素はif (byte)typecode(1byte) + size(3byte) + Variantof Value 
        /// size = Variantのサイズ
        /// 開始トレースID割当てメモリー開放
        /// </summary>
        /// <param name="pid">処理ID</param>
        /// <param name="id">開始トレースID</param>
        /// <param name="retVariant">戻り値</param>
        /// <param name="args">Variant[] { (type)value, (type)byref:value,.... }</param>
        /// <param name="copyBack">引数の形がvalue,byRefなのか</param>
        public static void ProcEndArgArray(int pid, ulong id,Variant retVariant,Variant[] args,bool[] copyBack) {
            if( !bIsLoggingMode ) {
                return;
            }
            // The public wrapper checks the flag first; the inner method then builds the argument
            // list.
            ProcEndArgArrayInner( pid, id, retVariant, args, copyBack );
        }

        /// <summary>
        /// ログ出力 + 処理完了トレース 
        /// 引数記録記録付き
        /// arrayの要素はif (byte)typecode(1byte) + size(3byte) + Variantof Value 
        /// size = Variantのサイズ
        /// 開始トレースID割当てメモリー開放
        /// </summary>
        /// <param name="pid">処理ID</param>
        /// <param name="id">開始トレースID</param>
        /// <param name="retVariant">戻り値</param>
        /// <param name="args">Variant[] { (type)value, (type)byref:value,.... }</param>
        /// <param name="copyBack">引数の形がvalue,byRefなのか</param>
        private static void ProcEndArgArrayInner(int pid, ulong id, Variant retVariant, Variant[] args, bool[] copyBack) {

            // Builds a list parallel to args: by-reference arguments are kept and by-value ones
            // are replaced by Missing, so positions stay aligned.
            List<Variant> copyBackVars = null;
            bool isinclude = true;
            if( null != args ) {
                bool bInclude = false;
                copyBackVars = new List<Variant>();
                for( int i = 0; i < args.Length; ++i ) {
                    // A null copyBack array treats every argument as by-reference.
                    if( null == copyBack || copyBack[i] ) {
                        copyBackVars.Add( args[i] );
                        bInclude |= isinclude;
                    }
                    else {
                        copyBackVars.Add( Variant.CreateMissing() );
                    }
                }
                // If no argument was kept, including when args is empty, the list is dropped and
                // the ByRef section is left out of the log.
                if( !bInclude ) {
                    copyBackVars = null;
                }
            }

            ProcEndArgs( pid, id, retVariant, copyBackVars );
        }

        /// <summary>
        /// ログ出力 + 処理完了トレース 
        /// 引数記録記録付き
        /// arrayの要素はif (byte)typecode(1byte) + size(3byte) + Variantof Value 
        /// size = Variantのサイズ
        /// 開始トレースID割当てメモリー開放
        /// </summary>
        /// <param name="pid">処理ID</param>
        /// <param name="id">開始トレースID</param>
        /// <param name="retVariant">戻り値</param>
        /// <param name="args">copyBackで取得してある引数</param>
        public static void ProcEndArgs(int pid, ulong id, Variant retVariant, List<Variant> args) {
            if( !bIsLoggingMode ) {
                return;
            }
            ProcEndArgsInner( pid, id, retVariant, args );
        }

        /// <summary>
        /// ログ出力 + 処理完了トレース 
        /// 引数記録記録付き
        /// arrayの要素はif (byte)typecode(1byte) + size(3byte) + Variantof Value 
        /// size = Variantのサイズ
        /// 開始トレースID割当てメモリー開放
        /// </summary>
        /// <param name="pid">処理ID</param>
        /// <param name="id">開始トレースID</param>
        /// <param name="retVariant">戻り値</param>
        /// <param name="args">copyBackで取得してある引数</param>
        private static void ProcEndArgsInner(int pid, ulong id, Variant retVariant, List<Variant> args) {

            var buf = new StringBuilder();

            // The return value is written only when it is not Missing; for example "ret{Long:5}".
            if( !retVariant.IsMissingType() ) {
                buf.Append( "ret{" );
                AppendVariantString( retVariant, buf );
                buf.Append( "}" );
            }
            if( null != args ) {
                // Missing entries still get their comma, so for the arguments a, missing, c the
                // output is ",ByRef(a,,c)" and each value keeps its position.
                buf.Append( ",ByRef(" );
                bool isFirstVariant = true;
                foreach( var arg in args ) {
                    if( isFirstVariant ) {
                        isFirstVariant = false;
                    }
                    else {
                        buf.Append( "," );
                    }
                    if( !arg.IsMissingType() ) {
                        AppendVariantString( arg, buf );
                    }
                }
                buf.Append( ")" );
            }
            // ProcEnd checks the flag again and catches native failures, so this path adds no
            // error handling of its own.
            ProcEnd( pid, id, buf.ToString() );
        }


        /// <summary>
        /// 情報ログ出力 外部のメンバー関数の呼び出し結果成功時のデバッグ表示用
        /// </summary>
        /// <param name="info">イベント情報</param>
        public static void InfoLog(string info) {
            if( !bIsLoggingMode ) {
                return;
            }
            try {
                DoInfoLog( info );
            }
            catch( Exception e ) {
                ExceptionLog( e );
            }
        }

        /// <summary>
        /// ログ出力時のデバッグ情報処理時の一時的なデータ参照渡し回避
        /// </summary>
        /// <param name="arg">引数</param>
        /// <param name="bRef">ref系か</param>
        /// <param name="list">リスト</param>
        public static void AddProcArg( Variant arg, bool bRef, List<Variant> list ) {
            // For a by-reference argument, ChangeByRefType is called before the argument is added
            // to the list.
            if( bRef ) {
                arg.ChangeByRefType();
            }
            list.Add( arg );
        }

        /// <summary>
        /// 文字列作成
        /// </summary>
        /// <param name="module">モジュール名</param>
        /// <param name="method">メソッド名</param>
        /// <param name="args">argsはContainer VBAArray,Dictionary,Vectorの時</param>
        /// <returns>文字列</returns>
        public static string CreateMethodCallString(string module, string method, IEnumerable<Variant> args) {
            var buff = new System.Text.StringBuilder();
            // The result looks like "Module::Method(arg1,arg2)", with each argument in the form
            // produced by AppendVariantString.
            buff.AppendFormat( "{0}::{1}{2}", module, method, CreateArgsString( args ) );
            return buff.ToString();
        }

        /// <summary>
        /// args 文字列作成
        /// </summary>
        /// <param name="args">argsはContainer VBAArray,Dictionary,Vectorの時</param>
        /// <returns>文字列</returns>
        public static string CreateArgsString( IEnumerable<Variant> args ) {
            var buff = new System.Text.StringBuilder();
            MacroErrInfoUtil.AppendArgsString( args, buff, "(", ")" );
            return buff.ToString();
        }

        /// <summary>
        /// args 文字列追加して作成
        /// </summary>
        /// <param name="args">argsはContainer VBAArray,Dictionary,Vectorの時</param>
        /// <param name="buff">文字列追加先</param>
        /// <param name="beg">文字列でargsを囲うタグ始まり</param>
        /// <param name="end">文字列でargsを囲うタグ終わり</param>
        public static void AppendArgsString( IEnumerable<Variant> args,StringBuilder buff,string beg,string end) {
            buff.Append( beg );


            // A null sequence still produces the two delimiters, for example "()".
            if( null != args ) {

                bool bFirst = true;
                foreach( var arg in args ) {
                    if( bFirst ) {
                        bFirst = false;
                    }
                    else {
                        buff.Append( "," );
                    }
                    AppendVariantString( arg, buff );
                }
            }


            buff.Append( end );
        }

        /// <summary>
        /// Variant文字列追加
        /// </summary>
        /// <param name="var">Variant</param>
        /// <param name="buff">文字列追加先</param>
        public static void AppendVariantString( Variant var , StringBuilder buff) {

            try {
                // A by-reference Variant is unwrapped first, so the log shows the value it refers
                // to rather than the reference.
                if( var.IsByRefType() ) {
                    var = var.ByRefValue();
                }
                // Arrays have their own layout with dimensions and nested braces, handled by
                // AppendVariantArrayString.
                if( var.IsArrayType() ) {
                    AppendVariantArrayString( var, buff );
                    return;
                }

                if( VariantTypeCode.Null == var.GetTypeCode() ) {
                    buff.Append( "Null" );
                }
                else if( VariantTypeCode.Empty == var.GetTypeCode() ) {
                    buff.Append( "Empty" );
                }
                else if( VariantTypeCode.Missing == var.GetTypeCode() ) {
                    buff.Append( "Missing" );
                }
                else if( VariantTypeCode.UDT == var.GetTypeCode() ) {
                    buff.Append( "UDT" );
                    // A UDT prints its runtime type and then each public field as "(name)value",
                    // separated by commas, inside braces.
                    var udtObj = var.GetUDT();
                    if( null != udtObj ) {
                        buff.AppendFormat("({0})", udtObj.GetType() );
                        buff.Append("{");
                        var fields = udtObj.GetType().GetFields();
                        for( int i = 0; i < fields.Length;++i ) {
                            if( 0<i ) {
                                buff.Append( "," );
                            }
                            // A field that cannot be read or formatted appears as "?" and does not
                            // stop the remaining fields.
                            try {
                                var field = fields[i];
                                buff.AppendFormat("({0})",field.Name );
                                var member= field.GetValue( udtObj );
                                if( null == member ) {
                                    buff.Append( "Null" );
                                }
                                else if( member is Variant ) {
                                    AppendVariantString( (Variant)member, buff );
                                }
                                else {
                                    buff.AppendFormat("{0}" , member );
                                }
                            }
                            catch {
                                buff.Append( "?" );
                            }
                        }
                        buff.Append("}");
                    }
                }
                else if( VariantTypeCode.String == var.GetTypeCode() ) {
                    // Only the string length is recorded, never its content: "hello" becomes
                    // "$[5]". A null string becomes "$[]".
                    var str = var.ToString();
                    if( null == str ) {
                        buff.Append( "$[]" );
                    }
                    else {
                        buff.AppendFormat( "$[{0}]", str.Length );
                    }
                }
                else if( VariantTypeCode.ByteString == var.GetTypeCode() ) {
                    var str = var.ToString();
                    if( null == str ) {
                        buff.Append( "B$[]" );
                    }
                    else {
                        buff.AppendFormat("B$[{0}]" , str.Length );
                    }
                }
                else if( VariantTypeCode.FixedLengthString == var.GetTypeCode() ) {
                    var str = var.ToString();
                    if( null == str ) {
                        buff.Append( "F$[]" );
                    }
                    else {
                        buff.AppendFormat( "F$[{0}]", str.Length );
                    }
                }
                else {
                    // All other types print their VBA type name; values other than objects add
                    // ":value", for example "Long:42".
                    buff.Append( Runtime.StandardFunction.Information.TypeName( var ) );
                    if( VariantTypeCode.Object != var.GetTypeCode() ) {
                        try {
                            buff.AppendFormat( ":{0}", var.ToString() );
                        }
                        catch {
                        }
                    }
                }
            }
            catch {
                // If formatting fails part-way, the type name is appended as a fallback, after any
                // text already written.
                buff.Append( Runtime.StandardFunction.Information.TypeName( var ) );
            }
        }

        /// <summary>
        /// 配列
        /// </summary>
        /// <param name="var">配列のVariant</param>
        /// <param name="buff">文字列追加先</param>
        public static void AppendVariantArrayString( Variant var,StringBuilder buff ) {

            //開始トレースの配列データ
            var fristLength = buff.Length;

            //各配列情報
            string arrayType = null;
            // The array header text and array object come either from a VBAArray or from a
            // UDTArray held inside the Variant.
            System.Array arr = null;
            bool isUDTArray = false;
            bool isEmptySpace = false;

            var varArray = var.GetArray();
            if( null != varArray ) {
                arrayType = varArray.DeclaredTypeCode.ToString();
                arr = varArray.GetArrayObject();
            }
            else {
                var obj = var.InnerObjectValue();
                if( null != obj && obj is UDTArray ) {
                    UDTArray udtArray = (UDTArray)obj;
                    arrayType = string.Format( "UDT({0})", udtArray.RuntimeType );
                    arr = udtArray.GetArrayObject();
                    isUDTArray = true;
                }
            }
            // A Variant that holds neither kind of array prints "?[?]".
            if( null == arr ) {
                buff.Append( "?[?]" );
                return;
            }

            isEmptySpace = false;
            // The header lists the length of each dimension, for example "Variant[2,3]".
            buff.AppendFormat( "{0}[", arrayType );
            if( null != arr ) {
                for( int i = 0; i < arr.Rank; ++i ) {
                    if( 0 < i ) {
                        buff.Append( "," );
                    }
                    buff.AppendFormat( "{0}", arr.GetLength( i ) );
                    // A zero-length dimension means there are no elements, so only the header is
                    // written.
                    isEmptySpace |= arr.GetLength( i ) == 0;
                }
            }
            buff.Append( "]" );

            //未初期化の場合でも範囲は表示
            if( null != arr && !isEmptySpace ) {
                // One opening brace is written per dimension, and the index starts at each
                // dimension's lower bound.
                int[] idx = new int[arr.Rank];
                for( int i = 0; i < arr.Rank; ++i ) {
                    idx[i] = arr.GetLowerBound( i );
                    buff.Append( "{" );
                }
                //loop for values
                while( true ) {
                    // An element that cannot be read or formatted is skipped, but its separating
                    // comma is still written.
                    try {
                        //show a value in the array
                        //値(Variant Value)を表示
                        var value = arr.GetValue( idx );
                        if( value is Variant ) {
                            AppendVariantString( (Variant)value, buff );
                        }
                        else {
                            //UDT配列の場合は要素をVariantにしていない変
                            if( isUDTArray ) {
                                // Elements of a UDT array are stored without a Variant wrapper, so
                                // each one is wrapped before formatting.
                                AppendVariantString( Variant.CreateUDT( value ), buff );
                            }
                            else {
                                buff.Append( "Object:" );
                                buff.Append( value );
                            }
                        }
                    }
                    catch {
                    }

                    //limit buffer size
                    //バッファ限界サイズになる前に終了
                    if( 1000 < buff.Length - fristLength ) {
                        // The limit counts only the text added since this method started, so after
                        // about 1000 characters of array text a truncation marker ends the output.
                        buff.Append( "...(以下省略)" );
                        return;
                    }

                    //next
                    //次の値へ移行
                    bool bCanCountUp = false;
                    // Advances the index like an odometer, last dimension first, closing one brace
                    // for each dimension that wraps back to its lower bound.
                    int rightBraceCount = 0;
                    // For a 2x2 array the trace is {{a,b},{c,d}}: after b the last index wraps and
                    // closes one brace, the first index advances, then a comma and one reopening
                    // brace follow.
                    for( int i = arr.Rank - 1; -1 < i; --i ) {
                        idx[i] += 1;
                        if( idx[i]<= arr.GetUpperBound( i ) ) {
                            bCanCountUp = true;
                            break;
                        }
                        idx[i] = arr.GetLowerBound( i );
                        buff.Append( "}" );
                        rightBraceCount += 1;
                    }
                    // When even the first dimension wraps, every element has been written and all
                    // braces are closed.
                    if( !bCanCountUp ) {
                        break;
                    }
                    buff.Append( "," );
                    if( 0 < rightBraceCount ) {
                        // Reopens as many braces as were just closed, so the nesting stays
                        // balanced.
                        buff.Append( '{', rightBraceCount );
                    }

                }//loop for values

            }
        }

        /// <summary>
        /// VBA code execution error logging
        /// </summary>
        /// <param name="ex">exception</param>
        /// <param name="msg">error message</param>
        public static void MacroExecuteErrLog( Exception ex, String msg ) {
            if( !bIsLoggingMode ) {
                return;
            }

            // TryLog checks both the cached flag and the library, and catches exceptions from
            // building the message.
            TryLog( delegate() {
                System.Text.StringBuilder buff = new System.Text.StringBuilder();
                buff.AppendFormat( "[{0}]: {1}", msg ?? "", ex.ToString() );
                ErrLog( (int)MacroErrInfoUtil.ProcID.MACRO_EXECUTE, buff.ToString() );
            } );
        }

        #region 外部のDLLメソッド呼出し

        /// <summary>
        /// These entry points are private; only the Do* wrappers below call them.
        /// </summary>
        [DllImport( "MacroErrInfo.dll" , CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern int MacroErrInfo_IsLogging();

        [DllImport( "MacroErrInfo.dll", CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern void MacroErrInfo_Init(
            [MarshalAs( UnmanagedType.LPWStr )] string regBaseKey,
            [MarshalAs( UnmanagedType.LPWStr )] string appFolder );

        [DllImport( "MacroErrInfo.dll" , CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern void MacroErrInfo_ErrLog( int pid ,
            [MarshalAs( UnmanagedType.LPWStr )] string info );

        [DllImport( "MacroErrInfo.dll" , CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern UInt64 MacroErrInfo_ProcStart( int pid ,
            [MarshalAs( UnmanagedType.LPWStr )] string info );

        [DllImport( "MacroErrInfo.dll" , CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern void MacroErrInfo_ProcEnd( int pid , UInt64 id ,
            [MarshalAs( UnmanagedType.LPWStr )] string info );

        [DllImport( "MacroErrInfo.dll" , CallingConvention = CallingConvention.Cdecl )]
        [SuppressUnmanagedCodeSecurity]
        private static extern void MacroErrInfo_InfoLog( [MarshalAs( UnmanagedType.LPWStr )] string info );

        /// <summary>
        /// Thin wrappers that keep the native calls in one place; all error handling is done by
        /// their callers.
        /// </summary>
        static int   DoIsLogging()
        {
            return MacroErrInfo_IsLogging();
        }

        static void DoInit( [MarshalAs( UnmanagedType.LPWStr )] string regBaseKey, [MarshalAs( UnmanagedType.LPWStr )] string appFolder )
        {
            MacroErrInfo_Init( regBaseKey, appFolder );
        }

        static void  DoErrLog( int pid , [MarshalAs( UnmanagedType.LPWStr )] string info )
        {
            MacroErrInfo_ErrLog( pid, info  );
        }

        static UInt64 DoProcStart( int pid , [MarshalAs( UnmanagedType.LPWStr )] string info )
        {
            return MacroErrInfo_ProcStart( pid , info  );
        }

        static void DoProcEnd( int pid , UInt64 id , [MarshalAs( UnmanagedType.LPWStr )] string info )
        {
             MacroErrInfo_ProcEnd( pid , id , info );
        }
        static void  DoInfoLog( [MarshalAs( UnmanagedType.LPWStr )] string info )
        {
             MacroErrInfo_InfoLog( info );
        }

        #endregion

    }
}
