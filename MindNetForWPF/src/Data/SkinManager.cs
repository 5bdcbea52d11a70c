/*
 * Loads mind-map color skins from a plist resource embedded in another assembly and keeps them in
 * one lazily created shared instance. GetInstance builds that instance on first use and reads the
 * skin list. GetSkinInfo looks skins up by their assigned skin index, falling back to the first
 * entry. The two Config methods overwrite each shared skin's preview image path for the chosen
 * layout, so lookups made afterwards see the new Source. GetMapLayoutType turns a map's page
 * layout and line type into the layout value those Config methods take.
 */
using Business.BusinessModel;
using Business.Enum;
using PList;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WPFMindControls.Data;
using System.Windows;
using System.Windows.Media;


namespace MindNetForWPF.Data
{
    public class SkinManager
    {
        /// <summary>
        /// Maps list position to SkinIndex: position 0 gets 0, position 1 gets 6, and positions 2
        /// to 6 get 1 to 5. The plist may hold at most 20 entries, or indexing this array throws.
        /// </summary>
        private static int[] orderIndex = new int[] {0,6,1,2,3,4,5,7,8,9,10,11,12,13,14,15,16,17,18,19};


        /// <summary>
        /// The single shared instance, created by GetInstance and returned on every later call.
        /// </summary>
        private static SkinManager mg = null;
        /// <summary>
        /// 所有皮肤信息
        /// </summary>
        public List<SkinInfo> SkinInfos;


        /// <summary>
        ///获取返回皮肤管理类 
        /// </summary>
        /// <returns></returns>
        public static SkinManager GetInstance()
        {
            // Only the first call builds and loads the instance; later calls return the same
            // object and its SkinInfos list.
            if (mg == null)
            {
                mg = new SkinManager();
                mg.LoadData();
            }

            return mg;
        }

        /// <summary>
        /// 加载UTF-8格式编码格式的皮肤Plist文件。
        /// </summary>
        public void LoadData()
        {
            string path = "VerticalSkin_1_0.xml";
            SkinInfos = GetSkinModelFromXml(path);
        }


        /// <summary>
        /// 从aasembly中读取皮肤信息 
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public List<SkinInfo> GetSkinModelFromXml(string xml)
        {
            //最终的全路径：GraphicsLayoutHelper.SkinUtil.Skin.VerticalSkin_1_0.xml
            string assembName = "GraphicsLayoutHelper.";

            // Together with the prefix, this forms the dotted manifest resource name of the
            // embedded file.
            string skinPath = "SkinUtil.Skin.";

            string manifest = assembName + skinPath + xml;

            // The skin file is read from the assembly loaded by this name, not from disk.
            Assembly aasembly = Assembly.Load("LayoutHelper");

            Stream s = aasembly.GetManifestResourceStream(manifest);

            PList.PListRoot plist = PList.PListRoot.Load(s);

            // The plist root must be an array of dictionaries; any other shape makes these casts
            // throw.
            PListArray array = (PListArray)plist.Root;

            List<SkinInfo> skinInfos = new List<SkinInfo>();
            int count = 0;
            //进入第一层
            foreach (IPListElement item in array)
            {
                PListDict dict = (PListDict)item;
                SkinInfo skinInfo = new SkinInfo();

                // Each dictionary must contain every color key read below, each holding a string,
                // or the lookup or cast fails.
                string strColor = (string)(PListString)dict["back_color"];
                skinInfo.backColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["root_node_back"];
                skinInfo.rootNodeBackColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["root_node_border"];
                skinInfo.rootNodeBorderColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["root_node_text"];
                skinInfo.rootNodeTextColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["main_node_back"];
                skinInfo.mainNodeBackColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["main_node_border"];
                skinInfo.mainNodeBorderColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["main_node_text"];
                skinInfo.mainNodeTextColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["normal_node_back"];
                skinInfo.normalNodeBackColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["normal_node_border"];
                skinInfo.normalNodeBorderColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["normal_node_text"];
                skinInfo.normalNodeTextColor = ColorHx16toRGB(strColor);
                strColor = (string)(PListString)dict["line_color"];
                skinInfo.lineColor = ColorHx16toRGB(strColor);

                skinInfos.Add(skinInfo);
                // The skin index comes from orderIndex, while ListIndex keeps the plain position
                // in the plist.
                skinInfo.SkinIndex = orderIndex[count];
                skinInfo.ListIndex = count;
                count++;
            }
            return skinInfos;
        }

        /// <summary>
        /// 获取皮肤信息 
        /// </summary>
        /// <param name="mapModel"></param>
        /// <returns></returns>
        public static SkinInfo GetSkinInfo(MapModel mapModel)
        {
            return GetSkinInfo(mapModel.SkinIndex);
        }
        /// <summary>
        /// 根据皮肤索引获取皮肤信息
        /// </summary>
        /// <param name="skinIndex"></param>
        /// <returns></returns>
        public static SkinInfo GetSkinInfo(int skinIndex)
        {

            SkinManager manager = GetInstance();
            List<SkinInfo> skins = manager.SkinInfos;   
            // The range check uses the list count, so a valid index runs from 0 to Count minus 1.
            // The search then matches on SkinIndex, not position: with the table above, skin index
            // 6 returns the entry at list position 1.
            if (skinIndex < skins.Count && skinIndex >= 0)
            {
                foreach (SkinInfo info in skins)
                {
                    if (info.SkinIndex == skinIndex)
                    {
                        return info;
                    }
                }

            }
            // Indexes that are out of range, and in-range indexes that no entry carries, fall back
            // to the first loaded skin.
            return skins[0];

        }

