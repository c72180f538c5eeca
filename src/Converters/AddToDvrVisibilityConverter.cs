/*
 * Decides whether an add-to-DVR control is shown, from a device collection in values[0], a bool
 * flag in values[1] and a mode chosen by the converter parameter. Wrong types or a false flag
 * collapse the control. For zero or one device, single-selection mode shows the control only for a
 * non-encoder and multi-selection mode only for an encoder. For two or more devices, only
 * multi-selection mode shows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DeploymentTool.Utilities;

namespace DeploymentTool.Converters
{
    public class AddToDvrVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// The comparison is exact and case-sensitive, so any other parameter string, or none,
        /// selects single-selection mode.
        /// </summary>
        private const string _visibleOnMultiSelection = "VISIBLEONMULTISELECTION";

        private enum Mode
        {
            VisibleOnMultiSelection,
            VisibleOnSingleSelection
        }

        private static Mode ParseMode(string mode)
        {
            if (mode == null) return Mode.VisibleOnSingleSelection;

            return mode.Equals(_visibleOnMultiSelection) ? Mode.VisibleOnMultiSelection : Mode.VisibleOnSingleSelection;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type checks also reject null and DependencyProperty.UnsetValue, so the casts
            // below cannot fail.
            if (!(values[1] is bool) || !(values[0] is IEnumerable<Device>)) return Visibility.Collapsed;
            if (!(bool)values[1]) return Visibility.Collapsed;

            IEnumerable<Device> devices = values[0] as IEnumerable<Device>;
            var mode = ParseMode((string) parameter);

            // An empty collection also takes this branch: FirstOrDefault gives null and the
            // control collapses.
            if (null != devices && devices.Count() <= 1)
            {
                var device = devices.FirstOrDefault();
                if (device == null) return Visibility.Collapsed;

                switch (mode)
                {
                   case Mode.VisibleOnMultiSelection: return device.IsEncoder() ? Visibility.Visible : Visibility.Collapsed;
                   case Mode.VisibleOnSingleSelection: return device.IsEncoder() ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            else if (mode == Mode.VisibleOnMultiSelection) return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
