namespace VBARuntime.Model {
	/// <summary>
	/// VbCallType列挙型
	/// </summary>
	public enum VbCallType {
		/// <summary>
		/// The values are bit flags, 1, 2, 4 and 8, that match the macro language constants.
		/// </summary>
		VbMethod = 1,		// プロシージャを呼び出します。
		VbGet = 2,			// プロパティ値を戻す。
		VbLet = 4,			// プロパティを設定する。
		VbSet = 8			// オブジェクト参照をプロパティに設定する。
	}

}
