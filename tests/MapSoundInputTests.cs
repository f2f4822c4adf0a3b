/*
 * Checks what appears outside the ping markers themselves: the lock-on reticle, colours on the
 * minimap, sound playback, and how the ping key competes with game input. Settings are set
 * directly through ModConfig between commands, and the results are read from world.Show(),
 * AudioSource.Played, ZRoutedRpc.Sent and the local player's m_secondaryAttack flag.
 */
using System.Linq;
using PingMaker.Configuration;
using UnityEngine;
using Xunit;

namespace PingMaker.Tests
{
    public class MapSoundInputTests
    {
        [Fact]
        public void LockOnReticleShowsAimedCreatureNameAndLevelInActiveColor()
        {
            var world = WorldFixture.NewWorld(out _);
            // Setting index 3 directly means the reticle must draw palette entry 3, shown as
            // 33CC40.
            ModConfig.ActiveColorIndex.Value = 3;
            // Aims half a unit up the creature's body and waits so the reticle can appear over it.
            world.Run("creature Boar 3 0 0 8", "aim 0 0.5 8", "wait 0.3");
            string shown = world.Show();
            // A level 3 creature is labelled with two stars, one fewer than its level.
            Assert.Contains("PingMaker_LockonReticle/TargetName (960, 646.49) \"Boar (★2)\"", shown);
            Assert.Contains("PingMaker_LockonReticle/Circle (960, 574.49) цвет 33CC40", shown);
        }

        [Fact]
        public void MapRecolorsPingPinsAndColorsAndTurnsOtherPlayers()
        {
            var world = WorldFixture.NewWorld(out _);
            ModConfig.ColorizeMapPlayers.Value = true;
            // The second peer command moves Anna after her colour is set, so the map shows her
            // current position along with that colour.
            world.Run("aim 0 0 10", "press Mouse2", "release Mouse2", "peer Anna 5 0 5", "rpc Anna PingMaker_SyncHex Anna AB12CD", "peer Anna 6 0 6", "wait 0.2");
            string shown = world.Show();
            Assert.Contains("метка \"Bjorn: Пинг\" в (0, 0, 10) цвет FFD91A", shown);
            // Her facing is drawn as a 315 degree rotation.
            Assert.Contains("игрок Anna в (6, 0, 6) цвет AB12CD поворот 315", shown);
            Assert.Contains("мой маркер цвет FFD91A", shown);
        }

        [Fact]
        public void SoundsPlayEachPresetClipHonourMuteCooldownAndPreview()
        {
            var world = WorldFixture.NewWorld(out _);
            AudioSource.Played.Clear();
            // Plays the preview and then each preset once; Escape closes the window before the
            // checks.
            world.Run("press P", "release P", "click ▶", "click Soft Click", "wait 0", "click Classic Chime", "wait 0", "click Nordic Horn", "wait 0", "click Wood Knock", "press Escape", "release Escape");
            var clips = AudioSource.Played.Select(p => p.Clip).ToList();
            Assert.Equal(new[] { "PingMaker_SoftClick", "PingMaker_ClassicChime", "PingMaker_NordicHorn", "PingMaker_WoodKnock" }, clips.Select(c => c.name));
            // Four different sample counts show that each preset has its own clip, not one clip
            // under four names.
            Assert.Equal(4, clips.Select(c => c.samples).Distinct().Count());

            ModConfig.PingSoundPreset.Value = 0;
            AudioSource.Played.Clear();
            // The local ping and Anna's first ping each play a sound; her second ping 0.1 s later
            // plays nothing because of the cooldown.
            world.Run("aim 0 0 10", "press Mouse2", "release Mouse2", "peerping Anna 0 0 12 00FF00", "wait 0.1", "peerping Anna 0 0 14 00FF00");
            Assert.Equal(2, AudioSource.Played.Count);
            ModConfig.MuteOtherPlayersPings.Value = true;
            // Once muted, another peer's ping stays silent even after the wait.
            world.Run("wait 0.1", "peerping Anna 0 0 16 00FF00");
            Assert.Equal(2, AudioSource.Played.Count);
        }

        [Fact]
        public void InputHoldsBackSecondaryAttackFreesCursorAndCancelsPressUnderGameWindow()
        {
            var world = WorldFixture.NewWorld(out _);
            // While Mouse2 is the ping key, holding it keeps the secondary attack from firing.
            world.Run("press Mouse2");
            Assert.False(world.LocalPlayer.m_secondaryAttack);
            world.Run("release Mouse2", "wait 0.3");
            // With the ping key moved to Mouse0, Mouse2 reaches the game as a secondary attack
            // again.
            ModConfig.PingKey.Value = KeyCode.Mouse0;
            world.Run("press Mouse0", "press Mouse2");
            Assert.True(world.LocalPlayer.m_secondaryAttack);
            world.Run("release Mouse2", "release Mouse0", "wait 0.3");
            ModConfig.PingKey.Value = KeyCode.Mouse2;

            // With the settings window open, Mouse2 still does not attack and the cursor stays
            // free.
            world.Run("press P", "release P", "press Mouse2");
            Assert.False(world.LocalPlayer.m_secondaryAttack);
            Assert.Contains("курсор None, виден", world.Show());
            world.Run("release Mouse2", "press Escape", "release Escape", "wait 0.3");

            int sent = ZRoutedRpc.Sent.Count;
            // Opening the map while the key is held cancels the press: no wheel is shown and
            // releasing sends nothing.
            world.Run("press Mouse2", "wait 0.1", "map", "wait 0.5", "map");
            Assert.DoesNotContain("RadialMenu", world.Show());
            world.Run("release Mouse2", "wait 0.2");
            Assert.Equal(sent, ZRoutedRpc.Sent.Count);
        }
    }
}
