/*
 * Loads the LaTeX help catalogue from the "latexHelpGroup" plist into a two-level model of main
 * items, each holding its sub items, and turns that model into TreeView nodes. LatexHelpGroup is a
 * lazily created shared instance that reads the plist on first access. Lookups then go by numeric
 * ID: IDs up to MaxMainType are main items and larger ones are sub items. Each item keeps the
 * TreeViewItem it last created, so getTreeViewItem returns nodes only after CreateView has run.
 */
using PList;
using System;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;


namespace MindNetForWPF.LatexHelp
{
    // latexHelpGroup 加载Plist 的数据
    public class LatexHelpSubItem
    {
        public readonly long ID = 0;       // Type
        public readonly string Title;      // Desc 
        public readonly long Style = 1;

        /// <summary>
        /// Each field is read through LetexHelpItem.ReadPListDict, with the field's initial value
        /// passed alongside the key. ID comes from "SubType" and Style from "Style"; later, Style 1
        /// versus any other value picks the table layout.
        /// </summary>
        public LatexHelpSubItem(PListDict dic)
        {
            ID = LetexHelpItem.ReadPListDict(dic, "SubType", ID);
            Title = LetexHelpItem.ReadPListDict(dic, "Title", Title);
            Style = LetexHelpItem.ReadPListDict(dic, "Style", Style);
        }

        public override string ToString()
        {
            return string.Format("SubType:{0},Title:{1}", ID, Title);
        }

        public System.Windows.Controls.TreeViewItem itemView = null;
        public System.Windows.Controls.TreeViewItem CreateView()
        {
            itemView = new System.Windows.Controls.TreeViewItem
            {
                Header = Title,
            };
            // The ID is stored as a string in Tag, so code reading the tag must parse it back
            // before comparing it with item IDs.
            itemView.Tag = ID.ToString();

            // 为了匹配图片
            itemView.Margin = new Thickness(-20, 0, 0, 0);

            return itemView;
        }
        
    }

    // latexHelpGroup 加载Plist 的数据
    public class LatexHelpMainItem
    {
        public readonly long ID = 0;       // Type 
        public readonly string Title;      // Desc 
        public readonly List<LatexHelpSubItem> SubItems = new List<LatexHelpSubItem>(); //  "Groups"

        /// <summary>
        /// Static and mutable; IsMainID compares against it, so 49 counts as a main ID while 60 is
        /// looked up among the sub items.
        /// </summary>
        public static long MaxMainType = 49; // 超过此值为子节点

        public LatexHelpMainItem(PListDict dic)
        {
            ID = LetexHelpItem.ReadPListDict(dic, "MainType", ID);
            Title = LetexHelpItem.ReadPListDict(dic, "Title", Title);

            // The casts require "Groups" to be a PListArray whose elements are all PListDicts;
            // otherwise InvalidCastException is thrown and the load fails. Sub items keep plist
            // order.
            PListArray Groups = (PListArray)dic["Groups"];
            for (int i = 0; i < Groups.Count; ++i)
            {
                PListDict child = (PListDict)Groups[i];
                LatexHelpSubItem sub = new LatexHelpSubItem(child);
                SubItems.Add(sub);
            }
        }

        public override string ToString()
        {
            return string.Format("MainType:{0},Title:{1},Groups Count:{2}", ID, Title, SubItems.Count);
        }

        public void Dump(string strTitle)
        {
            if (strTitle != null)
            {
                Console.WriteLine("---------------{0}---------------", strTitle);
            }
            Console.WriteLine("{0}", this);
            int i = 0;
            foreach (LatexHelpSubItem item in SubItems)
            {
                Console.WriteLine("\t{0}:{1}", i++, item);
            }
        }

        public LatexHelpSubItem getItem(long SubType)
        {
            foreach (LatexHelpSubItem item in SubItems)
            {
                if (item.ID == SubType)
                {
                    return item;
                }
            }
            return null;
        }

