/*
 * Models one side of the game: its units, the local selection state, the set of other players'
 * units it can see and its resource store, with subclasses supplying UI and defeat handling. Every
 * constructed player registers itself in a static table by id. control is the per-frame driver. It
 * runs the AI when needed, detects the change to defeated, and rebuilds the selected-unit list
 * from selectionData every fifth call. It then adds deferred units and controls each unit. The
 * selection methods edit selectionData and refresh selectedUnits. issueCommand, stopSelectedUnits
 * and similar methods turn the selection into CommandStruct values or pass them to the engine
 * through hoster.
 */
using System;
using System.Collections.Generic;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;
using System.Collections.ObjectModel;

namespace Sytavia.CSpaceEngine
{
    /// <summary>
    /// Abstract base class for game players.
    /// </summary>
    public abstract class PlayerBase
    {
        /// <summary>
        /// Used to refresh visible unit and selected unit lists.
        /// Do not change this constant without hard calculations.
        /// </summary>
        protected const int SELECTION_UPDATE_IN_FRAMES = 5;

        /// <summary>
        /// Maps player id to player. Each constructor call stores its player here, so a repeated id
        /// replaces the earlier entry. getPlayerById throws KeyNotFoundException for an id that was
        /// never registered.
        /// </summary>
        protected static Dictionary<int, PlayerBase> staticPlayerStorage = new Dictionary<int,PlayerBase>();
        /// <summary>
        /// The next id used by the constructor without an id parameter. It advances only there,
        /// after the chained constructor has registered the player, so ids passed explicitly never
        /// move it.
        /// </summary>
        protected static int autoId = 0;

        /// <summary>
        /// Name of the player.
        /// </summary>
        protected string name;
        /// <summary>
        /// Color assigned to the player.
        /// Used for map display.
        /// </summary>
        protected Vector3D color;

        /// <summary>
        /// All units belonging to the player.
        /// </summary>
        protected List<UnitBase> units;
        /// <summary>
        /// Player is controlled locally by the human.
        /// </summary>
        protected bool humanControlled;
        /// <summary>
        /// The player is controlled by the engine.
        /// </summary>
        protected bool computerControlled;
        /// <summary>
        /// The counter to keep track of when to update selection.
        /// </summary>
        protected int controlCounter = 0;
        /// <summary>
        /// Tells if the last call to selectUnit has changed the selection status of any unit of the player.
        /// </summary>
        protected bool selectionChanged = false;
        /// <summary>
        /// Tells if the player is in the control loop.
        /// </summary>
        protected bool inControlLoop = false;
        /// <summary>
        /// Bare mineral resources owned by the player.
        /// </summary>
        protected Warehouse resources;
        /// <summary>
        /// Current external selection.
        /// </summary>
        protected UnitBase externalSelection = null;
        /// <summary>
        /// Holds a selection flag for every owned unit: added in doAddUnit, removed in
        /// removeDeadUnits. showUnits and the selection methods index it directly, so an owned unit
        /// missing here makes them throw KeyNotFoundException.
        /// </summary>
        protected Dictionary<UnitBase, bool> selectionData = new Dictionary<UnitBase, bool>();
        /// <summary>
        /// A snapshot of the units flagged true in selectionData, rebuilt by updateSelectionList.
        /// Between rebuilds it can differ from selectionData, for example after
        /// selectRangeFromSelected.
        /// </summary>
        protected List<UnitBase> selectedUnits = new List<UnitBase>();
        /// <summary>
        /// Collects units passed to addUnit while control is iterating units. control adds them
        /// before its next unit loop, because changing a List inside its foreach makes the
        /// enumerator throw.
        /// </summary>
        protected List<UnitBase> pendingUnitAdds = new List<UnitBase>();
        protected RTSEngineBase hoster;
        /// <summary>
        /// Owner team -1 is what the targeting, command and statistics code treat as unowned units.
        /// </summary>
        protected int team = -1;
        /// <summary>
        /// Used as a set: every value stored is true. refreshVisibilityInfo rebuilds it and
        /// addToVisible extends it.
        /// </summary>
        protected Dictionary<UnitBase, bool> visibleExternalUnits =
            new Dictionary<UnitBase, bool>();
        protected bool networkPlayer;
        protected int uid;
        public abstract void showUI(TextDrawFunc td, object userData);
        public abstract void updateGUI(object updateGUIData);
        protected internal abstract void onAttack();

        /// <summary>
        /// Called when an alive player is defated.
        /// </summary>
        protected abstract void onDefate();

        public static PlayerBase getPlayerById(int id)
        {
            return staticPlayerStorage[id];
        }

