/*
 * Reduces any bound value to a truth value and returns it as a bool or, for a Visibility target,
 * as Visible or hidden. Four shared presets cover the plain, inverted, Hidden-instead-of-Collapsed
 * and combined variants.
 */
using System;
using System.Windows;
using System.Windows.Data;
using DeploymentTool.Utilities;
using System.Windows.Markup;

namespace DeploymentTool.Converters
{
    public class ObjectToBooleanOrVisibilityConverter : IValueConverter
    {
        public static ObjectToBooleanOrVisibilityConverter Default = new ObjectToBooleanOrVisibilityConverter();
        public static ObjectToBooleanOrVisibilityConverter Inverse = new ObjectToBooleanOrVisibilityConverter() { InvertCondition = true };
        public static ObjectToBooleanOrVisibilityConverter Hide = new ObjectToBooleanOrVisibilityConverter() { HideOnly = true };
        public static ObjectToBooleanOrVisibilityConverter HideInverse = new ObjectToBooleanOrVisibilityConverter() { HideOnly = true, InvertCondition = true };

        public bool InvertCondition
        {
            get;
            set;
        }

        public bool HideOnly
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool boolValue;

            // Strings are tested first: an empty or whitespace-only string is false, and any other
            // string is true.
            var str = value as string;

            if (str != null)
            {
                boolValue = !string.IsNullOrWhiteSpace(str);
            }
            else if (value is bool)
            {
                bool val = (bool)value;
                boolValue = val;
            }
            else if (value is int)
            {
                int val = (int)value;
                // Only positive integers are true; zero and negatives are false.
                boolValue = val > 0;
            }
            else if (value is Visibility)
            {
                Visibility val = (Visibility)value;
                boolValue = val == Visibility.Visible;
            }
            else
            {
                // Any other non-null object counts as true, and null as false.
                boolValue = value != null;
            }

            if (InvertCondition)
                boolValue = !boolValue;

            // HideOnly picks Hidden, which keeps the element's layout space, over Collapsed, which
            // frees it.
            if (targetType == typeof(Visibility))
                return boolValue ? Visibility.Visible : (HideOnly ? Visibility.Hidden : Visibility.Collapsed);

            // Any target type other than Visibility gets the boxed bool.
            return boolValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding.DoNothing leaves the source unchanged on a two-way binding.
            return Binding.DoNothing;
        }
    }
}
