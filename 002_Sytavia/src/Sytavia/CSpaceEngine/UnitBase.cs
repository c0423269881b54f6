using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sytavia.MathStuff;
using Sytavia.CSpaceEngine.FixedArithmetic;

namespace Sytavia.CSpaceEngine
{
	/// <summary>
	/// Az összes igazán mozgó dolog őse.
	/// </summary>
	public abstract class UnitBase : ITrainable, ICloneable
	{
		public const int UNDERATTACKTIMER = 100;
		
		#region Instance members
		
		/// <summary>
		/// Az egység pozíciója.
		/// </summary>
		protected VectorFixed position;
		
		/// <summary>
		/// Az egység céljának pozíciója (ha mozog az egység).
		/// </summary>
		protected VectorFixed target;
		
		/// <summary>
		/// Az egység célegysége (ha támad vagy javít vagy gyüjt, ez alapján lehet emelni az
		/// egység pozícióját).
		/// </summary>
		protected UnitBase targetUnit;
		
		/// <summary>
		/// Második célegység, ha az egységnek két célegysége is van (leginkább visszatérésnél
		/// kellemes).
		/// </summary>
		protected UnitBase targetUnit2;
		
		/// <summary>
		/// Az egység akciója.
		/// </summary>
		protected Action action;
		
		/// <summary>
		/// Az egység iránya.
		/// </summary>
		protected Fixed angle;
		
		/// <summary>
		/// Az egységet irányító tulajdonos.
		/// </summary>
		protected PlayerBase owner;
		
		/// <summary>
		/// Az egység lendülete.
		/// </summary>
		protected VectorFixed impulse;

		/// <summary>
		/// Holtan, ha igaz ez az egység.
		/// A holtakat a distroy-ban szedjük ki a listából.
		/// </summary>
		protected bool dead;
		
		/// <summary>
		/// Folyamatban lévő építkezés, az egységnek egyszerre vagy 0 vagy 1 darab
		/// építkezése lehet.
		/// </summary>
		protected ITrainable training;
		
		/// <summary>
		/// Az építkezés pillanatnyi progresszusa.
		/// </summary>
		protected int trainingProgress;
		
		/// <summary>
		/// Az építkezéshez szükséges tulajdonképpeni idő.
		/// </summary>
		protected int trainingTimeTotal;
			
		/// <summary>
		/// Ha igaz, akkor ez az egység csak egy lerakás alatt álló építmény, és a logika nem foglalkozik igazán vele.
		/// </summary>
		protected bool beingConstructed;
		
		/// <summary>
		/// Pillanatnyi elérhető látókör.
		/// </summary>
		protected Fixed lineOfSight;
		
		/// <summary>
		/// Meg van-e adva pillanatnyi fődestináció.
		/// </summary>
		protected bool rallyPointSet;
		
		/// <summary>
		/// Ha igaz, akkor a jelenlegi építkezési sor végén ismét ugyanúgy fog építkezni ez az
		/// egység.
		/// </summary>
		protected bool repeatQueue;
		
		/// <summary>
		/// Csapatszám.
		/// </summary>
		protected int troopNumber;

		/// <summary>
		/// Akkor igaz, ha az egység épp megállás folyamatában van.
		/// </summary>
		protected bool stopping;
		
		/// <summary>
		/// Ha igaz, akkor az egység most ennek az egységgel building action-je szerint van.
		/// </summary>
		protected bool builds;
		
		/// <summary>
		/// Ha igaz, akkor az egység most ennek az egységgel gather action-je szerint van.
		/// </summary>
		protected bool gathers;

		/// <summary>
		/// Pillanatnyi szoros utáni idő. Ha eléri a nullát, akkor újratölt.
		/// </summary>
		protected int cooldownRemaining;

		/// <summary>
		/// Atámára hátralévő idő. Ha eléri a nullát, az egység "belefullad"
		/// a névtelen mélybe.
		/// </summary>
		protected int lifeTimeRemaining;
		
		/// <summary>
		/// Az objektumhoz csatolt user adat. 
		/// </summary>
		protected object userData;
		
		/// <summary>
		/// Az egység egyedi azonosítója.
		/// </summary>
		protected int uid;
		
		#endregion


		#region Pillanatnyi jellemzők
		
		protected Fixed size;
		protected Fixed hitPoints;
		protected Fixed maxHitPoints;
		protected internal Fixed acceleration;
		protected UnitBase weapon;
		protected Fixed damage;
		protected Fixed coolDownTime;
		protected bool internalBuilt;
		protected internal bool selfDestructive;
		protected internal bool cHarvest;
		protected internal bool cBuild;
		protected internal bool cAttack;
		protected Fixed fusionArmor;
		protected Fixed opticalArmor;
		protected Fixed electricArmor;
		protected Fixed normalArmor;
		protected Fixed trainingTime;
		protected bool harvestable;
		protected internal bool depositPlace;
		protected internal Fixed turnSpeed;
		protected string unitName;
		protected internal List< ITrainable > trains;
		protected internal Fixed[] cost;
		protected Fixed capacity;
		protected Fixed workRate;
		protected internal Fixed range;
		protected DamageType damageType;
		protected bool aimNeeded;
		protected bool limitedLifetime;
		protected Fixed lifeTime;
		protected Fixed projectileSpeed;
		protected bool autoAttackable;
		protected bool isAutomaticAttack;
		
		/// <summary>
		/// A legutóbbi sebzés óta hátralévő idő, amíg az egység támadás alattinak számít.
		/// </summary>
		protected int underAttackTimer;

		#endregion

		#region Rajzolgatós dolgok
		/// <summary>
		/// Saját magát kirajzolgató függvény.
		/// </summary>
		/// <param name="asSelected">Ha igaz, akkor jelöltként rajzolgat.</param>
		public abstract void show( bool asSelected );
		
		public abstract Fixed getDamage();
		
		public abstract Fixed getSize();
		
		public abstract Fixed getMaxHitPoints();
		
		public abstract Fixed getAcceleration();
		
		public abstract UnitBase getWeapon();
		
		public abstract Fixed getCooldownTime();
		
		public abstract bool isDepositPlace();
		
		public abstract bool isInternalBuilt();
		
		public abstract bool isSelfDestructive();
		
		public abstract bool canHarvest();
		
		public abstract bool canBuild();
		
		public abstract bool canAttack();
		
		public abstract Fixed getFusionArmor();
		public abstract Fixed getOpticalArmor();
		public abstract Fixed getElectricArmor();
		public abstract Fixed getNormalArmor();
		public abstract Warehouse getStartingContent();

		public abstract Fixed[] getCost();
		public abstract bool isHarvestable();
		public abstract Fixed getTurnSpeed();
		public abstract string getName();
		
		public abstract object getSound();
		
		protected abstract List< ITrainable > getTrains();
		
		public abstract Fixed getWorkRate();
		
		public abstract Fixed getCapacity();
		
		public abstract Fixed getRange();
		
		public abstract DamageType getDamageType();
		
		public abstract bool doesAimNeeded();
		
		/// <summary>
		/// Ha negatív számot ad vissza, az olyan, mintha végtelen élettartama lenne az egységnek.
		/// </summary>
		public abstract Fixed getLifetime();
		
		public abstract Fixed getProjectileSpeed();
		
		public abstract bool isAutoAttackable();

		public abstract Fixed getLineOfSight();
		
		public abstract object getTexture();
		
		public abstract Fixed getTrainingTime();

		// Trained, a unit takes the time and the cost of its owner's upgrades.
		Fixed ITrainable.getTrainingTime()
		{
			return trainingTime;
		}

		Fixed[] ITrainable.getCost()
		{
			return cost;
		}
		
