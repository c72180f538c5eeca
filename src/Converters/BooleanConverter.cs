/*
 * Combines bound booleans with AND or OR logic, optionally negated, through four shared preset
 * instances. With two or more values it stops at the first value equal to the deciding constant. A
 * single value passes through or is negated. Anything else yields DependencyProperty.UnsetValue,
 * so the binding falls back.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DeploymentTool.Converters
{
    public class BooleanConverter : IMultiValueConverter
    {
        private enum ConverterCondition
        {
            AND,
            OR
        }

        public static BooleanConverter
            AND = new BooleanConverter(),
            ANDInverse = new BooleanConverter { Inverse = true },
            OR = new BooleanConverter { Condition = ConverterCondition.OR },
            ORInverse = new BooleanConverter { Condition = ConverterCondition.OR, Inverse = true };

        private ConverterCondition Condition { get; set; }
        private bool Inverse { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length > 1)
            {
                // This is the deciding value: false for AND, where one false settles it, and true
                // for OR, where one true settles it. Example: OR over {false, true} returns true
                // at i = 1, and ORInverse returns false.
                bool condition = Condition != ConverterCondition.AND;

                for (int i = 0; i < values.Length; i++)
                {
                    // A non-bool returns UnsetValue only if it is reached before a deciding value.
                    var v = values[i];

                    // If scoping is off, UnsetValue will be returned by the bindings
                    if (v is bool)
                    {
                        var value = (bool)v;
                        if (value == condition)
                            return Inverse ? !condition : condition;
                    }
                    else return DependencyProperty.UnsetValue;
                }
                // No value decided the result: an AND of all true gives true and an OR of all
                // false gives false, each flipped when Inverse is set.
                return Inverse ? condition : !condition;
            }
            else if (values.Length == 1)
            {
                var v = values[0];
                if (v is bool)
                {
                    var result = (bool)v;
                    return Inverse ? !result : result;
                }
            }
            // An empty array or a single non-bool value ends here.
            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
