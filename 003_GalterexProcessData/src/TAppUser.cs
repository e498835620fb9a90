/*
 * Extends the user mapping, keeping only the empty and load-by-ID constructors.
 */
using Galterex.Process.Data.Dao;

namespace Galterex.Process.Data
{
    public class TAppUser : TableAppUser
    {
        public TAppUser()
        {
        }
        public TAppUser(int ID) : base(ID)
        {
        }
    }
}
