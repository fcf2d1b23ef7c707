/*
 * Keeps shared rounding digit counts and format strings, and sets the calling thread's number
 * culture.
 */
using System.Globalization;
using System.Threading;

namespace AnTakeOffData
{
    public static class WDec
    {
        /// <summary>
        /// Sets all seven digit counts to 2, then rebuilds the UI culture with '.' as decimal
        /// separator and no grouping for both culture slots of the calling thread, so "{0:N2}"
        /// turns 1234.5 into "1234.50".
        /// </summary>
        public static void Create()
        {
            Pu = 2; Lu = 2; La = 2;Al = 2; Pd = 2;Qta = 2; Imp = 2;

            CultureInfo cCulture = new CultureInfo(Thread.CurrentThread.CurrentUICulture.ToString(), false);
            cCulture.NumberFormat.NumberDecimalSeparator = ".";
            cCulture.NumberFormat.NumberGroupSeparator = "";
            cCulture.NumberFormat.NumberDecimalDigits = 6;
            Thread.CurrentThread.CurrentCulture = cCulture;
            Thread.CurrentThread.CurrentUICulture = cCulture;
        }

        public static int Pu { get; set; }
        public static int Lu { get; set; }
        public static int La { get; set; }
        public static int Al { get; set; }
        public static int Pd { get; set; }
        public static int Qta { get; set; }
        public static int Imp { get; set; }
        public static string SQta = "{0:N2}";
        public static string STot = "{0:N2}";

    }
}
