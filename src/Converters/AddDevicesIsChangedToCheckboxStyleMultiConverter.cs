/*
 * Chooses a WPF checkbox style for an add-devices row from the second bound value. A device view
 * model or channel view model with pending changes gets "CheckBoxStyle_Pending", and anything else
 * gets "CheckBoxStyle". The style is looked up in the application's resources on each call, so a
 * missing key yields null rather than an exception.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

using DeploymentTool.Utilities;
using DeploymentTool.ViewModel.AddDevices;

namespace DeploymentTool.Converters
{
    /// <summary>
    /// Picks the pending checkbox style when a device has just-selected licenses or a channel has a
    /// changed added state. The first value is not used in the choice.
    /// </summary>
    class AddDevicesIsChangedToCheckboxStyleMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null array or any number of values other than two falls back to the plain style
            // instead of throwing.
            if (values == null || values.Count() != 2)
            {
                return Application.Current.TryFindResource("CheckBoxStyle");
            }

            object child = values[1];

            if (child is DeviceViewModel)
            {
                DeviceViewModel deviceViewModel = (child as DeviceViewModel);
                // Encoders never get the pending style, whatever their license count.
                if (deviceViewModel.Device.IsEncoder())
                {
                    return Application.Current.TryFindResource("CheckBoxStyle");
                }
                else
                {
                    // Only a positive count of just-selected licenses marks the row as pending;
                    // zero keeps the plain style.
                    if (deviceViewModel.NumberOfJustSelectedLicenses > 0)
                    {
                        return Application.Current.TryFindResource("CheckBoxStyle_Pending");
                    }
                    else
                    {
                        return Application.Current.TryFindResource("CheckBoxStyle");
                    }
                }
            }
            // A value that is neither view model type, such as an unset binding value, reaches the
            // final default.
            if (child is ChannelViewModel)
            {
                if ((child as ChannelViewModel).IsAddedChanged)
                {
                    return Application.Current.TryFindResource("CheckBoxStyle_Pending");
                }

                return Application.Current.TryFindResource("CheckBoxStyle");
            }

            return Application.Current.TryFindResource("CheckBoxStyle");
        }

        /// <summary>
        /// One-way only: a style cannot be mapped back to view models.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