        public int getId()
        {
            return uid;
        }
        public bool getHumanControlled()
        {
            return humanControlled;
        }
        public bool getComputerControlled()
        {
            return computerControlled;
        }

        /// <summary>
        /// Creates a player.
        /// </summary>
        /// <param name="name">Name of the player.</param>
        /// <param name="color">Determines the color of the side's units in RGB.</param>
        /// <param name="hc">Player is controlled locally by the human.</param>
        /// <param name="cc">Player is controlled by the engine.</param>
        /// <param name="net">Player is controlled over the network.</param>
        /// <param name="team">Team id of the player. Nearly only used for diplomacy.</param>
        public PlayerBase(string name, Vector3D color,
            bool hc, bool cc, bool net, int team)
            : this(name, color, hc, cc, net, team, autoId)
        {
            autoId++;
        }

        private Fixed scoreCache;
        /// <summary>
        /// Holds the defeat state seen by the previous control call. Starting at true means
        /// onDefate fires only after at least one reading of not defeated.
        /// </summary>
        private bool pDefated = true;
        public int defateRefreshInterval = 1000;
        public uint scoreRefreshInterval = 1000;
        /// <summary>
        /// isDefated and getScore cache their results against these Environment.TickCount stamps.
        /// The defeat cache starts true and is stamped at construction. So for the first
        /// defateRefreshInterval milliseconds (1000 by default), isDefated(false) reports true even
        /// when finished units exist.
        /// </summary>
        private int defatedQueryGTC = Environment.TickCount;
        private bool defatedCache = true;
        private int scoreQueryGTC = Environment.TickCount;
        public PlayerBase(string name, Vector3D color,
            bool hc, bool cc, bool net, int team, int id)
        {
            staticPlayerStorage[id] = this;
            
            this.uid = id;

            this.name = name;
            this.color = color;
            this.team = team;

            units = new List<UnitBase>();
            humanControlled = hc;
            computerControlled = cc;
            networkPlayer = net;
        }

        /// <summary>
        /// Adds a unit to the owned unit list.
        /// Also adds it to the static universe.
        /// </summary>
        public void addUnit(UnitBase u)
        {
            // Deferring keeps units unchanged while control's foreach runs over it; an addUnit
            // call made from inside a unit's control call ends up in pendingUnitAdds.
            if (inControlLoop)
            {
                pendingUnitAdds.Add(u);
                return;
            }
            else
            {
                doAddUnit(u);
            }
        }

        /// <summary>
        /// Shows all owned units.
        /// </summary>
        public void showUnits()
        {
            // Other players' visible units are drawn highlighted only when one is the external
            // selection; own units use their selectionData flag.
            foreach (KeyValuePair<UnitBase, bool> pair in visibleExternalUnits)
            {
                pair.Key.show(externalSelection == pair.Key);
            }
            
            foreach (UnitBase u in units)
            {
                u.show(selectionData[u]);
            }
        }

        /// <summary>
        /// This function is called periodically to execute the player's algorithm.
        /// Mainly calls appropriate members of all units owned by the player.
        /// </summary>
        public void control()
        {
            // The order matters: AI first, then the defeat check, the periodic selection refresh,
            // the flush of deferred additions, and only then unit control with inControlLoop set,
            // so that addUnit defers.
            if (computerControlled)
            {
                global::CSpaceEngine.AISystem.controlPlayer(this);
            }
            controlCounter++;
            bool defated = isDefated(false);
            // onDefate runs once, on the call where the defeat state turns true after having been
            // false. Because isDefated is cached, the change can be noticed up to
            // defateRefreshInterval milliseconds late.
            if (!pDefated)
            {
                if (defated)
                {
                    onDefate();
                }
            }
            pDefated = defated;
            // controlCounter cycles from 1 to 5 and is reset at 5, so the list is rebuilt on calls
            // 5, 10, 15 and so on.
            if (controlCounter % SELECTION_UPDATE_IN_FRAMES == 0)
            {
                updateSelectionList();
                controlCounter = 0;
            }
            foreach (UnitBase u in pendingUnitAdds)
            {
                doAddUnit(u);
            }
            pendingUnitAdds.Clear();
            inControlLoop = true;
            foreach (UnitBase u in units)
            {
                u.control();
            }
            inControlLoop = false;
        }

        private void doAddUnit(UnitBase u)
        {
            // Adding a unit that is already a key of selectionData throws ArgumentException, since
            // Dictionary.Add rejects duplicate keys.
            units.Add(u); 
            selectionData.Add(u, false);
            UnitBase.addToStaticStorage(u);
        }

