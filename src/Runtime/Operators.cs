/*
 * Implements the language's operators over Variant values: arithmetic, string concatenation, the
 * six comparisons, Like, and the bitwise and logical operators Not, And, Or, Xor and Imp. Each
 * *Object method boxes its arguments into Variants and calls the matching *Variant method. That
 * method resolves each operand to its default member value, asks a get*OperatorValueType table for
 * the result type, and switches on that type to compute with typed conversions. The isVariant,
 * isLeftVariant and isRightVariant flags say whether operands came from Variant storage. They
 * decide whether an overflow widens to a larger type or raises, and whether a conversion error in
 * a comparison becomes a fixed Boolean answer. Types a switch does not handle, Variant and Object
 * results among them, go to Microsoft.VisualBasic.CompilerServices.Operators, and failures are
 * raised as VBARuntimeException by error number.
 */
namespace VBARuntime.Runtime {
	using Model;
	using Microsoft.VisualBasic;
	using Microsoft.VisualBasic.CompilerServices;

	using System;

	/// <summary>
	/// Provides methods that wrap the intrinsic operators for use in the language run-time
	/// </summary>
	public class Operators {

		/// <summary>
		/// Resolves an operand before it is used. When GetDefaultMemberValueNoThrow reports
		/// success, result is the default member's value; otherwise result is the operand itself.
		/// Every operator below calls this first, so type codes are read from the resolved value
		/// and not from a wrapping object.
		/// </summary>
		protected static void getDefaultMemberVariant(out Variant result, ref Variant var) {
			if (var.GetDefaultMemberValueNoThrow(out result)) {
				return;
			}
			result = var;
		}

		/// <summary>
		/// Groups the three string representations so every type rule treats String,
		/// FixedLengthString and ByteString alike. Every other code, Empty included, answers false.
		/// </summary>
		public static bool isStringType(VariantTypeCode type) {
			switch (type) {
				case VariantTypeCode.String:
				case VariantTypeCode.FixedLengthString:
				case VariantTypeCode.ByteString: {
						return true;
					}
			}
			return false;
		}

