/*
 * Chooses the pending checkbox style when the boolean property named by the parameter is true on
 * any selected device, or differs between them, reading it by reflection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using DeploymentTool.Utilities;

namespace DeploymentTool.Converters
{
    public class IsChangedToCheckboxStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable<Device> selectedDevices = value as IEnumerable<Device>;
            string propertyName = parameter as string;

            // Distinct reduces the values to a set of states: {false} gives the plain style, and
            // {true} or {true, false} gives the pending one.
            var property = selectedDevices?.Select(e => e.GetType().GetProperty(propertyName).GetValue(e, null)).Distinct();

            // A null or non-device value, or an empty selection, gives the plain style.
            if (property == null || property.Count() == 0)
                return Application.Current.TryFindResource("CheckBoxStyle");

            if (property.Count() != 1 || (property != null && (bool)property.First() == true))
                return Application.Current.TryFindResource("CheckBoxStyle_Pending");

            return Application.Current.TryFindResource("CheckBoxStyle");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
