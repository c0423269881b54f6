using System;

namespace Sytavia.MathStuff
{
	/// <summary>
	/// Contains a static Random generator
	/// </summary>
	public sealed class StaticRandom
	{
		public StaticRandom()
		{
			// Empty
		}
		/// <summary>
		/// Shared instance. System.Random is not thread-safe, so calls from several threads need
		/// outside locking.
		/// </summary>
		public static Random rnd = new Random();
	}
}
