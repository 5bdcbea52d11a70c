/*
 * Builds context-menu items, optionally with a tag and a vector icon looked up by key in a shared
 * geometry resource dictionary. The dictionary is loaded on the first icon lookup and reused by
 * every later call. The tagged overload builds on the plain one and adds an icon only when the key
 * resolves to a Geometry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WPFMindControls.Map
{
    /// <summary>
    /// 右键菜单项的创建；图标键取自 /WPFMindControls;component/Resource/Geometries.xaml 中的几何形状
    /// </summary>
    public static class WPFUtil
    {
        /// <summary>
        /// 图标资源，第一次使用时加载
        /// </summary>
        private static ResourceDictionary geometries;

        public static Geometry GetGeometry(string key)
        {
            // Loaded only on the first lookup; every later call reads the same dictionary.
            if (geometries == null)
            {
                geometries = new ResourceDictionary
                {
                    Source = new Uri("/WPFMindControls;component/Resource/Geometries.xaml", UriKind.Relative)
                };
            }
            // An empty or unknown key gives null instead of throwing, and an entry that is not a
            // Geometry also gives null through the cast below, so callers treat null as "no icon".
            if (string.IsNullOrEmpty(key) || !geometries.Contains(key))
                return null;
            return geometries[key] as Geometry;
        }

        public static MenuItem CreateMenuItem(string header, RoutedEventHandler click)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            if (click != null)
            {
                item.Click += click;
            }
            return item;
        }

        /// <summary>
        /// 带 Tag 和图标的菜单项，图标按 iconSize 缩放
        /// </summary>
        public static MenuItem CreateMenuItem(string header, RoutedEventHandler click, int tag, string iconResKey, double iconSize = 13)
        {
            MenuItem item = CreateMenuItem(header, click);
            item.Tag = tag;
            Geometry geometry = GetGeometry(iconResKey);
            // Without a usable icon the item is still returned, with its header, click handler and
            // tag but no Icon.
            if (geometry != null)
            {
                // Stretch.Uniform fits the geometry into a square of iconSize on each side, 13×13
                // by default, keeping its aspect ratio.
                item.Icon = new Path
                {
                    Data = geometry,
                    Fill = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                    Width = iconSize,
                    Height = iconSize,
                    Stretch = Stretch.Uniform
                };
            }
            return item;
        }
    }
}
