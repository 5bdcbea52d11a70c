/*
 * Keeps two per-account JSON record files under the user's application data folder. One maps
 * knowledge map ids to a knowledge account, and the other lists knowledge uploads that failed.
 * Each write reads the whole file, changes it in memory and writes all of it back. The record path
 * depends on UserAccount.Account at the time of the call, so a change of account switches the file
 * used. Readers return an empty result when the file is missing, empty or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Business.BusinessModel;
using Infrastucture;
using Infrastucture.EventNames;
using Newtonsoft.Json;
using Microsoft.Practices.Prism.Events;
namespace MindNetForWPF.Data
{
    public class KnowledgeUploadTool
    {
        /// <summary>
        /// Guest and empty accounts use files directly in this folder, and any other account uses a
        /// subfolder named after the account.
        /// </summary>
        private static readonly string _basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MindNetAPP\\MindNet\\" + "1.0.0.0" + "\\";
        public static string DefultKnowledgeDirectory = "高中数学";

        private static KnowledgeUploadTool shareTool;
        public static KnowledgeUploadTool ShareTool()
        {
            if (shareTool == null)
            {
                shareTool = new KnowledgeUploadTool();
            }
            return shareTool;
        }

        //获取本地存储的MapID列表（{mapId，knowledgeAccount}）
        public Dictionary<string, string> GetKnowledgeMapIDList()
        {
            var dics = new Dictionary<string, string>();
            var knowledgeMapRecordPath = this.GetKnowledgeMapRecordPath();
            try
            {
                string recordString = string.Empty;
                if (!File.Exists(knowledgeMapRecordPath))
                {
                    return dics;
                }
                using (StreamReader reader = new StreamReader(knowledgeMapRecordPath))
                {
                    recordString = reader.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(recordString))
                {
                    var localDics = JsonConvert.DeserializeObject<Dictionary<string, string>>(recordString);
                    if (localDics != null)
                    {
                        dics = localDics;
                    }
                }
            }
            catch (Exception)
            {
            }
            return dics;
        }

        //取消MapID数组所代表的标记
        public void CancelKnowledgeMarkForMapIDs(List<string> mapDics)
        {
            if (mapDics == null || mapDics.Count <= 0) { return; }
            var dics = GetKnowledgeMapIDList();
            foreach (var markMapID in mapDics)
            {
                if (dics.Keys.Contains(markMapID))
                {
                    dics.Remove(markMapID);
                }
            }
            string json = JsonConvert.SerializeObject(dics);
            string knowledgeMapRecordPath = this.GetKnowledgeMapRecordPath();
            File.WriteAllText(knowledgeMapRecordPath, json);
        }

        /// <summary>
        /// Ids that are not yet stored are added. Merge or write errors are reported through
        /// SendMessageEvent and do not reach the caller.
        /// </summary>
        public void AddknowledgeMapID2Local(Dictionary<string, string> mapDics)
        {
            try
            {
                if (mapDics == null || mapDics.Count <= 0)
                    return;
                var localMapDics = GetKnowledgeMapIDList();
                foreach (var mapDic in mapDics)
                {
                    if (!localMapDics.ContainsKey(mapDic.Key))
                    {
                        localMapDics.Add(mapDic.Key, mapDic.Value);
                    }
                    else
                    {
                        // An existing entry with a non-empty account is kept, and the incoming
                        // account does not replace it. An entry with an empty account is replaced
                        // by the incoming entry.
                        var localRecord = localMapDics.FirstOrDefault(p => p.Key == mapDic.Key);
                        if (string.IsNullOrEmpty(localRecord.Key) || string.IsNullOrEmpty(localRecord.Value))
                        {
                            localMapDics.Remove(localRecord.Key);
                            localMapDics.Add(mapDic.Key, mapDic.Value);
                        }
                        else if (localRecord.Key != mapDic.Key)
                        {
                            localMapDics.Remove(localRecord.Key);
                            localMapDics.Add(mapDic.Key, mapDic.Value);
                        }
                    }
                }
                var json = JsonConvert.SerializeObject(localMapDics);
                var knowledgeMapRecordPath = this.GetKnowledgeMapRecordPath();
                File.WriteAllText(knowledgeMapRecordPath, json);
            }
            catch (Exception ex)
            {
                TrackedMessage msg = new TrackedMessage("保存知识库文件信息至本地时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
            }
        }

        public void ClearKnowledgeMark()
        {
        }

        /// <summary>
        /// The account is trimmed before it is compared, so " guest " counts as guest. For example,
        /// the account "u1" gives the base folder, then "u1\", then knowledgeMapRecord.txt.
        /// </summary>
        private string GetKnowledgeMapRecordPath()
        {
            string path = string.Empty;
            string fileName = "knowledgeMapRecord.txt";
            string account = UserAccount.Account;
            account = account?.Trim();
            if (!string.IsNullOrEmpty(account))
            {
                if (account == "guest")
                {
                    path = _basePath + fileName;
                }
                else
                {
                    path = _basePath + account + "\\" + fileName;
                }
            }
            else
            {
                path = _basePath + fileName;
            }
            return path;
        }

        #region 失败知识库文件管理
        public string GetFailedKnowledgeRecordPath()
        {
            string path = string.Empty;
            string fileName = "knowledgeFailedRecord.txt";
            string account = UserAccount.Account;
            account = account?.Trim();
            if (!string.IsNullOrEmpty(account)) {
                if (account == "guest") {
                    path = _basePath + fileName;
                }
                else {
                    path = _basePath + account + "\\" + fileName;
                }
            }
            else {
                path = _basePath + fileName;
            }
            return path;
        }

        /// <summary>
        /// On a read or parse error the error is published, and the list comes back empty, because
        /// models are only added once parsing has succeeded.
        /// </summary>
        public List<KnowledgeUpdateModel> GetFailedKnowledgeModels()
        {
            List<KnowledgeUpdateModel> updateModels = new List<KnowledgeUpdateModel>();
            string filePath = GetFailedKnowledgeRecordPath();
            if (string.IsNullOrEmpty(filePath))
                return updateModels;
            try {
                string recordString = string.Empty;
                if (!File.Exists(filePath)) {
                    return updateModels;
                }
                using (StreamReader reader = new StreamReader(filePath)) {
                    recordString = reader.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(recordString)) {
                    var localKnowledgeUpdateModels = JsonConvert.DeserializeObject<List<KnowledgeUpdateModel>>(recordString);
                    if (localKnowledgeUpdateModels != null && localKnowledgeUpdateModels.Count > 0) {
                        updateModels.AddRange(localKnowledgeUpdateModels);
                    }
                }
            }
            catch (Exception ex) {
                TrackedMessage msg = new TrackedMessage("读取知识库上传失败模型信息时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
            }
            return updateModels;
        }

        /// <summary>
        /// Replaces the whole failed-upload file with the given list rather than merging into it,
        /// so an empty list clears the record. Errors go to Logger and are not published.
        /// </summary>
        public void UpdateFailedKnowledgeRecord(List<KnowledgeUpdateModel> knowledgeUpdateModels, string kknowledgeAccount)
        {
            if (knowledgeUpdateModels == null)
                return;
            try {
                string json = JsonConvert.SerializeObject(knowledgeUpdateModels);
                string filePath = GetFailedKnowledgeRecordPath();
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex) {
                Logger.LogException("保存知识库上传失败模型信息时出错！", ex);
            }
        }

        /// <summary>
        /// Builds one record per map from its identifier and modify time, all with the same
        /// knowledge account. A null or empty map list still writes an empty list and so clears the
        /// stored failures.
        /// </summary>
        public void UpdateFailedKnowledgeRecord(List<MapModel> mapModels, string knowledgeAccount)
        {
            List<KnowledgeUpdateModel> needSaveKnowledgeModels = new List<KnowledgeUpdateModel>();
            try {
                if (mapModels != null && mapModels.Any()) {
                    mapModels.ForEach(map =>
                    {
                        KnowledgeUpdateModel updateModel = new KnowledgeUpdateModel();
                        updateModel.Identifier = map.Identifier;
                        updateModel.KnowledgeAccount = knowledgeAccount;
                        updateModel.ModifyTime = map.ModifyTime;
                        needSaveKnowledgeModels.Add(updateModel);
                    });
                }
                UpdateFailedKnowledgeRecord(needSaveKnowledgeModels, knowledgeAccount);
            }
            catch (Exception ex) {
                Logger.LogException("保存知识库上传失败模型信息时出错！", ex);
            }
        }

        /// <summary>
        /// The JSON shape of each entry in the failed-upload file.
        /// </summary>
        public class KnowledgeUpdateModel
        {
            public string Identifier { get; set; }
            public string KnowledgeAccount { get; set; }
            public string ModifyTime { get; set; }
        }

        #endregion
    }
    
}
