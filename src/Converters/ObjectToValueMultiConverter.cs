/*
 * Selects between bound values by the truth of the first. It returns the second value when true,
 * and the optional third when false, or null when there are only two values. A bool is taken as
 * is, a Visibility is true only when Visible and an int only when positive. Any other value counts
 * as true unless it is null or DependencyProperty.UnsetValue, so an empty string is true. Errors
 * and too few values are written to the console and give Binding.DoNothing, so the target keeps
 * its current value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using DeploymentTool.Utilities;
using System.Windows.Markup;

namespace DeploymentTool.Converters
{
    /// <summary>
    /// This converter picks one of its values by a condition, it takes 2 or 3 values:
    /// 0 - Condition (bool, Visibility, int or any object)
    /// 1 - Value returned when condition is true
    /// 2 - Optional value returned when condition is false
    /// </summary>
    public class ObjectToValueMultiConverter : IMultiValueConverter
    {
        public static ObjectToValueMultiConverter Default = new ObjectToValueMultiConverter();
        public static ObjectToValueMultiConverter Inverse = new ObjectToValueMultiConverter() { InvertCondition = true };

        public bool InvertCondition
        {
            get;
            set;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null array or fewer than two values skips conversion.
                if (values != null && values.Length >= 2)
                {
                    var value = values[0];
                    bool boolValue = false;

                    // If scoping is off, UnsetValue will be returned by the bindings
                    if (value is bool)
                    {
                        bool val = (bool)value;
                        boolValue = val;
                    }
                    else if (value is Visibility)
                    {
                        Visibility val = (Visibility)value;
                        boolValue = val == Visibility.Visible;
                    }
                    else if (value is int)
                    {
                        int val = (int)value;
                        boolValue = val > 0;
                    }
                    else
                    {
                        // Bindings that have not resolved deliver DependencyProperty.UnsetValue,
                        // which counts as false, like null.
                        boolValue = value != null && value != DependencyProperty.UnsetValue;
                    }

                    if (InvertCondition)
                        boolValue = !boolValue;

                    // Example: values {0, "On", "Off"} give "Off", and with Inverse "On". With
                    // four or more values the false case gives null, because only a length of
                    // exactly 3 selects values[2].
                    object result = boolValue ? values[1] : values.Length == 3 ? values[2] : null;

                    // A string target gets ToString of the chosen value, so an int 5 becomes "5";
                    // null stays null.
                    if (targetType == typeof(string) && result != null)
                        return result.ToString();

                    return result;
                }
                else
                {
                    System.Console.WriteLine("ObjectToValueMultiConverter: invalid number of values - converter will do nothing");
                }
            }
            catch (Exception ex)
            {
                // Any exception is written to the console and swallowed, so the binding leaves the
                // target as it is.
                System.Console.WriteLine("ObjectToValueMultiConverter exception: " + ex);
            }

            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Not supported
            return null;
        }
    }
}
