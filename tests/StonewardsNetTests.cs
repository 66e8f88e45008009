using System;
using Xunit;
using static Backpack.Tests.StonewardsTests;

namespace Backpack.Tests
{
    /// <summary>The SW plugin with a second player: a host and a client, two examples/Stonewards processes on the
    /// loopback port the host got (frames run in real time while both are in the lobby).</summary>
    public class StonewardsNetTests
    {
        internal static readonly (int x, int y) B0 = Bp(2, 0), B1 = Bp(2, 1);
        // Discards backpack slot 1 through its corner button and the confirm.
        static readonly string DiscardB1 = $"mouse {B1.x} {B1.y}\nwait 0.1\n" + Click(B1.x + 25, B1.y - 25) + Click(1095, 634);
        // Stores copper (whole) and one iron, sorts, swaps the two back, discards the iron, takes one copper into entry 7.
        internal static readonly string Actions = OpenWindow + Drag(Inv(2), B0) + Drag(Inv(3), B1, "right") + Click(769, 361) + "screen\n"
            + Drag(B0, B1) + "screen\n" + DiscardB1 + Drag(B0, Inv(7), "right") + "inv\nscreen\n";

        /// <summary>A host in a level and a client that joined it.</summary>
        internal sealed class Lobby : IDisposable
        {
            readonly ExampleRun _hostRun = new ExampleRun(), _clientRun = new ExampleRun();
            public readonly ExampleRun.Live Host, Client;

            public Lobby(string hostArgs = "", string clientArgs = "")
            {
                Host = _hostRun.Start("Stonewards", "--host 0 " + hostArgs);
                Host.WaitFor("hosting on port ");
                int port = int.Parse(Host.WaitFor("\n"));
                Host.Send("level enter");
                Host.WaitFor("> level enter");
                Client = _clientRun.Start("Stonewards", $"--join {port} --address 127.0.0.1 {clientArgs}");
                Client.WaitFor("joined 127.0.0.1:" + port);
            }

            public void Dispose() { Client.Dispose(); Host.Dispose(); _clientRun.Dispose(); _hostRun.Dispose(); }
        }

        [Fact]
        public void ModdedClient_HandshakesAndUsesTheWindowThroughTheHost_GetsItBackOnReconnect_AndLosesItAtLevelEnd()
        {
            using var lobby = new Lobby();
            var (host, client) = (lobby.Host, lobby.Client);
            client.WaitFor("Backpack: o host confirmou o protocolo 3.");
            host.WaitFor("Backpack: conexão 1 tem o mod (v1.1.0).");
            host.WaitFor("Backpack: Guest entrou com 2 espaços.");
            client.Send("net\napi list\napi watch\n" + Actions + "api local\n");
            // The beacon the host spawned, built here by the plugin's spawn handler.
            client.WaitFor("spawned 1: BackpackBeacon asset 0x42504B01 (NetworkIdentity, BackpackBeacon)");
            client.WaitFor("TryGetItems: False []");
            var sorted = client.WaitFor("== end");
            Assert.Contains("(884,421,64,64) Icon_ORE_IRON", sorted);
            Assert.Contains("Label (968,461,68,28) 15", sorted);
            Assert.Contains("(884,421,64,64) Icon_ORE_COPPER", client.WaitFor("== end"));
            host.WaitFor("Backpack: Guest jogou fora 1x ORE_IRON da mochila.");
            Assert.Contains("inv 2*: -\ninv 3: 19x ORE_IRON\ninv 4: 5x ORE_IRON\n", client.WaitFor("inv 7: 1x ORE_COPPER"));
            client.WaitFor("TryGetLocalItems: True [0:14x ORE_COPPER]");

            // Disconnecting clears the client's state; back in the same match, the host hands the backpack back.
            client.Send("disconnect\nwait 0.2\nconnect\n");
            client.WaitFor("LocalChanged: False []");
            host.WaitFor("Backpack: Guest voltou; mochila de 2 espaços devolvida (1 com itens).");
            client.WaitFor("LocalChanged: True [0:14x ORE_COPPER]");
            client.Send("api local\n");
            client.WaitFor("TryGetLocalItems: True [0:14x ORE_COPPER]");

            // The level ends: the host empties every backpack and destroys the beacon everywhere.
            host.Send("level leave\nwait 0.3\nnet\nwait 0.1\n");
            host.WaitFor("Backpack: fim da partida; 2 mochilas (1 espaços com itens) esvaziadas.");
            host.WaitFor("net: host, connections 0 Host, 2 Guest\n> wait 0.1");
            client.WaitFor("LocalChanged: False []");
            client.Send("net\napi local\n");
            client.WaitFor("net: client, connected\n> api local\nTryGetLocalItems: False []");
        }

