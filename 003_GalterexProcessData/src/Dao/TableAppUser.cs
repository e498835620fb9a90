/*
 * Maps the user table; through TableEntity a NULL is read as false in _IsEnabled and as an empty
 * string in _Name.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableAppUser : TableEntity<TableAppUser>
    {
        public enum Fields { _ID, _Name, _IsEnabled }

        public int _ID;
        public string _Name;
        public bool _IsEnabled;

        public TableAppUser()
        {
        }
        public TableAppUser(int ID) : base(ID)
        {
        }
        public TableAppUser(TableAppUser e) : base(e)
        {
        }
    }
}
