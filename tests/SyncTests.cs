/*
 * Exercises sync steps that load without WPF: pulling a map's nodes that the cloud fixture serves,
 * resolving a map conflict, deciding whether a map was edited, and writing and reading back a sync
 * record. The conflict test follows the sync's order of calls: a FileSyncConflictHandler method
 * picks a side, the result is de-duplicated with Disctinct, and then SyncDataRebuilder applies it
 * to the local workspace list. Asynchronous calls report through callbacks, so the tests block on
 * a ManualResetEventSlim with a timeout and assert on values captured inside the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Business.BusinessModel;
using Business.Enum;
using Infrastucture;
using MindNetForWPF.Data;
using MindNetForWPF.Data.Sync;
using MindNetForWPF.Data.SyncVisualization;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 同步：取回另一台电脑的改动、冲突处理、同步记录。FileSyncManager/SyncBaseManager 持有文件树（FileTreeNodeMgr，WPF 的 TreeViewEx），
    /// 保存与上传经 WPF 的 Dispatcher，FileSyncComparator.CompareFile 出错时弹 MessageBox：Mono 下都不能加载。
    /// 这里调用它们用到的、Mono 下能加载的类
    /// </summary>
    [Collection("Store")]
    public class SyncTests : IClassFixture<CloudFixture>
    {
        public SyncTests(CloudFixture fixture)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "SyncTests" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Builds a one-map workspace. Both sides of a conflict use the same identifiers "conflict"
        /// and "conflict-m1", so they are the same map and differ only in name, upload time and
        /// priority. The map and the workspace point at each other.
        /// </summary>
        private static WorkSpaceModel Workspace(string name, string uploadTime, ModifyPriority priority)
        {
            var map = new MapModel { Identifier = "conflict-m1", Name = name, WorkSpaceIdentifier = "conflict", UploadTime = uploadTime, ModifyPriority = priority };
            var workspace = new WorkSpaceModel { identifier = "conflict", name = "冲突项目", rootFileIdentifier = map.Identifier, rootFileModel = map, UploadTime = uploadTime };
            map.WorkSpaceModel = workspace;
            return workspace;
        }

        /// <summary>
        /// 同步第 4 步（FileSyncManager.RequestNodesForMaps）经 CloudDataTransMg 取回要保存的图的节点
        /// </summary>
        [Fact]
        public void ChangeMadeOnAnotherMachineIsPulledIntoTheMap()
        {
            DataTests.SignIn("s3@school.cn");
            DataTests.UploadToCloud(DataTests.Project("pull", "另一台电脑写的"));
            // The map has identifiers only and no nodes; RootNodeIdentifier names the node that
            // the request is expected to fill into RootNodeModel.
            var map = new MapModel { Identifier = "pull-m1", Name = "中心", WorkSpaceIdentifier = "pull", RootNodeIdentifier = "pull-n1" };

            bool? success = null;
            var done = new ManualResetEventSlim();
            CloudDataTransMg.GetInstance().RequestCloudMapData(new List<MapModel> { map }, (ok, result) =>
            {
                success = ok;
                done.Set();
            });
            // Fails after 10 seconds instead of hanging if the callback never runs.
            Assert.True(done.Wait(10000));
            Assert.True(success);
            Assert.Equal("另一台电脑写的", map.RootNodeModel.NodeString);
        }

        [Theory]
        [InlineData(FileSyncConflictHandleType.UseLocal, "本机改的名字")]
        [InlineData(FileSyncConflictHandleType.UseCloud, "另一台电脑改的名字")]
        public void ConflictKeepsTheChosenSide(FileSyncConflictHandleType handleType, string kept)
        {
            // Local has the older upload time but High priority, cloud the newer time and no
            // priority. The two theory cases reach opposite results from the same inputs, so the
            // handle type alone decides which side is kept.
            var local = Workspace("本机改的名字", "2024-03-01 10:00:00", ModifyPriority.High);
            var cloud = Workspace("另一台电脑改的名字", "2024-03-02 10:00:00", ModifyPriority.None);
            var result = new SyncCompareResultModel { ConflictHandleType = handleType };
            // FileSyncComparator.CompareFile 记下冲突的形式：云端图 → 本地图
            result.ConflictMaps.Add(cloud.rootFileModel, local.rootFileModel);

            if (handleType == FileSyncConflictHandleType.UseLocal)
            {
                FileSyncConflictHandler.HandleConflictWithHandleTypeLocal2(result);
            }
            else
            {
                FileSyncConflictHandler.HandleConflictWithHandleTypeCloud2(result);
            }
            result.Disctinct();
            var localWorkspaces = new List<WorkSpaceModel> { local };
            // The local list is held in a variable so its contents can be checked after the
            // rebuild.
            SyncDataRebuilder.RebuildSyncedFiles(localWorkspaces, new List<WorkSpaceModel> { cloud }, result, null);

            Assert.Empty(result.ConflictMaps);
            Assert.Equal(kept, localWorkspaces.Single().rootFileModel.Name);
            if (handleType == FileSyncConflictHandleType.UseLocal)
            {
                // Keeping local queues the local map for upload and saves nothing.
                Assert.Equal(new[] { "本机改的名字" }, result.NeedUploadMaps.Select(m => m.Name));
                Assert.Empty(result.NeedSaveMaps);
            }
            else
            {
                // Keeping cloud saves the cloud map and sends the replaced local map to the
                // recycle list.
                Assert.Equal(new[] { "另一台电脑改的名字" }, result.NeedSaveMaps.Select(m => m.Name));
                Assert.Equal(new[] { "本机改的名字" }, result.NeedSaveRecycleMaps.Select(m => m.Name));
            }
        }

        [Fact]
        public void MapIsModifiedOnlyWhenEditedAfterItsUpload()
        {
            // Uploaded on 2024-03-02 after the 03-01 edit, so not modified; moving the edit to
            // 03-03, after the upload, makes it modified.
            var map = new MapModel { UploadTime = "2024-03-02 10:00:00", ModifyTime = "2024-03-01 10:00:00" };
            Assert.False(SyncUtils.IsFileModifyed(map));
            map.ModifyTime = "2024-03-03 10:00:00";
            Assert.True(SyncUtils.IsFileModifyed(map));
        }

        /// <summary>
        /// 记录路径用“\”拼接（Windows）。Linux 上“\”是文件名的一部分，写出的文件不在 LoadLocalSyncRecords
        /// 列出的文件夹里，测试把它移进去，就像在 Windows 上一样
        /// </summary>
        [Fact]
        public void SyncRecordIsWrittenAndLoadedBack()
        {
            UserAccount.Account = "record@school.cn";
            var local = Workspace("本机的图", "2024-03-01 10:00:00", ModifyPriority.High);
            var cloud = Workspace("云端的图", "2024-03-02 10:00:00", ModifyPriority.None);
            var records = SyncRecordMg.GetInstance();
            records.RecordWorkspaces(new List<WorkSpaceModel> { local }, WorkspaceListRecordType.Local);
            records.RecordWorkspaces(new List<WorkSpaceModel> { cloud }, WorkspaceListRecordType.Cloud);
            records.UpdateLocalModifyFiles(new List<MapModel> { local.rootFileModel });
            records.UpdateCloudModifyFiles(new List<MapModel>());
            // A finished code of Success is what the loaded record reports as SyncStatus true.
            records.CurrentSynceRecord.SyncStartTime = "2024-03-02 11:00:00";
            records.CurrentSynceRecord.SyncFinishedTime = "2024-03-02 11:00:03";
            records.CurrentSynceRecord.SyncFinishedCode = (int)TaskStatusCode.Success;
            // The path is read before saving with the same false flag, so it names the file that
            // the save writes.
            string written = records.GetRecordSavePath(false);
            records.SaveSyncRecord2Disk(false);
            // The new name is the start time 2024-03-02 11:00:00 written as digits, with three
            // zero milliseconds.
            File.Move(written, Path.Combine(records.GetRecordRootPath(false), "20240302110000000.txt"));

            List<SyncRecordModel> loaded = null;
            var done = new ManualResetEventSlim();
            records.LoadLocalSyncRecords(list =>
            {
                loaded = list;
                done.Set();
            }, false);
            // Loading runs asynchronously; five seconds is the limit.
            Assert.True(done.Wait(5000));
            var record = loaded.Single();
            Assert.True(record.SyncStatus);
            // A loaded record is named by its start time.
            Assert.Equal("2024-03-02 11:00:00", record.Name);
            Assert.Equal("本机的图", record.LocalModifiedFiles.Single().Name);
            Assert.Equal("云端的图", record.CloudFiles.Single().Name);
        }
    }
}
