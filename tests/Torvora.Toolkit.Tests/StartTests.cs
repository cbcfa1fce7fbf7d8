using Xunit;

namespace Torvora.Toolkit.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadsAndOpensTheMenuWithTheHotkey()
        {
            using var game = new GameRun().Start();
            Assert.Contains("Torvora's Toolkit 1.0.1 loaded; defaults preserve vanilla.", game.Output);
            Assert.Contains("Hotkey = F7", game.Read("BepInEx/config/dev.torvora.toolkit.cfg"));
            Assert.Contains("TORVORA'S TOOLKIT", game.Send("key F7\nscreen"));
        }
    }
}
