/*
 * Maps a token row that points to a tokenizer user by _ID_TokenizerUser and keeps token, hash,
 * expiry flag, creation, last use and use count; TableEntity reads NULL dates as DateTime.MinValue
 * and a NULL count as zero.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableTokenizerToken : TableEntity<TableTokenizerToken>
    {
        public enum Fields { _ID, _ID_TokenizerUser, _Token, _Hash, _IsExpired, _DCreated, _LastUse, _UseCount }

        public int _ID;
        public int _ID_TokenizerUser;
        public string _Token;
        public string _Hash;
        public bool _IsExpired;
        public DateTime _DCreated;
        public DateTime _LastUse;
        public int _UseCount;

        public TableTokenizerToken()
        {
        }
        public TableTokenizerToken(int ID) : base(ID)
        {
        }
        public TableTokenizerToken(TableTokenizerToken e) : base(e)
        {
        }
    }
}
