/*
 * Reads and removes rows of the user-to-module link table for a given module.
 */
using static AppEngine.Data.QueryBuilder;

namespace Galterex.Process.Data
{
    public class TUserModule : Galterex.Process.Data.Dao.TableUserModule
    {
        public TUserModule()
        {

        }
        public static int[] GetUserIDs(int moduleID)
        {
            return TableInformation.Query().Result(Fields._ID_User)
                .AND(Fields._ID_Module,Operators.Equal, moduleID)
                .GetIntArray();
        }
        public static void RemoveUser(int moduleID, int userID)
        {
            // Deletes every row matching both IDs, so duplicate links for the same pair are all
            // removed.
            TableInformation.DeleteRows(TableInformation.Query()
                .AND(Fields._ID_User, Operators.Equal, userID)
                .AND(Fields._ID_Module, Operators.Equal, moduleID));
        }
    }
}