        protected void updateSelectionList()
        {
            // Rebuilt from scratch in selectionData's enumeration order; selectRangeFromSelected
            // indexes into this order.
            selectedUnits.Clear();
            foreach (KeyValuePair<UnitBase, bool> item in selectionData)
            {
                if (item.Value) selectedUnits.Add(item.Key);
            }
        }
        public Vector3D getColor()
        {
            return color;
        }

        /// <summary>
        /// Selects a rectangle area.
        /// </summary>
        public void selectUnits(Vector3D corner1, Vector3D corner2, SelectFunc sf)
        {
            // Order corners in a canonical form
            // from left-low to top-right
            double temp;
            if (corner2.x < corner1.x)
            {
                temp = corner1.x;
                corner1.x = corner2.x;
                corner2.x = temp;
            }
            if (corner2.y < corner1.y)
            {
                temp = corner1.y;
                corner1.y = corner2.y;
                corner2.y = temp;
            }

            Dictionary<Type, SoundPosCalculationStruct> spcs = new Dictionary<Type, SoundPosCalculationStruct>();
            SoundPosCalculationStruct tmpss = new SoundPosCalculationStruct();
            bool inSelect;
            bool doSelect;
            Type t;
            foreach (UnitBase u in units)
            {
                inSelect = u.intersectRectangle(corner1, corner2);
                // sf receives whether the unit lies in the rectangle and whether it is selected
                // now, and returns the new flag. For example, src || dst adds to the selection,
                // while src alone replaces it.
                doSelect = sf(inSelect, selectionData[u]);
                if (doSelect)
                {
                    t = u.GetType();
                    // One entry per exact unit type means one selection sound per type. The entry
                    // is a class instance, so changes made through tmpss update the stored entry
                    // without writing it back.
                    if (spcs.ContainsKey(u.GetType()))
                    {
                        tmpss = spcs[t];
                        // Keeps a running mean of positions. With units of one type at x = 0, 4
                        // and 8, the mean goes 0, then (0*1+4)/2 = 2, then (2*2+8)/3 = 4.
                        tmpss.p = (tmpss.p * tmpss.count + u.getPosition()) / (tmpss.count + 1);
                        tmpss.count++;
                    }
                    else
                    {
                        tmpss = new SoundPosCalculationStruct();
                        tmpss.count = 1;
                        tmpss.p = u.getPosition();
                        tmpss.unit = u;
                        spcs[t] = tmpss;
                    }
                }
                selectionData[u] = doSelect;
            }

            SoundPosCalculationStruct tp;
            foreach (KeyValuePair<Type, SoundPosCalculationStruct> toPlay in spcs)
            {
                tp = toPlay.Value;
                // The sound is emitted by the first unit of that type that was seen, at the mean
                // position of all of them.
                tp.unit.emitSelectionSoundAt(tp.p);
            }

            selectionChanged = true;
            updateSelectionList();
        }

        /// <summary>
        /// This function gives a "magical" command to the specified selected unit.
        /// This function does task targeting:
        /// Containing units will have higher priority than the unconstructed ones.
        ///     (regardless of sizes)
        /// </summary>
        public void issueCommandFor(Vector3D target, UnitBase unit)
        {
            // Applies the command to this one unit directly through giveCommandTo, without
            // building a CommandStruct.
            UnitBase targetUnit = getTargetUnit(target);
            giveCommandTo(unit, target, targetUnit);
        }

        /// <summary>
        /// "Magical" world coord -> unit mapping for commands.
        /// See description at issueCommandFor function.
        /// </summary>
        private UnitBase getTargetUnit(Vector3D target)
        {
            // Candidates are the visible external units and the own units that contain the point.
            // Four passes pick the smallest by getSize from the first category that has any
            // member: units of another team that is not -1; then unowned harvestable units; then
            // same-team deposit places; then same-team units below max HP. Example: an enemy of
            // size 3 overlapping a resource of size 1 yields the enemy. Returns null when nothing
            // matches.
            UnitBase targetUnit = null;
            List<UnitBase> potentialTargets = new List<UnitBase>();
            foreach (KeyValuePair<UnitBase, bool> pair in visibleExternalUnits)
            {
                if (pair.Key.pointInMe(target.x, target.y))
                {
                    potentialTargets.Add(pair.Key);
                }
            }
            foreach (UnitBase u in units)
            {
                if (u.pointInMe(target.x, target.y))
                {
                    potentialTargets.Add(u);
                }
            }
            int team;
            double found = double.PositiveInfinity;
            foreach (UnitBase u in potentialTargets)
            {
                team = u.getOwner().getTeam();
                if (team != this.team && team != -1 && u.getSize() < found)
                {
                    found = u.getSize();
                    targetUnit = u;
                }
            }
            if (targetUnit != null) return targetUnit;
            found = double.PositiveInfinity;
            int team2;
            foreach (UnitBase u in potentialTargets)
            {
                team2 = u.getOwner().getTeam();
                if (team2 == -1 && u.isHarvestable() && u.getSize() < found)
                {
                    found = u.getSize();
                    targetUnit = u;
                }
            }
            if (targetUnit != null) return targetUnit;
            found = double.PositiveInfinity;
            int team3;
            foreach (UnitBase u in potentialTargets)
            {
                team3 = u.getOwner().getTeam();
                // The same-team passes also accept teammates' units, because those are always in
                // visibleExternalUnits.
                if (team3 == this.team && u.isDepositPlace()
                    && u.getSize() < found)
                {
                    found = u.getSize();
                    targetUnit = u;
                }
            }
            if (targetUnit != null) return targetUnit;
            found = double.PositiveInfinity;
            int team4;
            foreach (UnitBase u in potentialTargets)
            {
                team4 = u.getOwner().getTeam();
                if (team4 == this.team && !u.atMaxHP()
                    && u.getSize() < found)
                {
                    found = u.getSize();
                    targetUnit = u;
                }
            }
            return targetUnit;
        }

