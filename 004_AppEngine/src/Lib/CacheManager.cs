using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AppEngine.Settings;

namespace AppEngine.Lib {
    /// <summary>
    /// Manejador de caché de objetos en memoria
    /// </summary>
    public class CacheManager {

        /// <summary>
        /// Delegado para creación de instancias
        /// </summary>
        /// <param name="id">Identificador del objeto a recuperar</param>
        /// <returns>Objeto del identificador solicitado</returns>
        public delegate object GetInstance(int id);

        /// <summary>
        /// Lista de especializaciones de manejadores de caches
        /// </summary>
        private static ConcurrentDictionary<int, object> cache_list;

        /// <summary>
        /// Lista de delegados para creación de instancias
        /// </summary>
        private static ConcurrentDictionary<int, GetInstance> instancer_list;

        /// <summary>
        /// Constructor
        /// </summary>
        static CacheManager() {
            cache_list = new ConcurrentDictionary<int, object>();
            instancer_list = new ConcurrentDictionary<int, GetInstance>();
            }

        /// <summary>
        /// Regitrar un nuevo método constructor para la creaacaión de instancias
        /// </summary>
        /// <param name="Object">Tipo de objeto</param>
        /// <param name="getInstance">Delgado para la instanciación con identificador</param>
        public static void RegisterType(Type Object, GetInstance getInstance) {
            // Types are keyed only by their hash code, and the same key is used in Get, Add, Clear
            // and ClearCache.
            instancer_list[Object.GetHashCode()] = getInstance;
            }

        /// <summary>
        /// Crea un manejador de caché
        /// </summary>
        /// <typeparam name="T">Tipo del objeto contenido en el caché</typeparam>
        /// <param name="hash_code">Hash del objeto para buscar el constructor</param>
        private static void CreateCache<T>(int hash_code) {
            // A type must be registered before its first cache operation, or this throws; that
            // includes Add, Clear and ClearCache, not only Get.
            if (!instancer_list.TryGetValue(hash_code, out var constructor)) {
                throw new Exception("Instancer class required");
                }

            // One cache a type: a caller that raced here finds the one already stored.
            lock (cache_list) {
                if (cache_list.ContainsKey(hash_code)) return;
                Cache<T> c = new Cache<T>(constructor);
                cache_list[hash_code] = c;
                }
            }

        /// <summary>
        /// Obtiene un elemento del cache. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static T Get<T>(int ID) {
            int tcode = typeof(T).GetHashCode();
            // GetOrAdd may run the factory more than once under contention; CreateCache stores
            // only the first Cache, and every run returns that one.
            var ca = (Cache<T>) cache_list.GetOrAdd(tcode, key => {
                CreateCache<T>(key);
                return cache_list[key];
                });

            return ca.Get(ID);
            }

        /// <summary>
        /// Agrega un elemento al cache
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value_object"></param>
        /// <param name="id"></param>
        public static void Add<T>(T value_object, int id) {
            int tcode = typeof(T).GetHashCode();
            var ca = (Cache<T>) cache_list.GetOrAdd(tcode, key => {
                CreateCache<T>(key);
                return cache_list[key];
                });

            ca.Add(value_object, id);
            }

        /// <summary>
        /// Limpia un elemento del cache
        /// </summary>
        /// <typeparam name="T">Tipo del objeto a limpiar</typeparam>
        /// <param name="ID">ID del registro</param>
        public static void Clear<T>(int ID) {
            int tcode = typeof(T).GetHashCode();
            var ca = (Cache<T>) cache_list.GetOrAdd(tcode, key => {
                CreateCache<T>(key);
                return cache_list[key];
                });

            ca.Clear(ID);
            }

        /// <summary>
        /// Limpiar el manejador y libera todos objetos contenidos.
        /// </summary>
        /// <typeparam name="T">Tipo del Objeto a eliminar</typeparam>
        public static void ClearCache<T>() {
            int tcode = typeof(T).GetHashCode();
            var ca = (Cache<T>) cache_list.GetOrAdd(tcode, key => {
                CreateCache<T>(key);
                return cache_list[key];
                });

            ca.ClearAll();
            }

