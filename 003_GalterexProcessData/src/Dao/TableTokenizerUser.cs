/*
 * Maps a tokenizer user row with key name, key value, enabled flag and creation time; the copy
 * constructor keeps the source's stored state, so Save on a copy updates instead of inserting.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableTokenizerUser : TableEntity<TableTokenizerUser>
    {
        public enum Fields { _ID, _KeyName, _KeyValue, _IsEnabled, _DCreated }

        public int _ID;
        public string _KeyName;
        public string _KeyValue;
        public bool _IsEnabled;
        public DateTime _DCreated;

        public TableTokenizerUser()
        {
        }
        public TableTokenizerUser(int ID) : base(ID)
        {
        }
        public TableTokenizerUser(TableTokenizerUser e) : base(e)
        {
        }
    }
}
