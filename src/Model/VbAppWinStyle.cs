namespace VBARuntime.Model {
	/// <summary>
	/// VbAppWinStyle列挙型
	/// </summary>
	public enum VbAppWinStyle {
		/// <summary>
		/// The value 5 is not defined, so the values are not contiguous.
		/// </summary>
		vbHide = 0,                // ウィンドウを表示しない
		vbNormalFocus = 1,         // ウィンドウがアクティブとなり通常表示される
		vbMinimizedFocus = 2,      // ウィンドウがアクティブとなり最小化表示される
		vbMaximizedFocus = 3,      // ウィンドウがアクティブとなり最大化表示される
		vbNormalNoFocus = 4,       // 現在アクティブなウィンドウを非アクティブにし、ウィンドウを通常表示する
		vbMinimizedNoFocus = 6,    // ウィンドウを最小化表示し、現在アクティブなウィンドウはアクティブのまま
	}

}