        /// <summary>
        /// Clase que maneja los objetos de un mismo tipo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private class Cache<T> {
            /// <summary>
            /// Diccionario con los elementos en cache
            /// </summary>
            private ConcurrentDictionary<int, T> dictionary;

            /// <summary>
            /// Fecha de la última lectura del registro
            /// </summary>
            private ConcurrentDictionary<int, DateTime> last_use;

            /// <summary>
            /// Manejador de instancias
            /// </summary>
            private GetInstance create_instance;

            /// <summary>
            /// Bandera de ejecución del proceso de liberación de objetos no usados
            /// </summary>
            private bool run;

            private bool is_debug;
            private string cache_name;

            /// <summary>
            /// Periodo en milisegundo a esperar entre iteraciones del cleaner
            /// </summary>
            private int cleaner_sleep_seconds_check;

            /// <summary>
            /// Tiempo en minutos de inactivividad para eliminar un objeto del caché
            /// </summary>
            private int cleaner_unused_time_minutes;

            /// <summary>
            /// COnstructor de la clase
            /// </summary>
            public Cache(GetInstance instancer) {
                dictionary = new ConcurrentDictionary<int, T>();
                last_use = new ConcurrentDictionary<int, DateTime>();
                // create_instance stays null only until SetInstancer below; the cleaner thread
                // starts after it is set.
                create_instance = null;
                run = true;
                cache_name = typeof(T).Name;
                is_debug = ConfigurationManager.GetBool("TraceCacheManager", false);
                // Stored in milliseconds for Thread.Sleep: the default 120 seconds becomes 120000.
                cleaner_sleep_seconds_check = ConfigurationManager.GetInt("CacheManager_CleanerCheckSeconds", 2 * 60) * 1000;
                // Stored negated so AddMinutes moves back in time: the default 120 becomes -120
                // and the cutoff is two hours ago.
                cleaner_unused_time_minutes = ConfigurationManager.GetInt("CacheManager_CleanerUnsedMinutes", 120) * -1;

                SetInstancer(instancer);

                // Background so the thread does not keep the process alive; it holds a reference
                // to this instance, so the finalizer cannot run while the loop is active.
                Thread tr = new Thread(run_cleaner) {IsBackground = true, Name = "CacheCleaner_" + cache_name};
                tr.Start();
                
                if (is_debug)
                    Log.GetLog("CacheManager", "Caché creado", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();

                }

            ~Cache() {
                dictionary.Clear();
                last_use.Clear();
                run = false;
                }

            /// <summary>
            /// Elemento con el objeto en caché
            /// </summary>
            /// <param name="id">Identificador de la instancia</param>
            /// <returns></returns>
            public T Get(int id) {
                // On a miss the delegate builds the object; if it throws, nothing is stored, the
                // error is logged as critical and rethrown to the caller.
                T obj = dictionary.GetOrAdd(id, key => {
                    T o;
                    try {
                        o = (T) create_instance(key);
                        }
                    catch (Exception ex) {
                        Log.GetLog("CacheManager", $"Error al obtener objeto. CACHE <{cache_name}> ID:[{key}]", Log.RegisterEventType.Critical).AddException(ex).WriteLog();
                        throw;
                        }

                    if (is_debug) {
                        Log.GetLog("CacheManager", "Agregando registro al caché", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("ID", id).AddInfo("CachedObjects", dictionary.Count).WriteLog();
                        Debug.WriteLine($"[CacheManager] Agregando registro al caché [{cache_name}]. Count {dictionary.Count}");
                        
                        }

                    return o;
                    });
                // Every read refreshes the timestamp, hits included, so only entries left unread
                // for the whole window are removed.
                last_use[id] = DateTime.UtcNow;
                return obj;
                }

            public void Add(T value, int id) {
                // Overwrites any existing entry with the same id and counts as a use.
                dictionary[id] = value;
                last_use[id] = DateTime.UtcNow;
                }

            public void Clear(int id) {
                dictionary.TryRemove(id, out _);
                last_use.TryRemove(id, out _);
                if (is_debug)
                    Log.GetLog("CacheManager", "Liberando item del caché", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("ID", id).AddInfo("CachedObjects", dictionary.Count).WriteLog();

                }

            private void Internal_Clear(int id) {
                dictionary.TryRemove(id, out _);
                last_use.TryRemove(id, out _);
                }

            public void SetInstancer(GetInstance instancer) {
                create_instance = instancer;
                }

            public void ClearAll() {
                if (is_debug)
                    Log.GetLog("CacheManager", "Caché limpiado", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();

                dictionary.Clear();
                last_use.Clear();
                }

            /// <summary>
            /// Each pass sleeps first, so the first check happens one full period after creation.
            /// </summary>
            private void run_cleaner() {
                DateTime oldest;
                List<int> toClear = new List<int>();
                if (is_debug) {
                    Log.GetLog("CacheManager", "Iniciando cleaner de caché", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();
                    Debug.WriteLine($"[CacheManager] Iniciando cleaner de caché. Config [CacheManager_CleanerUnsedMinutes:{cleaner_unused_time_minutes * -1}]");
                    }

                while (run) {
                    Thread.Sleep(cleaner_sleep_seconds_check);

                    // An entry is due when its last use is before this cutoff, e.g. a check at
                    // 14:00 with 120 minutes removes entries last used before 12:00.
                    oldest = DateTime.UtcNow.AddMinutes(cleaner_unused_time_minutes);
                    toClear.Clear();
                    if (is_debug) {
                        Log.GetLog("CacheManager", "Ejecutando chequeo de cleaner", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();
                        Debug.WriteLine($"[CacheManager] Ejecutando chequeo de cleaner. {cache_name} Count {dictionary.Count}");
                        }

                    // Keys is a snapshot, so ids added during the pass are checked on the next
                    // one.
                    foreach (int id in last_use.Keys) {
                        // An id cleared by another thread after the snapshot is skipped.
                        if (!last_use.TryGetValue(id, out DateTime used)) continue;
                        if (used < oldest)
                            toClear.Add(id);
                        else {
                            if (is_debug) {
                                Log.GetLog("CacheManager", $"Último uso {cache_name}[{id}] {used:yyyyMMdd HH:mm:ss} > {oldest:yyyyMMdd HH:mm:ss}", Log.RegisterEventType.Information).WriteLog();
                                Debug.WriteLine($"[CacheManager] Último uso {cache_name}[{id}] {used:yyyyMMdd HH:mm:ss} > {oldest:yyyyMMdd HH:mm:ss}");
                                }
                            }
                        }

                    if (is_debug)
                        Log.GetLog("CacheManager", "Chequeo de cleaner finalizado ", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).AddInfo("ToClear", toClear.Count).WriteLog();

                    if (toClear.Count > 0) {
                        Debug.WriteLine($"[CacheManager] Limpiando {cache_name} {toClear.Count} elementos no usados recientemente");
                        foreach (var id in toClear) {
                            // An entry read again between the check and this call is still removed
                            // and is rebuilt on its next Get.
                            Internal_Clear(id);
                            }

                        Log.GetLog("CacheManager", "Memoria liberada", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).AddInfo("Cleaned", toClear.Count).WriteLog();
                        }
                    else {
                        if (is_debug)
                            Log.GetLog("CacheManager", "No hay registros para liberar", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();

                        Debug.WriteLine("[CacheManager] No hay registros para liberar " + cache_name);
                        }
                    }

                if (is_debug)
                    Log.GetLog("CacheManager", "Finalizando cleaner de caché", Log.RegisterEventType.Information).AddInfo("Type", cache_name).AddInfo("CachedObjects", dictionary.Count).WriteLog();

                Debug.WriteLine("[CacheManager] Finalizando cleaner de caché " + cache_name);
                }
            }

        }
    }
