using System;

namespace Sytavia.NSTimer
{
	public class Timer
	{
		protected uint GTC;
		protected uint Interval;

		/// <summary>
		/// Environment.TickCount wraps; the cast keeps its bits as unsigned milliseconds.
		/// </summary>
		public static uint GetTickCount()
		{
			return ( uint ) Environment.TickCount;
		}


		public Timer()
		{
			Interval = 0;
		}

		public void Set( uint i )
		{
			Interval = i;
			GTC = GetTickCount();
		}

		public bool Elapsed()
		{
			// An interval of zero counts as already elapsed.
			if ( Interval == 0 )
				return true;

			// Strict comparison: at exactly GTC + Interval the timer is not yet elapsed. The unsigned
			// difference stays right when the tick count wraps.
			if ( GetTickCount() - GTC > Interval )
				return true;
			else
				return false;
		}

		/// <summary>
		/// Never negative, since subtraction happens only while not elapsed.
		/// </summary>
		public uint Left()
		{
			if ( Elapsed() )
				return 0;
			else
				return GTC + Interval - GetTickCount();
		}
	}

}
