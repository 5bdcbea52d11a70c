/*
 * Provides guest versions of the project, map, node and recycle repositories. Each one passes
 * guest as true, so the base class opens the guest database for the given DatabaseType, and all
 * other behaviour stays that of the account repositories.
 */
using DAL;

namespace Business.BusinessModel.Repository
{
    /// <summary>
    /// 游客库中的项目（登录后合并到账号时读取）
    /// </summary>
    public class GuestWorkSpaceRepository : WorkSpaceRepository
    {
        public GuestWorkSpaceRepository(DatabaseType databaseType) : base(databaseType, true)
        {
        }
    }

    public class GuestMapRepository : MapRepository
    {
        public GuestMapRepository(DatabaseType databaseType) : base(databaseType, true)
        {
        }
    }

    public class GuestNodeRepository : NodeRepository
    {
        public GuestNodeRepository(DatabaseType databaseType) : base(databaseType, true)
        {
        }
    }

    public class GuestRecycleRepository : RecycleRepository
    {
        public GuestRecycleRepository(DatabaseType databaseType) : base(databaseType, true)
        {
        }
    }
}
