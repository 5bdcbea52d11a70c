/*
 * Draws the selection highlight, records and restores full editor snapshots for undo, builds the
 * text used for word association, and merges two adjacent formulas. GetCurrentEditorContentInfo
 * captures the text, caret position, formula and table blocks, selection, active visual and the
 * formatting lists into an EditorContentInfo. ReadEditorContentInfo puts such a snapshot back: it
 * reconciles the visual children first, then replaces the lists, re-renders, and reselects.
 * RunAndRegisterUndoAction takes a snapshot before an action and registers its restore as the undo
 * delegate, inside a transaction. RunUndoActionOutOfEditing wraps a change made elsewhere in two
 * entries that restore content without touching caret or selection.
 */
using FormulaCommons;
using FormulaTextEditor.Drawer;
using FormulaTextEditor.Drawer.TextLayout;
using Infrastucture;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MindMath.Controls;

using System.Windows.Automation.Peers;
using ClipboardDropDataTypeEnum = FormulaCommons.ClipboardDropDataTypeEnum;
using System.Runtime.Remoting.Channels;
using static System.Double;
using System.Collections;

using Business.BusinessModel;
using System.Windows.Threading;

using Newtonsoft.Json;

namespace FormulaTextEditor.Visuals
{
    public partial class VisualTextEditor : EditorInnerVisual
    {
        #region 渲染选中区域

        /// <summary>
        /// Redraws SelectionVisual from rects given in content coordinates, shifting each by
        /// contentOffset and truncating to whole pixels, one pixel higher and wider. Example: rect
        /// (10.3, 5.6, 20.7×14.2) with contentOffset (2, 3) gives X = (int)12.8 = 12, Y = (int)8.6
        /// − 1 = 7, width 20 + 1 = 21, height 14 + 2 = 16.
        /// </summary>
        public void RenderSelection(List<Rect> rects)
        {
            using (DrawingContext dc = ((DrawingVisual)SelectionVisual).RenderOpen())
            {
                if (rects != null && rects.Count > 0)
                {
                    // 确保值为INT
                    foreach (Rect rect in rects)
                    {
                        Rect curRect = new Rect(
                            new Point((int)(contentOffset.X + rect.X + 0.5), (int)(contentOffset.Y + rect.Y)-1),
                            new Size((int)rect.Width+1, (int)rect.Height+2)
                            );

                        // Guidelines half a pixel outside the rectangle's edges keep its borders
                        // on device pixels.
                        dc.PushGuidelineSet(GenerateGuidelines(curRect.Location, curRect.Size));
                        dc.DrawRectangle(SelectionColor, null, curRect);
                    }
                }
                else
                {
                    // RenderOpen replaces the previous drawing, so this branch erases any earlier
                    // highlight and leaves only a transparent 1×1 rectangle at the origin.
                    dc.DrawRectangle(new SolidColorBrush(Colors.Transparent), null, new Rect(0, 0, 1, 1)); //修改画背景的BUG
                }
            }
            // Called after the using block has closed the drawing context, so the new selection
            // content is in place when the editor renders.
            Render(Size);
        }

        /// <summary>
        /// Builds one X pair and one Y pair of guides just outside the box. Example: location (12,
        /// 7) and size 21×16 give X guides 11.5 and 33.5 and Y guides 6.5 and 23.5.
        /// </summary>
        protected GuidelineSet GenerateGuidelines(Point location, Size size)
        {
            GuidelineSet guidelines = new GuidelineSet();

            guidelines.GuidelinesX.Add(location.X - 0.5);
            guidelines.GuidelinesX.Add(location.X + size.Width + 0.5);

            guidelines.GuidelinesY.Add(location.Y - 0.5);
            guidelines.GuidelinesY.Add(location.Y + size.Height + 0.5);

            return guidelines;
        }

        #endregion
        #region Undo,Redo

