/*
 * Walks through Galterex.Process.Data in three steps. A key generated for a name is saved as a key
 * user and read back by name and key. A 32-character token made for that user is saved and
 * checked. A user linked to a module through TableUserModule then lists that module.
 */
using System;
using System.Linq;
using Galterex.Process.Data;
using Galterex.Process.Data.Dao;

// Galterex.Process.Data example: a key user and a token checked against it, and a user's modules.
class Program
{
    static void Main()
    {
        string key = TTokenizerUser.GenerateKey("ejemplo");
        TTokenizerUser keyUser = TTokenizerUser.Create("ejemplo", key);
        keyUser.Save();
        Console.WriteLine("Llave: " + key + " -> usuario " + TTokenizerUser.ReadKey("ejemplo", key)._ID);

        TTokenizerToken token = TTokenizerToken.CreateToken(keyUser, 32);
        token.Save();
        // The two numbers are the idle limit and the total lifetime in minutes, as the token tests
        // show.
        Console.WriteLine("Token: " + token._Token + " válido: " + TTokenizerToken.IsTokenValid(token._Token, 30, 240));

        TAppUser user = new TAppUser { _Name = "Ana", _IsEnabled = true };
        user.Save();
        TModule module = new TModule { _Name = "Guía de valores", _Available = true };
        module.Save();
        new TableUserModule { _ID_User = user._ID, _ID_Module = module._ID }.Save();
        Console.WriteLine("Módulos de " + user._Name + ": " + string.Join(", ", TModule.ListModules(user).Select(m => m._Name)));
    }
}
