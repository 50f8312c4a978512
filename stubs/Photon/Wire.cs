// Stand-in for Photon's wire protocol: length-prefixed frames holding one message, an object[]
// whose first element is the operation code, with every value tagged by type.
using System;
using System.IO;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Realtime
{
    internal static class Wire
    {
        // Client to relay and relay to client (the relay inserts the sender's actor after the code
        // for Instantiate, Serialize and Rpc).
        internal const byte RoomProps = 1;      // [op, Hashtable]
        internal const byte PlayerProps = 2;    // [op, actor, Hashtable]
        internal const byte SetOpen = 3;        // [op, bool]
        internal const byte Instantiate = 4;    // [op, (creator,) prefab, position, rotation, int[] viewIds, owner, object[] data]
        internal const byte Destroy = 5;        // [op, root view id]
        internal const byte Serialize = 6;      // [op, (sender,) view id, object[] values]
        internal const byte Rpc = 7;            // to relay [op, view id, method, object[] args, target]; from relay [op, sender, view id, method, args]
        // Relay to client only.
        internal const byte Welcome = 10;       // [op, actor, room name, open, room props, object[] {actor, props}, master, server time]
        internal const byte PlayerJoined = 11;  // [op, actor, props]
        internal const byte PlayerLeft = 12;    // [op, actor, master]
        // Local only: the client's reader saw the connection end.
        internal const byte Closed = 255;

        // Rpc targets on the wire: a positive actor number, or one of these.
        internal const int TargetOthers = -1;
        internal const int TargetMaster = 0;

        private const byte TNull = 0, TBool = 1, TByte = 2, TInt = 3, TFloat = 4, TString = 5, TVector3 = 6,
            TQuaternion = 7, TObjects = 8, TInts = 9, THashtable = 10;

        /// <summary>Encodes a message as one frame: a 4-byte body length, then the body.</summary>
        internal static byte[] Frame(object[] message)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(0);
            WriteValue(writer, message);
            writer.Flush();
            buffer.Position = 0;
            writer.Write((int)buffer.Length - 4);
            writer.Flush();
            return buffer.ToArray();
        }

        internal static object[] ReadFrame(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            byte[] body = reader.ReadBytes(length);
            if (body.Length < length) throw new EndOfStreamException();
            return (object[])ReadValue(new BinaryReader(new MemoryStream(body)));
        }

        private static void WriteValue(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write(TNull); break;
                case bool b: w.Write(TBool); w.Write(b); break;
                case byte b: w.Write(TByte); w.Write(b); break;
                case int i: w.Write(TInt); w.Write(i); break;
                case float f: w.Write(TFloat); w.Write(f); break;
                case string s: w.Write(TString); w.Write(s); break;
                case Vector3 v: w.Write(TVector3); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write(TQuaternion); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case object[] items:
                    w.Write(TObjects);
                    w.Write(items.Length);
                    foreach (object item in items) WriteValue(w, item);
                    break;
                case int[] ints:
                    w.Write(TInts);
                    w.Write(ints.Length);
                    foreach (int i in ints) w.Write(i);
                    break;
                case Hashtable table:
                    w.Write(THashtable);
                    w.Write(table.Count);
                    foreach (var pair in table)
                    {
                        WriteValue(w, pair.Key);
                        WriteValue(w, pair.Value);
                    }
                    break;
                default:
                    throw new ArgumentException("Photon cannot send a value of type " + value.GetType().FullName + ".");
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case TNull: return null;
                case TBool: return r.ReadBoolean();
                case TByte: return r.ReadByte();
                case TInt: return r.ReadInt32();
                case TFloat: return r.ReadSingle();
                case TString: return r.ReadString();
                case TVector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case TQuaternion: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case TObjects:
                {
                    var items = new object[r.ReadInt32()];
                    for (int i = 0; i < items.Length; i++) items[i] = ReadValue(r);
                    return items;
                }
                case TInts:
                {
                    var ints = new int[r.ReadInt32()];
                    for (int i = 0; i < ints.Length; i++) ints[i] = r.ReadInt32();
                    return ints;
                }
                case THashtable:
                {
                    var table = new Hashtable();
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        object key = ReadValue(r);
                        table[key] = ReadValue(r);
                    }
                    return table;
                }
                default:
                    throw new InvalidDataException("Unknown value tag " + tag + ".");
            }
        }
    }
}
