/*
 * Keeps one shared set of text drawers, one per typeface, plus a shared material drawer, so that
 * nodes drawn with the same font reuse a single drawer. Callers reach the shared instance through
 * GetInstance. They then ask AddTextDrawerByFontIfNot for a font name and style index. That method
 * builds a typeface, searches the list for an equal one, and creates and stores a drawer only when
 * the search finds nothing. DefaultDrawer takes the same path lazily, using the default font
 * family and style index 0.
 */
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer;
using System.Collections.Generic;
using System.Windows.Media;

namespace FormulaTextEditor.Render
{
    /// <summary>
    /// 节点绘制共用的资源：按字体缓存的文字绘制器与图形绘制器
    /// </summary>
    public class NodeRender
    {
        /// <summary>
        /// Created eagerly. No constructor is declared, so the default public constructor still
        /// exists, and any other instance made with it has its own separate cache.
        /// </summary>
        private static readonly NodeRender instance = new NodeRender();

        public static NodeRender GetInstance()
        {
            return instance;
        }

        private readonly List<GlyphRunTextDrawer> textDrawers = new List<GlyphRunTextDrawer>();
        private GlyphRunTextDrawer defaultDrawer;

        public MaterialDrawer MaterialDrawer { get; } = new MaterialDrawer();

        /// <summary>
        /// 默认字体的绘制器；未设置时按默认字体创建
        /// </summary>
        public GlyphRunTextDrawer DefaultDrawer
        {
            get
            {
                if (defaultDrawer == null)
                {
                    // If this returns null, defaultDrawer stays null and the next read tries
                    // again.
                    defaultDrawer = AddTextDrawerByFontIfNot(FontUtil.DefaultFontFamily.Source, 0);
                }
                return defaultDrawer;
            }
            set
            {
                // Assigning null makes the next read rebuild the drawer from the default font.
                defaultDrawer = value;
            }
        }

        public GlyphRunTextDrawer FindTextDrawer(Typeface typeface)
        {
            // This is a linear search that compares typefaces with FontUtil.TypeFaceEquals; the
            // first match wins.
            return textDrawers.Find(d => FontUtil.TypeFaceEquals(d.Typeface, typeface));
        }

        public void AddTextDrawer(GlyphRunTextDrawer drawer)
        {
            // Null drawers are ignored, and so are drawers whose typeface already has an entry, so
            // the list never holds two entries that TypeFaceEquals treats as equal.
            if (drawer != null && FindTextDrawer(drawer.Typeface) == null)
            {
                textDrawers.Add(drawer);
            }
        }

        /// <summary>
        /// 返回该字体的绘制器，没有时创建并加入缓存；字体名为空或字体不可用时返回 null
        /// </summary>
        public GlyphRunTextDrawer AddTextDrawerByFontIfNot(string fontName, int fontStyleIndex)
        {
            // An empty or null font name returns null before any typeface is built.
            if (string.IsNullOrEmpty(fontName))
            {
                return null;
            }
            Typeface typeface = FontUtil.CreateTypeface(fontName, fontStyleIndex);
            GlyphRunTextDrawer drawer = FindTextDrawer(typeface);
            if (drawer == null)
            {
                // The new drawer takes the style index and the default line gap; AddTextDrawer
                // then ignores it if it is null.
                drawer = GlyphRunTextDrawer.Create(typeface, fontStyleIndex, FontUtil.DefaultLineGap);
                AddTextDrawer(drawer);
            }
            return drawer;
        }
    }
}