        public IssueCommandStruct? issueCommand(Vector3D target)
        {
            // Only a human-controlled player builds commands; other players get null.
            if (!humanControlled) return null;
            UnitBase targetUnit = getTargetUnit(target);

            bool hasDestructive = false;
            bool hasAttack = false;
            bool hasGather = false;
            bool hasReturn = false;
            UnitBase.Action? action = UnitBase.Action.MOVING;
            Dictionary<UnitBase.Action, List<int>> lu =
                new Dictionary<UnitBase.Action, List<int>>();
            // Selected units are grouped by the action testCommand predicts for them, giving one
            // CommandStruct per kind of action. Each carries its group's unit ids plus the shared
            // target and targetUnitId, which is -1 when no unit is targeted.
            foreach (UnitBase unit in selectedUnits)
            {
                UnitBase.Action a = testCommand(unit, target, targetUnit);
                if (!lu.ContainsKey(a))
                {
                    lu[a] = new List<int>();
                }
                lu[a].Add(unit.getId());

                hasGather = hasGather || a == UnitBase.Action.GATHER;
                hasDestructive = hasDestructive || a == UnitBase.Action.BUILD;
                hasAttack = hasAttack || a == UnitBase.Action.ATTACKING;
                hasReturn = hasReturn || a == UnitBase.Action.RETURN;
            }
            List<CommandStruct> cl = new List<CommandStruct>();
            foreach (KeyValuePair<UnitBase.Action, List<int>> pair in lu)
            {
                CommandStruct cs = new CommandStruct();
                cs.actionType = pair.Key;
                cs.eventAt = 0;
                cs.selectedUnitIds = pair.Value.ToArray();
                cs.target = target;
                cs.targetUnitId = targetUnit == null ? -1 : targetUnit.getId();
                cl.Add(cs);
            }
            // The returned action is the first present in the order ATTACKING, GATHER, BUILD,
            // RETURN, otherwise MOVING. Example: two units that can attack plus one that cannot
            // give two CommandStructs (ATTACKING and MOVING) and the action ATTACKING. An empty
            // selection gives no CommandStructs and MOVING.
            if (hasAttack)
            {
                action = UnitBase.Action.ATTACKING;
            }
            else if (hasGather)
            {
                action = UnitBase.Action.GATHER;
            }
            else if (hasDestructive)
            {
                action = UnitBase.Action.BUILD;
            }
            else if (hasReturn)
            {
                action = UnitBase.Action.RETURN;
            }
            return new IssueCommandStruct()
            {
                action = action.Value,
                commandStructs = cl.ToArray()
            };
        }

        private UnitBase.Action giveCommandTo(UnitBase unit, Vector3D target, UnitBase targetUnit)
        {
            // Tries the start call that fits the target; when that call returns false, the unit
            // moves to the target point instead. testCommand follows the same branches, with can*
            // queries in place of the start* calls.
            UnitBase.Action act = UnitBase.Action.IDLE;
            if (targetUnit != null)
            {
                int tt = targetUnit.getOwner().getTeam();
                // An unowned unit that is not harvestable skips this branch. Unless this player's
                // team is also -1, it reaches the attack branch below.
                if (tt == -1 && targetUnit.isHarvestable())
                {
                    bool ret = unit.startGather(targetUnit);
                    act = UnitBase.Action.GATHER;
                    if(ret) return act;
                }
                else if (tt == this.team)
                {
                    // A same-team deposit place is used for returning only when it is finished and
                    // the unit carries resources. Otherwise a damaged target is repaired, and an
                    // undamaged one means moving.
                    if (targetUnit.isDepositPlace() && !targetUnit.underConstruction() && unit.hasResources())
                    {
                        bool ret = unit.startReturn(targetUnit);
                        act = UnitBase.Action.RETURN;
                        if(ret) return act;
                    }
                    else if (!targetUnit.atMaxHP())
                    {
                        bool ret = unit.startRepair(targetUnit);
                        act = UnitBase.Action.BUILD;
                        if(ret) return act;
                    }
                }
                else if (tt != this.team)
                {
                    bool ret = unit.startAttack(targetUnit);
                    act = UnitBase.Action.ATTACKING;
                    if(ret) return act;
                }
            }
            unit.startMoveTo(target);
            return UnitBase.Action.MOVING;
        }

