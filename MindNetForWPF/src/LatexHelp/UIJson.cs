/*
 * Lightweight descriptions of WPF elements (text, image and stack panel) that hold plain settings
 * and build the real element on demand through ViewUtils. PanelJson holds child descriptions and
 * builds them recursively in insertion order, so a nested tree of descriptions becomes a nested
 * tree of StackPanels. Descriptions can also be filled from a Json.NET JObject or serialized to
 * JSON text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace MindNetForWPF.LatexHelp
{
    /// <summary>
    /// 描述视图的格式
    /// </summary>
    public abstract class UIJson
    {
        public string Margin = "0,0,0,0";

        // 从 Josn 字典中创建
        public abstract bool InitFromJObject(JObject jObject);
        // 从 Json 文本中创建
        public virtual bool InitFromJson(string json)
        {
            // JObject.Parse throws JsonReaderException on malformed text or when the root is not
            // an object; each subclass then reads its own keys.
            JObject jObject = JObject.Parse(json);
            return InitFromJObject(jObject);
        }

        // Json 转化成 字符串
        public virtual string ToSon()
        {
            // JavaScriptSerializer writes public fields and properties, so a PanelJson's protected
            // child list is left out of the output.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(this);
            return json;
        }

        // 创建视图
        public abstract UIElement CreateView();
    }

    public class TextBoxJson : UIJson
    {
        public string Text;
        public int FontSize = -1;
        public string Foreground = "#ff000000";
        public bool TextBlock = true;
        public bool Bold = false;
        public string Background = "Transparent";
        public int Alignment = 0;
        public TextBoxJson( string Text = null,
                            int  FontSize = -1,
                            string Foreground = "#ff000000",
                            bool TextBlock = true,
                            bool Bold = false,
                            string Background = "Transparent",
                            int Alignment = 0,
                            string Margin = "0,0,0,0")
        {
            this.Text = Text;
            this.FontSize = FontSize;
            this.Foreground = Foreground;
            this.TextBlock = TextBlock;
            this.Bold = Bold;
            this.Background = Background;
            this.Alignment = Alignment;
            this.Margin = Margin;
        }
        public override bool InitFromJObject(JObject jObject)
        {
            // Numeric and boolean keys must be present with convertible values for the casts to
            // succeed, while absent string keys give null. Margin is not read here and keeps its
            // constructor value.
            this.Text = (string)jObject["Text"];
            this.FontSize = (int)jObject["FontSize"];
            this.Foreground = (string)jObject["Foreground"];
            this.TextBlock = (bool)jObject["TextBlock"];
            this.Bold = (bool)jObject["Bold"];
            this.Background = (string)jObject["Background"];
            this.Alignment = (int)jObject["Alignment"];
            return true;
        }

        public override System.Windows.UIElement CreateView()
        {
            TextBlock textBlock = ViewUtils.CreateTextBlock(Text,
                            this.FontSize,
                            Foreground,
                            TextBlock,
                            Bold,
                            Background,
                            Alignment,
                            Margin);
            return textBlock;
        }
    }

    public class ImageJson : UIJson
    {
        public string URI;
        /// <summary>
        /// CreateView casts Kind to UriKind; the default 1 is UriKind.Absolute, matching the
        /// absolute pack URIs used for the help images.
        /// </summary>
        public int Kind = 1;
        public double Scale = 1;

        public ImageJson(string URI = null,
                        int Kind = 1,
                        double Scale = 1,
                        string Margin = "0,0,0,0"
                        )
        {
            this.URI = URI;
            this.Kind = Kind;
            this.Scale = Scale;
            this.Margin = Margin;
        }
        public override bool InitFromJObject(JObject jObject)
        {
            this.URI = (string)jObject["URI"];
            this.Kind = (int)jObject["Kind"];
            // Unlike the text and panel descriptions, this one also reads Margin from the JSON.
            this.Scale = (double)jObject["Scale"];
            this.Margin = (string)jObject["Margin"];
            return true;
        }

        public override System.Windows.UIElement CreateView()
        {

            Image image = ViewUtils.CreateImage(URI, (UriKind)Kind, Scale, Margin);
            return image;
        }
    }

    public class PanelJson : UIJson
    {
        public int Width;
        public int Height;
        public int Orientation = 1;
        public string Background = "Transparent";

        /// <summary>
        /// Children are added only through AddUIJson; InitFromJObject neither reads nor clears
        /// them.
        /// </summary>
        protected List<UIJson> ChildRen = new List<UIJson>();
        public PanelJson(
                        int Orientation = 1,
                        int Width = -1,
                        int Height = -1,
                        string Background = "Transparent",
                        string Margin = "0,0,0,0"
                        )
        {
            this.Orientation = Orientation;
            this.Width = Width;
            this.Height = Height;
            this.Background = Background;
            this.Margin = Margin;
        }


        public override bool InitFromJObject(JObject jObject)
        {
            // Margin is not read from the JSON and keeps its constructor value.
            this.Orientation = (int)jObject["Orientation"];
            this.Width = (int)jObject["Width"];
            this.Height = (int)jObject["Height"];
            this.Background = (string)jObject["Background"];
            return true;
        }

        public void AddUIJson(UIJson json)
        {
            this.ChildRen.Add(json);
        }

        /// <summary>
        /// Each call builds fresh elements for the panel and all its descendants, so one
        /// description can produce several independent views.
        /// </summary>
        public override System.Windows.UIElement CreateView()
        {
            StackPanel panel = ViewUtils.CreateStackPanel( Orientation,
                                                           Width,
                                                           Height,
                                                           Background,
                                                           Margin);
            foreach (UIJson jsonItem in ChildRen)
            {
                UIElement child = jsonItem.CreateView();
                panel.Children.Add(child);
            }
            return panel;
        }
    }
}
