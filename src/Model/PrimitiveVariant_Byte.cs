using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Byteオブジェクト 
	/// PrimitiveVariant_Byte
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Byte構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Byte { // 共用体
		/// <summary>
		/// The byte shares offset 0 with the long, so writing longValue also clears the upper seven
		/// bytes.
		/// </summary>
		[FieldOffset(0)] public byte byteValue;
		[FieldOffset(0)] public long longValue;
	}


}
