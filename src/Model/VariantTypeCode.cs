using System;

namespace VBARuntime.Model {
	/// <summary>
	/// VariantTypeCode列挙型
	/// </summary>
	public enum VariantTypeCode {
		/// <summary> 
		/// Empty(8byte)
		/// long
		/// </summary>
		Empty			= 0x00,

		/// <summary> 
		/// Boolean(8byte)
		/// bool→long
		/// </summary>
		Boolean			= 0x01, // VarEnum planum [vt:VBool]

		/// <summary>
		/// Byte(8byte)
		/// byte→long
		/// </summary>
		Byte			= 0x02, // VarEnum planum [vt:VUi1]

		/// <summary> 
		/// Integer(8byte)
		/// short→long
		/// </summary>
		Integer			= 0x03, // VarEnum planum [vt:vt:vInt16]

		/// <summary>
		/// Long(8byte)
		/// int→long
		/// </summary>
		Long			= 0x04, // VarEnum planum [vt:VInt32]
		
		/// <summary> 
		/// LongLong(8byte)
		/// long
		/// </summary>
		LongLong		= 0x05, // VarEnum planum [vt:VInt64]
		
		/// <summary> 
		/// Single(8byte)
		/// float→long
		/// </summary>
		Single			= 0x06, // VarEnum planum [vt:VFloat]

		/// <summary>
		/// Double(8byte)
		/// double→long
		/// </summary>
		Double			= 0x07, // VarEnum planum [vt:VDouble]

		/// <summary> 
		/// Currency(8byte)
		/// long
		/// </summary>
		Currency		= 0x08, // VarEnum planum [vt:VCurrency]

		/// <summary> 
		/// Decimal
		/// </summary>
		Decimal			= 0x09, // VarEnum planum [vt:VDecimal]

		/// <summary> 
		/// String(8byte)
		/// byte[]→long
		/// </summary>
		String			= 0x0A, // VarEnum planum [vt:VUStr]

		/// <summary> 
		/// ByteString
		/// </summary>
		ByteString		= 0x0B, // VarEnum planum [vt:VStr]

		/// <summary> 
		/// Date(8byte)
		/// DateTime→double→long
		/// </summary>
		Date			= 0x0C, // VarEnum planum [vt:VDate]

		/// <summary> 
		/// Object(8byte)
		/// IUnknown→long
		/// </summary>
		Object			= 0x0D, // VarEnum planum [vt:VUnknown]

		/// <summary>
		/// 配列(1byte)
		/// bool
		/// </summary>
		Array			= 0x0E, // VarEnum planum [vt:VArray]

		/// <summary> 
		/// Null(8byte)
		/// long
		/// </summary>
		Null			= 0x0F, // VarEnum planum [vt:vNull]

		/// <summary> 
		/// Error(8byte)
		/// Int32→long
		/// </summary>
		Error			= 0x10, // VarEnum planum [vt:VError]

		/// <summary> 
		/// Missing(8byte)
		/// long
		/// </summary>
		Missing			= 0x11, // VarEnum planum [vt:Missing]

		/// <summary> 
		/// FixedLengthString(8byte)
		/// int→long
		/// </summary>
		FixedLengthString	= 0x12, // VarEnum planum [vt:VFixedStr]

		/// <summary> 
		/// Variant(8byte)
		/// </summary>
		Variant = 0x13, 

		/// <summary> 
		/// UDT(1byte)
		/// UDTの中でVariantを用いる場合にVariantと扱うかUDTと扱うかを管理するのに使う
		/// </summary>
		UDT = 0x14, // VarEnum planum [vt:VUDT]
		
		/// <summary> 
		/// ＜Type＞ビット値 MaskValue[vt:VtMask=0x1F]
		/// </summary>
		MaskValue		= 0x1F, // VarEnum planum

		/// <summary> 
		///  マスクビット値 MaskVariant [vt:VVariant=0x20]
		/// </summary>
		MaskVariant	= 0x20, // VarEnum planum

		/// <summary> 
		///  参照渡し
		/// </summary>
		MaskByRef	= 0x40, // VarEnum planum [vt:VRef=0x40]

		/// <summary> 
		///  プロシージャアドレス渡し
		/// </summary>
		MaskByProcAdd	= 0x80, // VarEnum planum [vt:VByProcAdd=0x80]

		/// <summary> 
		///  文字列ポインタアドレス渡し
		/// </summary>
		MaskByStrPtrAdd	= 0x100, // VarEnum planum [vt:VByStrPtrAdd=0x100]

		/// <summary> 
		///  変数ポインタアドレス渡し
		/// </summary>
		MaskByVarPtrAdd	= 0x200, // VarEnum planum [vt:VByVarPtrAdd=0x200]

	}
}
