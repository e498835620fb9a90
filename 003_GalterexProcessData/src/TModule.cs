using static AppEngine.Data.QueryBuilder;
using Galterex.Process.Data.Dao;

namespace Galterex.Process.Data
{
    public class TModule : TableModule
    {
        public TModule()
        {

        }
        public TModule(int _ID) : base(_ID)
        {

        }
        public TModule(TableModule e) : base(e)
        {

        }

        /// <summary>
        /// Obtiene la lista de módulos que puede utilizar el usuario.
        /// </summary>
        public static TModule[] ListModules(TAppUser user)
        {
            // A disabled user gets an empty array, whatever module rows are assigned to them.
            if (!user._IsEnabled) return new TModule[0];
            // Returns modules whose ID appears among the user's TUserModule rows; unlike the
            // overload without a user, availability is not checked.
            return _GetArray<TModule>(TableInformation.Query().IN(Fields._ID, TUserModule.TableInformation.Query().Result(TUserModule.Fields._ID_Module).AND(TUserModule.Fields._ID_User, Operators.Equal, user._ID)));
        }
        /// <summary>
        /// Obtiene la lista de módulos que están disponibles
        /// </summary>
        public static TModule[] ListModules()
        {
            // Only modules flagged as available; ListAll skips this filter.
            return _GetArray<TModule>(TableInformation.Query().AND(Fields._Available, Operators.Equal, true));
        }
        /// <summary>
        /// Obtiene la lista de todos los módulos sin filtrar
        /// </summary>
        public static TModule[] ListAll()
        {
            return _GetArray<TModule>(TableInformation.Query());
        }
    }
}
