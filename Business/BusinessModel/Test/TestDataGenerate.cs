/*
 * Builds two in-memory versions of one project for exercising conflict merging; nothing is saved.
 * Both versions use the same fixed project and root identifiers. Each version holds a shared file
 * and one file that only that version has, so a merge sees one match and two one-sided files.
 */
using Business.Enum;

namespace Business.BusinessModel.Test
{
    /// <summary>
    /// 冲突合并窗口的测试数据：同一项目的本地与云端版本，各有一个对方没有的文件
    /// </summary>
    public static class TestDataGenerate
    {
        public static void GenerateConlictsData(out WorkSpaceModel localWorkspace, out WorkSpaceModel cloudWorkspace)
        {
            localWorkspace = Workspace("本地文件");
            cloudWorkspace = Workspace("云端文件");
        }

        private static WorkSpaceModel Workspace(string onlyHere)
        {
            // The root and project identifiers are fixed, so the local and cloud copies match each
            // other.
            var root = new MapModel { Identifier = "test-root", Name = "测试项目", FileType = MMMapType.Folder, WorkSpaceIdentifier = "test-space" };
            foreach (var name in new[] { "共同文件", onlyHere })
            {
                // A file's identifier is derived from its name. "共同文件" therefore gets the same
                // identifier in both copies, while the onlyHere file differs between them.
                var file = new MapModel { Identifier = "test-" + name, Name = name, ParentIdentifier = root.Identifier, ParentFileModel = root, WorkSpaceIdentifier = "test-space" };
                root.ChildsIdentifiers.Add(file.Identifier);
                root.ChildFileModels.Add(file);
            }
            var workspace = new WorkSpaceModel { identifier = "test-space", name = "测试项目", rootFileIdentifier = root.Identifier, rootFileModel = root };
            // Sets the back-reference on every map in the tree, root included. The links are set
            // by hand here rather than through WorkSpaceRepository.SetRoot.
            root.GetAllMapModel().ForEach(m => m.WorkSpaceModel = workspace);
            return workspace;
        }
    }
}
