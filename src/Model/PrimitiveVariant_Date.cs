using System.Runtime.InteropServices;

namespace VBARuntime.Model {
	/// <summary>
	/// PrimitiveVariant_Dateオブジェクト 
	/// PrimitiveVariant_Date
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>【共用体】PrimitiveVariant_Date構造体（8byte）</para>
	/// <para>プリミティブなVariantを格納するための構造体</para>
	/// <para>一括で値の代入ができる</para>
	/// </remarks>
	[StructLayout(LayoutKind.Explicit, Size = 8, Pack = 1)]
	public struct PrimitiveVariant_Date {
		/// <summary>
		/// The date is kept as a double and shares its bits with longValue for a single 8-byte
		/// copy.
		/// </summary>
		[FieldOffset(0)] public double dateValue;
		[FieldOffset(0)] public long longValue;
	}


}
