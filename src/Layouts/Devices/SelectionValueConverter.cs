using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DeploymentTool.Utilities;

namespace DeploymentTool.Layouts.Devices
{
    /// <summary>
    /// Reads the field named by the parameter from the selected devices (or from one device): their common value, or
    /// where they differ the text of Utils.GetWatermarkMultipleValues, which an editable field (Utils.HasWatermark)
    /// shows as its watermark instead of as its text; a bool? target gets null. With Watermark set it gives only that
    /// watermark; with Allowed set it tells whether every selected device has each bool property the parameter names
    /// (comma-separated).
    /// </summary>
    public class SelectionValueConverter : IValueConverter
    {
        public bool Watermark { get; set; }

        public bool Allowed { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string field = (string)parameter;
            List<Device> devices = value is Device device ? new List<Device> { device } : (value as IEnumerable<Device>)?.ToList() ?? new List<Device>();
            if (Allowed)
            {
                return devices.Any() && devices.All(d => field.Split(',').All(p => (bool)typeof(Device).GetProperty(p).GetValue(d)));
            }

            List<object> values = devices.Select(d => GetValue(d, field)).Distinct().ToList();
            if (Watermark)
            {
                return values.Count > 1 ? Utils.GetWatermarkMultipleValues(field) : "";
            }
            if (values.Count <= 1)
            {
                return values.FirstOrDefault();
            }
            if (targetType != typeof(string))
            {
                return null;
            }
            return Utils.HasWatermark(field) ? "" : Utils.GetWatermarkMultipleValues(field);
        }

        /// <summary>
        /// The shown value of a field: the description of a device class, and the station id as its text.
        /// </summary>
        private static object GetValue(Device device, string field)
        {
            object value = typeof(Device).GetProperty(field == "StationID" ? "StationIDStr" : field).GetValue(device);
            return value is DeviceClass deviceClass ? Utils.GetDeviceClassDescription(deviceClass) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
