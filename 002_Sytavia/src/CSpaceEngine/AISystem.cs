/*
 * Plays a side by issuing orders. Each call to controlPlayer may rebuild the player's AIState and
 * then run an economy pass and a military pass. Orders are not applied directly: each becomes a
 * CommandStruct added to the engine's pending queue. The tech tree is a graph of UnitTreeNode
 * keyed by runtime type. It grows from the player's own units through what they can train or have
 * built and through their weapons, then through each research's upgrades. Both passes read the
 * refreshed state together with the live unit lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sytavia.CSpaceEngine;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace CSpaceEngine
{
    /// <summary>
    /// The computer player. Every REFRESH_FRAMES frames it refreshes its player's AIState (the
    /// statistics and the tech tree) and gives its orders as commands through the engine, like a
    /// human player's, so that a network game stays in step. It decides from the simulation's state
    /// alone.
    /// </summary>
    public static class AISystem
    {
        /// <summary>
        /// Frames between refreshes. A player with no stored state is refreshed on its first call,
        /// whatever the frame.
        /// </summary>
        private const int REFRESH_FRAMES = 25;

        /// <summary>
        /// Harvesters are trained first until the player has this many.
        /// </summary>
        private const int FEW_HARVESTERS = 3;

        /// <summary>
        /// Idle attackers go to attack once there are this many.
        /// </summary>
        private const int ATTACK_GROUP = 4;

        /// <summary>
        /// One state per player, kept across calls. Entries are replaced on each refresh and never
        /// removed.
        /// </summary>
        private static Dictionary<PlayerBase, AIState> states = new Dictionary<PlayerBase, AIState>();

        public static void controlPlayer(PlayerBase player)
        {
            AIState state;
            // Returns early unless the state is missing or the world timer is a multiple of
            // REFRESH_FRAMES. With 25, frames 0, 25 and 50 go on, while frames 1 to 24 return.
            if (states.TryGetValue(player, out state) && player.getEngine().worldTimer % REFRESH_FRAMES != 0)
            {
                return;
            }
            // Both passes run only on refresh frames, so each player's orders go out at most once
            // per 25 frames after the first call.
            state = refreshState(player);
            states[player] = state;
            controlEconomy(player, state);
            controlMilitary(player);
        }

        /// <summary>
        /// The statistics and the tech tree of what the player's finished units can train, have
        /// builders place or shoot, one node per type.
        /// </summary>
        internal static AIState refreshState(PlayerBase player)
        {
            AIState state = new AIState();
            state.unitStatistics = new PlayerBase.PlayerStatistics(player);
            Dictionary<Type, bool> own = player.getOwnUnitTypes();
            Dictionary<Type, UnitTreeNode> nodes = new Dictionary<Type, UnitTreeNode>();
            foreach (UnitBase u in player.getUnits())
            {
                if (own.ContainsKey(u.GetType()))
                {
                    // Each own unit becomes a root with no parent and NO_WAY, and addNode expands
                    // what it trains and shoots.
                    addNode(state, nodes, u, CreationInfo.NO_WAY, null, own);
                }
            }
            // ToArray takes a snapshot because addNode below appends to currentTechTree. Nodes
            // added during this loop are not visited for their own upgrades.
            foreach (UnitTreeNode node in state.currentTechTree.ToArray())
            {
                Research research = node.unit as Research;
                if (research == null)
                {
                    continue;
                }
                foreach (KeyValuePair<Type, Upgrade> kv in research.getUpgrades())
                {
                    UnitTreeNode upgraded;
                    // upgraded stays null when the upgraded type has no node. In that case, nodes
                    // made here get no parent.
                    nodes.TryGetValue(kv.Key, out upgraded);
                    foreach (ITrainable t in kv.Value.newStuff ?? new List<ITrainable>())
                    {
                        // Something an upgrade adds needs this research, and something it removes
                        // is deprecated by it. Either node is made, or reused by type, before the
                        // research is recorded.
                        addNode(state, nodes, t, wayOf(t), upgraded, own).prerequisitments.Add(research);
                    }
                    foreach (ITrainable t in kv.Value.removedStuff ?? new List<ITrainable>())
                    {
                        addNode(state, nodes, t, wayOf(t), upgraded, own).deprecatedBy.Add(research);
                    }
                }
            }
            return state;
        }

        private static CreationInfo wayOf(ITrainable t)
        {
            UnitBase u = t as UnitBase;
            // A unit that is not internal built is placed by a builder. Everything else,
            // researches included, counts as trained.
            return u != null && !u.isInternalBuilt() ? CreationInfo.BY_BUILD : CreationInfo.BY_TRAIN;
        }

        /// <summary>
        /// The node of t's type, made and expanded the first time the type is met, so that a cycle
        /// of types does not recurse.
        /// </summary>
        private static UnitTreeNode addNode(AIState state, Dictionary<Type, UnitTreeNode> nodes, ITrainable t,
            CreationInfo way, UnitTreeNode parent, Dictionary<Type, bool> own)
        {
            UnitBase u = t as UnitBase;
            // Only units and researches can be nodes; anything else throws.
            if (u == null && !(t is Research))
            {
                throw new BadTrainableTypeException(t.GetType().Name + " is neither a unit nor a research.");
            }
            UnitTreeNode node;
            // Nodes are unique by runtime type, so two units of one type share a node.
            bool isNew = !nodes.TryGetValue(t.GetType(), out node);
            if (isNew)
            {
                node = new UnitTreeNode();
                node.unit = t;
                node.parent = parent;
                node.hasSomeUnitsOfThisType = own.ContainsKey(t.GetType());
                node.properties = u == null ? UnitProperty.RESEARCH : propertiesOf(u);
                nodes[t.GetType()] = node;
                state.currentTechTree.Add(node);
            }
            // Ways accumulate, so a type reached both by training and by shooting keeps both
            // flags.
            node.wayOfCreation |= way;
            // A reused node can be listed as a child of several nodes, while its parent field
            // keeps the first parent.
            if (parent != null && !parent.childNodes.Contains(node))
            {
                parent.childNodes.Add(node);
            }
            // Only a new unit node is expanded, which ends the recursion at known types. For
            // example, if A trains B and B trains A, expanding B meets A's existing node and
            // stops.
            if (isNew && u != null)
            {
                foreach (ITrainable child in u.getCurrentTrains())
                {
                    addNode(state, nodes, child, wayOf(child), node, own);
                }
                if (u.getWeapon() != null)
                {
                    addNode(state, nodes, u.getWeapon(), CreationInfo.BY_SHOOT, node, own);
                }
            }
            return node;
        }

        private static UnitProperty propertiesOf(UnitBase u)
        {
            // Every unit node carries SCOUT. The other flags come from the unit's abilities, and a
            // zero turn speed marks the unit FIXED.
            UnitProperty p = UnitProperty.SCOUT;
            if (u.cAttack)
            {
                p |= UnitProperty.ATTACKER;
            }
            if (u.cHarvest)
            {
                p |= UnitProperty.HARVESTER;
            }
            if (u.cBuild)
            {
                p |= UnitProperty.BUILDER;
            }
            if (u.turnSpeed == Fixed.ZERO)
            {
                p |= UnitProperty.FIXED;
            }
            if (u.selfDestructive)
            {
                p |= UnitProperty.SELF_DESTRUCTIVE;
            }
            if (u.depositPlace)
            {
                p |= UnitProperty.DEPOSIT_PLACE;
            }
            return p;
        }

        private static UnitProperty propertiesOf(AIState state, ITrainable t)
        {
            // Takes the first node that holds t. Something with no node counts as plain SCOUT, so
            // the economy pass never picks it.
            UnitTreeNode node = state.currentTechTree.Find(n => n.hasThisTrainable(t));
            return node == null ? UnitProperty.SCOUT : node.properties;
        }

        /// <summary>
        /// With a target unit, the command carries its id and its current position. Without one,
        /// the id is -1 and point is used.
        /// </summary>
        private static void order(PlayerBase player, UnitBase.Action action, List<int> unitIds, UnitBase target, VectorFixed point)
        {
            CommandStruct cs = new CommandStruct();
            cs.actionType = action;
            cs.relatedPlayerId = player.getId();
            cs.selectedUnitIds = unitIds.ToArray();
            cs.targetUnitId = target == null ? -1 : target.getId();
            cs.target = target == null ? point : target.getPosition();
            player.getEngine().addToPending(cs);
        }

        /// <summary>
        /// The nearest unit that the player sees and that the filter takes, or null.
        /// </summary>
        private static UnitBase nearestVisible(PlayerBase player, VectorFixed from, Predicate<UnitBase> filter)
        {
            UnitBase nearest = null;
            // best is set by the first match, since nearest == null admits that match whatever
            // best holds.
            Fixed best = Fixed.ZERO;
            foreach (UnitBase v in player.getVisibleUnits())
            {
                VectorFixed d = v.getPosition() - from;
                // Compares squared distances, so no square root is needed. Because the test is
                // strict less-than, a tie keeps the unit met first.
                if (!v.isDead() && filter(v) && (nearest == null || d * d < best))
                {
                    nearest = v;
                    best = d * d;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Idle harvesters gather from the nearest asteroid in sight, or bring their load home;
        /// producers with an empty queue train a harvester while there are few, else a research
        /// or an attacker, what the player can afford.
        /// </summary>
        private static void controlEconomy(PlayerBase player, AIState state)
        {
            int harvesters = 0;
            // Counts harvesters per type from the statistics, using each type's flags from the
            // tech tree.
            foreach (KeyValuePair<Type, int> kv in state.unitStatistics.unitStatistics)
            {
                UnitTreeNode node = state.currentTechTree.Find(n => n.unit.GetType() == kv.Key);
                if (node != null && (node.properties & UnitProperty.HARVESTER) != 0)
                {
                    harvesters += kv.Value;
                }
            }
            foreach (UnitBase u in player.getUnits())
            {
                if (u.underConstruction() || u.isDead())
                {
                    continue;
                }
                if (u.cHarvest && u.isIdle())
                {
                    // A loaded harvester returns to the nearest deposit place. If it is empty or
                    // there is no deposit place, it seeks the nearest visible harvestable unit of
                    // team -1.
                    UnitBase target = u.hasResources() ? player.getNearestDepositPlace(u.getPosition()) : null;
                    if (target != null)
                    {
                        order(player, UnitBase.Action.RETURN, new List<int> { u.getId() }, target, VectorFixed.NULL);
                    }
                    else
                    {
                        target = nearestVisible(player, u.getPosition(), v => v.getOwner().getTeam() == -1 && v.isHarvestable());
                        if (target != null)
                        {
                            order(player, UnitBase.Action.GATHER, new List<int> { u.getId() }, target, VectorFixed.NULL);
                        }
                    }
                }
                // Any finished, living unit whose queue is empty and not training is treated as a
                // possible producer.
                if (!u.isTrainingInProgress() && u.getTrainingQueue().Count == 0)
                {
                    ReadOnlyCollection<ITrainable> trains = u.getCurrentTrains();
                    int harvester = -1, research = -1, attacker = -1;
                    // Walking from the end lets the lowest index of each kind win. For example,
                    // trains [harvester, attacker, harvester] gives harvester 0 and attacker 1.
                    for (int i = trains.Count - 1; i >= 0; i--)
                    {
                        UnitBase trainable = trains[i] as UnitBase;
                        UnitProperty p = propertiesOf(state, trains[i]);
                        // Skips anything the player cannot afford right now, and units placed by
                        // builders, which this pass never orders.
                        if (!player.getResources().hasEnoughResources(trains[i].getCost()) ||
                            (trainable != null && !trainable.isInternalBuilt()))
                        {
                            continue;
                        }
                        // A unit flagged both harvester and attacker counts only as a harvester,
                        // because of the else-if order.
                        if ((p & UnitProperty.RESEARCH) != 0)
                        {
                            research = i;
                        }
                        else if ((p & UnitProperty.HARVESTER) != 0)
                        {
                            harvester = i;
                        }
                        else if ((p & UnitProperty.ATTACKER) != 0)
                        {
                            attacker = i;
                        }
                    }
                    // With 2 harvesters and an affordable harvester, the harvester is chosen. With
                    // 3 or more, a research is chosen if there is one, else an attacker, else
                    // nothing.
                    int choice = harvesters < FEW_HARVESTERS && harvester >= 0 ? harvester : (research >= 0 ? research : attacker);
                    if (choice >= 0)
                    {
                        if (choice == harvester)
                        {
                            // Counting the ordered harvester at once stops later producers in this
                            // pass from ordering more. For example, with 2 harvesters one is
                            // ordered, the count reaches 3, and the next producer picks something
                            // else.
                            harvesters++;
                        }
                        CommandStruct cs = new CommandStruct();
                        cs.actionType = UnitBase.Action.ADDTOTRAINING;
                        cs.relatedPlayerId = player.getId();
                        cs.selectedUnitIds = new int[] { u.getId() };
                        // For this order, targetUnitId carries an index into the producer's
                        // current trains, not a unit id.
                        cs.targetUnitId = choice;
                        player.getEngine().addToPending(cs);
                    }
                }
            }
        }

        /// <summary>
        /// Once enough attackers are idle, they attack the nearest enemy unit in sight, or else
        /// move toward a unit of an enemy player.
        /// </summary>
        private static void controlMilitary(PlayerBase player)
        {
            // Collects mobile attackers that are not harvesters. from ends as the last one's
            // position, which is where the nearest enemy is searched from.
            List<int> idle = new List<int>();
            VectorFixed from = VectorFixed.NULL;
            foreach (UnitBase u in player.getUnits())
            {
                if (u.cAttack && !u.cHarvest && u.turnSpeed != Fixed.ZERO && u.isIdle() && !u.underConstruction())
                {
                    from = u.getPosition();
                    idle.Add(u.getId());
                }
            }
            // Below ATTACK_GROUP idle attackers nothing is ordered, so they wait until four are
            // free.
            if (idle.Count < ATTACK_GROUP)
            {
                return;
            }
            int team = player.getTeam();
            // An enemy unit belongs to another team that is not -1 and can be auto-attacked.
            UnitBase enemy = nearestVisible(player, from,
                v => v.getOwner().getTeam() != team && v.getOwner().getTeam() != -1 && v.isAutoAttackable());
            if (enemy != null)
            {
                order(player, UnitBase.Action.ATTACKING, idle, enemy, VectorFixed.NULL);
                return;
            }
            // With no enemy in sight, the whole group moves to a unit position of the first listed
            // enemy player that still has units.
            foreach (PlayerBase p in player.getEngine().getPlayers())
            {
                if (p.getTeam() != team && p.getTeam() != -1 && p.getUnits().Count > 0)
                {
                    order(player, UnitBase.Action.MOVING, idle, null, p.getAnUnitPosition());
                    return;
                }
            }
        }
    }
}
