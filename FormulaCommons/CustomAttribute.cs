using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FormulaCommons
{
    /// <summary>
    /// 文字属性修改的类型
    /// </summary>
    public enum AttributeChangeType
    {
        AttributeChangeTypeUnknown,
        TextFontName,
        TextFontSize,
        TextBold,
        TextItalic,
        TextUnderline,
        TextStrikeThrough,
        TextForeground,
        TextBackground,
        TextAligment,
        TextSub,
        TextSuper,
        /// <summary>
        /// 节点（单元格）边框色、填充色
        /// </summary>
        NODE_BORDER_COLOR,
        NODE_BACKGROUND_COLOR
    }

    /// <summary>
    /// 文字属性：编辑器、属性弹窗与设置页之间交换。选中文本的某项属性不一致时该项保持默认值
    /// </summary>
    public class CustomAttribute : INotifyPropertyChanged
    {
        public delegate void AttributeChangedEventHandler(CustomAttribute attribute, AttributeChangeType changeType);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 弹窗中最近选取的文字颜色与背景色，修改颜色时使用
        /// </summary>
        public static string SelectedForeground { get; set; }

        public static string SelectedBackground { get; set; }

        private string fontName;
        private double fontSize;
        private bool isBold;
        private bool isItalic;
        private bool isUnderline;
        private bool isStrikeThrough;
        private string foregroundColor;
        private string backgroundColor;
        private string contentColor;
        private string borderColor;
        private int alignment;

        public string FontName { get => fontName; set => Set(ref fontName, value, nameof(FontName), AttributeChangeType.TextFontName); }

        public double FontSize { get => fontSize; set => Set(ref fontSize, value, nameof(FontSize), AttributeChangeType.TextFontSize); }

        public bool IsBold { get => isBold; set => Set(ref isBold, value, nameof(IsBold), AttributeChangeType.TextBold); }

        public bool IsItalic { get => isItalic; set => Set(ref isItalic, value, nameof(IsItalic), AttributeChangeType.TextItalic); }

        public bool IsUnderline { get => isUnderline; set => Set(ref isUnderline, value, nameof(IsUnderline), AttributeChangeType.TextUnderline); }

        public bool IsStrikeThrough { get => isStrikeThrough; set => Set(ref isStrikeThrough, value, nameof(IsStrikeThrough), AttributeChangeType.TextStrikeThrough); }

        public string ForegroundColor { get => foregroundColor; set => Set(ref foregroundColor, value, nameof(ForegroundColor), AttributeChangeType.TextForeground); }

        public string BackgroundColor { get => backgroundColor; set => Set(ref backgroundColor, value, nameof(BackgroundColor), AttributeChangeType.TextBackground); }

        /// <summary>
        /// 节点（或单元格）的填充色
        /// </summary>
        public string ContentColor { get => contentColor; set => Set(ref contentColor, value, nameof(ContentColor), AttributeChangeType.NODE_BACKGROUND_COLOR); }

        public string BorderColor { get => borderColor; set => Set(ref borderColor, value, nameof(BorderColor), AttributeChangeType.NODE_BORDER_COLOR); }

        /// <summary>
        /// System.Windows.TextAlignment 的整数值
        /// </summary>
        public int Alignment { get => alignment; set => Set(ref alignment, value, nameof(Alignment), AttributeChangeType.TextAligment); }

        private double rowHeight;
        private double columnWidth;

        /// <summary>
        /// 表格当前单元格的行高、列宽（单元格设置页编辑）
        /// </summary>
        public double RowHeight { get => rowHeight; set => Set(ref rowHeight, value, nameof(RowHeight)); }

        public double ColumnWidth { get => columnWidth; set => Set(ref columnWidth, value, nameof(ColumnWidth)); }

        /// <summary>
        /// 请求当前表格的列宽、行高适应内容
        /// </summary>
        public event System.Action FitColumnWidth;

        public event System.Action FitRowHeight;

        public void OnFitColumnWidth()
        {
            FitColumnWidth?.Invoke();
        }

        public void OnFitRowHeight()
        {
            FitRowHeight?.Invoke();
        }

        /// <summary>
        /// 交给过 CustomAttributeManager 的属性（设置页、弹窗编辑的就是它）：某项被改时把修改发给 AttributeChanged
        /// </summary>
        internal bool SendChanges { get; set; }

        private void Set<T>(ref T field, T value, string name, AttributeChangeType changeType = AttributeChangeType.AttributeChangeTypeUnknown)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                if (SendChanges && changeType != AttributeChangeType.AttributeChangeTypeUnknown)
                {
                    CustomAttributeManager.ShareInstance().AttributeChanged?.Invoke(this, changeType);
                }
            }
        }

        public CustomAttribute Clone()
        {
            CustomAttribute attribute = new CustomAttribute();
            attribute.UpdateData(this);
            return attribute;
        }

        /// <summary>
        /// 复制另一个属性的全部值（绑定在本对象上的界面随之更新）
        /// </summary>
        public void UpdateData(CustomAttribute attribute)
        {
            bool sendChanges = SendChanges;
            SendChanges = false;
            FontName = attribute.FontName;
            FontSize = attribute.FontSize;
            IsBold = attribute.IsBold;
            IsItalic = attribute.IsItalic;
            IsUnderline = attribute.IsUnderline;
            IsStrikeThrough = attribute.IsStrikeThrough;
            ForegroundColor = attribute.ForegroundColor;
            BackgroundColor = attribute.BackgroundColor;
            ContentColor = attribute.ContentColor;
            BorderColor = attribute.BorderColor;
            Alignment = attribute.Alignment;
            SendChanges = sendChanges;
        }

        /// <summary>
        /// 合并多个属性：各项全部相同时保留该值，否则为默认值
        /// </summary>
        public static CustomAttribute CombineAttributes(List<CustomAttribute> attributes)
        {
            CustomAttribute result = new CustomAttribute();
            if (attributes == null || attributes.Count == 0)
            {
                return result;
            }
            T Same<T>(System.Func<CustomAttribute, T> get)
            {
                T first = get(attributes[0]);
                return attributes.All(a => EqualityComparer<T>.Default.Equals(get(a), first)) ? first : default(T);
            }
            result.FontName = Same(a => a.FontName);
            result.FontSize = Same(a => a.FontSize);
            result.IsBold = Same(a => a.IsBold);
            result.IsItalic = Same(a => a.IsItalic);
            result.IsUnderline = Same(a => a.IsUnderline);
            result.IsStrikeThrough = Same(a => a.IsStrikeThrough);
            result.ForegroundColor = Same(a => a.ForegroundColor);
            result.BackgroundColor = Same(a => a.BackgroundColor);
            result.ContentColor = Same(a => a.ContentColor);
            result.BorderColor = Same(a => a.BorderColor);
            result.Alignment = Same(a => a.Alignment);
            return result;
        }
    }

    /// <summary>
    /// 当前文字属性的中转：属性弹窗、设置页读写 CustomAttribute，Send* 把修改交给当前编辑者（AttributeChanged）
    /// </summary>
    public class CustomAttributeManager
    {
        private static readonly CustomAttributeManager shareInstance = new CustomAttributeManager();

        /// <summary>
        /// 字号按钮每次增减的大小与字号范围
        /// </summary>
        private const double FontSizeStep = 2;
        private const double MinFontSize = 8;
        private const double MaxFontSize = 96;

        public static CustomAttributeManager ShareInstance()
        {
            return shareInstance;
        }

        private CustomAttribute customAttribute = new CustomAttribute();

        /// <summary>
        /// 当前属性；设置时通知设置页刷新（DataSourceChanged）
        /// </summary>
        public CustomAttribute CustomAttribute
        {
            get
            {
                return customAttribute;
            }
            set
            {
                customAttribute = value ?? new CustomAttribute();
                customAttribute.SendChanges = true;
                DataSourceChanged?.Invoke(customAttribute, AttributeChangeType.AttributeChangeTypeUnknown);
            }
        }

        /// <summary>
        /// 接收属性修改的一方（只保留最近一个）
        /// </summary>
        public CustomAttribute.AttributeChangedEventHandler AttributeChanged { get; set; }

        public event CustomAttribute.AttributeChangedEventHandler DataSourceChanged;

        public void SendLargerFontSize()
        {
            Send(() => CustomAttribute.FontSize = System.Math.Min(System.Math.Max(CustomAttribute.FontSize, MinFontSize) + FontSizeStep, MaxFontSize), AttributeChangeType.TextFontSize);
        }

        public void SendSmallerFontSize()
        {
            Send(() => CustomAttribute.FontSize = System.Math.Max(CustomAttribute.FontSize - FontSizeStep, MinFontSize), AttributeChangeType.TextFontSize);
        }

        public void SendForegroundColor()
        {
            Send(() => CustomAttribute.ForegroundColor = CustomAttribute.SelectedForeground, AttributeChangeType.TextForeground);
        }

        public void SendBackgroundColor()
        {
            Send(() => CustomAttribute.BackgroundColor = CustomAttribute.SelectedBackground, AttributeChangeType.TextBackground);
        }

        /// <summary>
        /// 改值（不经属性自己的发送），再发送一次，值未变时也发送
        /// </summary>
        private void Send(System.Action change, AttributeChangeType changeType)
        {
            CustomAttribute attribute = CustomAttribute;
            attribute.SendChanges = false;
            change();
            attribute.SendChanges = true;
            AttributeChanged?.Invoke(attribute, changeType);
        }
    }
}
