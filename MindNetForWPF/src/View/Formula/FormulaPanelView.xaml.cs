/*
 * Backs a formula keyboard panel: a group list on one side and, on the other, the formula items of
 * the selected group, shown behind a fixed "add" entry at index 0. Selecting a group fills the
 * displayed list. Clicking an item sends its LaTeX out through LatexOutputInvoker, while clicking
 * the add entry opens a picker whose result replaces the group's items. In edit mode, items can be
 * reordered by drag and drop or deleted, and each change rebuilds the group's own list from the
 * displayed one and rewrites that group's rows in the formula database inside a transaction.
 */
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using DAL;
using FormulaCommons;
using Infrastucture;
using Infrastucture.EventNames;
using MindNetForWPF.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.Formula
{
    public partial class FormulaPanelView : Grid
    {
        /// <summary>
        /// Toggled only by EditBtn_Click; gates dragging and deleting and is copied into each
        /// item's Editing flag whenever the displayed list is rebuilt.
        /// </summary>
        private bool isEdting = false;
        /// <summary>
        /// Entry that is always kept first in formulaItemModels; CanEdit false makes clicks open
        /// the picker, and the null Latex and Identifier make it a rejected drop target.
        /// </summary>
        private FormulaItemModel addFormulaItemModel = new FormulaItemModel()
        {
            SourceName = "formula_add_icon@2x.png",
            Latex = null,
            Identifier = null,
            GroupIdentifier = null,
            CanEdit = false
        };
        /// <summary>
        /// Not filled anywhere in this class; the group panel receives its data through
        /// UpdateDataContext instead.
        /// </summary>
        private ObservableCollection<FormulaGroupModel> formulaGroupModels = new ObservableCollection<FormulaGroupModel>();
        /// <summary>
        /// Displayed list: the add entry at index 0, then the current group's items, so display
        /// index = ItemIndex + 1.
        /// </summary>
        private ObservableCollection<FormulaItemModel> formulaItemModels = new ObservableCollection<FormulaItemModel>();
        /// <summary>
        /// Set by the group panel's selection callback; edit, delete, drop and add all dereference
        /// it, so a group must be selected first.
        /// </summary>
        private FormulaGroupModel currFormulaGroupModel;
        /// <summary>
        /// When true the button is drawn blue; CloseBtn_Click clears it.
        /// </summary>
        public bool Fixed = false;
        public FormulaPanelView()
        {
            InitializeComponent();
            // Extends the XAML-defined item container style, which must already exist, before the
            // list gets its items.
            SetupContainerStyle(formulaItemListView);

            formulaGrouplistPanel.SelectedFormulaGroupChangeInvoker += OnSelectedGroupModelChanged;
            formulaGrouplistPanel.NodeFocusNotifier += NodeFocus;

            // The add entry goes in before binding so it is at index 0 from the start.
            formulaItemModels.Add(addFormulaItemModel);
            formulaItemListView.ItemsSource = formulaItemModels;

            // Groups arrive asynchronously through a callback; item contents appear only once the
            // group panel reports a selection.
            GetFormulaGroupList();

            this.latexlistBorder.MouseLeftButtonUp += LatxtlistBorder_MouseLeftButtonUp;
            this.IsVisibleChanged += this.FormulaPanelView_IsVisibleChanged;
        }

        /// <summary>
        /// Hiding or showing the panel ends any edit in progress in the group list.
        /// </summary>
        private void FormulaPanelView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            formulaGrouplistPanel.EndupEditState();
        }

        private void LatxtlistBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            formulaGrouplistPanel.EndupEditState();
        }

        /// <summary>
        /// Rebuilds the displayed list from scratch, putting the add entry back first and applying
        /// the current edit flag to each item.
        /// </summary>
        private void OnSelectedGroupModelChanged(FormulaGroupModel formulaGroupModel)
        {
            currFormulaGroupModel = formulaGroupModel;

            formulaItemModels.Clear();
            formulaItemModels.Add(addFormulaItemModel);
            currFormulaGroupModel.FormulaItemModels.ForEach((obj) =>
            {
                obj.Editing = this.isEdting;
                formulaItemModels.Add(obj);
            });
        }

        /// <summary>
        /// Forwards the group panel's node-focus notification to whoever owns this panel.
        /// </summary>
        public delegate void ActiveNodeFocusCallBack();
        public ActiveNodeFocusCallBack ActiveNodeFocusInvoker;
        private void NodeFocus()
        {
            ActiveNodeFocusInvoker?.Invoke();
        }

        /// <summary>
        /// Adds drop support and preview-click and drop handlers to every list item, so each item
        /// is both a drag source and a drop target.
        /// </summary>
        private void SetupContainerStyle(ListBox listBox)
        {
            Style itemContainerStyle = listBox.ItemContainerStyle;

            itemContainerStyle.Setters.Add(new Setter(ListBoxItem.AllowDropProperty, true));
            itemContainerStyle.Setters.Add(new EventSetter(ListBoxItem.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(F_PreviewMouseLeftButtonDown)));
            itemContainerStyle.Setters.Add(new EventSetter(ListBoxItem.DropEvent, new DragEventHandler(FormulaItemListbox_Drop)));
        }

        /// <summary>
        /// Outside edit mode the click is left unhandled so the symbol button fires normally.
        /// </summary>
        private void F_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isEdting)
            {
                e.Handled = false;
                return;
            }

            if (sender is ListBoxItem)
            {
                ListBoxItem item = sender as ListBoxItem;
                FormulaItemModel model = item.DataContext as FormulaItemModel;

                var source = e.OriginalSource;
                if (source is Image)
                {
                    var image = source as Image;
                    if (image.Tag.Equals("latexImage"))
                    {
                        if (!model.CanEdit)
                        {
                            return;
                        }

                        // DoDragDrop blocks until the drop finishes, so the item is only selected
                        // after the move has been applied and saved.
                        DragDrop.DoDragDrop(item, item.DataContext,
                        DragDropEffects.Move);
                        item.IsSelected = true;
                    }
                    else if (image.Tag.Equals("deleteImage"))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        private void FormulaItemListbox_Drop(object sender, DragEventArgs e)
        {
            FormulaItemModel data = e.Data.GetData(typeof(FormulaItemModel)) as FormulaItemModel;

            ListBoxItem item = sender as ListBoxItem;
            FormulaItemModel destinationData = item.DataContext as FormulaItemModel;

            // Dropping onto the add entry is ignored because its Latex and Identifier are null.
            if (data == null || destinationData.Latex == null || destinationData.Identifier == null)
            {
                return;
            }

            int removedIdx = formulaItemListView.Items.IndexOf(data);
            int targetIdx = formulaItemListView.Items.IndexOf(destinationData);

            // Moving down: insert after the target, then remove the old index, which the insert
            // did not shift. E.g. [add,A,B,C], drag A(1) onto C(3): insert at 4 gives
            // [add,A,B,C,A], remove 1 gives [add,B,C,A].
            if (removedIdx < targetIdx)
            {
                formulaItemModels.Insert(targetIdx + 1, data);
                formulaItemModels.RemoveAt(removedIdx);
            }
            else
            {
                // Moving up: inserting at the target shifts the source up by one, so remove at
                // removedIdx + 1. E.g. drag C(3) onto A(1): [add,C,A,B,C], remove 4 gives
                // [add,C,A,B]. Dropping on itself leaves the order unchanged.
                int remIdx = removedIdx + 1;
                if (formulaItemModels.Count + 1 > remIdx)
                {
                    formulaItemModels.Insert(targetIdx, data);
                    formulaItemModels.RemoveAt(remIdx);
                }
            }

            UpdateCurrFormulaItemsIndexAndSave();
        }

        /// <summary>
        /// Copies the displayed list, minus the add entry, back into the group with contiguous
        /// ItemIndex values from 0. It then deletes all of the group's stored items and saves the
        /// new list. The transaction result is ignored; exceptions are published as a system
        /// message instead of being thrown.
        /// </summary>
        private void UpdateCurrFormulaItemsIndexAndSave()
        {
            try
            {
                currFormulaGroupModel.FormulaItemModels.Clear();
                // Starts at 1 to skip the add entry; display index i becomes ItemIndex i - 1.
                for (int i = 1; i < formulaItemModels.Count; i++)
                {
                    FormulaItemModel item = formulaItemModels[i];
                    item.ItemIndex = i - 1;
                    currFormulaGroupModel.FormulaItemModels.Add(item);
                }

                TransactionManager manager = new TransactionManager(DatabaseType.Formula);
                bool result = manager.ExecuteTransaction(() =>
                {
                    FormulaItemRepository repository = new FormulaItemRepository();
                    repository.DeleteByGroupFile(currFormulaGroupModel.Identifier);
                    repository.SaveToDatabase(currFormulaGroupModel.FormulaItemModels);
                });
            }
            catch (Exception e)
            {
                TrackedMessage message = new TrackedMessage("更新公式分组内公式符号列表时出错！", MessageType.System, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
            }
        }

        /// <summary>
        /// 获取公式面板的所有分组
        /// </summary>
        private void GetFormulaGroupList()
        {
            FormulaDataProcessor.GetInstance().GetFormulaGroupList((formulaGroupList) =>
            {
                // A null or empty group list leaves the group panel untouched.
                if (formulaGroupList != null && formulaGroupList.Any())
                {
                    formulaGrouplistPanel.UpdateDataContext(formulaGroupList);
                }
            });
        }

        private void GroupAddBtn_Click(object sender, RoutedEventArgs e)
        {
            formulaGrouplistPanel.CreateNewFormulaGroup();
        }

        /// <summary>
        /// 创建新增公式符号界面
        /// </summary>
        private void AddNewFormulaItem()
        {
            FormulaListWindow window = new FormulaListWindow();
            // The picker's result replaces the group's whole item list, not just appending to it.
            // A null or empty result changes nothing on screen or in storage.
            window.ShowWithComplete(currFormulaGroupModel, (result) =>
            {
                if (result != null && result.Any())
                {
                    formulaItemModels.Clear();
                    formulaItemModels.Add(addFormulaItemModel);

                    currFormulaGroupModel.FormulaItemModels.Clear();
                    result.ForEach((obj) =>
                    {
                        obj.GroupIdentifier = currFormulaGroupModel.Identifier;
                        // Read before the Add, so indices run 0, 1, 2… in result order.
                        obj.ItemIndex = currFormulaGroupModel.FormulaItemModels.Count;
                        obj.Editing = this.isEdting;

                        formulaItemModels.Add(obj);
                        currFormulaGroupModel.FormulaItemModels.Add(obj);
                    });

                    TransactionManager manager = new TransactionManager(DatabaseType.Formula);
                    bool transsatifyResult = manager.ExecuteTransaction(() =>
                    {
                        FormulaItemRepository repository = new FormulaItemRepository();
                        repository.DeleteByGroupFile(currFormulaGroupModel.Identifier);
                        repository.SaveToDatabase(result);
                    });
                }
            });
        }

        /// <summary>
        /// movefor carries the offset from MoveForInfo for LaTeX that has an entry there, and 0
        /// otherwise.
        /// </summary>
        public delegate void LatexOutputCallback(string latex, int movefor = 0);
        public LatexOutputCallback LatexOutputInvoker;
        private void SymbolBtn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            FormulaItemModel model = btn.DataContext as FormulaItemModel;
            // Any item with CanEdit false, which includes the add entry, opens the picker instead
            // of emitting LaTeX.
            if (!model.CanEdit)
            {
                AddNewFormulaItem();
                return;
            }

            string latex = model.Latex;
            //插入公式移动偏移值
            Dictionary<string, int> moveForInfo = FormulaDataProcessor.GetInstance().MoveForInfo;
            // The LaTeX string itself is the lookup key.
            if (moveForInfo.Keys.Contains(latex))
            {
                int forvalue = moveForInfo[latex];
                LatexOutputInvoker?.Invoke(latex, forvalue);
            }
            else
            {
                LatexOutputInvoker?.Invoke(latex);
            }
        }

        /// <summary>
        /// Switches edit mode and relabels the button. Non-editable items are forced out of edit
        /// state; the add entry is not in the group's list, so it is not touched here.
        /// </summary>
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            isEdting = !isEdting;

            Button btn = sender as Button;
            editBtn.Content = isEdting ? "完成" : "编辑";
            foreach (var formulaItemModel in currFormulaGroupModel.FormulaItemModels)
            {
                if (!formulaItemModel.CanEdit)
                {
                    formulaItemModel.Editing = false;
                    continue;
                }
                formulaItemModel.Editing = this.isEdting;
            }

            // Regenerates the item views so the changed Editing flags are drawn.
            formulaItemListView.Items.Refresh();
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!isEdting)
            {
                return;
            }

            // Marks the routed click handled so it does not travel further up the element tree.
            e.Handled = true;

            Button btn = sender as Button;
            FormulaItemModel model = btn.DataContext as FormulaItemModel;
            if (!model.CanEdit)
            {
                return;
            }

            // Removes the item from the displayed list first, since the save step rebuilds the
            // group's list from that one.
            formulaItemModels.Remove(model);
            UpdateCurrFormulaItemsIndexAndSave();
        }

        /// <summary>
        /// Depth-first search of the visual tree; returns the first descendant of type T whose Name
        /// equals childName, checking a child before its own descendants, or null.
        /// </summary>
        public T FindFirstVisualChild<T>(DependencyObject obj, string childName) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T && child.GetValue(NameProperty).Equals(childName))
                {
                    return (T)child;
                }
                else
                {
                    T childOfChild = FindFirstVisualChild<T>(child, childName);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T.
        /// </summary>
        public T FindFirstVisualParent<T>(DependencyObject obj) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(obj);
            if (parent != null && parent is T)
            {
                return (T)parent;
            }
            else
            {
                T parentOfParent = FindFirstVisualParent<T>(parent);
                if (parentOfParent != null)
                    return parentOfParent;
            }

            return null;
        }

        public delegate void CloseFormulaPanelViewCallback();
        public CloseFormulaPanelViewCallback CloseFormulaPanelInvoker;
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing always unpins the panel, so the pin button is redrawn grey before the owner
            // is notified.
            Fixed = false;
            UpdateFixButtonState();

            CloseFormulaPanelInvoker?.Invoke();
        }

        private void FixedBtn_Click(object sender, RoutedEventArgs e)
        {
            Fixed = !Fixed;
            UpdateFixButtonState();
        }

        /// <summary>
        /// Recolours the pin button's path: blue while fixed, grey otherwise.
        /// </summary>
        private void UpdateFixButtonState()
        {
            System.Windows.Shapes.Path path = fixedBtn.Content as System.Windows.Shapes.Path;
            Color color = Color.FromRgb(66, 150, 250);
            if (Fixed)
            {
                color = Color.FromRgb(66, 150, 250);
            }
            else
            {
                color = Color.FromRgb(102, 102, 102);
            }
            path.Fill = new SolidColorBrush(color);
            fixedBtn.Content = path;
        }
    }

    /// <summary>
    /// Maps a FormulaItemModel to a pack resource path for its image; a null value gives an empty
    /// string.
    /// </summary>
    public class SymbolImageConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "";
            }
            FormulaItemModel model = value as FormulaItemModel;
            string sourceName = model.SourceName;

            string prefx = "/MindNetForWPF;component/Resource/Img/FormulaKeyboard/";
            string tuple = string.Empty;
            if (sourceName.Contains("template"))
            {
                tuple = string.Format("{0}Template/{1}", prefx, sourceName);
            }
            else if (sourceName.Contains("symbol"))
            {
                tuple = string.Format("{0}Symbol/{1}", prefx, sourceName);
            }
            else if (sourceName.Contains("greekAlphabet"))
            {
                tuple = string.Format("{0}Greek/{1}", prefx, sourceName);
            }
            else if (sourceName.Contains("function"))
            {
                tuple = string.Format("{0}Function/{1}", prefx, sourceName);
            }
            else
            {
                tuple = string.Format("{0}Others/{1}", prefx, sourceName);
            }

            return tuple;
        }

        /// <summary>
        /// One-way converter: converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
