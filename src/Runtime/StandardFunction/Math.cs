/*
 * Implements VBA's math standard functions over runtime Variants and doubles. Abs, Round and Sgn
 * first resolve a COM default property and return Error variants as a Long. They then switch on
 * the Variant type code to choose both the computation and the result type. The double functions
 * call System.Math and turn infinite or NaN results into runtime error 5. Rnd and Randomize
 * forward to the project of the calling module, so random state is kept per project.
 */
using System;

using VBARuntime.Model;

namespace VBARuntime.Runtime.StandardFunction
{
	/// <summary>
	/// Inside this namespace the name Math refers to this class, so the .NET class must be written
	/// as System.Math in full.
	/// </summary>
	public class Math
	{
		/// <summary>
		/// Keeps the VBA result type for each input type instead of always returning Double.
		/// </summary>
		public static Variant Abs(Variant var)
		{
			// Runs before the type checks so that they see the value left after default-property
			// resolution.
			var.ChangeComDefaultPropertyValue();

			// An Error value is returned as a Long holding its error number.
			if( var.IsErrorType() ){
				return Variant.CreateLong(var.GetError());
			}
			VariantTypeCode typeCode = var.GetTypeCode();
			switch( typeCode ){
			case VariantTypeCode.Byte:
				// 戻り値の型は Byte
				return var;
			case VariantTypeCode.Boolean:
				// 戻り値の型は Integer 型は
				return Variant.CreateInteger((short)(var.ToBoolean() ? 1 : 0));
			case VariantTypeCode.Integer:
				// Math.Abs(short) throws OverflowException for -32768 because +32768 does not fit;
				// Convert.ToInt16 narrows the int result back to short.
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Abs(var.ToInteger())));
			case VariantTypeCode.Long:
				// Long型での値の範囲が Integer.Min と Integer.Max の間を超過した値を指定した場合
				// Abs 関数は OverflowException 例外が発生する
				return Variant.CreateLong(System.Math.Abs(var.ToLong()));
			case VariantTypeCode.LongLong:
				return Variant.CreateLongLong(System.Math.Abs(var.ToLongLong()));
			case VariantTypeCode.Single:
				return Variant.CreateSingle(System.Math.Abs(var.ToSingle()));
			case VariantTypeCode.Double:
				return Variant.CreateDouble(System.Math.Abs(var.ToDouble()));
			case VariantTypeCode.String:
				// .NET Framework の Math.Abs には String データ型に該当するオーバーロードが存在せず
				// C#（Visual Basic .NET）で処理を行う場合、組み込みのキャストによる変換が行われる挙動となっている
				// 一方 VB6 では、Abs()関数の引数に String型 が適応されている場合はキャスト後の型で解釈を試みている。
				// そのため型は Double型 扱い
				return Variant.CreateDouble(System.Math.Abs(var.ToDouble()));
			case VariantTypeCode.ByteString:
			case VariantTypeCode.FixedLengthString:
				// 上記と同じ挙動
				return Variant.CreateDouble(System.Math.Abs(var.ToDouble()));
			case VariantTypeCode.Currency:
				// 戻り値の型は Currency
				Variant temp = Variant.CreateDecimal(System.Math.Abs(var.ToDecimal()));
				temp.ChangeType(VariantTypeCode.Currency, 0);
				return temp;
			case VariantTypeCode.Date:
				// .NET Framework の Math.Abs には DateTime 型に該当するオーバーロードが存在しない
				// VB6 では、Abs()関数の引数に 非数値型 が適応されている場合は Double型 に暗黙的に変換し解釈を行う
				Variant temp3 = Variant.CreateDouble(System.Math.Abs(var.ToDouble()));
				temp3.ChangeType(VariantTypeCode.Date, 0);
				return temp3;
			case VariantTypeCode.Decimal:
				// 戻り値の型は Decimal
				return  Variant.CreateDecimal(System.Math.Abs(var.ToDecimal()));
				// Abs()関数の場合は、ByRef で変数が渡ってきていることもあり、変数の中身自体は書き換わらない。
			case VariantTypeCode.Empty:
				// 戻り値の型は Integer
				// ※右記の挙動は VB .NET の場合（VB6 の場合は 0）
				return Variant.CreateInteger((short)0);
			default:
				// Math.Abs: Numeric型以外は来ない
				return var;
			}
		}

		/// <summary>
		/// Atan of any double, infinities included, is finite, so only a NaN argument reaches error
		/// 5.
		/// </summary>
		public static double Atn(double number)
		{
			// 範囲外の値は切って捨てていい値になってしまうので、非数を引数に採った場合のみ例外にしておく
			double d = System.Math.Atan(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}
		
		public static double Cos(double number)
		{
			// Decimal型の範囲を超えてたら例外吐いておく
			try{
				// Serves only as a range test: the conversion throws OverflowException for NaN,
				// infinities and magnitudes beyond decimal's range of about 7.9E28, so Cos(1E30)
				// raises error 5.
				Convert.ToDecimal(number);
			}catch(System.OverflowException){
				throw VBARuntimeException.CreateException(5);
			}

			// 範囲外の値は切って捨てていい値になってしまうので、非数を引数に採った場合のみ例外にしておく
			double d = System.Math.Cos(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}
		
		public static double Exp(double number)
		{
			// Arguments above this limit raise error 6 before System.Math.Exp is called; very
			// negative arguments simply underflow to 0.
			if( number > 709.782712893 ){
				throw VBARuntimeException.CreateException(6);
			}
			
			double d = System.Math.Exp(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}

		public static double Log(double number)
		{
			// 範囲外の値は切って捨てていい値になってしまうので、非数を引数に採った場合のみ例外にしておく
			double d = System.Math.Log(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}
		
		public static float Rnd(Variant number , RuntimeModuleBase module)
		{
			// プロジェクト単位で乱数を管理するようにしたため、プロジェクトを取得して
			// プロジェクト単位の乱数処理に振る
			return module.GetProject().Rnd(number);
		}

		public static void Randomize(Variant number, RuntimeModuleBase module)
		{
			// プロジェクト単位で乱数を管理するようにしたため、プロジェクトを取得して
			// プロジェクト単位の乱数処理に振る
			module.GetProject().Randomize(number);
		}

		public static Variant Round(Variant var, Variant numDigitsAfterDecimal)
		{
			var.ChangeComDefaultPropertyValue();

			if( var.IsErrorType() ){
				return Variant.CreateLong(var.GetError());
			}
			// A missing digit count means 0. Counts from 0 to 22 are accepted, but 16 to 22 are
			// clamped to 15 because System.Math.Round(double, int) throws for more than 15 digits;
			// the decimal branches also use the clamped value.
			int num = numDigitsAfterDecimal.IsMissingType() ? 0 : numDigitsAfterDecimal.ToLong();
			if( num < 0 || 23 <= num ){
				throw VBARuntimeException.CreateException(5);
			}
			if( num > 15 ){
				num = 15;
			}
			VariantTypeCode typeCode = var.GetTypeCode();
			switch( typeCode ){
			case VariantTypeCode.Boolean:
				// The Integer results 0 and -1 are the VBA numeric values of False and True.
				return ((var.ToBoolean() == false ) ? Variant.CreateInteger(0) : Variant.CreateInteger(-1));
			case VariantTypeCode.Byte:
			case VariantTypeCode.Integer:
			case VariantTypeCode.Long:
			case VariantTypeCode.LongLong:
				return var;		// 値そのまま返す
			case VariantTypeCode.Null:
				// 戻り値 Variant Null
				return Variant.CreateNull();
			case VariantTypeCode.Empty:
				// 戻り値 Integer
				return Variant.CreateInteger((short)0);
			case VariantTypeCode.Single:
				// Every branch uses System.Math.Round's default half-to-even rule, so Round(2.5)
				// is 2 and Round(3.5) is 4. Single values are rounded in double precision and then
				// cast back.
				double src1 = var.ToDouble();
				if( numDigitsAfterDecimal.IsMissingType() ){
					return Variant.CreateSingle((float)System.Math.Round(src1));
				}else{
					return Variant.CreateSingle((float)System.Math.Round(src1 , num));
				}
			case VariantTypeCode.Date:
				double src2 = var.ToDouble();
				if( numDigitsAfterDecimal.IsMissingType() ){
					// Rounding the serial value with no digit count drops the time of day, giving
					// the nearest whole day.
					return Variant.CreateDate(System.Math.Round(src2));
				}else{
					return Variant.CreateDate(System.Math.Round(src2 , num));
				}
			case VariantTypeCode.Currency:
				decimal temp2 = var.ToDecimal();
				if( numDigitsAfterDecimal.IsMissingType() ){
					//Abs()関数の部分注釈を参照
					temp2 = System.Math.Round(temp2);
				}else{
					//Abs()関数の部分注釈を参照
					temp2 = System.Math.Round(temp2, num);
				}
				Variant temp3 = Variant.CreateDecimal(temp2);
				// Converted back so the result keeps the Currency type.
				temp3.ChangeType(VariantTypeCode.Currency, 0);
				return temp3;
			case VariantTypeCode.Decimal:
				decimal src3 = var.ToDecimal();
				if( numDigitsAfterDecimal.IsMissingType() ){
					return Variant.CreateDecimal(System.Math.Round(src3));
				}else{
					return Variant.CreateDecimal(System.Math.Round(src3 , num));
				}
			default:		// Double、その他の型など
				// Double, strings and any type not listed above are read as double and return a
				// Double.
				double src4 = var.ToDouble();
				if( numDigitsAfterDecimal.IsMissingType() ){
					return Variant.CreateDouble(System.Math.Round(src4));
				}else{
					return Variant.CreateDouble(System.Math.Round(src4 , num));
				}
			}
		}

		/// <summary>
		/// Returns the sign as an Integer of -1, 0 or 1. Null raises error 94, and types not listed
		/// are returned unchanged.
		/// </summary>
		public static Variant Sgn(Variant var)
		{
			var.ChangeComDefaultPropertyValue();

			if( var.IsErrorType() ){
				return Variant.CreateLong(var.GetError());
			}
			VariantTypeCode typeCode = var.GetTypeCode();
			switch( typeCode ){
			case VariantTypeCode.Byte:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToByte())));
			case VariantTypeCode.Boolean:
				// True is -1 in VBA, so its sign is -1.
				return Variant.CreateInteger((short) (var.ToBoolean() ? -1 : 0));
			case VariantTypeCode.Integer:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToInteger())));
			case VariantTypeCode.Long:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToLong())));
			case VariantTypeCode.LongLong:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToLongLong())));
			case VariantTypeCode.Single:
				// Math.Sign(float) throws ArithmeticException for NaN.
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToSingle())));
			case VariantTypeCode.Double:
			case VariantTypeCode.String:
			case VariantTypeCode.ByteString:
			case VariantTypeCode.Date:
			case VariantTypeCode.FixedLengthString:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToDouble())));
			case VariantTypeCode.Currency:
			case VariantTypeCode.Decimal:
				return Variant.CreateInteger(Convert.ToInt16(System.Math.Sign(var.ToDecimal())));
			case VariantTypeCode.Empty:
				return Variant.CreateInteger((short)0);
			case VariantTypeCode.Null:
				throw VBARuntimeException.CreateException(94);
			case VariantTypeCode.Array:
				// Gives 1 for an allocated array with elements and 0 when the array is empty or
				// not allocated.
				IArray arg = var.GetInnerArray();
				if( arg != null && arg.HasArrayObject() ){
					return Variant.CreateInteger((short)System.Math.Sign(arg.Length));
				}else{
					return Variant.CreateInteger((short)0);
				}
			default:
				return var;
			}
		}

		public static double Sin(double number)
		{
			// Decimal型の範囲を超えてたら例外吐いておく
			try{
				// Uses the same decimal-range pretest as Cos.
				Convert.ToDecimal(number);
			}catch(System.OverflowException){
				throw VBARuntimeException.CreateException(5);
			}

			// .NETでは非数を引くと非数が返ってくるので、非数を引数に採った場合と
			// 範囲外の値は例外にしておく
			double d = System.Math.Sin(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}

		public static double Sqr(double number)
		{
			// 範囲外の値は切って捨てていい値になってしまうので、非数を引数に採った場合のみ例外にしておく
			double d = System.Math.Sqrt(number);
			// Example: Sqr(-4) is NaN, and Sqr of positive infinity is infinite; both give error
			// 5.
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}

		public static double Tan(double number)
		{
			// .NETでは非数を引くと非数が返ってくるので、非数を引数に採った場合と
			// 範囲外の値は例外にしておく
			double d = System.Math.Tan(number);
			if( double.IsInfinity(d) || double.IsNaN(d) ){
				throw VBARuntimeException.CreateException(5);
			}
			return d;
		}
	}
}