        private UnitBase.Action testCommand(UnitBase unit, Vector3D target, UnitBase targetUnit)
        {
            UnitBase.Action act = UnitBase.Action.IDLE;
            if (targetUnit != null)
            {
                int tt = targetUnit.getOwner().getTeam();
                if (tt == -1 && targetUnit.isHarvestable())
                {
                    bool ret = unit.canGatherThat(targetUnit);
                    act = UnitBase.Action.GATHER;
                    if(ret) return act;
                }
                else if (tt == this.team)
                {
                    if (targetUnit.isDepositPlace() && !targetUnit.underConstruction() && unit.hasResources())
                    {
                        bool ret = unit.canReturnThere(targetUnit);
                        act = UnitBase.Action.RETURN;
                        if (ret) return act;
                    }
                    else if (!targetUnit.atMaxHP())
                    {
                        bool ret = unit.canRepairThat(targetUnit);
                        act = UnitBase.Action.BUILD;
                        if (ret) return act;
                    }
                }
                else if (tt != this.team)
                {
                    bool ret = unit.canAttack();
                    act = UnitBase.Action.ATTACKING;
                    if(ret) return act;
                }
            }
            return UnitBase.Action.MOVING;
        }

        public int getTeam()
        {
            return team;
        }

        /// <summary>
        /// Keeps selected only the units at indices p to q-1 of selectedUnits; for example, p = 2
        /// and q = 4 keep the third and fourth. selectedUnits itself is not rebuilt, so it still
        /// lists the old selection until the next updateSelectionList.
        /// </summary>
        protected void selectRangeFromSelected(int p, int q)
        {
            for (int i = 0; i < selectedUnits.Count; i++)
            {
                selectionData[selectedUnits[i]] = p <= i && i < q;
            }
            selectionChanged = true;
        }

        protected void filterSelectedByType(Type type)
        {
            // Compares exact runtime types, so subclasses of type are deselected as well.
            foreach(UnitBase u in selectedUnits)
            {
                selectionData[u] = u.GetType() == type;
            }
            updateSelectionList();
            selectionChanged = true;
        }

        protected void stopSelectedUnits()
        {
            // The stop is queued through hoster, so setEngine must have been called first. A
            // target of NULL and a targetUnitId of -1 mean there is no target.
            CommandStruct cs = new CommandStruct();
            cs.actionType = UnitBase.Action.STOP;
            cs.relatedPlayerId = uid;
            cs.selectedUnitIds = new int[selectedUnits.Count];
            int i = 0;
            foreach (UnitBase u in selectedUnits)
            {
                cs.selectedUnitIds[i++] = u.getId();
            }
            cs.target = VectorFixed.NULL;
            cs.targetUnitId = -1;
            hoster.addToPending(cs);
        }

        public void forceUpdateGUI(object updateGUIData)
        {
            selectionChanged = true;
            updateGUI(updateGUIData);
        }
        public UnitBase pointInUnit(Vector3D worldCoord)
        {
            // minDistance holds the smallest unit size found so far, so the smallest own unit
            // containing the point wins. Other players' units are not searched.
            double minDistance = double.MaxValue;
            UnitBase found = null;
            foreach (UnitBase u in units)
            {
                if (u.pointInMe(worldCoord.x, worldCoord.y)
                    && u.getSize() < minDistance)
                {
                    found = u;
                    minDistance = u.getSize();
                }
            }
            return found;
        }

        public Warehouse getResources()
        {
            return resources;
        }
        public void setExternalSelection(UnitBase u)
        {
            // Only a unit in visibleExternalUnits can be the external selection; null or any other
            // unit, including an own unit, clears it.
            if (u == null ||
                !isUnitVisible(u))
            {
                externalSelection = null;
                return;
            }
            externalSelection = u;
        }
        public bool isUnitVisible(UnitBase unit)
        {
            return visibleExternalUnits.ContainsKey(unit);
        }

