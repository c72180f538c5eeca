/*
 * Picks a watermark textbox style for a field edited across the selected devices. The parameter
 * supplies the middle part of two properties read by reflection: Is{part}Valid and
 * Is{part}Changed. Error wins over pending, and pending over default. Invalid or mixed validity
 * gives error, and for "IpAddress" a duplicated address or one starting with Constants.LLA_ADDRESS
 * also gives error. A true or mixed changed state gives pending.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using DeploymentTool.Utilities;

namespace DeploymentTool.Converters
{
    public class IsChangedOrErrorToWatermarkTextboxStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable<Device> selectedDevices = value as IEnumerable<Device>;
            string propertyNamePart = parameter as string;

            if (selectedDevices == null || selectedDevices.Count() == 0)
                return Application.Current.TryFindResource("DefaultRadWatermarkTextBoxStyle");

            // Distinct reduces the selection to its set of boolean results, so one element means
            // all devices agree. Example: validity values {true, false} give two elements, hence
            // the error style.
            var validProperty = selectedDevices?.Select(e => e.GetType().GetProperty("Is" + propertyNamePart + "Valid").GetValue(e, null)).Distinct();
            if (validProperty.Count() != 1 || (validProperty != null && (bool)validProperty.First() == false))
                return Application.Current.TryFindResource("ErrorRadWatermarkTextBoxStyle");

            if (propertyNamePart == "IpAddress" && selectedDevices != null)
            {
                // This is checked only after validity passes, and one matching device is enough.
                if (selectedDevices.Any(d => d.IsIpAddressDuplicated || d.IpAddress.StartsWith(Constants.LLA_ADDRESS)))
                    return Application.Current.TryFindResource("ErrorRadWatermarkTextBoxStyle");
            }
            
            // Mixed changed states count as pending even when some devices are unchanged.
            var changedProperty = selectedDevices?.Select(e => e.GetType().GetProperty("Is" + propertyNamePart + "Changed").GetValue(e, null)).Distinct();
            if (changedProperty.Count() != 1 || (changedProperty != null && (bool)changedProperty.First() == true))
                return Application.Current.TryFindResource("PendingRadWatermarkTextBoxStyle");

            return Application.Current.TryFindResource("DefaultRadWatermarkTextBoxStyle");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
