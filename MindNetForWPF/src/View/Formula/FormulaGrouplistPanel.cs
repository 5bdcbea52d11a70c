using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MindNetForWPF.View.Formula
{
    /// <summary>
    /// 公式面板左侧的分组列表：点击切换分组，新建的分组先进入命名状态
    /// </summary>
    public class FormulaGrouplistPanel : UserControl
    {
        public delegate void SelectedFormulaGroupChangeCallback(FormulaGroupModel formulaGroupModel);
        public SelectedFormulaGroupChangeCallback SelectedFormulaGroupChangeInvoker;

        public delegate void NodeFocusCallback();
        public NodeFocusCallback NodeFocusNotifier;

        private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xEC, 0xFD));

        private readonly StackPanel groupPanel = new StackPanel();
        private readonly List<FormulaGroupModel> groupModels = new List<FormulaGroupModel>();
        private FormulaGroupModel selectedGroupModel;
        private FormulaGroupModel editingGroupModel;
        private TextBox editBox;

        public FormulaGrouplistPanel()
        {
            Content = new ScrollViewer
            {
                Content = groupPanel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        /// <summary>
        /// 显示分组（按 GroupIndex 排序）并选中第一个
        /// </summary>
        public void UpdateDataContext(List<FormulaGroupModel> formulaGroupModels)
        {
            editingGroupModel = null;
            groupModels.Clear();
            groupModels.AddRange(formulaGroupModels.OrderBy(g => g.GroupIndex));
            SelectGroup(groupModels.FirstOrDefault());
        }

        /// <summary>
        /// 新建一个空分组，保存后选中它并进入命名状态
        /// </summary>
        public void CreateNewFormulaGroup()
        {
            EndupEditState();
            FormulaGroupModel groupModel = new FormulaGroupModel
            {
                Identifier = Guid.NewGuid().ToString(),
                Name = "新建分组",
                GroupIndex = groupModels.Count == 0 ? 0 : groupModels.Max(g => g.GroupIndex) + 1,
                Type = FormulaGroupType.TypeOriginal
            };
            new FormulaGroupRepository().SaveToDatabase(groupModel);
            groupModels.Add(groupModel);
            editingGroupModel = groupModel;
            SelectGroup(groupModel);
            editBox.Focus();
            editBox.SelectAll();
        }

        /// <summary>
        /// 结束命名：名字非空且有变化时保存
        /// </summary>
        public void EndupEditState()
        {
            if (editingGroupModel == null)
            {
                return;
            }
            string name = editBox.Text.Trim();
            if (!string.IsNullOrEmpty(name) && name != editingGroupModel.Name)
            {
                editingGroupModel.Name = name;
                new FormulaGroupRepository().SaveToDatabase(editingGroupModel);
            }
            editingGroupModel = null;
            RefreshGroups();
        }

        private void SelectGroup(FormulaGroupModel groupModel)
        {
            selectedGroupModel = groupModel;
            RefreshGroups();
            if (groupModel != null)
            {
                SelectedFormulaGroupChangeInvoker?.Invoke(groupModel);
            }
        }

        private void RefreshGroups()
        {
            groupPanel.Children.Clear();
            foreach (FormulaGroupModel groupModel in groupModels)
            {
                Border row = new Border
                {
                    Height = 32,
                    Padding = new Thickness(12, 0, 8, 0),
                    Background = groupModel == selectedGroupModel ? SelectedBrush : Brushes.Transparent
                };
                if (groupModel == editingGroupModel)
                {
                    editBox = new TextBox { Text = groupModel.Name, VerticalAlignment = VerticalAlignment.Center };
                    editBox.KeyDown += EditBox_KeyDown;
                    row.Child = editBox;
                }
                else
                {
                    row.Child = new TextBlock
                    {
                        Text = groupModel.Name,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    row.MouseLeftButtonUp += (s, e) => Row_MouseLeftButtonUp(groupModel);
                }
                groupPanel.Children.Add(row);
            }
        }

        private void Row_MouseLeftButtonUp(FormulaGroupModel groupModel)
        {
            EndupEditState();
            if (groupModel != selectedGroupModel)
            {
                SelectGroup(groupModel);
            }
            // 点击分组后焦点回到正在编辑的节点
            NodeFocusNotifier?.Invoke();
        }

        private void EditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                EndupEditState();
                NodeFocusNotifier?.Invoke();
            }
        }
    }
}
