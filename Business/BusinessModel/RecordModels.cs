/*
 * Defines small record and helper types: recycle-bin records, tables embedded in node text,
 * equality comparers based on identifiers for maps, projects and upload tasks, and an upload task
 * that pairs a map and a project with a result callback. The comparers let these objects be
 * matched by identifier instead of by reference in hash sets, dictionaries or Distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Business.Enum;

namespace Business.BusinessModel
{
    /// <summary>
    /// 回收站记录：被删除的项目或文件
    /// </summary>
    public class RecycleRecord
    {
        public string identifier { get; set; }
        public RecycleRecordType type { get; set; }

        public RecycleRecord()
        {
        }

        public RecycleRecord(MapModel mapModel)
        {
            // A record built from a map is always of type File and keyed by the map's Identifier.
            identifier = mapModel.Identifier;
            type = RecycleRecordType.File;
        }

        /// <summary>
        /// 两个记录列表是否相同（顺序、编号与类型一致）
        /// </summary>
        public static bool CompairRecordList(List<RecycleRecord> list1, List<RecycleRecord> list2)
        {
            if (list1 == null || list2 == null)
            {
                // Two null lists count as equal; exactly one null list counts as different.
                return list1 == list2;
            }
            // Each record becomes its identifier joined with its type name, and the sequences are
            // compared element by element. Order therefore matters: [a File, b File] and [b File,
            // a File] are different.
            return list1.Select(r => r.identifier + r.type).SequenceEqual(list2.Select(r => r.identifier + r.type));
        }
    }

    /// <summary>
    /// 节点文本中的表格：在文本中的位置及各单元格文字
    /// </summary>
    public class TableInfo
    {
        public int loc { get; set; }
        /// <summary>
        /// 按行保存的单元格文字
        /// </summary>
        public List<List<string>> Cells { get; set; } = new List<List<string>>();

        /// <summary>
        /// 新建表格：3 行 3 列的空表
        /// </summary>
        public static TableInfo DefaultTableInfo()
        {
            var table = new TableInfo();
            for (int i = 0; i < 3; i++)
            {
                table.Cells.Add(new List<string> { "", "", "" });
            }
            return table;
        }

        /// <summary>
        /// 第一个含有关键字的单元格文字，没有时返回 null
        /// </summary>
        public string ContainKeyword(string keyword)
        {
            // Cells are scanned row by row, left to right. Null cells are skipped, and the keyword
            // is trimmed, so spaces around it do not matter.
            return Cells.SelectMany(row => row).FirstOrDefault(cell => cell != null && cell.Contains(keyword.Trim()));
        }
    }

    /// <summary>
    /// 按 Identifier 比较文件
    /// </summary>
    public class MapComparer : IEqualityComparer<MapModel>
    {
        public bool Equals(MapModel x, MapModel y) => x?.Identifier == y?.Identifier;

        /// <summary>
        /// Uses only Identifier, which matches Equals; a null Identifier hashes to 0.
        /// </summary>
        public int GetHashCode(MapModel obj) => obj.Identifier?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// 按 identifier 比较项目
    /// </summary>
    public class WorkspaceComparer : IEqualityComparer<WorkSpaceModel>
    {
        public bool Equals(WorkSpaceModel x, WorkSpaceModel y) => x?.identifier == y?.identifier;

        public int GetHashCode(WorkSpaceModel obj) => obj.identifier?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// 文件上传任务
    /// </summary>
    public class FileUploadTask
    {
        public MapModel MapModel { get; set; }
        public WorkSpaceModel WorkSpaceModel { get; set; }
        public Action<FileUploadResult> FileUploadResultCallback { get; set; }
    }

    /// <summary>
    /// 文件上传任务的结果
    /// </summary>
    public class FileUploadResult
    {
    }

    /// <summary>
    /// 同一项目的同一文件视为相同的上传任务
    /// </summary>
    public class FileUploadTaskCompare : IEqualityComparer<FileUploadTask>
    {
        public bool Equals(FileUploadTask x, FileUploadTask y) => x.MapModel?.Identifier == y.MapModel?.Identifier && x.WorkSpaceModel?.identifier == y.WorkSpaceModel?.identifier;

        /// <summary>
        /// Hashes on the map identifier alone, which stays consistent with Equals because equal
        /// tasks share a map identifier. The same map in two projects hashes alike but compares
        /// unequal.
        /// </summary>
        public int GetHashCode(FileUploadTask obj) => obj.MapModel?.Identifier?.GetHashCode() ?? 0;
    }
}
