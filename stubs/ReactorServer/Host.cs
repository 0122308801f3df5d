/*
 * Part of the game-server stand-in (see Program.cs): loads the scripts, runs the room's fixed-step
 * loop, accepts clients over TCP and RUDP, answers their packets and sends each joined client a
 * frame every tick in the layout that the client part's decoders read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;

namespace ReactorServer
{
    public class Host
    {
        // Packet codes of the client protocol.
        private const ushort INPUT_COMPACT = 4096, INPUT = 4097, ROOM_RPC = 4098, ENTITY_RPC = 4099, BATCH_RPC = 4100,
            PING = 4101, FRAME = 4102, SESSION = 4103, AUTHENTICATE = 12288, MODEL = 12289, KEEP_ALIVE = 12290;
        // Frame sections and server events.
        private const byte SECTION_ROOM = 0, SECTION_PLAYERS = 1, SECTION_NEW_ENTITIES = 2, SECTION_ENTITY_UPDATES = 3,
            SECTION_ENTITY_PROPERTIES = 4, SECTION_CONTROLLERS = 5, SECTION_EVENTS = 6;
        private const uint EVENT_ROOM_RPC = 0, EVENT_ENTITY_RPC = 1, EVENT_DESTROY = 2, EVENT_PLAYER_LEAVE = 4, EVENT_BATCH_RPC = 5;
        private const uint STATUS_SUCCESS = 0, STATUS_REFUSED = 3, STATUS_USER_DEFINED = 100;

        private readonly Settings m_settings;
        private readonly Action<string> m_log;
        private readonly List<Link> m_links = new List<Link>();
        private readonly ConcurrentQueue<Link> m_newLinks = new ConcurrentQueue<Link>();
        private readonly ConcurrentQueue<Action> m_work = new ConcurrentQueue<Action>();
        private readonly Dictionary<EndPoint, RudpLink> m_rudpLinks = new Dictionary<EndPoint, RudpLink>();
        private readonly Dictionary<string, uint> m_typeIds = new Dictionary<string, uint>();
        private TcpListener m_tcp;
        private Socket m_udp;
        private Thread m_tick;
        private volatile bool m_running;
        private uint m_lastConversation;
        private ksServerAPI m_webApi;

        public ServerRoom Room { get; private set; }
        public Settings Settings { get { return m_settings; } }

        public Host(Settings settings, Action<string> log)
        {
            m_settings = settings;
            m_log = log;
        }

        public void Start()
        {
            Room = new ServerRoom(m_settings, LoadScripts(m_settings.Assembly), m_log);
            Room.Start();
            if (!string.IsNullOrEmpty(m_settings.WebApiUrl))
            {
                m_webApi = new ksServerAPI();
                m_webApi.Initialize(m_settings.WebApiUrl, m_settings.WebApiKey, m_settings.WebApiSecret);
                ReportRoom();
            }
            IPAddress address = IPAddress.Parse(m_settings.Host);
            m_tcp = new TcpListener(address, m_settings.TcpPort);
            m_tcp.Start();
            m_udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_udp.Bind(new IPEndPoint(address, m_settings.RudpPort));
            m_running = true;
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(ReceiveDatagrams) { IsBackground = true }.Start();
            m_tick = new Thread(Run) { IsBackground = true };
            m_tick.Start();
            m_log("Room started on " + m_settings.Host + ", TCP port " + m_settings.TcpPort + ", RUDP port " + m_settings.RudpPort);
        }

        public void Stop()
        {
            m_running = false;
            m_tick.Join();
            m_tcp.Stop();
            m_udp.Close();
            foreach (Link link in m_links)
                link.Close();
        }

        /// <summary>Tells the web API stand-in where the room runs, for its room list.</summary>
        private void ReportRoom()
        {
            ksRoomInfo info = new ksRoomInfo(m_settings.Host, (ushort)m_settings.TcpPort);
            info.Image = m_settings.Image;
            info.Id = Room.Id;
            info.Scene = m_settings.Scene;
            info.Type = m_settings.RoomType;
            info.Name = m_settings.RoomType;
            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Set(HttpRequestHeader.Authorization, "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_settings.WebApiKey + ":" + m_settings.WebApiSecret)));
            new ksWebRequest(m_settings.WebApiUrl + "/v1/server/rooms", headers, "POST", info.ToJSON(),
                response => m_log(response.Error == null ? "Room reported to " + m_settings.WebApiUrl : "Room report failed: " + response.Error));
        }

        /// <summary>The scripts assembly: the one already loaded under its name, or the file.</summary>
        private static Assembly LoadScripts(string path)
        {
            if (path == null)
                return null;
            string name = AssemblyName.GetAssemblyName(path).Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == name)
                    return assembly;
            }
            return Assembly.LoadFrom(Path.GetFullPath(path));
        }

        private void Accept()
        {
            try
            {
                while (m_running)
                    m_newLinks.Enqueue(new TcpLink(m_tcp.AcceptTcpClient()));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A request (0x03 and a session id) opens a KCP conversation with an even id, so that a
        /// data packet's first byte never has the control bit; a reset (0x09) closes it.
        /// </summary>
        private void ReceiveDatagrams()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (m_running)
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int length = m_udp.ReceiveFrom(buffer, ref remote);
                    RudpLink link;
                    m_rudpLinks.TryGetValue(remote, out link);
                    if ((buffer[0] & 1) == 0)
                        link?.Input(buffer, length);
                    else if (buffer[0] == RudpLink.Request && length >= 5)
                    {
                        if (link == null || link.Closed)
                        {
                            link = new RudpLink(m_udp, remote, BitConverter.ToUInt32(buffer, 1), m_lastConversation += 2);
                            m_rudpLinks[remote] = link;
                            m_newLinks.Enqueue(link);
                        }
                        else
                            link.Control(RudpLink.Reply, link.Conversation);
                    }
                    else if (buffer[0] == RudpLink.Reset && link != null)
                        link.Closed = true;
                }
            }
            catch (Exception) { }
        }

        private void Run()
        {
            float delta = 1f / m_settings.FramesPerSecond;
            Stopwatch clock = Stopwatch.StartNew();
            double next = 0;
            while (m_running)
            {
                Tick(delta);
                next += delta;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        private void Tick(float delta)
        {
            Link added;
            while (m_newLinks.TryDequeue(out added))
                m_links.Add(added);
            Action work;
            while (m_work.TryDequeue(out work))
                work();
            foreach (Link link in m_links.ToArray())
            {
                KeyValuePair<ushort, byte[]> packet;
                while (!link.Closed && link.Packets.TryDequeue(out packet))
                    Handle(link, packet.Key, packet.Value);
                if (link.Closed)
                {
                    m_links.Remove(link);
                    if (link.Player != null)
                        Room.RemovePlayer(link.Player);
                }
            }
            Room.Step(delta);
            foreach (Link link in m_links)
            {
                if (link.Player != null)
                    link.Send(Packet(FRAME, WriteFrame(link)));
                link.Flush();
            }
            Room.DirtyProperties.Clear();
            Room.DestroyedEntities.Clear();
            Room.LeftPlayers.Clear();
            Room.RPCs.Clear();
            foreach (ksIServerPlayer player in Room.Players)
                ((ServerPlayer)player).DirtyProperties.Clear();
            foreach (ksIServerEntity entity in Room.DynamicEntities)
                ((ServerEntity)entity).DirtyProperties.Clear();
        }

        private static byte[] Packet(ushort code, byte[] body)
        {
            byte[] packet = new byte[Link.HeaderLength + body.Length];
            BitConverter.GetBytes(code).CopyTo(packet, 0);
            BitConverter.GetBytes((uint)body.Length).CopyTo(packet, 2);
            body.CopyTo(packet, Link.HeaderLength);
            return packet;
        }

        private void Handle(Link link, ushort code, byte[] body)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            switch (code)
            {
                case SESSION:
                    writer.Write(1u);
                    writer.Write((uint)Math.Round(1000000.0 / m_settings.FramesPerSecond));
                    writer.Write(0u);
                    break;
                case MODEL:
                    writer.Write(0u);
                    break;
                case AUTHENTICATE:
                    if (link.Player == null)
                        Authenticate(link, body);
                    return;
                case PING:
                    writer.Write(body);
                    break;
                case KEEP_ALIVE:
                    break;
                case ROOM_RPC:
                case ENTITY_RPC:
                case BATCH_RPC:
                    if (link.Player != null)
                        ReceiveRPC(link.Player, code, new ksBitIStream(body));
                    return;
                case INPUT:
                case INPUT_COMPACT:
                    if (link.Player != null)
                        ReadInput(link.Player, code, body);
                    return;
                default:
                    return;
            }
            link.Send(Packet(code, reply.ToArray()));
        }

        private void ReceiveRPC(ServerPlayer player, ushort code, ksBitIStream stream)
        {
            uint[] entityIds = new uint[] { 0 };
            if (code == ENTITY_RPC)
                entityIds[0] = stream.ReadEncodedUInt();
            else if (code == BATCH_RPC)
            {
                entityIds = new uint[stream.ReadEncodedUInt()];
                for (int i = 0; i < entityIds.Length; i++)
                    entityIds[i] = stream.ReadEncodedUInt();
            }
            uint rpcId = stream.ReadEncodedUInt();
            ksMultiType[] args = ReadValues(stream);
            foreach (uint entityId in entityIds)
                Room.ReceiveRPC(player, entityId, rpcId, args);
        }

        /// <summary>
        /// A full input names the controller types that the client registered, which fixes the
        /// order of the buttons and axes after them; a compact one holds the states alone.
        /// </summary>
        private static void ReadInput(ServerPlayer player, ushort code, byte[] body)
        {
            ksBitIStream stream = new ksBitIStream(body);
            bool multiState = true;
            if (code == INPUT)
            {
                player.Registrar = new ksInputRegistrar();
                uint count = stream.ReadEncodedUInt();
                for (uint i = 0; i < count; i++)
                {
                    uint type = stream.ReadEncodedUInt();
                    ksIServerEntity entity = player.Controlled.Find(controlled => controlled.PlayerController.Type == type);
                    if (entity != null)
                        player.Registrar.RegisterController(entity.PlayerController);
                }
                player.InputAcks++;
            }
            else
                multiState = stream.ReadBits(1) == 1;
            foreach (uint button in player.Registrar.Buttons)
            {
                if (multiState)
                    player.Input.SetState(button, (ksInput.State)stream.ReadBits(3));
                else
                    player.Input.SetButton(button, stream.ReadBits(1) == 1);
            }
            stream.Align();
            int offset = stream.GetPosition();
            foreach (uint axis in player.Registrar.Axes)
            {
                player.Input.SetAxis(axis, BitConverter.ToSingle(body, offset));
                offset += 4;
            }
        }

        private static ksMultiType[] ReadValues(ksBitIStream stream)
        {
            ksMultiType[] values = new ksMultiType[stream.ReadEncodedUInt()];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new ksMultiType();
                MultiTypeSerializer.Deserialize(values[i], stream);
            }
            return values;
        }

        /// <summary>
        /// Reads the revisions, the optional player session and the arguments; a session is
        /// checked with the web API when one is set, then the room scripts authenticate.
        /// </summary>
        private void Authenticate(Link link, byte[] body)
        {
            int offset = 1 + 8 * body[0];
            int length = (int)BitConverter.ToUInt32(body, offset);
            ksBitIStream stream = new ksBitIStream(new ArraySegment<byte>(body, offset + 4, length));
            ServerPlayer player = Room.CreatePlayer(link);
            ksServerAPI.Session session = null;
            if (stream.ReadBits(1) == 1)
                session = new ksServerAPI.Session { PlayerId = stream.ReadMultiType().String, Token = stream.ReadMultiType().String };
            ksMultiType[] args = ReadValues(stream);
            if (session == null || m_webApi == null)
            {
                Join(link, player, args);
                return;
            }
            m_webApi.AuthenticatePlayer(session, (error, state) => m_work.Enqueue(() =>
            {
                if (error != null)
                {
                    m_log("Player session refused: " + error);
                    SendStatus(link, STATUS_REFUSED, 0);
                    return;
                }
                player.AuthenticatedId = session.PlayerId;
                Join(link, player, args);
            }));
        }

        private void Join(Link link, ServerPlayer player, ksMultiType[] args)
        {
            if (link.Closed)
                return;
            uint code = Room.Authenticate(player, args);
            if (code != 0)
            {
                SendStatus(link, STATUS_USER_DEFINED, code);
                return;
            }
            SendStatus(link, STATUS_SUCCESS, player.Id);
            link.Player = player;
            Room.AddPlayer(player);
        }

        private static void SendStatus(Link link, uint status, uint value)
        {
            byte[] body = new byte[8];
            BitConverter.GetBytes(status).CopyTo(body, 0);
            BitConverter.GetBytes(value).CopyTo(body, 4);
            link.Send(Packet(AUTHENTICATE, body));
        }

        /// <summary>
        /// The frame: frame number, server time in microseconds, the frame's delta, then the room,
        /// players, new entities, a transform per slot, entity properties and events, each with
        /// its kind, item count, sync group (0) and length.
        /// </summary>
        private byte[] WriteFrame(Link link)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(Room.Time.Frame);
            writer.Write((ulong)(Room.Time.Time * 1000000.0));
            writer.Write(Room.Time.Delta);
            List<byte> events = new List<byte>();
            ksBitOStream eventStream = new ksBitOStream(events);
            uint eventCount = 0;

            // Destroyed entities free nothing: their slots stay and are sent empty.
            foreach (uint entityId in Room.DestroyedEntities)
            {
                int slot = link.Slots.IndexOf(entityId);
                if (slot < 0)
                    continue;
                link.Slots[slot] = 0;
                BeginEvent(link, eventStream, EVENT_DESTROY, ref eventCount);
                eventStream.WriteEncodedValue(entityId);
                eventStream.Align();
            }
            foreach (uint playerId in Room.LeftPlayers)
            {
                if (!link.KnownPlayers.Remove(playerId))
                    continue;
                BeginEvent(link, eventStream, EVENT_PLAYER_LEAVE, ref eventCount);
                eventStream.WriteEncodedValue(playerId);
                eventStream.Align();
            }

            List<byte> room = new List<byte>();
            ksBitOStream stream = new ksBitOStream(room);
            uint count = WriteProperties(stream, Room.Properties, link.RoomSent ? Room.DirtyProperties : null);
            link.RoomSent = true;
            // The client adds what it gets to its gravity, so only the change since the last frame
            // is sent.
            ksVector3 gravity = (Room.Physics == null ? ksVector3.Zero : Room.Physics.Gravity) - link.Gravity;
            link.Gravity += gravity;
            float[] components = { gravity.X, gravity.Y, gravity.Z };
            uint flags = 0;
            for (int i = 0; i < 3; i++)
                flags |= components[i] != 0f ? 1u << i : 0u;
            stream.WriteBits(flags, 4);
            for (int i = 0; i < 3; i++)
            {
                if (components[i] != 0f)
                    stream.WriteBits(BitConverter.SingleToUInt32Bits(components[i]), 32);
            }
            stream.Align();
            List<byte[]> sections = new List<byte[]> { Section(SECTION_ROOM, count, room) };

            List<byte> players = new List<byte>();
            stream = new ksBitOStream(players);
            count = 0;
            foreach (ksIServerPlayer player in Room.Players)
            {
                bool known = link.KnownPlayers.Contains(player.Id);
                HashSet<uint> dirty = ((ServerPlayer)player).DirtyProperties;
                if (known && dirty.Count == 0)
                    continue;
                stream.WriteEncodedValue(player.Id);
                stream.WriteBits(known ? 1u : 0u, 1);
                WriteProperties(stream, player.Properties, known ? dirty : null, true);
                stream.Align();
                link.KnownPlayers.Add(player.Id);
                count++;
            }
            if (count > 0)
                sections.Add(Section(SECTION_PLAYERS, count, players));

            MemoryStream spawned = new MemoryStream();
            BinaryWriter spawnWriter = new BinaryWriter(spawned);
            List<byte> properties = new List<byte>();
            stream = new ksBitOStream(properties);
            uint propertyCount = 0;
            count = 0;
            foreach (ksIServerEntity entity in Room.DynamicEntities)
            {
                bool known = link.Slots.Contains(entity.Id);
                HashSet<uint> dirty = ((ServerEntity)entity).DirtyProperties;
                if (!known)
                {
                    link.Slots.Add(entity.Id);
                    spawnWriter.Write(entity.Id);
                    spawnWriter.Write(TypeId(entity.Type));
                    ushort rotationIndex = WriteTransform(spawnWriter, entity.Transform);
                    spawnWriter.Write(0f);
                    spawnWriter.Write(0f);
                    spawnWriter.Write(0f);
                    spawnWriter.Write(rotationIndex);
                    count++;
                }
                if (known && dirty.Count == 0)
                    continue;
                stream.WriteEncodedValue(entity.Id);
                WriteProperties(stream, entity.Properties, known ? dirty : null, true);
                stream.Align();
                propertyCount++;
            }
            if (count > 0)
                sections.Add(Section(SECTION_NEW_ENTITIES, count, spawned.ToArray()));

            // The owner learns its controllers' types, and how many full inputs arrived.
            ServerPlayer owner = link.Player;
            if (owner.Controlled.Count > 0 || owner.InputAcks > 0)
            {
                List<byte> controllers = new List<byte>();
                stream = new ksBitOStream(controllers);
                stream.WriteEncodedValue((uint)owner.InputAcks);
                owner.InputAcks = 0;
                foreach (ksIServerEntity entity in owner.Controlled)
                {
                    stream.WriteEncodedValue(entity.Id);
                    stream.WriteBits(0u, 1);
                    stream.WriteEncodedValue(entity.PlayerController.Type);
                    stream.Align();
                }
                stream.Align();
                sections.Add(Section(SECTION_CONTROLLERS, (uint)owner.Controlled.Count, controllers));
            }

            MemoryStream slots = new MemoryStream();
            BinaryWriter slotWriter = new BinaryWriter(slots);
            foreach (uint entityId in link.Slots)
            {
                ksIServerEntity entity = entityId == 0 ? null : Room.GetEntity(entityId);
                if (entity == null)
                {
                    slotWriter.Write(new byte[42]);
                    continue;
                }
                slotWriter.Write(0u);
                slotWriter.Write(WriteTransform(slotWriter, entity.Transform));
            }
            if (link.Slots.Count > 0)
                sections.Add(Section(SECTION_ENTITY_UPDATES, (uint)link.Slots.Count, slots.ToArray()));
            if (propertyCount > 0)
                sections.Add(Section(SECTION_ENTITY_PROPERTIES, propertyCount, properties));

            foreach (ServerRoom.RpcCall call in Room.RPCs)
            {
                if (call.Players != null && !call.Players.Contains(link.Player))
                    continue;
                if (call.EntityIds != null && !Array.TrueForAll(call.EntityIds, id => link.Slots.Contains(id)))
                    continue;
                BeginEvent(link, eventStream, call.EntityIds == null ? EVENT_ROOM_RPC : call.Batch ? EVENT_BATCH_RPC : EVENT_ENTITY_RPC, ref eventCount);
                eventStream.Align();
                if (call.Batch)
                    eventStream.WriteEncodedValue((uint)call.EntityIds.Length);
                foreach (uint entityId in call.EntityIds ?? new uint[0])
                    eventStream.WriteEncodedValue(entityId);
                eventStream.WriteEncodedValue(call.RpcId);
                eventStream.WriteEncodedValue((uint)call.Args.Length);
                foreach (ksMultiType arg in call.Args)
                    MultiTypeSerializer.Serialize(arg, eventStream);
                eventStream.Align();
            }
            if (eventCount > 0)
                sections.Add(Section(SECTION_EVENTS, eventCount, events));

            writer.Write((byte)sections.Count);
            foreach (byte[] section in sections)
                writer.Write(section);
            return frame.ToArray();
        }

        private static void BeginEvent(Link link, ksBitOStream stream, uint kind, ref uint count)
        {
            stream.WriteEncodedValue(link.EventOrder++);
            stream.WriteEncodedValue(kind);
            count++;
        }

        private static byte[] Section(byte kind, uint count, IList<byte> data)
        {
            byte[] section = new byte[13 + data.Count];
            section[0] = kind;
            BitConverter.GetBytes(count).CopyTo(section, 1);
            BitConverter.GetBytes(data.Count).CopyTo(section, 9);
            data.CopyTo(section, 13);
            return section;
        }

        /// <summary>Writes all properties, or the dirty ones; with a count first when asked.</summary>
        private static uint WriteProperties(ksBitOStream stream, ksPropertyMap map, HashSet<uint> dirty, bool withCount = false)
        {
            List<KeyValuePair<uint, ksMultiType>> values = new List<KeyValuePair<uint, ksMultiType>>();
            foreach (KeyValuePair<uint, ksMultiType> property in map)
            {
                if (dirty == null || dirty.Contains(property.Key))
                    values.Add(property);
            }
            if (withCount)
                stream.WriteEncodedValue((uint)values.Count);
            foreach (KeyValuePair<uint, ksMultiType> property in values)
            {
                stream.WriteEncodedValue(property.Key);
                MultiTypeSerializer.Serialize(property.Value, stream);
            }
            return (uint)values.Count;
        }

        /// <summary>
        /// Writes the position, the rotation and the scale as raw float bits (no precision). The
        /// rotation's largest component is dropped, after making it positive; its index, shifted
        /// to bit 10, is returned for the dirty bits.
        /// </summary>
        private static ushort WriteTransform(BinaryWriter writer, ksTransform transform)
        {
            writer.Write(transform.Position.X);
            writer.Write(transform.Position.Y);
            writer.Write(transform.Position.Z);
            ksQuaternion rotation = transform.Rotation;
            float[] components = { rotation.X, rotation.Y, rotation.Z, rotation.W };
            int largest = 0;
            for (int i = 1; i < 4; i++)
            {
                if (Math.Abs(components[i]) > Math.Abs(components[largest]))
                    largest = i;
            }
            float sign = components[largest] < 0f ? -1f : 1f;
            for (int i = 0; i < 4; i++)
            {
                if (i != largest)
                    writer.Write(components[i] * sign);
            }
            writer.Write(transform.Scale.X);
            writer.Write(transform.Scale.Y);
            writer.Write(transform.Scale.Z);
            return (ushort)(largest << 10);
        }

        /// <summary>The asset id that the clients get for an entity type.</summary>
        private uint TypeId(string type)
        {
            uint id;
            if (!m_typeIds.TryGetValue(type ?? "", out id))
            {
                id = (uint)m_typeIds.Count + 1;
                m_typeIds[type ?? ""] = id;
            }
            return id;
        }
    }
}
