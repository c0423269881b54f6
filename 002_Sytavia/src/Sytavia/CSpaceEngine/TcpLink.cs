using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;

namespace Sytavia.CSpaceEngine
{
/// <summary>
/// Low level TCP/IP communication class.
/// </summary>
public class TcpLink
{
	protected TcpClient client;

	public String name;

	internal int passedFrame = 0;

	protected enum TcpLinkState
	{
		IDLE,
		WAITSIZE,
		WAITDATA
	};

	protected int pendingBytes;
	protected MemoryStream alreadyRead = new MemoryStream();

	protected Queue<NetworkPacket> packetsReady = new Queue<NetworkPacket>();
	protected TcpLinkState status;

	/// <summary>
	/// Wraps a TCP client into a link.
	/// </summary>
	/// <param name="cl">The client instance.</param>
	/// <param name="n">Name of the link.</param>
	public TcpLink(TcpClient cl, string n)
	{
		client = cl;
		status = TcpLinkState.IDLE;
		name = n;
		
		// Disables Nagle buffering so that small packets are sent at once.
		client.Client.NoDelay = true;
	}

	internal bool getPacket(out NetworkPacket packet)
	{
		// An out parameter must be assigned on every path. When the queue is empty, the caller
		// gets a blank packet and false.
		packet = new NetworkPacket();

		if (packetsReady.Count == 0)
		{
			return false;
		}

		packet = packetsReady.Dequeue();
		return true;
	}
	
	/// <summary>
	/// Drives TCP reception, and builds whole packets out of available TCP packets.
	/// </summary>
	internal void makePackets()
	{
		// Every whole packet that has arrived is built; a length not yet whole waits for the next call.
		do
		{
			makePacket();
		}
		while (status != TcpLinkState.WAITSIZE && client.Available > 0);
	}

	/// <summary>
	/// Reads the next length or data bytes, and builds the packet once its data has arrived.
	/// </summary>
	private void makePacket()
	{
		// Each packet is framed as an Int32 length followed by that many payload bytes.
		int available = client.Available;
		NetworkStream ns = client.GetStream();

		BinaryReader br = new BinaryReader(ns);
		
		if (status == TcpLinkState.IDLE && available > 0)
		{
			status = TcpLinkState.WAITSIZE;
		}
		
		// The length is read only once all four of its bytes have arrived. Until then the state
		// stays WAITSIZE.
		if (status == TcpLinkState.WAITSIZE && available >= sizeof(Int32))
		{
			pendingBytes = br.ReadInt32();
			// A negative length closes the connection and throws. The state is reset first.
			if (pendingBytes < 0)
			{
				pendingBytes = 0;
				status = TcpLinkState.IDLE;
				client.Close();
				throw new IOException("Received a negative packet length.");
			}
			available -= sizeof(Int32);
			status = TcpLinkState.WAITDATA;
		}
		
		if (status == TcpLinkState.WAITDATA)
		{
			if (pendingBytes > 0)
			{
				// At most 8192 bytes are taken per call. A 20000-byte payload therefore needs at
				// least three calls: 8192, 8192 and 3616.
				byte[] buffer = new byte[8192];
					
				if (ns.DataAvailable)
				{
					int read = ns.Read(buffer, 0, pendingBytes > 8192 ? 8192 : pendingBytes);
					pendingBytes -= read;
					alreadyRead.Write(buffer, 0 , read);
				}
				
				if (pendingBytes == 0)
				{
					NetworkPacket np;
					// GetBuffer returns the stream's internal array, which can be longer than the
					// bytes written.
					np = new NetworkPacket(alreadyRead.GetBuffer());
					packetsReady.Enqueue(np);
					// The stream is emptied and rewound so the next payload starts at offset 0.
					alreadyRead.SetLength(0);
					alreadyRead.Seek(0, SeekOrigin.Begin);
					status = TcpLinkState.IDLE;
				}

			}
			else
			{
				// A zero-length packet enqueues nothing and returns to IDLE.
				status = TcpLinkState.IDLE;
			}
				
		}
	}
	
	/// <summary>
	/// Sends the completed packet.
	/// </summary>
	/// <param name="np">The network packet to be sent out.</param>
	internal void send(NetworkPacket np)
	{
		byte[] buffer = np.serialize();
		NetworkStream stream = client.GetStream();

		BinaryWriter bw = new BinaryWriter(stream);
		// Writes the same length-prefixed framing that makePacket reads. Flush sends it
		// immediately.
		bw.Write(buffer.Length);
		bw.Write(buffer);
        bw.Flush();
	}
	
	internal TcpClient getClient()
	{
		return client;
	}
	
	/// <summary>
	/// Returns the address/port combination attached to this link.
	/// </summary>
	/// <returns></returns>
	public override string ToString()
	{
		return String.Format("[{0}] {1}", name, client.Client.RemoteEndPoint.ToString());
	}
}
}
