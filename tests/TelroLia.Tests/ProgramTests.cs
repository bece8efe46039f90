/*
 * Checks the program's start-up: a PAM1000 channel from config.xml answers a status request over
 * TCP, and a missing or unreadable config.xml makes the program exit with the matching localized
 * message in its output.
 */
using System;
using Xunit;

namespace TelroLia.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartsFromConfigAndAnswersPamStatusOverTcp()
        {
            int port = Pos.FreePort();
            using (ProgramHost host = new ProgramHost("<POSCHANNEL><Protocol>PAM1000</Protocol><CommType>ETHERNET</CommType><Port>" + port + "</Port></POSCHANNEL>", port))
            using (Pos pos = new Pos(port))
            {
                string reply = pos.Send(Pos.Pam("B00"));
                // With no dispensers configured, B00 is expected back with 36 '6' characters,
                // framed with its LRC.
                Assert.Equal(Pos.Pam("B00" + new string('6', 36)), reply);
            }
        }

        [Fact]
        public void MissingConfigFileIsReported()
        {
            // A null configBody and no prepare leave the folder without config.xml.
            using (ProgramHost host = new ProgramHost(null))
            {
                Assert.True(host.WaitForExit(20000));
                Assert.Contains(LocalizationStrings.ConfigFileNotFound, host.Output.ToString());
            }
        }

        [Fact]
        public void BrokenConfigFileIsReported()
        {
            // An unclosed CONFIG element makes config.xml invalid XML.
            using (ProgramHost host = new ProgramHost(null, 0, folder => System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "config.xml"), "<CONFIG><POSCHANNEL>")))
            {
                Assert.True(host.WaitForExit(20000));
                Assert.Contains(LocalizationStrings.InvalidConfigurationFile, host.Output.ToString());
            }
        }
    }
}
