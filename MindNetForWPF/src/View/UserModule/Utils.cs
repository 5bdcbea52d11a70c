/*
 * Static helpers for the account views: hex string to Color and Brush conversions, Color to hex
 * strings, a basic email format check, and the application's version and name. Each brush builder
 * wraps the matching Color parser in a new SolidColorBrush. The parsers strip every '#' and read
 * two-digit hex pairs by position. As a result, short strings throw from Substring and non-hex
 * digits throw from the number conversion.
 */
using System;
using System.Windows.Media;

namespace MindNetForWPF.View.UserModule
{
    public class Utils
    {
        /// <summary>
        /// Returns a new brush on every call rather than a shared instance.
        /// </summary>
        public static System.Windows.Media.Brush TransparentBrush()
        {
            var transparentBrush = new SolidColorBrush(Colors.Transparent);
            return transparentBrush;

        }

        /// <summary>
        /// 根据Hex RGBA格式字符串转化为画刷
        /// Hex RGBA 字符串比如白色 "#FFFFFFFF"
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Brush ConvertBrushFromRGBAHexString(string hexStr)
        {
            var color = ConvertColorFromRGBAHexString(hexStr);

            var solid = new SolidColorBrush(color);
            return solid;
        }


        /// <summary>
        /// 根据Hex ARGB格式字符串转化为画刷
        /// Hex ARGB 字符串比如白色 "#01FFFF"
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Brush ConvertBrushFromARGBHexString(string hexStr)
        {
            var color = ConvertColorFromARGBHexString(hexStr);

            var solid = new SolidColorBrush(color);
            return solid;
        }


        /// <summary>
        /// 根据Hex RGB格式字符串转化为画刷
        /// Hex RGB 字符串比如白色 "#FFFFFF"
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Brush ConvertBrushFromRGBHexString(string hexStr)
        {
            var color = ConvertColorFromRGBHexString(hexStr);

            var solid = new SolidColorBrush(color);
            return solid;
        }

        /// <summary>
        /// 通过Hex Color 字符串得到颜色 
        /// 例如白色Hex RGBA字符串为 "#FFFFFFFF" 
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Color ConvertColorFromRGBAHexString(string hexStr)
        {

            // Reads RRGGBB from the first six digits and alpha from the next two when at least
            // eight are present; otherwise alpha is 255. Example: "#FF000080" gives r 255, g 0, b
            // 0 and a 128, while "#FF0000" gives opaque red.
            hexStr = hexStr.Replace("#", string.Empty);
            var r = (byte)(System.Convert.ToUInt32(hexStr.Substring(0, 2), 16));
            var g = (byte)(System.Convert.ToUInt32(hexStr.Substring(2, 2), 16));
            var b = (byte)(System.Convert.ToUInt32(hexStr.Substring(4, 2), 16));
            System.Windows.Media.Color color;

            if (hexStr.Length >= 8)
            {
                var a = (byte)(System.Convert.ToUInt32(hexStr.Substring(6, 2), 16));
                color = System.Windows.Media.Color.FromArgb(a, r, g, b);
            }
            else
            {
                color = System.Windows.Media.Color.FromArgb(255, r, g, b);
            }

            return color;
        }


        /// <summary>
        /// 通过Hex Color 字符串得到颜色 
        /// 例如白色Hex ARGB字符串为 "#01FFFF" 
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Color ConvertColorFromARGBHexString(string hexStr)
        {

            // Expects at least eight digits in AARRGGBB order; with fewer, Substring(6, 2) throws.
            // Example: "80FF0000" gives red with alpha 128.
            hexStr = hexStr.Replace("#", string.Empty);
            var a = (byte)(System.Convert.ToUInt32(hexStr.Substring(0, 2), 16));
            var r = (byte)(System.Convert.ToUInt32(hexStr.Substring(2, 2), 16));
            var g = (byte)(System.Convert.ToUInt32(hexStr.Substring(4, 2), 16));
            var b = (byte)(System.Convert.ToUInt32(hexStr.Substring(6, 2), 16));

            var color = System.Windows.Media.Color.FromArgb(a, r, g, b);

            return color;
        }


        /// <summary>
        /// 通过Hex Color 字符串得到颜色 
        /// 例如白色Hex RGB字符串为 "#FFFFFF" 
        /// </summary>
        /// <param name="hexStr"></param>
        /// <returns></returns>
        public static System.Windows.Media.Color ConvertColorFromRGBHexString(string hexStr)
        {

            // Only the first six digits are read and alpha is always 255; any further digits are
            // ignored.
            hexStr = hexStr.Replace("#", string.Empty);
            var r = (byte)(System.Convert.ToUInt32(hexStr.Substring(0, 2), 16));
            var g = (byte)(System.Convert.ToUInt32(hexStr.Substring(2, 2), 16));
            var b = (byte)(System.Convert.ToUInt32(hexStr.Substring(4, 2), 16));

            var color = System.Windows.Media.Color.FromArgb(255, r, g, b);

            return color;
        }

        public static System.Windows.Media.Color HexToColor(string hexColor)
        {
            
            if (hexColor.IndexOf('#') != -1)
            {
                hexColor = hexColor.Replace("#", "");
            }
            // Six digits are made opaque by prefixing FF. After that, only eight-digit AARRGGBB
            // input is parsed; any other length leaves all four bytes at 0 and returns fully
            // transparent black.
            if (hexColor.Length == 6)
            {
                hexColor = "FF" + hexColor;
            }
            byte a = 0, r = 0, g = 0, b = 0;
            if (hexColor.Length == 8)
            {
                a = byte.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                r = byte.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                g = byte.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                b = byte.Parse(hexColor.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return System.Windows.Media.Color.FromArgb(a, r, g, b);

        }

        public static string ColorToRGBAHexString(System.Windows.Media.Color color)
        {
            string hexStr = "#00000000";
            // Color.ToString gives "#AARRGGBB" for ordinary sRGB colors, and the alpha pair is
            // moved to the end. Example: opaque red "#FFFF0000" becomes "#FF0000FF".
            var colorString = color.ToString();
            hexStr = string.Format("#{0}{1}", colorString.Substring(3, 6), colorString.Substring(1, 2));
 

            return hexStr;
        }

        public static string ColorToARGBHexString(System.Windows.Media.Color color)
        {
            string hexStr = "#00000000";
            // Returns Color.ToString unchanged, which is already in "#AARRGGBB" order; the initial
            // value is always overwritten.
            var colorString = color.ToString();
            hexStr = colorString;


            return hexStr;
        }

  

        /// <summary>
        /// 判断邮箱合法性
        /// </summary>
        /// <param name="mailFormat"></param>
        /// <returns></returns>
        public static bool IsMailFormat(string mailFormat)
        {
            // Any semicolon rejects the address outright. The pattern is not anchored, so a match
            // anywhere in the string is enough. An empty string fails the match, and a null one
            // throws at Length.
            for (int i = 0; i < mailFormat.Length; i++)
            {
                if (';' == mailFormat[i]) { return false; }
            }
            return System.Text.RegularExpressions.Regex.IsMatch(mailFormat, @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
        }

        /// <summary>
        /// 获取版本标识
        /// </summary>
        /// <returns></returns>
        public static string GetEdition()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        /// <summary>
        /// 获取应用名称
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationName()
        {
            return "MindNet";
        }
    }
}
