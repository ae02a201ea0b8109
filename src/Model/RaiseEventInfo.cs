namespace VBARuntime.Model
{
    /// <summary>
    /// RaiseEventでイベント情報をやり取りする際に使用します。
    /// </summary>
    public class RaiseEventInfo
    {
        /// <summary>
        /// イベント名の接頭辞。
        /// 例：'with events'を使用して宣言されたオブジェクトの場合、
        /// 'オブジェクト名_'
        /// </summary>
        public string PrefixName { get; private set; }

        /// <summary>
        /// RaiseEventを呼んだコードのモジュール。
        /// </summary>
        public RuntimeModuleBase Module { get; private set; }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="prefixName">イベント名の接頭辞</param>
        /// <param name="module">イベントが発生した、もしくはインターフェイスを実装したモジュールを渡します</param>
        public RaiseEventInfo(string prefixName, RuntimeModuleBase module)
        {
            // Both values are stored as given; null is not checked here.
            this.PrefixName = prefixName;
            this.Module = module;
        }
    }
}