		/// <summary>
		/// Shared promotion table for the arithmetic operators; the add, subtract, multiply, divide
		/// and integer-divide rules start from its answer and adjust it. The checks run in a fixed
		/// priority and the first match wins: Variant or Object defers to run time, Null
		/// propagates, then come Decimal, Date, Currency, strings, Double, Single and the integer
		/// widths. Example: Integer with Long first matches the Long test and yields Long. Byte
		/// with Boolean matches the Boolean test before the Byte one, giving Integer. A pair that
		/// matches no rule raises error 13.
		/// </summary>
		public static VariantTypeCode getArithmeticOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			if (leftType == VariantTypeCode.Variant || rightType == VariantTypeCode.Variant) {
				return VariantTypeCode.Variant;
			}
			// An Object operand also gives Variant, so the concrete type is chosen from the value
			// at run time rather than from this table.
			if (leftType == VariantTypeCode.Object || rightType == VariantTypeCode.Object) {
				return VariantTypeCode.Variant;
			}
			if (leftType == VariantTypeCode.Null || rightType == VariantTypeCode.Null) {
				return VariantTypeCode.Null;
			}
			// Decimal, Date and Currency outrank everything checked after them, whatever the other
			// operand is. For example, Currency with Double yields Currency here, which the
			// multiplication and division rules later override to Double.
			if (leftType == VariantTypeCode.Decimal || rightType == VariantTypeCode.Decimal) {
				return VariantTypeCode.Decimal;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				return VariantTypeCode.Date;
			}
			if (leftType == VariantTypeCode.Currency || rightType == VariantTypeCode.Currency) {
				return VariantTypeCode.Currency;
			}
			// Any string operand, even one paired with another string, makes the arithmetic
			// numeric in Double, so "2" with Integer becomes Double. Addition later turns the
			// string-with-string case back into concatenation.
			if (isStringType(leftType) && isStringType(rightType)) {
				return VariantTypeCode.Double;
			}
			if (isStringType(leftType) || isStringType(rightType)) {
				return VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Double || rightType == VariantTypeCode.Double) {
				return VariantTypeCode.Double;
			}
			// Single stays Single against Byte, Integer, Boolean, Empty or another Single, but
			// widens to Double against Long or LongLong, whose values Single cannot hold exactly.
			// Example: Single with Long gives Double.
			if (leftType == VariantTypeCode.Single) {
				if (rightType == VariantTypeCode.LongLong || rightType == VariantTypeCode.Long) {
					return VariantTypeCode.Double;
				}
				return VariantTypeCode.Single;
			}
			if (rightType == VariantTypeCode.Single) {
				if (leftType == VariantTypeCode.LongLong || leftType == VariantTypeCode.Long) {
					return VariantTypeCode.Double;
				}
				return VariantTypeCode.Single;
			}
			if (leftType == VariantTypeCode.LongLong || rightType == VariantTypeCode.LongLong) {
				return VariantTypeCode.LongLong;
			}
			if (leftType == VariantTypeCode.Long || rightType == VariantTypeCode.Long) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Integer || rightType == VariantTypeCode.Integer) {
				return VariantTypeCode.Integer;
			}
			// Boolean is promoted to Integer instead of staying Boolean, so True + True is
			// computed as a 16-bit number.
			if (leftType == VariantTypeCode.Boolean || rightType == VariantTypeCode.Boolean) {
				return VariantTypeCode.Integer;
			}
			// Empty acts as a zero of the narrowest width: Empty with Empty gives Integer, and
			// Empty with Byte gives Byte, because every wider partner already matched above.
			if (leftType == VariantTypeCode.Empty && rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Empty || rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Byte;
			}
			if (leftType == VariantTypeCode.Byte || rightType == VariantTypeCode.Byte) {
				return VariantTypeCode.Byte;
			}
			// Reached only by pairs none of the checks recognise, for example two Error codes,
			// which match no test above.
			throw VBARuntimeException.CreateException(13);
		}

		/// <summary>
		/// Narrows the arithmetic table for +, where strings concatenate instead of adding.
		/// Variant, Null, Decimal, Date and Currency pass through unchanged. Otherwise two strings
		/// give String, and one string with Empty also gives String. Examples: "a" + "b" gives
		/// String; "2" + 3 stays Double, so the string is taken as a number; "a" + Empty gives
		/// String.
		/// </summary>
		public static VariantTypeCode getAdditionOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			VariantTypeCode returnType = getArithmeticOperatorValueType(leftType, rightType);
			if (returnType == VariantTypeCode.Variant) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Null) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Decimal) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Date) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Currency) {
				return returnType;
			}
			if (isStringType(leftType) && isStringType(rightType)) {
				returnType = VariantTypeCode.String;
			}
			// An Empty operand beside a string is treated as an empty string, so the result
			// concatenates instead of adding zero to a parsed number.
			if (isStringType(leftType) || isStringType(rightType)) {
				if (leftType == VariantTypeCode.Empty || rightType == VariantTypeCode.Empty) {
					return VariantTypeCode.String;
				}
			}
			return returnType;
		}

		/// <summary>
		/// Subtraction uses the arithmetic table, except that two Dates give Double, because their
		/// difference is a count of days and not a date. Example: two dates 1.5 days apart yield
		/// 1.5.
		/// </summary>
		public static VariantTypeCode getSubtractOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			VariantTypeCode returnType = getArithmeticOperatorValueType(leftType, rightType);
			if (leftType == VariantTypeCode.Date && rightType == VariantTypeCode.Date) {
				returnType = VariantTypeCode.Double;
			}
			return returnType;
		}

		/// <summary>
		/// Multiplication keeps Variant, Null and Decimal, turns a Date operand into Double, and
		/// turns Currency times a Single, Double or string into Double. Currency times an integer
		/// type stays Currency. Examples: Currency × Long gives Currency; Currency × Double gives
		/// Double.
		/// </summary>
		public static VariantTypeCode getMultiplicationOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			VariantTypeCode returnType = getArithmeticOperatorValueType(leftType, rightType);
			if (returnType == VariantTypeCode.Variant) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Null) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Decimal) {
				return returnType;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Currency) {
				if (rightType == VariantTypeCode.Single || rightType == VariantTypeCode.Double || isStringType(rightType)) {
					returnType = VariantTypeCode.Double;
				}
			}
			if (rightType == VariantTypeCode.Currency) {
				if (leftType == VariantTypeCode.Single || leftType == VariantTypeCode.Double || isStringType(leftType)) {
					returnType = VariantTypeCode.Double;
				}
			}
			return returnType;
		}

		/// <summary>
		/// Division yields a fraction, so Date, Currency and every integer-like operand move to
		/// Double, while Decimal stays Decimal and a Single from the table stays Single. Examples:
		/// Integer / Integer gives Double, so 7 / 2 is 3.5; Single / Integer stays Single; Single /
		/// Long was already Double in the table.
		/// </summary>
		public static VariantTypeCode getDivisionOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			VariantTypeCode returnType = getArithmeticOperatorValueType(leftType, rightType);
			if (returnType == VariantTypeCode.Variant) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Null) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Decimal) {
				return returnType;
			}
			// Single returns before the widening tests below, which would otherwise force it to
			// Double whenever the other operand is an integer type.
			if (returnType == VariantTypeCode.Single) {
				return returnType;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Currency || rightType == VariantTypeCode.Currency) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.LongLong || rightType == VariantTypeCode.LongLong) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Long || rightType == VariantTypeCode.Long) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Integer || rightType == VariantTypeCode.Integer) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Boolean || rightType == VariantTypeCode.Boolean) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Empty || rightType == VariantTypeCode.Empty) {
				returnType = VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Byte || rightType == VariantTypeCode.Byte) {
				returnType = VariantTypeCode.Double;
			}
			return returnType;
		}

		/// <summary>
		/// Result type for integer division and Mod. Starting from the arithmetic table, a Decimal,
		/// Date, Currency, string, Double or Single operand leads to Long, so the quotient is a
		/// whole number; Empty paired with Byte gives Integer. isRightVariant only matters for a
		/// Boolean left against a string right. Examples: Double \ Integer gives Long; Byte \ Byte
		/// stays Byte; Integer \ Integer stays Integer.
		/// </summary>
		public static VariantTypeCode getIntegerDivisionOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType, bool isRightVariant) {
			VariantTypeCode returnType = getArithmeticOperatorValueType(leftType, rightType);
			if (returnType == VariantTypeCode.Variant) {
				return returnType;
			}
			if (returnType == VariantTypeCode.Null) {
				return returnType;
			}
			if (leftType == VariantTypeCode.Decimal || rightType == VariantTypeCode.Decimal) {
				returnType = VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				returnType = VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Currency || rightType == VariantTypeCode.Currency) {
				returnType = VariantTypeCode.Long;
			}
			// A typed Boolean left against a non-Variant string right returns Boolean at once.
			// This skips the string rule just below and discards any Long chosen above.
			if (leftType == VariantTypeCode.Boolean && isStringType(rightType) && !isRightVariant) {
				return VariantTypeCode.Boolean;
			}
			if (isStringType(leftType) || isStringType(rightType)) {
				returnType = VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Double || rightType == VariantTypeCode.Double) {
				returnType = VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Single || rightType == VariantTypeCode.Single) {
				returnType = VariantTypeCode.Long;
			}
			// The arithmetic table made Empty with Byte a Byte; integer division and Mod widen
			// that pair to Integer.
			if (leftType == VariantTypeCode.Empty && rightType == VariantTypeCode.Byte) {
				returnType = VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Byte && rightType == VariantTypeCode.Empty) {
				returnType = VariantTypeCode.Integer;
			}
			return returnType;
		}

		/// <summary>
		/// Exponentiation always computes in Double, so only Variant or Object deferral and Null
		/// propagation are checked, and no pair raises a type error here.
		/// </summary>
		public static VariantTypeCode getExponentiationOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			if (leftType == VariantTypeCode.Variant || rightType == VariantTypeCode.Variant) {
				return VariantTypeCode.Variant;
			}
			if (leftType == VariantTypeCode.Object || rightType == VariantTypeCode.Object) {
				return VariantTypeCode.Variant;
			}
			if (leftType == VariantTypeCode.Null || rightType == VariantTypeCode.Null) {
				return VariantTypeCode.Null;
			}
			return VariantTypeCode.Double;
		}

		/// <summary>
		/// Result type for the comparison operators, that is, the type both sides are converted to
		/// before comparing. A string against an integral or Single value compares as Double, a
		/// string against Empty compares as String, and a string against any other type takes that
		/// type, so String with Boolean compares as Boolean. Double with Single compares as Single,
		/// so both are converted to Single. A pair that matches no rule raises error 13.
		/// </summary>
		public static VariantTypeCode getRelationalOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			if (leftType == VariantTypeCode.Error && rightType == VariantTypeCode.Error) {
				return VariantTypeCode.Error;
			}
			if (leftType == VariantTypeCode.Variant || rightType == VariantTypeCode.Variant) {
				return VariantTypeCode.Variant;
			}
			if (leftType == VariantTypeCode.Object || rightType == VariantTypeCode.Object) {
				return VariantTypeCode.Variant;
			}
			if (leftType == VariantTypeCode.Null || rightType == VariantTypeCode.Null) {
				return VariantTypeCode.Null;
			}
			if (leftType == VariantTypeCode.Decimal || rightType == VariantTypeCode.Decimal) {
				return VariantTypeCode.Decimal;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				return VariantTypeCode.Date;
			}
			if (leftType == VariantTypeCode.Currency || rightType == VariantTypeCode.Currency) {
				return VariantTypeCode.Currency;
			}
			if (isStringType(leftType)) {
				if (rightType == VariantTypeCode.Empty) {
					return VariantTypeCode.String;
				}
				if (rightType == VariantTypeCode.Byte || rightType == VariantTypeCode.Integer || rightType == VariantTypeCode.Long
				|| rightType == VariantTypeCode.Long || rightType == VariantTypeCode.LongLong || rightType == VariantTypeCode.Single) {
					return VariantTypeCode.Double;
				}
				return rightType;
			}
			if (isStringType(rightType)) {
				if (leftType == VariantTypeCode.Empty) {
					return VariantTypeCode.String;
				}
				if (leftType == VariantTypeCode.Byte || leftType == VariantTypeCode.Integer || leftType == VariantTypeCode.Long
				|| leftType == VariantTypeCode.Long || leftType == VariantTypeCode.LongLong || leftType == VariantTypeCode.Single) {
					return VariantTypeCode.Double;
				}
				return leftType;
			}
			if (leftType == VariantTypeCode.Double) {
				if (rightType == VariantTypeCode.Single) {
					return VariantTypeCode.Single;
				}
				return VariantTypeCode.Double;
			}
			if (rightType == VariantTypeCode.Double) {
				if (leftType == VariantTypeCode.Single) {
					return VariantTypeCode.Single;
				}
				return VariantTypeCode.Double;
			}
			if (leftType == VariantTypeCode.Single) {
				if (rightType == VariantTypeCode.Long || rightType == VariantTypeCode.LongLong) {
					return VariantTypeCode.Double;
				}
				return VariantTypeCode.Single;
			}
			if (rightType == VariantTypeCode.Single) {
				if (leftType == VariantTypeCode.Long || leftType == VariantTypeCode.LongLong) {
					return VariantTypeCode.Double;
				}
				return VariantTypeCode.Single;
			}
			if (leftType == VariantTypeCode.LongLong || rightType == VariantTypeCode.LongLong) {
				return VariantTypeCode.LongLong;
			}
			if (leftType == VariantTypeCode.Long || rightType == VariantTypeCode.Long) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Integer || rightType == VariantTypeCode.Integer) {
				return VariantTypeCode.Integer;
			}
			// Two Booleans compare as Boolean. A Boolean with Byte compares as Byte, and with the
			// only partner still left, Empty, as Integer.
			if (leftType == VariantTypeCode.Boolean && rightType == VariantTypeCode.Boolean) {
				return VariantTypeCode.Boolean;
			}
			if (leftType == VariantTypeCode.Boolean || rightType == VariantTypeCode.Boolean) {
				if (leftType == VariantTypeCode.Byte || rightType == VariantTypeCode.Byte) {
					return VariantTypeCode.Byte;
				}
				return VariantTypeCode.Integer;
			}
			// Empty pairs follow the arithmetic table: Empty with Empty as Integer, and Empty with
			// Byte as Byte.
			if (leftType == VariantTypeCode.Empty && rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Empty || rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Byte;
			}
			if (leftType == VariantTypeCode.Byte || rightType == VariantTypeCode.Byte) {
				return VariantTypeCode.Byte;
			}
			throw VBARuntimeException.CreateException(13);
		}

		/// <summary>
		/// Result type for And, Or, Xor and Imp, which work bit by bit on integers. LongLong
		/// outranks everything except Variant and Object, and Decimal, Date, Currency, strings,
		/// Double, Single and Long all fall to Long. Examples: Double And Integer gives Long;
		/// Boolean And Boolean gives Boolean; Boolean And Byte gives Integer.
		/// </summary>
		public static VariantTypeCode getLogicalOperatorValueType(VariantTypeCode leftType, VariantTypeCode rightType) {
			if (leftType == VariantTypeCode.Variant || rightType == VariantTypeCode.Variant) {
				return VariantTypeCode.Variant;
			}
			// Unlike the arithmetic table, an Object operand reports Object. No operator switch
			// below has a case for it, so it reaches the late-bound fallback.
			if (leftType == VariantTypeCode.Object || rightType == VariantTypeCode.Object) {
				return VariantTypeCode.Object;
			}
			if (leftType == VariantTypeCode.LongLong || rightType == VariantTypeCode.LongLong) {
				return VariantTypeCode.LongLong;
			}
			// Null keeps a width chosen from its partner: Empty or Integer give Integer, Boolean
			// gives Boolean, Byte gives Byte, and anything else, a second Null included, gives
			// Long. Example: Null And Null selects Long, whose case in each operator returns Null.
			if (leftType == VariantTypeCode.Null) {
				if (rightType == VariantTypeCode.Empty || rightType == VariantTypeCode.Integer) {
					return VariantTypeCode.Integer;
				}
				if (rightType == VariantTypeCode.Boolean) {
					return VariantTypeCode.Boolean;
				}
				if (rightType == VariantTypeCode.Byte) {
					return VariantTypeCode.Byte;
				}
				return VariantTypeCode.Long;
			}
			if (rightType == VariantTypeCode.Null) {
				if (leftType == VariantTypeCode.Empty || leftType == VariantTypeCode.Integer) {
					return VariantTypeCode.Integer;
				}
				if (leftType == VariantTypeCode.Boolean) {
					return VariantTypeCode.Boolean;
				}
				if (leftType == VariantTypeCode.Byte) {
					return VariantTypeCode.Byte;
				}
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Decimal || rightType == VariantTypeCode.Decimal) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Date || rightType == VariantTypeCode.Date) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Currency || rightType == VariantTypeCode.Currency) {
				return VariantTypeCode.Long;
			}
			if (isStringType(leftType) || isStringType(rightType)) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Double || rightType == VariantTypeCode.Double) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Single || rightType == VariantTypeCode.Single) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Long || rightType == VariantTypeCode.Long) {
				return VariantTypeCode.Long;
			}
			if (leftType == VariantTypeCode.Integer || rightType == VariantTypeCode.Integer) {
				return VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Boolean && rightType == VariantTypeCode.Boolean) {
				return VariantTypeCode.Boolean;
			}
			if (leftType == VariantTypeCode.Boolean || rightType == VariantTypeCode.Boolean) {
				return VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Empty && rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Integer;
			}
			// Empty with any partner still left, such as Byte, gives Integer here, while the
			// arithmetic table gives Byte for the same pair.
			if (leftType == VariantTypeCode.Empty || rightType == VariantTypeCode.Empty) {
				return VariantTypeCode.Integer;
			}
			if (leftType == VariantTypeCode.Byte || rightType == VariantTypeCode.Byte) {
				return VariantTypeCode.Byte;
			}
			throw VBARuntimeException.CreateException(13);
		}

		/// <summary>
		/// Not applied to an array value gives the bitwise complement of the element count,
		/// -(Length + 1). Example: an array of 3 elements gives -4. A missing, unallocated or empty
		/// array counts as 0 and gives -1. Non-array operands go to NotVariant.
		/// </summary>
		public static Variant NotArray(Variant rightVar) {
			if (rightVar.IsArrayType()) {
				var arr = rightVar.GetArray();
				if (arr == null || !arr.HasArrayObject() || arr.Length == 0) {
					return Variant.CreateLong(-1);
				}
				return Variant.CreateLong(-(arr.Length + 1));
			}
			return NotVariant(rightVar);
		}

		/// <summary>
		/// Same count-complement rule for a UDTArray. A null reference, an array with no array
		/// object, or zero length counts as 0 and yields -1.
		/// </summary>
		public static Variant NotUDTArray(UDTArray rightVar) {
			if (rightVar == null || !rightVar.HasArrayObject() || rightVar.Length == 0) {
				return Variant.CreateLong(-1);
			}
			return Variant.CreateLong(-(rightVar.Length + 1));
		}

		/// <summary>
		/// Tests the boxed runtime type of a value, not a VariantTypeCode. A value counts as
		/// numeric when either of the two helpers below accepts it.
		/// </summary>
		protected bool isNumericValueType(object type) {
			return isIntegerNumericValueType(type) || isFloatingPointNumericValueType(type);
		}

		/// <summary>
		/// bool is counted as integral, in line with the type tables that promote Boolean to
		/// Integer.
		/// </summary>
		protected bool isIntegerNumericValueType(object type) {
			if (type is byte || type is bool || type is short || type is int || type is long) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only float and double count as floating point, so a boxed decimal is neither integral
		/// nor floating by these tests.
		/// </summary>
		protected bool isFloatingPointNumericValueType(object type) {
			if (type is float || type is double) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unary minus. The operand's default member is resolved first, and the result type follows
		/// the operand: strings negate as Double, Empty gives Integer 0, and Null stays Null.
		/// isVariant decides whether a Date whose negation leaves the date range becomes a Double
		/// or raises error 6. Types not listed, such as Double, Byte or Single, go to the
		/// late-bound NegateObject.
		/// </summary>
		public static Variant NegateVariant(Variant rightVarO, bool isVariant) {
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			switch (rightVar.GetTypeCode()) {
				case VariantTypeCode.Integer: {
						// The Integer is negated in the wider Long type and then narrowed back
						// with ChangeType. The negation therefore happens in 32 bits, where
						// -(-32768) = 32768 can be represented, and ChangeType handles the result
						// that does not fit in Integer.
						Variant result = Variant.CreateLong(-rightVar.ToLong());
						result.ChangeType(VariantTypeCode.Integer, 0);
						return result;
					}
				case VariantTypeCode.Long: {
						var right = rightVar.ToLong();
						// Checked arithmetic turns a negation that cannot be represented into an
						// OverflowException instead of a wrapped value.
						checked {
							return Variant.CreateLong(0 - right);
						}
					}
				case VariantTypeCode.String:
				case VariantTypeCode.ByteString:
				case VariantTypeCode.FixedLengthString: {
						return Variant.CreateDouble(-rightVar.ToDouble());
					}
				case VariantTypeCode.Currency: {
						// Currency is negated on its scaled integer value, so the amount keeps its
						// four decimal places exactly.
						return Variant.CreateCurrency(-rightVar.ToCurrencyValue());
					}
				case VariantTypeCode.Date: {
						var oaDate = rightVar.ToDate();
						oaDate.ToOADate();
						// The date is negated as an OLE Automation serial number; for example,
						// serial 2.5 becomes -2.5, which FromOADate still accepts.
						// DateTime.FromOADate throws for a serial outside its range, and that
						// failure goes to the catch.
						try {
							var rightDate = rightVar.ToDate();
							return Variant.CreateDate(DateTime.FromOADate(-rightDate.ToOADate()));
						} catch (Exception) {
							// For a Variant, a failed date negation still produces a value, the
							// negative Double. A typed Date raises error 6 instead.
							if (isVariant) {
								return Variant.CreateDouble(-rightVar.ToDouble());
							}
							throw VBARuntimeException.CreateException(6);
						}
					}
				case VariantTypeCode.Empty: {
						return Variant.CreateInteger(0);
					}
				case VariantTypeCode.Null: {
						return Variant.CreateNull();
					}
			}
			// Late-bound fallback for the remaining types. A cast failure inside the library is
			// raised as error 13 rather than as a .NET InvalidCastException.
			try {
				return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.NegateObject(rightVar.GetDefaultMemberValue().ToObject()));
			} catch (System.InvalidCastException) {
				throw VBARuntimeException.CreateException(13);
			}
		}

		/// <summary>
		/// Object-typed entry point: it boxes the value into a Variant and returns the Variant
		/// result as an object. The *Object wrappers below follow the same pattern.
		/// </summary>
		public static object NegateObject(object rightObj, bool isVariant) {
			return NegateVariant(Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// Addition, +. Both operands are resolved to their default members, the addition table
		/// picks the result type, and the switch computes in that type. For a Variant, an overflow
		/// in Byte, Integer, Long or Single widens to the next larger type instead of raising.
		/// Strings go to concatenation, and Variant or Object results go to the late-bound
		/// AddObject.
		/// </summary>
		public static Variant AddVariant(Variant leftVarO, Variant rightVarO, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			// The result type is computed before the Error check below, so a pair the table
			// rejects raises the table's own error 13.
			VariantTypeCode returnType = getAdditionOperatorValueType(leftType, rightType);

			// An Error operand paired with a non-Error operand is a type mismatch and raises error
			// 13.
			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						return Variant.CreateNull();
					}
				case VariantTypeCode.Byte: {
						// For a Variant, Byte overflow widens to Integer. Example: 200 + 100 =
						// 300, which is returned as Integer. Typed operands raise the overflow.
						checked {
							try {
								return Variant.CreateByte((byte)(leftVar.ToByte() + rightVar.ToByte()));
							} catch (OverflowException) when (isVariant) {
								return Variant.CreateInteger((short)(leftVar.ToByte() + rightVar.ToByte()));
							}
						}
					}
				case VariantTypeCode.Integer: {
						checked {
							try {
								// For a Variant, Integer overflow widens to Long through
								// FromObject. Example: 30000 + 10000 = 40000.
								return Variant.CreateInteger((short)(leftVar.ToInteger() + rightVar.ToInteger()));
							} catch (OverflowException) when (isVariant) {
								return Variant.FromObject(leftVar.ToLong() + rightVar.ToLong());
							}
						}
					}
				case VariantTypeCode.Long: {
						checked {
							try {
								// The sum is formed at 64 bits, and the cast to int throws in
								// checked context when it overflows. For a Variant the sum is
								// then redone in Double.
								return Variant.CreateLong((int)(leftVar.ToLong() + rightVar.ToLong()));
							} catch (OverflowException) when (isVariant) {
								return Variant.CreateDouble((double)leftVar.ToLong() + (double)rightVar.ToLong());
							}
						}
					}
				case VariantTypeCode.LongLong: {
						return Variant.CreateLongLong(leftVar.ToLongLong() + rightVar.ToLongLong());
					}
				case VariantTypeCode.Single: {
						try {
							// Single overflow shows up as infinity rather than as an exception, so
							// it is tested explicitly and raised as error 6.
							float returnValue = leftVar.ToSingle() + rightVar.ToSingle();
							if (float.IsInfinity(returnValue) || float.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateSingle(returnValue);
						} catch (Exception ex) {
							if (isVariant) {
								double returnValue = leftVar.ToDouble() + rightVar.ToDouble();
								if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
									throw VBARuntimeException.CreateException(6);
								}
								return Variant.CreateDouble(returnValue);
							}
							throw ex;
						}
					}
				case VariantTypeCode.Double: {
						// Double addition does not throw, so an infinite or NaN sum, such as 1e308
						// + 1e308, is turned into error 6 here.
						double returnValue = leftVar.ToDouble() + rightVar.ToDouble();
						if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
							throw VBARuntimeException.CreateException(6);
						}
						return Variant.CreateDouble(returnValue);
					}
				case VariantTypeCode.Currency: {
						// Currency values are added as scaled 64-bit integers, so the four decimal
						// places stay exact. The checked block turns a sum beyond the Int64 range
						// into an OverflowException.
						checked {
							long leftInt = leftVar.ToCurrencyValue();
							long rightInt = rightVar.ToCurrencyValue();
							return Variant.CreateCurrency(leftInt + rightInt);
						}
					}
				case VariantTypeCode.Date: {
						try {
							// Date addition adds the two OLE Automation serials: serials 100.25
							// and 2 sum to 102.25, two days later at the same time of day.
							// FromOADate throws when the sum leaves the date range, and the catch
							// handles that.
							double leftDouble = leftVar.ToDate().ToOADate();
							double rightDouble = rightVar.ToDate().ToOADate();
							return Variant.CreateDate(DateTime.FromOADate(leftDouble + rightDouble));
						} catch (Exception ex) {
							// A typed Date on the left rethrows the range failure. Otherwise the
							// sum is redone in Double and returned as Double for a Variant, or
							// passed back through Variant.CreateDate for typed operands.
							if (!isVariant && leftVar.GetTypeCode() == VariantTypeCode.Date) {
								throw ex;
							}
							double returnDouble = leftVar.ToDouble() + rightVar.ToDouble();
							if (double.IsInfinity(returnDouble) || double.IsNaN(returnDouble)) {
								throw VBARuntimeException.CreateException(6);
							}
							if (isVariant) {
								return Variant.CreateDouble(returnDouble);
							}
							return Variant.CreateDate(returnDouble);
						}
					}
				// Reached when the addition table chose String, that is, for two strings or a
				// string with Empty; + then behaves like &.
				case VariantTypeCode.String:
				case VariantTypeCode.ByteString: {
						return ConcatenateVariant(leftVar, rightVar);
					}
				case VariantTypeCode.Decimal: {
						// Decimal addition uses .NET decimal arithmetic, which throws
						// OverflowException when the sum exceeds its range.
						return Variant.CreateDecimal(leftVar.ToDecimal() + rightVar.ToDecimal());
					}
			}
			// Late-bound fallback for Variant or Object results and for any result type the switch
			// does not list.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.AddObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object AddObject(object leftObj, object rightObj, bool isVariant) {
			return AddVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// Subtraction, -. Follows the same steps as AddVariant: resolve default members, take the
		/// type from the subtraction table, reject a lone Error, then compute in the chosen type,
		/// with Variant widening on overflow. There is no string case: a string operand subtracts
		/// as a number, and two Dates subtract into a Double count of days.
		/// </summary>
		public static Variant SubtractVariant(Variant leftVarO, Variant rightVarO, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getSubtractOperatorValueType(leftType, rightType);

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						if (isStringType(leftType)) {
							leftVar.ToDouble();
						}
						if (isStringType(rightType)) {
							rightVar.ToDouble();
						}
						return Variant.CreateNull();
					}
				case VariantTypeCode.Byte: {
						checked {
							try {
								// A Byte difference below zero cannot be cast back to byte and
								// throws, and a Variant falls through to Integer. Example: 5 - 10
								// gives Integer -5.
								return Variant.CreateByte((byte)(leftVar.ToByte() - rightVar.ToByte()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							return Variant.CreateInteger((short)(leftVar.ToByte() - rightVar.ToByte()));
						}
					}
				case VariantTypeCode.Integer: {
						checked {
							try {
								// Same widening one step up. For a Variant, -32768 - 1 leaves the
								// Integer range, and the 32-bit difference -32769 is wrapped by
								// FromObject.
								return Variant.CreateInteger((short)(leftVar.ToInteger() - rightVar.ToInteger()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							return Variant.FromObject(leftVar.ToLong() - rightVar.ToLong());
						}
					}
				case VariantTypeCode.Long: {
						checked {
							try {
								// A Long overflow is rethrown for typed operands. A Variant redoes
								// the subtraction in Double, so -2147483648 - 1 gives -2147483649.
								return Variant.CreateLong((int)(leftVar.ToLong() - rightVar.ToLong()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							return Variant.CreateDouble((double)leftVar.ToLong() - (double)rightVar.ToLong());
						}
					}
				case VariantTypeCode.LongLong: {
						return Variant.CreateLongLong(leftVar.ToLongLong() - rightVar.ToLongLong());
					}
				case VariantTypeCode.Single: {
						try {
							// Single overflow becomes error 6, which the catch receives like any
							// other failure; a Variant then retries in Double.
							float returnValue = leftVar.ToSingle() - rightVar.ToSingle();
							if (float.IsInfinity(returnValue) || float.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateSingle(returnValue);
						} catch (Exception ex) {
							if (!isVariant) {
								throw ex;
							}
							double returnValue = leftVar.ToDouble() - rightVar.ToDouble();
							if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateDouble(returnValue);
						}
					}
				case VariantTypeCode.Double: {
						// An infinite or NaN difference, such as -1e308 - 1e308, becomes error 6.
						double returnValue = leftVar.ToDouble() - rightVar.ToDouble();
						if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
							throw VBARuntimeException.CreateException(6);
						}
						return Variant.CreateDouble(returnValue);
					}
				case VariantTypeCode.Currency: {
						checked {
							// Currency difference on the scaled 64-bit values in checked
							// arithmetic, exact to four decimal places.
							long leftInt = leftVar.ToCurrencyValue();
							long rightInt = rightVar.ToCurrencyValue();
							return Variant.CreateCurrency(leftInt - rightInt);
						}
					}
				case VariantTypeCode.Date: {
						try {
							// Subtracting moves back along the serial scale, so 100.25 minus 0.5
							// is 99.75. A result outside the FromOADate range goes through the
							// catch exactly as in AddVariant.
							double leftDouble = leftVar.ToDate().ToOADate();
							double rightDouble = rightVar.ToDate().ToOADate();
							return Variant.CreateDate(DateTime.FromOADate(leftDouble - rightDouble));
						} catch (Exception ex) {
							if (!isVariant && leftVar.GetTypeCode() == VariantTypeCode.Date) {
								throw ex;
							}
							double returnDouble = leftVar.ToDouble() - rightVar.ToDouble();
							if (double.IsInfinity(returnDouble) || double.IsNaN(returnDouble)) {
								throw VBARuntimeException.CreateException(6);
							}
							if (isVariant) {
								return Variant.CreateDouble(returnDouble);
							}
							return Variant.CreateDate(returnDouble);
						}
					}
				case VariantTypeCode.Decimal: {
						// Decimal difference in .NET decimal arithmetic, which throws
						// OverflowException beyond its range.
						return Variant.CreateDecimal(leftVar.ToDecimal() - rightVar.ToDecimal());
					}
			}
			// Variant, Object and unlisted result types are left to the late-bound SubtractObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.SubtractObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object SubtractObject(object leftObj, object rightObj, bool isVariant) {
			return SubtractVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// Multiplication, *. Same sequence of resolving, typing, Error check and computing as
		/// AddVariant, using the multiplication table. For a Variant, a Byte product can widen
		/// twice, first to Integer and then to Long, and a Currency product is truncated back to
		/// the four-decimal scale.
		/// </summary>
		public static Variant MultiplyVariant(Variant leftVarO, Variant rightVarO, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getMultiplicationOperatorValueType(leftType, rightType);

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						if (isStringType(leftType)) {
							leftVar.ToDouble();
						}
						if (isStringType(rightType)) {
							rightVar.ToDouble();
						}
						return Variant.CreateNull();
					}
				case VariantTypeCode.Byte: {
						checked {
							try {
								// Byte product: 20 * 20 = 400 does not fit a byte, so a typed Byte
								// throws and a Variant continues below.
								return Variant.CreateByte((byte)(leftVar.ToByte() * rightVar.ToByte()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							// Second widening step for a Variant Byte product. Both factors are at
							// most 255, so the product is at most 65025; anything above 32767
							// lands in Long, for example 200 * 200 = 40000.
							try {
								return Variant.CreateInteger((short)(leftVar.ToInteger() * rightVar.ToInteger()));
							} catch (OverflowException) {
								return Variant.CreateLong(leftVar.ToLong() * rightVar.ToLong());
							}
						}
					}
				case VariantTypeCode.Integer: {
						checked {
							try {
								// An Integer product that leaves the 16-bit range, such as 300 *
								// 300 = 90000, throws for typed operands and becomes Long for a
								// Variant.
								return Variant.CreateInteger((short)(leftVar.ToInteger() * rightVar.ToInteger()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							return Variant.CreateLong(leftVar.ToLong() * rightVar.ToLong());
						}
					}
				case VariantTypeCode.Long: {
						checked {
							try {
								// A Long product that overflows is rethrown for typed operands,
								// while a Variant redoes it in Double, so 100000 * 100000 gives
								// 1e10.
								return Variant.CreateLong((int)(leftVar.ToLong() * rightVar.ToLong()));
							} catch (OverflowException ex) {
								if (!isVariant) {
									throw ex;
								}
							}
							return Variant.CreateDouble((double)leftVar.ToLong() * (double)rightVar.ToLong());
						}
					}
				case VariantTypeCode.LongLong: {
						return Variant.CreateLongLong(leftVar.ToLongLong() * rightVar.ToLongLong());
					}
				case VariantTypeCode.Single: {
						try {
							// Single product. An infinite result becomes error 6 and, like any
							// failure in this block, is retried in Double for a Variant.
							float returnValue = leftVar.ToSingle() * rightVar.ToSingle();
							if (float.IsInfinity(returnValue) || float.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateSingle(returnValue);
						} catch (Exception ex) {
							if (!isVariant) {
								throw ex;
							}
							double returnValue = leftVar.ToDouble() * rightVar.ToDouble();
							if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateDouble(returnValue);
						}
					}
				case VariantTypeCode.Double: {
						// Double product. An infinite or NaN result, such as 1e200 * 1e200,
						// becomes error 6.
						double returnValue = leftVar.ToDouble() * rightVar.ToDouble();
						if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
							throw VBARuntimeException.CreateException(6);
						}
						return Variant.CreateDouble(returnValue);
					}
				case VariantTypeCode.Currency: {
						// Currency is stored scaled by 10000, so both factors are converted to
						// their true decimal amounts, multiplied, and scaled back. Decimal.ToInt64
						// drops the fraction toward zero and throws OverflowException beyond the
						// Int64 range. Example: 1.5 (15000) times 2.0001 (20001) is 3.00015, which
						// scales to 30001.5 and is stored as 30001.
						decimal leftDecimal = decimal.FromOACurrency(leftVar.ToCurrencyValue());
						decimal rightDecimal = decimal.FromOACurrency(rightVar.ToCurrencyValue());
						return Variant.CreateCurrency(Decimal.ToInt64(leftDecimal * rightDecimal * new decimal(10000)));
					}
				case VariantTypeCode.Date: {
						try {
							double leftDouble = leftVar.ToDate().ToOADate();
							double rightDouble = rightVar.ToDate().ToOADate();
							return Variant.CreateDate(DateTime.FromOADate(leftDouble * rightDouble));
						} catch (Exception ex) {
							if (!isVariant) {
								throw ex;
							}
							double returnDouble = leftVar.ToDouble() * rightVar.ToDouble();
							if (double.IsInfinity(returnDouble) || double.IsNaN(returnDouble)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateDouble(returnDouble);
						}
					}
				case VariantTypeCode.Decimal: {
						// Decimal product in .NET decimal arithmetic, which throws
						// OverflowException beyond its range.
						return Variant.CreateDecimal(leftVar.ToDecimal() * rightVar.ToDecimal());
					}
			}
			// Variant, Object and unlisted result types are left to the late-bound MultiplyObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.MultiplyObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object MultiplyObject(object leftObj, object rightObj, bool isVariant) {
			return MultiplyVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// Division, /. Both operands are resolved, the division table picks a fractional type in
		/// most cases, and the switch divides in it. A zero divisor raises error 11, and 0 / 0
		/// raises error 6 in the typed paths traced below. isRightVariant matters when the divisor
		/// is a typed Date: such a divisor raises error 94 with a Null result and error 6 in the
		/// Double path.
		/// </summary>
		public static Variant DivideVariant(Variant leftVarO, Variant rightVarO, bool isVariant, bool isRightVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getDivisionOperatorValueType(leftType, rightType);

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						// Even a Null quotient is rejected when a typed Date is the divisor.
						// String operands are converted so that a bad string still raises its own
						// error.
						if (!isRightVariant && rightType == VariantTypeCode.Date) {
							throw VBARuntimeException.CreateException(94);
						}
						if (isStringType(leftType)) {
							leftVar.ToDouble();
						}
						if (isStringType(rightType)) {
							rightVar.ToDouble();
						}
						return Variant.CreateNull();
					}
				case VariantTypeCode.Single: {
						if (!isRightVariant && rightType == VariantTypeCode.Date) {
							throw VBARuntimeException.CreateException(6);
						}
						try {
							// Zero divisors are caught before dividing: 0 / 0 raises error 6, and
							// any other number over 0 raises error 11. Float division by zero
							// would otherwise return NaN or infinity instead of throwing.
							float rightSingle = rightVar.ToSingle();
							if (rightSingle == 0.0F) {
								if (leftVar.ToSingle() == 0.0F) {
									throw VBARuntimeException.CreateException(6);
								} else {
									throw VBARuntimeException.CreateException(11);
								}
							}
							float returnValue = leftVar.ToSingle() / rightSingle;
							if (float.IsInfinity(returnValue) || float.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateSingle(returnValue);
						} catch (Exception ex) {
							if (!isVariant) {
								throw ex;
							}
							double rightDouble = rightVar.ToDouble();
							if (rightDouble == 0) {
								throw VBARuntimeException.CreateException(11);
							}
							double returnValue = leftVar.ToDouble() / rightDouble;
							if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
								throw VBARuntimeException.CreateException(6);
							}
							return Variant.CreateDouble(returnValue);
						}
					}
				case VariantTypeCode.Double: {
						if (!isRightVariant && rightType == VariantTypeCode.Date) {
							throw VBARuntimeException.CreateException(6);
						}
						// Double division has its own zero rules: a Double over an Empty divisor
						// raises error 11, 0 / 0 raises error 6, and any other dividend over zero
						// raises error 11. Examples: 5 / 0 gives 11, and 0 / 0 gives 6. The
						// division itself does not throw, so an infinite or NaN quotient is also
						// raised as error 6.
						double rightDouble = rightVar.ToDouble();
						if (rightDouble == 0.0F) {
							if (leftType == VariantTypeCode.Double && rightVar.IsEmptyType()) {
								throw VBARuntimeException.CreateException(11);
							} else if (leftVar.ToDouble() == 0.0F) {
								throw VBARuntimeException.CreateException(6);
							} else {
								throw VBARuntimeException.CreateException(11);
							}
						}
						double returnValue = leftVar.ToDouble() / rightDouble;
						if (double.IsInfinity(returnValue) || double.IsNaN(returnValue)) {
							throw VBARuntimeException.CreateException(6);
						}
						return Variant.CreateDouble(returnValue);
					}
				case VariantTypeCode.Decimal: {
						// A zero Decimal divisor raises error 11 before the .NET decimal division,
						// which would otherwise throw DivideByZeroException.
						decimal leftDecimal = leftVar.ToDecimal();
						decimal rightDecimal = rightVar.ToDecimal();
						if (rightDecimal == 0.0M) {
							throw VBARuntimeException.CreateException(11);
						}
						return Variant.CreateDecimal(leftDecimal / rightDecimal);
					}
			}
			// Late-bound fallback for Variant and Object results. An infinite Double returned by
			// the library is reported as error 11.
			object result = Microsoft.VisualBasic.CompilerServices.Operators.DivideObject(leftVar.ToObject(), rightVar.ToObject());
			if (result is double && double.IsInfinity(Convert.ToDouble(result))) {
				throw VBARuntimeException.CreateException(11);
			}
			return Variant.FromObject(result);
		}

		/// <summary>
		/// Object entry point; the caller's isVariant and isRightVariant flags pass through
		/// unchanged.
		/// </summary>
		public static object DivideObject(object leftObj, object rightObj, bool isVariant, bool isRightVariant) {
			return DivideVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant, isRightVariant);
		}

		/// <summary>
		/// Integer division, \. Operands are resolved and typed. A Variant string "true" or
		/// "false", in any case, becomes a Boolean when the other side is numeric, a date, a string
		/// or Null, and the result type is then recomputed. An Error beside Null raises error 13.
		/// Otherwise the quotient is truncated toward zero in the chosen integer width, and a zero
		/// divisor raises error 11.
		/// </summary>
		public static Variant IntDivideVariant(Variant leftVarO, Variant rightVarO, bool isVariant, bool isRightVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);
			if (isStringType(leftType) & isVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					// ToLower makes the match case-insensitive, so "TRUE" and "True" both become
					// True.
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);
						}
					}
				}
			}
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || isStringType(leftType) || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);
						}
					}
				}
			}

			// Only the pairing of an Error with Null is rejected before the switch.
			if (leftVar.IsErrorType() && rightVar.IsNullType() || leftVar.IsNullType() && rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						// For a Null result, fractional, string, Currency and Date operands are
						// still converted with ToLong, so a value that cannot become a Long raises
						// its error before Null is returned.
						if (leftType == VariantTypeCode.Single || leftType == VariantTypeCode.Double || isStringType(leftType) || leftType == VariantTypeCode.Currency || leftType == VariantTypeCode.Date) {
							leftVar.ToLong();
						}
						if (rightType == VariantTypeCode.Single || rightType == VariantTypeCode.Double || isStringType(rightType) || rightType == VariantTypeCode.Currency || rightType == VariantTypeCode.Date) {
							rightVar.ToLong();
						}
						return Variant.CreateNull();
					}
				case VariantTypeCode.Boolean: {
						// Boolean \ Boolean: a False divisor raises error 11, and dividing by True
						// returns the left value unchanged.
						bool leftBool = leftVar.ToBoolean();
						bool rightBool = rightVar.ToBoolean();
						if (!rightBool) {
							throw VBARuntimeException.CreateException(11);
						}
						return Variant.CreateBoolean(leftBool);
					}
				case VariantTypeCode.Byte: {
						// A Byte quotient truncates, so 200 \ 7 = 28. It cannot leave the byte
						// range, so the checked cast never fails.
						byte leftByte = leftVar.ToByte();
						byte rightByte = rightVar.ToByte();
						if (rightByte == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						checked {
							return Variant.CreateByte((byte)(leftByte / rightByte));
						}
					}
				case VariantTypeCode.Integer: {
						// An Integer quotient truncates toward zero, so -7 \ 2 = -3. The checked
						// cast throws for -32768 \ -1, because 32768 exceeds the Integer range.
						short leftShort = leftVar.ToInteger();
						short rightShort = rightVar.ToInteger();
						if (rightShort == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						checked {
							return Variant.CreateInteger((short)(leftShort / rightShort));
						}
					}
				case VariantTypeCode.Long: {
						// Long quotient in 32-bit arithmetic after the zero test, so 1000000 \ 3 =
						// 333333.
						int leftInt = leftVar.ToLong();
						int rightInt = rightVar.ToLong();
						if (rightInt == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						return Variant.CreateLong(leftInt / rightInt);
					}
				case VariantTypeCode.LongLong: {
						// LongLong quotient in 64-bit arithmetic after the zero test.
						long leftInt = leftVar.ToLongLong();
						long rightInt = rightVar.ToLongLong();
						if (rightInt == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						return Variant.CreateLongLong(leftInt / rightInt);
					}
			}
			// Variant, Object and unlisted result types go to the late-bound IntDivideObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.IntDivideObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object IntDivideObject(object leftObj, object rightObj, bool isVariant, bool isRightVariant) {
			return IntDivideVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant, isRightVariant);
		}

		/// <summary>
		/// Mod. Shares IntDivideVariant's type selection, string-to-Boolean conversion and
		/// Error-with-Null check, then returns the remainder in the chosen width. The remainder
		/// takes the sign of the dividend, so -7 Mod 3 = -1 and 7 Mod -3 = 1. A zero divisor raises
		/// error 11.
		/// </summary>
		public static Variant ModVariant(Variant leftVarO, Variant rightVarO, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);

			if (isStringType(leftType) & isVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);
						}
					}
				}
			}
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || isStringType(leftType) || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getIntegerDivisionOperatorValueType(leftType, rightType, isVariant);
						}
					}
				}
			}

			if (leftVar.IsErrorType() && rightVar.IsNullType() || leftVar.IsNullType() && rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Null: {
						if (leftType == VariantTypeCode.Single || leftType == VariantTypeCode.Double || isStringType(leftType) || leftType == VariantTypeCode.Currency || leftType == VariantTypeCode.Date) {
							leftVar.ToLong();
						}
						if (rightType == VariantTypeCode.Single || rightType == VariantTypeCode.Double || isStringType(rightType) || rightType == VariantTypeCode.Currency || rightType == VariantTypeCode.Date) {
							rightVar.ToLong();
						}
						return Variant.CreateNull();
					}
				case VariantTypeCode.Boolean: {
						// A Boolean Mod with a True divisor is False; a False divisor raises error
						// 11.
						bool leftBool = leftVar.ToBoolean();
						bool rightBool = rightVar.ToBoolean();
						if (!rightBool) {
							throw VBARuntimeException.CreateException(11);
						}
						return Variant.CreateBoolean(false);
					}
				case VariantTypeCode.Byte: {
						byte leftByte = leftVar.ToByte();
						byte rightByte = rightVar.ToByte();
						if (rightByte == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						// Any value Mod 1 is 0, so that result is returned without dividing.
						if (rightByte == 1) {
							return Variant.CreateByte(0);
						}
						checked {
							return Variant.CreateByte((byte)(leftByte % rightByte));
						}
					}
				case VariantTypeCode.Integer: {
						short leftShort = leftVar.ToInteger();
						short rightShort = rightVar.ToInteger();
						if (rightShort == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						// A divisor of 1, or of -1 for a Variant, gives 0 directly, since the
						// remainder of any value by ±1 is 0. Example: 17 Mod -1 returns 0 here.
						if (rightShort == 1 || isVariant && rightShort == -1) {
							return Variant.CreateInteger(0);
						}
						checked {
							return Variant.CreateInteger((short)(leftShort % rightShort));
						}
					}
				case VariantTypeCode.Long: {
						int leftInt = leftVar.ToLong();
						int rightInt = rightVar.ToLong();
						if (rightInt == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						// Same shortcut for Long. For a Variant it also keeps int.MinValue % -1
						// away from the % operator, which throws OverflowException in .NET for
						// that pair.
						if (rightInt == 1 || isVariant && rightInt == -1) {
							return Variant.CreateLong(0);
						}
						return Variant.CreateLong(leftInt % rightInt);
					}
				case VariantTypeCode.LongLong: {
						long leftInt = leftVar.ToLongLong();
						long rightInt = rightVar.ToLongLong();
						if (rightInt == 0) {
							throw VBARuntimeException.CreateException(11);
						}
						// Same shortcut at 64 bits, so 10 Mod 1 gives LongLong 0 without dividing.
						if (rightInt == 1 || isVariant && rightInt == -1) {
							return Variant.CreateLongLong(0);
						}
						return Variant.CreateLongLong(leftInt % rightInt);
					}
			}
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.ModObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object ModObject(object leftObj, object rightObj, bool isVariant) {
			return ModVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// Exponentiation, ^. Operands are resolved and checked for a lone Error. Unless the table
		/// defers to run time or propagates Null, both sides become Double and Math.Pow computes
		/// the power.
		/// </summary>
		public static Variant ExponentVariant(Variant leftVarO, Variant rightVarO, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getExponentiationOperatorValueType(leftType, rightType);

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			switch (returnType) {
				case VariantTypeCode.Double: {
						double leftDouble = leftVar.ToDouble();
						double rightDouble = rightVar.ToDouble();
						// Zero raised to a negative power, such as 0 ^ -1, raises error 5;
						// Math.Pow would return infinity for it.
						if (leftDouble == 0.0F && rightDouble < 0.0F) {
							throw VBARuntimeException.CreateException(5);
						}
						// Math.Pow returns NaN for a negative base with a fractional exponent,
						// such as (-8) ^ (1/3), which becomes error 5. An infinite result, such as
						// 10 ^ 400, becomes error 6.
						double returnValue = Math.Pow(leftDouble, rightDouble);
						if (double.IsNaN(returnValue)) {
							throw VBARuntimeException.CreateException(5);
						} else if (double.IsInfinity(returnValue)) {
							throw VBARuntimeException.CreateException(6);
						}
						return Variant.CreateDouble(returnValue);
					}
				case VariantTypeCode.Null: {
						if (isStringType(leftType)) {
							leftVar.ToDouble();
						}
						if (isStringType(rightType)) {
							rightVar.ToDouble();
						}
						return Variant.CreateNull();
					}
			}

			// Variant and Object results go to the late-bound ExponentObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.ExponentObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object ExponentObject(object leftObj, object rightObj, bool isVariant) {
			return ExponentVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), isVariant);
		}

		/// <summary>
		/// The &amp; operator. Null &amp; Null stays Null; otherwise a Null side contributes
		/// nothing. If either side is a ByteString, the result is a ByteString made by joining
		/// bytes, with the other side encoded as UTF-16 little-endian through Encoding.Unicode.
		/// Otherwise both sides become strings, with Currency formatted by FormatCurrencyString,
		/// and the library concatenates them.
		/// </summary>
		public static Variant ConcatenateVariant(Variant leftVarO, Variant rightVarO) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();

			if (leftVar.IsNullType() && rightVar.IsNullType()) {
				return Variant.CreateNull();
			} else if (leftType == VariantTypeCode.ByteString || rightType == VariantTypeCode.ByteString) {
				// Starting from empty arrays means a Null side adds zero bytes. Example: a 2-byte
				// ByteString & "A" gives 4 bytes, since "A" encodes to two bytes.
				byte[] leftBytes = new byte[0];
				if (leftType == VariantTypeCode.ByteString) {
					leftBytes = leftVar.ByteStringValue();
				} else if (!leftVar.IsNullType()) {
					leftBytes = System.Text.Encoding.Unicode.GetBytes(leftVar.ToString());
				}
				byte[] rightBytes = new byte[0];
				if (rightType == VariantTypeCode.ByteString) {
					rightBytes = rightVar.ByteStringValue();
				} else if (!rightVar.IsNullType()) {
					rightBytes = System.Text.Encoding.Unicode.GetBytes(rightVar.ToString());
				}
				// The result array is sized to hold both parts and is filled left part first, so
				// the right bytes start at offset leftBytes.Length.
				byte[] newBytes = new byte[leftBytes.Length + rightBytes.Length];
				Array.Copy(leftBytes, newBytes, leftBytes.Length);
				Array.Copy(rightBytes, 0, newBytes, leftBytes.Length, rightBytes.Length);
				return Variant.CreateByteString(newBytes);
			} else {
				object left = leftVar.IsNullType() ? "" : leftVar.ToString();
				object right = rightVar.IsNullType() ? "" : rightVar.ToString();
				// Currency is formatted with the runtime's own FormatCurrencyString on the scaled
				// value, overriding the ToString text taken above.
				if (leftType == VariantTypeCode.Currency) {
					left = Variant.FormatCurrencyString(leftVar.ToCurrencyValue());
				}
				if (rightType == VariantTypeCode.Currency) {
					right = Variant.FormatCurrencyString(rightVar.ToCurrencyValue());
				}
				// Both arguments are already strings, so the library call only joins text.
				return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.ConcatenateObject(left, right));
			}
		}

		public static object ConcatenateObject(object leftObj, object rightObj) {
			return ConcatenateVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj));
		}

		/// <summary>
		/// The = comparison. Returns a boxed Boolean, or a Null Variant when the comparison type is
		/// Null. isLeftVariant and isRightVariant say whether each side came from a Variant. They
		/// enable the fixed answer for a string against a number or date, the switch to string
		/// comparison, and the mapping of conversion errors to False. optionCompareText selects
		/// text rather than binary comparison in the library calls.
		/// </summary>
		public static object ConditionalCompareVariantEqual(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return false as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				// With both sides Variants, a string against a non-Empty number or a date is
				// treated as unequal, and False returns before any conversion is tried.
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return false;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return false;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			// A Variant side holding a number against a string side compares as strings,
			// overriding whatever type the table chose.
			if (isLeftVariant && leftVar.IsNumericType() && isStringType(rightVar.GetTypeCode()) || isRightVariant && rightVar.IsNumericType() && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			// A lone Error operand raises error 13 outside the try, so the catch below never turns
			// it into False.
			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							return leftVar.ToByte() == rightVar.ToByte();
						}
					case VariantTypeCode.Boolean: {
							// When a string faces a Variant on the opposite side, both sides are
							// compared as their ToString text instead of as Booleans.
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return leftVar.ToInteger() == rightVar.ToInteger();
						}
					case VariantTypeCode.Long: {
							return leftVar.ToLong() == rightVar.ToLong();
						}
					case VariantTypeCode.LongLong: {
							return leftVar.ToLongLong() == rightVar.ToLongLong();
						}
					case VariantTypeCode.Single: {
							return leftVar.ToSingle() == rightVar.ToSingle();
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return leftDouble == rightDouble;
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							// A ByteString of exactly one byte counts as equal to Empty. Other
							// string pairs compare through the library using optionCompareText.
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return true;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							return leftVar.ToCurrencyValue() == rightVar.ToCurrencyValue();
						}
					case VariantTypeCode.Date: {
							// A Variant Date against a string compares as text, with the date
							// formatted by ToString.
							if (isLeftVariant && leftVar.IsDateType() && isStringType(rightVar.GetTypeCode()) || isRightVariant && rightVar.IsDateType() && isStringType(leftVar.GetTypeCode())) {
								return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
							}
							// Otherwise dates compare by serial number. If either side cannot
							// become a DateTime, the comparison falls back to Double values.
							try {
								return leftVar.ToDate().ToOADate() == rightVar.ToDate().ToOADate();
							} catch (Exception) {
								return leftVar.ToDouble() == rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Decimal: {
							// Decimal values are compared after conversion to Double, so decimals
							// that differ only beyond Double precision compare equal.
							return leftVar.ToDouble() == rightVar.ToDouble();
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							if (leftVar.IsErrorType() && rightVar.IsErrorType()) {
								// Two Error values are equal when GetError returns equal values.
								return leftVar.GetError() == rightVar.GetError();
							} else {
								throw VBARuntimeException.CreateException(13);
							}
						}
				}
			} catch (VBARuntimeException ex) {
				// Conversion failures become an answer: with a Variant on either side, errors 13
				// and 5 mean unequal, and error 6 means unequal in every case. Other errors
				// propagate.
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						return false;
					}
				}
				if (ex.Information.Number == 6) {
					return false;
				}
				throw ex;
			}

			// Types the switch does not list, Variant and Object results among them, go to the
			// library's late-bound equality.
			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		/// <summary>
		/// Object entry point. Both flags are false, so the Variant-specific rules above do not
		/// apply.
		/// </summary>
		public static object ConditionalCompareObjectEqual(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantEqual(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The &lt;&gt; comparison, the mirror of ConditionalCompareVariantEqual. Each fixed or
		/// computed answer is inverted: a string against a non-Empty number or a date from two
		/// Variants is unequal, and conversion errors 13, 5 and 6 map to True under the same
		/// conditions.
		/// </summary>
		public static object ConditionalCompareVariantNotEqual(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return true as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return true;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return true;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			if (isLeftVariant && leftVar.IsNumericType() && isStringType(rightVar.GetTypeCode()) || isRightVariant && rightVar.IsNumericType() && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							return ! (leftVar.ToByte() == rightVar.ToByte());
						}
					case VariantTypeCode.Boolean: {
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectNotEqual(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return ! (leftVar.ToInteger() == rightVar.ToInteger());
						}
					case VariantTypeCode.Long: {
							return ! (leftVar.ToLong() == rightVar.ToLong());
						}
					case VariantTypeCode.LongLong: {
							return ! (leftVar.ToLongLong() == rightVar.ToLongLong());
						}
					case VariantTypeCode.Single: {
							return ! (leftVar.ToSingle() == rightVar.ToSingle());
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return ! (leftDouble == rightDouble);
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							// A one-byte ByteString against Empty counts as equal here too, so <>
							// answers False.
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return false;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectNotEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							return ! (leftVar.ToCurrencyValue() == rightVar.ToCurrencyValue());
						}
					case VariantTypeCode.Date: {
							if (isLeftVariant && leftVar.IsDateType() && isStringType(rightVar.GetTypeCode()) || isRightVariant && rightVar.IsDateType() && isStringType(leftVar.GetTypeCode())) {
								// A Variant Date against a string compares as text, through the
								// library's equality negated.
								return !Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
							}
							try {
								return ! (leftVar.ToDate().ToOADate() == rightVar.ToDate().ToOADate());
							} catch (Exception) {
								return ! (leftVar.ToDouble() == rightVar.ToDouble());
							}
						}

					case VariantTypeCode.Decimal: {
							return ! (leftVar.ToDouble() == rightVar.ToDouble());
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							// Two Error values are unequal when their GetError values differ.
							return ! (leftVar.GetError() == rightVar.GetError());
						}
				}
			} catch (VBARuntimeException ex) {
				// With a Variant on either side, errors 13 and 5 mean unequal; error 6 means
				// unequal in every case.
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						return true;
					}
				}
				if (ex.Information.Number == 6) {
					return true;
				}
				throw ex;
			}

			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectNotEqual(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		public static object ConditionalCompareObjectNotEqual(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantNotEqual(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The &lt; comparison. It has the same structure as equality. A string and a number or
		/// date from two Variants get a fixed answer that puts every non-Empty number or date
		/// before every string: string &lt; number is False and number &lt; string is True.
		/// </summary>
		public static object ConditionalCompareVariantLess(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return a fixed result as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return false;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return true;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			// A Variant number or date against a string compares as text here, while equality
			// switches only for numbers.
			if (isLeftVariant && (leftVar.IsNumericType() || leftVar.IsDateType()) && isStringType(rightVar.GetTypeCode()) || isRightVariant && (rightVar.IsNumericType() || rightVar.IsDateType()) && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							try {
								// If converting to Byte throws, the comparison is retried at
								// Integer width.
								return leftVar.ToByte() < rightVar.ToByte();
							} catch (Exception) {
								return leftVar.ToInteger() < rightVar.ToInteger();
							}
						}
					case VariantTypeCode.Boolean: {
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLess(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return leftVar.ToInteger() < rightVar.ToInteger();
						}
					case VariantTypeCode.Long: {
							return leftVar.ToLong() < rightVar.ToLong();
						}
					case VariantTypeCode.LongLong: {
							return leftVar.ToLongLong() < rightVar.ToLongLong();
						}
					case VariantTypeCode.Single: {
							try {
								return leftVar.ToSingle() < rightVar.ToSingle();
							} catch (Exception) {
								return leftVar.ToDouble() < rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							// Keeps numbers ordered before strings: an unparseable Variant string
							// on the left is not less than a number (False), and one on the right
							// means the left side is less (True).
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return leftDouble < rightDouble;
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return false;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLess(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							try {
								// Currency compares its scaled values; if that conversion throws,
								// Double values are compared instead.
								return leftVar.ToCurrencyValue() < rightVar.ToCurrencyValue();
							} catch (Exception) {
								return leftVar.ToDouble() < rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Date: {
							try {
								return leftVar.ToDate().ToOADate() < rightVar.ToDate().ToOADate();
							} catch (Exception) {
								return leftVar.ToDouble() < rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Decimal: {
							return leftVar.ToDouble() < rightVar.ToDouble();
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							// Error values are ordered by their GetError values.
							return leftVar.GetError() < rightVar.GetError();
						}
				}
			} catch (VBARuntimeException ex) {
				// With a Variant on either side, errors 13 and 5 give False when the comparison
				// type equals the right operand's type code and True otherwise. Error 6 gives
				// False, and other errors propagate.
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						if (returnType == rightVar.GetTypeCode()) {
							return false;
						}
						return true;
					}
				}
				if (ex.Information.Number == 6) {
					return false;
				}
				throw ex;
			}

			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLess(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		/// <summary>
		/// Object entry point with both Variant flags off.
		/// </summary>
		public static object ConditionalCompareObjectLess(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantLess(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The &gt; comparison, the mirror of &lt;. From two Variants, string &gt; number is True
		/// and number &gt; string is False. An unparseable Variant string on the left makes the
		/// answer True, and one on the right makes it False.
		/// </summary>
		public static object ConditionalCompareVariantGreater(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return a fixed result as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return true;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return false;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			if (isLeftVariant && (leftVar.IsNumericType() || leftVar.IsDateType()) && isStringType(rightVar.GetTypeCode()) || isRightVariant && (rightVar.IsNumericType() || rightVar.IsDateType()) && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							try {
								return leftVar.ToByte() > rightVar.ToByte();
							} catch (Exception) {
								return leftVar.ToInteger() > rightVar.ToInteger();
							}
						}
					case VariantTypeCode.Boolean: {
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreater(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return leftVar.ToInteger() > rightVar.ToInteger();
						}
					case VariantTypeCode.Long: {
							return leftVar.ToLong() > rightVar.ToLong();
						}
					case VariantTypeCode.LongLong: {
							return leftVar.ToLongLong() > rightVar.ToLongLong();
						}
					case VariantTypeCode.Single: {
							try {
								return leftVar.ToSingle() > rightVar.ToSingle();
							} catch (Exception) {
								return leftVar.ToDouble() > rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							// An unparseable Variant string on the left is greater than any number
							// (True); one on the right gives False.
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return leftDouble > rightDouble;
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return false;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreater(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							try {
								return leftVar.ToCurrencyValue() > rightVar.ToCurrencyValue();
							} catch (Exception) {
								return leftVar.ToDouble() > rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Date: {
							try {
								return leftVar.ToDate().ToOADate() > rightVar.ToDate().ToOADate();
							} catch (Exception) {
								return leftVar.ToDouble() > rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Decimal: {
							return leftVar.ToDouble() > rightVar.ToDouble();
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							return leftVar.GetError() > rightVar.GetError();
						}
				}
			} catch (VBARuntimeException ex) {
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						// With a Variant on either side, errors 13 and 5 give True when the
						// comparison type equals the right operand's type code and False
						// otherwise. Error 6 gives False.
						if (returnType == rightVar.GetTypeCode()) {
							return true;
						}
						return false;
					}
				}
				if (ex.Information.Number == 6) {
					return false;
				}
				throw ex;
			}

			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreater(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		public static object ConditionalCompareObjectGreater(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantGreater(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The &lt;= comparison. Its fixed answers match &lt;: string &lt;= number is False and
		/// number &lt;= string is True. A one-byte ByteString against Empty counts as equal, so it
		/// answers True.
		/// </summary>
		public static object ConditionalCompareVariantLessEqual(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return a fixed result as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return false;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return true;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			if (isLeftVariant && (leftVar.IsNumericType() || leftVar.IsDateType()) && isStringType(rightVar.GetTypeCode()) || isRightVariant && (rightVar.IsNumericType() || rightVar.IsDateType()) && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							try {
								return leftVar.ToByte() <= rightVar.ToByte();
							} catch (Exception) {
								return leftVar.ToInteger() <= rightVar.ToInteger();
							}
						}
					case VariantTypeCode.Boolean: {
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLessEqual(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return leftVar.ToInteger() <= rightVar.ToInteger();
						}
					case VariantTypeCode.Long: {
							return leftVar.ToLong() <= rightVar.ToLong();
						}
					case VariantTypeCode.LongLong: {
							return leftVar.ToLongLong() <= rightVar.ToLongLong();
						}
					case VariantTypeCode.Single: {
							try {
								return leftVar.ToSingle() <= rightVar.ToSingle();
							} catch (Exception) {
								return leftVar.ToDouble() <= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return leftDouble <= rightDouble;
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							// One-byte ByteString against Empty counts as equal, so <= holds.
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return true;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLessEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							try {
								return leftVar.ToCurrencyValue() <= rightVar.ToCurrencyValue();
							} catch (Exception) {
								return leftVar.ToDouble() <= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Date: {
							try {
								return leftVar.ToDate().ToOADate() <= rightVar.ToDate().ToOADate();
							} catch (Exception) {
								return leftVar.ToDouble() <= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Decimal: {
							return leftVar.ToDouble() <= rightVar.ToDouble();
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							return leftVar.GetError() <= rightVar.GetError();
						}
				}
			} catch (VBARuntimeException ex) {
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						// The error mapping matches <: errors 13 and 5 give False when the
						// comparison type equals the right operand's type code and True otherwise.
						if (returnType == rightVar.GetTypeCode()) {
							return false;
						}
						return true;
					}
				}
				if (ex.Information.Number == 6) {
					return false;
				}
				throw ex;
			}

			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectLessEqual(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		public static object ConditionalCompareObjectLessEqual(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantLessEqual(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The &gt;= comparison. Its fixed answers match &gt;: string &gt;= number is True and
		/// number &gt;= string is False. A one-byte ByteString against Empty counts as equal, so it
		/// answers True.
		/// </summary>
		public static object ConditionalCompareVariantGreaterEqual(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			//check that a string is compared to a numeric literal, then return a fixed result as this is not allowed.
			if (isLeftVariant & isRightVariant) {
				if (isStringType(leftVar.GetTypeCode())) {
					//Number to String
					if (rightVar.IsNumericType() && !rightVar.IsEmptyType() || rightVar.IsDateType()) {
						return true;
					}
				}
				if (isStringType(rightVar.GetTypeCode())) {
					//Number to String
					if (leftVar.IsNumericType() && !leftVar.IsEmptyType() || leftVar.IsDateType()) {
						return false;
					}
				}
			}

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getRelationalOperatorValueType(leftType, rightType);

			if (isLeftVariant && (leftVar.IsNumericType() || leftVar.IsDateType()) && isStringType(rightVar.GetTypeCode()) || isRightVariant && (rightVar.IsNumericType() || rightVar.IsDateType()) && isStringType(leftVar.GetTypeCode())) {
				returnType = VariantTypeCode.String;
			}

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							try {
								return leftVar.ToByte() >= rightVar.ToByte();
							} catch (Exception) {
								return leftVar.ToInteger() >= rightVar.ToInteger();
							}
						}
					case VariantTypeCode.Boolean: {
							object leftBool = leftVar.ToBoolean();
							object rightBool = rightVar.ToBoolean();
							if (isStringType(leftVar.GetTypeCode()) & isRightVariant || isStringType(rightVar.GetTypeCode()) & isLeftVariant) {
								leftBool = leftVar.ToString();
								rightBool = rightVar.ToString();
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreaterEqual(leftBool, rightBool, optionCompareText);
						}
					case VariantTypeCode.Integer: {
							return leftVar.ToInteger() >= rightVar.ToInteger();
						}
					case VariantTypeCode.Long: {
							return leftVar.ToLong() >= rightVar.ToLong();
						}
					case VariantTypeCode.LongLong: {
							return leftVar.ToLongLong() >= rightVar.ToLongLong();
						}
					case VariantTypeCode.Single: {
							try {
								return leftVar.ToSingle() >= rightVar.ToSingle();
							} catch (Exception) {
								return leftVar.ToDouble() >= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Double: {
							double leftDouble;
							if (isStringType(leftVar.GetTypeCode()) & isLeftVariant) {
								try {
									leftDouble = leftVar.ToDouble();
								} catch (VBARuntimeException) {
									return true;
								}
							} else {
								leftDouble = leftVar.ToDouble();
							}
							double rightDouble;
							if (isStringType(rightVar.GetTypeCode()) & isRightVariant) {
								try {
									rightDouble = rightVar.ToDouble();
								} catch (VBARuntimeException) {
									return false;
								}
							} else {
								rightDouble = rightVar.ToDouble();
							}
							return leftDouble >= rightDouble;
						}
					case VariantTypeCode.String:
					case VariantTypeCode.ByteString: {
							// One-byte ByteString against Empty counts as equal, so >= holds.
							if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && rightVar.IsEmptyType() ||
							rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && leftVar.IsEmptyType()) {
								return true;
							}
							return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreaterEqual(leftVar.ToString(), rightVar.ToString(), optionCompareText);
						}
					case VariantTypeCode.Currency: {
							try {
								return leftVar.ToCurrencyValue() >= rightVar.ToCurrencyValue();
							} catch (Exception) {
								return leftVar.ToDouble() >= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Date: {
							try {
								return leftVar.ToDate().ToOADate() >= rightVar.ToDate().ToOADate();
							} catch (Exception) {
								return leftVar.ToDouble() >= rightVar.ToDouble();
							}
						}
					case VariantTypeCode.Decimal: {
							return leftVar.ToDouble() >= rightVar.ToDouble();
						}
					case VariantTypeCode.Null: {
							return Variant.CreateNull();
						}
					case VariantTypeCode.Error: {
							return leftVar.GetError() >= rightVar.GetError();
						}
				}
			} catch (VBARuntimeException ex) {
				if (isLeftVariant | isRightVariant) {
					if (ex.Information.Number == 13 || ex.Information.Number == 5) {
						// The error mapping matches >: errors 13 and 5 give True when the
						// comparison type equals the right operand's type code and False
						// otherwise.
						if (returnType == rightVar.GetTypeCode()) {
							return true;
						}
						return false;
					}
				}
				if (ex.Information.Number == 6) {
					return false;
				}
				throw ex;
			}

			return Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectGreaterEqual(leftVar.ToObject(), rightVar.ToObject(), optionCompareText);
		}

		public static object ConditionalCompareObjectGreaterEqual(object leftObj, object rightObj, bool optionCompareText) {
			return ConditionalCompareVariantGreaterEqual(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, optionCompareText);
		}

		/// <summary>
		/// The Like operator. Two numbers that are neither Empty nor Boolean match when their
		/// Double values are equal, with no pattern syntax. A Null side yields a Null Variant, but
		/// a one-byte ByteString beside an empty string or Empty is checked first and matches.
		/// Otherwise both sides become strings, and LikeOperator.LikeString matches the left text
		/// against the right pattern.
		/// </summary>
		public static object LikeVariant(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool optionCompareText) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			if (leftVar.IsNumericType() && !leftVar.IsEmptyType() && !leftVar.IsBooleanType() && rightVar.IsNumericType() && !rightVar.IsEmptyType() && !rightVar.IsBooleanType()) {
				return leftVar.ToDouble() == rightVar.ToDouble();
			}

			// A Null left against a typed Boolean pattern raises error 94 before the general Null
			// rule below.
			if (leftVar.IsNullType() && !isRightVariant && rightVar.IsBooleanType()) {
				throw VBARuntimeException.CreateException(94);
			}

			// Checked before the Null rule, so a one-byte ByteString against Empty or an empty
			// string returns True.
			if (leftVar.GetTypeCode() == VariantTypeCode.ByteString && leftVar.ByteStringValue().Length == 1 && !rightVar.IsNullType()) {
				if (rightVar.ToString().Length == 0 || rightVar.IsEmptyType()) {
					return true;
				}
			}
			if (rightVar.GetTypeCode() == VariantTypeCode.ByteString && rightVar.ByteStringValue().Length == 1 && !leftVar.IsNullType()) {
				if (leftVar.ToString().Length == 0 || leftVar.IsEmptyType()) {
					return true;
				}
			}

			// Any remaining Null operand makes the whole match Null.
			if (leftVar.GetTypeCode() == VariantTypeCode.Null || rightVar.GetTypeCode() == VariantTypeCode.Null) {
				return Variant.CreateNull();
			}

			// optionCompareText selects CompareMethod.Text, which matches without regard to case;
			// otherwise Binary compares exact character codes.
			CompareMethod comparisonType = optionCompareText ? Microsoft.VisualBasic.CompareMethod.Text : Microsoft.VisualBasic.CompareMethod.Binary;

			return Microsoft.VisualBasic.CompilerServices.LikeOperator.LikeString(leftVar.ToString(), rightVar.ToString(), comparisonType);
		}

		/// <summary>
		/// String entry point: both sides are wrapped as String Variants with the Variant flags
		/// off.
		/// </summary>
		public static object LikeString(string leftStr, string rightStr, bool optionCompareText) {
			return LikeVariant(Variant.CreateString(leftStr), Variant.CreateString(rightStr), false, false, optionCompareText);
		}

		/// <summary>
		/// The Not operator. It resolves the default member, rejects an Error with error 13, then
		/// complements the bits in a width chosen from the operand. Byte stays Byte (Not 5 = 250),
		/// Integer stays Integer (Not 5 = -6), Empty gives Integer -1, and fractional, Currency,
		/// Decimal and Date values complement as Long. The strings "true" and "false", in any case,
		/// invert as Booleans, and other strings complement as Long.
		/// </summary>
		public static Variant NotVariant(Variant rightVarO) {
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			if (rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			VariantTypeCode returnType = rightVar.GetTypeCode();
			switch (returnType) {
				case VariantTypeCode.Null: {
						return Variant.CreateNull();
					}
				case VariantTypeCode.Byte: {
						// The complement is computed as an int and cast back, keeping the low
						// eight bits: ~5 is -6, whose low byte is 250.
						return Variant.CreateByte((byte)(~rightVar.ToByte()));
					}
				case VariantTypeCode.Empty: {
						return Variant.CreateInteger(-1);
					}
				case VariantTypeCode.Boolean: {
						// Boolean is complemented as an integer and stored back as Boolean by
						// ChangeType.
						var result = Variant.CreateLong(~rightVar.ToInteger());
						result.ChangeType(VariantTypeCode.Boolean, 0);
						return result;
					}
				case VariantTypeCode.Integer: {
						var result = Variant.CreateLong(~rightVar.ToInteger());
						result.ChangeType(VariantTypeCode.Integer, 0);
						return result;
					}
				case VariantTypeCode.LongLong: {
						return Variant.CreateLongLong(~rightVar.ToLongLong());
					}
				case VariantTypeCode.Single:
				case VariantTypeCode.Double:
				case VariantTypeCode.Currency:
				case VariantTypeCode.Decimal:
				case VariantTypeCode.Date: {
						// The value is first converted by ToLong, then complemented as a 32-bit
						// integer, so Double 2 gives Long -3.
						return Variant.CreateLong(~rightVar.ToLong());
					}
				case VariantTypeCode.String:
				case VariantTypeCode.ByteString:
				case VariantTypeCode.FixedLengthString: {
						// ToLower makes the test case-insensitive, so "TRUE" inverts to False.
						if (rightVar.ToString().ToLower().Equals("true")) {
							return Variant.CreateBoolean(false);
						} else if (rightVar.ToString().ToLower().Equals("false")) {
							return Variant.CreateBoolean(true);
						} else {
							return Variant.CreateLong(~rightVar.ToLong());
						}
					}
			}

			// Other types, such as Object, go to the library's NotObject on the default member
			// value.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.NotObject(rightVar.GetDefaultMemberValue().ToObject()));
		}

		public static object NotObject(object rightObj) {
			return NotVariant(Variant.FromObject(rightObj));
		}

		/// <summary>
		/// The And operator. After resolving default members and picking the logical result type,
		/// Variant strings "true" and "false" become Booleans when paired with numbers, dates,
		/// strings or Null, and the type is recomputed. Null follows three-valued logic: a zero or
		/// False on the other side forces zero or False; otherwise the result is Null for
		/// isVariant, or zero for typed operands. Example: Null And 0 gives 0; Null And 5 gives
		/// Null for a Variant.
		/// </summary>
		public static Variant AndVariant(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getLogicalOperatorValueType(leftType, rightType);

			// This conversion applies only when the left operand came from a Variant, and inside
			// it a right string is converted as well.
			if (isStringType(leftType) & isLeftVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
					if (isStringType(rightType)) {
						string rightString = rightVar.ToString().ToLower();
						if (rightString.Equals("true") || rightString.Equals("false")) {
							rightVar = Variant.CreateBoolean(rightString.Equals("true"));
							rightType = rightVar.GetTypeCode();
							if (!isVariant) {
								returnType = VariantTypeCode.Boolean;
							} else {
								returnType = getLogicalOperatorValueType(leftType, rightType);
							}
						}
					}
				}
			}
			// A right string is converted on its own when isVariant is set and the left side is
			// numeric, a date or Null.
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
				}
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							// A zero on the other side makes the result 0 whatever the Null stands
							// for.
							if (leftVar.IsNullType() && rightVar.ToByte() == 0) {
								return Variant.CreateByte(0);
							}
							if (rightVar.IsNullType() && leftVar.ToByte() == 0) {
								return Variant.CreateByte(0);
							}
							if (leftVar.IsNullType() || rightVar.IsNullType()) {
								if (isVariant) {
									return Variant.CreateNull();
								}
								return Variant.CreateByte(0);
							}
							byte leftByte = leftVar.ToByte();
							byte rightByte = rightVar.ToByte();
							// Bitwise AND at byte width, so 12 And 10 = 8.
							return Variant.CreateByte((byte)(leftByte & rightByte));
						}
					case VariantTypeCode.Boolean: {
							// False And Null is False, because no value of the Null side can make
							// it true.
							if (leftVar.IsNullType() && !rightVar.ToBoolean()) {
								return Variant.CreateBoolean(false);
							}
							if (rightVar.IsNullType() && !leftVar.ToBoolean()) {
								return Variant.CreateBoolean(false);
							}
							if (leftVar.IsNullType() || rightVar.IsNullType()) {
								if (isVariant) {
									return Variant.CreateNull();
								}
								return Variant.CreateBoolean(false);
							}
							bool leftBool = leftVar.ToBoolean();
							bool rightBool = rightVar.ToBoolean();
							return Variant.CreateBoolean(leftBool & rightBool);
						}
					case VariantTypeCode.Integer: {
							// Null And Empty gives Integer 0, with Empty acting as zero.
							if (leftVar.IsNullType() && rightVar.IsEmptyType() || rightVar.IsNullType() && leftVar.IsEmptyType()) {
								return Variant.CreateInteger(0);
							}
							if (leftVar.IsNullType() && rightVar.ToInteger() == 0) {
								return Variant.CreateInteger(0);
							}
							if (rightVar.IsNullType() && leftVar.ToInteger() == 0) {
								return Variant.CreateInteger(0);
							}
							if (leftVar.IsNullType() || rightVar.IsNullType()) {
								if (isVariant) {
									return Variant.CreateNull();
								}
								return Variant.CreateInteger(0);
							}
							short leftInt = leftVar.ToInteger();
							int rightInt = rightVar.ToInteger();
							// Both values are in Integer range, so the AND of them fits back into
							// a short; for example -1 And 255 = 255.
							return Variant.CreateInteger((short)(leftInt & rightInt));
						}
					case VariantTypeCode.Long: {
							// Null And Null stays Null, since the logical table sends that pair
							// here as Long.
							if (leftVar.IsNullType() && rightVar.IsNullType()) {
								return Variant.CreateNull();
							}
							// A typed string beside a Null right raises error 94. The left string
							// is converted with ToLong first, so a string that ToLong rejects
							// raises that error instead.
							if (!isLeftVariant & isStringType(leftType) && rightType == VariantTypeCode.Null) {
								if (!leftVar.IsNullType()) {
									leftVar.ToLong();
								}
								throw VBARuntimeException.CreateException(94);
							}
							if (leftVar.IsNullType() && rightVar.ToLong() == 0) {
								return Variant.CreateLong(0);
							}
							if (rightVar.IsNullType() && leftVar.ToLong() == 0) {
								return Variant.CreateLong(0);
							}
							if (leftVar.IsNullType() || rightVar.IsNullType()) {
								if (isVariant) {
									return Variant.CreateNull();
								}
								return Variant.CreateLong(0);
							}
							int leftInt = leftVar.ToLong();
							int rightInt = rightVar.ToLong();
							// Bitwise AND at 32 bits, so 6 And 3 = 2.
							return Variant.CreateLong(leftInt & rightInt);
						}
					case VariantTypeCode.LongLong: {
							if (leftVar.IsNullType() && rightVar.ToLongLong() == 0) {
								return Variant.CreateLongLong(0);
							}
							if (rightVar.IsNullType() && leftVar.ToLongLong() == 0) {
								return Variant.CreateLongLong(0);
							}
							if (leftVar.IsNullType() || rightVar.IsNullType()) {
								if (isVariant) {
									return Variant.CreateNull();
								}
								return Variant.CreateLongLong(0);
							}
							long leftInt = leftVar.ToLongLong();
							long rightInt = rightVar.ToLongLong();
							// Bitwise AND at 64 bits.
							return Variant.CreateLongLong(leftInt & rightInt);
						}
					case VariantTypeCode.Null: {
							if (isStringType(leftType) && rightType == VariantTypeCode.Null) {
								throw VBARuntimeException.CreateException(94);
							}
							return Variant.CreateNull();
						}
				}
			} catch (VBARuntimeException ex) {
				throw ex;
			}

			// Variant, Object and unlisted result types go to the library's AndObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.AndObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object AndObject(object leftObj, object rightObj) {
			return AndVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, false);
		}

		/// <summary>
		/// The Or operator. It uses the same string conversion as AndVariant, but handles Null
		/// differently: Null Or 0 is Null, and Null Or a nonzero value returns that value
		/// unchanged. Examples: Null Or 4 gives 4, Null Or False gives Null, and 12 Or 10 gives 14.
		/// </summary>
		public static Variant OrVariant(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getLogicalOperatorValueType(leftType, rightType);

			if (isStringType(leftType) & isLeftVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
					if (isStringType(rightType)) {
						string rightString = rightVar.ToString().ToLower();
						if (rightString.Equals("true") || rightString.Equals("false")) {
							rightVar = Variant.CreateBoolean(rightString.Equals("true"));
							rightType = rightVar.GetTypeCode();
							if (!isVariant) {
								returnType = VariantTypeCode.Boolean;
							} else {
								returnType = getLogicalOperatorValueType(leftType, rightType);
							}
						}
					}
				}
			}
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
				}
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							// A Null side yields the other byte when it is nonzero, and Null when
							// it is zero.
							if (leftVar.IsNullType()) {
								if (rightVar.ToByte() == 0) {
									return Variant.CreateNull();
								}
								return Variant.CreateByte(rightVar.ToByte());
							}
							if (rightVar.IsNullType()) {
								if (leftVar.ToByte() == 0) {
									return Variant.CreateNull();
								}
								return Variant.CreateByte(leftVar.ToByte());
							}
							byte leftByte = leftVar.ToByte();
							byte rightByte = rightVar.ToByte();

							return Variant.CreateByte((byte)(leftByte | rightByte));
						}
					case VariantTypeCode.Boolean: {
							if (leftVar.IsNullType()) {
								// Null Or True is True, and Null Or False stays Null.
								return rightVar.ToBoolean() ? Variant.CreateBoolean(rightVar.ToBoolean()) : Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToBoolean() ? Variant.CreateBoolean(leftVar.ToBoolean()) : Variant.CreateNull();
							}
							bool leftBool = leftVar.ToBoolean();
							bool rightBool = rightVar.ToBoolean();
							return Variant.CreateBoolean(leftBool | rightBool);
						}
					case VariantTypeCode.Integer: {
							if (leftVar.IsNullType()) {
								return rightVar.ToInteger() == 0 ? Variant.CreateNull() : Variant.CreateInteger(rightVar.ToInteger());
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToInteger() == 0 ? Variant.CreateNull() : Variant.CreateInteger(leftVar.ToInteger());
							}
							short leftInt = leftVar.ToInteger();
							int rightInt = rightVar.ToInteger();

							return Variant.CreateInteger((short)(leftInt | rightInt));
						}
					case VariantTypeCode.Long: {
							if (leftVar.IsNullType() && rightVar.IsNullType()) {
								return Variant.CreateNull();
							}
							// A typed string beside a Null right raises error 94 after the ToLong
							// conversion check, as in AndVariant.
							if (!isLeftVariant & isStringType(leftType) && rightType == VariantTypeCode.Null) {
								if (!leftVar.IsNullType()) {
									leftVar.ToLong();
								}
								throw VBARuntimeException.CreateException(94);
							}
							if (leftVar.IsNullType() && rightVar.ToLong() == 0) {
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType() && leftVar.ToLong() == 0) {
								return Variant.CreateNull();
							}
							if (leftVar.IsNullType()) {
								return rightVar.ToLong() == 0 ? Variant.CreateNull() : Variant.CreateLong(rightVar.ToLong());
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToLong() == 0 ? Variant.CreateNull() : Variant.CreateLong(leftVar.ToLong());
							}
							int leftInt = leftVar.ToLong();
							int rightInt = rightVar.ToLong();

							return Variant.CreateLong(leftInt | rightInt);
						}
					case VariantTypeCode.LongLong: {
							if (leftVar.IsNullType()) {
								return rightVar.ToLongLong() == 0 ? Variant.CreateNull() : Variant.CreateLongLong(rightVar.ToLongLong());
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToLongLong() == 0 ? Variant.CreateNull() : Variant.CreateLongLong(leftVar.ToLongLong());
							}
							long leftInt = leftVar.ToLongLong();
							long rightInt = rightVar.ToLongLong();

							return Variant.CreateLongLong(leftInt | rightInt);
						}
					case VariantTypeCode.Null: {
							if (isStringType(leftType) && rightType == VariantTypeCode.Null) {
								throw VBARuntimeException.CreateException(94);
							}
							return Variant.CreateNull();
						}
				}
			} catch (VBARuntimeException ex) {
				throw ex;
			}

			// Variant, Object and unlisted result types go to the library's OrObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.OrObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object OrObject(object leftObj, object rightObj) {
			return OrVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, false);
		}

		/// <summary>
		/// The Xor operator. Any Null operand gives Null, but the other side is still converted
		/// first, so a value that cannot convert raises its error rather than disappearing into
		/// Null. Otherwise the result is the bitwise exclusive or: 12 Xor 10 = 6, and True Xor True
		/// = False.
		/// </summary>
		public static Variant XorVariant(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getLogicalOperatorValueType(leftType, rightType);

			if (isStringType(leftType) & isLeftVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
					if (isStringType(rightType)) {
						string rightString = rightVar.ToString().ToLower();
						if (rightString.Equals("true") || rightString.Equals("false")) {
							rightVar = Variant.CreateBoolean(rightString.Equals("true"));
							rightType = rightVar.GetTypeCode();
							if (!isVariant) {
								returnType = VariantTypeCode.Boolean;
							} else {
								returnType = getLogicalOperatorValueType(leftType, rightType);
							}
						}
					}
				}
			}
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
				}
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							// The right side is converted only to surface a conversion error; its
							// value is discarded because the answer is Null.
							if (leftVar.IsNullType()) {
								rightVar.ToByte();
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								leftVar.ToByte();
								return Variant.CreateNull();
							}
							byte leftByte = leftVar.ToByte();
							byte rightByte = rightVar.ToByte();

							return Variant.CreateByte((byte)(leftByte ^ rightByte));
						}
					case VariantTypeCode.Boolean: {
							if (leftVar.IsNullType()) {
								rightVar.ToBoolean();
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								leftVar.ToBoolean();
								return Variant.CreateNull();
							}
							bool leftBool = leftVar.ToBoolean();
							bool rightBool = rightVar.ToBoolean();
							return Variant.CreateBoolean(leftBool ^ rightBool);
						}
					case VariantTypeCode.Integer: {
							// Null Xor Empty gives Null without converting either side.
							if (leftVar.IsNullType() && rightVar.IsEmptyType() || rightVar.IsNullType() && leftVar.IsEmptyType()) {
								return Variant.CreateNull();
							}
							if (leftVar.IsNullType()) {
								rightVar.ToInteger();
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								leftVar.ToInteger();
								return Variant.CreateNull();
							}
							short leftInt = leftVar.ToInteger();
							int rightInt = rightVar.ToInteger();

							return Variant.CreateInteger((short)(leftInt ^ rightInt));
						}
					case VariantTypeCode.Long: {
							if (leftVar.IsNullType() && rightVar.IsNullType()) {
								return Variant.CreateNull();
							}
							// A typed string beside a Null right raises error 94 after the ToLong
							// conversion check.
							if (!isLeftVariant & isStringType(leftType) && rightType == VariantTypeCode.Null) {
								if (!leftVar.IsNullType()) {
									leftVar.ToLong();
								}
								throw VBARuntimeException.CreateException(94);
							}
							if (leftVar.IsNullType()) {
								rightVar.ToLong();
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								leftVar.ToLong();
								return Variant.CreateNull();
							}
							int leftInt = leftVar.ToLong();
							int rightInt = rightVar.ToLong();

							return Variant.CreateLong(leftInt ^ rightInt);
						}
					case VariantTypeCode.LongLong: {
							if (leftVar.IsNullType()) {
								rightVar.ToLongLong();
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								leftVar.ToLongLong();
								return Variant.CreateNull();
							}
							long leftInt = leftVar.ToLongLong();
							long rightInt = rightVar.ToLongLong();

							return Variant.CreateLongLong(leftInt ^ rightInt);
						}
					case VariantTypeCode.Null: {
							if (isStringType(leftType) && rightType == VariantTypeCode.Null) {
								throw VBARuntimeException.CreateException(94);
							}
							return Variant.CreateNull();
						}
				}
			} catch (VBARuntimeException ex) {
				throw ex;
			}

			// Variant, Object and unlisted result types go to the library's XorObject.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.XorObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		public static object XorObject(object leftObj, object rightObj) {
			return XorVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, false);
		}

		/// <summary>
		/// The Imp operator, computed as (Not left) Or right. After the same string conversion as
		/// the other logical operators, the left operand is widened and complemented, then combined
		/// with the right using OrVariant's Null rules. The result type is chosen before the
		/// complement. Examples: True Imp False is False Or False, which is False; for Integers, 5
		/// Imp 0 is -6 Or 0, which is -6.
		/// </summary>
		public static Variant ImpVariant(Variant leftVarO, Variant rightVarO, bool isLeftVariant, bool isRightVariant, bool isVariant) {
			Variant leftVar;
			getDefaultMemberVariant(out leftVar, ref leftVarO);
			Variant rightVar;
			getDefaultMemberVariant(out rightVar, ref rightVarO);

			VariantTypeCode leftType = leftVar.GetTypeCode();
			VariantTypeCode rightType = rightVar.GetTypeCode();
			VariantTypeCode returnType = getLogicalOperatorValueType(leftType, rightType);

			if (isStringType(leftType) & isLeftVariant) {
				if (rightVar.IsNumericType() || rightType == VariantTypeCode.Date || isStringType(rightType) || rightType == VariantTypeCode.Null) {
					string leftString = leftVar.ToString().ToLower();
					if (leftString.Equals("true") || leftString.Equals("false")) {
						leftVar = Variant.CreateBoolean(leftString.Equals("true"));
						leftType = leftVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
					if (isStringType(rightType)) {
						string rightString = rightVar.ToString().ToLower();
						if (rightString.Equals("true") || rightString.Equals("false")) {
							rightVar = Variant.CreateBoolean(rightString.Equals("true"));
							rightType = rightVar.GetTypeCode();
							if (!isVariant) {
								returnType = VariantTypeCode.Boolean;
							} else {
								returnType = getLogicalOperatorValueType(leftType, rightType);
							}
						}
					}
				}
			}
			if (isStringType(rightType) & isVariant) {
				if (leftVar.IsNumericType() || leftType == VariantTypeCode.Date || leftType == VariantTypeCode.Null) {
					string rightString = rightVar.ToString().ToLower();
					if (rightString.Equals("true") || rightString.Equals("false")) {
						rightVar = Variant.CreateBoolean(rightString.Equals("true"));
						rightType = rightVar.GetTypeCode();
						if (!isVariant) {
							returnType = VariantTypeCode.Boolean;
						} else {
							returnType = getLogicalOperatorValueType(leftType, rightType);
						}
					}
				}
			}

			// A Byte left paired with a non-Byte right becomes Integer first, so Not yields a
			// signed 16-bit complement: 5 becomes -6 instead of 250.
			if (leftType == VariantTypeCode.Byte && rightType != VariantTypeCode.Byte) {
				leftVar.ChangeType(VariantTypeCode.Integer, 0);
			}

			// String, Single and Double lefts are changed to Long before the complement.
			if (leftType == VariantTypeCode.String || leftType == VariantTypeCode.Single || leftType == VariantTypeCode.Double) {
				leftVar.ChangeType(VariantTypeCode.Long, 0);
			}

			// A typed string left beside a Null right raises error 94, after ToLong so that a
			// string ToLong rejects raises its own error.
			if (!isLeftVariant & isStringType(leftType) && rightVar.IsNullType()) {
				if (!leftVar.IsNullType()) {
					leftVar.ToLong();
				}
				throw VBARuntimeException.CreateException(94);
			}

			if (leftVar.IsErrorType() && !rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			// The left operand is replaced by its complement and its type is read again; the Error
			// check then repeats against the complemented value.
			leftVar = NotVariant(leftVar);
			leftType = leftVar.GetTypeCode();
			if (leftVar.IsErrorType() != rightVar.IsErrorType()) {
				throw VBARuntimeException.CreateException(13);
			}

			try {
				switch (returnType) {
					case VariantTypeCode.Byte: {
							if (leftVar.IsNullType()) {
								// A Null left yields the right byte when it is nonzero and Null
								// when it is zero, as in OrVariant.
								byte rightByte = (byte)rightVar.ToInteger();
								return rightByte == 0 ? Variant.CreateNull() : Variant.CreateByte(rightByte);
							}
							if (rightVar.IsNullType()) {
								byte leftByte = (byte)leftVar.ToInteger();

								return leftByte == 0 ? Variant.CreateNull() : Variant.CreateByte(leftByte);
							}
							byte leftVarByte = leftVar.ToByte();
							byte rightVarByte = rightVar.ToByte();
							return Variant.CreateByte((byte)(leftVarByte | rightVarByte));

						}
					case VariantTypeCode.Boolean: {
							if (leftVar.IsNullType()) {
								return rightVar.ToBoolean() ? Variant.CreateBoolean(rightVar.ToBoolean()) : Variant.CreateNull();
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToBoolean() ? Variant.CreateBoolean(leftVar.ToBoolean()) : Variant.CreateNull();
							}
							bool leftBool = leftVar.ToBoolean();
							bool rightBool = rightVar.ToBoolean();
							return Variant.CreateBoolean(leftBool | rightBool);
						}
					case VariantTypeCode.Integer: {
							if (leftVar.IsNullType()) {
								return rightVar.ToInteger() == 0 ? Variant.CreateNull() : Variant.CreateInteger(rightVar.ToInteger());
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToInteger() == 0 ? Variant.CreateNull() : Variant.CreateInteger(leftVar.ToInteger());
							}
							short leftInt = leftVar.ToInteger();
							int rightInt = rightVar.ToInteger();
							return Variant.CreateInteger((short)(leftInt | rightInt));
						}
					case VariantTypeCode.Long: {
							if (leftVar.IsNullType() && rightVar.IsNullType()) {
								return Variant.CreateNull();
							}
							if (leftVar.IsNullType() && rightVar.ToLong() == 0) {
								return Variant.CreateNull();
							}
							if (rightVar.IsNullType() && leftVar.ToLong() == 0) {
								return Variant.CreateNull();
							}
							// A Null left, reached only when the right side is nonzero, counts as
							// 0 in the OR.
							int leftInt = leftVar.IsNullType() ? 0 : leftVar.ToLong();
							int rightInt;
							if (rightVar.IsNullType()) {
								if (isLeftVariant) {
									rightInt = 0;
								} else {
									rightInt = 0;
								}
							} else {
								rightInt = rightVar.ToLong();
							}
							return Variant.CreateLong(leftInt | rightInt);
						}
					case VariantTypeCode.LongLong: {
							if (leftVar.IsNullType()) {
								return rightVar.ToLongLong() == 0 ? Variant.CreateNull() : Variant.CreateLongLong(rightVar.ToLongLong());
							}
							if (rightVar.IsNullType()) {
								return leftVar.ToLongLong() == 0 ? Variant.CreateNull() : Variant.CreateLongLong(leftVar.ToLongLong());
							}
							long leftInt = leftVar.ToLongLong();
							long rightInt = rightVar.ToLongLong();
							return Variant.CreateLongLong(leftInt | rightInt);
						}
					case VariantTypeCode.Null: {
							if (isStringType(leftType) && rightType == VariantTypeCode.Null) {
								throw VBARuntimeException.CreateException(94);
							}
							return Variant.CreateNull();
						}
				}
			} catch (VBARuntimeException ex) {
				throw ex;
			}

			// The fallback ORs the complemented left with the right, matching Imp = (Not left) Or
			// right.
			return Variant.FromObject(Microsoft.VisualBasic.CompilerServices.Operators.OrObject(leftVar.ToObject(), rightVar.ToObject()));
		}

		/// <summary>
		/// Object entry point with all Variant flags off.
		/// </summary>
		public static object ImpObject(object leftObj, object rightObj) {
			return ImpVariant(Variant.FromObject(leftObj), Variant.FromObject(rightObj), false, false, false);
		}
	}
}
