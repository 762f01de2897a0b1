/*
 * Checks that a new Session writes every config section, and that a value edited in the file comes
 * back after Session.Load.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void WritesEverySectionAndReadsAChangedValueBack()
        {
            var session = new Session();
            string text = File.ReadAllText(session.ConfigFile);
            foreach (string section in new[] { "Party", "HudEditor", "ItemLevelStars", "EnemyLevelDisplay", "HoverText", "CharacterLevel", "CharacterSelectStats", "CombinedStatsTooltip", "DurabilityColor" })
                Assert.Contains("[" + section + "]", text);

            File.WriteAllLines(session.ConfigFile, File.ReadAllLines(session.ConfigFile).Select(l => l.StartsWith("LookRange =") ? "LookRange = 6" : l));
            session.Load();
            // With LookRange cut to 6 the teammate is out of reach, so J finds nobody.
            session.Frame(UnityEngine.KeyCode.J);
            Assert.Equal("Look at a teammate and press J to add them", session.World.Messages.m_shown.Last());
        }
    }
}
