/*
 * Adds extension methods on string that parse text into nullable numbers, returning null instead
 * of throwing when TryParse fails. Each method parses with the current culture and the default
 * number styles of its target type, so a null string, non-numeric text or a value outside the
 * type's range all give null. Int64Value and UnsignedInt64Value behave the same as LongValue and
 * UnsignedLongValue, since long and ulong are aliases of Int64 and UInt64.
 */
using System;

namespace GALMEDOR.Misc
{
    
    public static class GALMEDORStringNumber
    {
        /// <summary>
        /// Accepts fractions and exponents, so in a culture using a dot as decimal separator
        /// "2.5e3" gives 2500.
        /// </summary>
        public static double? DoubleValue(this string thestring)
        {
            var result = 0.0;

            if (!Double.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static float? FloatValue(this string thestring)
        {
            var result = 0.0f;

            if (!float.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static long? LongValue(this string thestring)
        {
            var result = 0L;

            if (!long.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static ulong? UnsignedLongValue(this string thestring)
        {
            var result = 0UL;

            if (!ulong.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static long? Int64Value(this string thestring)
        {
            var result = (Int64)0;

            if (!Int64.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static ulong? UnsignedInt64Value(this string thestring)
        {
            var result = (UInt64)0;

            if (!UInt64.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static int? IntValue(this string thestring)
        {
            var result = 0;

            if (!int.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Rejects negative input: "-1" yields null rather than wrapping around.
        /// </summary>
        public static uint? UnsignedIntValue(this string thestring)
        {
            var result = 0U;

            if (!uint.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static Int16? ShortValue(this string thestring)
        {
            var result = (Int16)0;

            if (!Int16.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        public static UInt16? UnsignedShortValue(this string thestring)
        {
            var result = (UInt16)0;

            if (!UInt16.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Parses a signed byte, range -128 to 127: "200" yields null here, while UnsignedByteValue
        /// accepts it.
        /// </summary>
        public static SByte? ByteValue(this string thestring)
        {
            var result = (SByte)0;

            if (!SByte.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Accepts 0 to 255; "256" overflows the type and yields null.
        /// </summary>
        public static byte? UnsignedByteValue(this string thestring)
        {
            var result = (byte)0;

            if (!byte.TryParse(thestring, out result))
            {
                return null;
            }

            return result;
        }
        
    }
}
