using System.Collections.Generic;

namespace Types
{
	/// <summary>
	/// A list of strings, such as the COM port names that CHiLevelIO.GetCOMPortList finds.
	/// </summary>
	public class TStringList : List<string>
	{
		/// <summary>
		/// The index of the first item equal to s at or after start, or -1 when there is none.
		/// </summary>
		public int FindIndexOf(string s, int start)
		{
			return IndexOf(s, start);
		}
	}
}
