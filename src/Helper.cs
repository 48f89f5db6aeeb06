using System;

namespace AldaLix
{
    public static class Helper
    {
        /// <summary>
        /// Writes one line of DBHelper's log to the console's standard output.
        /// </summary>
        public static void WriteLine(string Line)
        {
            Console.WriteLine(Line);
        }
    }
}
