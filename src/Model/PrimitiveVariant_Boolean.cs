using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Booleanオブジェクト 
	/// PrimitiveVariant_Boolean
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Boolean構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Boolean { //共用体
		/// <summary>
		/// The single-byte bool shares offset 0 with an 8-byte long, so longValue copies or clears
		/// the whole slot at once.
		/// </summary>
		[FieldOffset(0)] public bool boolValue;
		[FieldOffset(0)] public long longValue;
	}
	
	
}
