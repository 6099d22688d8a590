/*
 * The logger that Client's catch blocks call: writes the whole exception (type, message and stack)
 * to standard error.
 */
using System;

namespace Sellerix.Logger
{
    public static class Log
    {
        public static void Error(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
}
