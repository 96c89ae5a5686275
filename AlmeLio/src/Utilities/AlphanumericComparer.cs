using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace AlmeLio.Utilities
{
	/// <summary>
	/// Orders strings by splitting them into runs of digits and non-digits, so "file2" sorts before
	/// "file10".
	/// </summary>
	public class AlphanumericComparer<TCompareType> : IComparer<TCompareType>
	{
		/// <summary>Checks if the given chracter is in the chunk</summary>
		/// <param name="ch">Character to check</param>
		/// <param name="otherCh">Other character from the chunk, to check the character type</param>
		/// <returns>
		/// 	<c>true</c> if the given chracter is in the chunk; otherwise, <c>false</c>.
		/// </returns>
		private bool InChunk(char ch, char otherCh)
		{
			ChunkType type = ChunkType.Alphanumeric;

			// A chunk's kind is fixed by its first character; a digit starts a numeric run.
			if (char.IsDigit(otherCh))
				type = ChunkType.Numeric;

			if (type == ChunkType.Alphanumeric && char.IsDigit(ch)
				|| type == ChunkType.Numeric && !char.IsDigit(ch))
			{
				return false;
			}

			return true;
		}

		/// <summary>Compares Alphanumeric string values.</summary>
		/// <param name="x">A string to compare to <paramref name="y"/>.</param>
		/// <param name="y">A string to compare to <paramref name="x"/>.</param>
		public int Compare(TCompareType x, TCompareType y)
		{
			// only strings are compared
			var xString = x as string;
			var yString = y as string;

			// Non-string or null values count as equal, so they keep no defined order among other
			// items.
			if (xString == null || yString == null)
				return 0;

			// result storage        
			int result;

			// O(N)
			var xArr = xString.ToCharArray();
			var yArr = yString.ToCharArray();

			// pointers to the current position in the arrays
			int xIndex = 0, yIndex = 0;

			while (xIndex < xArr.Length || yIndex < yArr.Length)
			{
				// e.g. "a" is before "aa" and "" is before "a"
				if (xIndex >= xArr.Length)
					return -1;

				if (yIndex >= yArr.Length)
					return 1;

				// get current chars
				char xChar = xArr[xIndex], yChar = yArr[yIndex];

				// temporary storage to build chunks
				var xBuilder = new StringBuilder();
				var yBuilder = new StringBuilder();

				// put the first character into the new chunks
				xBuilder.Append(xChar);
				yBuilder.Append(yChar);

				// increment indexes for future iterations
				xIndex++;
				yIndex++;

				// add some chunking
				while (xIndex < xArr.Length && xBuilder.Length > 0)
				{
					xChar = xArr[xIndex];

					// matches current type of chunking
					if (InChunk(xChar, xBuilder[0]))
					{
						xBuilder.Append(xChar);
						xIndex++;
					}
					else
						break;
				}

				// add some chunking
				while (yIndex < yArr.Length && yBuilder.Length > 0)
				{
					yChar = yArr[yIndex];

					// matches current type of chunking
					if (InChunk(yChar, yBuilder[0]))
					{
						yBuilder.Append(yChar);
						yIndex++;
					}
					else
						break;
				}

				// finally we have our chunks split!
				// numeric?
				if (char.IsDigit(xBuilder[0]) && char.IsDigit(yBuilder[0]))
					result = CompareNumericChunks(xBuilder.ToString(), yBuilder.ToString());
				else
					// simple string comparison
					result = string.CompareOrdinal(xBuilder.ToString(), yBuilder.ToString());

				// any difference?
				if (result != 0)
					return result;
			}

			return 0;
		}

		private static int CompareNumericChunks(string a, string b)
		{
			// Remove leading zeros to compare numbers of different lengths
			string aTrimmed = a.TrimStart('0');
			string bTrimmed = b.TrimStart('0');

			if (aTrimmed.Length != bTrimmed.Length)
			{
				if (aTrimmed.Length < bTrimmed.Length)
					return -1;
				else
					return 1;
			}
			else
			{
				// Compare the numbers numerically after trimming
				int comparison = string.CompareOrdinal(aTrimmed, bTrimmed);
				if (comparison != 0) return comparison;
			}

			// If the numbers are numerically equal, compare by their original lengths
			return a.Length.CompareTo(b.Length);
		}
		enum ChunkType { Alphanumeric, Numeric };
	}
}