        /// <summary>
        /// Takes the before-state snapshot itself and passes it on. Any exception raised while
        /// doing so is dropped here without logging.
        /// </summary>
        public void RunAndRegisterUndoAction(Action action)
        {
            try
            {
                EditorContentInfo originInfo = GetCurrentEditorContentInfo();

                RunAndRegisterUndoAction(action, originInfo);

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// originInfo is the state that undo restores, so callers that use this overload must
        /// capture it before the content changes. The action is handed to UndoMG as the do
        /// delegate. The restore delegate calls ReadEditorContentInfo with onEditing left true, so
        /// caret, selection and active block come back too.
        /// </summary>
        public void RunAndRegisterUndoAction(Action action, EditorContentInfo originInfo)
        {
            void RunAndRegisterUndoOneAction()
            {
                // The first delegate performs the action itself, and the second delegate restores
                // the snapshot taken before the action.
                UndoMG.RunAndRegisterUndoAction(() =>
                {
                    action.Invoke();
                },
                () =>
                {
                    ReadEditorContentInfo(originInfo);
                });
                // Raised after each registration so subscribers see the new undo entry; nothing
                // happens when no handler is attached.
                UpdateUndoInfo?.Invoke();
            }

            try
            {
                // When a transaction is already open, as with a nested call, the entry joins it so
                // the outer operation undoes as one step. Otherwise this call opens and closes its
                // own transaction around the single entry.
                if (UndoMG.isInTransection)
                {
                    RunAndRegisterUndoOneAction();
                }
                else
                {
                    UndoMG.beginTransaction();
                    RunAndRegisterUndoOneAction();
                    UndoMG.endTransaction();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("VisualTextEditor--->RunAndRegisterUndoAction--->An exception occurs !", ex);
            }
        }

        /// <summary>
        /// 外部修改，撤销栈不入栈
        /// </summary>
        /// <param name="undoMG"></param>
        /// <param name="action"></param>
        public void RunUndoActionOutOfEditing(MMUndoManager undoMG, Action action)
        {
            try
            {
                // Before-state of the externally made change, taken before the action runs.
                EditorContentInfo info = GetCurrentEditorContentInfo();
                bool init = true;
                // First entry: an empty do delegate and an undo that restores the before-state
                // with onEditing false. That restores content only, leaving the insert location,
                // selection, active block and the UpdateUndoInfo event alone.
                undoMG.RunAndRegisterUndoAction(() =>
                {
                }, () =>
                {
                    ReadEditorContentInfo(info, false);
                });
                // The action runs outside any undo delegate. No transaction is opened here, and
                // undoMG may be a manager other than this editor's UndoMG.
                action();
                EditorContentInfo currentInfo = GetCurrentEditorContentInfo();
                // Second entry: its do delegate restores the after-state. Because init starts
                // true, the first invocation of that delegate only clears the flag, and only later
                // invocations reapply currentInfo. Its undo delegate is empty, because undoing
                // goes through the first entry.
                undoMG.RunAndRegisterUndoAction(() =>
                {
                    if (!init)
                    {
                        ReadEditorContentInfo(currentInfo, false);
                    }
                    init = false;
                }, () =>
                {
                });
            }
            catch (Exception e)
            {
                Logger.LogException("任务执行失败", e);
            }
        }
        /// <summary>
        /// Restores a snapshot made by GetCurrentEditorContentInfo. With onEditing false, only
        /// content and formatting are restored; the insert location, selection, active block,
        /// selected blocks and the UpdateUndoInfo event are skipped.
        /// </summary>
        private void ReadEditorContentInfo(EditorContentInfo contentInfo, Boolean onEditing = true)
        {
            try
            {
                if (onEditing)
                {
                    // Holds the snapshot's caret position only until UpdateContentRender has run;
                    // it is reset to -1 right after.
                    m_insertLocationBeforeIME = contentInfo.InsertLocation;
                }
                // A snapshot of an empty editor leaves Text unset, so null and empty both restore
                // as an empty string.
                if (!string.IsNullOrEmpty(contentInfo.Text))
                {
                    m_originalText = contentInfo.Text;
                }
                else
                {
                    m_originalText = "";
                }

                // UpdateFormulaVisual compares the new blocks against the current Formulas, so it
                // must run before Formulas is replaced further down; otherwise stale formula
                // visuals would stay in TextVisual.Children. A null atom list restores as no
                // formulas.
                List<FormulaBlock> newFormulaList = new List<FormulaBlock>();
                if (contentInfo.FormulaAtoms != null)
                {
                    newFormulaList = (from f in contentInfo.FormulaAtoms select f.GetFormulaAtom()).ToList();
                    UpdateFormulaVisual(newFormulaList);
                }
                else
                {
                    UpdateFormulaVisual(new List<FormulaBlock>());
                }

                // Same ordering for tables: Tables is still the old list while UpdateTableVisual
                // diffs against it, and it is reset only on the next line.
                List<TableBlock> newTableList = new List<TableBlock>();
                if (contentInfo.TableAtoms != null)
                {
                    newTableList = (from t in contentInfo.TableAtoms select t.GetTableBlock()).ToList();
                    UpdateTableVisual(newTableList);
                }
                else
                {
                    UpdateTableVisual(new List<TableBlock>());
                }
                Tables = new List<TableBlock>();
                // Each formatting list is rebuilt from the items' Clone() results rather than
                // holding the snapshot's own instances; a null or empty list in the snapshot
                // yields an empty list.
                LinkInfos = new List<LinkInfo>();
                if (contentInfo.LinkInfos != null && contentInfo.LinkInfos.Count > 0)
                {
                    LinkInfos = (from l in contentInfo.LinkInfos select l.Clone()).ToList();
                }
                FgColorInfos = new List<FgColorInfo>();
                if (contentInfo.FgColorInfos != null && contentInfo.FgColorInfos.Count > 0)
                {
                    FgColorInfos = (from i in contentInfo.FgColorInfos select i.Clone() as FgColorInfo).ToList(); ;
                }
                BgColorInfos = new List<BgColorInfo>();
                if (contentInfo.BgColorInfos != null && contentInfo.BgColorInfos.Count > 0)
                {
                    BgColorInfos = (from i in contentInfo.BgColorInfos select i.Clone() as BgColorInfo).ToList(); ;
                }
                TextAttributeInfos = new List<TextAttributeInfo>();
                if (contentInfo.TextAttributeInfos != null && contentInfo.TextAttributeInfos.Count > 0)
                {
                    TextAttributeInfos = (from i in contentInfo.TextAttributeInfos select i.Clone() as TextAttributeInfo).ToList(); ;
                }
                MarkLineInfos = new List<MarkLineInfo>();
                if (contentInfo.MarkLineInfos != null && contentInfo.MarkLineInfos.Count > 0)
                {
                    MarkLineInfos = (from i in contentInfo.MarkLineInfos select i.Clone() as MarkLineInfo).ToList(); ;
                }
                // Formulas and Tables are filled only now, after the visual children have been
                // reconciled.
                Formulas = new List<FormulaBlock>();
                Formulas.AddRange(newFormulaList);
                Tables.AddRange(newTableList);

                if (onEditing)
                {
                    //选中关系要重新内部计算
                    Boolean fillActiveElement = false;
                    // A stored selection range is used only while the editor is editing; otherwise
                    // the selection becomes an empty Range.
                    if (IsEdting)
                    {
                        _SelectedRange = new Range(contentInfo.SelectedRange.Start, contentInfo.SelectedRange.Length);
                    }
                    else
                    {
                        _SelectedRange = new Range();
                    }
                    //激活编辑状态...
                    EditorVisual newActiveVisual = contentInfo.ActiveVisual;
                    // The snapshot's active visual is reactivated only when editing, when it
                    // differs from the current one, and when Equals still matches it to a formula
                    // or table in the restored lists.
                    if (newActiveVisual != null && IsEdting && newActiveVisual != this.ActiveVisual)
                    {
                        foreach (FormulaBlock block in Formulas)
                        {
                            if (block.Formula.Equals(newActiveVisual))
                            {
                                fillActiveElement = true;
                                break;
                            }
                        }
                        if (!fillActiveElement)
                        {
                            foreach (TableBlock block in Tables)
                            {
                                if (block.Table.Equals(newActiveVisual))
                                {
                                    fillActiveElement = true;
                                    break;
                                }
                            }
                        }
                    }
                    // Three outcomes. A matched block is activated through ChangeActiveBlock. A
                    // current active visual that differs from the snapshot's is deactivated and
                    // cleared; this also covers an unmatched or null snapshot visual. A current
                    // visual equal to the snapshot's is activated again.
                    if (fillActiveElement)
                    {
                        ChangeActiveBlock(newActiveVisual, Direction.None, true);
                    }
                    else if (ActiveVisual != null && ActiveVisual != newActiveVisual)
                    {
                        ActiveVisual.Inactive(true);
                        ActiveVisual = null;
                    }
                    else if (ActiveVisual != null)
                    {
                        ActiveVisual.Active(true, false);
                    }
                }

                // Lays out the restored content while m_insertLocationBeforeIME still holds the
                // snapshot's caret position; the field is reset to -1 after the layout.
                UpdateContentRender("");
                m_insertLocationBeforeIME = -1;
                if (onEditing)
                {
                    //选中公式重新设定处理
                    if (contentInfo.SelectedFormulaAtoms != null && IsEdting)
                    {
                        List<FormulaBlock> selectedFormulas = (from f in contentInfo.SelectedFormulaAtoms
                                                               select SelectFormulaBlock(f)).ToList();
                        _SelectedFormulas = selectedFormulas;
                    }
                    // Selected tables are rebuilt the same way, but always marked fully covered
                    // (SelectCoverType.All).
                    if (contentInfo.SelectedTableAtoms != null && IsEdting)
                    {
                        List<TableBlock> selectedTables = (from t in contentInfo.SelectedTableAtoms
                                                           select SelectTableBlock(t)).ToList();
                        _SelectedTables = selectedTables;
                    }
                    // Applies the restored range to the freshly laid-out content, then notifies
                    // undo listeners.
                    SelectByRange(_SelectedRange);
                    UpdateUndoInfo?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("读取编辑器信息失败", ex);
            }

            // Turns a stored atom into a selected block, carrying over how far the original
            // formula's selection covered it.
            FormulaBlock SelectFormulaBlock(FormulaOrderAtom atom)
            {
                FormulaBlock block = atom.GetFormulaAtom();
                block.Formula.IsSelected = true;
                block.Formula.SelectCoverType = atom.FormulaAtom.Formula.SelectCoverType;
                block.Formula.ConfigSelection(false);
                return block;
            }

            // Turns a stored table atom into a block marked as wholly selected.
            TableBlock SelectTableBlock(TableOrderAtom atom)
            {
                TableBlock block = atom.GetTableBlock();
                block.Table.IsSelected = true;
                block.Table.SelectCoverType = SelectCoverType.All;
                return block;
            }
        }
        #endregion

        /// <summary>
        /// When the active visual is a table, the table computes the rectangle. Otherwise the
        /// rectangle starts at the left content edge (Location.X + Margin.X) just below the caret
        /// line (EditPosition.Y + Caret.Height), is 5 high, and is at least 5 wide. Example:
        /// Location.X 100 and EditPosition.X 102 give width max(2, 5) = 5.
        /// </summary>
        public Rect GetCompositionRect()
        {
            VisualTable vt = ActiveVisual as VisualTable;
            if (vt != null)
            {
                return vt.GetCompositionRect();
            }
            return new Rect(Location.X + Margin.X, EditPosition.Y + Caret.Height, Math.Max(EditPosition.X - Location.X, 5), 5);
        }

        /// <summary>
        /// Recurses into the active table cell's own editor while that cell is being edited;
        /// otherwise returns this editor's own bounds.
        /// </summary>
        public Rect GetEditorRect()
        {
            VisualTable vt = ActiveVisual as VisualTable;
            if (vt != null && vt.ActiveCell != null && vt.ActiveCell.OnEditing)
            {
                return vt.ActiveCell.Editor.GetEditorRect();
            }
            return new Rect(Location, Size);
        }

        #region 关联

        /// <summary>
        /// Returns null with no edit place, and empty strings while a formula or table is active.
        /// Otherwise it takes up to 30 characters before the caret but starts just after the
        /// nearest formula in that window, and prefixes that formula's associate text. Example:
        /// caret 50 with formulas at 35 and 42 gives a window of 20..50. The formula at 42 wins,
        /// start becomes 43, and originText is the 7 characters at 43..49.
        /// </summary>
        public AssociateTextInfo GetAssosiateText()
        {
            if (_EditPlace == null)
            {
                return null;
            }
            //初始化联想数据
            string associateText = "";
            string originText = "";

            //联想词逻辑处理
            if (ActiveVisual == null)
            {
                int cursorLocation = _EditPlace.LocationCount();
                int endLoction = Math.Min(m_originalText.Length, cursorLocation);
                // The window is clamped at 0, so near the start of the text it is shorter than 30.
                int startLocation = Math.Max(0, endLoction - 30);
                FormulaBlock findFormulaBlock = null;
                if (Formulas != null && Formulas.Count > 0)
                {
                    foreach (FormulaBlock block in Formulas)
                    {
                        // A formula takes one position in the text (see the one-character removal
                        // in CombineFormula), so the text used starts one past the latest formula
                        // inside the window.
                        if (block.Location >= startLocation && block.Location < endLoction)
                        {
                            if (findFormulaBlock == null || findFormulaBlock.Location < block.Location)
                            {
                                findFormulaBlock = block;
                            }
                        }
                    }
                }
                if (findFormulaBlock != null)
                {
                    startLocation = findFormulaBlock.Location + 1;
                }
                // With the caret at position 0 the window is empty and both strings stay empty;
                // start never passes end because a found formula lies below endLoction.
                if (endLoction > 0)
                {
                    originText = m_originalText.Substring(startLocation, endLoction - startLocation);
                    associateText = originText;
                }
                if (findFormulaBlock != null)
                {
                    associateText = findFormulaBlock.Formula.GetAssociateText() + originText;
                }
                // Recorded on every call, so it becomes null when no formula precedes the caret in
                // the window.
                m_lastAssociateFormula = findFormulaBlock;
            }
            AssociateTextInfo info = new AssociateTextInfo
            {
                AssociateText = associateText,
                OriginText = originText
            };
            return info;
        }

        /// <summary>
        /// 判断是否需要发送到联想词，发送的话返回true，交由联想词处理
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private Boolean SendHotKeyToAssociateForm(KeyEventArgs e)
        {
            // Null when no handler is attached, which counts as not handled. With several
            // handlers, only the last one's return value is seen.
            Boolean? result = AssociateFormProgressEvent?.Invoke(e);
            if (result == true)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// 获取当前思维导图节点的编辑状态
        /// </summary>
        /// <returns></returns>
        private EditorContentInfo GetCurrentEditorContentInfo()
        {
            // Empty text, formulas, tables and selections are left unset in the snapshot;
            // ReadEditorContentInfo treats each null as empty. The formatting lists are always
            // created, skipping null items.
            EditorContentInfo contentInfo = new EditorContentInfo();
            // A new Range is made, so later changes to _SelectedRange do not alter the snapshot.
            contentInfo.SelectedRange = new Range(_SelectedRange.Start, _SelectedRange.Length);
            int insertLocation = 0;
            if (_EditPlace != null)
            {
                insertLocation = _EditPlace.LocationCount();
            }
            contentInfo.InsertLocation = insertLocation;
            if (!string.IsNullOrEmpty(m_originalText))
            {
                contentInfo.Text = m_originalText;
            }
            IEnumerable<FormulaOrderAtom> formulaAtoms = from f in Formulas select f.CloneToOrderAtom();
            if (formulaAtoms != null && formulaAtoms.Any())
            {
                contentInfo.FormulaAtoms = formulaAtoms.ToList();
            }
            if (_SelectedFormulas != null)
            {
                IEnumerable<FormulaOrderAtom> atoms = from f in _SelectedFormulas select f.CloneToOrderAtom();
                if (atoms != null && atoms.Any())
                {
                    contentInfo.SelectedFormulaAtoms = atoms.ToList();
                }
            }
            IEnumerable<TableOrderAtom> tableAtoms = from t in Tables select t.CloneToOrderAtom();
            if (tableAtoms != null && tableAtoms.Any())
            {
                contentInfo.TableAtoms = tableAtoms.ToList();
            }
            if (_SelectedTables != null)
            {
                IEnumerable<TableOrderAtom> atoms = from t in _SelectedTables select t.CloneToOrderAtom();
                if (atoms != null && atoms.Any())
                {
                    contentInfo.SelectedTableAtoms = atoms.ToList();
                }
            }
            // The active visual is stored as a reference, not as an atom; on restore it is matched
            // by Equals against the rebuilt blocks.
            contentInfo.ActiveVisual = this.ActiveVisual;
            contentInfo.LinkInfos = new List<LinkInfo>();
            if (LinkInfos != null && LinkInfos.Count > 0)
            {
                foreach (LinkInfo info in LinkInfos)
                {
                    contentInfo.LinkInfos.Add(info.Clone());
                }
            }
            contentInfo.FgColorInfos = new List<FgColorInfo>();
            if (FgColorInfos != null && FgColorInfos.Count > 0)
            {
                foreach (FgColorInfo info in FgColorInfos)
                {
                    if (info != null)
                    {
                        contentInfo.FgColorInfos.Add(info.Clone() as FgColorInfo);
                    }
                }
            }
            contentInfo.BgColorInfos = new List<BgColorInfo>();
            if (BgColorInfos != null && BgColorInfos.Count > 0)
            {
                foreach (BgColorInfo info in BgColorInfos)
                {
                    if (info != null)
                    {
                        contentInfo.BgColorInfos.Add(info.Clone() as BgColorInfo);
                    }
                }
            }
            contentInfo.TextAttributeInfos = new List<TextAttributeInfo>();
            if (TextAttributeInfos != null && TextAttributeInfos.Count > 0)
            {
                foreach (TextAttributeInfo info in TextAttributeInfos)
                {
                    if (info != null)
                    {
                        contentInfo.TextAttributeInfos.Add(info.Clone() as TextAttributeInfo);
                    }
                }
            }
            contentInfo.MarkLineInfos = new List<MarkLineInfo>();
            if (MarkLineInfos != null && MarkLineInfos.Count > 0)
            {
                foreach (MarkLineInfo info in MarkLineInfos)
                {
                    if (info != null)
                    {
                        contentInfo.MarkLineInfos.Add(info.Clone() as MarkLineInfo);
                    }
                }
            }
            return contentInfo;
        }

        /// <summary>
        /// Two-way diff by Formula.Equals against the current Formulas. New formulas not yet
        /// present are added to TextVisual.Children, current ones absent from the new list are
        /// removed, and shared ones are left in place. Each pass compares every pair, so the cost
        /// grows with the product of the two list sizes.
        /// </summary>
        private void UpdateFormulaVisual(List<FormulaBlock> formulas)
        {
            foreach (FormulaBlock formulaAtom in formulas)
            {
                Boolean exist = false;
                foreach (FormulaBlock block in Formulas)
                {
                    if (formulaAtom.Formula.Equals(block.Formula))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    TextVisual.Children.Add(formulaAtom.Formula);
                }
            }
            foreach (FormulaBlock block in Formulas)
            {
                Boolean exist = false;
                foreach (FormulaBlock formulaAtom in formulas)
                {
                    if (block.Formula.Equals(formulaAtom.Formula))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    TextVisual.Children.Remove(block.Formula);
                }
            }
        }

        /// <summary>
        /// Same two-way diff for table visuals, matching by Table.Equals against the current
        /// Tables.
        /// </summary>
        private void UpdateTableVisual(List<TableBlock> tables)
        {
            foreach (TableBlock tableBlock in tables)
            {
                Boolean exist = false;
                foreach (TableBlock block in Tables)
                {
                    if (tableBlock.Table.Equals(block.Table))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    TextVisual.Children.Add(tableBlock.Table);
                }
            }
            foreach (TableBlock block in Tables)
            {
                Boolean exist = false;
                foreach (TableBlock tableBlock in tables)
                {
                    if (block.Table.Equals(tableBlock.Table))
                    {
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    TextVisual.Children.Remove(block.Table);
                }
            }
        }

        #endregion

        #region 公式

        /// <summary>
        /// 合并公式（光标左右），用在编辑区域内直接写LaTeX公式
        /// </summary>
        private void CombineFormula()
        {
            // Needs at least two formulas, with the caret between them. The formula at caret − 1
            // is the left, main one and the one at the caret is the right one. Example: caret 8
            // pairs formulas at 7 and 8.
            if (Formulas != null && Formulas.Count >= 2)
            {
                int location = _EditPlace.LocationCount();
                FormulaBlock mainFormulaBlock = null;
                FormulaBlock secondFormulaBlock = null;
                foreach (FormulaBlock item in Formulas)
                {
                    if (item.Location == location - 1)
                    {
                        mainFormulaBlock = item;
                    }
                    else if (item.Location == location)
                    {
                        secondFormulaBlock = item;
                    }
                }
                if (mainFormulaBlock != null && secondFormulaBlock != null)
                {
                    // A true result means the two formulas lie under different link or formatting
                    // entries, so nothing is merged.
                    if (CheckFormulaNeedCombine(mainFormulaBlock, secondFormulaBlock))
                    {

                        return;
                    }
                    int currentLocation;
                    // currentLocation receives the caret position inside the merged formula; a
                    // null result leaves everything unchanged.
                    FormulaBlock combinedBlock = CombineTwoFormula(mainFormulaBlock, secondFormulaBlock, out currentLocation);
                    if (combinedBlock != null)
                    {
                        // Both source blocks are removed and the merged block is added. Then the
                        // right formula's one-character slot in the text is deleted, the caret is
                        // placed inside the merged formula, and that formula is activated.
                        removeFormula(secondFormulaBlock);
                        removeFormula(mainFormulaBlock);
                        AddFormulaAtom(combinedBlock);
                        Range removeText = new Range(secondFormulaBlock.Location, 1);
                        RemoveText(removeText, false, false);
                        combinedBlock.Formula.SetCaretLocation(currentLocation);
                        ChangeActiveBlock(combinedBlock.Formula, Direction.None, true);
                    }
                }
            }
        }

        /// <summary>
        /// Checks links, text attributes, background colours, foreground colours and mark lines in
        /// that order, using the first entry whose range contains each location. Returns true as
        /// soon as the left formula has an entry that is not the same object (by !=) as the right
        /// formula's entry. Example: a link covering 7 but not 8 blocks a merge of formulas at 7
        /// and 8. An entry only on the right does not block.
        /// </summary>
        private Boolean CheckFormulaNeedCombine(FormulaBlock mainFormulaBlock, FormulaBlock secondFormulaBlock)
        {
            if (mainFormulaBlock != null)
            {
                int mainLoc = mainFormulaBlock.Location;
                int secondLoc = secondFormulaBlock.Location;
                LinkInfo mainLinkInfo = LinkInfos?.Find(p => p.LinkRange.ContainLocation(mainLoc));
                LinkInfo secondLinkInfo = LinkInfos?.Find(p => p.LinkRange.ContainLocation(secondLoc));
                if (mainLinkInfo != null && mainLinkInfo != secondLinkInfo)
                {
                    return true;
                }
                TextAttributeInfo mainTextAttributeInfo = TextAttributeInfos?.Find(p => p.Range.ContainLocation(mainLoc));
                TextAttributeInfo secondTextAttributeInfo = TextAttributeInfos?.Find(p => p.Range.ContainLocation(secondLoc));
                if (mainTextAttributeInfo != null && mainTextAttributeInfo != secondTextAttributeInfo)
                {
                    return true;
                }
                BgColorInfo mainBgColorInfo = BgColorInfos?.Find(p => p.Range.ContainLocation(mainLoc));
                BgColorInfo secondBgColorInfo = BgColorInfos?.Find(p => p.Range.ContainLocation(secondLoc));
                if (mainBgColorInfo != null && mainBgColorInfo != secondBgColorInfo)
                {
                    return true;
                }
                FgColorInfo mainFgColorInfo = FgColorInfos?.Find(p => p.Range.ContainLocation(mainLoc));
                FgColorInfo secondFgColorInfo = FgColorInfos?.Find(p => p.Range.ContainLocation(secondLoc));
                if (mainFgColorInfo != null && mainFgColorInfo != secondFgColorInfo)
                {
                    return true;
                }
                MarkLineInfo mainMarkLineInfo = MarkLineInfos?.Find(p => p.Range.ContainLocation(mainLoc));
                MarkLineInfo secondMarkLineInfo = MarkLineInfos?.Find(p => p.Range.ContainLocation(secondLoc));
                if (mainMarkLineInfo != null && mainMarkLineInfo != secondMarkLineInfo)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
