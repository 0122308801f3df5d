using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using Codec;

namespace VALSANO.Reactor.Client {
    /// <summary>
    /// KSNet Service responsible for interacting with and managing instances
    /// of ksNet rooms.
    /// </summary>
    public class ksService {
        public delegate void RoomListCallback(List<ksRoomInfo> roomList, string error);

        /// <summary>
        /// Path to where we store files locally
        /// </summary>
        public static string AppDataPath {
            get {
                // The path is resolved once, on first use. It must be set before a service is
                // constructed for the load to use it, and it also decides where models are saved.
                // Setting null resolves the default again.
                if (m_appDataPath == null) {
                    m_appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }

                return m_appDataPath;
            }
            set {
                m_appDataPath = value;
            }
        }

        /// <summary>
        /// Path to the PrisaTo folder, from which the model will also be stored
        /// and loaded
        /// </summary>
        private static string PrisaToPath {
            get {
                return AppDataPath + "/PrisaTo";
            }
        }

        /// <summary>
        /// Path to the StaticModel.bin file.
        /// </summary>
        private static string StaticModelPath {
            get {
                return PrisaToPath + "/StaticModel.bin";
            }
        }

        /// <summary>
        /// Returns an array of bytes that represent the static model's checksum as a 20b SHA-1 hash when the
        /// service initializes if static model data blob was persisted to disk.
        /// </summary>
        internal static byte[] ModelChecksum {
            get {
                // This is null when no model was loaded or the model was empty.
                return m_modelChecksum;
            }
        }

        /// <summary>
        /// Returns an array of bytes representing the static model that will be uploaded to the
        /// server if the saved model does not match the server checksum.
        /// </summary>
        internal static byte[] ModelData {
            get {
                return m_modelData;
            }
        }

        /// <summary>
        /// Gets the coroutine manager.
        /// </summary>
        internal ksCoroutineManager Coroutines {
            get {
                return m_coroutines;
            }
        }

        /// <summary>
        /// Manages region state, local input propagation and remote input propagation for
        /// a collection of room connections.
        /// </summary>
        public ksInputMarshaller InputMarshaller {
            get {
                return m_inputMarshaller;
            }
        }

        /// <summary>
        /// Client factory for player controllers. The KSNet service is responsible for propagating
        /// the data in this factory to any rooms it starts or joins.
        /// It is strongly recommended to use this factory rather than the <see cref="ksBaseRoom"/>
        /// factory for controller registration, to ensure rooms use the correct client-side
        /// controller implementations for simulation and input.
        /// </summary>
        public ksPlayerControllerFactory PlayerControllerFactory {
            get {
                return m_playerControllerFactory;
            }
        }

        /// <summary>
        /// Sets the web request factory.  By default, KSNet uses HttpWebRequest, but
        /// may also work with WWW or any other web request implementation that fulfills the
        /// ksIWebRequest interface contract.
        /// </summary>
        /// <value>Web request factory.</value>
        public ksIWebRequestFactory WebRequestFactory {
            set {
                WebServerAPI.WebRequestFactory = value;
            }
        }

        /// <summary>
        /// Player account API.  This object is used to perform web requests to authenticate
        /// players and generate authorization tickets to connect to rooms using room JOIN level passwords.
        /// </summary>
        public ksPlayerAPI PlayerAPI {
            get {
                return m_playerAPI;
            }
        }

        /// <summary>
        /// Returns the list of rooms.
        /// </summary>
        public ksConstList<ksBaseRoom> Rooms {
            get {
                if (m_constRooms == null) {
                    m_constRooms = new ksConstList<ksBaseRoom>(m_rooms);
                }

                return m_constRooms;
            }
        }

        private static object m_modelLock = new object();
        private static string m_appDataPath = null;
        private static byte[] m_modelChecksum = null;
        private static byte[] m_modelData = null;

        private ksLinkedList<ksBaseRoom> m_rooms = new ksLinkedList<ksBaseRoom>();
        private ksPlayerAPI m_playerAPI;
        private long m_lastTimestamp;
        private ksConstList<ksBaseRoom> m_constRooms;
        private ksInputMarshaller m_inputMarshaller = new ksInputMarshaller();
        private ksPlayerControllerFactory m_playerControllerFactory = new ksPlayerControllerFactory();
        // Counter for rooms using local id values
        private uint m_nextLocalRoomId = 1;
        private ksCoroutineManager m_coroutines = new ksCoroutineManager();

