namespace VBARuntime.Model {
	/// <summary>
	/// VbCompareMethod列挙型
	/// </summary>
	public enum VbCompareMethod {
		/// <summary>
		/// The values are passed to string comparison functions and must match the macro constants.
		/// </summary>
		vbBinaryCompare = 0,		// バイナリ比較を実行
		vbTextCompare = 1,			// テキスト比較を実行
		vbDatabaseCompare = 2		// Microsoft Accessで使用。 データベース情報に基づいて比較を実行
	}

}
