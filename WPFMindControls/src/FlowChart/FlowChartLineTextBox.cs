/*
 * Shows and edits the text of a flow-chart line as a DrawingVisual that wraps a VisualTextEditor.
 * The constructor creates the editor, hooks its events and loads the line model's text, text
 * attributes, colors and drag offset. StartEdting lifts the visual out of the map's LineTextLayer
 * onto the map's top layer. EndEditing puts it back, reads the edited text, writes it and its
 * attributes into the model through the node's undo-aware setter, and drops the line text when it
 * is empty. Dragging runs DragStart, then DragMove repeatedly, then DragEnd, with CustomOffset
 * accumulating the pointer delta and DragEnd persisting it. Render draws the background and the
 * selection or hover frame into SelectionVisual, then lets the editor draw itself within Size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using WPFMindControls.Map;
using FormulaTextEditor.Visuals;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using WPFMindControls.Node;
using Business.BusinessModel.Model;
using FormulaTextEditor.Data;
using Business.BusinessModel;
using Infrastucture;
using FormulaCommons;

namespace WPFMindControls.FlowChart
{
    /// <summary>
    /// 流程图线条的文本框
    /// </summary>
    public class FlowChartLineTextBox : DrawingVisual
    {
        /// <summary>
        /// 所依附的线条
        /// </summary>
        public FlowChartLine AttachedLine;
        /// <summary>
        /// 拖拽起始点
        /// </summary>
        public Point DraggingStartPoint;
        /// <summary>
        /// 拖拽开始时的偏移
        /// </summary>
        public Point CustomStartOffset;
        /// <summary>
        /// 编辑器
        /// </summary>
        public VisualTextEditor TextEditor { get; set; }
        /// <summary>
        /// 位置
        /// </summary>
        public Point Location
        {
            get
            {
                return this.TextEditor.Location;
            }
            set
            {
                // Coordinates are cut to whole numbers with GetIntPoint before they reach the
                // editor.
                var pt = GetIntPoint(value);
                this.TextEditor.Location = pt;
            }
        }
        /// <summary>
        /// 大小
        /// </summary>
        public Size Size { get; set; }
        /// <summary>
        /// 区域
        /// </summary>
        public Rect Rect
        {
            get
            {
                // Size comes from UpdateSize and is never smaller than MinSize after it runs.
                return new Rect(Location, Size);
            }
        }
        /// <summary>
        /// 以为是方向的线段的拖拽产生的偏移
        /// </summary>
        public Point CustomOffset { get; set; }
        /// <summary>
        /// 是否在编辑中
        /// </summary>
        public bool OnEditing { get; set; }
        /// <summary>
        /// 是否被选中
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// 是否有鼠标悬停在此
        /// </summary>
        public bool IsHovered { get; private set; }

        public double FontSize
        {
            get => TextEditor.FontSize;
            set
            {
                // Zero or negative sizes are ignored and the current size is kept.
                if (value > 0)
                {
                    TextEditor.FontSize = value;
                }
            }
        }

        /// <summary>
        /// 文本
        /// </summary>
        public string Text = "";
        /// <summary>
        /// 最小
        /// </summary>
        public Size MinSize = new Size(15, 20);
        /// <summary>
        /// 选择颜色
        /// </summary>
        public Brush SelectionColor = Brushes.Blue;

        public Brush Background = Brushes.Transparent;
        //获取当前激活边框颜色
        public Brush m_activedBorderColor = Brushes.Transparent;

        /// <summary>
        /// 选择视觉
        /// </summary>
        EditorInnerVisual SelectionVisual;
        /// <summary>
        /// 划分
        /// </summary>
        protected static double _hoverGap = 2;

        GlyphRunTextDrawer _TextDrawer;

        /// <summary>
        /// 构造函数
        /// </summary>
        internal FlowChartLineTextBox(FlowChartLine line, GlyphRunTextDrawer textDrawer, bool shouldShowCaret)
        {
            // SelectionVisual is added to Children before AddEditor adds the editor, so the editor
            // draws above the frame. Events are hooked before loadContent so later content changes
            // trigger resizing. loadContent calls AttachedLine.GetModel, so line cannot be null
            // here despite the null-conditional check.
            TextEditor = new VisualTextEditor();
            AttachedLine = line;
            // The keyboard container is set only when the line's map is a MindMap.
            if (AttachedLine?.Map is MindMap map)
            {
                TextEditor.Container = (FormulaTextEditor.Controls.IKeyboardOwner)map;
            }
            TextEditor.ShouldShowCaret = shouldShowCaret;
            SelectionVisual = new EditorInnerVisual();
            this.Children.Add(SelectionVisual);

            AddEditor();
            loadContent();
        }

        /// <summary>
        /// 获取整数点
        /// </summary>
        public Point GetIntPoint(Point point)
        {
            // The cast truncates toward zero: (10.7, -3.2) becomes (10, -3).
            Point pt = new Point((int)point.X, (int)point.Y);

            return pt;
        }

        void TextEditor_EndEditing()
        {
            EndEditing();
        }

        void TextEditor_CaretPositionChanged()
        {
            if (AttachedLine != null)
            {
                // Each caret move forwards the editor's composition rectangle to the map.
                AttachedLine.Map?.SetCompositionRect(TextEditor.GetCompositionRect());
            }
        }

        void TextEditor_OnContentSelected(VisualTextEditor editor, Point caretLocation, Range selectedRange)
        {
            // A non-empty selection opens the attribute popup 25 units above the caret. Its
            // callback applies the chosen change to the editor and republishes the selection's
            // attributes as the shared CustomAttribute.
            if (selectedRange.Length > 0)//当editor 选中了文字之后显示弹窗并且根据选择来显示设定
            {
                CustomAttribute customAttribute = editor.GetCustomAttributeInSelectedRange(false);
                //设置弹窗位置
                caretLocation.Offset(0, -25);
                AttachedLine.Map.ShowCustomAttributePop(caretLocation, customAttribute, (attribute, changeType) =>
                {
                    //更新editor的属性
                    editor.updateEditorWithCustomAttribute(attribute, changeType, false);
                    customAttribute = editor.GetCustomAttributeInSelectedRange(false);
                    CustomAttributeManager.ShareInstance().CustomAttribute = customAttribute;
                });
            }
            else
            {
                WPFMindControls.Other.Customize.CustomizePopup.Close();
            }
        }

        private void loadContent()
        {
            // The drawer must exist before LoadTextEditor passes it to the editor, and loading it
            // also sets FontSize to 12.
            _TextDrawer = LoadDefaultTextDrawer();

            FlowChartLineModel lineModel = AttachedLine.GetModel();
            // Colors are applied without rendering because Size is not known yet. The UpdateSize
            // at the end of LoadTextEditor does the render.
            UpdateTextBackandSkin(false);
            LoadTextEditor(lineModel);
        }

        private void LoadTextEditor(FlowChartLineModel lineModel)
        {
            // The editor is cleared and reloaded from the model, and the model's attribute lists
            // are converted into editor lists. CustomOffset is taken from the model's textOffset.
            Text = lineModel.lineText;
            TextEditor.ClearAllContent();
            TextEditor.LoadContent(Text, null, null, _TextDrawer, null);
            TextEditor.FormulaProgressEnable = false;
            TextEditor.AllowInsertTableData = false;
            TextEditor.TextAttributeInfos = GetTextAttributeInfos(lineModel.TextAttributes);
            TextEditor.FgColorInfos = GetfgColorInfos(lineModel.FgColors);
            TextEditor.BgColorInfos = GetbgColorInfos(lineModel.BgColors);
            CustomOffset = lineModel.textOffset;
            TextEditor.Margin = new Point(1, 1);

            TextEditor.DisplayContent(500);

            UpdateSize();
        }

        /// <summary>
        /// 更新Text的背景等
        /// </summary>
        public void UpdateTextBackandSkin(bool needRefresh = true)
        {
            // Colors change only when the attached node's map is a MindMap; otherwise nothing
            // happens.
            if (AttachedLine?.AttachedNode?.Map is MindMap map)
            {
                TextEditor.Background = new SolidColorBrush(map.GetMapBack());
                TextEditor.Foreground = new SolidColorBrush(map.Skin.normalNodeTextColor);
                TextEditor.SetCaretByBackground(map.Skin.normalNodeBackColor);
                if (needRefresh)
                    this.Render();
            }
        }

        public List<TextAttributeInfo> GetTextAttributeInfos(List<TextAttributeModel> textAttributeModels)
        {
            List<TextAttributeInfo> textAttributeInfos = new List<TextAttributeInfo>();
            // A null or empty input yields an empty list, never null.
            if (textAttributeModels != null && textAttributeModels.Any())
            {
                foreach (TextAttributeModel item in textAttributeModels)
                {
                    TextAttributeInfo info = FormulaCommons.Convertor.ConvertTextAttributeModelToTextAttributeInfo(item);

                    textAttributeInfos.Add(info);
                }
            }

            return textAttributeInfos;
        }

        public List<BgColorInfo> GetbgColorInfos(List<BgColorModel> bgColorModels)
        {
            List<BgColorInfo> bgColorInfos = new List<BgColorInfo>();
            if (bgColorModels != null && bgColorModels.Count > 0)
            {
                foreach (BgColorModel item in bgColorModels)
                {
                    // Null entries are skipped.
                    if (item != null)
                    {
                        var info = FormulaCommons.Convertor.ConvertBgColorModelToBgColorInfo(item);
                        bgColorInfos.Add(info);
                    }
                }
            }

            return bgColorInfos;
        }

        public List<FgColorInfo> GetfgColorInfos(List<FgColorModel> fgColorModels)
        {
            List<FgColorInfo> fgColorInfos = new List<FgColorInfo>();
            if (fgColorModels != null && fgColorModels.Count > 0)
            {
                foreach (FgColorModel item in fgColorModels)
                {
                    if (item != null)
                    {
                        var info = FormulaCommons.Convertor.ConvertFgColorModelToFgColorInfo(item);
                        fgColorInfos.Add(info);
                    }
                }
            }

            return fgColorInfos;
        }

        public GlyphRunTextDrawer LoadDefaultTextDrawer()
        {
            string Font = FontUtil.DefaultFontFamily.Source;
            double gap = FontUtil.DefaultLineGap;

            //暂时不考虑该文本框的字体大小
            this.FontSize = 12;
            return GlyphRunTextDrawer.Create(Font, 0, gap);
        }

        /// <summary>
        /// 根据内容（如文字的多少）更新文本框大小
        /// </summary>
        public void UpdateSize()
        {
            // Each dimension is the larger of the editor's size and MinSize. Example: an editor of
            // 8×14 gives 15×20.
            var editorSize = this.TextEditor.Size;
            var width = Math.Max(editorSize.Width, this.MinSize.Width);
            var height = Math.Max(editorSize.Height, this.MinSize.Height);

            Size = new Size(width, height);
            this.Render();
        }

        void AddEditor()
        {
            // ContentChanged resizes the box, EndEditing finishes an edit, and selection shows the
            // popup. CaretDontChangedWhileMove goes to an empty handler.
            TextEditor.ContentChanged += new VisualTextEditor.DeleWork(Editor_ContentChanged);
            TextEditor.EndEditing += new VisualTextEditor.NoArgsDeleWork(TextEditor_EndEditing);
            TextEditor.OnContentSelected += new VisualTextEditor.ContentSelected(TextEditor_OnContentSelected);
            TextEditor.CaretPositionChanged += new VisualTextEditor.DeleWork(TextEditor_CaretPositionChanged);
            TextEditor.CaretDontChangedWhileMove += new VisualTextEditor.DirectionDeleWork(Editor_CaretDontChangedWhileMove);
            TextEditor.BorderRadius = 0;

            this.Children.Add(TextEditor);
        }

        public void StartEdting()
        {
            // Editing flags are set first, then the line text is initialized, and the box is
            // raised above other visuals. All text is then selected so typing replaces it.
            OnEditing = true;
            TextEditor.IsEdting = true;
            AttachedLine.InitLineText();
            MoveTextToFront();
            TextEditor.SelectAll(true);
            this.Render();
        }

        public void EndEditing()
        {
            OnEditing = false;
            TextEditor.IsEdting = false;
            // The box goes back to its layer before the content is read and saved. SaveText runs
            // before the empty check, so an emptied text is written to the model before
            // RemoveLineText.
            SendTextToBack();
            ReadTextEditorContent();
            SaveText();
            WPFMindControls.Other.Customize.CustomizePopup.Close();
            if (string.IsNullOrEmpty(Text))
            {
                AttachedLine.RemoveLineText();
            }

            this.Render();
        }

        public void SaveText()
        {
            // The model gets the current Text and rebuilt attribute lists, then goes to the owning
            // node's SetFlowLineDataWithUndo.
            var lineData = this.AttachedLine.GetModel();
            lineData.lineText = this.Text;
            TransformEditorToLineData(lineData);
            AttachedLine.AttachedNode.SetFlowLineDataWithUndo(lineData, true, true, false);
        }

        void MoveTextToFront()
        {
            //移除自己所在的控制层，不然拖动移动会有残影
            DrawingVisual layer = AttachedLine.Map.LineTextLayer;
            // Removal from LineTextLayer comes first, so the visual is never in both places when
            // the map adds it.
            if (layer.Children.Contains(this))
            {
                layer.Children.Remove(this);
            }

            this.AttachedLine.Map.AddVisual(this, false);
        }

        void SendTextToBack()
        {
            // Reverses MoveTextToFront; the Contains check stops the visual being added twice.
            this.AttachedLine.Map.RemoveVisual(this);

            DrawingVisual layer = AttachedLine.Map.LineTextLayer;
            if (!layer.Children.Contains(this))
            {
                layer.Children.Add(this);
            }
        }

        public bool DragStart(Point pt)
        {
            // A drag starts only inside Rect, and it records the offset to add pointer movement
            // to. DraggingStartPoint is not set here, so it must already hold the press point
            // before DragMove.
            if (this.Rect.Contains(pt))
            {
                CustomStartOffset = this.CustomOffset;
                return true;
            }
            return false;
        }

        public void DragMove(Point point)
        {
            // Example: press at (100,100) with CustomStartOffset (5,0) and pointer at (112.6,98).
            // The delta is (12.6,-2), the sum is (17.6,-2), and CustomOffset becomes (17,-2)
            // before the line repositions the text.
            var vect = point - DraggingStartPoint;
            var newOffset = this.CustomStartOffset + vect;
            CustomOffset = GetIntPoint(newOffset);

            AttachedLine.RefreshTextLocation();
        }

        public void DragEnd(Point pt)
        {
            MindBaseNode ownerNode = AttachedLine.AttachedNode;
            FlowChartLineModel lineData = AttachedLine.GetModel();
            // Only the final offset is written to the model, so the whole drag is a single undo
            // step.
            lineData.textOffset = CustomOffset;

            ownerNode.SetFlowLineDataWithUndo(lineData, true, true, false);
        }

        public void Hover()
        {
            IsHovered = true;
            this.AttachedLine.Map.Cursor = Cursors.SizeAll;
            this.Render();
        }

        public void UnHover()
        {
            IsHovered = false;
            this.AttachedLine.Map.Cursor = Cursors.SizeAll; //先改成鼠标一致
            this.Render();
        }

        public void Select()
        {
            IsSelected = true;
            this.SetCustomAttribute();
            this.Render();
        }

        public void SetCustomAttribute()
        {
            // Passing true reads the attributes for the whole content, not just a selection, and
            // shares them as CustomAttribute.
            var tmp = this.TextEditor.GetCustomAttributeInSelectedRange(true);
            CustomAttributeManager.ShareInstance().CustomAttribute = tmp;
        }

        public void UnSelect()
        {
            IsSelected = false;
            this.Render();
        }

        internal void Render()
        {
            // The background and frame are drawn first, then the editor is rendered with the
            // current Size.
            RenderWithoutEditor();
            TextEditor.Render(Size);
        }
        /// <summary>
        /// 刷新线条文本
        /// </summary>
        public void RefreshLineText(FlowChartLineModel newLineData)
        {
            // External model updates are ignored while editing, so typed text is not overwritten.
            if (OnEditing)
            {
                return;
            }
            LoadTextEditor(newLineData);
            if (string.IsNullOrEmpty(Text))
            {
                AttachedLine.RemoveLineText();
            }
        }
        public void RenderInContext(DrawingContext dc)
        {
            var editor = TextEditor;
            //如果没有内容就无需绘制
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }

            if (editor.Background != null)
                dc.DrawRoundedRectangle(editor.Background, null, new Rect(Location, Size), 0, 0);

            editor.RenderInContext(dc, Size, false);
        }

        public void RenderWithoutEditor()
        {
            using (DrawingContext dc = this.RenderOpen())
            {
                this.RenderWithoutEditor(dc);
            }
        }

        public void RenderWithoutEditor(DrawingContext dc)
        {
            var size = Size;
            // While editing, the height grows to the editor's height; width stays Size.Width.
            if (OnEditing)
            {
                //编辑时应该绘制包围住editor的大小，不然可能不能全黑包围住文字
                size = new Size(Size.Width, Math.Max(TextEditor.Size.Height, Size.Height));
            }

            var rect = new Rect(Location, size);

            if (OnEditing)
            {
                dc.DrawRectangle(Background, new Pen(m_activedBorderColor, 2), rect);
            }
            else
            {
                dc.DrawRectangle(Background, null, rect);
            }

            // A selected box uses a gap of 1 and a hover box a gap of 2, each with its own tint.
            // The rectangle is inflated by the gap and stroked with a pen that wide. Example:
            // hovering a 15×20 box gives a 19×24 frame with a 2-wide pen.
            if (IsSelected || IsHovered)
            {
                Pen selectPen;
                var gap = _hoverGap;
                Brush selectionBrush = null;
                if (IsSelected)
                {
                    gap = _hoverGap - 1;
                    selectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(130, 100, 130, 240));
                }
                else
                {
                    selectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(130, 68, 192, 255));
                }
                rect.Inflate(gap, gap);

                if (selectionBrush.CanFreeze)
                {
                    selectionBrush.Freeze();
                }
                selectPen = new Pen(selectionBrush, gap);

                if (IsSelected)
                {
                    using (var dc2 = SelectionVisual.RenderOpen())
                    {
                        dc2.DrawRectangle(null, selectPen, rect);
                    }
                }
                else
                {
                    using (var dc2 = SelectionVisual.RenderOpen())
                    {
                        dc2.DrawRectangle(null, selectPen, rect);
                    }
                }
            }
            else
            {
                // Opening and closing an empty context clears any earlier frame from
                // SelectionVisual.
                using (SelectionVisual.RenderOpen()) { }
            }
        }

        #region 编辑器与节点数据的装换
        void ReadTextEditorContent(bool exitEditor = true)
        {
            // Only the plain text is kept; the formula and table lists returned with it are
            // discarded.
            this.TextEditor.GetFormulaText(out List<FormulaInfo> formulaInfos, out List<TableInfo> tableInfos, out string realText, exitEditor);
            Text = realText;
        }

        void TransformEditorToLineData(FlowChartLineModel lineData)
        {
            if (lineData == null)
            {
                return;
            }
            // Each list is cleared and rebuilt from the editor. Each loop has its own try, so a
            // failed conversion is logged and cuts that list short, keeping the entries added
            // before it.
            lineData.TextAttributes.Clear();
            if (this.TextEditor.TextAttributeInfos != null)
            {
                try
                {
                    foreach (TextAttributeInfo item in this.TextEditor.TextAttributeInfos)
                    {
                        if (item != null)
                        {
                            TextAttributeModel model = FormulaCommons.Convertor.ConvertTextAttributeInfoToTextAttributeModel(item);
                            lineData.TextAttributes.Add(model);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Infrastucture.Logger.LogException("保存线条文本框字体相关数据时出错！", ex);
                }
            }

            //存储字体属性
            lineData.FgColors.Clear();
            if (this.TextEditor.FgColorInfos != null)
            {
                try
                {
                    foreach (FgColorInfo item in this.TextEditor.FgColorInfos)
                    {
                        if (item != null)
                        {
                            FgColorModel model = FormulaCommons.Convertor.ConvertFgColorInfoToFgColorModel(item);
                            lineData.FgColors.Add(model);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("保存线条文本框字体相关数据时出错！", ex);
                }
            }

            lineData.BgColors.Clear();
            if (this.TextEditor.BgColorInfos != null)
            {
                try
                {
                    foreach (BgColorInfo item in this.TextEditor.BgColorInfos)
                    {
                        if (item != null)
                        {
                            BgColorModel model = FormulaCommons.Convertor.ConvertBgColorInfoToBgColorModel(item);
                            lineData.BgColors.Add(model);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("保存线条文本框字体相关数据时出错！", ex);
                }
            }
        }
        #endregion

        public Rect GetEventArea()
        {
            // Returns the same rectangle as Rect.
            var rect = new Rect(this.Location, Size);
            return rect;
        }

        void Editor_CaretDontChangedWhileMove(Direction moveDirection)
        {
        }

        void Editor_CaretPositionChanged()
        {
        }

        void Editor_ContentChanged()
        {
            // Every content change recomputes Size and rerenders.
            UpdateSize();
        }
    }
}
