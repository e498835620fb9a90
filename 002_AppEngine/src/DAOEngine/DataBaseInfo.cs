/*
 * Exposes the dbengine DataBaseInfo under this namespace through an empty subclass.
 */
namespace AppEngine.DAOEngine
{
    using AppEngine;
    using AppEngine.Data.Dao.dbengine;

    public class DataBaseInfo : AppEngine.Data.Dao.dbengine.DataBaseInfo
    {
        public DataBaseInfo()
        {
        }
    }
}
