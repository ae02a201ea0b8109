namespace VBARuntime.Runtime.StandardFunction
{
	/// <summary>
	/// VBAのStandardFunction.
	/// </summary>
	class NamespaceDoc
	{
	}
}