		/// <summary>
		/// Lejátssza azt a hangot, amit akkor szokott adni az objektum,
		/// ha lekerül selectbe.
		/// </summary>
		public abstract void emitSelectionSound();
		
		/// <summary>
		/// Kiírja magáról a statisztikákat UI-ra.
		/// </summary>
		/// <param name="td">
		/// Kirajzolgató cucc.
		/// </param>
		public abstract void drawMyStats( PlayerBase.TextDrawFunc td, bool forOwner );

		/// <summary>
		/// Lejátssza azt a hangot, amit akkor szokott adni az objektum,
		/// ha lekerül selectbe.
		/// </summary>
		public abstract void emitSelectionSoundAt( Vector3D vector3D );
		#endregion
		
		#region Objektum kezelő statikus dolgok
		
		/// <summary>
		/// Ez lesz a dolog megkülönböztető azonosítója, ezzel kapcsolunk
		/// egy klienséből másikba.
		/// </summary>
		public int getPrototypeId()
		{
			foreach ( KeyValuePair< int, UnitBase > pair in prototypes )
			{
				if ( GetType() == pair.Value.GetType() )
				{
					return pair.Key;
				}
			}
			throw new PrototypeNotFoundException("Az UnitBase.prototypes-hez nincs hozzáadva ez az objektumtípus. Enélkül az egység nem rakható le építendőként. A statikus konstruktorában adj az UnitBase.prototypes egy példányt ebből a típusból.");
		}
		
		public class PrototypeNotFoundException : Exception
		{
			public PrototypeNotFoundException(string str) : base(str)
			{}
		}
		
		public static UnitBase createUnitFromPrototypeId( int id, PlayerBase forPlayer )
		{
			if ( !prototypes.ContainsKey( id ) )
			{
				throw new PrototypeNotFoundException("A megadott id-hez nem tartozik prototípus, talán elfelejtetted hozzáadni a prototypes listából.");
			}
			UnitBase n = ( UnitBase )prototypes[ id ].CloneFor( forPlayer );
			return n;
		}
		
		#endregion



		#region Vezérlés
		

		
		/// <summary>
		/// Objektum-vezérlő logika.
		/// </summary>
		internal void control()
		{
			if ( dead )
			{
				return;
			}
			// All three counters drop every tick, even when unused, so they go negative. Code that
			// reads them compares with <= 0 or >= 0 rather than == 0 for that reason.
			cooldownRemaining--;
			lifeTimeRemaining--;
			underAttackTimer--;
			
			// Lifetime is only enforced when getLifetime() returned a non-negative value at
			// recache time; otherwise lifeTimeRemaining keeps decreasing without effect.
			if ( limitedLifetime )
			{
				if ( lifeTimeRemaining <= 0 )
				{
					dead = true;
					return;
				}
			}
			
			// Keeps angle in roughly [-PI, PI] by one wrap per tick. A jump larger than 2*PI, for
			// example from forcefullyTurn, takes several ticks to settle.
			if ( angle > Fixed.PI )
			{
				angle -= Fixed.PI2;
			}
			
			if ( angle < -Fixed.PI )
			{
				angle += Fixed.PI2;
			}
			
			// Momentum is applied before the construction check, so a unit still being constructed
			// keeps drifting if it has impulse, but takes no action.
			position += impulse * MOVEMENTPACE;
			
			if ( beingConstructed )
			{
				return;
			}
			
			switch ( action )
			{
				case Action.GATHER:
					doGather();
					break;
				case Action.RETURN:
					doReturn();
					break;
				case Action.MOVING:
					doMove();
					break;
				case Action.BUILD:
					doBuild();
					break;
				case Action.ATTACKING:
					doAttack();
					break;
			}
			// A move that reached its target in doMove sets stopping; only then does MOVING fall
			// back to IDLE. Other actions keep their state while stopping is set.
			if ( stopping && action == Action.MOVING )
			{
				action = Action.IDLE;
			}
			// Braking only runs while there is some velocity, so a resting unit does not divide by
			// a zero speed in doStopping.
			if ( impulse.x != Fixed.ZERO || impulse.y != Fixed.ZERO || impulse.z != Fixed.ZERO )
			{
				if ( stopping )
				{
					doStopping();
				}
			}
			// One item trains at a time. The head of the queue starts only when the owner can pay
			// its full cost; if not, it stays at the head and is retried every tick.
			if ( training == null )
			{
				if ( trainingQueue.Count > 0 )
				{
					if ( owner.getResources().transferResources( null, trainingQueue[ 0 ].getCost() ) )
					{
						training = trainingQueue[ 0 ];
						trainingQueue.RemoveAt( 0 );
						trainingProgress = 0;
						// Training time is in the same seconds-like unit as cooldown, scaled by
						// 1000, while progress grows 40 per tick, so 1000/40 = 25 ticks per unit.
						// Example: training time 2 gives total 2000 and completes after 50 ticks.
						trainingTimeTotal = ( int )( training.getTrainingTime() * 1000 );
						// In repeat mode a fresh clone of the started unit is re-appended to the
						// tail, so the queue cycles. Research is not repeated since its effect is
						// per player and one-off.
						if ( repeatQueue )
						{
							if ( !( training is Research ) )
							{
								trainingQueue.Add( ( ITrainable )training.Clone() );
							}
						}
					}
				}
			}
			else
			{
				trainingProgress += 40;
				if ( trainingProgress >= trainingTimeTotal )
				{
					UnitBase u = training as UnitBase;
					if ( u != null )
					{
						u.owner = owner;
						// The new unit appears on a circle of radius size around the producer, at
						// a random angle from the shared deterministic generator so every player's
						// simulation places it identically.
						Fixed a = DeterministicRandom.nextFixed( 0, 360 ) * Fixed.DEGREEINRADIAN;
						VectorFixed o = new VectorFixed();
						o.x = Fixed.cos( a ) * size;
						o.y = Fixed.sin( a ) * size;
						u.position = position + o;
						u.userData = userData;
						// makeReady clears the construction flag and fills HP; without it a
						// trained unit would behave as an unfinished build site.
						u.makeReady();
						owner.addUnit( u );
						if ( u.owner.getHumanControlled() )
						{
							u.emitSelectionSound();
						}
						if ( rallyPointSet )
						{
							owner.issueCommandFor( ( Vector3D )rallyPoint, u );
						}
					}
					else
					{
						Research r = training as Research;
						if ( r != null )
						{
							// A finished research applies each of its per-type upgrades to the
							// owner's table; performUpgrade then asks the owner to recache
							// attributes.
							Dictionary< Type, Upgrade > ups = r.getUpgrades();
							foreach ( KeyValuePair< Type, Upgrade > kv in ups )
							{
								UnitBase.performUpgrade( owner, kv.Key, kv.Value );
							}
						}
					}
					training = null;
				}
			}
		}
		
