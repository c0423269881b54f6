using System;

namespace Sytavia.CSpaceEngine.FixedArithmetic
{
    /// <summary>
    /// The engine's number: a signed fixed-point value with 32 fraction bits on a 64-bit integer.
    /// Every operation is integer arithmetic, so each machine of a network game computes the same
    /// bits. Values from -2^31 to 2^31; a double outside that range becomes the smallest or the
    /// largest Fixed.
    /// </summary>
    public struct Fixed
    {
        private const int FRACTION_BITS = 32;
        private const long ONE = 1L << FRACTION_BITS;

        /// <summary>
        /// The value times 2^32; CommandStruct sends it as it is.
        /// </summary>
        internal readonly long raw;

        internal Fixed(long raw)
        {
            this.raw = raw;
        }

        public static readonly Fixed ZERO = new Fixed(0);
        public static readonly Fixed PI = new Fixed(13493037705);
        public static readonly Fixed PI2 = new Fixed(26986075409);
        public static readonly Fixed PIPER2 = new Fixed(6746518852);
        public static readonly Fixed DEGREEINRADIAN = new Fixed(74961321);
        private static readonly Fixed LN2 = new Fixed(2977044472);
        private static readonly Fixed MAX = new Fixed(long.MaxValue);
        private static readonly Fixed MIN = new Fixed(long.MinValue);

        public static implicit operator Fixed(int i)
        {
            return new Fixed((long)i << FRACTION_BITS);
        }

        public static explicit operator Fixed(long l)
        {
            return new Fixed(l << FRACTION_BITS);
        }

        public static implicit operator Fixed(double d)
        {
            d *= ONE;
            if (d >= long.MaxValue)
            {
                return MAX;
            }
            if (d <= long.MinValue)
            {
                return MIN;
            }
            if (double.IsNaN(d))
            {
                return ZERO;
            }
            return new Fixed((long)Math.Round(d));
        }

        public static implicit operator double(Fixed f)
        {
            return (double)f.raw / ONE;
        }

        /// <summary>
        /// Truncates toward zero.
        /// </summary>
        public static explicit operator int(Fixed f)
        {
            return (int)(f.raw / ONE);
        }

        public static Fixed operator +(Fixed a, Fixed b)
        {
            return new Fixed(a.raw + b.raw);
        }

        public static Fixed operator -(Fixed a, Fixed b)
        {
            return new Fixed(a.raw - b.raw);
        }

        public static Fixed operator -(Fixed a)
        {
            return new Fixed(-a.raw);
        }

        public static Fixed operator *(Fixed a, Fixed b)
        {
            // The 128-bit product of the magnitudes from 32-bit halves, shifted back by the
            // fraction bits.
            bool negative = (a.raw < 0) != (b.raw < 0);
            ulong x = (ulong)(a.raw < 0 ? -a.raw : a.raw);
            ulong y = (ulong)(b.raw < 0 ? -b.raw : b.raw);
            ulong xh = x >> 32, xl = x & 0xFFFFFFFF, yh = y >> 32, yl = y & 0xFFFFFFFF;
            long r = (long)((xh * yh << 32) + xh * yl + xl * yh + (xl * yl >> 32));
            return new Fixed(negative ? -r : r);
        }

        /// <summary>
        /// Truncates toward zero. Like a double, a division by zero gives the largest value of the
        /// dividend's sign, and zero for zero.
        /// </summary>
        public static Fixed operator /(Fixed a, Fixed b)
        {
            if (b.raw == 0)
            {
                return a.raw == 0 ? ZERO : (a.raw > 0 ? MAX : MIN);
            }
            // (raw a << 32) / raw b: the integer quotient of the magnitudes, then 32 more bits of
            // long division.
            bool negative = (a.raw < 0) != (b.raw < 0);
            ulong n = (ulong)(a.raw < 0 ? -a.raw : a.raw);
            ulong d = (ulong)(b.raw < 0 ? -b.raw : b.raw);
            ulong q = n / d, r = n % d;
            if (q >= 1UL << 31)
            {
                return negative ? MIN : MAX;
            }
            for (int i = 0; i < FRACTION_BITS; i++)
            {
                r <<= 1;
                q <<= 1;
                if (r >= d)
                {
                    r -= d;
                    q |= 1;
                }
            }
            return new Fixed(negative ? -(long)q : (long)q);
        }

        public static bool operator <(Fixed a, Fixed b)
        {
            return a.raw < b.raw;
        }

        public static bool operator >(Fixed a, Fixed b)
        {
            return a.raw > b.raw;
        }

        public static bool operator <=(Fixed a, Fixed b)
        {
            return a.raw <= b.raw;
        }

        public static bool operator >=(Fixed a, Fixed b)
        {
            return a.raw >= b.raw;
        }

        public static bool operator ==(Fixed a, Fixed b)
        {
            return a.raw == b.raw;
        }