        /// <summary>
        /// Loads a static model stored in a file at the specified path if it exists, and returns a ksService object for
        /// use in interacting with the KSNet roomSpaces between a client and server
        /// </summary>
        public ksService() {
            // Load the static model if it exists
            try {
                // A missing or unreadable file leaves the service without a model. Errors are only
                // logged and construction continues.
                if (File.Exists(StaticModelPath)) {
                    using (FileStream fstream = File.OpenRead(StaticModelPath)) {
                        // Loading from disk does not write the file back.
                        SetStaticModel(fstream, false);
                    }
                }
            } catch (Exception e) {
                ksLog.Warning(this, "Failed to open static model file.", e);
            }

            m_playerAPI = new ksPlayerAPI(CoroutineWebRequestHandler);
        }

        // Handler for making all webrequests pass through the coroutine manager
        private ksIWebRequest CoroutineWebRequestHandler(string url, System.Net.WebHeaderCollection headers, string method,
            ksJSON data, ksWebResponse.Handler onComplete, object asyncState) {
            // Requests run as coroutines advanced by Update. No request object is returned, so
            // callers always get null.
            if (m_coroutines != null) {
                m_coroutines.Start(VALSANO.Reactor.Client.WebServerAPI.AsyncRequest(url, headers, method, data, onComplete, asyncState));
            }

            return null;
        }

        /// <summary>
        /// Initiates a disconnect from all environments.
        /// </summary>
        /// <param name="immediate">If set to <c>true</c> immediate.</param>
        public void Disconnect(bool immediate = false) {
            // Rooms stay in the list; Update drops them once they report disconnected.
            foreach (ksBaseRoom room in m_rooms) {
                room.Disconnect(immediate);
            }
        }

        /// <summary>
        /// If the room exists, check if already connected, else (re)connect the room object
        /// If the room does not exist, create it and start to connect
        /// </summary>
        public bool JoinRoom(ksBaseRoom room, ksPlayerAPI.Session session, params ksMultiType[] authArgs) {
            if (room == null) {
                ksLog.Warning(this, "Could not connect.  Room is null.");
                return false;
            }

            if (room.IsConnected || room.IsConnecting) {
                ksLog.Warning(this, "Could not connect to room " + room.Id.ToString() + " because a connection to this room already exists.");
                return false;
            }

            if (room.Id == 0) {
                // Rooms without a server id get a local one. The counter starts at 1 so that 0
                // keeps meaning unassigned.
                room.Info.Id = m_nextLocalRoomId;
                m_nextLocalRoomId++;
            }

            // Another equal room object blocks the join only while it is connected or connecting.
            // An inactive one is left for Update to remove.
            if (!HasConnection(room)) {
                if (ContainsRoom(room)) {
                    // Still listed from its previous connection; its old input registration is
                    // dropped so CONNECTED registers it once.
                    m_inputMarshaller.RemoveRegistrar(room.InputRegistrar);
                } else {
                    m_rooms.Add(room);

                    // Connect events
                    room.OnStateChange += OnRoomStateChange;
                }

                ksLog.Debug(this, "Connecting to session");

                // The state handler is attached before Connect, so a change to CONNECTED raised
                // during the call still registers the room's input.
                room.Connect(m_playerControllerFactory, session, authArgs);
                return true;
            } else {
                ksLog.Warning(this, "Could not connect to room " + room.Id.ToString() + " because a connection to this room already exists.");
                return false;
            }
        }

        /// <summary>
        /// Check if the room already exists
        /// </summary>
        private bool HasConnection(ksBaseRoom room) {
            foreach (ksBaseRoom r in m_rooms) {
                if (r.Equals(room)) {
                    if (r.IsConnected || r.IsConnecting) {
                        return true;
                    }
                }
            }

            return false;
        }

