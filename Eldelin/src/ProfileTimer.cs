/*
 * Times consecutive segments: each TimeSegment appends the time since the previous call or since
 * construction to one message, and StopAndShouldPrint ends it with the overall total and says
 * whether that total passed a threshold.
 */
using System.Diagnostics;
using System.Text;

namespace Eldelin
{
	/// <summary>
	/// Timer class geared towards tracking small, incremental amounts of somewhat expected time.
	/// </summary>
	public class ProfileTimer 
	{
		Stopwatch _overall;
		Stopwatch _current;
		StringBuilder _sb;

		public int TotalMs { get { return (int) _overall.ElapsedMilliseconds; } }

		public ProfileTimer(string name)
		{
			_sb = new StringBuilder ();
			_sb.Append (string.Format("{0} ProfileTimer result: ", name));
			_overall = Stopwatch.StartNew ();
			_current = Stopwatch.StartNew ();
		}

		public void TimeSegment(string name)
		{
			_current.Stop ();
			_sb.Append (string.Format("{0} ms: {1}, ", name, _current.ElapsedMilliseconds));
			_current.Restart();
		}

		public bool StopAndShouldPrint(int time_ms, out string message)
		{
			_overall.Stop ();
			_current.Stop();

			_sb.Append (string.Format("Overall ms: {0}", _overall.ElapsedMilliseconds));
			message = _sb.ToString ();

			// The test is strictly greater, so a total equal to time_ms returns false; the message
			// is filled in either way.
			return _overall.ElapsedMilliseconds > time_ms;
		}

	}
}
