using System;
using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Errorオブジェクト 
	/// PrimitiveVariant_Error
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Error構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Error { //共用体
		/// <summary>
		/// The 32-bit error code occupies the low bytes of the 8-byte slot, which longValue moves
		/// as one value.
		/// </summary>
		[FieldOffset(0)] public Int32 errorValue;
		[FieldOffset(0)] public long longValue;
	}
	
	
}
