using System.Linq;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ConsultaFasecolda
{
   ///<summary>
   ///Service installer
   ///</summary>
   [RunInstaller(true)]
   public class SrvInstaller : Installer
   {
      public SrvInstaller()
      {
         // Crea instaladores de proceso y servicio
         ServiceProcessInstaller spi = new ServiceProcessInstaller();
         ServiceInstaller si = new ServiceInstaller();
         // Asignamos las cuentas de proceso al instalador
         spi.Account = ServiceAccount.LocalSystem;
         // Asignamos la configuración del proceso desde registro al instalador
         si.StartType = ServiceStartMode.Automatic;
         // ServiceName must stay stable; changing it registers a different service, and an
         // existing install must be removed first.
         si.ServiceName = "FasecoldaGuiaValores";
         si.DisplayName = "Fasecolda Guía de Valores";
         si.Description = string.Join("\n",
            new string[] { "Realiza las consultas a Fasecolda para Guia de Valores configuradas en BrareVio Web",
            "Para más información ejecutar el servicio por consola con los modificadores -c o -?",
            "Soporte https://vendor.example" }
         );
         // Añadimos los instaladores de proceso y servicio al Installer
         Installers.Add(spi);
         Installers.Add(si);
      }
   }
}
