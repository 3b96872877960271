// Stand-in for the maker's GrapeCity.Documents.Common library (not available): the page range of the SaveAs methods.
using System;
using System.Collections.Generic;

namespace GrapeCity.Documents.Common
{
	public class OutputRange
	{
		readonly int first;
		readonly int last;

		public OutputRange(int first, int last)
		{
			this.first = first;
			this.last = last;
		}

		public static OutputRange All => new OutputRange(1, int.MaxValue);

		public int GetPageCount(int first, int last) => Math.Max(0, Math.Min(last, this.last) - Math.Max(first, this.first) + 1);

		public IEnumerator<int> GetEnumerator(int first, int last)
		{
			for (int page = Math.Max(first, this.first); page <= Math.Min(last, this.last); page++)
			{
				yield return page;
			}
		}
	}
}
