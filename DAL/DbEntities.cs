/*
 * Defines a formula table row: two identifiers, a key and an ordering index.
 */
namespace Entity.DbEntities
{
    /// <summary>
    /// 公式表中的一行：公式内容由 key 从内置列表重建
    /// </summary>
    public class FormulaItemEntity
    {
        public string identifier { get; set; }
        public string groupIdentifier { get; set; }
        public string key { get; set; }
        public int itemindex { get; set; }
    }
}