        public static bool operator !=(Fixed a, Fixed b)
        {
            return a.raw != b.raw;
        }

        public override bool Equals(object obj)
        {
            return obj is Fixed && ((Fixed)obj).raw == raw;
        }

        public override int GetHashCode()
        {
            return raw.GetHashCode();
        }

        public static Fixed abs(Fixed a)
        {
            return a.raw < 0 ? -a : a;
        }

        public static Fixed sign(Fixed a)
        {
            return a.raw > 0 ? 1 : (a.raw < 0 ? -1 : 0);
        }

        /// <summary>
        /// Zero for a negative argument.
        /// </summary>
        public static Fixed sqrt(Fixed a)
        {
            if (a.raw <= 0)
            {
                return ZERO;
            }
            // Square root of raw * 2^32, two bits at a time: raw's 64 bits, then 32 zero bits.
            ulong rem = 0, root = 0, x = (ulong)a.raw;
            for (int i = 0; i < 48; i++)
            {
                rem = (rem << 2) | (x >> 62);
                x <<= 2;
                root <<= 1;
                ulong trial = (root << 1) | 1;
                if (rem >= trial)
                {
                    rem -= trial;
                    root |= 1;
                }
            }
            return new Fixed((long)root);
        }

        public static Fixed sin(Fixed a)
        {
            // Into [-PI, PI], then into [-PI/2, PI/2], where the Taylor series converges fast.
            Fixed x = new Fixed(a.raw % PI2.raw);
            if (x > PI)
            {
                x -= PI2;
            }
            if (x < -PI)
            {
                x += PI2;
            }
            if (x > PIPER2)
            {
                x = PI - x;
            }
            if (x < -PIPER2)
            {
                x = -PI - x;
            }
            Fixed x2 = x * x, term = x, sum = x;
            for (int n = 1; n <= 7; n++)
            {
                term = -term * x2 / (2 * n * (2 * n + 1));
                sum += term;
            }
            return sum;
        }

        public static Fixed cos(Fixed a)
        {
            return sin(new Fixed(a.raw % PI2.raw) + PIPER2);
        }

        public static Fixed atan(Fixed a)
        {
            if (a < ZERO)
            {
                return -atan(-a);
            }
            if (a > 1)
            {
                return PIPER2 - atan(1 / a);
            }
            // atan(x) = 2 atan(x / (1 + sqrt(1 + x^2))), twice, leaves x below 0.2 for the series.
            Fixed x = a;
            for (int i = 0; i < 2; i++)
            {
                x = x / (1 + sqrt(1 + x * x));
            }
            Fixed x2 = x * x, power = x, sum = ZERO;
            for (int n = 0; n < 8; n++)
            {
                sum += (n % 2 == 0 ? power : -power) / (2 * n + 1);
                power *= x2;
            }
            return sum * 4;
        }

        public static Fixed atan2(Fixed y, Fixed x)
        {
            if (x.raw == 0)
            {
                return y.raw > 0 ? PIPER2 : (y.raw < 0 ? -PIPER2 : ZERO);
            }
            Fixed a = atan(y / x);
            if (x.raw > 0)
            {
                return a;
            }
            return y.raw >= 0 ? a + PI : a - PI;
        }

        /// <summary>
        /// a to the power b for a positive a; zero otherwise.
        /// </summary>
        public static Fixed pow(Fixed a, Fixed b)
        {
            if (a.raw <= 0)
            {
                return ZERO;
            }
            return exp(b * ln(a));
        }

        private static Fixed ln(Fixed a)
        {
            // a = m * 2^k with m in [1, 2); ln m = 2 atanh((m - 1) / (m + 1)).
            long m = a.raw;
            int k = 0;
            while (m >= 2 * ONE)
            {
                m >>= 1;
                k++;
            }
            while (m < ONE)
            {
                m <<= 1;
                k--;
            }
            Fixed z = (new Fixed(m) - 1) / (new Fixed(m) + 1);
            Fixed z2 = z * z, power = z, sum = ZERO;
            for (int n = 0; n < 12; n++)
            {
                sum += power / (2 * n + 1);
                power *= z2;
            }
            return sum * 2 + LN2 * k;
        }

        private static Fixed exp(Fixed a)
        {
            // a = k ln2 + r with r in [0, ln2): e^a = e^r * 2^k.
            int k = (int)((a / LN2).raw >> FRACTION_BITS);
            Fixed r = a - LN2 * k;
            Fixed term = 1, sum = 1;
            for (int n = 1; n < 15; n++)
            {
                term = term * r / n;
                sum += term;
            }
            if (k >= 0)
            {
                // e^r is below 2, so 2^30 times it still fits.
                return k > 30 ? MAX : new Fixed(sum.raw << k);
            }
            return k <= -63 ? ZERO : new Fixed(sum.raw >> -k);
        }
    }
}
