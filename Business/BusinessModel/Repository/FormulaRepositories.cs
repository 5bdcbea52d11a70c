/*
 * Provides repositories for formula groups and formula items, both bound to the formula database;
 * items are stored as FormulaItemEntity rows.
 */
using System.Collections.Generic;
using System.Linq;
using Business.BusinessModel.Model;
using DAL;
using Entity.DbEntities;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 公式分组
    /// </summary>
    public class FormulaGroupRepository : BaseRepository<FormulaGroupModel>
    {
        public FormulaGroupRepository() : base(DatabaseType.Formula)
        {
        }
    }

    /// <summary>
    /// 公式：库中只存标识、分组、key 与序号，公式内容按 key 从内置列表重建
    /// </summary>
    public class FormulaItemRepository : BaseRepository<FormulaItemEntity>
    {
        public FormulaItemRepository() : base(DatabaseType.Formula)
        {
        }

        public List<FormulaItemEntity> GetAllByGroupId(string groupIdentifier)
        {
            // The rows are sorted by itemindex in memory after loading.
            return Load("\"groupIdentifier\" = $0", groupIdentifier).OrderBy(i => i.itemindex).ToList();
        }

        public void DeleteByGroupFile(string groupIdentifier)
        {
            DeleteWhere("\"groupIdentifier\" = $0", groupIdentifier);
        }

        public bool SaveToDatabase(IEnumerable<FormulaItemModel> models)
        {
            // Each model is reduced to the four stored fields before the base save; nothing else
            // in the model is written.
            return SaveToDatabase(models.Select(m => new FormulaItemEntity { identifier = m.Identifier, groupIdentifier = m.GroupIdentifier, key = m.Key, itemindex = m.ItemIndex }));
        }
    }
}
