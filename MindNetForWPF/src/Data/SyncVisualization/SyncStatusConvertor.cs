/*
 * WPF value converter that colors a sync record by its result: a green hex string for code 200,
 * and a red one for any other code or a null value.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MindNetForWPF.Data.SyncVisualization
{
    public class SyncStatusConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return "#DD4F43";
            }
            SyncRecordModel syncRecordModel = value as SyncRecordModel;
            if (syncRecordModel.SyncFinishedCode == 200)
            {
                return "#1BA160";
            }
            return "#DD4F43";
        }

        /// <summary>
        /// Conversion is one-way; binding back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