        public UnitBase getNearestDepositPlace(Vector3D v)
        {
            double minD = double.PositiveInfinity;
            UnitBase ret = null;
            foreach (UnitBase u in units)
            {
                if (!u.underConstruction() && u.isDepositPlace())
                {
                    Vector3D diff = u.getPosition() - v;
                    // Uses squared planar distance, ignoring z and skipping the square root;
                    // ordering by squares finds the same nearest unit. Returns null when no
                    // finished deposit place exists.
                    double tsq = diff.x * diff.x + diff.y * diff.y;
                    if (tsq < minD)
                    {
                        ret = u;
                        minD = tsq;
                    }
                }
            }
            return ret;
        }

        public void removeDeadUnits()
        {
            bool deletedSomething = false;
            // Walking backwards keeps RemoveAt from shifting units not yet visited. onDeath runs
            // before the unit leaves the lists.
            for (int i = units.Count - 1; i >= 0; i--)
            {
                if (units[i].isDead())
                {
                    deletedSomething = true;
                    units[i].onDeath();
                    selectedUnits.Remove(units[i]);

                    bool dummy;
                    // NOTHING can be removed while an enumeration on the Dictionary is active.
                    if (selectionData.TryGetValue(units[i], out dummy))
                    {
                        selectionData.Remove(units[i]);
                    }
                    units.RemoveAt(i);
                }
            }
            if (deletedSomething) selectionChanged = true;
        }
        public void suggestRecacheAttributes()
        {
            foreach (UnitBase u in units)
            {
                u.recacheAttributes(this);
            }
        }

        public void refreshVisibilityInfo(ReadOnlyCollection<PlayerBase> others)
        {
            // Rebuilt from nothing on each call, so units added by addToVisible last only until
            // the next refresh.
            visibleExternalUnits.Clear();
            bool found = false;
            foreach (PlayerBase p in others)
            {
                if (p != this)
                {
                    foreach (UnitBase externalUnit in p.units)
                    {
                        // Teammates' units are always visible.
                        if (p.team == team)
                        {
                            visibleExternalUnits[externalUnit] = true;
                        }
                        else if (!externalUnit.underConstruction() || !(externalUnit.getHitPoints() == Fixed.ZERO))
                        {
                            found = false;
                            foreach (UnitBase ownUnit in units)
                            {
                                Fixed losSq = ownUnit.getCurrentLineOfSight();
                                // Own units with zero line of sight, or still under construction,
                                // see nothing. Distances are compared squared: with a line of
                                // sight of 5 the limit is 25, and an offset of (3,4) gives 9+16 =
                                // 25, which counts as in sight.
                                if (losSq != Fixed.ZERO && !ownUnit.underConstruction())
                                {
                                    losSq *= losSq;
                                    VectorFixed vec = ownUnit.getPosition() - externalUnit.getPosition();
                                    if (vec * vec <= losSq)
                                    {
                                        if (!found)
                                        {
                                            visibleExternalUnits[externalUnit] = true;
                                            found = true; // Mark this unit visible only once.
                                        }
                                        // For a unit that is not auto-attackable, the scan stops
                                        // at the first own unit that sees it. Otherwise every own
                                        // unit that sees it is asked to attack if idle.
                                        if (!externalUnit.isAutoAttackable()) break;
                                        ownUnit.attackIfIsIdle(externalUnit);
                                    }
                                }
                            } // end inner loop
                        }
                    } // end outer loop
                }
            }
        }

        internal void giveAutoAttackTarget(UnitBase u)
        {
            // Compares attack range squared, and zero range means no auto-attack. It takes the
            // first qualifying visible unit in dictionary enumeration order, not the nearest.
            // Teams are compared with u's owner rather than with this player.
            if (u.underConstruction()) return;
            Fixed r2 = u.range;
            r2 *= r2;
            if (r2 == Fixed.ZERO) return;
            foreach (KeyValuePair<UnitBase, bool> c in visibleExternalUnits)
            {
                UnitBase bs = c.Key;
                if (!bs.isDead() &&
                    bs.getOwner().getTeam() != u.getOwner().getTeam() &&
                    bs.isAutoAttackable())
                {
                    VectorFixed d = u.getPosition() - bs.getPosition();
                    if (d * d <= r2)
                    {
                        u.attackIfIsIdle(bs);
                        return;
                    }
                }
            }
        }

        public void addToVisible(UnitBase unit)
        {
            visibleExternalUnits[unit] = true;
        }

