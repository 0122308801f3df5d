/*
 * Declares a performance timer's log interval and a shared default pool limit.
 */
namespace VALSANO.Reactor
{
	public interface ksIPerformanceTimer
	{
		int LogInterval { get; set; }
	}

	public static class ksObjectPool
	{
		public static int DefaultLimit;
	}
}
