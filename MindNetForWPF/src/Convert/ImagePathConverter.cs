/*
 * Turns a relative image path from a binding into a BitmapImage. It joins the path onto
 * ImageDirectory, which defaults to the working directory at the time the converter is
 * constructed; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Imaging;
using System.IO;

namespace MindNetForWPF.Convert
{
    /// <summary>
    /// 把相对路径转为绝对路径的转换器
    /// </summary>
    public class ImagePathConverter : IValueConverter
    {
        //绝对路径，把这个加上传入的value构成新的路径
        private string imageDirectory = Directory.GetCurrentDirectory();
        public string ImageDirectory
        {
            get { return imageDirectory; }
            set { imageDirectory = value; } 
        }
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Path.Combine returns the second part unchanged when it is already rooted, so
            // "icons\a.png" with directory "C:\app" gives "C:\app\icons\a.png", but an absolute
            // value ignores ImageDirectory.
            string name = Path.Combine(ImageDirectory, (string)value);
            return new BitmapImage(new Uri(name));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
