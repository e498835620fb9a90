using  System;
using  System.Globalization;

using  AppEngine.Lib;
using  AppEngine.Settings;


namespace AppEngine.Date {
    /// <summary>
    /// Utilidades de fechas
    /// </summary>
    public static class Tools {
        /// <summary>
        /// Diferencia en horas de la hora actual, según la configuración.
        /// </summary>
        private static int diferenceHours;

        /// <summary>
        /// diferenceHours is read once when the class is first touched; a later settings change
        /// needs an application restart, and no member shown here reads the field.
        /// </summary>
        static Tools() {
            diferenceHours = ConfigurationManager.GetInt("DiferenceHours", 0);
            }

        public static DateTime GetNow {
            get {
                return DateTime.UtcNow;
                }
            }

        /// <summary>
        /// Index 0 is left null so that result[1] is January; callers index by month number 1 to
        /// 12.
        /// </summary>
        public static string[] MonthNames(bool shortNames, CultureInfo culture) {
            string[] result = new string[13];
            // Any year works since only the month part is formatted; each step adds exactly one
            // month from the first day.
            DateTime d1 = new DateTime(2015, 1, 1);
            string format = shortNames ? "MMM" : "MMMM";

            for (int i = 1; i <= 12; i++) {
                result[i] = Text.StrictProperCase(d1.ToString(format, culture));
                d1 = d1.AddMonths(1);
                }

            return result;

            }


        public static string[] MonthNames(bool shortNames) {
            return MonthNames(shortNames, new CultureInfo("ES-co"));
            }

        public static string[] DayNames(bool shortNames, CultureInfo culture) {
            string[] result = new string[7];
            // The loop starts on this Sunday so result[0] is Sunday, matching DayOfWeek numbering
            // (Sunday = 0).
            DateTime d1 = new DateTime(2014, 7, 6); // Sunday
            string format = shortNames ? "ddd" : "dddd";

            for (int i = 0; i < 7; i++) {
                result[i] = Text.StrictProperCase(d1.ToString(format, culture));
                d1 = d1.AddDays(1);
                }

            return result;
            }

        public static string[] DayNames(bool shortNames) {
            return DayNames(shortNames, new CultureInfo("ES-co"));
            }

        /// <summary>
        /// Counts whole years against UTC today; a birthday still ahead this year takes one off,
        /// e.g. born 2000-05-10 gives 23 on 2024-05-09 and 24 on 2024-05-10.
        /// </summary>
        public static int GetAge(DateTime birthday) {
            DateTime now = DateTime.UtcNow;
            int years = now.Year - birthday.Year;

            if (now.Month < birthday.Month)
                --years;
            else if (now.Month == birthday.Month) {
                if (now.Day < birthday.Day)
                    --years;
                }

            return years;
            }

        /// <summary>
        /// Obtiene la fecha formateada para mostrar en un Timeline        
        /// </summary>
        /// <param name="totalMinutes">Cuenta de los minutos. Ejemplo (08:00) === (H *60) + M === 480 </param>
        /// <param name="Use12H">Definición si se usa el formato de 12 horas ó 24 horas. Para el 12 horas se le agrega el sufijo pm/am. Por defecto se usa 24 horas y no agrega sufijos</param>
        /// <returns>(HH:MM | HH:MMam) Retorna la hora formateada a partir de los minutos. Ejemplo (08:00)</returns>
        public static string GetHourFormmatted(int totalMinutes, bool Use12H = false) {
            // Integer division, e.g. 485 minutes gives Hour 8 and Minute 5, "08:05".
            int Hour = totalMinutes / 60;
            int Minute = totalMinutes - (Hour * 60);
            if (Use12H) {
                string Periody = "am";
                // Midnight hour reads as 12, e.g. 30 minutes gives "12:30am".
                if (Hour < 1) {
                    Hour = 12;
                    }
                // Hours from 12 on switch to pm, so 720 (noon) gives "12:00pm" and 780 gives
                // "01:00pm".
                if (totalMinutes >= 720) {
                    Periody = "pm";
                    if (Hour > 12) Hour -= 12;
                    }
                return Hour.ToString("00") + ":" + Minute.ToString("00") + Periody;
                }
            else {
                return Hour.ToString("00") + ":" + Minute.ToString("00");
                }
            }
        }
    }
