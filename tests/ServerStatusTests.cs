/*
 * One test starts a game server reporting its name, map, 37 of 120 players and a password flag,
 * and expects QueryAsync to read each value back. The other test queries with nothing answering
 * and expects offline status with unknown counters.
 */
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace JalnoVan.Tests
{
    // ServerStatus asks play.example, which .ci/run points at 127.0.0.1.
    public class ServerStatusTests
    {
        [Fact]
        public async Task QueryReadsTheServerAfterItsChallenge()
        {
            // The server is disposed at the end of this block, so the second test finds nothing
            // answering.
            using (new GameServer("Synodex Altis Life", "Altis", 37, 120, true))
            {
                ServerStatus status = await ServerStatus.QueryAsync();
                Assert.True(status.IsOnline);
                Assert.Equal(37, status.Players);
                Assert.Equal(120, status.MaxPlayers);
                Assert.Equal("Synodex Altis Life", status.Name);
                Assert.Equal("Altis", status.Map);
                Assert.True(status.PasswordRequired);
            }
        }

        [Fact]
        public async Task NoAnswerMeansOfflineWithUnknownCounters()
        {
            ServerStatus status = await ServerStatus.QueryAsync();
            Assert.False(status.IsOnline);
            // Minus one marks a count that is unknown, distinct from zero players.
            Assert.Equal(-1, status.Players);
            Assert.Equal(-1, status.MaxPlayers);
            Assert.False(status.PasswordRequired);
        }
    }
}
