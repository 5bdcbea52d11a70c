/*
 * Builds the formula palette from two embedded plist resources and keeps it in one shared
 * instance. On first access, the constructor loads the LaTeX dictionary and walks the order list,
 * sorting each key into one of four in-memory category lists by substring. If the database has no
 * formula groups yet, it seeds it with four groups and their items, and then reads the move-for
 * table into MoveForInfo. GetFormulaGroupList later reads groups and items back from the database
 * and rebuilds each item through NewItemByKey, so an item's LaTeX comes from the resource
 * dictionary rather than from the stored row. Loading errors are published as tracked messages
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Business.BusinessModel.Model;
using Business.BusinessModel.Repository;
using Business.Enum;
using DAL;
using Entity.DbEntities;
using Infrastucture;
using Infrastucture.EventNames;
using PList;

namespace MindNetForWPF.Data
{
    public class FormulaDataProcessor
    {
        /// <summary>
        /// Created lazily by GetInstance; the constructor is private, so this field is the only way
        /// to reach the loaded data.
        /// </summary>
        private static FormulaDataProcessor instance;

        public delegate void FormulaGroupsCallBack(List<FormulaGroupModel> formulaGroupModels);

       /// <summary>
       /// Key-to-LaTeX dictionary from latexList.plist. It stays null if that resource's root is
       /// not a dictionary, and then NewItemByKey returns null for every key.
       /// </summary>
       private PList.PListDict itemsDic;
        /// <summary>
        /// Each of these four identifiers is used both as a seeded group's Identifier and as the
        /// GroupIdentifier of the items seeded into that group.
        /// </summary>
        private static string kTemplateGroupIdentifier = "kTemplateGroupIdentifier";
        private static string kSymbolGroupIdentifier = "kSymbolGroupIdentifier";
        private static string kGreekGroupIdentifier = "kGreekGroupIdentifier";
        private static string kFunctionGroupIdentifier = "kFunctionGroupIdentifier";

        /// <summary>
        /// Filled in resource order by loadOriginalItemByKey. The properties below return these
        /// same mutable lists, not copies.
        /// </summary>
        private List<FormulaItemModel> templateItemModels = new List<FormulaItemModel>();
        private List<FormulaItemModel> symbolItemModels = new List<FormulaItemModel>();
        private List<FormulaItemModel> greekItemModels = new List<FormulaItemModel>();
        private List<FormulaItemModel> functionItemModels = new List<FormulaItemModel>();
        /// <summary>
        /// Maps a move-for key to the integer parsed from its plist string; entries whose string
        /// does not parse, such as "abc", are skipped.
        /// </summary>
        public Dictionary<string, int> MoveForInfo = new Dictionary<string, int>();

        private FormulaDataProcessor() {
            // Must run first: it sets itemsDic, fills the category lists and seeds the database.
            // Both calls catch their own exceptions, so construction completes even with partial
            // data.
            InitOriginalData();

            LoadMoveForInfo();
        }

        public static FormulaDataProcessor GetInstance() {
            if (instance == null) {
                instance = new FormulaDataProcessor();
            }
            return instance;
        }

        /// 获取公式分组（包括公式）
        public void GetFormulaGroupList(FormulaGroupsCallBack callBack) {
            FormulaGroupRepository formulaGroupRepository = new FormulaGroupRepository();
            var formulaGroupModels =  formulaGroupRepository.GetAll();

            // A null or empty result skips item loading, but the callback below still receives
            // that value.
            if (formulaGroupModels != null && formulaGroupModels.Any()) {
                FormulaItemRepository formulaItemRepository = new FormulaItemRepository();
                formulaGroupModels.ForEach((obj) => {
                    var dbItems = formulaItemRepository.GetAllByGroupId(obj.Identifier);
                    var itemModels = new List<FormulaItemModel>();
                    foreach (var dbItem in dbItems) {
                        // Rows whose key is missing from the resource dictionary come back null
                        // and are dropped, so a group can end up with fewer items than stored
                        // rows.
                        var formulaItemModel = NewItemByKey(dbItem.key);
                        if (formulaItemModel != null) {
                            // Stored index and identifiers overwrite the defaults NewItemByKey
                            // produced, keeping the user's saved order and grouping.
                            formulaItemModel.ItemIndex = dbItem.itemindex;
                            formulaItemModel.Identifier = dbItem.identifier;
                            formulaItemModel.GroupIdentifier = dbItem.groupIdentifier;

                            itemModels.Add(formulaItemModel);
                        }
                    }
                    if (itemModels != null && itemModels.Any()) {
                        obj.FormulaItemModels.AddRange(itemModels);
                    }

                });
            }


            // Invoked synchronously, after all groups have been filled.
            if (callBack != null) {
                callBack(formulaGroupModels);
            }
        }

        public List<FormulaItemModel> TemplateItemModels
        {
            get
            {
                return templateItemModels;
            }
        }

        public List<FormulaItemModel> SymbolItemModels
        {
            get
            {
                return symbolItemModels;
            }
        }

        public List<FormulaItemModel> GreekItemModels
        {
            get
            {
                return greekItemModels;
            }
        }

        public List<FormulaItemModel> FunctionItemModels
        {
            get
            {
                return functionItemModels;
            }
        }

        private void LoadMoveForInfo()
        {
            try
            {
                var keyPath = "MindNetForWPF.Resource.Formula.moveforList.plist";
                Assembly assembly = Assembly.GetExecutingAssembly();
                Stream templateStream = assembly.GetManifestResourceStream(keyPath);
                var plistRoot = PListRoot.Load(templateStream);
                var moveForDic = ((PList.PListDict)(plistRoot.Root));
                foreach (var key in moveForDic.Keys)
                {

                    // Each value is cast to a string entry; any other type throws, which ends the
                    // loop and leaves only the keys already added. For example, "3" adds 3.
                    var pStr = (PList.PListString)moveForDic[key];
                    var str =  (pStr.Value);

                    int value;
                    var result  =  Int32.TryParse(str, out value);

                    if (result)
                    {
                        MoveForInfo.Add(key, value);

                    }
                }
             
            }
            catch (Exception e)
            {
                TrackedMessage trackedMessage = new TrackedMessage("解析公式符号MoveFor资源时出错:！",
                        MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            }
        }

        /// <summary>
        /// 初始化原始数据
        /// </summary>
        private void InitOriginalData()
        {
            try
            {
                // latexList maps keys to LaTeX; latexListOrder is an array of keys giving the
                // display order.
                var keyPath = "MindNetForWPF.Resource.Formula.latexList.plist";
                var keyOrderPath = "MindNetForWPF.Resource.Formula.latexListOrder.plist";
                Assembly assembly = Assembly.GetExecutingAssembly();
                Stream templateStream = assembly.GetManifestResourceStream(keyPath);
                var plistRoot = PListRoot.Load(templateStream);
                var itemsDic = plistRoot.Root as PListDict;
                if (itemsDic != null)
                {
                    // Stored in the field before the loop, because loadOriginalItemByKey and
                    // NewItemByKey read the field, not this local.
                    this.itemsDic = itemsDic;
                    Stream latexStream = assembly.GetManifestResourceStream(keyOrderPath);
                    var latexOrderRoot = PListRoot.Load(latexStream);
                    var latexOrders = latexOrderRoot.Root as PListArray;
                    if (latexOrders != null)
                    {
                        // Array entries that are not strings are ignored.
                        foreach (var templateKey in latexOrders)
                        {
                            var value = templateKey as PListString;
                            if (value != null)
                            {
                                var keyStr = (value).Value;
                                loadOriginalItemByKey(keyStr);
                            }
                        }
                    }
                }

                // Runs even when the dictionary failed to load; the category lists are then empty,
                // and seeding would write groups without items.
                loadGroupData();

            }
            catch (Exception e)
            {
                TrackedMessage trackedMessage = new TrackedMessage("初始化公式符号数据时出错！",
                                                MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);
            }


        }

        /// <summary>
        /// Substring tests run in this order and the first match wins, so a key containing both
        /// "template" and "symbol" goes to templates. Keys matching none are dropped. ItemIndex is
        /// the list count before adding, so the third template gets 2.
        /// </summary>
        private void loadOriginalItemByKey(string key) {
            var itemsDic = this.itemsDic;
            if (itemsDic != null) {
                var formulaItemModel = NewItemByKey(key);
                if (formulaItemModel == null)
                {
                    return;
                }
                if (key.Contains("template"))
                {
                    formulaItemModel.ItemIndex = this.templateItemModels.Count;
                    this.templateItemModels.Add(formulaItemModel);
                }
                else if (key.Contains("symbol"))
                {
                    formulaItemModel.ItemIndex = this.symbolItemModels.Count;
                    this.symbolItemModels.Add(formulaItemModel);
                }
                else if (key.Contains("greekAlphabet"))
                {
                    formulaItemModel.ItemIndex = this.greekItemModels.Count;
                    this.greekItemModels.Add(formulaItemModel);
                }
                else if (key.Contains("function"))
                {
                    formulaItemModel.ItemIndex = this.functionItemModels.Count;
                    this.functionItemModels.Add(formulaItemModel);
                }

            }
        }

        public FormulaItemModel NewItemByKey(string key) {
            var itemsDic = this.itemsDic;
            try {
                if (itemsDic != null) {
                    var formulaItemModel = new FormulaItemModel();
                    var value = (PList.PListString)itemsDic[key];
                    var pStr = (value).Value;
                    formulaItemModel.Latex = pStr;
                    formulaItemModel.Key = key;
                    var sourceName = string.Format("{0}@2x.png", key);

                    formulaItemModel.SourceName = sourceName;

                    return formulaItemModel;
                }
            }
            catch (Exception) {
                
            }
         
            return null;
        }

        // 添加数据，如果没有公式组数据，则初始化
        private void loadGroupData() {
            FormulaGroupRepository formulaGroupRepository = new FormulaGroupRepository();
            FormulaItemRepository formulaItemRepository = new FormulaItemRepository();

            var formulaGroupModels = formulaGroupRepository.GetAll();
            if (!formulaGroupModels.Any()) {

                FormulaGroupModel templateGroupModel = new FormulaGroupModel();
                templateGroupModel.Identifier = kTemplateGroupIdentifier;
                templateGroupModel.Name = "常用模板";
                templateGroupModel.GroupIndex = 0;
                templateGroupModel.Type = FormulaGroupType.TypeOriginal;

                FormulaGroupModel symbolGroupModel = new FormulaGroupModel();
                symbolGroupModel.Identifier = kSymbolGroupIdentifier;
                symbolGroupModel.Name = "常用符号";
                symbolGroupModel.GroupIndex = 1;
                symbolGroupModel.Type = FormulaGroupType.TypeOriginal;


                FormulaGroupModel greekGroupModel = new FormulaGroupModel();
                greekGroupModel.Identifier = kGreekGroupIdentifier;
                greekGroupModel.Name = "希腊字母";
                greekGroupModel.GroupIndex = 2;
                greekGroupModel.Type = FormulaGroupType.TypeOriginal;

                FormulaGroupModel functionGroupModel = new FormulaGroupModel();
                functionGroupModel.Identifier = kFunctionGroupIdentifier;
                functionGroupModel.Name = "函数";
                functionGroupModel.GroupIndex = 3;
                functionGroupModel.Type = FormulaGroupType.TypeOriginal;


                // GroupIndex values 0 to 3 fix the order: template, symbol, Greek, function.
                formulaGroupModels = new List<FormulaGroupModel>() { templateGroupModel, symbolGroupModel, greekGroupModel, functionGroupModel };

                List<FormulaItemModel> originalFormulaItemModels = new List<FormulaItemModel>();

                for(var i = 0; i < templateItemModels.Count; i++)
                {
                    var item = templateItemModels[i];
                    // These loops modify the same objects held in the category lists, so after
                    // seeding, the in-memory items carry the stored GUIDs and group identifiers.
                    // ItemIndex is reassigned to its position, matching what loadOriginalItemByKey
                    // already set.
                    item.Identifier = System.Guid.NewGuid().ToString();
                    item.GroupIdentifier = kTemplateGroupIdentifier;
                    item.ItemIndex = i;

                    originalFormulaItemModels.Add(item);
                }

                for (var i = 0; i < symbolItemModels.Count; i++)
                {
                    var item = symbolItemModels[i];
                    item.Identifier = System.Guid.NewGuid().ToString();
                    item.GroupIdentifier = kSymbolGroupIdentifier;
                    item.ItemIndex = i;

                    originalFormulaItemModels.Add(item);
                }

                for (var i = 0; i < greekItemModels.Count; i++)
                {
                    var item = greekItemModels[i];
                    item.Identifier = System.Guid.NewGuid().ToString();
                    item.GroupIdentifier = kGreekGroupIdentifier;
                    item.ItemIndex = i;

                    originalFormulaItemModels.Add(item);
                }


                for (var i = 0; i < functionItemModels.Count; i++)
                {
                    var item = functionItemModels[i];
                    item.Identifier = System.Guid.NewGuid().ToString();
                    item.GroupIdentifier = kFunctionGroupIdentifier;
                    item.ItemIndex = i;

                    originalFormulaItemModels.Add(item);
                }

                // Group and item saves run inside one ExecuteTransaction call on the Formula
                // database.
                TransactionManager transactionManager = new TransactionManager(global::DAL.DatabaseType.Formula);
                var success = transactionManager.ExecuteTransaction(() => {
                    formulaGroupRepository.SaveToDatabase(formulaGroupModels);
                    formulaItemRepository.SaveToDatabase(originalFormulaItemModels);
                });
            }
        }
    }
}
