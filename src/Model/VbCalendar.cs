namespace VBARuntime.Model {
	/// <summary>
	/// VbCalendar列挙型
	/// </summary>
	public enum VbCalendar {
		/// <summary>
		/// The numbering matches the macro language constants and must stay fixed.
		/// </summary>
		vbCalGreg = 0,		// グレゴリオ暦。
		vbCalHijri = 1		// ヒジュラ暦
	}

}
