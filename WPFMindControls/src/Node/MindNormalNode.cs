/*
 * Draws one editable text node of a mind map or flow chart and keeps its VisualTextEditor in step
 * with the node's stored NodeModel. loadContent turns the model's formulas, tables, links, text
 * attributes, colours and mark lines into editor data, picks the font, size, alignment and a
 * cached glyph drawer, and then sizes the node; SaveData and ReadTextEditorContent write editor
 * state back into the model. Each style setter (colour, font, size, border, alignment, rank mark)
 * follows the same steps: snapshot the model into the modify-check pool, change the model and
 * visuals, relayout through configContentText, and save inside a data transaction. The WithUndo
 * wrappers register do/undo pairs on the map's undo manager. Editor events are forwarded to the
 * owning Map, resizing runs as StartResize, OnResize, EndResize over shared fields, and
 * Render/RenderEditor draw the border shape, highlight ring, shadow, editor and marks.
 */
using Business.BusinessModel;
using Business.BusinessModel.Repository;
using Business.Enum;
using Business.FileModifyCheck;
using DAL;
using FormulaCommons;
using FormulaTextEditor.Controls;
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using FormulaTextEditor.Render;
using FormulaTextEditor.Visuals;
using Infrastucture;
using Infrastucture.EventNames;
using MindMath.Controls;
using MindMath.Data;
using MindNetCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WPFMindControls.Drawer;
using NodeModel = Business.BusinessModel.NodeModel;
using Range = FormulaCommons.Range;
using WPFMindControls.Map;
using WPFMindControls.Other.Customize;
using WPFMindControls.Visualize;
using Business.Model;
using Newtonsoft.Json;

