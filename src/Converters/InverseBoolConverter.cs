/*
 * Negates a bool or nullable bool and returns it in the form the target type asks for, bool or
 * bool?. Other inputs or target types give null.
 */
using System;
using System.Windows.Data;

namespace DeploymentTool.Converters {
    public class InverseBoolConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A null value passes neither type test and returns null.
            if ( value is bool? ) {
                var v = value as bool?;
                if ( targetType == typeof(bool?) ) return NullableToNullable(v);
                if ( targetType == typeof(bool) ) return NullableToNonNullable(v);
            }

            if ( value is bool ) {
                var v = (bool) value;
                if ( targetType == typeof(bool?) ) return NonNullableToNullable(v);
                if ( targetType == typeof(bool) ) return NonNullableToNonNullable(v);
            }

            // Other target types, such as Visibility or object, are not converted.
            return null;
        }

        static bool? NullableToNullable(bool? v) {
            // A missing value stays null when the target is nullable.
            if ( !v.HasValue ) return default(bool?);
            return new bool?(!v.Value);
        }

        static bool NullableToNonNullable(bool? v) {
            // A non-nullable target cannot hold null, so a missing value throws here.
            if ( !v.HasValue ) throw new ArgumentNullException("v");
            return !v.Value;
        }

        static bool NonNullableToNonNullable(bool v) {
            return !v;
        }

        static bool? NonNullableToNullable(bool v) {
            return new bool?(!v);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