		private void doAttack()
		{
			// A dead target ends the attack. A self-destructive unit that cannot turn (turnSpeed
			// 0, such as a projectile) also dies, so a missile whose target vanished does not
			// linger.
			if ( targetUnit.dead )
			{
				stop();
				if ( selfDestructive && turnSpeed == 0 )
				{
					dead = true;
				}
				return;
			}
			// The counter is static and shared by all units, so the visibility check runs every
			// tenth attack call across the whole game, not every tenth tick per unit.
			attackhelperCounter++;
			if ( attackhelperCounter % 10 == 0 )
			{
				if ( !owner.isUnitVisible( targetUnit ) )
				{
					stop();
					return;
				}
			}
			if ( selfDestructive )
			{
				target = targetUnit.position;
				doMove( true );
				// A self-destructive unit deals its damage only on reaching the target's square
				// footprint, and dies in the same step.
				if ( targetUnit.pointInMe( position.x, position.y ) )
				{
					dead = true;
					targetUnit.damageUnit( damage, damageType );
				}
			}
			else
			{
				VectorFixed vectorToTargetUnit = targetUnit.position - position;
				// Moves until within range of the target; actionMove also sets the look direction
				// once close enough.
				actionMove( range );
				// Squared distance is compared with range squared to avoid a square root in the
				// common case.
				Fixed vectorToTargetUnit_NormSqr = ( vectorToTargetUnit.x * vectorToTargetUnit.x + vectorToTargetUnit.y * vectorToTargetUnit.y );
				
				if ( vectorToTargetUnit_NormSqr < range * range )
				{
					if ( cooldownRemaining <= 0 )
					{
						Fixed shootAngle = angle;
						Fixed vectorToTargetUnit_angle = Fixed.atan2( vectorToTargetUnit.y, vectorToTargetUnit.x );
						if ( aimNeeded )
						{
							// Aiming units fire only when their facing lies within the target's
							// angular half-width, atan(size / distance). Example: size 1 at
							// distance 10 allows about 0.0997 radians of error.
							Fixed numbAngle = Fixed.atan( targetUnit.size / Fixed.sqrt( vectorToTargetUnit_NormSqr ) );
							Fixed aad = Fixed.abs( angleDifference( angle, vectorToTargetUnit_angle ) );
							if ( aad >= numbAngle )
							{
								return;
							}
						}
						else
						{
							// Units without aiming fire straight at the target regardless of
							// facing.
							shootAngle = vectorToTargetUnit_angle;
						}

						// The projectile is a clone of the weapon prototype, so each shot gets its
						// own state and content.
						UnitBase p = ( UnitBase )weapon.Clone();

						p.impulse.x = Fixed.cos( shootAngle ) * projectileSpeed;
						p.impulse.y = Fixed.sin( shootAngle ) * projectileSpeed;

						p.owner = owner;
						p.angle = shootAngle;
						p.position = position;
						p.action = Action.ATTACKING;
						p.targetUnit = targetUnit;
						p.userData = userData;
						p.emitSelectionSound();
						
						// Firing reveals the shooter and its projectile to the defender.
						targetUnit.owner.addToVisible( this );
						targetUnit.owner.addToVisible( p );
						owner.addUnit( p );

						// Cooldown is converted to ticks at 25 per unit of time; for example 1.2
						// gives 30 ticks.
						cooldownRemaining = ( int )( coolDownTime * 25 );
					}
				}
				else
				{
					// An automatic attack gives up once the target leaves range, but an ordered
					// attack keeps chasing it.
					if ( isAutomaticAttack )
					{
						stop();
					}
				}
			}
		}
		
		/// <summary>
		/// Returns angle minus dirangle wrapped to [-PI, PI], assuming both inputs are themselves
		/// within one turn of that range.
		/// </summary>
		private Fixed angleDifference( Fixed angle, Fixed dirangle )
		{
			Fixed angleDiff = angle - dirangle;
			if ( angleDiff > Fixed.PI )
			{
				angleDiff -= Fixed.PI2;
			}
			if ( angleDiff < -Fixed.PI )
			{
				angleDiff += Fixed.PI2;
			}
			return angleDiff;
		}
		
		/// <summary>
		/// Ez az egység megkárosítása. A páncélkoefficienssel irányított
		/// páncélral csökkenthető a sebzés.
		/// </summary>
		/// <param name="damage">
		/// A sebzés mennyisége.
		/// </param>
		/// <param name="type">
		/// A sebzés típusa.
		/// </param>
		private void damageUnit( Fixed damage, DamageType type )
		{
			switch ( type )
			{
				case DamageType.ELECTRIC:
					// Each point of armor multiplies damage by 0.97. Example: 10 armor leaves
					// 0.97^10, about 0.737 of the damage. Armor never cancels damage fully, and
					// negative armor amplifies it.
					damage *= Fixed.pow( 0.97, electricArmor );
					break;
				case DamageType.FUSION:
					damage *= Fixed.pow( 0.97, fusionArmor );
					break;
				case DamageType.OPTICAL:
					damage *= Fixed.pow( 0.97, opticalArmor );
					break;
				case DamageType.NORMAL:
					damage *= Fixed.pow( 0.97, normalArmor );
					break;
			}
			hitPoints -= damage;
			
			// Alert the player instance when this unit is under attack.
			if ( underAttackTimer <= 0 )
			{
				if ( owner != null )
				{
					owner.onAttack();
				}
			}
			underAttackTimer = UNDERATTACKTIMER;
			
			// Death only sets the flag; removal from storage happens later in removeDead.
			if ( hitPoints <= 0 )
			{
				dead = true;
			}
		}
		
		/// <summary>
		/// Az egység nézzen valamerre.
		/// </summary>
		/// <param name="to">
		/// Ezz a koordinátás helyre.
		/// </param>
		private void lookToward( VectorFixed to )
		{
			VectorFixed diff = to - position;
			Fixed toward = Fixed.atan2( diff.y, diff.x );
			Fixed angleDiff = toward - angle;
			if ( angleDiff > Fixed.PI )
			{
				angleDiff -= Fixed.PI2;
			}
			if ( angleDiff < -Fixed.PI )
			{
				angleDiff += Fixed.PI2;
			}
			// Turns at most MOVEMENTPACE * turnSpeed per call, and snaps exactly onto the heading
			// when the remaining difference is smaller, so the angle never overshoots.
			if ( Fixed.abs( angleDiff ) >= MOVEMENTPACE * turnSpeed )
			{
				angle += Fixed.sign( angleDiff ) * MOVEMENTPACE * turnSpeed;
			}
			else
			{
				angle = toward;
			}
		}
		
		/// <summary>
		/// Ezzel rendelhetünk vissza elhozni egy erőforrást visszatérésre.
		/// Csak ha true-val tér vissza a függvény, azzal éri el a kellemes hatásokat.
		/// </summary>
		/// <param name="targetUnit">
		/// A célegység.
		/// </param>
		public bool startReturn( UnitBase targetUnit )
		{
			if ( !canReturnThere( targetUnit ) )
			{
				return false;
			}
			action = Action.RETURN;
			// The previous target, usually the resource being gathered, is kept in targetUnit2 so
			// doReturn can go back to it.
			targetUnit2 = this.targetUnit;
			this.targetUnit = targetUnit;
			stopping = false;
			return true;
		}

