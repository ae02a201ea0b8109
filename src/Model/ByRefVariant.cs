using System.Diagnostics;
using VBARuntime.Runtime;

namespace VBARuntime.Model {
	/// <summary>
	/// ByRefVariantオブジェクト
	/// Variantオブジェクト
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>newByRef(Variantの参照)オブジェクトを生成する</para>
	/// </remarks>
	internal class ByRefVariant {
		
		/// <summary>
		/// VariantのValueを保持する
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Variant m_value;
		
		/// <summary>
		/// 初期化処理
		/// </summary>
		/// <param name="value">初期移譲するVariant</param>
		internal ByRefVariant(Variant value) {
			m_value = value;
		}
		
		
		/// <summary>
		/// The change is applied to the held Variant through m_value; whether the caller's copy
		/// sees it depends on whether Variant is a value type, which this file does not show.
		/// </summary>
		internal void ChangeType(VariantTypeCode newType, int objType) {
			m_value.ChangeType(newType, objType);
		}
		
		
		/// <summary>
		/// The setter replaces the held Variant outright and does not touch any reference count.
		/// </summary>
		internal Variant Value {
			get {
				return m_value;
			}
			set {
				m_value = value;
			}
		}
		
	}
	
	
}
