namespace VBARuntime.Model {
	/// <summary>
	///  FormShowConstants列挙型
	/// </summary>
	public enum FormShowConstants {
		/// <summary>
		/// The values match the macro language's vbModeless and vbModal, so they must not be
		/// renumbered.
		/// </summary>
		vbModeless = 0,		// モードなし (既定値)
		vbModal = 1,		// モーダル
	}

}
