using System;
using System.Net.Sockets;

namespace Sytavia.CSpaceEngine
{
public abstract class RTSClient
{
	protected TcpLink link;

	protected Object userData;
	protected RTSEngineBase engine;

	protected int gameVersion;

	/// <summary>
	/// Construct a new TCP/IP client.
	/// </summary>
	/// <param name="ud">UserData to reference the client with</param>
	/// <param name="e">Reference to the game engine.</param>
	public RTSClient(Object ud, RTSEngineBase e, string name, int gameVersion)
	{
		TcpClient client = new TcpClient();
		link = new TcpLink(client, name);
		userData = ud;
		engine = e;
		this.gameVersion = gameVersion;
		// The engine is given this client during construction, before any connection is made.
		e.setClient(this);
	}

	/// <summary>
	/// Connects to the server and sends the introduction packet.
	/// </summary>
	/// <param name="hostname">Hostname or IP address to connect to.</param>
	/// <param name="port">The port to connect to.</param>
	public void connect(string hostname, int port, int version)
	{
		TcpClient client = link.getClient();

		client.Connect(hostname, port);

		NetworkPacket np = new NetworkPacket();
		np.type = NetworkPacket.PacketType.INTRODUCTION;
		np.chatMessage = link.name;
		np.myVersion = version;
		// Connect throws if it fails, so this send only happens on a live connection. The
		// introduction packet carries the link name and the caller's version.
		sendPacketUp(np);
	}

	/// <summary>
	/// Abstract function which implements the receiving function.
	/// </summary>
	public abstract void onPacketReceived(NetworkPacket np);

	/// <summary>
	/// Drives the communication of lower layers, and interprets packets before
	/// giving it to the given user handler (onPacketReceived).
	/// </summary>
	public void control()
	{
		link.makePackets();
		NetworkPacket np;

		while (link.getPacket(out np))
		{
			switch (np.type) {
			case NetworkPacket.PacketType.PLAYER_INFO:
				NetworkPacket.PlayerDescriptor[] list = np.players;
				break;
			case NetworkPacket.PacketType.COMMANDS:
				// The engine's pause frame, latency and pending commands are updated before
				// onPacketReceived runs, so the handler already sees that state.
				engine.setPauseAt(np.commands.frame);
				
				engine.commandLatency = np.commands.latencySetting;

				foreach (CommandStruct cs in np.commands.commands)
				{
					engine.addToPending(cs, false);
				}

				break;
			}
			
			onPacketReceived(np);
		}
	}
	
	
	public void sendPacketUp(NetworkPacket pckt)
	{
		// While not connected, the packet is dropped rather than queued.
		if (link.getClient().Connected)
		{
			link.send(pckt);
		}
	}
}









}
