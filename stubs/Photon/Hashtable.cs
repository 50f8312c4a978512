// Stand-in for Photon's ExitGames.Client.Photon.Hashtable: the key/value table used for custom
// properties.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>A missing key reads as null instead of throwing.</summary>
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        /// <summary>Applies a property change: a null value removes the key, as the server does.</summary>
        internal void Merge(Hashtable changes)
        {
            foreach (KeyValuePair<object, object> pair in changes)
            {
                if (pair.Value == null) Remove(pair.Key);
                else base[pair.Key] = pair.Value;
            }
        }
    }
}
