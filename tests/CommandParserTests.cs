/*
 * Checks that CommandParser, loaded with the server's UDP/TCP commands and parameters and its
 * TCP-only commands, turns text lines into typed command instances. Unknown, empty or badly typed
 * lines make ParseCommand return false with a message instead of throwing.
 */
using norlania.server.commands;
using Xunit;

namespace SurphSLAMService.Tests
{
    public class CommandParserTests
    {
        private static CommandParser ServerParser()
        {
            var p = new CommandParser();
            p.InitUDPTCPCommands();
            p.InitUDPTCPParameters();
            p.InitTCPCommands();
            return p;
        }

        [Fact]
        public void SetLineGivesParameterAndTypedValue()
        {
            CommandInstance cmd;
            string msg;
            // The doubled space between words is still accepted, and the value comes back as an
            // unsigned 7.
            Assert.True(ServerParser().ParseCommand("set  decimation 7", out cmd, out msg), msg);
            Assert.Equal(CommandID.Set, cmd.id);
            Assert.Equal(7u, cmd.Parameter.ArgValue);
        }

        [Fact]
        public void BadLinesFailWithoutThrowing()
        {
            var p = ServerParser();
            CommandInstance cmd;
            string msg;
            Assert.False(p.ParseCommand("fly", out cmd, out msg));
            Assert.Equal("Unknown command", msg);
            Assert.False(p.ParseCommand("", out cmd, out msg));
            // decimation takes whole numbers only, so a decimal value fails.
            Assert.False(p.ParseCommand("set decimation 5.000", out cmd, out msg));
        }

        [Fact]
        public void ParkIsAKnownCommand()
        {
            CommandInstance cmd;
            string msg;
            Assert.True(ServerParser().ParseCommand("park", out cmd, out msg), msg);
        }
    }
}
