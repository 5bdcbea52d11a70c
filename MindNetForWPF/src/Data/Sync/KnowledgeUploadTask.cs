/*
 * Uploads a batch of knowledge models to a server in one call, then sorts them into succeeded and
 * failed lists for a caller-supplied callback. Callers fill UploadKnowledges and set
 * UploadCallback before calling StartUploadTask. That method turns each model into a dictionary of
 * identifier, root node identifier and name. It sends these, with the current user and the
 * directory and source names, to ServerHelp.UploadKnowledgeLib, and matches the per-item results
 * back to the models by identifier.
 */
using System;
using System.Collections.Generic;
using Business;
using Business.ICloud;
using Business.JsonData;
using Infrastucture;

namespace MindNetForWPF.Data.Sync
{
    public class KnowledgeUploadTask
    {
        /// <summary>
        /// The flag reports whether the overall request state was "200"; the two lists split the
        /// queued models by per-item outcome.
        /// </summary>
        public delegate void KnowledgeUploadCallback(bool success,
            List<KnowledgeUploadModel> succeedModels, List<KnowledgeUploadModel> failedModels);

        private string DirectoryName { get; } = "";
        private string SourceName { get; } = "";

        /// <summary>
        /// The reference is read-only but its contents are not; it must be filled before
        /// StartUploadTask, and an empty list sends no items.
        /// </summary>
        public readonly List<KnowledgeUploadModel> UploadKnowledges = new List<KnowledgeUploadModel>();

        public KnowledgeUploadCallback UploadCallback { get; set; }

        public KnowledgeUploadTask(string directoryName, string sourceName)
        {
            DirectoryName = directoryName;
            SourceName = sourceName;
        }

        public void StartUploadTask()
        {
            try
            {
                ServerHelp serverHelp = new ServerHelp();
                string state = "";
                var user = User.Instance;
                List<Dictionary<string, string>> models = new List<Dictionary<string, string>>();
                foreach (var knowledgeUploadModel in UploadKnowledges)
                {
                    var item = new Dictionary<string, string>();
                    item.Add("identifier", knowledgeUploadModel.Identifier);
                    item.Add("rootNodeIdentifier", knowledgeUploadModel.RootNodeIdentifier);
                    item.Add("name", knowledgeUploadModel.Name);
                    models.Add(item);
                }

                List<KnowledgeUploadResultModel> results =
                    serverHelp.UploadKnowledgeLib(user, DirectoryName, SourceName, models, ref state);

                List<KnowledgeUploadModel> succeedModels = new List<KnowledgeUploadModel>();
                List<KnowledgeUploadModel> failedModels = new List<KnowledgeUploadModel>();
                // UploadKnowledgeLib sets state through the ref argument; any other value,
                // including empty, marks the whole batch as failed.
                if (!string.IsNullOrEmpty(state) && state.Equals("200"))
                {
                    if (results != null && results.Count > 0)
                    {
                        UploadKnowledges.ForEach(knowledgeUploadModel =>
                        {
                            // A model succeeds only if some result carries its identifier and its
                            // own state "200". For example, results A("200") and B("500") put A in
                            // succeeded, and put B and any model with no result in failed.
                            var model = results.Find(p => p.state.Equals("200") &&
                                                          p.identifier.Equals(knowledgeUploadModel.Identifier));
                            if (model != null)
                                succeedModels.Add(knowledgeUploadModel);
                            else
                                failedModels.Add(knowledgeUploadModel);
                        });
                    }
                    else
                        failedModels.AddRange(UploadKnowledges);

                    UploadCallback?.Invoke(true, succeedModels, failedModels);
                }
                else
                {
                    failedModels.AddRange(UploadKnowledges);
                    UploadCallback?.Invoke(false, succeedModels, failedModels);
                    Logger.LogWarn("同步到知识库发生错误, state:" + state, (Exception)null);
                }
            }
            catch (Exception ex)
            {
                // This path only logs the exception and never invokes the callback, so the caller
                // gets no notification.
                Logger.LogException("上传知识结构图至云端知识库时出错！", ex);
            }
        }
    }
}
