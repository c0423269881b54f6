using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// The game loop: hosts the players, runs their commands at the frame they are due and ticks
    /// the world. In a network game each tick also drives the host's RTSServer or the client's
    /// RTSClient, and the ticks that the other machines have not let run yet are held.
    /// </summary>
    public class RTSEngineBase
    {
        public class PlayerList : List<PlayerBase>
        {
        }

        protected PlayerList players = new PlayerList();

        /// <summary>
        /// The frame that the next tick runs.
        /// </summary>
        public int worldTimer;

        /// <summary>
        /// Whether the last tick was held.
        /// </summary>
        public bool paused;

        /// <summary>
        /// Ticks still to hold.
        /// </summary>
        public int pausedInterval;

        /// <summary>
        /// Frames between giving a command and running it in a network game.
        /// </summary>
        public int commandLatency = 3;

        protected Fixed mapSize;

        /// <summary>
        /// In a network game, the frame from which ticks are held.
        /// </summary>
        protected int pauseAt;

        protected List<CommandStruct> pendingCommands = new List<CommandStruct>();

        protected RTSServer server;
        protected RTSClient client;

        /// <summary>
        /// A client's local commands, sent to the server at the end of the tick.
        /// </summary>
        protected List<CommandStruct> outgoingCommands = new List<CommandStruct>();

        public PlayerList getPlayers()
        {
            return players;
        }

        public void addPlayer(PlayerBase p)
        {
            players.Add(p);
            p.setEngine(this);
            if (server != null)
            {
                server.broadcastPlayerInfo(players);
            }
        }

        /// <summary>
        /// Makes this engine the host of a network game.
        /// </summary>
        public void setServer(RTSServer s)
        {
            server = s;
            s.setEngine(this);
        }

        /// <summary>
        /// Called by the RTSClient that joins this engine to a host.
        /// </summary>
        internal void setClient(RTSClient c)
        {
            client = c;
        }

        /// <summary>
        /// A client, or a host with clients: the frames run in step with the other machines.
        /// </summary>
        protected bool isNetworked()
        {
            return client != null || (server != null && server.getLinks().Count > 0);
        }

        /// <summary>
        /// Starts a new game of the hosted players. On a host with clients it sends them the
        /// same setup, and the frames are run in step with them.
        /// </summary>
        public void startGame(NetworkPacket.GameSetupInfo setup)
        {
            if (server != null && server.getLinks().Count > 0)
            {
                server.broadcastStartGame(setup.mapSize, setup.seed1, setup.seed2, setup.meteorCount, setup.unitCount);
            }
            UnitBase.resetIds();
            UnitBase.resetUpgrades();
            foreach (PlayerBase p in players)
            {
                p.reset();
            }
            worldTimer = 0;
            DeterministicRandom.seed(setup.seed1, setup.seed2);
            mapSize = setup.mapSize;
            pendingCommands.Clear();
            outgoingCommands.Clear();
            pausedInterval = 0;
            pauseAt = 0;
        }

        /// <summary>
        /// Lets the frames before frame run. A lower frame than one given before takes back
        /// nothing: the other machines may have run those frames already.
        /// </summary>
        public void setPauseAt(int frame)
        {
            if (frame > pauseAt)
            {
                pauseAt = frame;
            }
        }

        /// <summary>
        /// Schedules a command. A local player's command runs at the next frame; in a network
        /// game a client sends it to the server, which gives it its frame, and the host sends it
        /// to every client to run at the same frame here and there. A command from the network
        /// (local false) is due at the pause frame, which no machine has run yet; false when that
        /// frame has already run.
        /// </summary>
        public bool addToPending(CommandStruct cs, bool local = true)
        {
            if (local && client != null)
            {
                outgoingCommands.Add(cs);
                return true;
            }
            if (local && isNetworked())
            {
                NetworkPacket np = commandsPacket(worldTimer + commandLatency, new CommandStruct[] { cs });
                server.sendToAll(np);
                setPauseAt(np.commands.frame);
                local = false;
            }
            if (local)
            {
                cs.eventAt = worldTimer;
            }
            else
            {
                if (pauseAt < worldTimer)
                {
                    return false;
                }
                cs.eventAt = pauseAt;
            }
            pendingCommands.Add(cs);
            return true;
        }

        private NetworkPacket commandsPacket(int frame, CommandStruct[] commands)
        {
            NetworkPacket np = new NetworkPacket();
            np.type = NetworkPacket.PacketType.COMMANDS;
            np.commands = new NetworkPacket.IssuedCommandsStruct();
            np.commands.frame = frame;
            np.commands.latencySetting = commandLatency;
            np.commands.commands = commands;
            return np;
        }

        /// <summary>
        /// One frame of the game, unless it is held.
        /// </summary>
        public void tick()
        {
            if (server != null)
            {
                server.control();
            }
            if (client != null)
            {
                client.control();
            }
            paused = pausedInterval > 0 || (isNetworked() && worldTimer >= pauseAt);
            if (pausedInterval > 0)
            {
                pausedInterval--;
            }
            if (!paused)
            {
                runDueCommands();
                foreach (PlayerBase p in players)
                {
                    p.control();
                }
                ReadOnlyCollection<PlayerBase> all = players.AsReadOnly();
                foreach (PlayerBase p in players)
                {
                    p.refreshVisibilityInfo(all);
                }
                foreach (PlayerBase p in players)
                {
                    p.removeDeadUnits();
                    p.constrainUnitsInMap(mapSize);
                }
                UnitBase.removeDead();
                worldTimer++;
            }
            // The client tells the server its frame every tick, so that the host lets the game
            // run on even when nobody gives orders.
            if (client != null)
            {
                client.sendPacketUp(commandsPacket(worldTimer, outgoingCommands.ToArray()));
                outgoingCommands.Clear();
            }
        }

        protected void runDueCommands()
        {
            List<CommandStruct> due = pendingCommands.FindAll(c => c.eventAt <= worldTimer);
            pendingCommands.RemoveAll(c => c.eventAt <= worldTimer);
            foreach (CommandStruct cs in due)
            {
                runCommand(cs);
            }
        }

        /// <summary>
        /// Gives the command to each of its living units; an order that a unit refuses on its
        /// target becomes a move to the target point.
        /// </summary>
        protected void runCommand(CommandStruct cs)
        {
            UnitBase target;
            if (cs.actionType == UnitBase.Action.SPAWN)
            {
                PlayerBase p = PlayerBase.getPlayerById(cs.relatedPlayerId);
                target = UnitBase.createUnitFromPrototypeId(cs.targetUnitId, p);
                if (!p.takeItsCost(target))
                {
                    return;
                }
                target.forcefullySetPosition(cs.target);
                target.makeBuildPlace();
                p.addUnit(target);
            }
            else
            {
                target = UnitBase.getUnitById(cs.targetUnitId);
            }
            foreach (int id in cs.selectedUnitIds)
            {
                UnitBase u = UnitBase.getUnitById(id);
                if (u == null || u.isDead())
                {
                    continue;
                }
                switch (cs.actionType)
                {
                    case UnitBase.Action.MOVING:
                        u.startMoveTo(cs.target);
                        break;
                    case UnitBase.Action.ATTACKING:
                        if (target == null || !u.startAttack(target))
                        {
                            u.startMoveTo(cs.target);
                        }
                        break;
                    case UnitBase.Action.GATHER:
                        if (target == null || !u.startGather(target))
                        {
                            u.startMoveTo(cs.target);
                        }
                        break;
                    case UnitBase.Action.RETURN:
                        if (target == null || !u.startReturn(target))
                        {
                            u.startMoveTo(cs.target);
                        }
                        break;
                    case UnitBase.Action.BUILD:
                    case UnitBase.Action.SPAWN:
                        if (target == null || !u.startRepair(target))
                        {
                            u.startMoveTo(cs.target);
                        }
                        break;
                    case UnitBase.Action.STOP:
                        u.stop();
                        break;
                    case UnitBase.Action.SELFDESTRUCT:
                        u.kill();
                        break;
                    case UnitBase.Action.SETTINGRALLYPOINT:
                        u.setRallyPoint(cs.target);
                        break;
                    case UnitBase.Action.TOGGLEREPEATQUEUE:
                        u.toggleRepeatQueue();
                        break;
                    case UnitBase.Action.ADDTOTRAINING:
                        u.enqueue(u.getCurrentTrains()[cs.targetUnitId]);
                        break;
                    case UnitBase.Action.CANCELTRAINING:
                        u.cancelTraining(cs.targetUnitId);
                        break;
                }
            }
        }
    }
}
