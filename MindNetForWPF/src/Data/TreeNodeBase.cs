using System.Windows.Controls;
using System;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 树形节点
    /// </summary>
    public class TreeNodeBase
    {

        /// <summary>
        /// 节点名
        /// </summary>
        private string _name = "";
        public string Name
        {
            set
            {
                _name = value;
                if (!string.IsNullOrEmpty(_name))
                {
                    // Each CR and each LF becomes one space, so "a\r\nb" becomes "a  b" with two
                    // spaces. Null and empty values are stored unchanged.
                    _name = _name.Replace('\r', ' ').Replace('\n', ' ');
                }
            }
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// 显示的图标路径
        /// </summary>
        public string IconPath
        {
            set;
            get;
        }

        /// <summary>
        /// 是否允许拖拽
        /// </summary>
        public bool AllowDrop
        {
            get;
            set;
        }

        /// <summary>
        /// 是否允许拖动
        /// </summary>
        public bool AllowDrag
        {
            get;
            set;
        }

        /// <summary>
        /// 是否允许插入
        /// </summary>
        public bool AllowInsert
        {
            get;
            set;
        }

        /// <summary>
        /// 是否扩展
        /// </summary>
        public bool IsExpanded
        {
            get;
            set;
        }

        /// <summary>
        /// 格式可以插入
        /// </summary>
        /// <param name="index"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public virtual bool CanInsertFormat(int index, string format)
        {
            // Any format is accepted. Subclasses narrow this by overriding.
            return true;
        }

        /// <summary>
        /// 可以插入
        /// </summary>
        /// <param name="index">拖动位置索引</param>
        /// <param name="obj">格式内容</param>
        /// <returns></returns>
        public virtual bool CanInsert(int index, object obj)
        {
            // The base rule is only the AllowInsert flag. Index and payload are ignored unless a
            // subclass overrides.
            return AllowInsert;
        }

        /// <summary>
        /// 格式可以拖拽
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public bool CanDropFormat(string arg)
        {
            // This is not virtual, so every node accepts every drop format.
            return true;
        }

        /// <summary>
        /// 拖拽调用
        /// </summary>
        public virtual void OnDrop(object obj)
        {

        }

        /// <summary>
        /// 插入调用
        /// </summary>
        /// <param name="index"></param>
        /// <param name="obj"></param>
        public virtual void OnInsert(int index, object obj)
        {

        }

        /// <summary>
        /// 能否拖拽
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool CanDrop(object obj)
        {
            // The base rule is only the AllowDrop flag, whatever the payload.
            return AllowDrop;
        }

        /// <summary>
        /// 能够拖拽
        /// </summary>
        /// <returns></returns>
        public virtual bool CanDrag()
        {
            return AllowDrag;
        }

        /// <summary>
        /// 拖拽
        /// </summary>
        /// <returns></returns>
        public virtual object OnDrag()
        {
            // The node itself is the drag payload that OnDrop and OnInsert receive on the target
            // side.
            return this;
        }

        /// <summary>
        /// 转字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Returns null if Name was explicitly set to null. Otherwise the empty default.
            return Name;
        }
    }
}