        /// <summary>
        /// Builds the command but does not queue it. With no selected units, only selectedUnitIds
        /// is set, to an empty array, and the other fields keep their defaults.
        /// </summary>
        public CommandStruct setRallyPoint(VectorFixed worldCoord)
        {
            CommandStruct cmd = new CommandStruct();
            List<int> l = new List<int>();
            foreach (UnitBase u in selectedUnits)
            {
                cmd.actionType = UnitBase.Action.SETTINGRALLYPOINT;
                cmd.eventAt = 0;
                cmd.target = worldCoord;
                cmd.targetUnitId = -1;
                l.Add(u.getId());
            }
            cmd.selectedUnitIds = l.ToArray();
            return cmd;
        }

        public void associateGroup(int p)
        {
            // Clearing group p from every own unit first makes the group exactly the current
            // selection. 0 is the no-group value that selectGroup ignores.
            foreach (UnitBase u in units)
            {
                if (u.getGroupNumber() == p)
                {
                    u.setGroupNumber(0);
                }
            }
            foreach (UnitBase u in selectedUnits)
            {
                u.setGroupNumber(p);
            }
        }

        public void selectGroup(int p, SelectFunc sf)
        {
            if (p == 0) return;
            foreach (UnitBase u in units)
            {
                // sf receives group membership as src, the same contract as in selectUnits.
                selectionData[u] = sf(u.getGroupNumber() == p, selectionData[u]) ;
            }
            updateSelectionList();
            selectionChanged = true;
        }

        public void deleteOneSelected()
        {
            // Only the first entry of selectedUnits is destroyed, through a SELFDESTRUCT command
            // queued on hoster.
            if (selectedUnits.Count < 1) return;
            CommandStruct cs = new CommandStruct();
            cs.selectedUnitIds = new int[1];
            cs.selectedUnitIds[0] = selectedUnits[0].getId();
            cs.actionType = UnitBase.Action.SELFDESTRUCT;
            cs.target = selectedUnits[0].getPosition();
            hoster.addToPending(cs);
        }

        /// <summary>
        /// Selects own units of the exact type of the own unit under point, but only those whose
        /// positions lie inside c1 to c2, bounds included. Unlike selectUnits, the corners are not
        /// reordered, so c1 must be the low corner. Nothing happens when point is over no own unit.
        /// </summary>
        public void selectSameTypeInArea(Vector3D c1, Vector3D c2, Vector3D point, SelectFunc sf)
        {
            UnitBase target = pointInUnit(point);
            if(target == null) return;
            Type t = target.GetType();
            bool doSelect;
            Vector3D pos;
            foreach(UnitBase u in units)
            {
                doSelect = true;
                if (u.GetType() != t)
                {
                    doSelect = false;
                }
                else
                {
                    pos = u.getPosition();
                    if (c1.x > pos.x || c2.x < pos.x ||
                        c1.y > pos.y || c2.y < pos.y)
                    {
                        doSelect = false;
                    }
                }
                selectionData[u] = sf(doSelect, selectionData[u]);
            }
            selectionChanged = true;
            updateSelectionList();
        }
        public string getName()
        {
            return name;
        }

        /// <summary>
        /// Draws a text at the given position.
        /// </summary>
        public delegate void TextDrawFunc(string str, float x, float y, object userData);

        public bool getNetworkControlled()
        {
            return networkPlayer;
        }
        /// <summary>
        /// Selects all units for who the functions returns true.
        /// </summary>
        public delegate bool SelectFunc(bool src, bool dst);

        private class SoundPosCalculationStruct
        {
            public int count;
            public Vector3D p;
            public UnitBase unit;
        }

        private const float TEXTSTEP = 0.06f;
        // Common controls' coordinates and dimensions
        private const double CONTROLS_X = -0.9;
        private const double QUEUE_CONTROLS_X = +0.55;
        private const double CONTROLS_Y = -0.85;
        private const double SPACING = 0.07;
        private const double BUTTON_WIDTH = 0.4;
        private const double BUTTON_HEIGHT = 0.05;

        // Cancel button for the queue
        private const double CANCEL_BUTTON_WIDTH = 0.1;
        private const double CANCEL_BUTTON_X = -0.4;
        private const double CANCEL_BUTTON_Y = -0.35;

        public void setEngine(RTSEngineBase hoster)
        {
            this.hoster = hoster;
        }
        public RTSEngineBase getEngine()
        {
            return hoster;
        }

        public bool takeItsCost(UnitBase unit)
        {
            return resources.transferResources(null, unit.cost);
        }

        public bool canAfford(UnitBase u)
        {
            return resources.hasEnoughResources(u.cost);
        }

