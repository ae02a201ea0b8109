namespace VBARuntime.Model
{
    /// <summary>
    /// 名前空間のドキュメントを記述するためのクラス。
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
