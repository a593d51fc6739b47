/*
 * Reads and writes single bits or runs of bits inside ushort, byte, uint and ulong values,
 * counting positions from the least significant bit. Each setter returns a new value and leaves
 * its argument untouched, so callers must assign the result. On the wider types SetBit delegates
 * to SetBits with length 1, and GetBit delegates to GetBits in the same way.
 */
namespace WCS.Core
{
    public static class BitExtension
    {

        #region ushort
        public static ushort SetBit(this ushort value, int position, bool flag)
        {
            return value.SetBits(position, 1, flag == true ? (ushort)1 : (ushort)0);
        }

        /// <summary>
        /// Clears the length bits starting at position, then ORs in the low length bits of bits;
        /// the mask drops any higher bits of bits. Example: value 0xF0, position 4, length 2, bits
        /// 1 gives mask 3, clears the value to 0xC0, then sets 0x10, returning 0xD0. A non-positive
        /// length, or a position at or past the type width, returns value unchanged.
        /// </summary>
        public static ushort SetBits(this ushort value, int position, int length, ushort bits)
        {
            if (length <= 0 || position >= 16)
            {
                return value;
            }

            // The shift binds looser than the subtraction, so this is 2 << (length - 1), which is
            // 2 to the power length, minus 1. For example, length 3 gives 8 - 1 = 7, which is
            // three set bits.
            var mask = (2 << length - 1) - 1;

            value &= (ushort)~(mask << position);
            value |= (ushort)((bits & mask) << position);

            return value;
        }
        public static bool GetBit(this ushort value, int position)
        {
            return value.GetBits(position, 1) == 1;
        }
        /// <summary>
        /// Shifts the field down to bit 0 and masks it: value 0xD0, position 4, length 2 gives 0xD
        /// &amp; 3 = 1. Out-of-range requests read as 0.
        /// </summary>
        public static ushort GetBits(this ushort value, int position, int length)
        {
            if (length <= 0 || position >= 16)
            {
                return 0;
            }

            var mask = (2 << length - 1) - 1;

            return (ushort)((value >> position) & mask);
        }
        #endregion

        #region Byte

        /// <summary>
        /// The byte version has no SetBits and builds a one-bit mask itself; a position of 8 or
        /// more leaves the value as it is.
        /// </summary>
        public static byte SetBit(this byte value, int position, bool flag)
        {
            if (position >= 8)
            {
                return value;
            }

            int mask = 1;

            value &= (byte)~(mask << position);
            value |= (byte)(((flag ? 1 : 0) & mask) << position);

            return value;
        }
        public static bool GetBit(this byte value, int position)
        {
            if (position >= 8)
            {
                return false;
            }

            const int mask = 1;

            return (byte)((value >> position) & mask) == 1;
        }

        #endregion

        #region UInt32
        public static uint SetBit(this uint value, int position, bool flag)
        {
            return value.SetBits(position, 1, flag == true ? 1U : 0U);
        }

        public static uint SetBits(this uint value, int position, int length, uint bits)
        {
            if (length <= 0 || position >= 32)
            {
                return value;
            }

            var mask = (2 << length - 1) - 1;

            value &= (uint)~(mask << position);
            value |= (uint)((bits & mask) << position);

            return value;
        }
        public static bool GetBit(this uint value, int position)
        {
            return value.GetBits(position, 1) == 1U;
        }
        public static uint GetBits(this uint value, int position, int length)
        {
            if (length <= 0 || position >= 32)
            {
                return 0;
            }

            var mask = (2 << length - 1) - 1;

            return (uint)((value >> position) & mask);
        }
        #endregion

        #region Uint64
        public static ulong SetBit(this ulong value, int position, bool flag)
        {
            return value.SetBits(position, 1, flag == true ? 1UL : 0UL);
        }

        public static ulong SetBits(this ulong value, int position, int length, ulong bits)
        {
            if (length <= 0 || position >= 64)
            {
                return value;
            }

            // Uses a ulong literal so the mask is built in 64 bits and fields above bit 31 can be
            // addressed.
            var mask = (2ul << length - 1) - 1;

            value &= ~(mask << position);
            value |= (bits & mask) << position;

            return value;
        }
        public static bool GetBit(this ulong value, int position)
        {
            return value.GetBits(position, 1) == 1;
        }
        public static ulong GetBits(this ulong value, int position, int length)
        {
            if (length <= 0 || position >= 64)
            {
                return 0;
            }

            var mask = (2ul << length - 1) - 1;

            return (value >> position) & mask;
        }
        #endregion
    }
}
