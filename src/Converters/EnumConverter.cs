/*
 * Turns an enum value into a bool or Visibility by comparing it with the converter parameter,
 * which is either one enum value or an Enum array meaning any of its values. ConvertBack returns
 * the parameter when the bound bool is true, so a true check writes that enum value back and false
 * leaves the source untouched.
 */
using System;
using System.Windows;
using System.Windows.Data;
using DeploymentTool.Utilities;
using System.Windows.Markup;

namespace DeploymentTool.Converters
{
    /// <summary>
    /// This converter is used to convert enumeration to bool and visibility
    /// </summary>
    public class EnumConverter : IValueConverter
    {
        public static EnumConverter Default = new EnumConverter();
        public static EnumConverter Inverse = new EnumConverter() { InvertCondition = true };

        public bool InvertCondition
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isMatched = false;

            if (value != null)
            {
                // With an array parameter, the value matches if it equals any element.
                var enumArray = parameter as Enum[];

                if (enumArray != null)
                {
                    foreach (var enumItem in enumArray)
                    {
                        if (value.Equals(enumItem))
                        {
                            isMatched = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Equals on a boxed enum needs the same enum type and value, so a parameter
                    // holding the underlying integer does not match.
                    isMatched = value.Equals(parameter);
                }
            }

            if (InvertCondition)
                isMatched = !isMatched;

            // A Visibility target gets Visible or Collapsed. A null value bound to a nullable
            // target returns null rather than a bool.
            if (targetType == typeof(Visibility))
                return isMatched ? Visibility.Visible : Visibility.Collapsed;
            else if (value == null && Nullable.GetUnderlyingType(targetType) != null)
                return null;

            return isMatched;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing expects a bool; Binding.DoNothing on false means only a true control
            // writes its enum value.
            if (!(bool)value) return Binding.DoNothing;
            return parameter;
        }
    }
}
