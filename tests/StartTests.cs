/*
 * Runs each of the four commands in a fresh Drawing and checks that every one stops at the licence
 * check before prompting for a selection.
 */
using GARVORIA.Commands;
using Xunit;

namespace Garvoria.Tests
{
    public class StartTests
    {
        [Fact]
        public void EveryCommandStopsAtTheLicenceCheck()
        {
            var d = new Drawing();
            var g = new GarvoriaCommands();
            string said = d.Run(g.QuickArray) + d.Run(g.QuickArrayLast) + d.Run(g.QuickArrayMosaic) + d.Run(new RarCommand().RandomArray);
            // Splitting on the message gives one more piece than it has occurrences, so exactly
            // four means one failure message per command.
            Assert.Equal(4, said.Split(new[] { "Licence check failed" }, System.StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("Select", said);
        }
    }
}
