/*
 * Checks that ArgsService takes the instance name from -i, gives an empty string for a bare
 * switch, the value after = for a -name=value switch, and null for an absent one.
 */
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class ArgsServiceTests
    {
        [Fact]
        public void ReadsSwitchesAndInstance()
        {
            var args = new ArgsService(["-i=work", "-settings", "-x=1"]);

            Assert.Equal("work", args.InstanceName);
            Assert.Equal(string.Empty, args.GetArgValue("-settings"));
            Assert.Equal("1", args.GetArgValue("-x"));
            Assert.Null(args.GetArgValue("-exit"));
            Assert.Equal("-i=work -settings -x=1", args.GetArgValues());
            Assert.Null(new ArgsService([]).InstanceName);
        }
    }
}
