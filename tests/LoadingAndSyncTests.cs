/*
 * Covers plugin start-up and colour syncing. Loading writes the default settings, patches
 * Game.Start and Game.OnDestroy under the mod's GUID, creates the UI and controller singletons,
 * and on a restart reads values edited in the file. The colour tests check the broadcast at spawn,
 * the reply to a colour request, and how each player's colour is resolved: from RPCs first, then
 * from ZDO hex, then ZDO index, then a hash of the name. They also check that leaving a world
 * empties the colour map and that unloading removes the patches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.Example;
using PingMaker.Network;
using PingMaker.UI;
using UnityEngine;
using Xunit;

namespace PingMaker.Tests
{
    public class LoadingAndSyncTests
    {
        [Fact]
        public void LoadingSavesSettingsPatchesGameSetsUpSystemsAndReadsEditedFile()
        {
            WorldFixture.NewWorld(out _);
            string cfg = File.ReadAllText(WorldFixture.ConfigPath);
            Assert.Contains("KeyPingLocation = Mouse2", cfg);
            Assert.Contains("ActiveColorIndex = 0", cfg);
            // Owners lists the Harmony IDs that patch the named Game method.
            Assert.Contains(PingMakerPlugin.ModGUID, Owners("Start"));
            Assert.Contains(PingMakerPlugin.ModGUID, Owners("OnDestroy"));
            Assert.NotNull(PingManagerUI.Instance);
            Assert.NotNull(RadialMenu.Instance);
            Assert.NotNull(PingSettingsGUI.Instance);
            Assert.NotNull(PingController.Instance);

            // Edits the saved file and starts the world again, proving the value is read from disk
            // on load rather than kept from memory.
            File.WriteAllText(WorldFixture.ConfigPath, cfg.Replace("ActiveColorIndex = 0", "ActiveColorIndex = 5"));
            World.Start("Bjorn", new StringWriter());
            Assert.Equal(5, ModConfig.ActiveColorIndex.Value);
        }

        [Fact]
        public void ColorsAreBroadcastOnSpawnRepliedToRequesterAndTakenFromSyncZdoOrHash()
        {
            var world = WorldFixture.NewWorld(out _);
            // At spawn the local player broadcasts palette index 0 and its hex to every peer.
            Assert.Contains(ZRoutedRpc.Sent, r => r.Target == 0L && r.Method == NetworkSync.RPC_SYNC_COLOR && r.Args.SequenceEqual(new object[] { "Bjorn", 0 }));
            Assert.Contains(ZRoutedRpc.Sent, r => r.Target == 0L && r.Method == NetworkSync.RPC_SYNC_HEX && r.Args.SequenceEqual(new object[] { "Bjorn", "FFD91A" }));

            world.Run("peer Anna 5 0 5", "peer Olga 6 0 6", "peer Sven 7 0 7", "peer Erik 3 0 3", "peer Harald 2 0 9");
            int sent = ZRoutedRpc.Sent.Count;
            // A request gets exactly one colour reply and one hex reply, and both go only to the
            // requester's peer ID.
            world.Run("rpc Anna PingMaker_RequestColors");
            var replies = ZRoutedRpc.Sent.Skip(sent).ToList();
            Assert.Equal(new[] { NetworkSync.RPC_SYNC_COLOR, NetworkSync.RPC_SYNC_HEX }, replies.Select(r => r.Method));
            Assert.All(replies, r => Assert.Equal(ZNet.instance.GetPeerID("Anna"), r.Target));

            world.Run("rpc Anna PingMaker_SyncHex Anna AB12CD", "rpc Olga PingMaker_SyncColor Olga 4");
            // A hex that doesn't parse falls back to the index; an index off the palette to the hash.
            world.Run("zdo Sven PingMaker_ColorHex C0FFEE", "zdo Erik PingMaker_ColorHex XYZ", "zdo Erik PingMaker_Color 5", "zdo Harald PingMaker_Color 77");
            // PeriodicSync runs every 6 s.
            world.Run("wait 6.1");
            // A hex sent by RPC takes precedence and is read back exactly.
            Assert.Equal("AB12CD", Hex(NetworkSync.GetPlayerColor("Anna")));
            Assert.Equal(PlayerColors.Palette[4].Color, NetworkSync.GetPlayerColor("Olga"));
            // Sven has only a ZDO hex, so the map holds that colour.
            Assert.Equal("C0FFEE", Hex(NetworkSync.PlayerColorsMap["Sven"]));
            // Erik's hex does not parse, so his ZDO index 5 is used.
            Assert.Equal(PlayerColors.Palette[5].Color, NetworkSync.PlayerColorsMap["Erik"]);
            // Index 77 is outside the palette, so Harald gets no map entry at all.
            Assert.False(NetworkSync.PlayerColorsMap.ContainsKey("Harald"));
            // A player missing from the map still gets a colour, the palette entry picked by the
            // name hash.
            Assert.Equal(PlayerColors.Palette[NetworkSync.GetDeterministicColorIndex("Harald")].Color, NetworkSync.GetPlayerColor("Harald"));
            // This holds even for a name with no peer and no ZDO.
            Assert.Equal(PlayerColors.Palette[NetworkSync.GetDeterministicColorIndex("Ulf")].Color, NetworkSync.GetPlayerColor("Ulf"));
        }

        [Fact]
        public void LeavingWorldClearsColorsAndUnloadingPluginRemovesPatches()
        {
            var world = WorldFixture.NewWorld(out _);
            Assert.NotEmpty(NetworkSync.PlayerColorsMap);
            // Leaving through the game menu's exit button clears every stored colour.
            world.Run("menu", "click Выход", "wait 0.1");
            Assert.Empty(NetworkSync.PlayerColorsMap);

            // Unloading the plugin removes its patch from Game.Start.
            world.Run("unload", "wait 0.1");
            Assert.DoesNotContain(PingMakerPlugin.ModGUID, Owners("Start"));

            // A fresh world after an unload still loads and shows a peer's ping, so the unload
            // left nothing behind that breaks the next load.
            world = WorldFixture.NewWorld(out _);
            world.Run("peerping Anna 0 0 10 00FF00");
            Assert.Contains("метка \"Anna: Пинг\"", world.Show());
        }

        private static IEnumerable<string> Owners(string gameMethod)
        {
            // When the method has no patches GetPatchInfo returns null, and an empty list is
            // returned instead.
            return Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), gameMethod))?.Owners ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Six upper-case RGB hex digits, with no alpha, so it matches the strings used in the
        /// asserts.
        /// </summary>
        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
    }
}
