using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Singleオブジェクト 
	/// PrimitiveVariant_Single
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Single構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Single { //共用体
		/// <summary>
		/// The float covers the first 4 bytes, and longValue copies the whole 8-byte slot together
		/// with it.
		/// </summary>
		[FieldOffset(0)] public float floatValue;
		[FieldOffset(0)] public long longValue;
	}
	
	
}