        public void reset()
        {
            units.Clear();
            selectedUnits.Clear();
            selectionData.Clear();
            visibleExternalUnits.Clear();
            // Within this class, resources is assigned only here. canAfford, takeItsCost and
            // getScore therefore depend on reset having run.
            resources = new Warehouse(new Fixed[] { 1000, 1000 });
        }

        public override string ToString()
        {
            return String.Format("{0} #{1}", name, uid);
        }

        public void setName(string name)
        {
            this.name = name;
        }

        internal class PlayerStatistics
        {
            public Dictionary<Type, int> unitStatistics;
            public Warehouse harvestableResourcesInSight;
            /// <summary>
            /// Counts own units per exact type. It also totals the content of every visible unowned
            /// unit into one Warehouse: each content is wrapped in a new Warehouse, which
            /// transferAll moves into the total.
            /// </summary>
            public PlayerStatistics(PlayerBase from)
            {
                unitStatistics = new Dictionary<Type, int>();
                foreach (UnitBase u in from.units)
                {
                    Type t = u.GetType();
                    if (!unitStatistics.ContainsKey(t))
                    {
                        unitStatistics[t] = 0;
                    }
                    unitStatistics[t]++;
                }
                harvestableResourcesInSight = new Warehouse();
                foreach (KeyValuePair<UnitBase, bool> pair in from.visibleExternalUnits)
                {
                    UnitBase u = pair.Key;
                    if (u.getOwner().getTeam() == -1)
                    {
                        Warehouse w = new Warehouse(u.getContent());
                        w.transferAll(harvestableResourcesInSight);
                    }
                }
            }
        }

        /// <summary>
        /// How a player is controlled, as RTSServer tells the clients in a PlayerDescriptor.
        /// </summary>
        public enum PlayerTypes
        {
            /// <summary>
            /// These values equal the PlayerDescriptor.playerType codes, so one converts to the
            /// other by a cast.
            /// </summary>
            HUMAN = NetworkPacket.PlayerDescriptor.HUMAN_CONTROLLED,
            AGENT = NetworkPacket.PlayerDescriptor.NETWORK_CONTROLLED
        }

        public struct IssueCommandStruct
        {
            public UnitBase.Action action;
            public CommandStruct[] commandStructs;
        }

        internal void constrainUnitsInMap(Fixed mapSize)
        {
            foreach (UnitBase u in units)
            {
                u.constrainInMap(mapSize);
            }
        }

        internal VectorFixed getAnUnitPosition()
        {
            // With no units, the default VectorFixed is returned.
            if (units.Count > 0)
            {
                return units[0].getPosition();
            }
            else
            {
                return new VectorFixed();
            }
        }

        internal ReadOnlyCollection<UnitBase> getUnits()
        {
            // AsReadOnly wraps the live list, so later changes show through it.
            return units.AsReadOnly();
        }

        internal ICollection<UnitBase> getVisibleUnits()
        {
            // Returns the live key collection. It changes on the next refresh, and enumerating it
            // while refreshVisibilityInfo runs throws.
            return visibleExternalUnits.Keys;
        }

        internal Dictionary<Type, bool> getOwnUnitTypes()
        {
            Dictionary<Type, bool> d = new Dictionary<Type, bool>();
            foreach (UnitBase u in units)
            {
                if (!u.underConstruction())
                {
                    d[u.GetType()] = true;
                }
            }
            return d;
        }

        public Fixed getScore(bool now)
        {
            // Recomputes only when now is true or scoreRefreshInterval milliseconds have passed
            // since the last computation. The score is the bare resource sum plus the full cost of
            // every finished unit. For example, resources summing 500 and two finished units
            // costing 100 and 50 each give 800.
            if (!now && scoreQueryGTC + scoreRefreshInterval > Environment.TickCount)
            {
                return scoreCache;
            }
            scoreQueryGTC = Environment.TickCount;
            Fixed value = resources.getSumResources(); // bare materials
            foreach (UnitBase u in units)
            {
                if (!u.underConstruction())
                {
                    foreach (Fixed f in u.cost)
                        value += f;
                }
            }
            scoreCache = value;
            return value;
        }

        public bool isDefated(bool now)
        {
            // Uses the same caching as getScore. A player counts as defeated when it has no
            // finished unit, so an empty list and a list of only unfinished units both give true.
            if (!now && defatedQueryGTC + defateRefreshInterval > Environment.TickCount)
            {
                return defatedCache;
            }
            defatedQueryGTC = Environment.TickCount;
            bool isEmpty = true;
            foreach (UnitBase u in units)
            {
                if (!u.underConstruction())
                {
                    isEmpty = false;
                    break;
                }
            }
            defatedCache = isEmpty;
            return defatedCache;
        }
    }
}
