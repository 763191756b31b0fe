/*
 * Swaps two integers using Interlocked.Exchange.
 */
using System.Threading;

namespace Evviria.WebReader.Common.Utils
{
    public static class GenericUtils
    {
        public static void Swap(ref int a, ref int b)
        {
            // Exchange stores b in a and returns a's old value, which goes into b: a=1, b=2 gives
            // a=2, b=1.
            b = Interlocked.Exchange(ref a, b);
        }
    }
}
