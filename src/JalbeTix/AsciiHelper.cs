/*
 * Returns the char's UTF-16 code, e.g. 'A' gives 65.
 */
namespace Bridedex.obroMex.JalbeTix
{
    public static class AsciiHelper
    {
        public static int ConvertToAscii(char c)
        {
            return c;
        }
    }
}