        // Check if this exact room object is already listed
        private bool ContainsRoom(ksBaseRoom room) {
            foreach (ksBaseRoom r in m_rooms) {
                if (ReferenceEquals(r, room)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// If the room is active, disconnect
        /// </summary>
        public void LeaveRoom(ksBaseRoom room, bool immediate = false) {
            if (room != null) {
                if (room.IsConnected || room.IsConnecting) {
                    room.Disconnect(immediate);
                }
            }
        }

        /// <summary>
        /// Manually query the server for the list of currently running
        /// public rooms.  This is useful to generate server browser
        /// USI items.  The static UpdateRoomInfo method should be used to
        /// initialize newly created room objects until they properly become
        /// compatible with the ksRoomInfo class.
        /// </summary>
        /// <param name="url">URL.</param>
        public void GetServers(string url, string binding, ksService.RoomListCallback callback) {
            m_coroutines.Start(VALSANO.Reactor.Client.WebServerAPI.GetServers(url, binding, callback));
        }

        /// <summary>
        /// Update this instance with the specified unscaled and real time deltas.
        /// </summary>
        public void Update(float unscaledDeltaTime, float realDeltaTime = -1.0f) {
            // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
            long now = DateTime.Now.Ticks;

            // A negative real delta means it is measured from the wall clock. The first call has
            // no earlier timestamp and assumes a 60 Hz frame: 1000 / 60 ≈ 16.67 ms, or about
            // 0.0167 s.
            if (realDeltaTime < 0) {
                float deltaMilliseconds = m_lastTimestamp == 0 ? (1000.0f / 60.0f) : (now - m_lastTimestamp) / 10000.0f;
                realDeltaTime = deltaMilliseconds / 1000.0f;
            }

            m_lastTimestamp = now;

            m_coroutines.UpdateCoroutines(unscaledDeltaTime, realDeltaTime);

            foreach (ksBaseRoom room in m_rooms) {
                // Removal uses the state before the update. A room that disconnects during this
                // update still gets this update and is dropped on the next one. The current node
                // is removed in place during enumeration.
                ksBaseRoom.ConnectionStates stateBeforeUpdate = room.ConnectionState;
                room.Update(unscaledDeltaTime, realDeltaTime);

                // Remove inactive rooms
                if (stateBeforeUpdate == ksBaseRoom.ConnectionStates.DISCONNECTED ||
                    stateBeforeUpdate == ksBaseRoom.ConnectionStates.NOT_CONNECTED) {
                    room.OnStateChange -= OnRoomStateChange;
                    // This undoes the input registration made when the room reached CONNECTED.
                    m_inputMarshaller.RemoveRegistrar(room.InputRegistrar);
                    m_rooms.RemoveCurrent();
                }
            }
        }

        /// <summary>
        /// Add a registrar to the input marshaller or remove one
        /// </summary>
        private void OnRoomStateChange(ksBaseRoom room, ksBaseRoom.ConnectionStates status) {
            // Input is registered only on CONNECTED. It is unregistered when Update drops the
            // room.
            if (status == ksBaseRoom.ConnectionStates.CONNECTED) {
                m_inputMarshaller.AddRegistrar(room.InputRegistrar, room.Input);
            }
        }

        /// <summary>
        /// Stores static data in a byte array and computes a 20b SHA-1 hash for comparison to server static model
        /// </summary>
        internal static void SetStaticModel(Stream modelStream, bool saveToFile = false) {
            if (modelStream == null) {
                return;
            }

            // The lock keeps the data, encoder symbols and checksum of one model together when
            // models are set from several threads.
            lock (m_modelLock) {
                m_modelData = new byte[modelStream.Length];
                modelStream.Read(m_modelData, 0, (int)modelStream.Length);

                // Build the encoder symbols from the model data
                HuffmanEncoder.DefaultSymbols = HuffmanEncoder.BytesToSymbols(m_modelData);

                // Encoder symbols are rebuilt even for empty data. Only the checksum becomes null,
                // so an empty model has no checksum to compare.
                if (m_modelData.Length == 0) {
                    m_modelChecksum = null;
                } else {
                    // SHA-1 yields a 20-byte hash.
                    m_modelChecksum = new SHA1Managed().ComputeHash(m_modelData);
                }

                if (saveToFile) {
                    try {
                        if (!Directory.Exists(PrisaToPath)) {
                            Directory.CreateDirectory(PrisaToPath);
                        }

                        using (FileStream fstream = File.Open(StaticModelPath, FileMode.OpenOrCreate, FileAccess.Write)) {
                            // OpenOrCreate keeps existing bytes, so the file is truncated first.
                            // Otherwise a shorter model would leave the tail of the old one
                            // behind.
                            fstream.SetLength(0);
                            fstream.Write(m_modelData, 0, m_modelData.Length);
                            fstream.Close();
                        }
                    } catch (Exception e) {
                        // A failed save is only logged; the in-memory model has already been
                        // replaced.
                        ksLog.Warning("ksService", "Failed to save static model to file.", e);
                    }
                }
            }
        }
    }
}
