/*
 * Maps the module table with name, description and availability; the ID constructor throws a
 * not-found exception when no row has that key.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableModule : TableEntity<TableModule>
    {
        public enum Fields { _ID, _Name, _Description, _Available }

        public int _ID;
        public string _Name;
        public string _Description;
        public bool _Available;

        public TableModule()
        {
        }
        public TableModule(int ID) : base(ID)
        {
        }
        public TableModule(TableModule e) : base(e)
        {
        }
    }
}
