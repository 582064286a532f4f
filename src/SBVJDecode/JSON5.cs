using System;

namespace Dalrenor.Json
{
	/// <summary>
	/// JSON folding options
	/// </summary>
	[Flags]
	public enum FoldMode
	{
		None = 0,
		Arrays = 1,
		Objects = 2,
		Both = Arrays | Objects
	}
}
