/*
 * Parses floats and integers with the invariant culture, returning the caller's default instead of
 * throwing when the text is null or not a valid number.
 */
using System.Globalization;

namespace Ixtarex.Sequences
{
	public static class SequenceLoaderHelper
	{
		public static float ParseFloat(string str, float defaultValue)
		{
			float result;
			if (!float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
			{
				return defaultValue;
			}
			return result;
		}

		public static int ParseInt(string str, int defaultValue)
		{
			int result;
			return int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}
	}
}
