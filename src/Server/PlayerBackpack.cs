/*
 * Holds one player's backpack on the host. Ids and Counts are parallel arrays sized to
 * Plugin.MaxSlots, of which only the first Slots entries are in use. Alongside them sit the
 * player's current connection, a dirty flag and a revision; ToMessage copies the used slots into a
 * BackpackStateMsg for sending.
 */
using Backpack.Net;
using Mirror;
using UnityEngine;

namespace Backpack.Server
{
    /// <summary>O inventário de um jogador (lista indexada, independente da conexão).</summary>
    internal sealed class PlayerBackpack
    {
        public readonly ulong Key;
        public readonly string Name;
        /// <summary>
        /// Both arrays are allocated at MaxSlots, so growing Slots never reallocates.
        /// </summary>
        public readonly string[] Ids = new string[Plugin.MaxSlots];
        public readonly int[] Counts = new int[Plugin.MaxSlots];
        public int Slots;
        public NetworkConnectionToClient Conn;   // null se estiver offline
        public bool Dirty;                       // mudou e precisa reenviar
        public int Revision;

        public PlayerBackpack(ulong key, string name, int slots)
        {
            Key = key;
            Name = name;
            // The requested count is clamped into BaseSlots..MaxSlots. Example: asking for 0 still
            // gives BaseSlots.
            Slots = Mathf.Clamp(slots, Plugin.BaseSlots, Plugin.MaxSlots);
        }

        /// <summary>
        /// A slot is empty when its id is null or empty, or its count is zero or less; both forms
        /// count as empty everywhere.
        /// </summary>
        public bool IsEmpty(int i) => string.IsNullOrEmpty(Ids[i]) || Counts[i] <= 0;

        public void Set(int i, string id, int count)
        {
            // Storing an empty id or a count of zero or less clears the slot to null and 0, so
            // emptiness has one stored form.
            if (string.IsNullOrEmpty(id) || count <= 0) { Ids[i] = null; Counts[i] = 0; return; }
            Ids[i] = id;
            Counts[i] = count;
        }

        /// <summary>Cresce até o número de slots pedido (nunca encurta).</summary>
        public void Grow(int slots) => Slots = Mathf.Clamp(Mathf.Max(Slots, slots), Plugin.BaseSlots, Plugin.MaxSlots);

        public int Used()
        {
            int n = 0;
            for (int i = 0; i < Slots; i++) if (!IsEmpty(i)) n++;
            return n;
        }

        public BackpackStateMsg ToMessage()
        {
            var msg = new BackpackStateMsg { Slots = Slots, Revision = Revision, ItemIds = new string[Slots], Counts = new int[Slots] };
            for (int i = 0; i < Slots; i++)
            {
                // Empty slots are sent as "" and 0, whatever values are left in the arrays.
                msg.ItemIds[i] = IsEmpty(i) ? "" : Ids[i];
                msg.Counts[i] = IsEmpty(i) ? 0 : Counts[i];
            }
            return msg;
        }
    }
}