		internal bool canReturnThere( UnitBase targetUnit )
		{
			if ( !targetUnit.depositPlace )
			{
				return false;
			}
			// A return with nothing carried is refused.
			if ( content.empty() )
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Visszatérés a célegységhez.
		/// </summary>
		private void doReturn()
		{
			// Approaches to half the deposit's size so the unit ends up inside its footprint,
			// which pointInMe requires before unloading.
			actionMove( targetUnit.size * 0.5 );
			if ( targetUnit.pointInMe( position.x, position.y ) )
			{
				content.transferAll( owner.getResources() );
				// After unloading, the unit resumes gathering only if the remembered unit is still
				// harvestable; otherwise it stops.
				if ( targetUnit2 != null )
				{
					if ( targetUnit2.harvestable )
					{
						action = Action.GATHER;
						UnitBase tmp = targetUnit;
						targetUnit = targetUnit2;
						targetUnit2 = tmp;
						
						stopping = false;
						return;
					}
				}
				stop();
			}
		}
		
		/// <summary>
		/// Begyűjtés, csak ha visszatérnek adtak (még nem) telezködőt.
		/// </summary>
		private void doGather()
		{
			if ( !canHarvest() )
			{
				return;
			}
			
			actionMove( targetUnit.size * 0.5 );
			if ( gathers )
			{
				Fixed normalWorkRate = 0.04;
				// Transfers 0.04 * workRate per tick. When the source reports empty, the rest is
				// taken, the source is marked dead and gathering stops.
				bool nonEmpty = targetUnit.content.transferResourcesBallanced( content, normalWorkRate * workRate );
				if ( !nonEmpty )
				{
					targetUnit.content.transferAll( content );
					targetUnit.dead = true;
					stop();
					return;
				}

				// When full, it heads for the deposit place nearest the resource, swapping targets
				// so the resource is remembered in targetUnit2. Without any deposit place the unit
				// just stops.
				if ( content.getSumResources() >= capacity )
				{
					targetUnit2 = owner.getNearestDepositPlace( ( Vector3D )targetUnit.getPosition() );
					if ( targetUnit2 != null )
					{
						action = Action.RETURN;
						UnitBase tmp = targetUnit;
						targetUnit = targetUnit2;
						targetUnit2 = tmp;
						
						stopping = false;
						return;
					}
					else
					{
						stop();
						return;
					}
				}
			}
			// Work starts only on the tick after the unit is found inside the target's footprint.
			gathers = targetUnit.pointInMe( position.x, position.y );
		}
		
		/// <summary>
		/// Aims for the point at distance p from targetUnit on the near side. Within p, the unit
		/// brakes and faces the target. A distance of zero divides by zero.
		/// </summary>
		private void actionMove( Fixed p )
		{
			VectorFixed diff = targetUnit.position - position;
			Fixed dist = ~diff;
			diff /= dist;
			target = targetUnit.position - diff * p;
			if ( dist <= p )
			{
				stopping = true;
				lookToward( targetUnit.position );
			}
			else
			{
				doMove();
			}
		}
		
		/// <summary>
		/// Az egység készen van felépítve, ezért beindítjuk belül.
		/// </summary>
		private void makeReady()
		{
			beingConstructed = false;
			hitPoints = maxHitPoints;
		}
		
		/// <summary>
		/// Javítom a hitpointokat. Miközben fogyasztok.
		/// </summary>
		private void doBuild()
		{
			if ( !canBuild() )
			{
				return;
			}
			actionMove( targetUnit.size * 0.5 );
			if ( builds )
			{
				Fixed normalWorkRate = 0.04;
				// Each tick restores consume = 0.04 / trainingTime of max HP. Example: training
				// time 20 gives 0.002 per tick, 500 ticks from zero to full.
				Fixed consume = normalWorkRate / targetUnit.trainingTime;
				// Repair of a finished structure is paid per tick in proportion to its cost;
				// construction of a placed structure is not charged here. Running out of resources
				// stops the repair.
				if ( !targetUnit.beingConstructed )
				{
					Fixed[] resources = ( Fixed[] )targetUnit.cost.Clone();
					for ( int i = 0; i < resources.Length; ++i )
					{
						resources[ i ] *= consume;
					}

					if ( !owner.getResources().transferResources( null, resources ) )
					{
						stop();
						return;
					}
				}
				
				targetUnit.hitPoints += consume * targetUnit.maxHitPoints;

				if ( targetUnit.hitPoints >= targetUnit.maxHitPoints )
				{
					// HP is clamped to max before the structure is finished.
					targetUnit.hitPoints = targetUnit.maxHitPoints;
					targetUnit.finishConstruction();
					stop();
					return;
				}
			}
			builds = targetUnit.pointInMe( position.x, position.y );
		}

		private void finishConstruction()
		{
			// The completion sound is played only on the transition out of construction and only
			// for a human owner.
			if ( beingConstructed )
			{
				if ( owner.getHumanControlled() )
				{
					emitSelectionSound();
				}
			}
			beingConstructed = false;
		}
	
		/// <summary>
		/// Az egység megállítása kívülről.
		/// Ez kívülről-belülről hívható fura komoly nehézségek nélkül, a jklmindennél súlyosabbat is meg lehet szakítani ezzel...
		/// </summary>
		public void stop()
		{
			stopping = true;
			targetUnit = null;
			action = Action.IDLE;
			// Stopped units that can attack are offered to the owner for an automatic target.
			if ( canAttack() )
			{
				if ( owner != null )
				{
					owner.giveAutoAttackTarget( this );
				}
			}
		}
		
		/// <summary>
		/// Az egység lassítása megálláskor.
		/// </summary>
		private void doStopping()
		{
			Fixed speed = ~impulse;
			Fixed decr = MOVEMENTPACE * acceleration;
			// Reduces speed by MOVEMENTPACE * acceleration per tick while keeping direction; once
			// speed is below one step, it is zeroed to avoid overshooting backwards.
			if ( speed < decr )
			{
				impulse = new VectorFixed();
			}
			else
			{
				impulse *= ( speed - decr ) / speed;
			}
		}
		
		/// <summary>
		/// Az egység forgatása és mozgatása célzás alapján.
		/// </summary>
		private void doMove()
		{
			doMove( false );
		}
		
		/// <summary>
		/// Az egység forgatása és mozgatása célzás alapján.
		/// </summary>
		/// <param name="impactMove">
		/// Az impactMove akkor igaz, ha orról csapódunk be. Ekkor nem kell lassítani.
		/// </param>
		private void doMove( bool impactMove )
		{
			VectorFixed diff = target - position;
			Fixed spaceDiff = ~diff;
			Fixed speed = ~impulse;
			stopping = false;
			// When the remaining distance is under one tick of travel, the unit switches to
			// braking instead of steering, which keeps it from oscillating around the target.
			if ( spaceDiff < MOVEMENTPACE * speed )		// Stop when you're too close, because you'll go off the track.
			{
				stopping = true;
				return;
			}
			Fixed toward = Fixed.atan2( diff.y, diff.x );
			Fixed angleDiff = toward - angle;
			Fixed impAngleDiff = Fixed.atan2( impulse.y, impulse.x ) - angle;
			if ( angleDiff > Fixed.PI )
			{
				angleDiff -= Fixed.PI2;
			}
			if ( angleDiff < -Fixed.PI )
			{
				angleDiff += Fixed.PI2;
			}
			if ( impAngleDiff > Fixed.PI )
			{
				impAngleDiff -= Fixed.PI2;
			}
			if ( impAngleDiff < -Fixed.PI )
			{
				impAngleDiff += Fixed.PI2;
			}
			bool immobile = turnSpeed == 0;
			// The unit accelerates only once facing the target. Units with turnSpeed 0 never
			// rotate and thrust along their current angle.
			if ( Fixed.abs( angleDiff ) >= MOVEMENTPACE * turnSpeed && !immobile )
			{
				angle += Fixed.sign( angleDiff ) * MOVEMENTPACE * turnSpeed;
			}
			else
			{
				if ( !immobile )
				{
					angle = toward;
				}
				VectorFixed accVector = new VectorFixed();
				accVector.x = acceleration * MOVEMENTPACE;
				accVector.Rotate2D( angle );
				Fixed time = Fixed.ZERO;
				if ( acceleration != Fixed.ZERO )
				{
					time = speed / acceleration;
				}
				// Braking starts when speed is along the facing (within 90 degrees) and the
				// stopping distance a*t*t/2, with t = speed/acceleration, reaches the remaining
				// distance. Impact moves never brake, so projectiles hit at full speed.
				bool isDecelerating =
					Fixed.abs( impAngleDiff ) < Fixed.PIPER2 &&
					acceleration * time * time * 0.5 >= spaceDiff &&
				   	!impactMove;
				
				impulse += isDecelerating ? -accVector : accVector;
			}
			// Sideway brake
			VectorFixed sideBrake = new VectorFixed();
			sideBrake.x = acceleration * MOVEMENTPACE;
			if ( impAngleDiff < Fixed.ZERO )
			{
				sideBrake.Rotate2D( angle + Fixed.PIPER2 );
			}
			else
			{
				sideBrake.Rotate2D( angle - Fixed.PIPER2 );
			}
			impulse += sideBrake;
		}

		/// <summary>
		/// Upgrades accumulate per player and unit type: numeric bonuses add up, while nullable
		/// overrides are replaced by the latest non-null value.
		/// </summary>
		internal static void performUpgrade( PlayerBase forPlayer, Type unitType, Upgrade what )
		{
			Dictionary< Type, Upgrade > ups;
			upgrades.TryGetValue( forPlayer, out ups ); 
			if ( ups == null )
			{
				ups = new Dictionary<Type,Upgrade>();
				upgrades[ forPlayer ] = ups;
			}
			
			Upgrade u;
			ups.TryGetValue( unitType, out u );
			if ( u == null )
			{
				u = new Upgrade();
				ups[ unitType ] = u;
			}
			
			
			u.accelerationBonus += what.accelerationBonus;
			if ( what.aimNeededModification != null )
			{
				u.aimNeededModification = what.aimNeededModification;
			}
			if ( what.canAttack != null )
			{
				u.canAttack = what.canAttack;
			}
			if ( what.canBuild != null )
			{
				u.canBuild = what.canBuild;
			}
			if ( what.canHarvest != null )
			{
				u.canHarvest = what.canHarvest;
			}
			u.capacityBonus += what.capacityBonus;
			u.cooldownBonus += what.cooldownBonus;
			// The accumulated cost change starts at zero for every resource.
			if ( what.costModification != null )
			{
				if ( u.costModification == null )
				{
					u.costModification = new Fixed[ Warehouse.resourceTypeCount ];
				}
				for ( int i = 0; i < u.costModification.Length; ++i )
				{
					u.costModification[ i ] += what.costModification[ i ];
				}
			}
			u.damageBonus += what.damageBonus;
			
			if ( what.damageTypeModification != null )
			{
				u.damageTypeModification = what.damageTypeModification;
			}
			
			u.electricArmorBonus += what.electricArmorBonus;
			u.fusionArmorBonus += what.fusionArmorBonus;
			u.hpBonus += what.hpBonus;
			u.lifeTimeModification += what.lifeTimeModification;
			
			if ( what.madeHarvestable != null )
			{
				u.madeHarvestable = what.madeHarvestable;
			}
			if ( what.madeInternallyBuilt != null )
			{
				u.madeInternallyBuilt = what.madeInternallyBuilt;
			}
			if ( what.madeSelfDestructive != null )
			{
				u.madeSelfDestructive = what.madeSelfDestructive;
			}
			if ( what.madeDepositPlace != null )
			{
				u.madeDepositPlace = what.madeDepositPlace;
			}
			if ( what.newName != null )
			{
				u.newName = what.newName;
			}
			if ( what.newSound != null )
			{
				u.newSound = what.newSound;
			}
			if ( what.newTexture != null )
			{
				u.newTexture = what.newTexture;
			}
			if ( u.newStuff == null )
			{
				u.newStuff = new List< ITrainable >();
			}
			if ( what.newStuff != null )
			{
				for ( int i = 0; i < what.newStuff.Count; ++i )
				{
					u.newStuff.Add( what.newStuff[ i ] );
				}
			}
			u.normalArmorBonus += what.normalArmorBonus;
			u.opticalArmorBonus += what.opticalArmorBonus;
			u.rangeBonus += what.rangeBonus;
			if ( u.removedStuff == null )
			{
				u.removedStuff = new List< ITrainable >();
			}
			if ( what.removedStuff != null )
			{
				for ( int i = 0; i < what.removedStuff.Count; ++i )
				{
					u.removedStuff.Add( what.removedStuff[ i ] );
				}
			}
			u.sizeBonus += what.sizeBonus;
			// The added starting content is moved into the accumulated one, so successive upgrades
			// add up.
			if ( what.startingContentModification != null )
			{
				Warehouse v = new Warehouse( what.startingContentModification );
				if ( u.startingContentModification == null )
				{
					u.startingContentModification = new Warehouse();
				}
				v.transferAll( u.startingContentModification );
			}
			u.trainingTimeBonus += what.trainingTimeBonus;
			u.turnSpeedBonus += what.turnSpeedBonus;
			if ( what.weaponReplace != null )
			{
				u.weaponReplace = what.weaponReplace;
			}
			
			u.workRateBonus += what.workRateBonus;
			u.lineOfSightBonus += what.lineOfSightBonus;
			u.projectileSpeedBonus += what.projectileSpeedBonus;
			if ( forPlayer != null )
			{
				forPlayer.suggestRecacheAttributes();
			}
		}
		
		internal void recacheAttributes( PlayerBase forPlayer )
		{
			recacheAttributes( forPlayer, true );
		}
		
		/// <summary>
		/// Recomputes every cached attribute from the type's base getters plus the owner's
		/// accumulated upgrade. A null player uses the default upgrade. deep also recaches the
		/// weapon, the trainable prototypes and the queued items, but only one level deep, to avoid
		/// recursion through weapons and trains.
		/// </summary>
		internal void recacheAttributes( PlayerBase forPlayer, bool deep )
		{
			Dictionary< Type, Upgrade > ups = null; 
			if ( forPlayer != null )
			{
				upgrades.TryGetValue( forPlayer, out ups ); 
				if ( ups == null )
				{
					ups = new Dictionary<Type,Upgrade>();
					upgrades[ forPlayer ] = ups;
				}
			}
			Upgrade u = Upgrade.defaultUpgrade;
			if ( ups != null )
			{
				ups.TryGetValue( GetType(), out u );
				if ( u == null )
				{
					u = new Upgrade();
					ups[ GetType() ] = u;
				}
			}

			size = getSize() + u.sizeBonus;
			maxHitPoints = getMaxHitPoints() + u.hpBonus;
			acceleration = getAcceleration() + u.accelerationBonus;
			if ( u.weaponReplace != null )
			{
				weapon = u.weaponReplace;
			}
			else
			{
				weapon = getWeapon();
			}
			coolDownTime = getCooldownTime() + u.cooldownBonus;
			if ( u.madeInternallyBuilt == null )
			{
				internalBuilt = isInternalBuilt();
			}
			else
			{
				internalBuilt = ( bool )u.madeInternallyBuilt;
			}
			if ( u.madeSelfDestructive == null )
			{
				selfDestructive = isSelfDestructive();
			}
			else
			{
				selfDestructive = ( bool )u.madeSelfDestructive;
			}
			if ( u.canHarvest == null )
			{
				cHarvest = canHarvest();
			}
			else
			{
				cHarvest = ( bool )u.canHarvest;
			}
			if ( u.canBuild == null )
			{
				cBuild = canBuild();
			}
			else
			{
				cBuild = ( bool )u.canBuild;
			}
			if ( u.canAttack == null )
			{
				cAttack = canAttack();
			}
			else
			{
				cAttack = ( bool )u.canAttack;
			}
			fusionArmor = getFusionArmor() + u.fusionArmorBonus;
			opticalArmor = getOpticalArmor() + u.opticalArmorBonus;
			electricArmor = getElectricArmor() + u.electricArmorBonus;
			trainingTime = getTrainingTime() + u.trainingTimeBonus;
			
			// A new unit (no content yet), a queued one or a prototype starts with the starting
			// content; a unit in the game keeps whatever it holds.
			if ( content == null || !deep )
			{
				content = new Warehouse( getStartingContent() );
				if ( u.startingContentModification != null )
				{
					Warehouse w = new Warehouse( u.startingContentModification );
					w.transferAll( content );
				}
			}
			if ( u.madeHarvestable == null )
			{
				harvestable = isHarvestable();
			}
			else
			{
				harvestable = ( bool )u.madeHarvestable;
			}
			turnSpeed = getTurnSpeed() + u.turnSpeedBonus;
			if ( u.newName == null )
			{
				unitName = getName();
			}
			else
			{
				unitName = u.newName;
			}
			if ( u.madeDepositPlace == null )
			{
				depositPlace = isDepositPlace();
			}
			else
			{
				depositPlace = ( bool )u.madeDepositPlace;
			}
			normalArmor = getNormalArmor() + u.normalArmorBonus;
			projectileSpeed = getProjectileSpeed() + u.projectileSpeedBonus;
			
			// Auto-attackability ignores upgrades.
			autoAttackable = isAutoAttackable();

			List< ITrainable > newTrains = getTrains();
			if ( newTrains == null )
			{
				trains = new List< ITrainable >();
			}
			else
			{
				trains = new List< ITrainable >( newTrains );
			}

			if ( u.newStuff != null )
			{
				trains.AddRange( u.newStuff );
			}
			if ( u.removedStuff != null )
			{
				// Removes every trainable whose type matches any removed type, iterating backwards
				// so RemoveAt does not skip entries.
				for ( int i = trains.Count - 1; i >= 0; --i )
				{
					foreach ( ITrainable tt in u.removedStuff )
					{
						if ( trains[ i ].GetType() == tt.GetType() )
						{
							trains.RemoveAt( i );
							break;
						}
					}
				}
			}

			{
				Fixed[] newCost = getCost();
				if ( newCost == null )
				{
					cost = new Fixed[ Warehouse.resourceTypeCount ];
				}
				else
				{
					cost = ( Fixed[] )getCost().Clone();
				}
				if ( u.costModification != null )
				{
					for ( int i = 0; i < cost.Length; ++i )
					{
						cost[ i ] += u.costModification[ i ];
					}
				}
				range = getRange() + u.rangeBonus;
				capacity = getCapacity() + u.capacityBonus;
				workRate = getWorkRate() + u.workRateBonus;
				damage = getDamage() + u.damageBonus;
				if ( u.damageTypeModification == null )
				{
					damageType = getDamageType();
				}
				else
				{
					damageType = ( DamageType )u.damageTypeModification;
				}
				// A negative lifetime means unlimited.
				limitedLifetime = getLifetime() >= Fixed.ZERO;
				lifeTime = getLifetime() + u.lifeTimeModification;
				lineOfSight = getLineOfSight() + u.lineOfSightBonus;
				if ( u.aimNeededModification == null )
				{
					aimNeeded = doesAimNeeded();
				}
				else
				{
					aimNeeded = ( bool )u.aimNeededModification;
				}
				if ( deep )
				{
					if ( weapon != null )
					{
						weapon.recacheAttributes( forPlayer, false );
					}
					foreach ( ITrainable til in trains )
					{
						UnitBase t = til as UnitBase;
						if ( t != null )
						{
							t.recacheAttributes( forPlayer, false );
						}
					}
					foreach ( ITrainable til in trainingQueue )
					{
						UnitBase t = til as UnitBase;
						if ( t != null )
						{
							t.recacheAttributes( forPlayer, false );
						}
					}
				}
			}
		}

		#endregion

		#region Constructor, copy

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="position">
		/// Lérakási pozíció.
		/// </param>
		/// <param name="forBuild">
		/// Ha igaz, akkor nem fix készültikói statusz lesz rámrakva.
		/// </param>
		/// <param name="o">
		/// A tulajdonos.
		/// </param>
		/// <param name="userData">
		/// Programozó-specifikus objektum.
		/// </param>
		protected UnitBase( VectorFixed position, Fixed a, bool forBuild, PlayerBase o, object userData ) : this( position, a, forBuild, o, userData, autoId )
		{
		}

		protected List< ITrainable > trainingQueue = new List< ITrainable >();

		protected UnitBase( VectorFixed position, Fixed a, bool forBuild, PlayerBase o, object userData, int id )
		{
			this.position = position;
			this.userData = userData;
			uid = id;
			owner = o;
			size = getSize();
			action = Action.IDLE;
			// The unit starts with a full cooldown, so it cannot fire on the first tick.
			cooldownRemaining = ( int )( getCooldownTime() * 25 );
			impulse = new VectorFixed();
			if ( forBuild )
			{
				// A building site starts with zero HP and is raised by doBuild.
				hitPoints = 0;
			}
			else
			{
				hitPoints = getMaxHitPoints();
			}
			beingConstructed = forBuild;
			angle = a;
			// Recaching must run before the lifetime check since it sets limitedLifetime.
			recacheAttributes( o );
			if ( limitedLifetime )
			{
				lifeTimeRemaining = ( int )( lifeTime * 25 );
			}
		}

		protected Warehouse content;

		/// <summary>
		/// A fődestináció, ahova az elkészült egységek mennek.
		/// </summary>
		protected VectorFixed rallyPoint = new VectorFixed( 0, 0, 0 );

		internal Fixed getCurrentLineOfSight()
		{
			return lineOfSight;
		}
		
		public Fixed getHitPoints()
		{
			return hitPoints;
		}
		
		/// <summary>
		/// Építkezés, gyártósor lekérdezése.
		/// </summary>
		public ReadOnlyCollection< ITrainable > getTrainingQueue()
		{
			return trainingQueue.AsReadOnly();
		}
		
		public ReadOnlyCollection< ITrainable > getCurrentTrains()
		{
			return trains.AsReadOnly();
		}

		public Warehouse getContent()
		{
			return content;
		}

		public VectorFixed getPosition()
		{
			return position;
		}

		/// <summary>
		/// Ha intersectel a téglalap cucc, akkor igazzal tér vissza.
		/// </summary>
		/// <param name="cornerLeftTop">Bal sarok.</param>
		/// <param name="cornerRightBottom">Jobb alsó sarok.</param>
		public bool intersectRectangle( VectorFixed cornerLeftTop, VectorFixed cornerRightBottom )
		{
			List< VectorFixed > corners = new List< VectorFixed >();
			// The footprint is a square rotated with the unit, corners at distance size from the
			// center (0.707 ≈ 1/√2 per axis). Each loop step rotates the offset by 90 degrees.
			VectorFixed v = new VectorFixed( size * 0.707, -size * 0.707, 0 );
			v.Rotate2D( angle );
			for ( int i = 0; i < 4; i++ )
			{
				corners.Add( position + v );
				Fixed t = v.x;
				v.x = v.y;
				v.y = -t;
			}
			for ( int i = 0; i < 4; ++i )
			{
				VectorFixed c = corners[ i ];
				// Any corner of the unit inside the rectangle counts as intersecting; otherwise
				// any rectangle corner inside the unit counts. Crossings with no corner inside
				// either shape are not detected.
				if ( cornerLeftTop.x <= c.x && c.x <= cornerRightBottom.x )
				if ( cornerLeftTop.y <= c.y && c.y <= cornerRightBottom.y )
				{
					return true;
				}
			}

			bool b = false;
			b = b || pointInMe( cornerLeftTop.x, cornerLeftTop.y, corners );
			b = b || pointInMe( cornerRightBottom.x, cornerLeftTop.y, corners );
			b = b || pointInMe( cornerRightBottom.x, cornerRightBottom.y, corners );
			b = b || pointInMe( cornerLeftTop.x, cornerRightBottom.y, corners );
			return b;
		}

		/// <summary>
		/// Strict inside test: the point must lie beyond each edge's start along that edge's
		/// direction. Points on the boundary count as outside.
		/// </summary>
		private bool pointInMe(Fixed px, Fixed py, List<VectorFixed> corners)
		{
			bool b = true;
			for ( int i = 0; i < 4; i++ )
			{
				VectorFixed side = corners[ ( i + 1 ) % 4 ] - corners[ i ];
				Fixed t1 = ( corners[ i ].x * side.x + corners[ i ].y * side.y );
				Fixed t2 = ( px * side.x + py * side.y );
				b = b && t2 > t1;
			}
			return b;
		}
		
		public bool pointInMe(Fixed px, Fixed py)
		{
			List< VectorFixed > corners = new List< VectorFixed >();
			VectorFixed v = new VectorFixed( size * 0.707, -size * 0.707, 0 );
			v.Rotate2D( angle );
			for ( int i = 0; i < 4; i++ )
			{
				corners.Add( position + v );
				Fixed t = v.x;
				v.x = v.y;
				v.y = -t;
			}
			bool b = true;
			for ( int i = 0; i < 4; i++ )
			{
				VectorFixed side = corners[ ( i + 1 ) % 4 ] - corners[ i ];
				Fixed t1 = ( corners[ i ].x * side.x + corners[ i ].y * side.y );
				Fixed t2 = ( px * side.x + py * side.y );
				b = b && t2 > t1;
			}
			return b;
		}
		
		/// <summary>
		/// Ezzel adhatok egy olyan utasítást, hogy menjetek ezen a koordinátán átmenni konkrétan.
		/// </summary>
		/// <param name="target">
		/// A cél mert tudod.
		/// </param>
		public void startMoveTo( VectorFixed target )
		{
			action = Action.MOVING;
			this.target = target;
			stopping = false;
			targetUnit = null;
		}

		public virtual object Clone()
		{
			// Shallow copy: prototypes, trains and cost arrays are shared with the original, but
			// the queue and content are fresh and the clone is alive with full lifetime.
			UnitBase v = ( UnitBase )MemberwiseClone();
			v.trainingQueue = new List< ITrainable >();
			v.angle = angle;
			v.content = new Warehouse( content );
			v.dead = false;
			if ( limitedLifetime )
			{
				v.lifeTimeRemaining = ( int )( lifeTime * 25 ); 
			}
			return v;
		}
		
		/// <summary>
		/// Másoló függvény, ami a tulajdonossal együtt klónoz.
		/// </summary>
		/// <param name="p">Az új player-bázis.</param>
		public virtual object CloneFor( PlayerBase p )
		{
			// Recaching under the new owner applies that player's upgrades to the copy.
			object q = Clone();
			( ( UnitBase )q ).owner = p;
			( ( UnitBase )q ).content = null;
			( ( UnitBase )q ).recacheAttributes( p );
			( ( UnitBase )q ).userData = userData;
			return q;
		}
		
		public void enqueue( ITrainable trainable )
		{
			// Enqueued research is added at once to the owner's removed list for this type, so it
			// drops off the menu and cannot be queued twice. This indexing throws if the owner or
			// this type has no upgrade entry yet.
			if ( trainable is Research )
			{
				if ( owner != null )
				{
					Upgrade u = upgrades[ owner ][ GetType() ];
					if ( u.removedStuff == null )
					{
						u.removedStuff = new List< ITrainable >();
					}
					u.removedStuff.Add( trainable );
					owner.suggestRecacheAttributes();
				}
				trainingQueue.Add( trainable );
			}
			else
			{
				// Units are queued as owner-specific copies, so later queued entries carry that
				// player's upgrades and not the shared prototype.
				trainingQueue.Add( ( ITrainable )( ( UnitBase )( ( UnitBase )trainable ).CloneFor( owner ) ) );
			}
		}
		
		/// <summary>
		/// Most csak teleportáljuk ezt az egységet oda?
		/// De inkább csak befolyásoljuk, hogy közben ne tmeessen el semmilyen hiba.
		/// </summary>
		/// <param name="pos">
		/// Ezt a koordinátát kéri.
		/// </param>
		public void forcefullySetPosition( VectorFixed pos )
		{
			position = pos;
		}
		
		public PlayerBase getOwner()
		{
			return owner;
		}

		public bool startRepair( UnitBase targetUnit )
		{
			if ( !canRepairThat( targetUnit ) )
			{
				return false;
			}
			action = Action.BUILD;
			this.targetUnit = targetUnit;
			target = targetUnit.getPosition();
			stopping = false;
			return true;
		}

		/// <summary>
		/// Megnézhetitek másik UI-jából, hogy van e értelme, hogy az
		/// operátor ezzel a gombbal akarja ezen az egységen parancsozni.
		/// </summary>
		public bool canRepairThat( UnitBase targetUnit )
		{
			if ( !canBuild() )
			{
				return false;
			}
			if ( targetUnit == this )
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Visszaadja, hogy teljes-e a HP-ja.
		/// </summary>
		public bool atMaxHP()
		{
			// HP counts as full within 5 points of maximum.
			return ( maxHitPoints - hitPoints < 5 );
		}
		
		public bool startGather( UnitBase targetUnit )
		{
			if ( !canGatherThat( targetUnit ) )
			{
				return false;
			}
			action = Action.GATHER;
			this.targetUnit = targetUnit;
			target = targetUnit.getPosition();
			stopping = false;
			return true;
		}
		
		public bool canGatherThat( UnitBase targetUnit )
		{
			if ( !targetUnit.isHarvestable() )
			{
				return false;
			}
			if ( targetUnit == this )
			{
				return false;
			}
			if ( !canHarvest() )
			{
				return false;
			}
			return true;
		}
		
		public bool startAttack( UnitBase targetUnit )
		{
			return startAttack( targetUnit, false );
		}
			
		protected bool startAttack( UnitBase targetUnit, bool autoAttack )
		{
			if ( !canAttack() )
			{
				return false;
			}
			action = Action.ATTACKING;
			this.targetUnit = targetUnit;
			target = targetUnit.getPosition();
			stopping = false;
			isAutomaticAttack = autoAttack;
			return true;
		}
		
		public bool isDead()
		{
			return dead;
		}
		
		/// <summary>
		/// Erre ráfallhat, név szerint lényegében halálkor.
		/// </summary>
		public virtual void onDeath()
		{
		}

		// What to do with it when you use autoattack for this thing
		protected bool autoAttack = true;
		
		public void attackIfIsIdle( UnitBase v )
		{
			if ( !autoAttack )
			{
				return;
			}
			if ( action != Action.IDLE )
			{
				return;
			}
			if ( !cAttack )
			{
				return;
			}
			if ( v.owner.getTeam() == -1 )
			{
				return;
			}
			// Auto-attack only engages targets strictly within range, of another team, and never
			// those of team -1.
			if ( ~( v.position - position ) >= range )
			{
				return;
			}
			if ( v.owner.getTeam() != owner.getTeam() )
			{
				startAttack( v, true );
			}
		}
		
		public void cancelTraining( int p )
		{
			// -1 means the item currently in training; 0 and up index into the queue.
			if ( p < -1 )
			{
				return;
			}
			if ( p >= trainingQueue.Count )
			{
				return;
			}
			ITrainable trainableToRemove;
			if ( p == -1 )
			{
				trainableToRemove = training;
			}
			else
			{
				trainableToRemove = trainingQueue[ p ];
			}
			if ( trainableToRemove == null )
			{
				return;
			}
			// Kutyavessző, hogy ha eltávolitom a kutatást, vissza kell vonnom annak a hatásait.
			if ( trainableToRemove is Research )
			{
				if ( owner == null )
				{
					return;
				}
				Dictionary< Type, Upgrade > ups;
				upgrades.TryGetValue( owner, out ups );
				if ( ups == null )
				{
					return;
				}
				Upgrade up;
				ups.TryGetValue( GetType(), out up );
				if ( up == null )
				{
					return;
				}
				List< ITrainable > removedStuff = up.removedStuff;
				Type a = trainableToRemove.GetType();
				for ( int b = removedStuff.Count - 1; b >= 0; --b )
				{
					Type c = removedStuff[ b ].GetType();
					if ( c == a )
					{
						removedStuff.RemoveAt( b );
						owner.suggestRecacheAttributes();
					}
				}
			}
			if ( p == -1 )
			{
				// Only the item in progress is refunded, in full, since queued items have not been
				// paid yet.
				Warehouse w = new Warehouse( training.getCost() );
				w.transferAll( owner.getResources() );
				training = null;
			}
			else
			{
				trainingQueue.RemoveAt( p );
			}
		}
		
		public void setRallyPoint( VectorFixed worldCoord )
		{
			rallyPointSet = true;
			rallyPoint = worldCoord;
		}
		
		public bool isTrainingInProgress()
		{
			return training != null;
		}

		public ITrainable getTrainableBeingTrained()
		{
			return training;
		}
		
		public Fixed getTrainingProgress()
		{
			if ( training == null )
			{
				return Fixed.ZERO;
			}
			// Ratio of progress to total, in [0, 1] once training has started.
			return ( Fixed )( long )( trainingProgress ) / ( Fixed )( long )( trainingTimeTotal );
		}
		
		public void setRepeatQueue( bool b )
		{
			repeatQueue = b;
		}
		
		public void toggleRepeatQueue()
		{
			repeatQueue = !repeatQueue;
		}
		
		public bool getRepeatQueue()
		{
			return repeatQueue;
		}
		
		public bool underConstruction()
		{
			return beingConstructed;
		}
		
		internal void setGroupNumber( int x )
		{
			troopNumber = x;
		}
		
		public int getGroupNumber()
		{
			return troopNumber;
		}
		
		/// <summary>
		/// Vajon van e az unitnak erőforrásai?
		/// </summary>
		public bool hasResources()
		{
			return !content.empty();
		}

		/// <summary>
		/// Meghal. Ez inkább csak user-módosítva van jelen.
		/// </summary>
		public void kill()
		{
			dead = true;
		}
		
		public void setUserData( object ud )
		{
			userData = ud;
		}
		
		public void setUserDataOn( UnitBase u )
		{
			u.userData = userData;
		}
		
		public static void removeDead()
		{
			List< int > deads = new List< int >();
			foreach ( KeyValuePair< int, UnitBase > kv in staticUnitStorage )
			{
				if ( kv.Value.dead )
				{
					deads.Add( kv.Key );
				}
			}
			foreach ( int p in deads )
			{
				staticUnitStorage.Remove( p );
			}
		}

		/// <summary>
		/// Ezzel a függvénnyel forgathatod az irányvektort, ez egy kérlelhetetlen parancs, senki
		/// mással nem törődik.
		/// </summary>
		/// <param name="p">
		/// Ennyivel forgatod el lefelé.
		/// </param>
		public void forcefullyTurn( Fixed p )
		{
			angle += p;
		}

		
		// A memóriaszivárgások ellen.
		internal static void addToStaticStorage( UnitBase u )
		{
			// Ids come from the static counter, which always grows, so an existing key means the
			// counter and storage are out of step.
			if ( staticUnitStorage.ContainsKey( autoId ) )
			{
				throw new Exception("Felülírás történt a statikus egységtárolóban!");
			}
			staticUnitStorage[ autoId ] = u;
			u.uid = autoId;
			autoId++;
		}
		
		/// <summary>
		/// Az egységnek van egy azonosítója ami jelenlegi futási időben unique-kódú.
		/// Ezzel lehet lekérdezni az ID-t.
		/// </summary>
		public int getId()
		{
			return uid;
		}
		
		/// <summary>
		/// Ilyen ID-val rendelkező egységet ad vissza.
		/// </summary>
		public static UnitBase getUnitById( int id )
		{
			UnitBase unit;
			staticUnitStorage.TryGetValue( id, out unit );
			return unit;
		}
		
		/// <summary>
		/// Visszaadja az irányszög-vektort.
		/// </summary>
		public Fixed getAngle()
		{
			return angle;
		}
		
		/// <summary>
		/// Építkezésre alkalmassá teszi az egységet (a feladat kedvéért: befejezetlen építkezéssé teszi). Ezt
		/// konstruktorban is állítatjuk.
		/// </summary>
		public void makeBuildPlace()
		{
			beingConstructed = true;
			hitPoints = 0;
		}

		public void forcefullySetAngle( Fixed p )
		{
			angle = p;
		}
		
		internal static void resetIds()
		{
			staticUnitStorage.Clear();
			autoId = 0;
		}
		
		internal static void resetUpgrades()
		{
			upgrades.Clear();
		}

		internal void constrainInMap( Fixed mapSize )
		{
			// Bounds are circular around the origin, compared as squared lengths. A unit outside
			// is pulled back onto the circle, and one that cannot turn is removed. A target
			// outside cancels the current order.
			Fixed posLength = position * position;
			Fixed targetLength = target * target;
			Fixed mapSizeSq = mapSize * mapSize;
			if ( posLength >= mapSizeSq )
			{
				Fixed posL = ~position;
				position *= mapSize / posL;
				if ( turnSpeed == Fixed.ZERO )
				{
					kill();
				}
			}
			if ( targetLength >= mapSizeSq || targetLength < Fixed.ZERO )
			{
				stop();
			}
		}
		
		internal bool isIdle()
		{
			return action == Action.IDLE;
		}

		public bool isUnderAttack()
		{
			// Stays true for UNDERATTACKTIMER+1 ticks after the last hit, since the timer counts
			// down through zero.
			return underAttackTimer >= 0;
		}
		
		#endregion
		

		#region Static members

		/// <summary>
		/// Fraction of a unit per tick applied to movement, turning and braking. The sum of impulse
		/// times this value is the displacement each tick, so speeds are per-unit-time and a tick
		/// is 0.04 of that unit (25 ticks per unit, matching the "* 25" conversions of cooldown and
		/// lifetime).
		/// </summary>
		public static readonly Fixed MOVEMENTPACE = 0.04;
		
		protected static int autoId = 0;
		
		private static Dictionary< int, UnitBase > staticUnitStorage = new Dictionary< int, UnitBase >();
		
		/// <summary>
		/// Ezen templátok alapján tudja a factory létrehozni az elemeket.
		/// </summary>
		protected static Dictionary<int, UnitBase > prototypes = new Dictionary< int, UnitBase >();

		/// <summary>
		/// Shared by all units; see doAttack.
		/// </summary>
		private static int attackhelperCounter = 0;
		private static Dictionary< PlayerBase, Dictionary< Type, Upgrade > > upgrades = new Dictionary< PlayerBase, Dictionary< Type, Upgrade > >();

		#endregion


		#region Enums

		public enum Action
		{
			IDLE,
			MOVING,
			ATTACKING,
			BUILD,
			GATHER,
			RETURN,
			ADDTOTRAINING,
			CANCELTRAINING,
			SETTINGRALLYPOINT,
			SPAWN,
			TOGGLEREPEATQUEUE,
			SELFDESTRUCT,
			STOP
		}
		
		public enum DamageType
		{
			NORMAL,
			FUSION,
			OPTICAL,
			ELECTRIC
		}
		#endregion
	}
}
