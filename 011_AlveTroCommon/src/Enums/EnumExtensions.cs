using System;

using System.Collections.Generic;


using System.Globalization;


namespace AlveTro.Common.Enums
{
    public static class EnumExtensions
    {
        /// <summary>
        /// value only selects this extension overload. All values of T are returned, whatever value
        /// holds.
        /// </summary>
        public static IEnumerable<T> GetAllItems<T>(this Enum value)
        {
            foreach (T _enumVariable_iterator in Enum.GetValues(typeof(T)))
                yield return _enumVariable_iterator;
        }

        public static IEnumerable<T> GetAllItems<T>() where T : struct
        {
            foreach (T _enumVariable_iterator in Enum.GetValues(typeof(T)))
                yield return _enumVariable_iterator;
        }

        public static IEnumerable<T> GetAllSelectedItems<T>(this Enum value)
        {
            // Convert.ToInt32 throws OverflowException for an underlying value outside the Int32
            // range.
            int valueAsInt = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            foreach (T _enumVariable_iterator in Enum.GetValues(typeof(T)))
            {
                // A member whose value is 0 always passes the check below, since x & 0 is 0. It is
                // yielded for every input value.
                int item = Convert.ToInt32(_enumVariable_iterator, CultureInfo.InvariantCulture);
                // If item is on bit and value also has it on
                if (item == (valueAsInt & item))
                    yield return _enumVariable_iterator;
            }
        }

        /// <summary> Determine whether one or more bit fields are set in the current instance. </summary>
        /// <param name="value"> An enumeration constant. </param>
        /// <typeparam name="T"> The System.Type of the enumeration.</typeparam>
        public static bool Contains<T>(this Enum value, T request)
        {
            // A request of 0 always gives true, since any value & 0 equals 0.
            var iValue = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            var iRequest = Convert.ToInt32(request, CultureInfo.InvariantCulture);
            // If Value has all the bits that the request has set, it contains the data
            return iRequest == (iValue & iRequest);
        }
    }
}
