/*
 * Encodes game messages as binary packets: a 32-bit type tag followed by fields that depend on the
 * tag. The byte-array constructor reads the tag, then fills only the members that belong to that
 * packet type. serialize writes those same members in the same order. The two switch statements
 * must therefore match field by field. The nested classes only carry the data for player lists,
 * game setup and command batches.
 */
using System;
using System.IO;
using Sytavia.CSpaceEngine.FixedArithmetic;
using Sytavia.MathStuff;

namespace Sytavia.CSpaceEngine
{
    public class NetworkPacket
    {
        /// <summary>
        /// These numeric values are written as the Int32 tag at the start of every packet, so
        /// sender and receiver must agree on them.
        /// </summary>
        public enum PacketType
        {
            PLAYER_INFO = 0,
            CHAT_MSG = 1,
            COMMANDS = 2,
            INTRODUCTION = 3,
            SETUPGAME = 4,
            VERSION_MISMATCH = 5
        };

        public class PlayerDescriptor
        {
            /// <summary>
            /// playerType carries one of these codes; PlayerBase.PlayerTypes reuses the first and
            /// the last.
            /// </summary>
            public const int HUMAN_CONTROLLED = 1;
            public const int COMPUTER_CONTROLLED = 2;
            public const int NETWORK_CONTROLLED = 4;

            public string playerName;
            public int playerTeam;
            public byte red;
            public byte green;
            public byte blue;
            public int playerId;
            public int playerType;
        }

        public class GameSetupInfo
        {
            public uint seed1, seed2;
            public int mapSize;
            public int meteorCount;
            public int unitCount;
        }

        public class IssuedCommandsStruct
        {
            public int frame;
            public int latencySetting;
            public CommandStruct[] commands;
        }

        /// <summary>
        /// Holds the chat text of CHAT_MSG packets and the greeting text of INTRODUCTION packets.
        /// </summary>
        public string chatMessage;

        /// <summary>
        /// VERSION_MISMATCH writes myVersion before version; INTRODUCTION carries only myVersion.
        /// </summary>
        public int version;
        public int myVersion;

        public PacketType type;

        public PlayerDescriptor[] players;

        public GameSetupInfo gameSetupInfo;

        public IssuedCommandsStruct commands;

        public NetworkPacket()
        {
        }

        /// <summary>
        /// An unknown tag throws NotImplementedException. Data that ends before the fields of its
        /// type throws from BinaryReader. Bytes after the last expected field are never read.
        /// </summary>
        public NetworkPacket(byte[] rawData)
        {
            MemoryStream ms = new MemoryStream(rawData);
            BinaryReader br = new BinaryReader(ms);
            type = (PacketType)br.ReadInt32();
            switch (type)
            {
                case PacketType.CHAT_MSG:
                    chatMessage = br.ReadString();
                    break;
                case PacketType.INTRODUCTION:
                    chatMessage = br.ReadString();
                    myVersion = br.ReadInt32();
                    break;
                case PacketType.PLAYER_INFO:
                    // 16 bytes is the smallest encoded player: a 1-byte length prefix for an empty
                    // name, 4 + 4 bytes of team and id, 3 color bytes and 4 bytes of type.
                    players = new PlayerDescriptor[readCount(br, ms, 16)];
                    for (int i = 0; i < players.Length; i++)
                    {
                        players[i] = new PlayerDescriptor();
                        PlayerDescriptor p = players[i];
                        p.playerName = br.ReadString();
                        p.playerTeam = br.ReadInt32();
                        p.playerId = br.ReadInt32();
                        p.red = br.ReadByte();
                        p.green = br.ReadByte();
                        p.blue = br.ReadByte();
                        p.playerType = br.ReadInt32();
                    }
                    break;
                case PacketType.SETUPGAME:
                    gameSetupInfo = new GameSetupInfo();
                    // mapSize comes before the seeds on the wire, unlike the declaration order in
                    // GameSetupInfo.
                    gameSetupInfo.mapSize = br.ReadInt32();
                    gameSetupInfo.seed1 = br.ReadUInt32();
                    gameSetupInfo.seed2 = br.ReadUInt32();
                    gameSetupInfo.meteorCount = br.ReadInt32();
                    gameSetupInfo.unitCount = br.ReadInt32();
                    break;
                case PacketType.COMMANDS:
                    commands = new IssuedCommandsStruct();
                    commands.frame = br.ReadInt32();
                    commands.latencySetting = br.ReadInt32();
                    // Encoded commands have no size known here, so only one byte per element is
                    // assumed when bounding the count.
                    commands.commands = new CommandStruct[readCount(br, ms, 1)];
                    for(int i = 0; i < commands.commands.Length; i++)
                    {
                        // Each CommandStruct reads itself from the same stream, starting right
                        // after the count.
                        commands.commands[i] = new CommandStruct(ms);
                    }
                    break;
                case PacketType.VERSION_MISMATCH:
                    myVersion = br.ReadInt32();
                    version = br.ReadInt32();
                    break;
                default:
                    throw new NotImplementedException("PFFFF....");
            }
        }

        /// <summary>
        /// Rejects a negative count, or one larger than the remaining bytes could hold, before any
        /// array is allocated. Example: with 40 bytes left and minItemSize 16, at most 2 elements
        /// pass, so a count of 3 throws InvalidDataException.
        /// </summary>
        private static int readCount(BinaryReader br, Stream s, int minItemSize)
        {
            int count = br.ReadInt32();
            if (count < 0 || count > (s.Length - s.Position) / minItemSize)
            {
                throw new InvalidDataException("Invalid element count in packet.");
            }
            return count;
        }

        public Byte[] serialize()
        {
            // 500 is only the starting capacity; the stream grows as needed.
            MemoryStream ms = new MemoryStream(500);
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write((int)type);
            switch (type)
            {
                case PacketType.INTRODUCTION:
                    bw.Write(chatMessage);
                    bw.Write(myVersion);
                    break;
                case PacketType.CHAT_MSG:
                    bw.Write(chatMessage);
                    break;
                case PacketType.PLAYER_INFO:
                    // The count comes before the entries, which is what readCount expects on the
                    // receiving side.
                    bw.Write(players.Length);
                    for (int i = 0; i < players.Length; i++)
                    {
                        PlayerDescriptor p = players[i];
                        bw.Write(p.playerName);
                        bw.Write(p.playerTeam);
                        bw.Write(p.playerId); // ID field only for diagnostic purposes, no sync required!

                        bw.Write(p.red);
                        bw.Write(p.green);
                        bw.Write(p.blue);

                        bw.Write(p.playerType);
                    }
                    break;
                case PacketType.SETUPGAME:
                    bw.Write(gameSetupInfo.mapSize);
                    bw.Write(gameSetupInfo.seed1);
                    bw.Write(gameSetupInfo.seed2);
                    bw.Write(gameSetupInfo.meteorCount);
                    bw.Write(gameSetupInfo.unitCount);
                    break;
                case PacketType.COMMANDS:
                    bw.Write(commands.frame);
                    bw.Write(commands.latencySetting);
                    bw.Write(commands.commands.Length);
                    foreach (CommandStruct c in commands.commands)
                    {
                        bw.Write(c.serialize());
                    }
                    break;
                case PacketType.VERSION_MISMATCH:
                    bw.Write(myVersion);
                    bw.Write(version);
                    break;
                default:
                    throw new NotImplementedException("BAHHH");
            }
            // GetBuffer returns the stream's backing array, which spans its whole capacity rather
            // than only the bytes written.
            return ms.GetBuffer();
        }
    }
}
