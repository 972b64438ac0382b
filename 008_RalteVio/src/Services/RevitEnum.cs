/*
 * Checks whether a long matches a defined member of an enum of any underlying type, and converts
 * it, without throwing. Enum.IsDefined needs a value of the enum's exact underlying type, so the
 * long is converted first. Values that don't fit that type return false.
 */
using System;

namespace RalteVio.Services
{
    internal static class RevitEnum
    {
        public static bool IsDefined<TEnum>(long value) where TEnum : struct, Enum
        {
            Type enumType = typeof(TEnum);
            Type underlyingType = Enum.GetUnderlyingType(enumType);
            object typedValue;

            if (underlyingType == typeof(long))
            {
                typedValue = value;
            }
            else if (underlyingType == typeof(int))
            {
                // Example: 4294967296 for an int-based enum returns false instead of wrapping to a
                // defined value.
                if (value < int.MinValue || value > int.MaxValue)
                {
                    return false;
                }

                typedValue = (int)value;
            }
            else
            {
                try
                {
                    // Covers byte, short and other types. Out-of-range values throw here, for
                    // example 300 for a byte enum, and return false.
                    typedValue = Convert.ChangeType(value, underlyingType);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                return Enum.IsDefined(enumType, typedValue);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static bool TryGet<TEnum>(long value, out TEnum result) where TEnum : struct, Enum
        {
            result = default;
            if (!IsDefined<TEnum>(value))
            {
                return false;
            }

            // Reached only for a defined value, so the value fits the underlying type.
            result = (TEnum)Enum.ToObject(typeof(TEnum), value);
            return true;
        }
    }
}
