/*
 * Checks how the party is built and shared. J picks the teammate in view and tells that peer over
 * routed RPCs, and state goes out as a '|'-separated Sync payload. Other peers' Add, Sync and
 * Remove calls change the local party, and the party comes back after a reload through the
 * SavedParty entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PartyTests
    {
        private static string LastMessage(Session s) => s.World.Messages.m_shown.LastOrDefault();

        [Fact]
        public void JAddsTheTeammateInViewAndJAgainRemovesThem()
        {
            var s = new Session();
            var received = new List<string>();
            s.World.TeammatePeer.Register<string>("IcyBetterBetterUI_Add", (sender, data) => received.Add(sender + " add " + data.Split('|')[0]));
            s.World.TeammatePeer.Register<long>("IcyBetterBetterUI_Remove", (sender, id) => received.Add(sender + " remove " + id));
            s.Frame(KeyCode.J);
            Assert.Equal("Bob added to your party", LastMessage(s));
            s.Frame(KeyCode.J);
            Assert.Equal("Bob removed from your party", LastMessage(s));
            // Both calls come from peer 1001 and carry id 1, the same id that starts the local
            // Sync payload.
            Assert.Equal(new[] { "1001 add 1", "1001 remove 1" }, received);
        }

        [Fact]
        public void NobodyIsPickedBehindAWallOutsideTheConeOrWhileChatHasFocus()
        {
            var s = new Session();
            const string none = "Look at a teammate and press J to add them";
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0f, 1f, 4f);
            // A 4 × 4 × 0.5 box at z 4 stands across the line of sight, so the teammate behind it
            // is not picked.
            wall.size = new Vector3(4f, 4f, 0.5f);
            s.Frame(KeyCode.J);
            Assert.Equal(none, LastMessage(s));

            UnityEngine.Object.Destroy(wall);
            // At (4, 0, 8) the teammate is off to the side, outside the cone that J searches.
            s.World.Teammate.transform.position = new Vector3(4f, 0f, 8f);
            s.Frame(KeyCode.J);
            Assert.Equal(none, LastMessage(s));

            s.World.Local.m_hoverCreature = s.World.Teammate;
            s.World.Chat.m_focused = true;
            // Even a hovered creature is not taken while chat has focus; once focus is gone, the
            // same hover adds Bob.
            s.Frame(KeyCode.J);
            Assert.Equal(none, LastMessage(s));
            s.World.Chat.m_focused = false;
            s.Frame(KeyCode.J);
            Assert.Equal("Bob added to your party", LastMessage(s));
        }

        [Fact]
        public void StateIsBroadcastEveryQuarterSecond()
        {
            var s = new Session();
            var synced = new List<string>();
            s.World.TeammatePeer.Register<string>("IcyBetterBetterUI_Sync", (sender, data) => synced.Add(data));
            for (int i = 0; i < 10; i++) Example.Host.Frame(0.1f);
            // Ten frames of 0.1 s make 1 s, which holds four quarter-second sends.
            Assert.Equal(4, synced.Count);
            // The payload starts with the id, then Base64 of the UTF-8 name, then 100 and 100.
            Assert.StartsWith("1|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Alice")) + "|100|100|", synced[0]);
        }

        [Fact]
        public void AnotherPeersAddSyncAndRemoveChangeTheParty()
        {
            var s = new Session();
            s.Frame();
            var carol = new ZRoutedRpc(3003L);
            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Sync", Session.Packed(3, "Carol", 80));
            s.Frame();
            // A Sync from a peer that never sent Add is ignored.
            Assert.DoesNotContain(GUI.Record, d => d.Text == "Carol");

            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Add", Session.Packed(3, "Carol", 80));
            Assert.Equal("Carol joined your party", LastMessage(s));
            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Sync", Session.Packed(3, "Carol", 40));
            s.Frame();
            Assert.Contains(GUI.Record, d => d.Text == "Carol");
            Assert.Contains(GUI.Record, d => d.Text == "40 / 100  40%");

            carol.InvokeRoutedRPC(1001L, "IcyBetterBetterUI_Remove", 3L);
            Assert.Equal("Carol left your party", LastMessage(s));
            s.Frame();
            Assert.DoesNotContain(GUI.Record, d => d.Text == "Carol");
        }

        [Fact]
        public void TheSavedPartyIsBackAfterARestart()
        {
            var s = new Session();
            s.Frame(KeyCode.J);
            // Saved entries are id:name pairs.
            Assert.Contains("SavedParty = 2:Bob", File.ReadAllText(s.ConfigFile));
            s.Load();
            s.Frame(KeyCode.J);
            Assert.Equal("Bob removed from your party", LastMessage(s));
        }

        [Fact]
        public void MalformedSavedEntriesAreSkipped()
        {
            var s = new Session();
            File.WriteAllLines(s.ConfigFile, File.ReadAllLines(s.ConfigFile).Select(l => l.StartsWith("SavedParty =") ? "SavedParty = x:Nobody;0:Zero;garbage;2:Bob" : l));
            s.Load();
            s.Frame(KeyCode.J);
            // Only 2:Bob is kept: the non-numeric id, id 0 and the entry without a colon are all
            // dropped.
            Assert.Equal("Bob removed from your party", LastMessage(s));
            // Removing Bob empties the list. The appended newline lets the check match even when
            // SavedParty is the last line of the file.
            Assert.Contains("SavedParty = " + Environment.NewLine, File.ReadAllText(s.ConfigFile) + Environment.NewLine);
        }
    }
}
