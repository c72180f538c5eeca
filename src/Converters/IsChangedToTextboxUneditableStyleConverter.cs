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
            string swropParameter = parameter as string;

            var changedProperty = selectedDevices?.Select(e => e.GetType().GetProperty("Is" + swropParameter + "Changed").GetValue(e, null)).Distinct();
            // Only a null value gives the default here; an empty list reaches the next check,
            // where a count of zero is not 1 and gives the pending style.
            if (changedProperty == null)
                return Application.Current.TryFindResource("DefaultTextBoxUneditableStyle");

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
