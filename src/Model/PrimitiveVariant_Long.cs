using System;
using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Longオブジェクト 
	/// PrimitiveVariant_Long
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Long構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Long { //共用体
		/// <summary>
		/// The 32-bit value lies in the low half of longValue on a little-endian layout.
		/// </summary>
		[FieldOffset(0)] public Int32 intValue;
		[FieldOffset(0)] public long longValue;
	}
	
	
}
