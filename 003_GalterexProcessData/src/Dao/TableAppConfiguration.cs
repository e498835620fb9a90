/*
 * Maps the configuration table; TableEntity takes its columns from Fields in order, with _ID first
 * as the key, and the ID constructor throws when no row has that key.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableAppConfiguration : TableEntity<TableAppConfiguration>
    {
        public enum Fields { _ID, _Module, _Name, _Value }

        public int _ID;
        public string _Module;
        public string _Name;
        public string _Value;

        public TableAppConfiguration()
        {
        }
        public TableAppConfiguration(int ID) : base(ID)
        {
        }
        public TableAppConfiguration(TableAppConfiguration e) : base(e)
        {
        }
    }
}
