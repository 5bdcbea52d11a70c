/*
 * Saves and loads sync test data as JSON text files. RecordTestData is gated by the RecordEnable
 * switch. It wraps local and cloud workspace lists in a SyncTestDataInfo, serializes it, and
 * writes it on the UI thread to a timestamped file in a per-account folder under the roaming
 * application data directory. LoadAllTestItem lets the user pick a folder and turns each readable
 * file in it into a SyncTestDataInfo named after the file. Reading uses the user's chosen folder,
 * not the folder that recording writes to.
 */
using Business.BusinessModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace MindNetForWPF.Data.SyncTest
{
    /// <summary>
    /// 需要引用nuget
    /// Newtonsoft.Json
    /// </summary>
    public static class SyncTestUtil
    {
        /// <summary>
        /// Public static switch, off by default; while it is false, RecordTestData returns without
        /// doing anything.
        /// </summary>
        public static bool RecordEnable = false;

        /// <summary>
        /// Ends with a backslash so that RecordDataPath can append segments directly.
        /// </summary>
        private static readonly string _basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\PririRo\\MindNet\\1.0.0.0\\";

        public static List<SyncTestDataInfo> LoadAllTestItem()
        {
            List<SyncTestDataInfo> infos = new List<SyncTestDataInfo>();
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "请选择测试数据所在文件夹";
            // Cancelling the dialog skips everything and returns the empty list.
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                string folderPath = folderBrowserDialog.SelectedPath;
                if (!Directory.Exists(folderPath))
                {
                    return new List<SyncTestDataInfo>();
                }
                // Only files directly in the folder are read, not subfolders. The extension is not
                // checked, so every file is tried.
                var files = Directory.EnumerateFiles(folderPath).ToList();
                foreach (var file in files)
                {
                    // Any failure while reading or parsing one file drops just that file and moves
                    // on to the next.
                    try
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        var content = File.ReadAllText(file);
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Each file must hold a JSON object whose properties are arrays of
                            // workspaces; only the properties named LocalWorkSpace and
                            // CloudWorkSpace are used.
                            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<TestJsonSpaceModel>>>(content);
                            if (json != null)
                            {
                                List<TestJsonSpaceModel> localWorkSpace = new List<TestJsonSpaceModel>();
                                List<TestJsonSpaceModel> cloudWorkSpace = new List<TestJsonSpaceModel>();
                                // A missing key keeps the empty list, so the info gets two lists
                                // even when a file holds only one side.
                                if (json.Keys.Contains("LocalWorkSpace"))
                                {
                                    localWorkSpace = json["LocalWorkSpace"];
                                }
                                if (json.Keys.Contains("CloudWorkSpace"))
                                {
                                    cloudWorkSpace = json["CloudWorkSpace"];
                                }

                                SyncTestDataInfo info = new SyncTestDataInfo(localWorkSpace, cloudWorkSpace);
                                info.Name = name;
                                infos.Add(info);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        continue;
                    }
                }
            }
            return infos;
        }

        /// <summary>
        /// 保存数据
        /// </summary>
        /// <param name="localWorkSpace"></param>
        /// <param name="cloudWorkSpace"></param>
        public static void RecordTestData(List<WorkSpaceModel> localWorkSpace, List<WorkSpaceModel> cloudWorkSpace)
        {
            if (!RecordEnable)
            {
                return;
            }
            // An empty serialization result means no file is written.
            SyncTestDataInfo data = new SyncTestDataInfo(localWorkSpace, cloudWorkSpace);
            var json = data.ToJson();
            if (!string.IsNullOrEmpty(json))
            {
                // Invoke runs the file write synchronously on the application's UI thread, so this
                // call blocks until the file is written.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    string path = RecordDataPath();
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // The timestamp goes down to the millisecond, so each recording gets its own
                    // file, e.g. 20240101123045123.
                    path = path + "同步测试数据" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    // The writer opens in append mode, but since the name includes milliseconds it
                    // normally creates a new file.
                    StreamWriter sw = new StreamWriter(path, true);
                    sw.Write(json);
                    sw.Close();
                });
            }
        }

        /// <summary>
        /// Builds the recording folder from the base path, then the account name plus a backslash
        /// when an account is set, then SyncModelData. For example, account "abc" gives
        /// ...\abc\SyncModelData\, while no account puts SyncModelData\ directly under the base.
        /// </summary>
        private static string RecordDataPath()
        {
            string basePath = _basePath;
            string account = Infrastucture.UserAccount.Account;
            if (!string.IsNullOrEmpty(account))
            {
                basePath += account;
                basePath += "\\";
            }
            basePath += "SyncModelData\\";
            return basePath;
        }
    }
}
