using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Doubleオブジェクト 
	/// PrimitiveVariant_Double
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Double構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Double {
		/// <summary>
		/// The double and the long cover the same 8 bytes, so longValue carries the exact bit
		/// pattern.
		/// </summary>
		[FieldOffset(0)] public double doubleValue;
		[FieldOffset(0)] public long longValue;
	}


}
