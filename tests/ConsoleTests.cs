/*
 * Checks that the Console class reached from this namespace, not System.Console (used here only to
 * capture output and put it back), writes a lone string as given, braces and control character
 * included, and formats only when arguments follow; each line it writes is preceded by text ending
 * in "] ".
 */
using System.IO;
using Xunit;

namespace FENVOZO.XRaySource.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void PlainTextWithBracesIsPrintedAsItIs()
        {
            TextWriter original = System.Console.Out;
            StringWriter writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                Console.WriteLine("FLK{12}\u0003");
                Console.WriteLine("{0} and {1}", "kV", "mA");
            }
            finally
            {
                System.Console.SetOut(original);
            }
            Assert.Contains("] FLK{12}\u0003", writer.ToString());
            Assert.Contains("] kV and mA", writer.ToString());
        }
    }
}
