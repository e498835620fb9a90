using System;
using System.Data.SqlClient;
using System.Net.Sockets;

namespace AppEngine.Data.Tools.SQLServer
{
    /// <summary>
    /// Pruebas de comunicación con el servidor de una cadena de conexión
    /// </summary>
    public class EngineTools
    {
        private readonly SqlConnectionStringBuilder builder;

        public EngineTools(SqlConnectionStringBuilder Builder)
        {
            builder = Builder;
        }

        /// <summary>
        /// Intenta abrir un socket TCP al servidor (host[,puerto], 1433 por defecto) y describe el resultado
        /// </summary>
        public string CheckCommunication()
        {
            string source = builder.DataSource.Replace("tcp:", "");
            string[] parts = source.Split(',');
            string host = parts[0].Split('\\')[0];
            int port = parts.Length > 1 ? int.Parse(parts[1].Trim()) : 1433;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, port).Wait(Math.Max(builder.ConnectTimeout, 1) * 1000))
                        return string.Format("Sin respuesta del servidor {0}:{1} en {2}s", host, port, builder.ConnectTimeout);
                }
                return string.Format("Comunicación correcta con el servidor {0}:{1}", host, port);
            }
            catch (Exception e)
            {
                return string.Format("Sin comunicación con el servidor {0}:{1}. {2}", host, port, (e.InnerException ?? e).Message);
            }
        }
    }
}
