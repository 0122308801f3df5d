/*
 * Delegate signatures for cluster callbacks: RPCs addressed by room id, plus room-info and
 * property results that carry an error string alongside the data.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Server
{
  public class ksClusterEvents
  {
    public delegate void RPCHandler(uint roomId, params ksMultiType[] arguments);
    public delegate void GetRoomInfoListHandler(List<ksRoomInfo> roomInfo, string error);
    public delegate void GetRoomInfoHandler(ksRoomInfo roomInfo, string error);
    public delegate void PropertyHandler(Dictionary<string, ksMultiType> properties,
          ksClusterProperty.ActionTypes action, string error);
  }
}
