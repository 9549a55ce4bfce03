/*
 * Converts between an int view model property and a double or double? view property, such as
 * NumericUpDown.Value, both ways. It claims only those pairs of types.
 */
using System;
using ReactiveUI;

namespace Sytaro.Core.UI.Converters
{
    public class IntToDoubleBindingTypeConverter : IBindingTypeConverter
    {
        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            if (fromType == typeof(int) && (toType == typeof(double) || toType == typeof(double?)))
            {
                return 10;
            }

            if (toType == typeof(int) && (fromType == typeof(double) || fromType == typeof(double?)))
            {
                return 10;
            }

            return 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            if (from is int number && (toType == typeof(double) || toType == typeof(double?)))
            {
                result = (double)number;
                return true;
            }

            if (from is double value && toType == typeof(int))
            {
                result = (int)Math.Round(value);
                return true;
            }

            result = null;
            return false;
        }
    }
}
