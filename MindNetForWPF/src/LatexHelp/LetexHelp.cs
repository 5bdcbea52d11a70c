/*
 * Loads the formula help entries from an embedded plist resource and answers lookups by subtype
 * and by ID. Each dictionary in the plist becomes a LetexHelpItem. During loading, an entry whose
 * ID appears in the Twin list of an earlier top-level entry is attached to that entry's TWINs
 * instead of being listed on its own. The single LetexHelp instance is created and loaded on first
 * use. An item can merge its own Latex and description with those of its twins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PList;

namespace MindNetForWPF.LatexHelp
{
    public class LetexHelpItem
    {
        public readonly string ID;
        public readonly string Latex;
        public readonly string ImagePath;
        public readonly string UnicdeChar;
        protected readonly string Des;
        public readonly long SubType;
        public readonly string SearchKey;
        public readonly string Twin;
        public readonly double offsetV = 0;

        /// <summary>
        /// The default's type picks the overload. A missing key returns the default, and a key
        /// holding a different plist type makes the cast throw.
        /// </summary>
        public static double ReadPListDict(PListDict dic, string key, double def)
        {
            if (dic.ContainsKey(key))
            {
                PListReal tmp = (PListReal)dic[key];
                return tmp.Value;
            }
            else return def;
        }
        public static string ReadPListDict(PListDict dic, string key, string def)
        {
            if (dic.ContainsKey(key))
            {
                PListString tmp = (PListString)dic[key];
                return tmp.Value;
            }
            else return def;
        }
        public static long ReadPListDict(PListDict dic, string key, long def)
        {
            if (dic.ContainsKey(key))
            {
                PListInteger tmp = (PListInteger)dic[key];
                return tmp.Value;
            }
            else return def;
        }
        public readonly double Scale = -1.0;
        public readonly string Math = "-";
        public List<LetexHelpItem> TWINs = new List<LetexHelpItem>();

        public LetexHelpItem(PListDict dic)
        {
            // Field initialisers run before this body, so each default passed here is the field's
            // declared value: null strings, 0 for SubType, -1 for Scale, "-" for Math and 0 for
            // offsetV.
            ID = ReadPListDict(dic, "ID", ID);
            Latex = ReadPListDict(dic, "Latex", Latex);
            UnicdeChar = ReadPListDict(dic, "Unicode", UnicdeChar);
            Des = ReadPListDict(dic, "Des", Des);
            Math = ReadPListDict(dic, "Math", Math);
            SubType = ReadPListDict(dic, "SubType", SubType);
            SearchKey = ReadPListDict(dic, "SearchKey", SearchKey);
            Twin = ReadPListDict(dic, "Twin", Twin);
            this.Scale = ReadPListDict(dic, "Scale", Scale);
            this.offsetV = ReadPListDict(dic, "offsetV", offsetV);
        }
        public bool IsTwin(string ID)
        {
            // Twin is a comma-separated list of IDs, matched exactly without trimming: "12,13"
            // matches "13", but "12, 13" does not.
            if (string.IsNullOrEmpty(Twin)) return false;
            string[] ids = Twin.Split(',');
            foreach (string i in ids)
            {
                if (i.Equals(ID)) return true;
            }
            return false;
        }
        /// <summary>
        /// With twinEmptyLatex true, a missing Latex on this entry or on any twin gives null.
        /// Otherwise each twin's Latex is appended after Sep unless the string already contains it,
        /// so "\alpha" with a twin "\beta" gives "\alpha；\beta".
        /// </summary>
        public string getLatex(bool twinEmptyLatex = false)
        {
            string str = Latex;
            if (string.IsNullOrEmpty(str))
            {
                if (twinEmptyLatex)
                    return null;
            }
            foreach (LetexHelpItem i in TWINs)
            {
                // A null own Latex becomes an empty string so that twins can be appended to it.
                if (string.IsNullOrEmpty(str)) str = "";
                if (string.IsNullOrEmpty(i.Latex))
                {
                    if (twinEmptyLatex)
                        return null;
                    else
                        continue;
                }
                if (!str.Contains(i.Latex))
                {
                    if (str.Length > 0) str += LetexHelpItem.Sep;
                    str += i.Latex;
                }
            }
            return str;
        }

        public LetexHelpItem getTwinID(string ID)
        {
            foreach (LetexHelpItem item in TWINs)
            {
                if (item.ID == ID) return item;
            }
            return null;
        }

        /// <summary>
        /// Type 2 returns only this entry's description. Any other value appends, after Sep, each
        /// twin description not already contained in the string.
        /// </summary>
        public string getDes(int nType = 1)
        {
            string str = Des;
            if (nType == 2) return str;
            foreach (LetexHelpItem i in TWINs)
            {
                if (string.IsNullOrEmpty(str)) str = "";
                if (string.IsNullOrEmpty(i.Des)) continue;
                if (!str.Contains(i.Des))
                {
                    str += LetexHelpItem.Sep;
                    str += i.Des;
                }
            }
            return str;
        }

        /// <summary>
        /// Pack URI of an image compiled into the application assembly. {0} is the entry ID, so ID
        /// "x" maps to ".../x_1.png".
        /// </summary>
        public static string ImagePathFormat = "pack://application:,,,/MindNetForWPF;component/Resource/Img/FormulaHelp/{0}_1.png"; // .png
        public static string Sep = "；";
        public static String getImagePathName(string imageName)
        {
            return String.Format(LetexHelpItem.ImagePathFormat, imageName);
        }

        public override string ToString()
        {
            return string.Format("ID:{0},SubType:{1},Des:{2}", ID, SubType, Des);
        }
    }

    class LetexHelp
    {
        private static LetexHelp uniqueInstance;

        //定义一个标识确保线程同步
        private static readonly object locker = new object();
        protected List<LetexHelpItem> myHelpItems = new List<LetexHelpItem>();
        private LetexHelp()
        {
        }

        /// <summary>
        /// The instance is created and loaded inside the lock on the first call; later calls return
        /// it without locking.
        /// </summary>
        public static LetexHelp ShareInstance()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new LetexHelp();
                        uniqueInstance.Load();
                    }
                }
            }
            return uniqueInstance;
        }
        protected bool Load()
        {
            var resLatexHelp = ReadPlistHelper("latexHelp");
            PListArray array = (PListArray)resLatexHelp.Root;
            LetexHelpItem letexHelpItem = null;
            LetexHelpItem letexTwinItem = null;
            // Order in the plist matters. An entry is folded only into an owner loaded before it,
            // and only top-level entries are searched, so an entry listed before its owner stays
            // top-level.
            for (int i = 0; i < array.Count; i++)
            {
                PListDict item = (PListDict)array[i];
                letexHelpItem = new LetexHelpItem(item);
                letexTwinItem = getTwinItem(letexHelpItem.ID);
                if (letexTwinItem == null)
                {
                    myHelpItems.Add(letexHelpItem);
                }
                else
                {
                    letexTwinItem.TWINs.Add(letexHelpItem);
                }
            }
            return true;
        }

        
        /// <summary>
        /// The resource name is built by prefixing "MindNetForWPF.Resource.Formula." and appending
        /// ".plist", so "latexHelp" becomes MindNetForWPF.Resource.Formula.latexHelp.plist. A load
        /// failure is logged and null is returned.
        /// </summary>
        public static PListRoot ReadPlistHelper(string resourceName)
        {
            PListRoot result = null;
            string fileName = "MindNetForWPF.Resource.Formula." + resourceName + ".plist";
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(fileName);
            try
            {
                result = PListRoot.Load(manifestResourceStream);
            }
            catch (Exception e)
            {
                string sWhere = string.Format("LetexHelpItem.readPlistHelper({0})", fileName);
                Infrastucture.Logger.LogException(sWhere, e);
            }
            return result;
        }

        public List<LetexHelpItem> getItems(long SubType)
        {
            List<LetexHelpItem> ret = new List<LetexHelpItem>();
            // Only top-level entries are returned, in load order; twins come with their owner
            // through TWINs.
            foreach (LetexHelpItem item in myHelpItems)
            {
                if (item.SubType == SubType) ret.Add(item);
            }
            return ret;
        }

        public LetexHelpItem getItem(string ID, bool bTWIN = false)
        {
            // Entries are checked in list order, each first by its own ID and then, if bTWIN is
            // set, among its twins. The first owner that matches either way wins.
            foreach (LetexHelpItem item in myHelpItems)
            {
                if (item.ID == ID) return item;
                if (bTWIN)
                {
                    LetexHelpItem twinItem = item.getTwinID(ID);
                    if (twinItem != null) return twinItem;
                }
            }
            return null;
        }
        public LetexHelpItem getTwinItem(string ID)
        {
            foreach (LetexHelpItem item in myHelpItems)
            {
                // Load uses this to find the first top-level entry whose Twin list names this ID.
                if (item.IsTwin(ID)) return item;
            }
            return null;
        }
    }
}
