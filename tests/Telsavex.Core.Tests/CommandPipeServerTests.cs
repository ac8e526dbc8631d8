/*
 * Starts a CommandPipeServer with its text-file listener, writes command lines into
 * Key/Command.txt under the app base directory, and checks the CommandModel that each write raises
 * through ReceiveCommand.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Services;
using Xunit;

namespace Telsavex.Core.Tests
{
    public class CommandPipeServerTests
    {
        [Fact]
        public void Commands_Dropped_In_Command_Txt_Reach_ReceiveCommand()
        {
            var received = new BlockingCollection<CommandModel>();
            var server = new CommandPipeServer();
            server.ReceiveCommand += (_, model) => received.Add(model);
            server.Start("TelsavexTestPipe", "TelsavexCli");
            server.TxtCommandReceive();

            var commandPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key", "Command.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(commandPath)!);

            CommandModel Drop(string text)
            {
                File.WriteAllText(commandPath, text);
                // TryTake waits up to five seconds, and when no event arrives model stays null,
                // which is how an ignored line shows up.
                received.TryTake(out var model, 5000);
                return model;
            }

            // Lower-case protocol text maps to the enum and the trailing CRLF is ignored, and a
            // line without a leading id yields a null SubId.
            var connect = Drop("connect l2tp\r\n");
            Assert.Equal(("connect", VPNProtocol.L2TP, (string)null), (connect.Cmd, connect.Protocol, connect.SubId));

            var bySubId = Drop("SUB0001 connect OpenVPN");
            Assert.Equal(("connect", VPNProtocol.OpenVPN, "SUB0001"), (bySubId.Cmd, bySubId.Protocol, bySubId.SubId));

            // A status command carrying a subscription id raises no event within the wait.
            Assert.Null(Drop("SUB0001 status"));

            Assert.Equal("disconnect", Drop("disconnect").Cmd);
        }
    }
}
