using VBARuntime.Runtime;

namespace VBARuntime.Model {
	/// <summary>
	/// IArrayインターフェイス
	/// </summary>
	/// <remarks>
	/// <para>仕様</para>
	/// <para>配列インターフェイス</para>
	/// </remarks>
	public interface IArray {

		/// <summary>
		/// Implementations return null-safe answers from HasArrayObject, and the bound members are
		/// meaningful only when it returns true.
		/// </summary>
		string GetDebuggerVariantType(); //デバッガ用
		int Rank { get; } // 配列の次元数
		int Length { get; } // 配列の要素数
		int GetLowerBound(int dimension); // 下限値
		int GetUpperBound(int dimension); // 上限値
		bool HasArrayObject(); // VBAArrayオブジェクトの有無
		

	}

}
