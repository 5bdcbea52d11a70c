/*
 * String-to-WPF helpers and small factories used by the help views. Extension methods turn strings
 * such as "#7f7f7f" or "0,10,0,10" into colours, brushes and thicknesses. The Create methods build
 * borders, selectable text blocks, images, buttons and stack panels from those strings. A null or
 * empty optional string leaves the matching property at its WPF default. GetChildByClassName walks
 * nested StackPanels so the search code can find every text block inside a view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MindNetForWPF.LatexHelp
{
    public static class ViewUtils
    {
        /// <summary>
        /// Parses "102,164,102,164" into {102, 164, 102, 164}. Any part that is not an integer,
        /// including the empty part in "1,,2", makes int.Parse throw FormatException.
        /// </summary>
        public static int[] ToIntArray(this string str, char sep =',')
        {
            var szItems = str.Split(sep);
            var result = new int[szItems.Length];
            for (var i = 0; i < szItems.Length; i++)
            {
                result[i] = int.Parse(szItems[i]);
            }
            return result;
        }

        /// <summary>
        /// Accepts any string ColorConverter understands, such as "#FFFFFB", "#ff000000" or a named
        /// colour like "Transparent".
        /// </summary>
        public static Color ToColor(this string str)
        {
            var result = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(str);
            return result;
        }

        /// <summary>
        /// Creates a new SolidColorBrush on every call.
        /// </summary>
        public static System.Windows.Media.Brush ToBrush(this string str)
        {
            var clr = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(str);
            var brush = new System.Windows.Media.SolidColorBrush(clr);
            return brush;
        }

        public static Thickness ToThickness(this string str)
        {
            var tc = new ThicknessConverter();
            var thickness = (Thickness)tc.ConvertFromString(str);
            return thickness;
        }

        /// <summary>
        /// Performs the same conversion as ToThickness. "0,10,0,10" gives left 0, top 10, right 0,
        /// bottom 10, and a single value such as "5" sets all four sides.
        /// </summary>
        public static Thickness ToMargin(this string str)
        {
            var tc = new ThicknessConverter();
            var thickness = (Thickness)tc.ConvertFromString(str);
            return thickness;
        }

        /// <summary>
        /// Border colour defaults to light gray and Background to Transparent. A null or empty
        /// value skips setting that property.
        /// </summary>
        public static Border CreateBorder(string Thickness, string Brush = "#cccccc", string Background = "Transparent")
        {
            Border border = new Border();

            if (!string.IsNullOrEmpty(Thickness))
            {
                border.BorderThickness = Thickness.ToThickness();
            }

            if (!string.IsNullOrEmpty(Brush))
            {
                border.BorderBrush = Brush.ToBrush();
            }

            if (!string.IsNullOrEmpty(Background))
            {
                border.Background = Background.ToBrush();
            }
            return border;
        }

        /// <summary>
        /// Null Text becomes "", so SrcText is never null when KeyWordColor later calls Contains on
        /// it. A FontSize of zero or less keeps the inherited size.
        /// </summary>
        public static SelectableTextBlock CreateTextBlock(string Text, int FontSize, string Foreground = "#ff000000",bool bTextBlock = false, bool bBold = false, string Background = "Transparent", int Alignment = 1, string Margin = null)
        {
            var textBlock = new SelectableTextBlock();
            if (string.IsNullOrEmpty(Text))
            {
                Text = "";
            }
            textBlock.Text = Text;
            textBlock.SrcText = Text;
            if (FontSize > 0)
            {
                textBlock.FontSize = FontSize;
            }
            // Alignment is cast to HorizontalAlignment: 0 Left, 1 Center, 2 Right, 3 Stretch.
            textBlock.HorizontalAlignment = ((HorizontalAlignment)Alignment);
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            if (bBold)
            {
                textBlock.FontWeight = FontWeights.Bold;
            }
            if (!string.IsNullOrEmpty(Foreground))
            {
                textBlock.Foreground = Foreground.ToBrush();
            }
            if (!string.IsNullOrEmpty(Background))
            {
                textBlock.Background = Background.ToBrush();
            }
            if (!string.IsNullOrEmpty(Margin))
            {
                textBlock.Margin = Margin.ToMargin();
            }
            return textBlock;
        }

        /// <summary>
        /// Sizes the image from the bitmap's reported size times Scale, so a 40x20 source with
        /// Scale 0.5 is shown at 20x10. The image is pinned left and vertically centred.
        /// </summary>
        public static Image CreateImage(string uriString, System.UriKind uriKind = System.UriKind.Absolute, double Scale = 1.0, string Margin = null)
        {
            var image = new Image();
            var uri = new System.Uri(uriString, uriKind);
            image.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
            image.Width = image.Source.Width * Scale;
            image.Height = image.Source.Height * Scale;
            image.VerticalAlignment = VerticalAlignment.Center;
            image.HorizontalAlignment = HorizontalAlignment.Left;
            if (!string.IsNullOrEmpty(Margin))
            {
                image.Margin = Margin.ToMargin();
            }
            return image;
        }

        /// <summary>
        /// The defaults give a borderless button with no padding and a transparent background, so
        /// it reads like plain text.
        /// </summary>
        public static Button CreateButton(string Text, int FontSize, string Foreground = "#ff000000", string Background = "Transparent", string BorderThickness = "0,0,0,0", string Padding = "0,0,0,0", string Margin = null)
        {
            var button  = new Button();
            button.Content = Text;
            button.FontSize = FontSize;
            if (!string.IsNullOrEmpty(Foreground))
            {
                button.Foreground = Foreground.ToBrush();
            }
            if (!string.IsNullOrEmpty(BorderThickness))
            {
                button.BorderThickness = BorderThickness.ToThickness();
            }
            if (!string.IsNullOrEmpty(Padding))
            {
                button.Padding = Padding.ToThickness();
            }
            if (!string.IsNullOrEmpty(Background))
            {
                button.Background = Background.ToBrush();
            }
            if (!string.IsNullOrEmpty(Margin))
            {
                button.Margin = Margin.ToMargin();
            }
            return button;
        }

        /// <summary>
        /// Ori is cast to Orientation: 0 Horizontal, 1 Vertical. A Width or Height of zero or less
        /// leaves that size automatic.
        /// </summary>
        public static StackPanel CreateStackPanel(int Ori, int Width, int Height, string Background = "#00000000", string Margin = null)
        {
            var panel = new StackPanel();
            if (Width > 0)
            {
                panel.Width = Width;
            }
            if (Height > 0)
            {
                panel.Height = Height;
            }
            if (!string.IsNullOrEmpty(Background))
            {
                panel.Background = Background.ToBrush();
            }
            panel.Orientation = ((Orientation)Ori);
            if (!string.IsNullOrEmpty(Margin))
            {
                panel.Margin = Margin.ToMargin();
            }
            return panel;
        }

        /// <summary>
        /// Compares the runtime type's short name exactly, so subclasses of the named type do not
        /// match. It descends only into children that are StackPanels, so elements inside other
        /// containers are not reached.
        /// </summary>
        public static void GetChildByClassName(this StackPanel root, string clsName, List<System.Windows.UIElement> listChild)
        {
            var clsType = root.GetType().Name;
            if (clsType == clsName)
            {
                listChild.Add(root);
            }
            if (root.Children.Count == 0)
            {
                return;
            }
            foreach (System.Windows.UIElement u in root.Children)
            {
                clsType = u.GetType().Name;
                if (clsType == clsName)
                {
                    listChild.Add(u);
                }
                var panelChild = u as StackPanel;
                if(panelChild != null)
                {
                    // Recursion adds a nested panel's matches right after the panel's own
                    // position, which keeps the results in visual order.
                    GetChildByClassName(panelChild, clsName, listChild);
                }
            }
        }
    }
}
