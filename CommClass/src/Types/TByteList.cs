using System.Collections.Generic;

namespace Types
{
	/// <summary>
	/// The bytes that TCommClass.GetBytes collects from the port, in the order they came.
	/// </summary>
	public class TByteList : List<byte>
	{
	}
}
