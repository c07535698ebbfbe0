/*
 * Process-wide static values shared between startup and the rest of the program.
 */
using System;

namespace SuperSpia
{
    class Statiche
    {
        public static String configFileName = "";
        public static int uniqueSoftwareId = 76;
        public static Boolean licenziato = false;
    }
}
