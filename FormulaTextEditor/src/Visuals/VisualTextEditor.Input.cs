/*
 * Routes host keyboard, text, mouse, IME and clipboard input into the editor while it is editing.
 * AttachContainer subscribes to the host's preview events when editing starts and unsubscribes
 * when it ends; each handler forwards to a Process method and marks the event handled only when
 * that method accepts it. Every entry point first hands input to a table with a captured cell,
 * then to an active formula, and only otherwise edits the plain text, its caret and its selection.
 * m_mouseTarget remembers which of the editor, a formula or a table took the left-button press, so
 * later moves and the release reach the same target. Copy keeps a static snapshot of the rich
 * content beside the text put on the system clipboard, and paste restores that snapshot only while
 * the clipboard still holds the same text.
 */
using Business.BusinessModel;
using FormulaCommons;
using FormulaTextEditor.Controls;
using FormulaTextEditor.Data;
using FormulaTextEditor.Drawer.TextLayout;
using Infrastucture;
using MindMath.Controls;
using MindMath.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FormulaTextEditor.Visuals
{
    public partial class VisualTextEditor : EditorInnerVisual
    {
        #region 宿主输入

        /// <summary>
        /// Host whose preview events are currently subscribed, or null when detached;
        /// AttachContainer compares against it so handlers are never added twice, and mouse
        /// positions are measured relative to it.
        /// </summary>
        private IKeyboardOwner m_attachedContainer;
        /// <summary>
        /// Receiver of the current left-button press (this editor, a Formula or a VisualTable), or
        /// null when no drag is under way; the move and up handlers ignore events while it is null.
        /// </summary>
        private object m_mouseTarget;

        /// <summary>
        /// 编辑时接收宿主的键盘、鼠标输入，结束编辑时断开
        /// </summary>
        private void AttachContainer()
        {
            // The wanted host is m_container only while editing and null otherwise, which means
            // detach; when it already matches the attached host the call returns early, so
            // repeated calls with no state change do nothing.
            IKeyboardOwner target = m_isEdting ? m_container : null;
            if (target == m_attachedContainer)
            {
                return;
            }
            // The previous host is unsubscribed before switching, so only one host at a time
            // drives this editor.
            if (m_attachedContainer != null)
            {
                m_attachedContainer.PreviewKeyDown -= Container_PreviewKeyDown;
                m_attachedContainer.PreviewTextInput -= Container_PreviewTextInput;
                m_attachedContainer.PreviewMouseLeftButtonDown -= Container_PreviewMouseLeftButtonDown;
                m_attachedContainer.PreviewMouseMove -= Container_PreviewMouseMove;
                m_attachedContainer.PreviewMouseLeftButtonUp -= Container_PreviewMouseLeftButtonUp;
            }
            m_attachedContainer = target;
            if (target != null)
            {
                target.PreviewKeyDown += Container_PreviewKeyDown;
                target.PreviewTextInput += Container_PreviewTextInput;
                target.PreviewMouseLeftButtonDown += Container_PreviewMouseLeftButtonDown;
                target.PreviewMouseMove += Container_PreviewMouseMove;
                target.PreviewMouseLeftButtonUp += Container_PreviewMouseLeftButtonUp;
            }
        }

        /// <summary>
        /// Preview events reach the editor before the host's own handling; Handled is set only when
        /// ProcessKeyDown used the key, so unused keys keep routing to the host.
        /// </summary>
        private void Container_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ProcessKeyDown(e))
            {
                e.Handled = true;
            }
        }

        private void Container_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (ProcessTextInput(e.Text))
            {
                e.Handled = true;
            }
        }

        private void Container_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the attached host, the same space ProcessMouseDown
            // tests against Location and Region; on acceptance the host captures the mouse so
            // moves and the release keep arriving while dragging outside it.
            if (ProcessMouseDown(e.GetPosition(m_attachedContainer), e.ClickCount))
            {
                e.Handled = true;
                m_attachedContainer.CaptureMouse();
            }
        }

        private void Container_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves are forwarded only while a press target exists and the left button is still
            // held.
            if (m_mouseTarget != null && e.LeftButton == MouseButtonState.Pressed)
            {
                ProcessMouseMove(e.GetPosition(m_attachedContainer));
                e.Handled = true;
            }
        }

        private void Container_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_mouseTarget != null)
            {
                // The host is read into a local before ProcessMouseUp runs its callbacks, and
                // capture is released on that host.
                IKeyboardOwner container = m_attachedContainer;
                ProcessMouseUp();
                e.Handled = true;
                container?.ReleaseMouseCapture();
            }
        }

        #endregion

        #region 键盘

        /// <summary>
        /// 处理按键，返回是否已处理。表格单元格、公式编辑中时先交给它们
        /// </summary>
        internal bool ProcessKeyDown(KeyEventArgs e)
        {
            // Not editing: returns false so the host handles the key normally.
            if (!m_isEdting)
            {
                return false;
            }
            // A captured table cell gets every key first; if the table does not use it, the caret
            // leaves the table to the text position after it (Index + 1). True is returned either
            // way, so the host never sees that key.
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                if (!table.ProcessKeyDown(e))
                {
                    LeaveActiveBlock(table.Index + 1);
                }
                return true;
            }
            // SendHotKeyToAssociateForm gets the key before shortcuts and caret keys; if it takes
            // the key, nothing else here runs.
            if (FormulaProgressEnable && SendHotKeyToAssociateForm(e))
            {
                return true;
            }
            // With Alt held WPF reports Key.System and puts the real key in SystemKey;
            // ImeProcessed means the input method is consuming the key, so it is left unhandled
            // for the composition.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.ImeProcessed)
            {
                return false;
            }
            // Modifier state is read from the static Keyboard, not from the event.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Ctrl shortcuts are tried before formula keys, so Ctrl+A, C, X, V, Z and Y also work
            // inside a formula; Ctrl with any other key falls through, so Ctrl+Left still moves
            // one character.
            if (ctrl && ProcessShortcut(key))
            {
                return true;
            }
            // Inside a formula every remaining key goes to ProcessFormulaKey and its result is
            // returned, so the plain-text cases below are not reached.
            if (ActiveVisual is Formula formula)
            {
                return ProcessFormulaKey(formula, key, shift);
            }
            switch (key)
            {
                case Key.Left:
                    MoveHorizontal(-1, shift);
                    return true;
                case Key.Right:
                    MoveHorizontal(1, shift);
                    return true;
                case Key.Up:
                    MoveVertical(-1, shift);
                    return true;
                case Key.Down:
                    MoveVertical(1, shift);
                    return true;
                case Key.Home:
                    // Ctrl+Home and Ctrl+End go to the whole text's start (0) or end
                    // (m_originalText.Length); without Ctrl they go to the current line's bounds
                    // from _EditPlace; Shift extends the selection.
                    MoveTo(ctrl ? 0 : _EditPlace.GetLineStart(), shift);
                    return true;
                case Key.End:
                    MoveTo(ctrl ? m_originalText.Length : _EditPlace.GetLineEnd(), shift);
                    return true;
                case Key.Back:
                    // true deletes before the caret, false after it.
                    DeleteText(true);
                    return true;
                case Key.Delete:
                    DeleteText(false);
                    return true;
                case Key.Enter:
                    // Shift+Enter breaks the line; Enter alone finishes editing.
                    if (shift)
                    {
                        InputText("\n");
                    }
                    else
                    {
                        EndEditing?.Invoke();
                    }
                    return true;
                case Key.Escape:
                    EndEditing?.Invoke();
                    return true;
            }
            // Other keys, letters among them, return false so they arrive later as text input.
            return false;
        }

        /// <summary>
        /// Returns true for each listed key even when the action finds nothing to do (Copy with no
        /// selection, Undo with an empty stack), so those Ctrl combinations are always swallowed.
        /// </summary>
        private bool ProcessShortcut(Key key)
        {
            switch (key)
            {
                case Key.A:
                    // Inside a formula Ctrl+A selects only the formula's source and redraws the
                    // formula; otherwise the whole text is selected.
                    if (ActiveVisual is Formula formula)
                    {
                        formula.SelectAllSource();
                        formula.Render();
                    }
                    else
                    {
                        SelectAll(false);
                    }
                    return true;
                case Key.C:
                    Copy();
                    return true;
                case Key.X:
                    Cut();
                    return true;
                case Key.V:
                    Paste();
                    return true;
                case Key.Z:
                    Undo();
                    return true;
                case Key.Y:
                    Redo();
                    return true;
                case Key.B:
                    // Bold, italic and underline apply only to a plain-text selection; see
                    // ToggleAttribute.
                    ToggleAttribute(AttributeChangeType.TextBold);
                    return true;
                case Key.I:
                    ToggleAttribute(AttributeChangeType.TextItalic);
                    return true;
                case Key.U:
                    ToggleAttribute(AttributeChangeType.TextUnderline);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 处理输入的文字（控制字符除外）
        /// </summary>
        internal bool ProcessTextInput(string text)
        {
            // Returns false when not editing or for null or empty text, leaving the event to the
            // host.
            if (!m_isEdting || string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Control characters other than tab are dropped, e.g. "a\bb" becomes "ab"; if nothing
            // is left the input is declined, so line breaks come only from Shift+Enter in
            // ProcessKeyDown.
            text = new string(text.Where(c => !char.IsControl(c) || c == '\t').ToArray());
            if (text.Length == 0)
            {
                return false;
            }
            // A captured table cell's editor, then an active formula, take the text before the
            // plain text does; the formula inserts into its own source and is redrawn with no
            // composition text.
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.ProcessTextInput(text);
                return true;
            }
            if (ActiveVisual is Formula formula)
            {
                formula.InsertText(text);
                UpdateContentRender("");
                return true;
            }
            // Insertion comes before the associate step, because GetAssosiateText reads the text
            // before the caret, which must already include this input.
            InputText(text);
            ProgressAssociate();
            return true;
        }

        /// <summary>
        /// 以文字替换选中内容（没有选中时在光标处插入），可撤销
        /// </summary>
        internal void InputText(string text)
        {
            // Any open attribute popup and toggle tip are closed before the text changes;
            // insertion replaces the selection and is registered for undo.
            Container?.CloseCustomAttributePop();
            Container?.HideToggleTip();
            InsertTextWithUndo(text, null);
        }

        /// <summary>
        /// 公式模式下把光标前的文字交给联想；联想直接给出公式时插入它
        /// </summary>
        private void ProgressAssociate()
        {
            // Runs only when formula progress is enabled, the global formula mode is on and an
            // OnAssociate handler is attached.
            if (!FormulaProgressEnable || !FormulaConfiger.GetInstance().FormulaMode || OnAssociate == null)
            {
                return;
            }
            AssociateTextInfo info = GetAssosiateText();
            // A null info skips the handler; only a result carrying non-empty LaTeX is inserted as
            // a formula.
            LatexInfo latexInfo = info == null ? null : OnAssociate(info);
            if (latexInfo != null && !string.IsNullOrEmpty(latexInfo.Latex))
            {
                InsertFormulaWithUndo(latexInfo, true);
            }
        }

        /// <summary>
        /// With extend the first argument stays m_selectionAnchor, so the anchored end is kept and
        /// only the moving end jumps to location; without it both arguments are location, the same
        /// form MoveHorizontal uses to leave a bare caret.
        /// </summary>
        private void MoveTo(int location, bool extend)
        {
            SetSelection(extend ? m_selectionAnchor : location, location);
        }

        /// <summary>
        /// 左右移动光标；不扩展选中时遇到公式则进入公式
        /// </summary>
        private void MoveHorizontal(int step, bool extend)
        {
            // Without Shift an existing selection only collapses, to its left edge for Left and
            // its right edge for Right; e.g. selection 3..7 with Left leaves the caret at 3 and
            // moves no further.
            if (!extend && _SelectedRange.Length > 0)
            {
                int edge = step < 0 ? _SelectedRange.Start : _SelectedRange.End;
                SetSelection(edge, edge);
                return;
            }
            int caret = _EditPlace.Location;
            // A target outside 0..Length keeps the caret where it is and reports the direction
            // through CaretDontChangedWhileMove, e.g. Left at position 0.
            int target = caret + step;
            if (target < 0 || target > m_originalText.Length)
            {
                CaretDontChangedWhileMove?.Invoke(step < 0 ? Direction.Left : Direction.Right);
                return;
            }
            if (!extend)
            {
                // A formula occupies one text position at its Location. Moving right enters a
                // formula at the caret, moving left enters one at caret - 1; e.g. formula at 5 and
                // caret 6: Left gives target 5, which matches, and the formula is entered from the
                // right with Direction.Left.
                FormulaBlock block = Formulas.Find(f => f.Location == (step < 0 ? target : caret));
                if (block != null)
                {
                    ChangeActiveBlock(block.Formula, step < 0 ? Direction.Left : Direction.Right, true);
                    return;
                }
            }
            MoveTo(target, extend);
        }

        /// <summary>
        /// 上下移动光标，保持横坐标
        /// </summary>
        private void MoveVertical(int step, bool extend)
        {
            // A non-negative m_caretX is the column kept from earlier vertical moves; otherwise
            // the caret's own X is used. It is stored after the move, so repeated Up or Down keep
            // the column even across shorter lines.
            double x = m_caretX >= 0 ? m_caretX : _EditPlace.GetCaretRect().X;
            int target = _EditPlace.GetVerticalLocation(step, x);
            // A negative location means there is no line in that direction; the caret stays and
            // the direction is reported.
            if (target < 0)
            {
                CaretDontChangedWhileMove?.Invoke(step < 0 ? Direction.Up : Direction.Down);
                return;
            }
            MoveTo(target, extend);
            m_caretX = x;
        }

        /// <summary>
        /// 删除选中内容或光标前（后）一个字符，可撤销；删除后光标两侧的公式合并
        /// </summary>
        private void DeleteText(bool backward)
        {
            // A selection is deleted whole regardless of direction; otherwise Back removes
            // Range(caret - 1, 1) and Delete removes Range(caret, 1), e.g. caret 4 with Back
            // removes position 3.
            int caret = _EditPlace.Location;
            int start = caret;
            int length = 1;
            if (_SelectedRange.Length > 0)
            {
                start = _SelectedRange.Start;
                length = _SelectedRange.Length;
            }
            else if (backward)
            {
                // Back at position 0 and Delete at the end of the text do nothing.
                if (caret == 0)
                {
                    return;
                }
                start = caret - 1;
            }
            else if (caret >= m_originalText.Length)
            {
                return;
            }
            Container?.CloseCustomAttributePop();
            // Removal, caret placement and formula merging run as one undo action, so a single
            // undo reverts all three.
            RunAndRegisterUndoAction(() =>
            {
                RemoveTextAt(new Range(start, length));
                SetCaretSilently(start);
                CombineFormula();
            });
            // The empty argument means no IME composition text is drawn.
            UpdateContentRender("");
        }

        /// <summary>
        /// 编辑公式时的按键：左右键到边界、Enter、Esc 离开公式；删除空公式时去掉它
        /// </summary>
        private bool ProcessFormulaKey(Formula formula, Key key, bool shift)
        {
            // A formula that is not in Formulas declines the key, letting it reach the host.
            FormulaBlock block = Formulas.Find(f => f.Formula == formula);
            if (block == null)
            {
                return false;
            }
            switch (key)
            {
                case Key.Left:
                case Key.Right:
                    // MoveCaret returns false at the formula's edge; the caret then leaves to the
                    // position before the formula (Location) for Left or after it (Location + 1)
                    // for Right.
                    if (!formula.MoveCaret(key == Key.Left ? Direction.Left : Direction.Right, shift))
                    {
                        LeaveActiveBlock(key == Key.Left ? block.Location : block.Location + 1);
                    }
                    else
                    {
                        formula.Render();
                    }
                    return true;
                case Key.Home:
                case Key.End:
                    // Home and End move within the formula source, to 0 or to its length.
                    formula.SetCaretLocation(key == Key.Home ? 0 : formula.FormulaString.Length);
                    formula.Render();
                    return true;
                case Key.Back:
                case Key.Delete:
                    // When nothing was deleted and the formula is empty, the formula itself is
                    // removed from the text as an undoable action; when nothing was deleted but it
                    // still has content, the caret leaves it on the side of the key. The text is
                    // redrawn in every case.
                    bool deleted = key == Key.Back ? formula.DeleteBackward() : formula.DeleteForward();
                    if (!deleted && formula.FormulaString.Length == 0)
                    {
                        int location = block.Location;
                        // The formula is deactivated before its placeholder position is removed,
                        // so the active visual is not the block being deleted.
                        ChangeActiveBlock(null, Direction.None, false);
                        RunAndRegisterUndoAction(() =>
                        {
                            RemoveTextAt(new Range(location, 1));
                            SetCaretSilently(location);
                        });
                    }
                    else if (!deleted)
                    {
                        LeaveActiveBlock(key == Key.Back ? block.Location : block.Location + 1);
                    }
                    UpdateContentRender("");
                    return true;
                case Key.Up:
                case Key.Down:
                case Key.Enter:
                case Key.Escape:
                    // Up, Down, Enter and Escape all leave the formula and put the caret after it.
                    LeaveActiveBlock(block.Location + 1);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 切换选中文字的粗体、斜体或下划线
        /// </summary>
        private void ToggleAttribute(AttributeChangeType changeType)
        {
            // Acts only on a plain-text selection: nothing happens with an active formula or
            // table, or with no selection.
            if (ActiveVisual != null || _SelectedRange.Length <= 0)
            {
                return;
            }
            // The selection's current attribute is read, the chosen flag inverted and the result
            // applied, e.g. bold text becomes not bold; the shared CustomAttributeManager is then
            // refreshed by reading the selection again after the change.
            CustomAttribute attribute = GetCustomAttributeInSelectedRange(false);
            switch (changeType)
            {
                case AttributeChangeType.TextBold:
                    attribute.IsBold = !attribute.IsBold;
                    break;
                case AttributeChangeType.TextItalic:
                    attribute.IsItalic = !attribute.IsItalic;
                    break;
                case AttributeChangeType.TextUnderline:
                    attribute.IsUnderline = !attribute.IsUnderline;
                    break;
            }
            updateEditorWithCustomAttribute(attribute, changeType, false);
            CustomAttributeManager.ShareInstance().CustomAttribute = GetCustomAttributeInSelectedRange(false);
        }

        private void Undo()
        {
            // Undo and Redo act only when the stack allows it, then redraw and notify
            // UpdateUndoInfo.
            if (UndoMG.CanUndo())
            {
                UndoMG.Undo();
                UpdateContentRender("");
                UpdateUndoInfo?.Invoke();
            }
        }

        private void Redo()
        {
            if (UndoMG.CanRedo())
            {
                UndoMG.Redo();
                UpdateContentRender("");
                UpdateUndoInfo?.Invoke();
            }
        }

        #endregion

        #region 鼠标

        /// <summary>
        /// 编辑区域内按下鼠标：点在表格、公式上时进入它们，否则放置光标（Shift 扩展选中，双击选词）
        /// </summary>
        internal bool ProcessMouseDown(Point point, int clickCount)
        {
            // A press outside the editor's rectangle (Location, Region) in host coordinates is
            // declined so the host can handle it.
            if (!m_isEdting || !new Rect(Location, Region).Contains(point))
            {
                return false;
            }
            // Tables and formulas are hit-tested first, so a press on one goes to it rather than
            // to the text.
            EditorBlock block = HitEditorBlock(point);
            if (block is TableBlock tableBlock)
            {
                // The table is activated only when it is not already active, so a press inside the
                // active table keeps its state.
                if (ActiveVisual != tableBlock.Table)
                {
                    ChangeActiveBlock(tableBlock.Table, Direction.None, false);
                }
                tableBlock.Table.ProcessMouseDown(point, clickCount);
                m_mouseTarget = tableBlock.Table;
                UpdateContentRender("");
                return true;
            }
            if (block is FormulaBlock formulaBlock)
            {
                if (ActiveVisual != formulaBlock.Formula)
                {
                    ChangeActiveBlock(formulaBlock.Formula, Direction.None, false);
                }
                // The formula caret goes to the pressed point; a double click then selects the
                // whole formula source.
                formulaBlock.Formula.MoveCaretToPoint(point, false);
                if (clickCount >= 2)
                {
                    formulaBlock.Formula.SelectAllSource();
                }
                m_mouseTarget = formulaBlock.Formula;
                UpdateContentRender("");
                return true;
            }
            // A plain-text press deactivates any block. A double click selects the word and
            // returns without setting m_mouseTarget, so no drag selection follows it.
            ChangeActiveBlock(null, Direction.None, false);
            int location = GetLocationAt(point);
            if (clickCount >= 2)
            {
                SelectWord(location);
                return true;
            }
            // Shift+click extends from the stored anchor instead of placing a bare caret.
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            MoveTo(location, shift);
            m_mouseTarget = this;
            return true;
        }

        internal void ProcessMouseMove(Point point)
        {
            // Dragging in text selects from the anchor to the point under the mouse; SetSelection
            // is skipped while the caret position is unchanged.
            if (m_mouseTarget == this)
            {
                int location = GetLocationAt(point);
                if (location != _EditPlace.Location)
                {
                    SetSelection(m_selectionAnchor, location);
                }
            }
            else if (m_mouseTarget is Formula formula)
            {
                // Dragging inside a formula extends its selection (true) and redraws it.
                formula.MoveCaretToPoint(point, true);
                formula.Render();
            }
            else if (m_mouseTarget is VisualTable table)
            {
                table.ProcessMouseMove(point);
            }
        }

        /// <summary>
        /// 鼠标选择结束时通知选中的内容
        /// </summary>
        internal void ProcessMouseUp()
        {
            // The target is cleared before any notification, so code run from these callbacks sees
            // no drag in progress.
            object target = m_mouseTarget;
            m_mouseTarget = null;
            if (target == this)
            {
                // Only a text drag reports its final selection through OnContentSelected; a
                // formula drag reports nothing here.
                OnContentSelected?.Invoke(this, EditPosition, new Range(_SelectedRange.Start, _SelectedRange.Length));
            }
            else if (target is VisualTable table)
            {
                table.ProcessMouseUp();
            }
        }

        /// <summary>
        /// Converts a host point into layout coordinates by subtracting contentOffset before asking
        /// the layout for a text position.
        /// </summary>
        private int GetLocationAt(Point point)
        {
            Point offset = contentOffset;
            return TextLayout.GetLocationByPoint(new Point(point.X - offset.X, point.Y - offset.Y));
        }

        /// <summary>
        /// 选中位置处的单词；不是字母数字时选中该字符
        /// </summary>
        private void SelectWord(int location)
        {
            // The bounds spread left and right across word characters, e.g. in "ab cd" a press at
            // 4 gives start 3 and end 5, selecting "cd".
            int start = location;
            int end = location;
            while (start > 0 && GlyphRunTextLayout.IsWordChar(m_originalText[start - 1]))
            {
                start--;
            }
            while (end < m_originalText.Length && GlyphRunTextLayout.IsWordChar(m_originalText[end]))
            {
                end++;
            }
            // When neither neighbour is a word character the single character after location is
            // selected, e.g. "a, b" at 2 selects the space; at the end of the text the selection
            // stays empty.
            if (start == end && end < m_originalText.Length)
            {
                end++;
            }
            SetSelection(start, end);
            OnContentSelected?.Invoke(this, EditPosition, new Range(_SelectedRange.Start, _SelectedRange.Length));
        }

        /// <summary>
        /// 点（宿主坐标）处的公式或表格
        /// </summary>
        private EditorBlock HitEditorBlock(Point point)
        {
            // Blocks are placed against the line baseline: a formula's own baseline sits on it, so
            // its top is baseline minus block baseline, while a table's bottom sits on it. E.g.
            // line Y 10, BaseLine 20 and formula baseline 8 give top offset.Y + 22. The first
            // block containing the point wins.
            Point offset = contentOffset;
            foreach (GlyphRunLine line in TextLayout.GlyphRunLines)
            {
                foreach (EditorBlock block in line.Blocks.OfType<EditorBlock>())
                {
                    double top = offset.Y + line.Y + line.BaseLine - (block is FormulaBlock ? block.getBaseLine() : block.Height);
                    if (new Rect(offset.X + block.X, top, block.Width, block.Height).Contains(point))
                    {
                        return block;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 鼠标（未按下）所在处的链接及其区域
        /// </summary>
        public LinkInfo OnMouseMoveWithoutPress(Point point, out Rect rect)
        {
            // rect stays Empty whenever no link is returned.
            rect = Rect.Empty;
            // Without links, or before layout is done, there is nothing to hit-test.
            if (LinkInfos.Count == 0 || !m_layoutDone)
            {
                return null;
            }
            Point offset = contentOffset;
            Point p = new Point(point.X - offset.X, point.Y - offset.Y);
            // The line is picked by its vertical band in layout coordinates.
            GlyphRunLine line = TextLayout.GlyphRunLines.FirstOrDefault(l => p.Y >= l.Y && p.Y < l.Y + l.Height);
            if (line == null)
            {
                return null;
            }
            // Positions are scanned until one whose horizontal span [GetX(location), GetX(location
            // + 1)) contains the point; that position is converted to an original-text index with
            // ToOriginal before matching link ranges, and the first hit decides the result, a link
            // or null.
            for (int location = line.Location; location < line.TextEnd; location++)
            {
                if (p.X >= line.GetX(location) && p.X < line.GetX(location + 1))
                {
                    int original = TextLayout.ToOriginal(location);
                    LinkInfo link = LinkInfos.Find(l => l.LinkRange.ContainLocation(original));
                    if (link != null)
                    {
                        foreach (Rect r in TextLayout.GetRangeRects(link.LinkRange.Start, link.LinkRange.End))
                        {
                            // Each link rectangle is shifted back to host coordinates; a union
                            // with the initial Empty yields the first rectangle, so rect ends as
                            // the link's bounding box.
                            rect.Union(new Rect(r.X + offset.X, r.Y + offset.Y, r.Width, r.Height));
                        }
                    }
                    return link;
                }
            }
            return null;
        }

        #endregion

        #region 输入法

        public void OnIMEStartComposition()
        {
            // A captured table cell handles its own composition; any other active formula or table
            // ignores it here.
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.OnIMEStartComposition();
                return;
            }
            if (ActiveVisual != null)
            {
                return;
            }
            if (_SelectedRange.Length > 0)
            {
                // A selection is deleted first, so the composed text replaces it.
                DeleteText(true);
            }
            // Marks where composition text is shown; a negative value means no composition is
            // active.
            m_insertLocationBeforeIME = _EditPlace.Location;
        }

        /// <summary>
        /// 组字中的文字显示在插入点处（带下划线）
        /// </summary>
        public void OnIMEComposition(string text)
        {
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.OnIMEComposition(text);
                return;
            }
            if (ActiveVisual != null)
            {
                return;
            }
            // If composition arrives without a start notification, the insertion point is taken
            // now.
            if (m_insertLocationBeforeIME < 0)
            {
                m_insertLocationBeforeIME = _EditPlace.Location;
            }
            // The composition string is drawn at the insertion point; ending composition redraws
            // with an empty string to remove it.
            UpdateContentRender(text);
        }

        public void OnIMEEndComposition()
        {
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.OnIMEEndComposition();
                return;
            }
            // Only an active composition is cleared, after which the marker is reset to -1.
            if (m_insertLocationBeforeIME >= 0)
            {
                UpdateContentRender("");
                m_insertLocationBeforeIME = -1;
            }
        }

        /// <summary>
        /// 输入法确定了文字（随后作为文字输入到达）：与组字结束一样去掉组字显示
        /// </summary>
        public void OnIMEInput()
        {
            // The committed text arrives afterwards through ProcessTextInput, so only the
            // composition display needs clearing here.
            OnIMEEndComposition();
        }

        #endregion

        #region 剪贴板

        /// <summary>
        /// 编辑器内最近复制的内容及同时放入系统剪贴板的文字
        /// </summary>
        private static EditorContentInfo s_copiedContent;
        /// <summary>
        /// Static, so every editor instance shares the last copy and a paste into another editor
        /// can still restore the rich content.
        /// </summary>
        private static string s_copiedText;

        /// <summary>
        /// 复制选中内容：系统剪贴板放文字（公式为其 LaTeX），编辑器内保留公式、表格与文字属性
        /// </summary>
        private void Copy()
        {
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.Copy();
                return;
            }
            string text;
            if (ActiveVisual is Formula formula)
            {
                // A formula copy puts only its selected LaTeX on the clipboard and drops the rich
                // snapshot, so a later paste treats it as plain text.
                text = formula.GetSelectedLatex();
                s_copiedContent = null;
            }
            else
            {
                if (_SelectedRange.Length <= 0)
                {
                    return;
                }
                // The rich snapshot is taken first; the clipboard text then has each formula's
                // placeholder character replaced by its LaTeX.
                s_copiedContent = GetContentInRange(_SelectedRange);
                text = m_originalText.Substring(_SelectedRange.Start, _SelectedRange.Length);
                // Replacing from the highest location down keeps earlier offsets valid after a
                // one-character placeholder becomes longer LaTeX; e.g. selection start 10 with
                // formulas at 12 and 15 replaces offset 5 first and leaves offset 2 untouched.
                foreach (FormulaBlock block in _SelectedFormulas.OrderByDescending(f => f.Location))
                {
                    text = text.Remove(block.Location - _SelectedRange.Start, 1).Insert(block.Location - _SelectedRange.Start, block.Latex);
                }
                // Placeholder characters not replaced by LaTeX are dropped from the clipboard
                // text.
                text = text.Replace(ObjectPlaceholder.ToString(), "");
            }
            try
            {
                // Clipboard access throws COMException while another process holds the clipboard.
                // s_copiedText is recorded only after success, and the paste type is reset to None
                // so GetPasteDataType may choose editor content again.
                Clipboard.SetText(text);
                s_copiedText = text;
                TextClipBoard.DefaultClipBoard().VaildPasteType = CurrentVaildPasteType.None;
            }
            catch (COMException e)
            {
                Logger.LogException("复制到剪贴板失败", e);
                Container?.ShowWarn("复制失败", "剪贴板正被其他程序使用，请稍后再试");
            }
        }

        private void Cut()
        {
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.Cut();
                return;
            }
            // Cut copies and then removes what was selected; with a selection, DeleteText(true)
            // removes exactly that range as one undo step.
            Copy();
            if (ActiveVisual is Formula formula)
            {
                formula.InsertText("");
                UpdateContentRender("");
            }
            else if (_SelectedRange.Length > 0)
            {
                DeleteText(true);
            }
        }

        /// <summary>
        /// 粘贴的内容类型：系统剪贴板的文字仍是编辑器复制的文字时粘贴编辑器内容
        /// </summary>
        private ClipboardDropDataTypeEnum GetPasteDataType()
        {
            // Editor content is chosen only when a snapshot exists, the paste type is not marked
            // SystemClipBoard, the clipboard text still equals s_copiedText and any tables in the
            // snapshot are allowed here; otherwise the text is pasted as plain text.
            if (!Clipboard.ContainsText())
            {
                return ClipboardDropDataTypeEnum.None;
            }
            if (s_copiedContent != null && TextClipBoard.DefaultClipBoard().VaildPasteType != CurrentVaildPasteType.SystemClipBoard
                && Clipboard.GetText() == s_copiedText
                && (AllowInsertTableData || s_copiedContent.TableAtoms == null))
            {
                return ClipboardDropDataTypeEnum.EditorContent;
            }
            return ClipboardDropDataTypeEnum.Text;
        }

        private void Paste()
        {
            if (ActiveVisual is VisualTable table && table.isCapturedCell())
            {
                table.ActiveCell.Editor.Paste();
                return;
            }
            ClipboardDropDataTypeEnum dataType;
            string text;
            try
            {
                // Both clipboard reads sit inside the try, since either can throw COMException
                // while the clipboard is busy.
                dataType = GetPasteDataType();
                text = dataType == ClipboardDropDataTypeEnum.None ? "" : Clipboard.GetText();
            }
            catch (COMException e)
            {
                Logger.LogException("读取剪贴板失败", e);
                Container?.ShowWarn("粘贴失败", "剪贴板正被其他程序使用，请稍后再试");
                return;
            }
            // Line endings are normalised, e.g. "a\r\nb\rc" becomes "a\nb\nc", and placeholder
            // characters are removed so the pasted text carries none.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace(ObjectPlaceholder.ToString(), "");
            if (ActiveVisual is Formula formula)
            {
                // A formula receives single-line text with newlines turned into spaces, even when
                // editor content was copied.
                formula.InsertText(text.Replace("\n", " "));
                UpdateContentRender("");
                return;
            }
            if (dataType == ClipboardDropDataTypeEnum.Text)
            {
                InputText(text);
            }
            else if (dataType == ClipboardDropDataTypeEnum.EditorContent)
            {
                EditorContentInfo content = s_copiedContent;
                // Pasting replaces the selection or inserts at the caret with length 0, and the
                // caret ends after the inserted text; reading the static into a local fixes which
                // snapshot the undo action uses.
                int start = _SelectedRange.Length > 0 ? _SelectedRange.Start : _EditPlace.Location;
                int length = _SelectedRange.Length;
                RunAndRegisterUndoAction(() =>
                {
                    RemoveTextAt(new Range(start, length));
                    InsertContentAt(start, content);
                    SetCaretSilently(start + content.Text.Length);
                });
                UpdateContentRender("");
            }
        }

        /// <summary>
        /// 范围内内容的副本，位置相对范围开头
        /// </summary>
        private EditorContentInfo GetContentInRange(Range range)
        {
            // Each non-null info overlapping the range is cloned and trimmed to the overlap, made
            // relative to the range start; e.g. range (10, 10) and info (15, 10) overlap at 15..20
            // and give a clone at (5, 5). An empty result becomes null rather than an empty list.
            List<T> Clip<T>(IEnumerable<T> infos) where T : BaseAttributeInfo
            {
                List<T> result = new List<T>();
                foreach (T info in infos.Where(i => i != null))
                {
                    Range intersect = range.IntersectRangeWithRange(info.Range);
                    if (intersect.Length > 0)
                    {
                        T clone = (T)info.Clone();
                        clone.Range = new Range(intersect.Start - range.Start, intersect.Length);
                        result.Add(clone);
                    }
                }
                return result.Count > 0 ? result : null;
            }
            EditorContentInfo content = new EditorContentInfo
            {
                Text = m_originalText.Substring(range.Start, range.Length),
                TextAttributeInfos = Clip(TextAttributeInfos),
                FgColorInfos = Clip(FgColorInfos),
                BgColorInfos = Clip(BgColorInfos),
                MarkLineInfos = Clip(MarkLineInfos)
            };
            // Formulas and tables whose location lies in the range are copied with Index relative
            // to its start; tables are rebuilt from their TableInfo with this editor's UndoMG.
            List<FormulaOrderAtom> formulaAtoms = Formulas.Where(f => range.ContainLocation(f.Location))
                .Select(f => new FormulaOrderAtom { FormulaAtom = f.Clone(), Index = f.Location - range.Start }).ToList();
            content.FormulaAtoms = formulaAtoms.Count > 0 ? formulaAtoms : null;
            List<TableOrderAtom> tableAtoms = Tables.Where(t => range.ContainLocation(t.Location))
                .Select(t => new TableOrderAtom { TableBlock = new TableBlock(t.ConvertToTableInfo(), UndoMG), Index = t.Location - range.Start }).ToList();
            content.TableAtoms = tableAtoms.Count > 0 ? tableAtoms : null;
            return content;
        }

        /// <summary>
        /// 在 location 插入复制的内容：插入范围内原有的文字属性让位于复制内容的属性
        /// </summary>
        private void InsertContentAt(int location, EditorContentInfo content)
        {
            // The text goes in first; then for each attribute kind the existing infos inside the
            // inserted range are cleared and the copied ones are shifted by location, e.g.
            // location 30 turns a copied (5, 5) into (35, 5).
            InsertTextAt(location, content.Text);
            Range range = new Range(location, content.Text.Length);
            void Place<T>(List<T> target, List<T> copied) where T : BaseAttributeInfo
            {
                ClearInfosInRange(target, range);
                foreach (T info in copied ?? new List<T>())
                {
                    T clone = (T)info.Clone();
                    clone.Range = new Range(info.Range.Start + location, info.Range.Length);
                    target.Add(clone);
                }
            }
            Place(TextAttributeInfos, content.TextAttributeInfos);
            Place(FgColorInfos, content.FgColorInfos);
            Place(BgColorInfos, content.BgColorInfos);
            Place(MarkLineInfos, content.MarkLineInfos);
            // Formulas are rebuilt from their LaTeX at location + Index with the current FontSize;
            // tables are rebuilt with loc set, added to Tables and to the visual tree.
            foreach (FormulaOrderAtom atom in content.FormulaAtoms ?? new List<FormulaOrderAtom>())
            {
                AddFormulaAtom(new FormulaBlock(atom.FormulaAtom.Latex, location + atom.Index, FontSize, UndoMG));
            }
            foreach (TableOrderAtom atom in content.TableAtoms ?? new List<TableOrderAtom>())
            {
                TableInfo info = atom.TableBlock.ConvertToTableInfo();
                info.loc = location + atom.Index;
                TableBlock block = new TableBlock(info, UndoMG);
                Tables.Add(block);
                TextVisual.Children.Add(block.Table);
            }
        }

        #endregion

        #region 菜单与链接

        /// <summary>
        /// 编辑器的右键菜单
        /// </summary>
        public ContextMenu GetContextMenu()
        {
            // CreateItem wires each click to its action; enabled states reflect the editor at the
            // moment the menu is built.
            ContextMenu menu = new ContextMenu();
            void CreateItem(string header, Action action, bool enabled)
            {
                MenuItem item = new MenuItem { Header = header, IsEnabled = enabled };
                item.Click += (sender, e) => action();
                menu.Items.Add(item);
            }
            // Cut and Copy are enabled for a text selection or an active formula.
            bool hasSelection = _SelectedRange.Length > 0 || ActiveVisual is Formula;
            CreateItem("剪切", Cut, hasSelection);
            CreateItem("复制", Copy, hasSelection);
            CreateItem("粘贴", Paste, Clipboard.ContainsText());
            CreateItem("全选", () => SelectAll(false), m_originalText.Length > 0);
            if (Container != null)
            {
                menu.Items.Add(new Separator());
                // Inserting a link is offered only when no formula or table is active; editing is
                // offered only when the selection overlaps a link or the caret touches one.
                CreateItem("插入链接", Container.LinkInsert, ActiveVisual == null);
                if (GetSelectionLink().Count > 0 || GetInsertLink().Count > 0)
                {
                    CreateItem("编辑链接", Container.LinkEditEvent, true);
                }
            }
            return menu;
        }

        /// <summary>
        /// 与选中范围相交的链接
        /// </summary>
        public IList<LinkInfo> GetSelectionLink()
        {
            // A link counts when its overlap with the selection has positive length.
            return LinkInfos.Where(l => _SelectedRange.IntersectRangeWithRange(l.LinkRange).Length > 0).ToList();
        }

        /// <summary>
        /// 光标所在（或紧挨在光标前）的链接
        /// </summary>
        public IList<LinkInfo> GetInsertLink()
        {
            int caret = _EditPlace.Location;
            // The position before the caret is checked too, so a link that contains caret - 1 is
            // found even when the caret itself lies outside it.
            return LinkInfos.Where(l => l.LinkRange.ContainLocation(caret) || l.LinkRange.ContainLocation(caret - 1)).ToList();
        }

        #endregion
    }
}
