namespace Sytavia.MathStuff
{
	/// <summary>
	/// A point or colour in doubles, for the screen side of the game: world coordinates of the
	/// mouse, the players' colours (red, green and blue from 0 to 1).
	/// </summary>
	public struct Vector3D
	{
		public double x;
		public double y;
		public double z;

		public static Vector3D operator *( Vector3D v, double d )
		{
			return new Vector3D { x = v.x * d, y = v.y * d, z = v.z * d };
		}
	}
}
