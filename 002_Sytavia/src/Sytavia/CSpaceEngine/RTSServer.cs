/*
 * Accepts TCP clients on a port and relays game packets among them. `control` is meant to be
 * called repeatedly; each call tunes the engine's command latency, accepts at most one pending
 * connection and drains packets from every link. Command packets are rescheduled to a common
 * future frame based on the slowest link before being fed to the engine and rebroadcast. A link is
 * closed and dropped when reading from it throws, or when sending to it throws in `sendToAll` or
 * `broadcastPlayerInfo`, and its error text accumulates in `eventString` until `getEventString`
 * drains it. `broadcastStartGame` resets per-link frame progress when a new game is announced.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Collections.ObjectModel;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// Project: Free RTS	
    /// File: RTSServer.cs
    /// Purpose: A server for an RTS game.
    /// </summary>
    public class RTSServer
    {
        // network players //
        protected bool networkingEnabled;

        /// <summary>
        /// Replaced by `setDefaultPort`, and started or stopped according to `networkingEnabled`.
        /// </summary>
        protected TcpListener mpServer = null;

        protected int defaultPort = 65432;

        // a lista, amiben a csatlakozott klienseket tartjuk számon
        protected List<TcpLink> links = new List<TcpLink>();

        // ez tart nyilván, hogy melyik playerhez melyik linken lehet elérni
        protected BijectiveDictionary<PlayerBase, TcpLink> playerAssociations =
            new BijectiveDictionary<PlayerBase, TcpLink>();

        /// <summary>
        /// Stored from the constructor.
        /// </summary>
        protected object userData;

        /// <summary>
        /// Accumulates error messages for dropped links; `getEventString` returns it and resets it
        /// to empty.
        /// </summary>
        protected string eventString;

        // innen lehet elérni a játék stuffokat.
        protected RTSEngineBase engine;

        // nyilvántartja, hogy melyik verzió, ha nem egyezik az eltérő verziókat
        // nem lehet összekapcsolni
        protected int gameVersion;

        /// <summary>
        /// Server constructor
        /// </summary>
        /// <param name="ud">Felhasználói adat</param>
        /// <param name="gameVersion">A játék verziója</param>
        public RTSServer(object ud, int gameVersion)
        {
            // `networkingEnabled` has no initializer and is still false here, so the listener is
            // created but only starts after `enableNetworkListener(true)`.
            userData = ud;
            mpServer = new TcpListener(IPAddress.Any, defaultPort);
            this.gameVersion = gameVersion;
            if (networkingEnabled)
            {
                mpServer.Start();
            }
        }

        /// <summary>
        /// Beállítja a stratégiai motort a szerverhez.
        /// </summary>
        /// <param name="e">A stratégiai motor</param>
        internal void setEngine(RTSEngineBase e)
        {
            engine = e;
        }


        public BijectiveDictionary<PlayerBase, TcpLink> getPlayerLinkAssociations()
        {
            return playerAssociations;
        }

        public int getDefaultPort()
        {
            return defaultPort;
        }

        /// <summary>
        /// Stops the old listener before creating the new one if networking is on, then starts the
        /// replacement, so the listening state is kept across the port change.
        /// </summary>
        public void setDefaultPort(int np)
        {
            defaultPort = np;
            if (networkingEnabled)
            {
                mpServer.Stop();
            }
            mpServer = new TcpListener(IPAddress.Any, np);
            if (networkingEnabled)
            {
                mpServer.Start();
            }
        }

        /// <summary>
        /// Starts or stops the current listener and records the state that `control` and
        /// `setDefaultPort` check.
        /// </summary>
        public void enableNetworkListener(bool p)
        {
            if (p)
            {
                mpServer.Start();

            }
            else
            {
                mpServer.Stop();

            }
            networkingEnabled = p;
        }

        public bool isNetworkingEnabled()
        {
            return networkingEnabled;
        }

        // meghívódik, ha kapcs létrejön
        protected virtual void onConnect()
        {

        }

        /// <summary>
        /// Hálózati dolgok vezérlése.
        /// </summary>
        private static int latencyControlTimer = 0;

        /// <summary>
        /// Runs one network step: latency tuning, accepting one connection, then processing packets
        /// from each link.
        /// </summary>
        public void control()
        {
            if (!networkingEnabled)
                return;


            if (links.Count > 0)
            {
                // The timer is static, so it is shared by every server instance.
                latencyControlTimer++;

                // While paused, every sixth call with links raises latency by 2 up to a ceiling;
                // e.g. latency 10 becomes 12 after six paused calls.
                if ((engine.paused) &&
                    (latencyControlTimer > 5) &&
                    (engine.commandLatency < 75))
                {
                    engine.commandLatency += 2;
                    latencyControlTimer = 0;
                }

                // While running, latency drops by 1 every sixth call but stays above 3, so the
                // offset of 3 subtracted later keeps scheduled frames ahead of `f`.
                if ((!engine.paused) &&
                    (latencyControlTimer > 5) &&
                    (engine.commandLatency > 3))
                {
                    latencyControlTimer = 0;
                    engine.commandLatency--;
                }
            }

            // ha van bejövő kapcs, linket csinálunk, tárolni a lista végére.
            if (mpServer.Pending())
            {
                // At most one connection is accepted per `control` call; the new link starts with
                // an empty name until its introduction packet arrives.
                TcpLink nl = new TcpLink(mpServer.AcceptTcpClient(),
                                    "");
                links.Add(nl);
                onConnect();
            }
            // linkeken fogadott packeteket feldolgozzuk.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                // sendToAll may have dropped links below this index
                if (i >= links.Count)
                    continue;
                // Walking indices downward means removing the current link cannot shift links
                // still to be visited.
                TcpLink l;
                l = links[i];
                try
                {
                    l.makePackets();
                }
                catch (Exception e)
                {
                    // Drops a link whose incoming data cannot be turned into packets, and skips
                    // its packet loop.
                    eventString += e.Message + " @ control\r\n" + l.name + "lekapcsolódott";
                    l.getClient().Close();
                    links.Remove(l);
                    continue;
                }
                NetworkPacket np;
                while (l.getPacket(out np))
                {
                    bool okay = true;
                    switch (np.type)
                    {
                        case NetworkPacket.PacketType.INTRODUCTION:
                            // The introduction's chat text becomes the link's name, used in later
                            // disconnect messages.
                            l.name = np.chatMessage;

                            // On a version difference the client is told both versions.
                            if (np.myVersion != gameVersion)
                            {
                                // nem jó verzió, értesítés.
                                NetworkPacket npx = new NetworkPacket();
                                npx.type = NetworkPacket.PacketType.VERSION_MISMATCH;
                                npx.myVersion = gameVersion;
                                npx.version = np.myVersion;
                                l.send(npx);
                            }
                            // Introductions are consumed here and never forwarded to other links,
                            // whether or not the version matched.
                            okay = false;
                            break;
                        case NetworkPacket.PacketType.COMMANDS:
                            // Records the highest frame this link has reported; older frames never
                            // lower it.
                            if (l.passedFrame < np.commands.frame)
                                l.passedFrame = np.commands.frame;

                            // `f` becomes the smallest frame reached by any link, so scheduling
                            // waits for the slowest client.
                            int f = Int32.MaxValue;

                            foreach (TcpLink x in links)
                            {
                                if (x.passedFrame < f)
                                {
                                    f = x.passedFrame;
                                }
                            }

                            // ha még csak egy gép van akkor ez a limit, tehát ez valósul meg majd
                            // ha egy gépen játszik valaki.
                            if (engine.worldTimer < f)
                                f = engine.worldTimer;

                            // Example: links at frames 100 and 104, world timer 102, latency 10
                            // gives f = 100 and a scheduled frame of 107.
                            np.commands.frame = f + engine.commandLatency - 3;
                            np.commands.latencySetting = engine.commandLatency;
                            // The engine is told to pause at the scheduled frame.
                            engine.setPauseAt(np.commands.frame);
                            for (int j = 0; j < np.commands.commands.Length; j++)
                            {
                                // If the engine refuses any command, the packet is not rebroadcast
                                // and `pausedInterval` is set to 3.
                                if (!engine.addToPending(np.commands.commands[j], false))
                                {
                                    okay = false;
                                    engine.pausedInterval = 3;
                                }
                            }
                            break;
                    }

                    // Packet types other than introductions fall through with `okay` true;
                    // forwarded packets go to every link including the sender, carrying the
                    // rescheduled frame.
                    if (okay)
                        if (onPacketReceived(np, l))
                            sendToAll(np);
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to inspect a received packet; returning false stops it from being
        /// rebroadcast.
        /// </summary>
        protected virtual bool onPacketReceived(NetworkPacket np, TcpLink tlink)
        {
            return true;
        }

        /// <summary>
        /// Sends to every link and returns false if any send threw.
        /// </summary>
        public bool sendToAll(NetworkPacket np)
        {
            bool ret = true;
            List<TcpLink> links2rem = new List<TcpLink>();

            foreach (TcpLink link in links)
            {
                try
                {
                    link.send(np);
                }
                catch (Exception e)
                {
                    ret = false;
                    eventString += e.Message + " @ sendToAll\r\n" + link.name + "lekapcsolódott";
                    links2rem.Add(link);
                }
            }
            // Failed links are removed after the loop because `links` cannot be changed while it
            // is being enumerated.
            foreach (TcpLink link in links2rem)
            {
                link.getClient().Close();
                links.Remove(link);
            }
            return ret;
        }

        public string getEventString()
        {
            // Returns the accumulated text and clears it; before any error has been recorded this
            // is null.
            string ret = eventString;
            eventString = "";

            return ret;
        }

        public ReadOnlyCollection<TcpLink> getLinks()
        {
            // Read-only view over the live list, so it reflects later additions and removals.
            return links.AsReadOnly();
        }

        /// <summary>
        /// Azonosítja a player-t és a linket.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="link"></param>
        public void associatePlayerToLink(PlayerBase player, TcpLink link)
        {
            // Records the player–link pair in the two-way map that `broadcastPlayerInfo` reads by
            // link.
            playerAssociations.setValue(player, link);
        }

        /// <summary>
        /// Player infókat broadcastol, kliensoldalon számra nem fognak küldeni,
        /// mert oda mindig agent a playertípus, inkább helyben utasítsa.
        /// </summary>
        /// <returns></returns>
        internal bool broadcastPlayerInfo(RTSEngineBase.PlayerList players)
        {
            bool ret = true;
            List<TcpLink> links2rem = new List<TcpLink>();
            // Each link gets its own packet because the player type differs per recipient.
            foreach (TcpLink link in links)
            {
                try
                {
                    PlayerBase player;
                    playerAssociations.TryGetKey(link, out player);

                    // ne arra küldjük, hogy azzal kezdje
                    NetworkPacket np = new NetworkPacket();
                    np.type = NetworkPacket.PacketType.PLAYER_INFO;
                    np.players = new NetworkPacket.PlayerDescriptor[players.Count];
                    for (int i = 0; i < players.Count; i++)
                    {
                        np.players[i] = new NetworkPacket.PlayerDescriptor();
                        NetworkPacket.PlayerDescriptor pi = np.players[i];
                        PlayerBase p = players[i];

                        Sytavia.MathStuff.Vector3D v = p.getColor();

                        pi.playerId = p.getId();
                        pi.playerName = p.getName();
                        pi.playerTeam = p.getTeam();
                        // The recipient's own player is marked human and every other player agent,
                        // so each client treats only its own player as locally controlled.
                        pi.playerType = (object)p == (object)player ? (byte)PlayerBase.PlayerTypes.HUMAN : (byte)PlayerBase.PlayerTypes.AGENT;
                        // Color components are scaled and truncated to bytes; e.g. 0.5 becomes
                        // 127.
                        pi.red = (byte)(v.x * 255);
                        pi.green = (byte)(v.y * 255);
                        pi.blue = (byte)(v.z * 255);
                    }

                    link.send(np);
                }
                catch (Exception e)
                {
                    ret = false;
                    eventString += e.Message + " @ broadcastPlayerInfo\r\n" + link.name + "lekapcsolódott";
                    links2rem.Add(link);
                }
            }

            foreach (TcpLink link in links2rem)
            {
                link.getClient().Close();
                links.Remove(link);
            }
            return ret;
        }

        /// <summary>
        /// Announces a new game to all links with map size, two seeds and meteor and unit counts.
        /// </summary>
        public void broadcastStartGame(int ms, uint s1, uint s2, int meteorCount, int unitCount)
        {
            foreach (TcpLink link in links)
            {
                // Resetting frame progress restarts the slowest-link computation in `control`.
                link.passedFrame = 0;
            }

            NetworkPacket np = new NetworkPacket();
            np.gameSetupInfo = new NetworkPacket.GameSetupInfo();
            np.type = NetworkPacket.PacketType.SETUPGAME;
            np.gameSetupInfo.mapSize = ms;
            np.gameSetupInfo.seed1 = s1;
            np.gameSetupInfo.seed2 = s2;
            np.gameSetupInfo.meteorCount = meteorCount;
            np.gameSetupInfo.unitCount = unitCount;

            sendToAll(np);
        }
    }
}
