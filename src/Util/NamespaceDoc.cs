namespace VBARuntime.Util {
    /// <summary>
    /// VBARuntime.Util 名前空間のドキュメント用クラス
    /// </summary>
    class NamespaceDoc {
    }
}
