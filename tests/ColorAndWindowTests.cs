/*
 * Drives a simulated world with text commands (press, release, wait, mouse, click, type, slide)
 * and checks the outcome through world.Show(), the saved config file, the sent RPCs and the HUD
 * messages. It covers the radial colour wheel, the settings window, rebinding the ping key, the
 * game-menu button, the hold time that separates a quick ping from the wheel, and the colour
 * similarity rule. Each test starts from WorldFixture.NewWorld. Later steps in a test depend on
 * the ModConfig values and the file at WorldFixture.ConfigPath that earlier steps changed.
 */
using System.IO;
using System.Linq;
using PingMaker.Configuration;
using PingMaker.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PingMaker.Tests
{
    public class ColorAndWindowTests
    {
        /// <summary>
        /// Title of the settings window; whether this text is in world.Show() is how the tests tell
        /// if the window is open.
        /// </summary>
        private const string Window = "НАСТРОЙКИ PINGMAKER";

        /// <summary>
        /// Read from disk on every access, so each assertion sees the file as it was last saved,
        /// not an earlier copy.
        /// </summary>
        private static string Config => File.ReadAllText(WorldFixture.ConfigPath);

        [Fact]
        public void ColourWheelPicksSavesAndBroadcastsColourButRefusesOneAnotherPlayerHolds()
        {
            var world = WorldFixture.NewWorld(out _);
            // Astrid claims 3373FF before the wheel is used, so the Blue pick below is refused and
            // her name appears in the centre message.
            world.Run("peer Astrid 5 0 5", "rpc Astrid PingMaker_SyncHex Astrid 3373FF");
            // Drops the spawn-time broadcasts, so Assert.Empty further down sees only what the
            // refused pick sent, which is nothing.
            ZRoutedRpc.Sent.Clear();
            MessageHud.Messages.Clear();

            // The wheel opens round the crosshair (960, 540) and frees the cursor: right is Blue, down is Purple.
            world.Run("press Mouse2", "wait 0.4");
            // world.Show() reports the cursor lock mode and whether the cursor is visible; the
            // wheel frees it and closing relocks it.
            Assert.Contains("курсор None, виден", world.Show());
            world.Run("mouse 1100 540", "release Mouse2");
            Assert.Contains("курсор Locked, скрыт", world.Show());
            Assert.Contains(MessageHud.Messages, m => m.Type == MessageHud.MessageType.Center && m.Text.Contains("Синий") && m.Text.Contains("Astrid"));
            // The index stays at its starting value 0 in memory and on disk, so a refused pick
            // changes no state.
            Assert.Equal(0, ModConfig.ActiveColorIndex.Value);
            Assert.Contains("ActiveColorIndex = 0", Config);
            Assert.Empty(ZRoutedRpc.Sent);

            // y 400 lies 140 px from the 540 centre, mirroring the first pick's 140 px offset
            // along x, and selects palette index 4.
            world.Run("wait 0.3", "press Mouse2", "wait 0.4", "mouse 960 400", "release Mouse2");
            Assert.Equal(4, ModConfig.ActiveColorIndex.Value);
            Assert.Contains("ActiveColorIndex = 4", Config);
            // An accepted pick saves both the index and that palette entry's hex.
            Assert.Contains("CustomColorHex = A64CF2", Config);
            // Target 0L addresses every peer; the sender name is the local player, Bjorn.
            Assert.Contains(ZRoutedRpc.Sent, r => r.Target == 0L && r.Method == NetworkSync.RPC_SYNC_COLOR && r.Args.SequenceEqual(new object[] { "Bjorn", 4 }));
            Assert.Contains(ZRoutedRpc.Sent, r => r.Target == 0L && r.Method == NetworkSync.RPC_SYNC_HEX && r.Args.SequenceEqual(new object[] { "Bjorn", "A64CF2" }));
            Assert.Contains(MessageHud.Messages, m => m.Type == MessageHud.MessageType.TopLeft && m.Text.Contains("Фиолетовый"));
            // Choosing a colour never sends a ping as a side effect.
            Assert.DoesNotContain(ZRoutedRpc.Sent, r => r.Method == NetworkSync.RPC_PING_NAME);
        }

        [Fact]
        public void SettingsWindowOpensByKeyChangesSettingsAndSavesThemOnClose()
        {
            var world = WorldFixture.NewWorld(out _);
            world.Run("press P", "release P");
            Assert.Contains(Window, world.Show());

            // A palette button applies and saves at once, before the window is closed.
            world.Run("click Красный");
            Assert.Equal(1, ModConfig.ActiveColorIndex.Value);
            Assert.Contains("ActiveColorIndex = 1", Config);

            // Lower-case input is stored upper-cased, and index -1 marks that the custom hex is
            // the active colour.
            world.Run("click ОТКРЫТЬ COLOR PICKER", "type 12ab34", "click ВЫБРАТЬ И СОХРАНИТЬ");
            Assert.Equal(-1, ModConfig.ActiveColorIndex.Value);
            Assert.Equal("12AB34", ModConfig.CustomColorHex.Value);

            // The click flips the toggle, so ShowDistance ends up false.
            world.Run("slide Длительность 3D-метки 40", "click Отображать дистанцию");
            Assert.Equal(40f, ModConfig.PingDuration.Value);
            Assert.False(ModConfig.ShowDistance.Value);

            // The short wait gives the window a frame to close after the save.
            world.Run("click СОХРАНИТЬ И ЗАКРЫТЬ", "wait 0.1");
            Assert.DoesNotContain(Window, world.Show());
            Assert.Contains("PingDuration = 40", Config);
            Assert.Contains("ShowDistance = false", Config);
            Assert.Contains("CustomColorHex = 12AB34", Config);

            // Escape closes a reopened window without using the save button.
            world.Run("press P", "release P", "press Escape", "release Escape");
            Assert.DoesNotContain(Window, world.Show());
        }

        [Fact]
        public void RebindingThePingKeySavesTheNewKeyAndEscapeOrAClickCancels()
        {
            var world = WorldFixture.NewWorld(out _);
            // Pressing the left button on the listening prompt cancels the rebind instead of
            // binding Mouse0, so the key stays Mouse2.
            world.Run("press P", "release P", "click Колёсико мыши", "press Mouse0", "click НАЖМИТЕ КНОПКУ", "release Mouse0", "wait 0.1");
            Assert.Equal(KeyCode.Mouse2, ModConfig.PingKey.Value);
            // After a cancel, the button goes back to its framed label showing the current
            // binding.
            Assert.Contains("[ ᚱ  Колёсико мыши (СКМ)  ᚱ ]", world.Show());

            world.Run("click Колёсико мыши", "press F", "release F");
            Assert.Equal(KeyCode.F, ModConfig.PingKey.Value);
            Assert.Contains("KeyPingLocation = F", Config);
            Assert.Contains(MessageHud.Messages, m => m.Text.Contains("Клавиша пинга назначена на: <b>F</b>"));

            // Stores the message count so the last assertion can prove that a cancel posts no
            // confirmation.
            int messages = MessageHud.Messages.Count;
            // Escape cancels listening, so the later G press is never bound and F stays in memory
            // and on disk.
            world.Run("click ᚱ  F  ᚱ", "press Escape", "release Escape", "press G", "release G");
            Assert.Equal(KeyCode.F, ModConfig.PingKey.Value);
            Assert.Contains("KeyPingLocation = F", Config);
            Assert.Equal(messages, MessageHud.Messages.Count);
        }

        [Fact]
        public void GameMenuGetsOneLabelledButtonThatOpensTheWindow()
        {
            var world = WorldFixture.NewWorld(out _);
            // Opening, closing and reopening the menu checks that the button is added only once.
            world.Run("menu", "wait 0.5", "menu", "menu", "wait 0.5");
            // FindObjectsOfTypeAll also returns inactive objects, and includeInactive on the text
            // lookup means a hidden duplicate would still be counted.
            var labels = Resources.FindObjectsOfTypeAll<Button>().Select(b => b.GetComponentInChildren<TMP_Text>(true)?.text);
            Assert.Single(labels, l => l == "ᚱ PingMaker");

            world.Run("click ᚱ PingMaker");
            Assert.Contains(Window, world.Show());
        }

        [Fact]
        public void ReleaseJustBeforeHoldTimePingsAndHoldJustPastItOpensWheelWithoutPing()
        {
            var world = WorldFixture.NewWorld(out _);
            world.Run("aim 0 0 10");
            // HoldTimeForMenu is 0.3 s: 17 frames fall just short of it, 19 just past it.
            world.Run("press Mouse2", "wait 0.28", "release Mouse2");
            // A release before the hold time is a quick ping and sends exactly one ping RPC.
            Assert.Single(ZRoutedRpc.Sent, r => r.Method == NetworkSync.RPC_PING_NAME);
            Assert.DoesNotContain("ColorMenuContainer", world.Show());

            // The 0.3 s gap keeps the two presses apart; holding 0.32 s opens the wheel before the
            // key is released.
            world.Run("wait 0.3", "press Mouse2", "wait 0.32");
            Assert.Contains("ColorMenuContainer", world.Show());
            world.Run("release Mouse2", "wait 0.3");
            // The count is still one: releasing after the wheel has opened closes it and sends no
            // ping.
            Assert.Single(ZRoutedRpc.Sent, r => r.Method == NetworkSync.RPC_PING_NAME);
            Assert.DoesNotContain("ColorMenuContainer", world.Show());
        }

        [Fact]
        public void ColoursAreTooSimilarJustInsideTheThresholdIgnoringAlphaAndNoTwoPaletteColoursAre()
        {
            var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
            // Squared distances 0.186² = 0.0346 and 0.188² = 0.0353 either side of 0.035.
            Assert.True(NetworkSync.AreColorsTooSimilar(grey, new Color(0.686f, 0.5f, 0.5f, 0f)));
            Assert.False(NetworkSync.AreColorsTooSimilar(grey, new Color(0.688f, 0.5f, 0.5f, 1f)));

            var palette = PlayerColors.Palette;
            // Checks each pair of palette entries once by starting j at i + 1; the message names
            // the pair that fails.
            for (int i = 0; i < palette.Length; i++)
            {
                for (int j = i + 1; j < palette.Length; j++)
                {
                    Assert.False(NetworkSync.AreColorsTooSimilar(palette[i].Color, palette[j].Color), palette[i].Name + " / " + palette[j].Name);
                }
            }
        }
    }
}
