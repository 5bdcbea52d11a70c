/*
 * Holds one cloud project entry, its display name and identifier, both set by the constructor and
 * writable later.
 */
namespace MindNetCommon
{
    /// <summary>
    /// 云端项目列表中的一项（工作空间的名称和标识）
    /// </summary>
    public class ProjectListItem
    {
        public string name { get; set; }
        public string identifier { get; set; }

        public ProjectListItem(string name, string identifier)
        {
            this.name = name;
            this.identifier = identifier;
        }
    }
}