        /// <summary>
        /// 把16进制颜色值转换为RGB格式
        /// </summary>
        /// <param name="strHxColor"></param>
        /// <returns></returns>
        public Color ColorHx16toRGB(string strHxColor)
        {
            Color option;
            try
            {
                // An empty string yields opaque black without parsing.
                if (strHxColor.Length == 0)
                {
                    option = Color.FromArgb(255, 0, 0, 0);
                }
                else
                {
                    // Expects a leading character, then hex pairs in alpha, red, green, blue
                    // order. For example, "#FF336699" gives A=255, R=51, G=102, B=153.
                    Color color = Color.FromArgb(byte.Parse(strHxColor.Substring(1, 2),
                        System.Globalization.NumberStyles.AllowHexSpecifier),
                        byte.Parse(strHxColor.Substring(3, 2), System.Globalization.NumberStyles.AllowHexSpecifier),
                        byte.Parse(strHxColor.Substring(5, 2), System.Globalization.NumberStyles.AllowHexSpecifier),
                        byte.Parse(strHxColor.Substring(7, 2), System.Globalization.NumberStyles.AllowHexSpecifier));
                    option = color;
                }

            }
            catch
            {
                // A null string, a string too short for the substrings, or pairs that are not hex
                // all end here as opaque black.
                Color color = Color.FromArgb(255, 0, 0, 0);
                option = color;
            }
            return option;
        }

        /// <summary>
        /// 对选择面板的皮肤的路径设置。目前有1,2,3,4四种皮皮肤
        /// </summary>
        public void ConfigLayoutType(MapLayoutType layoutType)
        {

            // Layout values map to image folder numbers 1 to 4; any other value uses folder 1.
            int type = 0;
            switch (layoutType)
            {
                case MapLayoutType.Vertical1:
                    type = 1;
                    break;
                case MapLayoutType.Vertical2:
                    type = 2;
                    break;
                case MapLayoutType.Classical:
                    type = 3;
                    break;
                case MapLayoutType.Horizental:
                    type = 4;
                    break;
                default:
                    type = 1;
                    break;
            }
            int index = 0;
            List<SkinInfo> skins = new List<SkinInfo>();
            foreach (SkinInfo info in SkinInfos)
            {
                // The image number is 1-based and follows list order, so the first skin gets
                // preview_1.
                index++;
                string source = string.Format("/MindNetForWPF;component/Resource/Img/Skin/Tab{0}/skin_tab{0}_preview_{1}@2x.png", type, index);
                // This writes Source onto the shared SkinInfo objects, so anything already holding
                // them sees the new path.
                info.Source = source;
                skins.Add(info);
            }
            // The new list holds the same objects in the same order as before.
            this.SkinInfos = skins;
        }
        /// <summary>
        /// 为新的项目视图进行修改皮肤路径 
        /// </summary>
        /// <param name="layoutType"></param>
        public void ConfigProjectLayoutType(MapLayoutType layoutType)
        {
            int type = 0;
            switch (layoutType)
            {
                case MapLayoutType.Vertical1:
                    type = 1;
                    break;
                case MapLayoutType.Vertical2:
                    type = 2;
                    break;
                case MapLayoutType.Classical:
                    type = 3;
                    break;
                case MapLayoutType.Horizental:
                    type = 4;
                    break;
                default:
                    type = 1;
                    break;
            }
            int index = 0;
            List<SkinInfo> skins = new List<SkinInfo>();
            foreach (SkinInfo info in SkinInfos)
            {
                index++;
                // Same scheme as ConfigLayoutType but with a different folder and file name
                // pattern; whichever method runs last decides each skin's Source.
                string source = string.Format("/MindNetForWPF;component/Resource/Img/Skin/SkinTab{0}/new_tab{0}_skin_{1}@2x.png", type, index);
                info.Source = source;
                skins.Add(info);
            }
            this.SkinInfos = skins;
        }

        /// <summary>
        /// 得到页面布局类型。
        /// </summary>
        /// <param name="mapModel"></param>
        /// <returns></returns>
        public MapLayoutType GetMapLayoutType(MapModel mapModel)
        {
            // Vertical1 is also the result for any page layout type not matched below.
            MapLayoutType mapLayout = MapLayoutType.Vertical1;
            switch (mapModel.LayoutType)
            {
                // tree
                case PageLayoutType.Vertical:
                    {
                        // A vertical tree drawn with direct lines becomes Vertical2; any other
                        // line type stays Vertical1.
                        if (mapModel.LineType == MMLineType.LT_Direct)
                        {
                            mapLayout = MapLayoutType.Vertical2;
                        }
                        else
                        {
                            mapLayout = MapLayoutType.Vertical1;
                        }
                        break;
                    }

                // diagram
                case PageLayoutType.Horizontal:
                    mapLayout = MapLayoutType.Horizental;
                    break;

                // ESM
                case PageLayoutType.Classical:
                    mapLayout = MapLayoutType.Classical;
                    break;
            }
            return mapLayout;
        }
    }

}
