/*
 * Describes one game room (ids, scene, room type, network endpoint, lifecycle state, display name,
 * tags and free-form JSON) and converts it to and from JSON and a byte buffer. The JSON field
 * names don't all match the property names: Type is stored as "room" and Host as "ip". FromJSON
 * returns null when ip or port is missing and fills the other absent fields with zero or an empty
 * string. GetBytes and FromBytes must write and read the same fields in the same order. IsPublic,
 * KeepAlive and State are carried by neither format, nor by the copy constructor.
 */
using System;
using System.Linq;

namespace VALSANO.Reactor
{
   [Serializable]
   public class ksRoomInfo : ksIBufferable
   {
      private uint m_image;
      private uint m_id;
      private string m_scene;
      private string m_type;
      private bool m_isPublic;
      private bool m_keepAlive;
      private RoomState m_state;

      // Default ip and port
      private string m_host = "127.0.0.1";
      /// <summary>
      /// Defaults used by the parameterless constructor; FromJSON and FromBytes overwrite both.
      /// </summary>
      private ushort m_port = 8000;

      // Friendly identifiers
      private string m_name = "";
      /// <summary>
      /// Kept non-null through the PublicTags setter, which FromBytes relies on when it clears the
      /// set in place.
      /// </summary>
      private ksHashSet<string> m_tags = new ksHashSet<string>();

      // Arbitrary data for listing
      private ksJSON m_publicData = new ksJSON();

      /// <summary>
      /// Stored only in memory: ToJSON and GetBytes don't include it, so a room rebuilt from either
      /// form starts as STARTING.
      /// </summary>
      public enum RoomState
      {
         STARTING,
         RUNNING,
         STOPPING
      };

      #region Public Properties
      public uint Image { get { return m_image; } set { m_image = value; } }
      public uint Id { get { return m_id; } set { m_id = value; } }
      public string Scene { get { return m_scene; } set { m_scene = value; } }
      public string Type { get { return m_type; } set { m_type = value; } }
      public string Host { get { return m_host; } set { m_host = value; } }
      public ushort Port { get { return m_port; } set { m_port = value; } }
      public string Name { get { return m_name; } set { m_name = value; } }
      public bool IsPublic { get { return m_isPublic; } set { m_isPublic = value; } }
      internal bool KeepAlive { get { return m_keepAlive; } set { m_keepAlive = value; } }
      public RoomState State { get { return m_state; } set { m_state = value; } }
      /// <summary>
      /// Assigning null gives an empty set rather than null.
      /// </summary>
      public ksHashSet<string> PublicTags { get { return m_tags; } internal set { if (value == null) m_tags = new ksHashSet<string>(); else m_tags = value; } }
      public ksJSON PublicData { get { return m_publicData; } internal set { m_publicData = value; } }
      #endregion

      public ksRoomInfo()
      {
      }

      /// <summary>
      /// IsPublic, KeepAlive and State aren't copied and keep their defaults (false, false,
      /// STARTING). Public data is printed and parsed again, so the copy owns separate JSON; this
      /// throws if the source's PublicData is null.
      /// </summary>
      public ksRoomInfo(ksRoomInfo copy)
      {
         m_image = copy.Image;
         m_id = copy.Id;
         m_host = copy.Host;
         m_port = copy.Port;
         m_scene = copy.Scene;
         m_type = copy.Type;
         m_name = copy.Name;
         m_publicData = ksJSON.Parse(copy.PublicData.Print(false, true));
         m_tags = new ksHashSet<string>(copy.PublicTags);
      }

      public ksRoomInfo(string host, ushort port)
      {
         m_host = host;
         m_port = port;
      }

      public ksJSON ToJSON()
      {
         ksJSON roomJSON = new ksJSON();
         roomJSON.SetField("image", (ksJSON)m_image);
         roomJSON.SetField("id", (ksJSON)m_id);
         roomJSON.SetField("scene", (ksJSON)m_scene);
         roomJSON.SetField("room", (ksJSON)m_type);
         roomJSON.SetField("ip", (ksJSON)m_host);
         // The port is written as an int; FromJSON casts it back to ushort.
         roomJSON.SetField("port", (ksJSON)(int)m_port);
         roomJSON.SetField("name", (ksJSON)m_name);
         // The room's own JSON object is placed in the result, not a copy, so later edits to
         // either one show up in both.
         roomJSON.SetField("public data", m_publicData);

         // Add each tag to array
         ksJSON tagsJSON = new ksJSON(ksJSON.Types.ARRAY);
         if (m_tags != null)
         {
            foreach (string tag in m_tags)
               tagsJSON.Add((ksJSON)tag);
         }
         roomJSON.SetField("tags", tagsJSON);

         return roomJSON;
      }

