/*
 * Checks that GameOptions come back unchanged after Save and Load, and that Decode skips records
 * it can't read.
 */
using Xunit;

namespace JalnoVan.Tests
{
    public class GameOptionsTests
    {
        [Fact]
        public void SaveThenLoadGivesTheValuesBack()
        {
            var saved = new GameOptions { MenuOnly = true, Windowed = true, CPU = 4, RAM = 8192, Allocator = "tbb4malloc_bi_x64" };
            saved.Save();
            Assert.Equal(saved.Encode(), GameOptions.Load().Encode());
            // Saving the defaults overwrites what was stored, so MenuOnly reads false again.
            new GameOptions().Save();
            Assert.False(GameOptions.Load().MenuOnly);
        }

        [Fact]
        public void DecodeSkipsMalformedRecords()
        {
            GameOptions options = GameOptions.Decode(new[] {
                "CPU=abc", "=True", "Windowed", "", "NoSplash=yes", "RAM=4096", "Allocator=" + new string('x', 260), "SkipIntro=True", "SkipIntro=False" });
            Assert.Equal(-1, options.CPU);
            Assert.False(options.Windowed);
            Assert.False(options.NoSplash);
            Assert.Equal(4096, options.RAM);
            Assert.Equal("", options.Allocator);
            Assert.False(options.SkipIntro);
        }
    }
}
