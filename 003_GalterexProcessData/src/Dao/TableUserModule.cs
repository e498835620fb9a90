/*
 * Maps a link between a user and a module by their integer keys; with _ID at zero, SaveNew inserts
 * only the two links and reads back the new key.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableUserModule : TableEntity<TableUserModule>
    {
        public enum Fields { _ID, _ID_User, _ID_Module }

        public int _ID;
        public int _ID_User;
        public int _ID_Module;

        public TableUserModule()
        {
        }
        public TableUserModule(int ID) : base(ID)
        {
        }
        public TableUserModule(TableUserModule e) : base(e)
        {
        }
    }
}