        public System.Windows.Controls.TreeViewItem itemView = null;
        public System.Windows.Controls.TreeViewItem CreateView()
        {
            itemView = new System.Windows.Controls.TreeViewItem
            {
                Header = Title,
            };
            itemView.Tag = ID.ToString();

            foreach (LatexHelpSubItem item in SubItems)
            {
                System.Windows.Controls.TreeViewItem subitemView = item.CreateView();
                itemView.Items.Add(subitemView);
            }

            return itemView;
        }
    }

    public class LatexHelpGroup
    {
        private LatexHelpGroup()
        {

        }

        // Multi-Threads Safe
        private static readonly object locker = new object();
        private static LatexHelpGroup uniqueInstance = null;
        /// <summary>
        /// Double-checked locking: the outer null test avoids taking the lock once the instance
        /// exists, and the inner test stops a thread that waited on the lock from creating and
        /// loading a second instance.
        /// </summary>
        public static LatexHelpGroup ShareInstance()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new LatexHelpGroup();
                        uniqueInstance.Load();
                    }
                    return uniqueInstance;
                }
            }
            else
            {
                return uniqueInstance;
            }
        }

        protected bool Load()
        {
            // The plist root must be an array of dictionaries, one per main item. Load always
            // returns true; parsing problems surface as exceptions instead.
            PListRoot root = LetexHelp.ReadPlistHelper("latexHelpGroup");
            PListArray ar = (PListArray)root.Root;
            for (int i = 0; i < ar.Count; ++i)
            {
                PListDict dic = (PListDict)ar[i];

                LatexHelpMainItem item = new LatexHelpMainItem(dic);
                myHelpItems.Add(item);
            }
            return true;
        }

        protected List<LatexHelpMainItem> myHelpItems = new List<LatexHelpMainItem>();

        /// <summary>
        /// Returns the live list rather than a copy, so callers that modify it change the shared
        /// catalogue.
        /// </summary>
        public List<LatexHelpMainItem> getItems()
        {
            return myHelpItems;
        }

        public LatexHelpMainItem getItem(long MainType)
        {
            foreach (LatexHelpMainItem p in myHelpItems)
            {
                if (p.ID == MainType)
                {
                    return p;
                }
            }
            return null;
        }

        public LatexHelpSubItem getSubItem(long MainType, long SubType)
        {
            LatexHelpMainItem item = getItem(MainType);
            if (item == null)
            {
                return null;
            }
            return item.getItem(SubType);
        }

        /// <summary>
        /// Builds one top-level node per main item, each with its sub item nodes, and records them
        /// on the model items. Calling it again replaces the recorded nodes with new ones.
        /// </summary>
        public void CreateView(System.Windows.Controls.TreeView view)
        {
            foreach (LatexHelpMainItem item in myHelpItems)
            {
                System.Windows.Controls.TreeViewItem itemView = item.CreateView();
                if (itemView != null)
                {
                    view.Items.Add(itemView);
                }
            }
        }

        public bool IsMainID(long nTag)
        {
            if(nTag <= LatexHelpMainItem.MaxMainType)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Example: nType 3 is looked up as a main item. nType 61 is searched among every main
        /// item's sub items in list order, and the first match's node is returned. Returns null
        /// when nothing matches or when CreateView has not run yet.
        /// </summary>
        public System.Windows.Controls.TreeViewItem getTreeViewItem(long nType)
        {
            if (IsMainID(nType))
            {
                LatexHelpMainItem itemView = getItem(nType);
                if(itemView != null)
                {
                    return itemView.itemView;
                }
            }
            else
            {
                LatexHelpSubItem subView = null;
                foreach(LatexHelpMainItem item in myHelpItems)
                {
                    subView = item.getItem(nType);
                    if(subView != null)
                    {
                        return subView.itemView;
                    }
                }
            }
            return null;
        }
    }
}