      /// <summary>
      /// Only ip and port are required; any other missing field is logged as a warning and then
      /// defaulted below.
      /// </summary>
      public static ksRoomInfo FromJSON(ksJSON json)
      {
         bool error = false;

         // Image and id are not required
         if (!json.HasField("image"))
            ksLog.Warning(typeof(ksRoomInfo), "JSON data missing image field");
         if (!json.HasField("id"))
            ksLog.Warning(typeof(ksRoomInfo), "JSON data missing id field");
         if (!json.HasField("scene"))
            ksLog.Warning(typeof(ksRoomInfo), "JSON data missing scene field");
         if (!json.HasField("room"))
            ksLog.Warning(typeof(ksRoomInfo), "JSON data missing room field");

         // IP address and port are required
         if (!json.HasField("ip"))
         {
            ksLog.Error(typeof(ksRoomInfo), "JSON data missing ip field");
            error = true;
         }
         if (!json.HasField("port"))
         {
            ksLog.Error(typeof(ksRoomInfo), "JSON data missing port field");
            error = true;
         }

         // Room's name is not required, but probably should include
         if (!json.HasField("name"))
            ksLog.Warning(typeof(ksRoomInfo), "JSON data missing name field");

         // Bail out due to error
         if (error)
            return null;

         // Absent fields fall back to the defaults given here, e.g. a JSON object without "image"
         // yields Image 0 and without "name" yields an empty Name.
         ksRoomInfo info = new ksRoomInfo();
         info.Image = json.GetField("image", (ksJSON)0).UInt;
         info.Id = json.GetField("id", (ksJSON)0).UInt;
         info.Scene = json.GetField("scene", (ksJSON)"").String;
         info.Type = json.GetField("room", (ksJSON)"").String;
         info.Host = json.GetField("ip", (ksJSON)"").String;
         // The cast doesn't check the range: a port of 70000 wraps to 4464.
         info.Port = (ushort)json.GetField("port", (ksJSON)0).Int;
         info.Name = json.GetField("name", (ksJSON)"").String;
         // When "public data" is absent, the empty ksJSON from the field initializer is kept.
         if (json.HasField("public data"))
            info.PublicData = json.GetField("public data");
         if (json.HasField("tags"))
         {
            info.m_tags = new ksHashSet<string>();
            // Tags go into a set, so duplicates in the JSON array collapse to one entry.
            foreach (ksJSON tag in json.GetField("tags").Array)
               info.m_tags.Add(tag.String);
         }

         return info;
      }

      /// <summary>
      /// Write order: image, id, scene, type, host, port, name, public data as text, then tags.
      /// FromBytes reads in exactly this order, so both methods must change together.
      /// </summary>
      public byte[] GetBytes()
      {
         ksOutputBuffer output = new ksOutputBuffer();
         output.Write(m_image);
         output.Write(m_id);
         output.Write(m_scene);
         output.Write(m_type);
         output.Write(m_host);
         output.Write(m_port);
         output.Write(m_name);
         // A null public data object is written as a null string, which FromBytes turns back into
         // an empty ksJSON rather than null.
         output.Write(m_publicData == null ? null : m_publicData.Print(false, true));
         output.Write(m_tags == null ? null : m_tags.ToArray());
         return output.GetBytes();
      }

      /// <summary>
      /// Overwrites the fields of this existing instance; IsPublic, KeepAlive and State keep their
      /// current values.
      /// </summary>
      public void FromBytes(byte[] data)
      {
         ksInputBuffer input = new ksInputBuffer(data);
         m_image = input.GetUInt();
         m_id = input.GetUInt();
         m_scene = input.GetString();
         m_type = input.GetString();
         m_host = input.GetString();
         m_port = input.GetUShort();
         m_name = input.GetString();
         string publicData = input.GetString();
         m_publicData = publicData == null ? new ksJSON() : ksJSON.Parse(publicData);
         string[] tagArray = input.GetStringArray();
         // The existing set is emptied in place, so anyone holding the PublicTags reference sees
         // the new tags.
         m_tags.Clear();
         if (tagArray != null)
         {
            foreach (string tag in tagArray)
               m_tags.Add(tag);
         }
      }

      public static implicit operator ksMultiType(ksRoomInfo info)
      {
         return new ksMultiType(info);
      }

      public static implicit operator ksRoomInfo(ksMultiType multiType)
      {
         return multiType.ToBufferable<ksRoomInfo>();
      }

      /// <summary>
      /// Gives for example "12(Arena:Deathmatch)" for Id 12, Scene "Arena" and Type "Deathmatch".
      /// </summary>
      public override string ToString()
      {
         return Id + "(" + Scene + ":" + Type + ")";
      }
   }
}
