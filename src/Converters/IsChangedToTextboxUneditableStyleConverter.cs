/*
 * Chooses between the default and pending uneditable textbox styles from every selected device's
 * Is{part}Changed property. The property is read by reflection, with the parameter as the middle
 * part of its name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using DeploymentTool.Utilities;

namespace DeploymentTool.Converters
{
    public class IsChangedToTextboxUneditableStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable<Device> selectedDevices = value as IEnumerable<Device>;
            string propertyNamePart = parameter as string;

            // The query is lazy, so each Count and First call below runs the reflection over all
            // devices again.
            var changedProperty = selectedDevices?.Select(e => e.GetType().GetProperty("Is" + propertyNamePart + "Changed").GetValue(e, null)).Distinct();
            // A null value or an empty selection gives the default style.
            if (changedProperty == null || changedProperty.Count() == 0)
                return Application.Current.TryFindResource("DefaultTextBoxUneditableStyle");

            // The result is pending if the devices disagree or all report a change, as with {true,
            // false} or {true}; only {false} keeps the default.
            if (changedProperty.Count() != 1 || (changedProperty != null && (bool)changedProperty.First() == true))
                return Application.Current.TryFindResource("PendingTextBoxUneditableStyle");

            return Application.Current.TryFindResource("DefaultTextBoxUneditableStyle");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
