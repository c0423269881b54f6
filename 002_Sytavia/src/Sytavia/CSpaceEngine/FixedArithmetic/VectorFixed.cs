using Sytavia.MathStuff;

namespace Sytavia.CSpaceEngine.FixedArithmetic
{
    /// <summary>
    /// A position, velocity or direction of the simulation, in Fixed coordinates. A value type:
    /// a unit's copy never changes another's.
    /// </summary>
    public struct VectorFixed
    {
        public Fixed x;
        public Fixed y;
        public Fixed z;

        /// <summary>
        /// The zero vector.
        /// </summary>
        public static readonly VectorFixed NULL = new VectorFixed();

        public VectorFixed(Fixed x, Fixed y, Fixed z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static VectorFixed operator +(VectorFixed a, VectorFixed b)
        {
            return new VectorFixed(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static VectorFixed operator -(VectorFixed a, VectorFixed b)
        {
            return new VectorFixed(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static VectorFixed operator -(VectorFixed a)
        {
            return new VectorFixed(-a.x, -a.y, -a.z);
        }

        public static VectorFixed operator *(VectorFixed a, Fixed f)
        {
            return new VectorFixed(a.x * f, a.y * f, a.z * f);
        }

        public static VectorFixed operator /(VectorFixed a, Fixed f)
        {
            return new VectorFixed(a.x / f, a.y / f, a.z / f);
        }

        /// <summary>
        /// Dot product.
        /// </summary>
        public static Fixed operator *(VectorFixed a, VectorFixed b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// Length.
        /// </summary>
        public static Fixed operator ~(VectorFixed a)
        {
            return Fixed.sqrt(a * a);
        }

        /// <summary>
        /// Rotates this vector in the x-y plane by angle radians, counterclockwise.
        /// </summary>
        public void Rotate2D(Fixed angle)
        {
            Fixed c = Fixed.cos(angle), s = Fixed.sin(angle);
            Fixed nx = x * c - y * s;
            y = x * s + y * c;
            x = nx;
        }

        public static implicit operator Vector3D(VectorFixed v)
        {
            return new Vector3D { x = v.x, y = v.y, z = v.z };
        }

        public static implicit operator VectorFixed(Vector3D v)
        {
            return new VectorFixed(v.x, v.y, v.z);
        }
    }
}