namespace WPFMindControls.Node
{
    /// <summary>
    /// Two objects hold the node's content: NodeModel is what gets saved, and TextEditor is what
    /// the user edits and sees. Several properties below write through to NodeModel in their
    /// setters, so assigning them has persistence side effects; the backing fields (_text,
    /// _formulaInfos, _tableInfos, _textAlignment) are set directly where only the visual state
    /// should change.
    /// </summary>
    public class MindNormalNode : MindBaseNode
    {
        private SolidColorBrush _backColor = null;
        /// <summary>
        /// Background fill of the node shape. The setter also gives the editor this colour so it
        /// can pick a caret that contrasts with it. During construction the setter runs before
        /// TextEditor exists, which is why the constructor repeats that call once the editor is
        /// created.
        /// </summary>
        public SolidColorBrush BackColor
        {
            get
            {
                return _backColor;
            }
            set
            {
                _backColor = value;
                if (TextEditor != null)
                {
                    TextEditor.SetCaretByBackground(value.Color);
                }
            }
        }
        private SolidColorBrush _borderColor = null;
        public SolidColorBrush BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                _borderColor = value;
            }
        }
        private SolidColorBrush _textColor;
        /// <summary>
        /// Base text colour. The setter forwards it as the editor's Foreground, so changing it
        /// recolours any text without its own foreground colour at once.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get
            {
                return _textColor;
            }
            set
            {
                _textColor = value;
                if (TextEditor != null)
                {
                    TextEditor.Foreground = value;
                }
            }
        }
        private double _fontSize;
        private string _text;
        private List<FormulaInfo> _formulaInfos;
        private TextAlignment _textAlignment;
        /// <summary>
        /// Resize session state: StartResize captures the side being dragged, the start point, the
        /// width without margins and the node location; OnResize reads them on every move;
        /// currentWidth carries the last applied width on to EndResize, which persists it.
        /// </summary>
        private bool rightResizing;
        private System.Windows.Point startResizingPoint;
        private double _x;
        private double _y;
        private double _width;
        private double currentWidth;
        private List<VisualIcon> _markIcons = new List<VisualIcon>();
        /// <summary>
        /// Half-extents of the 40x40 rectangle GetCaretVisibleRect builds around the caret, used by
        /// the map to keep the caret on screen.
        /// </summary>
        public double VerticalGap { get; } = 20;
        public double HorizonGap { get; } = 20;
        private List<TableInfo> _tableInfos = new List<TableInfo>();
		/// <summary>
		/// Reading goes straight to NodeModel.NodeString, while writing updates both _text and the
		/// model. The getter can therefore differ from _text after loadContent, which stores a
		/// line-break-normalised copy only in _text.
		/// </summary>
		public string Text { get => NodeModel.NodeString; set
            {
                _text = value;
                NodeModel.NodeString = _text;
            }
        }
		/// <summary>
		/// Upper bound in pixels on the node's content width, enforced both by OnResize and by
		/// GetMinNodeWidth.
		/// </summary>
		private int _MaxNodeWidth { get; } = 1000;
        public double BorderWidth { get; set; }
        /// <summary>
        /// The setter rebuilds NodeModel.FormulaModels from scratch, one FormulaModel per info
        /// holding its LaTeX and its index in the text. A null or empty list still replaces the
        /// model's collection with an empty one. Conversion errors are published as a tracked
        /// message instead of being thrown.
        /// </summary>
        public List<FormulaInfo> FormulaInfos { get => _formulaInfos; set
            {
                _formulaInfos = value;
                ObservableCollection<FormulaModel> formulaModels = new ObservableCollection<FormulaModel>();
                try
                {
                    if (_formulaInfos != null && _formulaInfos.Count > 0)
                    {
                        foreach (var itFormula in _formulaInfos)
                        {
                            FormulaModel FormulaModel = new FormulaModel();
                            FormulaModel.formulaLatex = itFormula.Latex;
                            FormulaModel.formulaLocation = itFormula.Index;

                            formulaModels.Add(FormulaModel);
                        }
                    }
                    NodeModel.FormulaModels = formulaModels;
                }
                catch (Exception ex)
                {
                    TrackedMessage message = new TrackedMessage("公式数据设置失败！", MessageType.Exception,ex);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                }
                
            }
        }
        /// <summary>
        /// The setter hands the model a new list holding the same TableInfo objects, so adding or
        /// removing entries in the node's list later does not change the model's list. Null or
        /// empty input leaves the model with an empty list.
        /// </summary>
        public List<TableInfo> TableInfos { get => _tableInfos; set
            {
                _tableInfos = value;
                try
                {
                    List<TableInfo> tableInfoList = new List<TableInfo>();
                    if (_tableInfos?.Count > 0)
                    {
                        tableInfoList = new List<TableInfo>(_tableInfos);
                    }
                    NodeModel.TableInfos = tableInfoList;
                }
                catch (Exception ex)
                {
                    Logger.LogException("设置表格数据错误！", ex);
                }
            }
        }
		public List<VisualIcon> MarkIcons
		{
			get
			{
				return _markIcons;
			}
			set
			{
				_markIcons = value;
			}
		}
		public VisualTextEditor TextEditor { get; set; } = null;
		public Typeface Font { get; set; } = null;
		/// <summary>
		/// Keeps the editor's default font size in step. Per-run sizes stored in the editor's text
		/// attributes are updated separately by SetEditorFontSize.
		/// </summary>
		public double FontSize { get => _fontSize; set
            {
                _fontSize = value;
                if (TextEditor != null)
                {
                    TextEditor.FontSize = value;
                }
            }
        }
        /// <summary>
        /// Setting this only stores the value; SetAlignment is the path that also updates the
        /// model, the editor and the layout.
        /// </summary>
        public TextAlignment TextAlignment { get => _textAlignment; set
            {
                _textAlignment = value;
            }
        }
        public int PerferWidth { get; set; }
        /// <summary>
        /// Thin strips at the content's left and right edges in node-local coordinates, recomputed
        /// by ConfigTrackArea after every size change so hit-testing for edge resizing follows the
        /// node.
        /// </summary>
        public Rect LeftEdgeArea { get; private set; }
        public Rect RightEdgeArea { get; private set; }

        /// <summary>
        /// shouldLoad lets a caller build the node without loading content at once; loadContent
        /// must then be called before the node has a usable size, because sizing happens at its
        /// end.
        /// </summary>
        public MindNormalNode(NodeModel nodeModel, Data.SkinInfo skin, bool shouldLoad = true, bool initWithTable = false)
            : base(nodeModel, skin)
        {
            // Colours are resolved from the model and skin before the editor exists, so the colour
            // setters skip their editor updates here.
            configColorInfo();

            TextEditor = new VisualTextEditor();
            TextEditor.AssociateNodeType = nodeModel.NodeType;
            // Repeats the caret-contrast step that the BackColor setter could not do while
            // TextEditor was still null.
            TextEditor.SetCaretByBackground(BackColor.Color);
            TextEditor.ContentChanged += TextEditor_ContentChanged;
            TextEditor.CaretPositionChanged += TextEditor_CaretPositionChanged;
            TextEditor.OnContentSelected += TextEditor_OnContentSelected;
            TextEditor.FormulaEditingStateChanged += TextEditor_FormulaEditingStateChanged;
            TextEditor.FormulaModeChanged += TextEditor_FormulaModeChanged;
            TextEditor.OnAssociate += TextEditor_OnAssociate;
            TextEditor.AssociateFormProgressEvent += TextEditor_AssociateFormProgressEvent;
            TextEditor.EndEditing += TextEditor_EndEditing;
            TextEditor.SaveDataEvent += TextEditor_SaveDataEvent;
            TextEditor.ShowErrorMessage += TextEditor_ShowErrorMessage;
            // The editor is added as a child visual so it is drawn as part of this node.
            Children.Add(TextEditor);
            BorderWidth = 0.5 ;

            // Inner padding of 4 on each side; resize and minimum-width calculations add margin.X
            // * 2, so 8 pixels, to the text width.
            margin = new System.Windows.Point(4, 4);

            if (shouldLoad)
            {
                loadContent();
            }
        }

        /// <summary>
        /// Saves the current editor content without leaving edit mode
        /// (ReadTextEditorContent(false)). The pre-change snapshot has to be recorded before the
        /// editor content is read into the model, otherwise it would already hold the new text.
        /// </summary>
        private void TextEditor_SaveDataEvent()
        {
           
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel,new List<NodeModel> { preNodeModel });

            ReadTextEditorContent(false);
            // Model save and the SQLite file-modify check run together in one data transaction, so
            // the check sees the state just written.
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                SaveData();
                if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                {
                    FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
                }
            });
        }


        public CustomAttribute GetCustomAttribute(bool ignoreSelectRange = false)
        {
            return TextEditor.GetCustomAttributeInSelectedRange(ignoreSelectRange);
        }

        /// <summary>
        /// A non-empty selection opens the map's attribute popup at the caret, and an empty one
        /// closes it. The popup callback applies the chosen change to the selection, then reads the
        /// combined attribute of the selection again and stores it in the shared
        /// CustomAttributeManager so other UI sees the result after the change.
        /// </summary>
        private void TextEditor_OnContentSelected(VisualTextEditor editor, System.Windows.Point caretLocation, Range selectedRange)
        {
            if (selectedRange.Length > 0)
            {
                var customAttribute = editor.GetCustomAttributeInSelectedRange(false);
                Map.ShowCustomAttributePop(caretLocation, customAttribute, (CustomAttribute attribute, AttributeChangeType changeType) =>
                {
                    editor.updateEditorWithCustomAttribute(attribute, changeType, false);
                    customAttribute = editor.GetCustomAttributeInSelectedRange(false);
                    CustomAttributeManager.ShareInstance().CustomAttribute = customAttribute;
                });
            }
            else
            {
                CustomizePopup.Close();
            }
        }

        /// <summary>
        /// Announces through the event aggregator that formula mode was toggled, always with the
        /// payload true.
        /// </summary>
        private void TextEditor_FormulaModeChanged()
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<FormulaModeChangeEvent>().Publish(true);
        }

        private void TextEditor_ShowErrorMessage(string text)
        {
            if (this.Map != null)
            {
                this.Map.ShowWarning("操作失败", text);
            }
        }

        /// <summary>
        /// Moves the input-method composition window to follow the caret.
        /// </summary>
        private void TextEditor_CaretPositionChanged()
        {
            this.Map?.SetCompositionRect(TextEditor.GetCompositionRect());
        }

        /// <summary>
        /// Both the node edit and any line-text edit on the map are ended when the editor asks to
        /// stop editing.
        /// </summary>
        private void TextEditor_EndEditing()
        {
            this.Map.EndEditNode(true);
            this.Map.EndEditLineText(true);
        }

        /// <summary>
        /// Lets the map's association form handle a key first; without a map the key is reported as
        /// not handled.
        /// </summary>
        private bool TextEditor_AssociateFormProgressEvent(KeyEventArgs e)
        {
            if (this.Map == null)
            {
                return false;
            }
            else
            {
                return this.Map.SendHotKeyToAssociateForm(e);
            }
        }

        private bool TextEditor_IsAssociateFormulaActived()
        {
            return false;
        }

        /// <summary>
        /// Asks the map to turn association text into a formula; with no map there is nothing to
        /// insert, so null is returned.
        /// </summary>
        private LatexInfo TextEditor_OnAssociate(AssociateTextInfo text)
        {
            if (this.Map != null)
            {
                return this.Map.ProgressAssociateText(this, text);
            }
            return null;
        }

        /// <summary>
        /// Shows or hides the map's formula keyboard as formula editing starts or stops.
        /// </summary>
        private void TextEditor_FormulaEditingStateChanged(bool boolean)
        {
            if (this.Map != null)
            {
                if (boolean)
                {
                    this.Map.OpenFormulaKeyboard();
                }
                else
                {
                    this.Map.CloseFormulaKeyboard();
                }
            }
        }

        /// <summary>
        /// Runs on every edit. The node is resized from the editor's new size first, so the map and
        /// the composition rectangle work with the new geometry.
        /// </summary>
        private void TextEditor_ContentChanged()
        {
            CalculateNodeSizeByEditorSize(TextEditor.Size);
            // If the map redraws the layout around the editing node itself, this node skips its
            // own render and scroll.
            var ifRenderByNode = this.Map.RenderWithEditingNode(this);
            this.Map?.SetCompositionRect(TextEditor.GetCompositionRect());
            if (!ifRenderByNode)
            {
                Render(true);
                // Scrolling is skipped while the left mouse button is held, so the view does not
                // jump while a mouse gesture is still in progress.
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    this.Map.ScrollNodeToVisibleRect(this, false);
                }
            }
        }

		/// <summary>
		/// Each content kind is converted inside its own try/catch, so one bad collection is logged
		/// and left empty while the others still load. The lists are gathered first and handed to
		/// the editor together in one LoadContent call, after fonts, alignment and drawer are
		/// resolved. The whole method is wrapped again so a failure publishes a message instead of
		/// throwing out of the constructor.
		/// </summary>
		public void loadContent()
		{
			try
			{
				double defaultFontSize = FontUtil.DefaultFontSize;
				NodeModel tNodeModel = NodeModel;
				List<FormulaInfo> tFormulaInfoList = new List<FormulaInfo>();
				try
				{
					if (tNodeModel.FormulaModels != null && tNodeModel.FormulaModels.Count > 0)
					{
						foreach (var itFormula in tNodeModel.FormulaModels)
						{
							// Outside \begin environments, each double backslash in the LaTeX is
							// replaced with a backslash followed by a space. The cleaned string is
							// written back into the FormulaModel as well, so the model changes on
							// load.
							string tLatexStr = itFormula.formulaLatex;
							if (!tLatexStr.Contains("\\begin"))
							{
								tLatexStr = tLatexStr.Replace("\\\\", "\\ ");
							}
							itFormula.formulaLatex = tLatexStr;

							FormulaInfo tFormulaInfo = new FormulaInfo(tLatexStr, itFormula.formulaLocation);

							tFormulaInfoList.Add(tFormulaInfo);
						}
					}
				}
				catch (Exception ex)
				{
					TrackedMessage message = new TrackedMessage("加载公式数据失败！", MessageType.Exception, ex);
					EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
				}
				List<TableInfo> tableInfoList = new List<TableInfo>();
				try
				{
					// The table list is copied into a fresh list, so the editor and the model do
					// not share the same List object.
					if (tNodeModel.TableInfos?.Count > 0)
					{
						tableInfoList.AddRange(tNodeModel.TableInfos);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("表格数据加载异常", ex);
				}
				List<LinkInfo> linkInfoList = new List<LinkInfo>();
				try
				{
					if (tNodeModel.LinkModels != null && tNodeModel.LinkModels.Count > 0)
					{
						foreach (var itLinkModel in tNodeModel.LinkModels)
						{
							LinkInfo linkInfo = Convertor.ConvertLinkModelToLinkInfo(itLinkModel);
							linkInfoList.Add(linkInfo);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("加载节点链接数据到节点编辑器时出错！", ex);
				}
				List<TextAttributeInfo> textAttributeInfoList = new List<TextAttributeInfo>();
				try
				{
					if (tNodeModel.TextAttributeModels != null && tNodeModel.TextAttributeModels.Count > 0)
					{
						foreach (var itTextAttributeModel in tNodeModel.TextAttributeModels)
						{
							TextAttributeInfo textAttributeInfo = Convertor.ConvertTextAttributeModelToTextAttributeInfo(itTextAttributeModel);
							textAttributeInfoList.Add(textAttributeInfo);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("加载自定义文本属性数据到节点编辑器时出错！", ex);
				}
				List<FgColorInfo> fgColorInfoList = new List<FgColorInfo>();
				try
				{
					// Null entries in the colour and mark-line collections are skipped rather than
					// passed to the converter.
					if (tNodeModel.FgColorModels != null && tNodeModel.FgColorModels.Count > 0)
					{
						foreach (var itFgColorModel in tNodeModel.FgColorModels)
						{
							if (itFgColorModel != null)
							{
								FgColorInfo fgColorInfo = Convertor.ConvertFgColorModelToFgColorInfo(itFgColorModel);
								fgColorInfoList.Add(fgColorInfo);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("加载节点文本自定义前景色数据到节点编辑器时出错！", ex);
				}
				List<BgColorInfo> bgColorInfoList = new List<BgColorInfo>();
				try
				{
					if (tNodeModel.BgColorModels != null && tNodeModel.BgColorModels.Count > 0)
					{
						foreach (var itBgColorModel in tNodeModel.BgColorModels)
						{
							if (itBgColorModel != null)
							{
								BgColorInfo bgColorInfo = Convertor.ConvertBgColorModelToBgColorInfo(itBgColorModel);
								bgColorInfoList.Add(bgColorInfo);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("加载节点文本自定义背景色数据到节点编辑器时出错！", ex);
				}
				List<MarkLineInfo> markLineInfoList = new List<MarkLineInfo>();
				try
				{
					if (tNodeModel.MarkLineModels != null && tNodeModel.MarkLineModels.Count > 0)
					{
						foreach (var itMarkLineModel in tNodeModel.MarkLineModels)
						{
							if (itMarkLineModel != null)
							{
								MarkLineInfo markLineInfo = Convertor.ConvertMarkLineModelToMarkLineInfo(itMarkLineModel);
								markLineInfoList.Add(markLineInfo);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("加载节点文本自定义标线数据到节点编辑器时出错！", ex);
				}
				// Default alignment depends on the node type: Label nodes are left-aligned and
				// every other type is centred. Values outside the listed enum members fall back to
				// Left.
				switch (tNodeModel.Alignment)
				{
					case MMTextAlignment.Default:
						if (tNodeModel.NodeType == MMNodeType.Label)
						{
							_textAlignment = TextAlignment.Left;
							break;
						}
						_textAlignment = TextAlignment.Center;
						break;
					case MMTextAlignment.Left:
						_textAlignment = TextAlignment.Left;
						break;
					case MMTextAlignment.Right:
						_textAlignment = TextAlignment.Right;
						break;
					case MMTextAlignment.Center:
						_textAlignment = TextAlignment.Center;
						break;
					default:
						_textAlignment = TextAlignment.Left;
						break;
				}
				// FormatText works on _text, so line and paragraph separators are normalised only
				// in the copy given to the editor, not in NodeModel.NodeString.
				_text = tNodeModel.NodeString;
				FormatText();
				_formulaInfos = tFormulaInfoList;
				_tableInfos = tableInfoList;
				// A stored size below 8 is treated as unset. SetFontSize stores 0 for the default
				// size, so 0 and any bad value both load as FontUtil.DefaultFontSize.
				FontSize = tNodeModel.FontSize;
				if (FontSize < 8.0)
				{
					FontSize = defaultFontSize;
				}
				// If the stored font name is empty or cannot be loaded, the default family is used
				// with the stored style index.
				Font = LoadTypeFace(tNodeModel);
				if (Font == null)
					Font = FontUtil.CreateTypeface(FontUtil.DefaultFontFamily.Source, NodeModel.FontStyle);
				// Glyph drawers are cached per typeface in the shared NodeRender. A new one is
				// created and cached only when none exists, and if creation fails the renderer's
				// default drawer is used, so LoadContent below gets a drawer in each case shown.
				NodeRender NodeRender = NodeRender.GetInstance();
				GlyphRunTextDrawer Drawer = NodeRender.FindTextDrawer(Font);
				if (Drawer == null)
				{
					double DefaultLineGap = FontUtil.DefaultLineGap;
					Drawer = GlyphRunTextDrawer.Create(Font, tNodeModel.FontStyle, DefaultLineGap);
					if (Drawer != null)
					{
						NodeRender.AddTextDrawer(Drawer);
					}
					else
					{
						Drawer = NodeRender.DefaultDrawer;
					}
				}
				// The attribute, colour and mark-line lists are given to the editor before
				// LoadContent receives the text and formulas.
				TextEditor.TextAttributeInfos = textAttributeInfoList;
				TextEditor.FgColorInfos = fgColorInfoList;
				TextEditor.BgColorInfos = bgColorInfoList;
				TextEditor.MarkLineInfos = markLineInfoList;
				TextEditor.LoadContent(_text, _formulaInfos, _tableInfos, Drawer, linkInfoList);
				TextEditor.Background = Brushes.Transparent;
				TextEditor.Foreground = TextColor;
				TextEditor.FontSize = FontSize;
				TextEditor.Alignment = _textAlignment;

				// Runs mark loading on this visual's dispatcher; Invoke blocks until it is done,
				// so RankBox exists before the size calculation that follows.
				Dispatcher.Invoke(delegate
				{
					LoadMarkIcon();
				});

				// Lays out the text at the stored or default width for the current page layout,
				// which sets the node's Size and R.
				configContentText(GetMinNodeWidth());
			}
			catch (Exception ex) 
			{
				TrackedMessage message = new TrackedMessage("加载节点内容时出错！", MessageType.Exception, ex);
				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
			}
		}
		/// <summary>
		/// Only a positive rank creates a rank visual; zero or negative means the node has no mark.
		/// </summary>
		private void LoadMarkIcon()
		{
			if (NodeModel != null && NodeModel.Rank > 0)
			{
				LoadMark(NodeModel.Rank);
			}
		}

        /// <summary>
        /// Maps the stored alignment back to a TextAlignment for undo. Unlike loadContent, Left and
        /// any unlisted value both come out as Left, and Default becomes Centre except for Label
        /// nodes.
        /// </summary>
        private TextAlignment LoadTexAligment(NodeModel nodeModel)
        {
            TextAlignment alignment = TextAlignment.Left;
            switch (nodeModel.Alignment)
            {
                case MMTextAlignment.Default:
                    if (nodeModel.NodeType != MMNodeType.Label)
                    {
                        alignment = TextAlignment.Center;
                    }
                    break;
                case MMTextAlignment.Right:
                    alignment = TextAlignment.Right;
                    break;
                case MMTextAlignment.Center:
                    alignment = TextAlignment.Center;
                    break;
            }

            return alignment;
        }

        /// <summary>
        /// Returns null when no font name is stored or loading fails, leaving the caller to choose
        /// a fallback.
        /// </summary>
        private Typeface LoadTypeFace(NodeModel nodeModel)
        {
            Typeface font = null;

            try
            {
                if (!string.IsNullOrEmpty(nodeModel.FontName))
                {
                    FontFamily fontFamily = new FontFamily(nodeModel.FontName);
                    if (fontFamily != null)
                    {
                        // An out-of-range style index is reset to 0 in the model itself. For
                        // example, index 5 in a family with 4 typefaces becomes 0. If the family
                        // lists no typefaces at all, the indexing below throws, and the catch
                        // returns null.
                        if (nodeModel.FontStyle >= fontFamily.FamilyTypefaces.Count || nodeModel.FontStyle < 0)
                        {
                            nodeModel.FontStyle = 0;
                        }
                        FamilyTypeface familyTypeface = fontFamily.FamilyTypefaces[nodeModel.FontStyle];
                        font = new Typeface(fontFamily, familyTypeface.Style, familyTypeface.Weight, familyTypeface.Stretch);
                    }
                }
            }
            catch (Exception ex)
            {
                font = null;
                TrackedMessage message = new TrackedMessage("加载字体时出错！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }

            return font;
        }

        /// <summary>
        /// Lays out the editor text for a wrapping width of minWidth and sizes the node around the
        /// result. currentWidth lets a resize force a width wider than the text needs.
        /// </summary>
        private void configContentText(int minWidth, int currentWidth = 0)
        {
            //CALCULATE NODE SIZE AND RELOCATE
            Size textSize = TextEditor.DisplayContent(minWidth);
            // Each side is clamped from below. For example, text 120x30 with currentWidth 180,
            // _minWidth 60 and _minHeight 40 gives 180x40.
            textSize = new Size(Math.Max(Math.Max(textSize.Width, currentWidth), _minWidth), Math.Max(textSize.Height, _minHeight));
            CalculateNodeSizeByEditorSize(textSize);
        }

        /// <summary>
        /// Node size is derived in a fixed order: mark icon size first, because CalculateTotalSize
        /// depends on it, then the total size, then R as half the diagonal (300x400 gives 500 / 2 =
        /// 250), then the edge hit areas from the new bounds.
        /// </summary>
        private void CalculateNodeSizeByEditorSize(Size size)
        {
            m_iconsSize = GetMarkIconsSize();
            Size = CalculateTotalSize(size);
            R = Math.Sqrt(Math.Pow(Size.Width, 2) + Math.Pow(Size.Height, 2)) / 2;
            ConfigTrackArea();
        }

        /// <summary>
        /// Group and single mark styles take the rank box's size. Icon mark style lays icons side
        /// by side, so widths add up and the height is the tallest icon. With icons 16 and 20 wide
        /// and 16 and 18 high, the result is 36 plus MarkIconMargin by 18. No icons gives zero
        /// width and no margin.
        /// </summary>
        private Size GetMarkIconsSize()
        {
            double ToltolWidth = 0;
            double iconHeight = 0;

            if (MarkStyle != MAP_NODE_MARK_STYLE.None)
            {
                //如果标记风格为组标记模式、单标记模式
                if (MarkStyle == MAP_NODE_MARK_STYLE.GroupMark || MarkStyle == MAP_NODE_MARK_STYLE.SingelMark)
                {
                    //标记宽高等于RankBox的大小
                    if (RankBox != null)
                    {
                        ToltolWidth = RankBox.Size.Width;
                        iconHeight = RankBox.Size.Height;
                    }
                }
                else//否则MarkStyle == MAP_NODE_MARK_STYLE.IconMark的情况
                {
                    foreach (VisualIcon itVisual in _markIcons)
                    {
                        ToltolWidth += itVisual.Size.Width;
                        iconHeight = Math.Max(iconHeight, itVisual.Size.Height);
                    }
                    if (ToltolWidth > 0)
                    {
                        ToltolWidth += MarkIconMargin;
                    }
                }
            }

            return new Size(ToltolWidth, iconHeight);
        }

        /// <summary>
        /// Strips are 5 pixels wide and span the content height. Subtracting Location converts them
        /// to node-local coordinates: with ContentRect from x 104 to 304 and Location.X 100, the
        /// left strip starts at 4 and the right one at 199.
        /// </summary>
        protected override void ConfigTrackArea()
        {
            if (NodeModel != null)
            {
                double gap = 5;
                var top = ContentRect.Top - Location.Y;
                LeftEdgeArea = new System.Windows.Rect(new System.Windows.Point(ContentRect.Left - Location.X, top), new System.Windows.Size(gap, ContentRect.Height));
                RightEdgeArea = new System.Windows.Rect(new System.Windows.Point(ContentRect.Right - gap - Location.X, top), new System.Windows.Size(gap, ContentRect.Height));
            }
        }

        public bool IsEditing { get; protected set; } = false;

        #region Mark
        /// <summary>
        /// Adds a rank-3 mark as one undoable step; the undo sets the rank back to 0. Nothing
        /// happens if the node already has a positive rank or the map has no undo manager.
        /// </summary>
        public void AddMark()
        {
            try
            {
                if (this.Map != null && this.Map.MapModel.UndoMG != null && NodeModel.Rank <= 0)
                {
                    int oldRank = 0;
                    this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        AddMarkRank(3);
                    }, () =>
                    {
                        SetMarkRank(oldRank);
                    });
                }
            }
            catch(Exception ex)
            {
                Logger.LogError("添加标记失败", ex);
            }
        }
        /// <summary>
        /// Creates the rank visual first, then stores the rank, saves, and resizes the node so the
        /// mark's size is counted before the map re-lays out around the focused node.
        /// </summary>
        private void AddMarkRank(int rank)
        {
            LoadMark(rank);
            NodeModel.Rank = rank;
            SaveData();
            CalculateNodeSizeByEditorSize(TextEditor.Size);
            Map.RenderWithFocusNode(this);
        }
        private void LoadMark(int rank)
        {
            if (rank > 0)
            {
                if (RankBox == null)
                {
                    // The mark box is a square of side FontSize * 1.25, truncated to an integer;
                    // font size 14 gives 17.5, which becomes 17. It is placed one pixel left of
                    // and two pixels above the content's corner.
                    double gap = (int)(FontSize * 1.25);
                    RankBox = new VisualRank(this, new Rect(new Point(ContentRect.X - 1, ContentRect.Y - 2), new Size(gap, gap)), new SolidColorBrush(Colors.Red));
                    RankBox.Rank = rank;
                    Children.Add(RankBox);
                }
            }
            else
            {
                if (RankBox != null)
                {
                    Children.Remove(RankBox);
                    RankBox = null;
                }
            }
        }

        /// <summary>
        /// Removes only the visual; the stored rank is left unchanged, so callers update
        /// NodeModel.Rank themselves.
        /// </summary>
        public void RemoveMarkVisual()
        {
            if (RankBox != null)
            {
                Children.Remove(RankBox);
                RankBox = null;
                CalculateNodeSizeByEditorSize(TextEditor.Size);
                Map.RenderWithFocusNode(this);
            }
        }
        /// <summary>
        /// Mirror of AddMark: clears the mark as one undoable step, and the undo restores the
        /// previous rank through AddMarkRank.
        /// </summary>
        public void DeleteMark()
        {
            try
            {
                if (this.Map != null && this.Map.MapModel.UndoMG != null && NodeModel.Rank > 0)
                {
                    int oldRank = NodeModel.Rank;
                    this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                    {
                        SetMarkRank(0);
                    }, () =>
                    {
                        AddMarkRank(oldRank);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("移除标记失败", ex);
            }
            
        }

        /// <summary>
        /// Shared by the rank undo/redo actions. Adding a mark to a node without a rank box goes
        /// through AddMarkRank and returns early, because that path already stores the rank and
        /// saves. Other changes update or remove the visual, then store and save here. Asking for
        /// the rank the node already has does nothing beyond taking the snapshot.
        /// </summary>
        private void SetMarkRank(int rank)
        {
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
            if (NodeModel.Rank != rank)
            {
                if (rank <= 0 && RankBox != null)
                {
                    RemoveMarkVisual();
                }
                else if (rank > 0)
                {
                    if (RankBox == null)
                    {
                        AddMarkRank(rank);
                        return;
                    }
                    else
                    {
                        RankBox.Rank = rank;
                        RankBox.Render();
                    }
                }

                NodeModel.Rank = rank;
                SaveData();
                FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
            }
        }

        /// <summary>
        /// Negative stored ranks are normalised to 0 for the undo, so undoing always asks
        /// SetMarkRank for a value it treats as "no mark".
        /// </summary>
        public void SetRank(int rank)
        {
            try
            {
                if (NodeModel.Rank != rank)
                {
                    if (this.Map != null && this.Map.MapModel.UndoMG != null)
                    {
                        int oldRank = NodeModel.Rank;
                        if (oldRank < 0)
                        {
                            oldRank = 0;
                        }
                        this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                        {
                            SetMarkRank(rank);
                        }, () =>
                        {
                            SetMarkRank(oldRank);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("移除标记失败", ex);
            }
            
        }
        #endregion

        #region Skin
        /// <summary>
        /// Applies a new skin to this node and its whole subtree recursively, inside one data
        /// transaction. With SaveToAllWithSkinStyle the node's own style overrides are cleared
        /// first, so the skin colours that configColorInfo then resolves are actually used.
        /// </summary>
        public override void SetSkinInfo(Data.SkinInfo skinInfo, PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType, SkinChangeMode skinChange)
        {
            this.Skin = skinInfo;
            DataInstanceManager.DataTransactionChangeAction(() =>
            {
                if (skinChange == WPFMindControls.Map.SkinChangeMode.SaveToAllWithSkinStyle)
                {
                    if (HasCustomSkinInfo(skinInfo))
                    {
                        ClearCustomSkinInfo();
                    }
                }

                UpdateCustomContentWidth(oldPageLayoutType, newPageLayoutType);
                configColorInfo();
                foreach (var itNode in ChildNodes)
                {
                    itNode.SetSkinInfo(skinInfo, oldPageLayoutType, newPageLayoutType, skinChange);
                }
            });
        }

        /// <summary>
        /// Custom widths are stored per page-layout name. When the layout changes and the new
        /// layout has no width of its own, the width from the old layout is copied to it and saved.
        /// A width already set for the new layout is kept. A node without custom widths is skipped.
        /// </summary>
        private void UpdateCustomContentWidth(PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType)
        {
            if (NodeModel.customContentWidth == null || NodeModel.customContentWidth.Keys.Count == 0)
            {
                return;
            }

            if (oldPageLayoutType != newPageLayoutType)
            {
                string oldLayoutName = GetLayoutName(oldPageLayoutType);
                string newLayoutName = GetLayoutName(newPageLayoutType);

                //判断旧的自定义内容宽度是否有保存
                int oldCustomContentWidth = 0;
                NodeModel.customContentWidth.TryGetValue(oldLayoutName, out oldCustomContentWidth);
                //判断新的自定义内容宽度是否有保存
                int newCustomContentWidth = 0;
                NodeModel.customContentWidth.TryGetValue(newLayoutName, out newCustomContentWidth);

                if (newCustomContentWidth > 0)
                {
                    return;
                }

                if (oldCustomContentWidth > 0)
                {
                    NodeRepository nodeRepository = new NodeRepository(Map.DatabaseType);
                    nodeRepository.AddCustomContentWidth(newLayoutName, oldCustomContentWidth, NodeModel);
                    nodeRepository.SaveToDatabase(NodeModel);
                }
            }
        }

        /// <summary>
        /// True as soon as any style field differs from its default. The checks mirror the resets
        /// in ClearCustomSkinInfo, so a field added to one should be added to the other.
        /// </summary>
        protected override bool HasCustomSkinInfo(Data.SkinInfo skinInfo)
        {
            if (base.HasCustomSkinInfo(skinInfo))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(NodeModel.FontName))
            {
                return true;
            }

            if(NodeModel.FontStyle != 0)
            {
                return true;
            }

            if (NodeModel.IsCustomFontSize())
            {
                return true;
            }

            if (!string.IsNullOrEmpty(NodeModel.TextColor))
            {
                return true;
            }

            if (NodeModel.IsCustomAlignment())
            {
                return true;
            }

            if (!string.IsNullOrEmpty(NodeModel.ContentColor))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(NodeModel.BorderColor))
            {
                return true;
            }

            if (NodeModel.BorderType != MMBorderType.Default)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The individual resets are called with needSaveData false, and two bracketing undo
        /// entries do the saving. Redo runs the first entry's empty action, the resets, then
        /// SaveData from the last entry; undo reverses the list, so the restored values are saved
        /// by the first entry's undo action last.
        /// </summary>
        protected override void ClearCustomSkinInfo()
        {
            if (this.Map.MapModel.UndoMG != null)
            {
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => 
                {
                },()=>
                {
                    SaveData();
                });
            }

            base.ClearCustomSkinInfo();

            if (!string.IsNullOrEmpty(NodeModel.FontName) || NodeModel.FontStyle != 0)
            {
                SetFontWithUndo(null, 0, false, true,true);
            }

            if (NodeModel.IsCustomFontSize())
            {
                SetFontSizeWithUndo(0, false,true,true);
            }

            if (!string.IsNullOrEmpty(NodeModel.TextColor))
            {
                SetTextColorWithUndo(null, false, true, true);
            }

            if (NodeModel.IsCustomAlignment())
            {
                // Justify has no case of its own in SetAlignment, so it lands in the default
                // branch, which stores MMTextAlignment.Default.
                SetAlignmentWithUndo(TextAlignment.Justify, false);
            }

            if (!string.IsNullOrEmpty(NodeModel.ContentColor))
            {
                SetBackColorWithUndo(null,false,true,true);
            }

            if (!string.IsNullOrEmpty(NodeModel.BorderColor))
            {
                SetBorderColorWithUndo(null, false, true, true);
            }

            if (NodeModel.BorderType != MMBorderType.Default)
            {
                SetBorderTypeWithUndo(MMBorderType.Default,false,true,true);
            }

            if (this.Map.MapModel.UndoMG != null)
            {
                this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() =>
                {
                    SaveData();
                }, () =>
                {
                });
            }
        }

        /// <summary>
        /// Resolves border, back and text colour in that order. Each uses the model's RGBA string
        /// when set, and falls back to the skin colour for the node's level when the string is
        /// empty or cannot be parsed.
        /// </summary>
        internal void configColorInfo()
        {
            try
            {
                #region BorderColor
                string tColorStr = NodeModel.BorderColor;
                // Level 1 nodes in a flow chart map are given level 2 skin colours. The same
                // adjustment is repeated in the parameterless skin colour helpers below, so both
                // paths agree.
                int level = GetNodeType();
                if (level == 1)
                {
                    if (NodeModel.MapModel.ItemType == MMItemType.FlowChart)
                    {
                        level = 2;
                    }
                }

                SolidColorBrush borderColor;

                try
                {
                    if (!string.IsNullOrEmpty(tColorStr))
                    {
                        borderColor = Common.Utils.ColorBrushFromRGBAString(tColorStr);
                    }
                    else
                    {
                        borderColor = new SolidColorBrush(SkinBorderColor(level));
                    }
                }
                catch (Exception)
                {
                    borderColor = new SolidColorBrush(SkinBorderColor(level));
                }

                BorderColor = borderColor;
                #endregion

                #region BackColor
                tColorStr = NodeModel.ContentColor;

                SolidColorBrush backColor;
                try
                {
                    if (!string.IsNullOrEmpty(tColorStr))
                    {
                        backColor = Common.Utils.ColorBrushFromRGBAString(tColorStr);
                    }
                    else
                    {
                        backColor = new SolidColorBrush(SkinBackColor(level));
                    }
                }
                catch (Exception)
                {
                    backColor = new SolidColorBrush(SkinBackColor(level));
                }

                BackColor = backColor;
                #endregion

                #region TextColor
                tColorStr = NodeModel.TextColor;

                SolidColorBrush textColor;
                try
                {
                    if (!string.IsNullOrEmpty(tColorStr))
                    {
                        textColor = Common.Utils.ColorBrushFromRGBAString(tColorStr);
                    }
                    else
                    {
                        textColor = new SolidColorBrush(SkinTextColor(level));
                    }
                }
                catch (Exception)
                {
                    textColor = new SolidColorBrush(SkinTextColor(level));
                }

                TextColor = textColor;
                #endregion
            }
            catch (Exception ex)
            {
                // If anything outside the per-colour fallbacks fails, the node falls back to black
                // border and text on a white background and reports the error.
                BorderColor = new SolidColorBrush(Colors.Black);
                TextColor = new SolidColorBrush(Colors.Black);
                BackColor = new SolidColorBrush(Colors.White);
                TrackedMessage message = new TrackedMessage("加载颜色数据错误！", MessageType.Exception, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }
        /// <summary>
        /// The parameterless Skin*Color overloads compute the level themselves (with the flow-chart
        /// adjustment) for setters that reset a colour to the skin default.
        /// </summary>
        private System.Windows.Media.Color SkinTextColor()
        {
            int level = GetNodeType();
            if (level == 1)
            {
                if (NodeModel.MapModel.ItemType == MMItemType.FlowChart)
                {
                    level = 2;
                }
            }
            return SkinTextColor(level);
        }
        /// <summary>
        /// Level 0 to 3 select root, main, normal and label colours, and any other level uses the
        /// normal colour. Without a skin the fallbacks are black text, a transparent background and
        /// a grey border.
        /// </summary>
        private System.Windows.Media.Color SkinTextColor(int level)
        {
            if (Skin == null) return Colors.Black;
            switch (level)
            {
                case 0: return (Skin.rootNodeTextColor);
                case 1: return (Skin.mainNodeTextColor);
                case 2: return (Skin.normalNodeTextColor);
                case 3: return (Skin.labelNodeTextColor);
                default: return (Skin.normalNodeTextColor);
            }
        }
        private System.Windows.Media.Color SkinBackColor()
        {
            int level = GetNodeType();
            if (level == 1)
            {
                if (NodeModel.MapModel.ItemType == MMItemType.FlowChart)
                {
                    level = 2;
                }
            }
            return SkinBackColor(level);
        }
        private System.Windows.Media.Color SkinBackColor(int level)
        {
            if (Skin == null) return Colors.Transparent;
            switch (level)
            {
                case 0: return (Skin.rootNodeBackColor);
                case 1: return (Skin.mainNodeBackColor);
                case 2: return (Skin.normalNodeBackColor);
                case 3: return (Skin.labelNodeBackColor);
                default: return (Skin.normalNodeBackColor);
            }
        }
        private System.Windows.Media.Color SkinBorderColor()
        {
            int level = GetNodeType();
            if (level == 1)
            {
                if (NodeModel.MapModel.ItemType == MMItemType.FlowChart)
                {
                    level = 2;
                }
            }
            return SkinBorderColor(level);
        }
        private System.Windows.Media.Color SkinBorderColor(int level)
        {
            if (Skin == null) return Colors.Gray;
            switch (level)
            {
                case 0: return (Skin.rootNodeBorderColor);
                case 1: return (Skin.mainNodeBorderColor);
                case 2: return (Skin.normalNodeBorderColor);
                case 3: return (Skin.labelNodeBorderColor);
                default: return (Skin.normalNodeBorderColor);
            }
        }
        #endregion

        /// <summary>
        /// Unicode line separator (U+2028) and paragraph separator (U+2029); both are turned into
        /// '\n'.
        /// </summary>
        private static char[] breakLineCharCollection = new char[] { '\u2028', '\u2029' };

        private void FormatText()
        {
            if (!string.IsNullOrEmpty(_text))
            {
                foreach (var aChar in breakLineCharCollection)
                {
                    _text = _text.Replace(aChar, '\n');
                }
            }
        }

		/// <summary>
		/// Captures the state OnResize measures against. The stored width excludes the left and
		/// right margins, so a 208-wide content rect with margin 4 records 200. The node is then
		/// removed from the map's visuals and added back.
		/// </summary>
		public void StartResize(System.Windows.Point point, bool isRight)
		{
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });

			currentWidth = GetMinNodeWidth();
			rightResizing = isRight;
			startResizingPoint = new System.Windows.Point(point.X, point.Y);
			_width = ContentRect.Size.Width - margin.X * 2;
			_x = Location.X;
			_y = Location.Y;

			this.Map.RemoveVisual(this);
			this.Map.AddVisual(this,false);
		}

		/// <summary>
		/// Horizontal only: dragging the left edge by dx changes the width by -dx and moves x by
		/// dx, while dragging the right edge changes the width by +dx. For example, _width 200
		/// dragged left by 30 (dx = -30) gives width 230 and x moved 30 to the left.
		/// </summary>
		public void OnResize(System.Windows.Point point)
		{
			var dx = point.X - startResizingPoint.X;
			var newX = _x;
			var newWidth = _width;

			if (!rightResizing)
			{
				newWidth -= dx;
				newX += dx;
			}
			else
			{
				newWidth += dx;
			}

			// A move is applied only while the width stays between _minWidth plus both margins and
			// _MaxNodeWidth; anything outside is ignored.
			if (newWidth >= _minWidth + margin.X * 2 && newWidth <= _MaxNodeWidth)
			{
				if (!rightResizing)
				{
					// In free layout the left-edge move is applied as a drag offset relative to
					// the starting location; otherwise the node's default position is shifted
					// directly.
					if (Map.MapModel.isFreelayout)
					{
						UpdateRelativePositionWithDrag(new System.Windows.Point(newX - _x, 0), new System.Windows.Point(_x, _y));
					}
					else 
					{
						DefaultPosition = new System.Windows.Point(newX, DefaultPosition.Y);
					}
				}

				// Ellipse and diamond shapes need a larger outline than their text box, so the
				// text width is reduced to fit inside. For 230 pixels, an ellipse gets 230 /
				// 1.414, about 162.6, which becomes 162, and a diamond gets 115.
				var onewidth = newWidth;
				var sqrt2 = Math.Sqrt(2);
				if (NodeModel.BorderType == MMBorderType.Ellipes)
				{
					onewidth /= sqrt2;
				}
				else if (NodeModel.BorderType == MMBorderType.Diamend)
				{
					onewidth /= 2;
				}

                configContentText((int)onewidth, (int)onewidth);

				// For a left-edge drag the content rect is shifted by the difference between its
				// new and the requested width, so the right edge stays put while the left edge
				// follows the mouse.
				if (!rightResizing)
				{
					var widthDelta = ContentRect.Width - newWidth;
					ContentRect = new Rect(ContentRect.X - widthDelta, ContentRect.Y, ContentRect.Width, ContentRect.Height);
				}

				currentWidth = (int)onewidth;
				Render();
			}
			else if(dx > 0 && newWidth > _MaxNodeWidth)
            {
				// The width-limit message appears only when growing past the maximum. Shrinking
				// below the minimum is ignored without a message.
				MindNetCommon.FormAndCtrls.MMMessageBox.Show("宽度已达上限");
			}
		}

		/// <summary>
		/// The width is saved only when it differs from the current stored or default width for
		/// this layout. In that case it is written under the current layout name, the text is laid
		/// out again, and the map re-lays out around the node.
		/// </summary>
		public void EndResize()
		{
			int minWidth = GetMinNodeWidth();
			DataInstanceManager.DataTransactionChangeAction(() =>
			{
                if (minWidth != currentWidth)
                {
                    NodeRepository repository = new NodeRepository(this.Map.DatabaseType);
                    string tLayoutName = GetLayoutName();
                    repository.AddCustomContentWidth(tLayoutName, (int)currentWidth, NodeModel);
                    repository.SaveToDatabase(NodeModel);
                    configContentText((int)currentWidth);//重绘文本
                    Map.RenderWithFocusNode(this);
                }

                if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
				{
					FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
				}
			});
		}

		/// <summary>
		/// At most one icon, the first whose frame contains the point, is marked hovered; every
		/// other icon is cleared, even if it also contains the point.
		/// </summary>
		internal void IdentityMarkIconHover(System.Windows.Point pt)
		{
			VisualIcon hoveredIcon = null;
			foreach (VisualIcon itVisual in MarkIcons)
			{
				if (hoveredIcon == null)
				{
					if (itVisual.Frame.Contains(pt))
					{
						itVisual.Hovered = true;
						hoveredIcon = itVisual;
						continue;
					}
				}

				itVisual.Hovered = false;
			}
		}

		/// <summary>
		/// Returns the first icon whose frame contains the point, in list order, or null.
		/// </summary>
		internal VisualIcon GetMarkIconAtPoint(System.Windows.Point pt)
		{
			foreach (VisualIcon itVisual in MarkIcons)
			{
				if (itVisual.Frame.Contains(pt))
				{
					return itVisual;
				}
			}

			return null;
		}

		/// <summary>
		/// Width comes from the custom width stored for the current layout, or 150 when none is
		/// stored. It is then clamped to at least _minWidth plus both margins and at most 1000; a
		/// stored 1200 gives 1000.
		/// </summary>
		public int GetMinNodeWidth()
		{
			int customWidth = 0;
			string layoutName = GetLayoutName();

			if (Enumerable.Contains(NodeModel.customContentWidth.Keys, layoutName))
			{
				customWidth = NodeModel.customContentWidth[layoutName];
			}
			else
			{
                customWidth = 150;
            }

			customWidth = Math.Max(customWidth, (int)(_minWidth + margin.X * 2));
			customWidth = Math.Min(customWidth, _MaxNodeWidth);

			return customWidth;
		}

		/// <summary>
		/// With a formula button shown, the area starts at the button and stretches down to the
		/// node's bottom. Node top 100, button at 80 and node height 50 give a height of 70.
		/// </summary>
		public Rect GetEventArea()
		{
			if (FormulaBtn != null)
			{
				return new Rect(FormulaBtn.Location,new System.Windows.Size(Size.Width, Size.Height + Location.Y - FormulaBtn.Location.Y));
			}
			else
			{
				return new Rect(Location, Size);
			}
		}

		public Rect GetEditArea()
		{
			return TextEditor.GetEditorRect();
		}

		public string GetLayoutName()
		{
            PageLayoutType pageLayoutType = NodeModel.MapModel.LayoutType;
            return GetLayoutName(pageLayoutType);
		}

        /// <summary>
        /// These names are the keys of NodeModel.customContentWidth. Any layout type other than
        /// Classical or Horizontal falls back to the vertical key.
        /// </summary>
        public string GetLayoutName(PageLayoutType pageLayoutType)
        {
            string layoutName = "VertiLayout";
            if (pageLayoutType == PageLayoutType.Classical)
            {
                layoutName = "ClassicalLayout";
            }
            else if (pageLayoutType == PageLayoutType.Horizontal)
            {
                layoutName = "HoriLayout";
            }
            else if (pageLayoutType == PageLayoutType.Vertical)
            {
                layoutName = "VertiLayout";
            }

            return layoutName;
        }

        /// <summary>
        /// Sets only the local field; NodeModel and the editor are not updated.
        /// </summary>
        public void ChangeText(string text)
		{
			_text = text;
		}

		/// <summary>
		/// The assignments go through the property setters, so formulas, tables and text are
		/// written into NodeModel as well. exitEditor is passed to the editor to say whether
		/// reading also ends its edit mode.
		/// </summary>
		private void ReadTextEditorContent(bool exitEditor = true)
		{
			List<FormulaInfo> outOfTextFormulaInfos;
			List<TableInfo> outOfTextTableInfo;
			string outputText;
			TextEditor.GetFormulaText(out outOfTextFormulaInfos, out outOfTextTableInfo, out outputText, exitEditor);
			FormulaInfos = outOfTextFormulaInfos;
			TableInfos = outOfTextTableInfo;
			Text = outputText;
		}

		/// <summary>
		/// A null colour resets to the skin's text colour and clears the model's override. The
		/// node's base colour is also written into each foreground colour run in the editor, as an
		/// ARGB string, so existing per-run colours are replaced too.
		/// </summary>
		private void SetTextColor(SolidColorBrush textColor, bool needSaveData = true,bool needRender = true, bool needCheckModifyState = true)
		{
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			if (textColor == null)
			{
				this.TextColor = new SolidColorBrush(SkinTextColor());
                this.NodeModel.TextColor = null;
			}
			else
			{
				this.TextColor = textColor;
				this.NodeModel.TextColor = Common.Utils.ColorBrushToRGBAString(textColor);
			}
			if (TextEditor.FgColorInfos != null)
			{
				foreach (var fgColorInfo in TextEditor.FgColorInfos)
				{
					fgColorInfo.FColor = Common.Utils.ColorBrushToARGBString(this.TextColor);
				}
			}

			if (needRender)
			{
				this.Render();
			}
			DataInstanceManager.DataTransactionChangeAction(() =>
			{
				if (needSaveData)
				{
					SaveData();
				}
				// The file-modify check runs only when the call both rendered and saved, and only
				// for SQLite maps.
				if (needRender && needSaveData)
				{
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				}
			});
		}
        
		/// <summary>
		/// Assigns the backing field, which has no side effects here, then renders and saves as
		/// requested. A null colour resets to the skin border colour.
		/// </summary>
		private void SetBorderColor(SolidColorBrush borderColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
		{
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			if(borderColor == null)
			{
				this._borderColor = new SolidColorBrush(SkinBorderColor());
                this.NodeModel.BorderColor = null;
			}
			else
			{
				this._borderColor = borderColor;
				this.NodeModel.BorderColor = Common.Utils.ColorBrushToRGBAString(borderColor);
			}
            if (needRender)
            {
                this.Render();
            }
            if (needSaveData)
            {
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}

		private void SetBackColor(SolidColorBrush backColor, bool needSaveData = true, bool needRender = true,bool needCheckModifyState = true)
		{
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			if (backColor == null)
			{
				this.BackColor = new SolidColorBrush(SkinBackColor());
                this.NodeModel.ContentColor = null;
			}
			else
			{
				this.BackColor = backColor;
				this.NodeModel.ContentColor = Common.Utils.ColorBrushToRGBAString(backColor);
			}

            if (needRender)
            {
                this.Render();
            }
            if (needSaveData)
            {
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}

		/// <summary>
		/// Returns early when the typeface is unchanged. A null typeface, or one equal to the
		/// default drawer's, means "use the default font". In that case the model's font name is
		/// cleared and only the style index may differ from the default drawer. Any other typeface
		/// stores its family name and style index.
		/// </summary>
		private void SetFont(Typeface font, int fontStyleIndex,bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
		{
            if (FontUtil.TypeFaceEquals(font, Font))
			{
				return;
			}
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			bool isDataChanged = false;

			NodeRender NodeRender = NodeRender.GetInstance();
			GlyphRunTextDrawer Drawer = null;

			if (font == null || FontUtil.TypeFaceEquals(NodeRender.DefaultDrawer.Typeface, font)) //改成默认并应用
			{
				// A non-default style on the default family needs its own typeface. The drawer is
				// left null here so it is looked up or created further down.
				if (fontStyleIndex != 0)
				{
					Font = FontUtil.CreateTypeface(NodeRender.DefaultDrawer.FontName, fontStyleIndex);
					font = Font;
				}
				else
				{
					Drawer = NodeRender.DefaultDrawer;
					Font = Drawer.Typeface;
				}
				if (NodeModel.FontStyle != fontStyleIndex)
				{
					NodeModel.FontStyle = fontStyleIndex;
					isDataChanged = true;
				}
				if (!string.IsNullOrEmpty(NodeModel.FontName))
				{
					NodeModel.FontName = "";
					isDataChanged = true;
				}
			}
			else
			{
				Font = font;
				Drawer = NodeRender.FindTextDrawer(font);
                NodeModel.FontName = font.FontFamily.Source;
                NodeModel.FontStyle = fontStyleIndex;
                isDataChanged = true;
			}
			// Same drawer lookup as loadContent: create and cache one for this typeface if needed,
			// falling back to the default drawer if creation fails.
			if (Drawer == null)
			{
				double DefaultLineGap = FontUtil.DefaultLineGap;
				Drawer = GlyphRunTextDrawer.Create(font, fontStyleIndex, DefaultLineGap);
				if (Drawer != null)
				{
					NodeRender.AddTextDrawer(Drawer);
				}
				else
				{
					Drawer = NodeRender.DefaultDrawer;
				}
			}
			// Each text attribute run gets the new font name before the drawer is swapped and the
			// text laid out again; an empty name is written back when the font is reset.
			SetEditorFontName(NodeModel.FontName);
			TextEditor.SetTextDrawer(Drawer);
			configContentText(GetMinNodeWidth());
			
			if(needRefreshMap)
			{
				Map.RenderWithFocusNode(this);
			}

			if (isDataChanged && needSaveData)
			{
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}

        private void ClearFontStyleAttributeInfo()
        {
            if (TextEditor.TextAttributeInfos != null)
            {
                foreach (var attr in TextEditor.TextAttributeInfos)
                {
                    attr.FStyle = CustomFontStyle.Default;
                }
            }
        }

        private void SetEditorFontName(string fontName)
		{
			if (TextEditor.TextAttributeInfos != null)
			{
				foreach (var attr in TextEditor.TextAttributeInfos)
				{
					attr.FName = fontName;
				}
			}
		}

		/// <summary>
		/// Only the model's border type changes here; drawing and the ellipse or diamond width
		/// reduction read it from the model. Passing the current type returns early without
		/// snapshot or save.
		/// </summary>
		private void SetBorderType(MMBorderType borderType, bool needSaveData = true,bool needRefreshMap = true, bool needCheckModifyState = true)
		{
			if (NodeModel.BorderType == borderType)
			{
				return;
			}
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			bool isDataChange = true;

			NodeRender NodeRender = NodeRender.GetInstance();

			NodeModel.BorderType = borderType;
			configContentText(GetMinNodeWidth());
			if (needRefreshMap)
			{
				Map.RenderWithFocusNode(this);
			}
			if (isDataChange && needSaveData)
			{
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}

		/// <summary>
		/// Sizes below 8 are replaced by the default size. The default size and anything below 8
		/// are both stored as 0, which loadContent reads back as "use default". Other sizes are
		/// stored truncated: 15.7 is saved as 15 but displayed as 15.7 until the node is reloaded.
		/// </summary>
		private void SetFontSize(double fontSize, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
		{
			if (this.FontSize == fontSize)
			{
				return;
			}
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			bool isDataChanged = false;

			NodeRender NodeRender = NodeRender.GetInstance();

			if (fontSize == FontUtil.DefaultFontSize)
			{
				this.NodeModel.FontSize = 0;
				isDataChanged = true;
			}
			else if (fontSize < 8)
			{
				this.NodeModel.FontSize = 0;
				fontSize = FontUtil.DefaultFontSize;
				isDataChanged = true;
			}
            else
            {
				this.NodeModel.FontSize = (int)fontSize;
				isDataChanged = true;
			}
			this.FontSize = fontSize;
			// Every text attribute run takes the new size, so runs with their own size are also
			// overwritten.
			SetEditorFontSize(fontSize);
			configContentText(GetMinNodeWidth());

			if (needRefreshMap)
			{
				Map.RenderWithFocusNode(this);
			}

			if (isDataChanged && needSaveData)
			{
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}
        private void SetEditorFontSize(double fontSize)
        {
			if (TextEditor.TextAttributeInfos != null)
			{
				foreach (var attr in TextEditor.TextAttributeInfos)
				{
					attr.FSize = fontSize;
				}
			}
		}
		/// <summary>
		/// Only the four named alignments are stored as themselves; Justify and any other value are
		/// stored as Default. The node is laid out again, rendered and saved even though this
		/// method has no needSaveData flag.
		/// </summary>
		private void SetAlignment(TextAlignment alignment,bool needCheckModifyState = true)
		{
			if (_textAlignment != alignment)
			{
				var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
				FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
				_textAlignment = alignment;

				switch (alignment)
				{
					case TextAlignment.Left:
						NodeModel.Alignment = MMTextAlignment.Left;
						break;
					case TextAlignment.Right:
						NodeModel.Alignment = MMTextAlignment.Right;
						break;
					case TextAlignment.Center:
						NodeModel.Alignment = MMTextAlignment.Center;
						break;
					default:
						NodeModel.Alignment = MMTextAlignment.Default;
						break;
				}
				if (TextEditor != null)
				{
					TextEditor.Alignment = _textAlignment;
				}
				configContentText(GetMinNodeWidth());

				Render();

				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (needCheckModifyState && this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
			}
		}

		/// <summary>
		/// The undo colour is parsed from the model's stored string before the change, so undo
		/// restores the previous override. The colour WithUndo methods, like the others, do nothing
		/// at all when the map has no undo manager.
		/// </summary>
		public void SetBackColorWithUndo(SolidColorBrush backColor,bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoColor = Common.Utils.ColorBrushFromRGBAString(NodeModel.ContentColor);
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetBackColor(backColor, needSaveData, needRender, needCheckModifyState); }, () => { SetBackColor(undoColor, needSaveData, needRender, needCheckModifyState); });
			}
		}

		public void SetTextColorWithUndo(SolidColorBrush textColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoColor = Common.Utils.ColorBrushFromRGBAString(NodeModel.TextColor);
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetTextColor(textColor, needSaveData, needRender, needCheckModifyState); }, () => { SetTextColor(undoColor, needSaveData, needRender, needCheckModifyState); });
			}
		}

		public void SetBorderColorWithUndo(SolidColorBrush borderColor, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoColor = Common.Utils.ColorBrushFromRGBAString(NodeModel.BorderColor);
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetBorderColor(borderColor, needSaveData, needRender, needCheckModifyState); }, () => { SetBorderColor(undoColor, needSaveData, needRender, needCheckModifyState); });
			}
		}

		public void SetBorderTypeWithUndo(MMBorderType borderType, bool needSaveData = true, bool needRender = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoType = NodeModel.BorderType;
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetBorderType(borderType, needSaveData, needRender, needCheckModifyState); }, () => { SetBorderType(undoType, needSaveData, needRender, needCheckModifyState); });
			}
		}

		public void SetFontWithUndo(Typeface font,int fontStyleIndex,bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoFont = LoadTypeFace(NodeModel);
				int undoFontStyleIndex = NodeModel.FontStyle;
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetFont(font, fontStyleIndex,needRefreshMap, needSaveData, needCheckModifyState); }, () => { SetFont(undoFont, undoFontStyleIndex,needRefreshMap, needSaveData, needCheckModifyState); });
			}
		}

		/// <summary>
		/// The previous size is read from the model, where 0 means default; it is turned into the
		/// actual default size so that undoing calls SetFontSize with a real size.
		/// </summary>
		public void SetFontSizeWithUndo(double fontSize, bool needRefreshMap, bool needSaveData = true, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				double undoFontSize = NodeModel.FontSize;
				if (undoFontSize < 8)
				{
					undoFontSize = FontUtil.DefaultFontSize;
				}
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetFontSize(fontSize,needRefreshMap, needSaveData, needCheckModifyState); }, () => { SetFontSize(undoFontSize,needRefreshMap, needSaveData, needCheckModifyState); });
			}
		}

		public void SetAlignmentWithUndo(TextAlignment alignment, bool needCheckModifyState = true)
		{
			if (this.Map.MapModel.UndoMG != null)
			{
				var undoAligment = LoadTexAligment(NodeModel);
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SetAlignment(alignment, needCheckModifyState); }, () => { SetAlignment(undoAligment, needCheckModifyState); });
			}
		}

		public void SetStrikeThroughWithUndo(bool isStrikeThrough)
		{
		}

		public void SetUnderlineWithUndo(bool isStrikeThrough)
		{
			Action action = () =>
			{
				return;
			};
			RecordUndoForEditorInfo(action);
		}

		/// <summary>
		/// Runs an editor action through the editor's own undo handling. With needSave, the action
		/// is bracketed by an empty-do/save-undo entry and a save-do/empty-undo entry, so the model
		/// is saved after both redo and undo of the editor change.
		/// </summary>
		public void RecordUndoForEditorInfo(Action action, bool needSave = false)
		{
			if (needSave && this.Map.MapModel.UndoMG != null)
			{
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { }, () => { this.SaveData(); });
			}
			TextEditor.RunUndoActionOutOfEditing(this.Map.MapModel.UndoMG, action);
			if (needSave && this.Map.MapModel.UndoMG != null)
			{
				this.Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => { this.SaveData(); }, () => { });
			}
		}

		/// <summary>
		/// A null attribute or an unknown change type is ignored.
		/// </summary>
		public void SetWholeAttribute(FormulaCommons.CustomAttribute attribute, FormulaCommons.AttributeChangeType changeType, bool needSave = false)
		{
			if (attribute == null || changeType == AttributeChangeType.AttributeChangeTypeUnknown)
			{
				return;
			}
			RecordUndoForEditorInfo(() => 
			{
				TextEditor.UpdateWholeCustomAttributeWithoutUndo(attribute, changeType);
			}, needSave);
		}

		/// <summary>
		/// Root nodes edit with formula processing disabled. A node created with a table starts
		/// editing inside the table; otherwise all text is selected. Without a Map only the flags
		/// are set.
		/// </summary>
		public void StartEdting(bool isTableInit = false ,bool isPopShow = false )
		{
			IsEditing = true;
			TextEditor.IsEdting = true;
			if (this.Map != null)
			{
				if (this.Map.RootNode == this)
				{
					TextEditor.FormulaProgressEnable = false;
				}
				else
				{
					TextEditor.FormulaProgressEnable = true;
				}
				TextEditor.Container = Map;
				this.Map.CurrentEditNode = this;
				if (isTableInit)
                {
                    TextEditor.InitEditWithTable();
                }
                else
                {
					TextEditor.SelectAll(isPopShow);
				}

				CheckCanInsertFormula();
                this.Map.HideNewBtn();
            }
            this.Map.HideNewBtn();
            Render();
		}

		/// <summary>
		/// Reads the editor content back into the model and leaves edit mode. The snapshot is taken
		/// first so the check pool holds the text as it was before this edit.
		/// </summary>
		public void EndEdting(bool needFocus=true)
		{
			var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
			FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(this.NodeModel?.MapModel, new List<NodeModel> { preNodeModel });
			ReadTextEditorContent();

			IsEditing = false;
			TextEditor.IsEdting = false;

			// If the node has no map, or belongs to a different map than the one shown, the
			// content is only saved. The focus, name and rendering steps below are skipped.
			if (this.Map == null|| !Map.MapModel.Identifier.Equals(NodeModel.MapIdentifier))
            {
				DataInstanceManager.DataTransactionChangeAction(() =>
				{
					SaveData();
					if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
					{
						FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
					}
				});
				return;
            }

			// Keyboard focus moves to the map so later key presses reach it rather than the editor
			// that just closed.
			var focusedElement = Keyboard.FocusedElement;
			Map.Focus();
			Keyboard.Focus(Map);
			this.Map.CurrentEditNode = null;
			
			CheckCanInsertFormula();

			focusedElement = Keyboard.FocusedElement;

			DataInstanceManager.DataTransactionChangeAction(() =>
			{
                try
                {
                    SaveData();
                    if (this.Map != null && this.Map.DatabaseType == DatabaseType.SQLite)
                    {
                        FileModifyCheckManager.GetInstance().CheckFileModifyState(this.NodeModel?.MapModel, this.Map.DatabaseType, ModifyPriority.Comman);
                    }
                    // Runs in the same transaction as the node save, so the map title follows
                    // edits to the root node (or to a flow chart node, see UpdateMapModelName).
                    UpdateMapModelName();
                }
                catch(Exception)
                {
                    throw;
                }
			});
			// If the parent hides its children, no render or refocus is done, and the attribute
			// popup is left as it is.
			if(NodeModel?.ParentNodeModel?.HideSubNode == true)
            {
				return;
            }
			if (needFocus)
            {
				Map.RenderWithFocusNode(this);
			}
			else
            {
				Map.Render();
			}
            CustomizePopup.Close();
        }

		/// <summary>
		/// Copies the editor's links, text attributes, background and foreground colour runs and
		/// mark lines into the model, then lets the base class save the rest. Links are replaced by
		/// a new collection; the other model collections are cleared and refilled in place, so an
		/// empty editor list leaves the model list empty.
		/// </summary>
		public override void SaveData()
		{
			// Starts from null so that an editor without links leaves the model with no link
			// collection rather than stale entries.
			NodeModel.LinkModels = null;
			if (TextEditor.LinkInfos != null)
			{
				try
				{
                    NodeModel.LinkModels = new ObservableCollection<Business.BusinessModel.Model.LinkModel>();
                    foreach (var itLinkInfo in TextEditor.LinkInfos)
                    {
                        Business.BusinessModel.Model.LinkModel itLinkModel = Convertor.ConvertLinkInfoToLinkModel(itLinkInfo);
                        NodeModel.LinkModels.Add(itLinkModel);
                    }
                }
                catch (Exception ex)
                {
					this.Dispatcher.Invoke(() =>
					{
						TrackedMessage message = new TrackedMessage("保存链接数据失败！", MessageType.Exception, ex);
						EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
						MessageBox.Show(ex.Message);
					});
                }
			}
			if (NodeModel.TextAttributeModels != null)
			{
				NodeModel.TextAttributeModels.Clear();
			}
			if (TextEditor.TextAttributeInfos != null)
			{
				try
				{
					foreach (var itTextAttributeInfo in TextEditor.TextAttributeInfos)
					{
						if (itTextAttributeInfo != null)
						{
							Business.BusinessModel.Model.TextAttributeModel itTextAttributeModel = Convertor.ConvertTextAttributeInfoToTextAttributeModel(itTextAttributeInfo);
							NodeModel.TextAttributeModels.Add(itTextAttributeModel);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("保存文本字体相关数据时出错！", ex);
				}
			}
			if (NodeModel.BgColorModels != null)
			{
				NodeModel.BgColorModels.Clear();
			}
			if (TextEditor.BgColorInfos != null)
			{
				try
				{
					foreach (var itBgColorInfo in TextEditor.BgColorInfos)
					{
						if (itBgColorInfo != null)
						{
							Business.BusinessModel.Model.BgColorModel itBgColorModel = Convertor.ConvertBgColorInfoToBgColorModel(itBgColorInfo);
							NodeModel.BgColorModels.Add(itBgColorModel);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("保存文本背景色数据时出错！", ex);
				}
			}
			if (NodeModel.FgColorModels != null)
			{
				NodeModel.FgColorModels.Clear();
			}
			if (TextEditor.FgColorInfos != null)
			{
				try
				{
					foreach (var itFgColorInfo in TextEditor.FgColorInfos)
					{
						if (itFgColorInfo != null)
						{
							Business.BusinessModel.Model.FgColorModel itFgColorModel = Convertor.ConvertFgColorInfoToFgColorModel(itFgColorInfo);
							NodeModel.FgColorModels.Add(itFgColorModel);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("保存文本前景色数据时出错！", ex);
				}
			}
			if (NodeModel.MarkLineModels != null)
			{
				NodeModel.MarkLineModels.Clear();
			}
			if (TextEditor.MarkLineInfos != null)
			{
				try
				{
					foreach (var itMarkLineInfo in TextEditor.MarkLineInfos)
					{
						Business.BusinessModel.Model.MarkLineModel itMarkLineModel = Convertor.ConvertMarkLineInfoToMarkLineModel(itMarkLineInfo);
						NodeModel.MarkLineModels.Add(itMarkLineModel);
					}
				}
				catch (Exception ex)
				{
                    Logger.LogException("保存文本自定义标线数据时出错！", ex);
                }
			}
			base.SaveData();
		}

		/// <summary>
		/// Keeps the map's name equal to its main node text. In ordinary maps only the root node
		/// does this, with empty text becoming a fixed placeholder name. In flow charts any node
		/// does it, but only while the map still has its fixed default name and the text is not
		/// empty.
		/// </summary>
		public void UpdateMapModelName()
		{
			var nodeModel = NodeModel;
			var mapModel = nodeModel?.MapModel;
			if (mapModel == null)
			{
				return;
			}
			bool isFreestyle = mapModel.ItemType == MMItemType.FlowChart;

			if (!isFreestyle && !mapModel.RootNodeIdentifier.Equals(nodeModel.Identifier))
			{
				return;
			}

			string text = nodeModel.NodeString;
			if (isFreestyle)
			{
				if (!mapModel.Name.Equals("新建流程图"))
                {
					text = null;
                }
				if (string.IsNullOrEmpty(text))
                {
					return;
                }
			}
			else
			{
				if (string.IsNullOrEmpty(text))
				{
					text = "未命名";
				}
			}

			// Names are cut to their first 50 characters; an 80-character root text gives a
			// 50-character name.
			if (text.Length > 50)
			{
				text = text.Substring(0, 50);
			}
			if (mapModel.Name.Equals(text))
			{
				return;
			}
			mapModel.Name = text;
			// Raises the map's modify priority to at least one step below Comman and stamps the
			// modify time, then saves the map and updates its workspace's modify time in one
			// transaction.
			if (mapModel.ModifyPriority < ModifyPriority.Comman - 1)
			{
				mapModel.ModifyPriority = ModifyPriority.Comman - 1;
			}
			mapModel.ModifyTime = Common.Utils.GetCurrentTimeStamp();
			DataInstanceManager.DataTransactionChangeAction(() =>
			{
				MapRepository mapRepository = new MapRepository(DatabaseType.SQLite);
				mapRepository.SaveToDatabase(mapModel);
				mapRepository.UpdateMapsWorkspaceModifyTime(mapModel);
			});

			// Published after the save is queued so listeners can refresh displayed map names.
			EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<MapNameChangedEvent>().Publish(mapModel);
		}

        /// <summary>
        /// The replace range arrives as start and end positions and is turned into start and length
        /// for the editor: start 3, end 7 becomes start 3, length 4. A null range becomes a default
        /// Range.
        /// </summary>
        public void InsertLatex(string latex, int movefor ,Range replaceRange = default(Range),bool isAssoicate = false)
        {
			replaceRange = replaceRange ?? new Range();
			LatexInfo info = new LatexInfo(latex, new Range(replaceRange.Start, replaceRange.End - replaceRange.Start), movefor);
            TextEditor.InsertFormulaWithUndo(info, isAssoicate);
        }

		/// <summary>
		/// Same start/end to start/length conversion as InsertLatex, for plain text.
		/// </summary>
		public void InsertStr(string str, Range replaceRange)
		{
			TextEditor.InsertTextWithUndo(str, new Range(replaceRange.Start, replaceRange.End - replaceRange.Start));
		}

		/// <summary>
		/// Selection and hover states change only the outline ring, so these overrides redraw with
		/// renderEditor false and leave the editor's drawing as it is.
		/// </summary>
		public override void Select()
		{
			base.Select();
			Render(false);
		}

		public override void UnSelect()
		{
			base.UnSelect();
			Render(false);
		}

		public override void Hover()
		{
			base.Hover();
			Render(false);
		}

		public override void UnHover()
		{
			base.UnHover();
			Render(false);
		}

        /// <summary>
        /// Redraws the node's own drawing: the optional highlight ring, the border shape filled
        /// with the background, the root shadow, then the editor and marks, and finally the base
        /// class content. DisableRender skips all of it.
        /// </summary>
        public override void Render(bool renderEditor = true)
        {
            if (DisableRender == true)
            {
                return;
            }
            DrawingContext dc = RenderOpen();
            MaterialDrawer MaterialDrawer = NodeRender.GetInstance().MaterialDrawer;
            // Selected wins over hovered. The selected ring is one pixel thinner than _hoverGap
            // and uses a bluer, semi-transparent colour; hovered uses the full gap and a lighter
            // blue.
            if (this.Selected || Horvered)
            {
                double gap = _hoverGap;
                Brush color = null;
                if (this.Selected)
                {
                    gap = _hoverGap - 1;
                    color = new SolidColorBrush(Color.FromArgb(130, 100, 130, 240));
                }
                else
                {
                    color = new SolidColorBrush(Color.FromArgb(130, 68, 192, 255));
                }
                System.Windows.Rect rect = getBorderRect(gap);
                dc.PushGuidelineSet(GenerateGuidelines(rect.Location, rect.Size));
                // Brushes and pens are frozen before use, as WPF allows for objects that will not
                // change; this avoids change tracking on the drawing resources.
                if (color.CanFreeze)
                {
                    color.Freeze();
                }
                Pen Pen = new Pen(color, gap);
                if (Pen.CanFreeze)
                {
                    Pen.Freeze();
                }
                MaterialDrawer.DrawRoundedRectangle(rect, _BorderRadius, Brushes.Transparent, Pen, dc);
            }
            Point location = ContentRect.Location;
            Size size = ContentRect.Size;
            dc.PushGuidelineSet(GenerateGuidelines(location, size));
            Pen p = new Pen(BorderColor, BorderWidth);
            if (p.CanFreeze)
            {
                p.Freeze();
            }

            // The Default shape is a rounded rectangle with _BorderRadius, and the other five
            // types use their own MaterialDrawer shapes. All of them fill with the same background
            // brush.
            switch (NodeModel.BorderType)
            {
                case MMBorderType.Default:
                    MaterialDrawer.DrawRoundedRectangle(ContentRect, _BorderRadius, BackColor, p, dc);
                    break;
                case MMBorderType.Ellipes:
                    MaterialDrawer.DrawOval(ContentRect, _backColor, p, dc);
                    break;
                case MMBorderType.Circle:
                    MaterialDrawer.DrawCircle(ContentRect, _backColor, p, dc);
                    break;
                case MMBorderType.Rounded:
                    MaterialDrawer.DrawCircleRect(ContentRect, _backColor, p, dc);
                    break;
                case MMBorderType.Diamend:
                    MaterialDrawer.DrawDiamend(this.ContentRect, _backColor, p, dc);
                    break;
                case MMBorderType.Document:
                    MaterialDrawer.DrawDocument(ContentRect, _backColor, p, dc);
                    break;
            }

            // Only the map's root node, and only when it has no parent node, gets the shape
            // shadow.
            if (Map != null && this == Map.RootNode && ParentNode == null)
            {
                //绘制阴影
                DrawShapeShadow(dc);
            }
            dc.Close();

            if (renderEditor)
            {
                RenderEditor(null);
            }

            base.Render();
        }

        /// <summary>
        /// Draws the same shape, shadow and editor content into an external drawing context. The
        /// highlight ring is not drawn, and the shadow can be switched off through bShapeShadow.
        /// </summary>
        public override void RenderInContext(DrawingContext context, bool bShapeShadow = true)
        {
            MaterialDrawer MaterialDrawer = NodeRender.GetInstance().MaterialDrawer;

            #region draw background;
            Point location = ContentRect.Location;
            Size size = ContentRect.Size;
            context.PushGuidelineSet(GenerateGuidelines(location, size));
            Pen p = new Pen(BorderColor, BorderWidth);
            if (p.CanFreeze)
            {
                p.Freeze();
            }

            switch (NodeModel.BorderType)
            {
                case MMBorderType.Default:
                    MaterialDrawer.DrawRoundedRectangle(ContentRect, _BorderRadius, BackColor, p, context);
                    break;
                case MMBorderType.Ellipes:
                    MaterialDrawer.DrawOval(ContentRect, _backColor, p, context);
                    break;
                case MMBorderType.Circle:
                    MaterialDrawer.DrawCircle(ContentRect, _backColor, p, context);
                    break;
                case MMBorderType.Rounded:
                    MaterialDrawer.DrawCircleRect(ContentRect, _backColor, p, context);
                    break;
                case MMBorderType.Diamend:
                    MaterialDrawer.DrawDiamend(this.ContentRect, _backColor, p, context);
                    break;
                case MMBorderType.Document:
                    MaterialDrawer.DrawDocument(this.ContentRect, _backColor, p, context);
                    break;
            }
            #endregion

            if (Map != null && this == Map.RootNode && ParentNode == null && bShapeShadow)
            {
                DrawShapeShadow(context);
            }

            RenderEditor(context);

            base.RenderInContext(context, bShapeShadow);
        }

        /// <summary>
        /// Places the editor and the mark visuals inside ContentRect, then draws them either live
        /// (context null) or into the given context. With no mark style, the icons and text are
        /// centred as one block: ContentRect from x 100, 200 wide, text 120 wide and no icons gives
        /// iconX 140, with the editor starting just after the icons.
        /// </summary>
        private void RenderEditor(DrawingContext context)
        {
            double toltolSize = 0;
            double ToltolHeight = 0;

            double iconX = 0;
            double iconY = 0;
            if (MarkStyle == MAP_NODE_MARK_STYLE.None)
            {
                //没标记的情况
                toltolSize = m_contentSize.Width + m_iconsSize.Width;
                ToltolHeight = m_contentSize.Height + m_iconsSize.Height;

                //重新定位标记位置
                iconX = ContentRect.Location.X + (ContentRect.Width - toltolSize) / 2;
                iconY = ContentRect.Location.Y + (ContentRect.Height - m_iconsSize.Height) / 2;

                TextEditor.Location = new System.Windows.Point(iconX + m_iconsSize.Width, ContentRect.Location.Y + (ContentRect.Height - m_contentSize.Height) / 2);
            }
            else if (MarkStyle == MAP_NODE_MARK_STYLE.GroupMark)
            {
                //组标记情况
                toltolSize = m_contentSize.Width;//去掉了m_iconsSize.Width
                // In group mark style the mark sits centred above the text, two pixels below the
                // top. When a rank box exists the text is pushed down by MarkIconMargin to make
                // room for it.
                double MarkIconMarginOffset = 0;
                if (RankBox != null)
                {
                    MarkIconMarginOffset = MarkIconMargin;//标记风格为第三种的时候标记下方有多带约10的留白需要减去MarkIconMargin
                    ToltolHeight = m_contentSize.Height + MarkIconMarginOffset;
                }
                else
                {
                    ToltolHeight = m_contentSize.Height;//去掉了m_iconsSize.Height
                }

                //重新定位标记位置
                iconX = ContentRect.Location.X + (ContentRect.Width - m_iconsSize.Width) / 2;
                iconY = ContentRect.Location.Y + 2;

                this.TextEditor.Location = new System.Windows.Point(ContentRect.Location.X + (ContentRect.Width - toltolSize) / 2, ContentRect.Location.Y + MarkIconMarginOffset + (ContentRect.Height - ToltolHeight) / 2);
            }
            else if (MarkStyle == MAP_NODE_MARK_STYLE.SingelMark)
            {
                //单标记模式
                toltolSize = m_contentSize.Width + m_iconsSize.Width;
                ToltolHeight = m_contentSize.Height + m_iconsSize.Height;

                //重新定位标记位置
                iconX = ContentRect.Location.X + (ContentRect.Width - toltolSize) / 2;
                iconY = ContentRect.Location.Y + (ContentRect.Height - m_iconsSize.Height) / 2;

                this.TextEditor.Location = new System.Windows.Point(iconX + m_iconsSize.Width, ContentRect.Location.Y + (ContentRect.Height - m_contentSize.Height) / 2);
            }
            else
            {
                toltolSize = m_contentSize.Width + m_iconsSize.Width;
                ToltolHeight = m_contentSize.Height + m_iconsSize.Height;

                iconX = ContentRect.Location.X + (ContentRect.Width - toltolSize) / 2;
                iconY = ContentRect.Location.Y + (ContentRect.Height - m_iconsSize.Height) / 2;

                this.TextEditor.Location = new System.Windows.Point(iconX + m_iconsSize.Width, ContentRect.Location.Y + (ContentRect.Height - m_contentSize.Height) / 2);
            }


            // The margin is added once here for the icon row. Group mark style removes it again
            // before placing its box, because that box is centred rather than placed after a gap.
            iconX += MarkIconMargin;
            if (context == null)
            {
                this.TextEditor.Render(this.m_contentSize);
                if (MarkStyle == MAP_NODE_MARK_STYLE.None)
                {
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(ContentRect.X - 1, ContentRect.Y - 2);
                        RankBox.Render();
                    }
                }
                else if (MarkStyle == MAP_NODE_MARK_STYLE.GroupMark)
                {
                    iconX -= MarkIconMargin;
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(iconX, iconY);
                        RankBox.Render();
                    }
                }
                else if (MarkStyle == MAP_NODE_MARK_STYLE.SingelMark)
                {
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(iconX, iconY);
                        RankBox.Render();
                    }
                }
                else
                {
                    // Icon mark style lays the icons left to right starting at iconX, each one
                    // placed at the running position and then moving it by its own width.
                    foreach (var itVisual in _markIcons)
                    {
                        itVisual.Location = new Point(iconX, iconY);
                        itVisual.Render();
                        iconX += itVisual.Size.Width;
                    }
                }
            }
            else
            {
                this.TextEditor.RenderInContext(context, this.m_contentSize);
                if (MarkStyle == MAP_NODE_MARK_STYLE.None)
                {
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(ContentRect.X - 1, ContentRect.Y - 2);
                        RankBox.RenderInContext(context);
                    }
                }
                else if (MarkStyle == MAP_NODE_MARK_STYLE.GroupMark)
                {
                    iconX -= MarkIconMargin;
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(iconX, iconY);
                        RankBox.RenderInContext(context);
                    }
                }
                else
                {
                    // When drawing into a context, this branch serves both the single mark and
                    // icon mark styles: the icons are drawn in a row and a rank box, if any,
                    // follows after the last icon.
                    foreach (var itVisual in _markIcons)
                    {
                        itVisual.Location = new Point(iconX, iconY);
                        itVisual.RenderInContext(context);
                        iconX += itVisual.Size.Width;
                    }
                    if (RankBox != null)
                    {
                        RankBox.Location = new Point(iconX, iconY);
                        RankBox.RenderInContext(context);
                    }
                }
            }
        }
        
        /// <summary>
        /// Diamond and document shapes fall to the default case and get no shadow. Rounded shapes
        /// use a radius of half the content height to match their pill outline.
        /// </summary>
        private void DrawShapeShadow(DrawingContext dc)
        {
            switch (NodeModel.BorderType)
            {
                default:
                    break;
                case MMBorderType.Default:
                    ShapeDrawer.DrawRoundRectangleGradientBorder(dc, ContentRect, _BorderRadius);
                    break;
                case MMBorderType.Ellipes:
                    ShapeDrawer.DrawOvalGradientBorder(dc, ContentRect);
                    break;
                case MMBorderType.Circle:
                    ShapeDrawer.DrawOvalGradientBorder(dc, ContentRect);
                    break;
                case MMBorderType.Rounded:
                    ShapeDrawer.DrawRoundRectangleGradientBorder(dc, ContentRect, ContentRect.Height / 2);
                    break;
            }
        }
        /// <summary>
        /// Connectors leave from the bottom centre in vertical layout and from the right middle in
        /// horizontal layout. Any other layout uses the bottom centre, the same as vertical.
        /// </summary>
        public override Point GetDrawLineStartPoint()
        {
            double x = 0;
            double y = 0;
            if (this.Map.MapModel.LayoutType == PageLayoutType.Vertical)
            {
                x = this.Width / 2 + Location.X;
                y = Location.Y + Height;
            }
            else if (this.Map.MapModel.LayoutType == PageLayoutType.Horizontal)
            {
                x = Location.X + this.Width;
                y = Location.Y + this.Height / 2;
            }
            else
            {
                x = this.Width / 2 + Location.X;
                y = Location.Y + Height;
            }

            return MakePoint(x, y);
        }

        /// <summary>
        /// Counterpart of GetDrawLineStartPoint: lines arrive at the top centre, or at the left
        /// middle in horizontal layout.
        /// </summary>
        public override Point GetDrawLineEndPoint()
        {
            double x = 0;
            double y = 0;
            if (this.Map.MapModel.LayoutType == PageLayoutType.Vertical)
            {
                x = this.Width / 2 + Location.X;
                y = Location.Y;
            }
            else if (this.Map.MapModel.LayoutType == PageLayoutType.Horizontal)
            {
                x = Location.X;
                y = Location.Y + this.Height / 2;
            }
            else
            {
                x = this.Width / 2 + Location.X;
                y = Location.Y;
            }

            return MakePoint(x, y);
        }

        /// <summary>
        /// Returns an empty rectangle when not editing. Otherwise it builds a 40x40 rectangle
        /// around the caret, clamped at zero: caret at (10, 50) gives left 0, top 30.
        /// </summary>
        public Rect GetCaretVisibleRect()
		{
			System.Windows.Rect visibleRect = new Rect();

                if (IsEditing)
                {
				VisualTextEditor textEditor = TextEditor;
				// When a table is active, only its editing cell's editor has a caret. If no cell
				// is editing, the mouse position over the map is used instead.
				VisualTable table = TextEditor.ActiveVisual as VisualTable;
				if (table != null)
				{
					textEditor = null;
                        if (table.ActiveCell != null && table.ActiveCell.OnEditing)
                        {
						textEditor = table.ActiveCell.Editor;
                        }
                    }
				Point position = new Point();
				if (textEditor != null)
				{
					position = textEditor.EditPosition;
					double cherHeight = textEditor.GetCaretHeight();
					// A caret position of zero or below on either axis means there is none yet, so
					// the middle of the editor is used. Otherwise the point is moved down by half
					// the caret height to its vertical centre.
					if (position.X <= 0 || position.Y <= 0)
					{
						position = new Point(textEditor.Location.X + textEditor.Size.Width / 2, textEditor.Location.Y + textEditor.Size.Height / 2);
					}
					else
					{
						position = new Point(position.X, position.Y+ cherHeight/2);
					}
				}
				else if (this.Map != null)
				{
					position = Mouse.GetPosition(this.Map);
				}
				double left = Math.Max(position.X - HorizonGap, 0);
				double top = Math.Max(position.Y - VerticalGap, 0);
				visibleRect = new Rect(left, top, HorizonGap*2, VerticalGap*2);
			}

			return visibleRect;
		}
	}
}
