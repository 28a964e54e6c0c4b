/*
 * Checks that Program.Run rejects an unknown class, an unknown command and events without its NSR
 * with a nonzero exit and leaves the output writer empty.
 */
using System.IO;
using Xunit;

public class ProgramTests {

    [Fact]
    public void UnknownClassCommandOrMissingArgumentExitsWithUsage() {
        string config = Run.Terminal("127.0.4.1");
        StringWriter output = new StringWriter();

        Assert.NotEqual(0, Watchdog.Program.Run(new[] { "ZK", config, "info" }, output));
        Assert.NotEqual(0, Watchdog.Program.Run(new[] { "TopdataREP", config, "reboot" }, output));
        Assert.NotEqual(0, Watchdog.Program.Run(new[] { "TopdataREP", config, "events" }, output));
        Assert.Equal("", output.ToString());
    }
}
