/*
 * Contract for working with the cluster: connection state, starting, stopping and listing rooms,
 * sending RPCs to rooms chosen by id or tag, and reading, writing and deleting persistent
 * properties. Room start, stop and lookup and every property call return a ksAsyncResult, so their
 * results arrive later, while the RPC calls return nothing.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Server
{
    public interface ksICluster
    {
        bool IsConnected { get; }
        bool Exists { get; }

        bool PersistentPropertiesEnabled { get; }

        ksEventMap<ksClusterEvents.RPCHandler> OnRPC { get; }
        
        /// <summary>
        /// Tags can be given as any sequence or as trailing arguments; GetRoomInfo offers the same
        /// two forms.
        /// </summary>
        ksAsyncResult<ksRoomInfo> StartRoom(string name, string sceneName, string roomType, ksJSON userData = null, IEnumerable<string> tags = null);
        ksAsyncResult<ksRoomInfo> StartRoom(string name, string sceneName, string roomType, ksJSON userData = null, params string[] tags);
        ksAsyncResult StopRoom(params uint[] roomIds);
        ksAsyncResult<List<ksRoomInfo>> GetRoomInfo(IEnumerable<string> tags);
        ksAsyncResult<List<ksRoomInfo>> GetRoomInfo(params string[] tags);

        void CallRoomRPC(uint rpcId, params ksMultiType[] args);
        void CallRoomRPC(IEnumerable<uint> roomIds, uint rpcId, params ksMultiType[] args);
        void CallRoomRPC(string tag, uint rpcId, params ksMultiType[] args);
        void CallRoomRPC(IEnumerable<string> tags, uint rpcId, params ksMultiType[] args);
        
        /// <summary>
        /// Each property call takes a cache mode that has a default, and all of them hand back a
        /// dictionary of string keys to ksMultiType values.
        /// </summary>
        ksAsyncResult<Dictionary<string, ksMultiType>> GetProperty(string key, ksClusterProperty.ReadCache caching = ksClusterProperty.ReadCache.CacheFirst);
        ksAsyncResult<Dictionary<string, ksMultiType>> SetProperty(string key, ksMultiType value, ksClusterProperty.WriteCache caching = ksClusterProperty.WriteCache.Update);
        ksAsyncResult<Dictionary<string, ksMultiType>> SetProperty(Dictionary<string, ksMultiType> properties, ksClusterProperty.WriteCache caching = ksClusterProperty.WriteCache.Update);
        ksAsyncResult<Dictionary<string, ksMultiType>> DeleteProperty(string key, ksClusterProperty.DeleteCache caching = ksClusterProperty.DeleteCache.CacheRemoved);
    }
}
