/*
 * Runs real TCP games on loopback. Peer wraps one engine with either an RTSServer (Host) or a
 * GameClient (Join). It records a summary of the packets it receives and, every 25 frames, a text
 * snapshot of each player's resources and units. The lockstep test puts two Peers in separate
 * AppDomains, ticks them in turn and compares their snapshots frame by frame. Other tests cover
 * version mismatch, the dropping of dead or malformed links, and how a TcpLink rebuilds
 * length-prefixed packets written in pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Sytavia.CSpaceEngine;
using Xunit;
using static TestUnit;

/// <summary>
/// One machine of a network game: an engine with an RTSServer or an RTSClient. The engine keeps
/// its units in static storage, so each machine of a test lives in an AppDomain of its own.
/// </summary>
public class Peer : MarshalByRefObject
{
	readonly RTSEngineBase engine = new RTSEngineBase();
	RTSServer server;
	GameClient client;
	public readonly List< string > received = new List< string >();
	/// <summary>
	/// Keyed by frame. Tick fills it on frames divisible by 25 and Snapshot reads it.
	/// </summary>
	readonly SortedDictionary< int, string > snapshots = new SortedDictionary< int, string >();

	class GameClient : RTSClient
	{
		readonly Peer peer;

		public GameClient( Peer p ) : base( null, p.engine, "client", 1 ) { peer = p; }

		/// <summary>
		/// Mirrors the host's player list, starts the same game, adds the same units, and logs one
		/// line for each packet kind the tests check.
		/// </summary>
		public override void onPacketReceived( NetworkPacket np )
		{
			if ( np.type == NetworkPacket.PacketType.PLAYER_INFO )
			{
				// The list is cleared first, so a repeated PLAYER_INFO replaces the players
				// instead of adding duplicates.
				peer.engine.getPlayers().Clear();
				foreach ( NetworkPacket.PlayerDescriptor d in np.players )
				{
					peer.engine.addPlayer( new TestPlayer( d.playerName, d.playerTeam, d.playerType == ( int )PlayerBase.PlayerTypes.HUMAN, d.playerId ) );
					peer.received.Add( string.Join( " ", d.playerName, d.playerTeam, d.playerId, d.red, ( PlayerBase.PlayerTypes )d.playerType ) );
				}
			}
			if ( np.type == NetworkPacket.PacketType.SETUPGAME )
			{
				peer.engine.startGame( np.gameSetupInfo );
				// As in StartHosted, units are added only after startGame.
				peer.populate();
				peer.received.Add( "SETUPGAME " + np.gameSetupInfo.mapSize + " " + np.gameSetupInfo.seed1 + " " + np.gameSetupInfo.seed2 );
			}
			if ( np.type == NetworkPacket.PacketType.VERSION_MISMATCH )
			{
				peer.received.Add( "VERSION_MISMATCH " + np.myVersion + " " + np.version );
			}
		}

		public void close() { link.getClient().Close(); }
	}

	/// <summary>
	/// The 1 given to RTSServer is compared with the version a client passes to Join. A client of 2
	/// gets VERSION_MISMATCH 1 2 in the version test.
	/// </summary>
	public void Host( int port )
	{
		server = new RTSServer( null, 1 );
		engine.setServer( server );
		server.setDefaultPort( port );
		server.enableNetworkListener( true );
	}

	public void Join( int port, int version )
	{
		client = new GameClient( this );
		client.connect( "127.0.0.1", port, version );
	}

	public void MoveTo( int port ) { server.setDefaultPort( port ); }
	public void CloseLink( int i ) { server.getLinks()[ i ].getClient().Close(); }
	public int Links() { return server.getLinks().Count; }
	public string Events() { return server.getEventString(); }
	public int Frame() { return engine.worldTimer; }

	/// <summary>
	/// Closes the server's links and stops listening, and closes the client's socket, for whichever
	/// of the two this peer set up.
	/// </summary>
	public void Close()
	{
		if ( server != null )
		{
			foreach ( TcpLink l in server.getLinks() )
				l.getClient().Close();
			server.enableNetworkListener( false );
		}
		if ( client != null )
			client.close();
	}

	public void Chat()
	{
		server.sendToAll( new NetworkPacket { type = NetworkPacket.PacketType.CHAT_MSG, chatMessage = "hello" } );
	}

	/// <summary>
	/// The host's game: the neutral asteroids, the host's player and the client's.
	/// </summary>
	public void StartHosted()
	{
		// The remote player is tied to link 0 before the players are added. Players are added in
		// the order neutral, host, client, which is the order populate indexes them in.
		TestPlayer remote = new TestPlayer( "client", 2, false, 102 );
		server.associatePlayerToLink( remote, server.getLinks()[ 0 ] );
		engine.addPlayer( new TestPlayer( "neutral", -1, false, 100 ) );
		engine.addPlayer( new TestPlayer( "host", 1, true, 101 ) );
		engine.addPlayer( remote );
		engine.startGame( new NetworkPacket.GameSetupInfo { mapSize = 500, seed1 = 3, seed2 = 4 } );
		populate();
	}

	/// <summary>
	/// The same units in the same order on every machine, so that they get the same ids.
	/// </summary>
	void populate()
	{
		// Index 0 is the neutral player, 1 the host and 2 the client, as StartHosted adds them and
		// as the PLAYER_INFO list delivers them.
		PlayerBase[] p = engine.getPlayers().ToArray();
		p[ 0 ].addUnit( new Rock( At( 30, 0 ), p[ 0 ] ) );
		p[ 1 ].addUnit( new Depot( At( -40, 0 ), p[ 1 ] ) );
		p[ 1 ].addUnit( new Fighter( At( -30, 0 ), p[ 1 ] ) );
		p[ 2 ].addUnit( new Depot( At( 40, 20 ), p[ 2 ] ) );
		p[ 2 ].addUnit( new Drone( At( 35, 25 ), p[ 2 ] ) );
		p[ 2 ].addUnit( new Dummy( At( -18, 0 ), p[ 2 ] ) );
	}

	public void Tick()
	{
		engine.tick();
		// A tick that leaves worldTimer unchanged does not overwrite the snapshot already taken
		// for that frame. Frames not divisible by 25 are never recorded.
		if ( engine.worldTimer % 25 == 0 && !snapshots.ContainsKey( engine.worldTimer ) )
		{
			// Builds one line per player: its resources, then each unit as id, name, @x,y and hp.
			// Two peers' strings therefore match only if their games match exactly.
			snapshots[ engine.worldTimer ] = string.Join( "\n", engine.getPlayers().Select( p => p.getResources() + ": " +
				string.Join( " ", ( ( TestPlayer )p ).owned.Select( u => u.getId() + u.getName() + "@" +
					( double )u.getPosition().x + "," + ( double )u.getPosition().y + "hp" + ( double )u.getHitPoints() ) ) ) );
		}
	}

	public string Snapshot( int frame )
	{
		string s;
		// Returns null for a frame this peer never recorded.
		return snapshots.TryGetValue( frame, out s ) ? s : null;
	}

	/// <summary>
	/// An order of this machine's human player, given as the game gives it.
	/// </summary>
	public void Order( int unitId, UnitBase.Action action, int targetId )
	{
		// The command goes into the engine's pending list. Its target position is read from the
		// target unit, so targetId must name a live unit at the time of the call.
		engine.addToPending( new CommandStruct
		{
			actionType = action,
			selectedUnitIds = new[] { unitId },
			targetUnitId = targetId,
			target = UnitBase.getUnitById( targetId ).getPosition()
		} );
	}
}

public class NetworkTests
{
	/// <summary>
	/// Binds to port 0 so the OS picks a free loopback port, reads that port back and releases it
	/// for the host to listen on.
	/// </summary>
	static int FreePort()
	{
		TcpListener l = new TcpListener( IPAddress.Loopback, 0 );
		l.Start();
		int port = ( ( IPEndPoint )l.LocalEndpoint ).Port;
		l.Stop();
		return port;
	}

	static Peer InDomain( string name )
	{
		// Each domain has its own copy of the static unit storage. Since Peer is a
		// MarshalByRefObject, CreateInstanceAndUnwrap returns a proxy, and every call on it runs
		// inside that domain.
		AppDomain d = AppDomain.CreateDomain( name, null, AppDomain.CurrentDomain.SetupInformation );
		return ( Peer )d.CreateInstanceAndUnwrap( typeof( Peer ).Assembly.FullName, typeof( Peer ).FullName );
	}

	[Fact]
	public void AHostAndAClientPlayTheSameGameInLockstep()
	{
		int port = FreePort();
		Peer host = InDomain( "host" ), client = InDomain( "client" );
		host.Host( port );
		client.Join( port, 1 );
		// Tries up to 100 rounds of 10 ms, ticking the host so it accepts the connection before
		// the game starts.
		for ( int i = 0; i < 100 && host.Links() == 0; i++ )
		{
			Thread.Sleep( 10 );
			host.Tick();
		}
		host.StartHosted();
		int ticks = 0;
		// Ticks both peers until each reaches frame 400, with 2000 ticks as a hard stop; ticks
		// records how many were needed.
		for ( ; ticks < 2000 && ( host.Frame() < 400 || client.Frame() < 400 ); ticks++ )
		{
			host.Tick();
			client.Tick();
			// Ids follow populate's order: 2 is the host's fighter, 5 the client's dummy, 4 the
			// client's drone and 0 the rock. So the host attacks the dummy and the client's drone
			// gathers.
			if ( ticks == 30 )
				host.Order( 2, UnitBase.Action.ATTACKING, 5 );
			if ( ticks == 40 )
				client.Order( 4, UnitBase.Action.GATHER, 0 );
		}
		// Only the last four entries are checked, so earlier PLAYER_INFO packets do not matter.
		// They are the three players in StartHosted's order, followed by the setup.
		Assert.Equal( new[] { "neutral -1 100 255 AGENT", "host 1 101 255 AGENT", "client 2 102 255 HUMAN", "SETUPGAME 500 3 4" }, client.received.Skip( client.received.Count - 4 ).ToArray() );
		// Reaching 400 frames in under 1000 ticks means a frame at least every 2.5 ticks on
		// average.
		Assert.True( ticks < 1000, "frames run at " + ticks + " ticks for 400" );
		for ( int frame = 25; frame <= 400; frame += 25 )
			Assert.Equal( host.Snapshot( frame ), client.Snapshot( frame ) );
		// The game must change between frames 25 and 400 and the dummy must be gone, so the orders
		// took effect.
		Assert.NotEqual( host.Snapshot( 25 ), host.Snapshot( 400 ) );
		Assert.DoesNotContain( "Dummy", host.Snapshot( 400 ) );
		Assert.Contains( "[1007.65, 1002.55]", host.Snapshot( 400 ) );
		int hostFrame = host.Frame(), clientFrame = client.Frame();
		for ( int i = 0; i < 60; i++ )
		{
			host.Tick();
			client.Tick();
		}
		// Another 60 ticks must move each peer on by more than 20 frames.
		Assert.True( host.Frame() > hostFrame + 20 && client.Frame() > clientFrame + 20, "neither is left paused" );

		// A client that ticks twice as often as the host does not hold the host's ticks.
		hostFrame = host.Frame();
		for ( int i = 0; i < 600; i++ )
		{
			host.Tick();
			client.Tick();
			client.Tick();
		}
		// Over 600 host ticks, while the client ticks 1200 times, the host must pass more than 300
		// frames, one for every two of its ticks.
		Assert.True( host.Frame() - hostFrame > 300, "frames run in 600 host ticks: " + ( host.Frame() - hostFrame ) );
		// The snapshots must agree on every frame from 425 that both peers reached.
		for ( int frame = 425; frame <= Math.Min( host.Frame(), client.Frame() ); frame += 25 )
			Assert.Equal( host.Snapshot( frame ), client.Snapshot( frame ) );
		host.Close();
		client.Close();
	}

	[Fact]
	public void AClientOfAnotherVersionIsToldBothVersions()
	{
		int port = FreePort();
		// Both Peers share this AppDomain, and this test starts no game and adds no units.
		Peer host = new Peer(), client = new Peer();
		host.Host( port );
		client.Join( port, 2 );
		// Ticks both peers until the client logs its first entry.
		for ( int i = 0; i < 100 && client.received.Count == 0; i++ )
		{
			Thread.Sleep( 10 );
			host.Tick();
			client.Tick();
		}
		// The mismatch is the only entry logged, with the host's 1 first and the client's 2
		// second.
		Assert.Equal( "VERSION_MISMATCH 1 2", client.received.Single() );
		host.Close();
		client.Close();
	}

	[Fact]
	public void AClientThatGoesAwayIsDropped()
	{
		int port = FreePort();
		Peer host = new Peer(), client = new Peer();
		host.Host( port );
		client.Join( port, 1 );
		for ( int i = 0; i < 100 && host.Links() == 0; i++ )
		{
			Thread.Sleep( 10 );
			host.Tick();
		}
		client.Close();
		// With the client gone, only a send reveals the dead link. Each chat broadcast tries that
		// link until the host drops it, and the event string then names sendToAll.
		for ( int i = 0; i < 100 && host.Links() > 0; i++ )
		{
			Thread.Sleep( 10 );
			host.Chat();
		}
		Assert.Equal( 0, host.Links() );
		Assert.Contains( "sendToAll", host.Events() );

		// A listening host moved to another port; the links of a chat's broadcast that fail are
		// dropped, and a link that sends a negative length is dropped in control.
		port = FreePort();
		host.MoveTo( port );
		TcpClient[] raw = new TcpClient[ 3 ];
		for ( int n = 0; n < raw.Length; n++ )
		{
			raw[ n ] = new TcpClient( "127.0.0.1", port );
			// Each raw socket is waited on until the host counts it, so the link count grows by
			// exactly one per socket.
			for ( int i = 0; i < 100 && host.Links() == n; i++ )
			{
				Thread.Sleep( 10 );
				host.Tick();
			}
		}
		Assert.Equal( 3, host.Links() );
		// Closing the host's side of links 0 and 1 leaves raw[2] as the only working link.
		host.CloseLink( 0 );
		host.CloseLink( 1 );
		byte[] data = new NetworkPacket { type = NetworkPacket.PacketType.CHAT_MSG, chatMessage = "hi" }.serialize();
		// A frame is a 4-byte length from BitConverter, in machine byte order, followed by the
		// serialized packet.
		raw[ 2 ].GetStream().Write( BitConverter.GetBytes( data.Length ).Concat( data ).ToArray(), 0, 4 + data.Length );
		for ( int i = 0; i < 100 && host.Links() == 3; i++ )
		{
			Thread.Sleep( 10 );
			host.Tick();
		}
		Assert.Equal( 1, host.Links() );
		// Writes only the 4-byte length, with no body.
		raw[ 2 ].GetStream().Write( BitConverter.GetBytes( -5 ), 0, 4 );
		for ( int i = 0; i < 100 && host.Links() > 0; i++ )
		{
			Thread.Sleep( 10 );
			host.Tick();
		}
		Assert.Equal( 0, host.Links() );
		Assert.Contains( "@ control", host.Events() );
		host.Close();
	}

	/// <summary>
	/// Connects a plain TcpClient to a one-off loopback listener, wraps the accepted side in a
	/// TcpLink and stops the listener. raw is the sending stream, so bytes written to it reach the
	/// link.
	/// </summary>
	static TcpLink Linked( out Stream raw )
	{
		TcpListener l = new TcpListener( IPAddress.Loopback, 0 );
		l.Start();
		TcpClient sender = new TcpClient( "127.0.0.1", ( ( IPEndPoint )l.LocalEndpoint ).Port );
		TcpLink link = new TcpLink( l.AcceptTcpClient(), "test" );
		l.Stop();
		raw = sender.GetStream();
		return link;
	}

	[Fact]
	public void ALinkRebuildsPacketsThatArriveInPieces()
	{
		Stream raw;
		TcpLink link = Linked( out raw );
		byte[] data = new NetworkPacket { type = NetworkPacket.PacketType.CHAT_MSG, chatMessage = "split" }.serialize();
		byte[] wire = BitConverter.GetBytes( data.Length ).Concat( data ).ToArray();
		NetworkPacket np = null;
		// The pieces chain the offsets 0–2, 2–7, 7–107 and 107 to the end. The first splits the
		// 4-byte length itself, and the second finishes it and starts the body. The last count is
		// positive only when the serialized packet is longer than 103 bytes. Before each write,
		// getPacket must still report nothing, so no partial packet is handed out.
		foreach ( int[] piece in new[] { new[] { 0, 2 }, new[] { 2, 5 }, new[] { 7, 100 }, new[] { 107, wire.Length - 107 } } )
		{
			Assert.False( link.getPacket( out np ) );
			raw.Write( wire, piece[ 0 ], piece[ 1 ] );
			Thread.Sleep( 50 );
			link.makePackets();
		}
		// Polls for the complete packet, up to 100 rounds of 10 ms.
		for ( int i = 0; i < 100 && !link.getPacket( out np ); i++ )
		{
			Thread.Sleep( 10 );
			link.makePackets();
		}
		Assert.Equal( "split", np.chatMessage );

		// A negative length must make makePackets throw IOException during the polling and leave
		// the socket closed.
		raw.Write( BitConverter.GetBytes( -5 ), 0, 4 );
		Assert.Throws< IOException >( () =>
		{
			for ( int i = 0; i < 100; i++ )
			{
				Thread.Sleep( 10 );
				link.makePackets();
			}
		} );
		Assert.False( link.getClient().Connected );
	}
}
