/*
 * Runtime helpers for control-flow statements: For Each enumeration over arrays and COM or .NET
 * collections, End and Stop termination through VBARuntimeEndException, popping the GoSub return
 * stack, and choosing the type of a For counter. GetForVariantTypeCode first reduces init, to and
 * step to numeric types with GetNumericTypeCode, then picks one result type by a fixed priority,
 * and EnsureForVariantTypeCode converts the counter to it. An enumerator from GetEnumerator is
 * released through DisposeEnumerator when the loop ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using VBARuntime.Model;
using VBARuntime.Util;

namespace VBARuntime.Runtime
{
    public class ControlStatement
    {
        /// <summary>
        /// For command 
        /// </summary>
        /// <param name="var"></param>
        /// <param name="objMgn"></param>
        ///<return>IDisposableEnumerator</return>
        public static IDisposableEnumerator GetEnumerator(Variant var, VBAObjectManager objMgn)
        {
            // Stays null when no strategy below works, which ends in runtime error 438.
            IDisposableEnumerator enumerator = null;

            //byRef型変換
            var.ChangeByRefValue();

            //Array の場合
            if (var.IsArrayType())
            {
                // Arrays are enumerated directly over their VariantArray, without any COM lookup.
                VariantArray arr = var.GetArray();
                enumerator = new DisposableEnumerator(ref arr);
            }
            else
            {
                //各オブジェクトへのforEachはその_NewEnum経由で行う必要がある
                Object obj = VBAInteropUtil.GetComObject(var.GetObject());
                // A null object skips both the _NewEnum and the IEnumerable strategies and falls
                // through to error 438.
                if (null != obj)
                {
                    // _NewEnum is tried first; the call uses dispatch ID -4, the standard COM
                    // DISPID_NEWENUM, and wraps the returned IEnumVARIANT.
                    if (VBAInteropUtil.HasMemberFunction(obj, "_NewEnum"))
                    {
                        // Any failure is swallowed so that the IEnumerable fallback below can
                        // still be tried.
                        try
                        {
                            Variant objV = Variant.CreateObject(obj);
                            Variant enu = VBAInteropUtil.EarlyCallFunction(objV, objMgn, -4, null, null, null, false);
                            Object enuObj = VBAInteropUtil.GetComObject(enu.GetObject());
                            enumerator = VBAInteropUtil.CreateIEnumVARIANTEnumeratorFunction(enuObj);
                        }
                        catch (Exception){ }
                    }
                }

                // The .NET IEnumerable fallback runs only when _NewEnum is absent or failed.
                if (null == enumerator && null != obj && obj is IEnumerable)
                {
                    try
                    {
                        enumerator = new DisposableEnumerator(((IEnumerable)obj).GetEnumerator());
                    }
                    catch (Exception) { }
                }
            }

            if (null == enumerator)
            {
                VBARuntimeException.ThrowException(438);
            }
            return enumerator;
        }

        /// <summary>
        /// for文の終了
        /// </summary>
        /// <param name="enu_bar">dispose対象</param>
        public static void DisposeEnumerator(Object enu_bar)
        {
            // The as-cast makes this a no-op for null or for any object that is not an
            // IDisposableEnumerator.
            IDisposableEnumerator disposable = enu_bar as IDisposableEnumerator;
            if (null != disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// EnD 文
        /// </summary>
        public static void End()
        {
            // Logs and then throws through EndInnder, so End never returns to its caller.
            MacroErrInfoUtil.InfoLog("EndStatement: avorted.");
            EndInnder();
        }

        /// <summary>
        /// マクロ実行の終了処理
        /// </summary>
        public static void EndInnder()
        {
            // Ends execution by throwing, so no statement after an End or an aborted Stop runs.
            throw new VBARuntimeEndException();
        }

        /// <summary>
        /// Stop 文
        /// 続行するかどうかのダイアログを出し、中断を選んだらEndステートメントと同様の終了処理
        /// </summary>
        public static void Stop(string appName)
        {
            MacroErrInfoUtil.InfoLog("StopStatement: interrupted.");
            // Only Yes continues; any other result ends the macro.
            MsgBoxResult result = Interaction.MsgBox("Stopステートメントによってマクロ実行が停止しました。\n処理を継続しますか？", MsgBoxStyle.YesNo, appName);
            // Runs before the result is checked, so key state is cleared whether the macro
            // continues or ends.
            RuntimeVBAEnvironment.ClearKeyState(true);
            if (result != MsgBoxResult.Yes)
            {
                MacroErrInfoUtil.InfoLog("StopStatement: avorted.");
                EndInnder();
            }
            MacroErrInfoUtil.InfoLog("StopStatement: continued.");
        }

        /// <summary>
        /// Retrun文によってGoSubもどる際
        /// 一致するのがないとエラー処理..。
        /// </summary>
        /// <param name="grl"></param>
        /// <returns></returns>
        public static int PopGoSubResumptionList(Stack<int> grl)
        {
            if (grl.Count == 0)
            {
                // An empty stack means Return without a matching GoSub; error 3 is raised instead
                // of letting Pop throw InvalidOperationException.
                VBARuntimeException.ThrowException(3);
            }
            return grl.Pop();
        }

        /// <summary>
        /// Boolean becomes Integer, the listed numeric types pass through, and String or any other
        /// type becomes Double, so this method never returns String.
        /// </summary>
        public static VariantTypeCode GetNumericTypeCode(Variant l)
        {
            VariantTypeCode tc = l.GetTypeCode();

            switch (tc)
            {
                case VariantTypeCode.Boolean:
                    tc = VariantTypeCode.Integer;
                    break;
                case VariantTypeCode.Byte:
                case VariantTypeCode.Integer:
                case VariantTypeCode.Long:
                case VariantTypeCode.LongLong:
                case VariantTypeCode.Single:
                case VariantTypeCode.Double:
                case VariantTypeCode.Currency:
                case VariantTypeCode.Decimal:
                case VariantTypeCode.Date:
                    break;
                case VariantTypeCode.String:
                default:
                    tc = VariantTypeCode.Double;
                    break;
            }
            return tc;
        }

        /// <summary>
        /// For文実行時の型を定めます。
        /// 
        /// カウンタ変数(init)、上限(to)、ステップ(step)の型から
        /// 下記の優先で変換先の型を決めます。
        /// なお、Dimで行われる処理と似ていますが、若干異なります。
        ///   Currency -> Date -> Double -> Single, Long -> ... -> Integer/Stringの順です。
        /// </summary>
        /// <returns></returns>
        public static int GetForVariantTypeCode(Variant init, Variant to, Variant step)
        {
            VariantTypeCode init_tc = GetNumericTypeCode(init);
            VariantTypeCode to_tc = GetNumericTypeCode(to);
            VariantTypeCode step_tc = GetNumericTypeCode(step);

            //Currency Check
            if (VariantTypeCode.Currency == init_tc)
            {
                return (int)VariantTypeCode.Currency;
            }

            //Date Check
            if (VariantTypeCode.Date == init_tc)
            {
                return (int)VariantTypeCode.Date;
            }

            //Variant for Currency
            if (VariantTypeCode.Currency == to_tc || VariantTypeCode.Currency == step_tc)
            {
                return (int)VariantTypeCode.Currency;
            }

            //Variant for Double
            if (VariantTypeCode.Double == init_tc)
            {
                return (int)VariantTypeCode.Double;
            }

            //Variant for Date
            if (VariantTypeCode.Date == to_tc || VariantTypeCode.Date == step_tc)
            {
                // Date in to or step, but not in init, gives Double rather than Date: with an init
                // of Integer 1 and a to of Date, the counter runs as Double.
                return (int)VariantTypeCode.Double;
            }

            //Variant for Double
            if (VariantTypeCode.Double == to_tc || VariantTypeCode.Double == step_tc)
            {
                return (int)VariantTypeCode.Double;
            }

            //Variant for Single/Long
            if (VariantTypeCode.Single == init_tc)
            {
                if (VariantTypeCode.Long == to_tc || VariantTypeCode.Long == step_tc)
                {
                    return (int)VariantTypeCode.Double;
                }
                else
                {
                    return (int)VariantTypeCode.Single;
                }
            }

            //Variant for Long
            if (VariantTypeCode.Long == init_tc)
            {
                if (VariantTypeCode.Single == to_tc || VariantTypeCode.Single == step_tc)
                {
                    return (int)VariantTypeCode.Double;
                }
                else
                {
                    return (int)VariantTypeCode.Long;
                }
            }

            //Variant for Single/LongMix
            if ((VariantTypeCode.Long == to_tc && VariantTypeCode.Single == step_tc)
             || (VariantTypeCode.Single == to_tc && VariantTypeCode.Long == step_tc))
            {
                return (int)VariantTypeCode.Double;
            }

            //Variant for Long
            if (VariantTypeCode.Long == to_tc || VariantTypeCode.Long == step_tc)
            {
                return (int)VariantTypeCode.Long;
            }

            //Variant for Single
            if (VariantTypeCode.Single == to_tc || VariantTypeCode.Single == step_tc)
            {
                return (int)VariantTypeCode.Single;
            }

            //Variant for Decimal
            if (VariantTypeCode.Decimal == init_tc || VariantTypeCode.Decimal == to_tc || VariantTypeCode.Decimal == step_tc)
            {
                return (int)VariantTypeCode.Decimal;
            }

            //Variant for LongLong
            if (VariantTypeCode.LongLong == init_tc || VariantTypeCode.LongLong == to_tc || VariantTypeCode.LongLong == step_tc)
            {
                return (int)VariantTypeCode.LongLong;
            }

            //Variant for Int
            if (VariantTypeCode.Integer == init_tc || VariantTypeCode.Integer == to_tc || VariantTypeCode.Integer == step_tc)
            {
                return (int)VariantTypeCode.Integer;
            }

            //Variant defult
            return (int)VariantTypeCode.String;
        }

        /// <summary>
        /// カウンタ変数をFor実行に使われる型に変換
        /// </summary>
        /// <param name="forVariable">カウンタ変数</param>
        /// <param name="typeCode">変換先の型(For実行の際はGetForVariantTypeCode()で取得する)</param>
        /// <returns>変換した値</returns>
        public static Variant EnsureForVariantTypeCode(Variant forVariable, int typeCode)
        {
            // String, Decimal and LongLong from GetForVariantTypeCode fall through to default and
            // return the counter unchanged.
            switch ((VariantTypeCode)typeCode)
            {
                // GetForVariantTypeCode never returns Byte; this case applies only when a caller
                // passes Byte directly.
                case VariantTypeCode.Byte:
                    return Variant.FromObject(forVariable.ToByte());
                case VariantTypeCode.Currency:
                    return Variant.FromObject(forVariable.ToCurrency());
                case VariantTypeCode.Date:
                    return Variant.FromObject(forVariable.ToDate());
                case VariantTypeCode.Double:
                    return Variant.FromObject(forVariable.ToDouble());
                case VariantTypeCode.Integer:
                    return Variant.FromObject(forVariable.ToInteger());
                case VariantTypeCode.Long:
                    return Variant.FromObject(forVariable.ToLong());
                case VariantTypeCode.Single:
                    return Variant.FromObject(forVariable.ToSingle());
                default:
                    return forVariable;
            }
        }
    }
}
