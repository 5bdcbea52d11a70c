/*
 * A Canvas that reports the Visuals list as its visual children by overriding VisualChildrenCount
 * and GetVisualChild, so WPF renders and hit-tests those visuals. Visuals must be assigned before
 * anything is added or counted, because both paths read it directly.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFMindControls.Other.DocumentMark
{
    internal class VisualHost : Canvas
    {
        public List<Visual> Visuals { get; set; }//用来保存物体对象List

        //重写父类该属性定义，获取子对象的个数
        protected override int VisualChildrenCount
        {
            get
            {
                //返回visual的个数
                return Visuals.Count;

            }
        }

        //重写父类该方法定义，用于根据索引获取子物体对象
        protected override Visual GetVisualChild(int index)
        {
            //判断index范围，抛出异常
            if (index < 0 || index >= Visuals.Count)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            else
            {
                return Visuals[index];
            }
        }

        //该方法用于添加物体
        public void AddVisual(Visual visual)
        {

            // Duplicates are ignored, so the list and the visual and logical trees never hold the
            // same visual twice.
            if (!Visuals.Contains(visual))
            {
                Visuals.Add(visual);
                AddVisualChild(visual);//完成物体对象到可视树的添加
                AddLogicalChild(visual); //完成物体对象到逻辑树的添加
            }



        }

        /// <summary>
        /// Removal does not check membership first; the list and both trees are updated regardless.
        /// </summary>
        public void RemoveVisual(Visual visual)
        {
            Visuals.Remove(visual);
            RemoveVisualChild(visual);//完成物体对象到可视树的移除
            RemoveLogicalChild(visual); //完成物体对象到逻辑树的移除

        }
    }
}
