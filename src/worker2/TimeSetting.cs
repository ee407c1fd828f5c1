/*
 * Shared multiplier applied to raw time values when records are formatted.
 */
namespace worker2
{
	public static class TimeSetting
	{
		public static long Scale = 327680;
	}
}