        [Fact]
        public void ClientOfAnotherProtocol_GetsNothing_AndFallsBackToTheLocalBackpack()
        {
            using var lobby = new Lobby(clientArgs: "--hello 1.0.0|p2");
            lobby.Host.WaitFor("Backpack: conexão 1 usa outra versão do mod (v1.0.0, protocolo 2; este host: v1.1.0, protocolo 3). "
                + "A mochila não abre para esse jogador.");
            lobby.Client.Send("net\nwait 3\nwait 6\n");
            var o = lobby.Client.WaitFor("Backpack: o host não tem o mod; mochila só neste PC (2 espaços), some no fim da partida.");
            Assert.Contains("spawned 1: BackpackBeacon", o);
            Assert.Contains("> wait 6", o);
            Assert.DoesNotContain("confirmou", o);
        }

        [Fact]
        public void MessageIdClash_KeepsNetworkingOff_AndTheWindowSaysSo()
        {
            using var run = new ExampleRun();
            var o = run.Run("Stonewards", "--host 0 --clash", Enter + OpenWindow + "net\nquit\n");
            Assert.Contains("Backpack: BackpackHelloMsg tem o mesmo id de rede de OtherMod.ChatMsg9009 (OtherMod); a mochila fica desligada", o);
            Assert.Contains("[notice] The backpack is off (check the log).", o);
            Assert.Contains("net: host, connections 0 Host\n> quit", o);
            Assert.DoesNotContain("Host entrou", o);
        }
    }

    /// <summary>A client whose host lacks the plugin (its own class, so it runs beside the other two-process tests).</summary>
    public class StonewardsLocalBackpackTests
    {
        [Fact]
        public void HostWithoutTheMod_LocalBackpackThroughTheGamesCommands_UnansweredStore_EmptiedAtLevelEnd()
        {
            using var lobby = new StonewardsNetTests.Lobby(hostArgs: "--no-mod");
            var (host, client) = (lobby.Host, lobby.Client);
            client.Send("wait 9\n");
            client.WaitFor("Backpack: o host não tem o mod; mochila só neste PC (2 espaços), some no fim da partida.");
            client.Send("inv add GEM_RUBY 2\nwait 0.3\n" + StonewardsNetTests.Actions + "api local\napi list\n");
            // A plain pickup shows its notice; the copper taken back is swallowed.
            client.WaitFor("[notice] +2 Ruby");
            var sorted = client.WaitFor("== end");
            Assert.Contains("(884,421,64,64) Icon_ORE_IRON", sorted);
            Assert.Contains("Label (968,461,68,28) 15", sorted);
            Assert.Contains("(884,421,64,64) Icon_ORE_COPPER", client.WaitFor("== end"));
            var taken = client.WaitFor("inv 7: -");
            Assert.Contains("inv 2*: 1x ORE_COPPER\ninv 3: 20x ORE_IRON\ninv 4: 4x ORE_IRON\n", taken);
            var screen = client.WaitFor("== end");
            Assert.Contains(") 1 / 2", screen);
            Assert.Contains("Label (880,461,68,28) 14", screen);
            Assert.DoesNotContain("(964,413,80,80) Backpack_UiSlot", screen);
            Assert.DoesNotContain("[notice] +", taken + screen);
            client.WaitFor("TryGetLocalItems: False []\n> api list\nTryGetItems: False []");

            // The host hangs past the 4 s the store waits for: nothing is credited.
            host.Send("lag 8");
            host.WaitFor("> lag 8");
            client.Send("key esc\ninv select 3\nhold f 0.7\nwait 5\n");
            client.WaitFor("[notice] The host didn't answer; nothing changed.");
            host.Send("level leave");
            client.WaitFor("Backpack: fim da partida; mochila local (1 espaços com itens) esvaziada.");
            Assert.DoesNotContain("Backpack", host.Output);
        }
    }
}
