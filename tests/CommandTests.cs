// Jobs 19 to 28: each console command does what its name says and prints its usage on a bad argument.
using Rebirth.Core;
using Xunit;

namespace Rebirth.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Each case runs one console line after the same setup and passes if any console line
        /// contains the expected text; the two checks at the end apply only to the commands that
        /// change the wallet's state.
        /// </summary>
        [Theory]
        [InlineData("xpinfo", "XP system: level 2, 40 / 400 XP")]
        [InlineData("debug", "world tier 0, catalogs final")]
        [InlineData("give 40", "Gave 40 Echoes; the wallet holds 40.")]
        [InlineData("givexp 10", "Gave 10 XP; level 2, 50 / 400 XP.")]
        [InlineData("dump", "Rebirth.Attr.Might = 5")]
        [InlineData("scaling", "Right: Iron sword Finesse C, needs 11 (not met), damage x0.70, stamina x1.30")]
        [InlineData("setattr might 12", "Might = 12")]
        [InlineData("equipload", "Total 10.5 of 30: Light")]
        [InlineData("toll", "Newest grave: value")]
        [InlineData("clearmarks", "Mark and newest grave cleared.")]
        public void CommandsPrintOrChangeWhatTheySay(string line, string printed)
        {
            // The setup grants XP and then dies before respawning, so the commands that report XP,
            // marks, graves and tolls have something to show.
            W.Fresh();
            W.Run("givexp 150", "die");
            Example.Host.SpawnPlayer();
            W.Me.transform.position = new UnityEngine.Vector3(50, 0, 0);
            // The console is cleared after setup so that only what the command under test printed
            // can match.
            W.Console.Clear();
            W.Run(line);
            Assert.Contains(W.Console, l => l.Contains(printed));
            if (line == "setattr might 12") Assert.Equal(12, Wallet.State.Attrs[(int)Attr.Might]);
            if (line == "clearmarks") Assert.Equal("", Wallet.State.NewestTomb);
        }

        /// <summary>
        /// Each case gives a malformed or out-of-range argument; "setattr Might 31" is one past the
        /// 5..30 range that its usage line shows.
        /// </summary>
        [Theory]
        [InlineData("give x", "Usage: give <echoes>")]
        [InlineData("givexp", "Usage: givexp <xp>")]
        [InlineData("setattr Might 31", "Usage: setattr <Vitality|Fortitude|Might|Finesse|Arcana> <5..30>")]
        public void ABadArgumentPrintsTheUsage(string line, string printed)
        {
            W.Fresh();
            W.Run(line);
            // Only the last console line is checked, so the usage text must be the final thing the
            // command prints.
            Assert.StartsWith(printed, W.Last(W.Console));
        }
    }
}
