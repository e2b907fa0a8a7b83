/*
 * Checks start-up as a whole: the load line, the one registered Fusion module, the main menu's
 * submenus in order, the audio folder, the status toast, and that a changed setting survives a
 * reload.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.SDK.Modules;
using StandIn;
using Xunit;

namespace MonsterShapeshift.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void Job01_LoaderStartsModWithMenuModuleAudioFolderAndSavedPreferences()
        {
            Assert.Equal("loaded: MonsterShapeshift 2.6.0 by Ralrovel", Host.Lines.First());
            Assert.IsType<ShapeshiftFusionModule>(Assert.Single(ModuleManager.Modules));
            var main = Host.Find("Monster Shapeshift").SubPage;
            Assert.Equal(new[] { "Pick Lobby Player", "Test Bot (Local Solo)", "Custom Audio (.wav)", "Gaslight, Skull & Unmodded FX", "VR Controller Controls", "Monster Skin Setup", "Config Settings" },
                main.Elements.Where(e => e.SubPage != null).Select(e => e.Name));
            // At load, every submenu except the player list must already have entries.
            Assert.All(main.Elements.Where(e => e.SubPage != null && e.Name != "Pick Lobby Player"), e => Assert.NotEmpty(e.SubPage.Elements));
            Assert.True(Directory.Exists(AudioDir));

            Run("press Monster Shapeshift > Check Current Status");
            Assert.Equal("toast: Status | Sync: ON | Bot: None", Host.Lines.Last());

            Run("set Monster Shapeshift > Config Settings > Auto-Loop Delay (sec) 30");
            Assert.Contains("LoopDelay = 30", Prefs);
            // Starting again reloads the mod from the same folder, so this value can only come
            // from the saved file.
            Start();
            Assert.Equal(30f, Host.Find("Monster Shapeshift > Config Settings > Auto-Loop Delay (sec)").Value);
        }
    }
}
