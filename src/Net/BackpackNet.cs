/*
 * Sets up the backpack's own Mirror messages: hand-registered serializers that cap array lengths
 * and turn unreadable payloads into default values, plus a version handshake. The client's Hello
 * carries "version|pN" and the host answers with an ack only when N equals Protocol. Until that
 * ack arrives, the client sends nothing but Hello. On the host, actions and sends are accepted
 * only for connections that passed the handshake. Handlers are reinstalled whenever Mirror
 * registers its own, and each reinstall resets the handshake state. A one-time reflection check of
 * message ids can switch the whole network layer off, and received hellos, actions, states and
 * notices are passed on through events.
 */
using System;
using System.Reflection;
using Catedral;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace Backpack.Net
{
    /// <summary>Aviso que o host manda para o cliente (bilíngue; o cliente escolhe pelo idioma dele).</summary>
    internal readonly struct Notice
    {
        /// <summary>
        /// Pt also works as the presence flag: Any checks only Pt, so a notice that has only
        /// English text counts as no notice.
        /// </summary>
        public readonly string Pt, En;
        public Notice(string pt, string en) { Pt = pt; En = en; }
        public bool Any => Pt != null;
        public string Text => Lang.T(Pt, En);
    }

    /// <summary>
    /// A rede da mochila. O host é a autoridade: mensagens próprias por Mirror, um handshake
    /// de versão e um objeto-farol registrado como asset spawnável.
    /// </summary>
    internal static class BackpackNet
    {
        /// <summary>
        /// Both sides need the exact same value: the host ignores a Hello with another protocol,
        /// and the client ignores an ack with another one. Any change to the wire layout of the
        /// serializers below needs a new value, so that builds using different layouts stay apart.
        /// </summary>
        public const int Protocol = 3;

        /// <summary>
        /// Example: with Plugin.Version "1.2.0" this gives "1.2.0|p3", from which ParseProtocol
        /// reads 3 and VersionText reads "1.2.0".
        /// </summary>
        public static string HelloVersion => $"{Plugin.Version}|p{Protocol}";

        /// <summary>O protocolo são os dígitos de depois de "|p"; sem eles é 0.</summary>
        public static int ParseProtocol(string version)
        {
            if (string.IsNullOrEmpty(version)) return 0;
            // The last "|p" is used, so the version text before it does not matter. "1.0|p3" gives
            // 3, while "1.0", "1.0|px" or null give 0, and 0 never equals Protocol.
            int i = version.LastIndexOf("|p", StringComparison.Ordinal);
            return i >= 0 && int.TryParse(version.Substring(i + 2), out int p) ? p : 0;
        }

        private static string VersionText(string version)
        {
            if (string.IsNullOrEmpty(version)) return "?";
            // Only used in log lines: the text before the first '|', so "1.2.0|p3" becomes
            // "1.2.0", and a missing version becomes "?".
            int i = version.IndexOf('|');
            return i < 0 ? version : version.Substring(0, i);
        }

        /// <summary>Asset id fixo do farol que marca a mochila na partida.</summary>
        public const uint BeaconAssetId = 0x42504B01;

        /// <summary>
        /// Upper bound for the entry count of a received state. It keeps a huge or negative varint
        /// from deciding an array size; action batches use their own cap of 32.
        /// </summary>
        private const int MaxArray = 64;

        /// <summary>
        /// Set on the first CheckIds call, so the check runs once per process and does not look at
        /// assemblies loaded afterwards.
        /// </summary>
        private static bool _idsChecked;
        /// <summary>
        /// Starts true, so networking stays on when the check is skipped or fails; only a detected
        /// collision sets it false.
        /// </summary>
        private static bool _idsOk = true;
        private static float _nextBadMessageLog;

        /// <summary>
        /// Lê a mensagem; se o formato não bater (outra versão do mod, por exemplo), devolve o
        /// valor padrão em vez de deixar a exceção subir para o Mirror.
        /// </summary>
        private static T SafeRead<T>(NetworkReader r, Func<NetworkReader, T> read) where T : struct
        {
            // On failure the handler receives a zeroed struct. The handlers screen for that:
            // HandleHello drops a null Version, the state handler drops null ItemIds, the notice
            // handler drops an empty Text, and an ack with Protocol 0 never matches.
            try { return read(r); }
            catch (Exception e)
            {
                LogBadMessage(typeof(T).Name, e);
                return default;
            }
        }

        private static void LogBadMessage(string type, Exception ex)
        {
            // Allows at most one warning per 10 seconds of unscaled time; bad messages inside that
            // window are dropped without a log line.
            if (Time.unscaledTime < _nextBadMessageLog) return;
            _nextBadMessageLog = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("Backpack: mensagem " + type + " com formato diferente (outra versão do mod?), ignorada: " + ex.GetType().Name);
        }

        // ---------------- serializadores (registrados à mão) ----------------

        public static void RegisterSerializers()
        {
            // Each Reader must read the fields in exactly the order its Writer wrote them. For
            // Hello that order is the version string, then the slot count.
            Writer<BackpackHelloMsg>.write = (w, m) => { w.WriteString(m.Version); w.WriteVarInt(m.Slots); };
            Reader<BackpackHelloMsg>.read = r => SafeRead(r, x => new BackpackHelloMsg { Version = x.ReadString(), Slots = x.ReadVarInt() });

            Writer<BackpackHelloAckMsg>.write = (w, m) => w.WriteVarInt(m.Protocol);
            Reader<BackpackHelloAckMsg>.read = r => SafeRead(r, x => new BackpackHelloAckMsg { Protocol = x.ReadVarInt() });

            Writer<BackpackStateMsg>.write = (w, m) =>
            {
                // The entry count is the smallest of Slots and the two array lengths, so the loop
                // never indexes past either array. Example: Slots 10, 8 ids and 12 counts send 8
                // entries; null arrays send 0, and Max(0, n) turns a negative Slots into 0.
                int n = m.ItemIds == null || m.Counts == null ? 0 : Mathf.Min(m.Slots, Mathf.Min(m.ItemIds.Length, m.Counts.Length));
                w.WriteVarInt(Mathf.Max(0, n));
                w.WriteVarInt(m.Revision);
                for (int i = 0; i < n; i++) { w.WriteString(m.ItemIds[i] ?? ""); w.WriteVarInt(m.Counts[i]); }
            };
            Reader<BackpackStateMsg>.read = r => SafeRead(r, x =>
            {
                // The received count is clamped to 0..64 before anything is allocated, so a
                // negative count yields an empty state.
                int n = Mathf.Clamp(x.ReadVarInt(), 0, MaxArray);
                // Slots comes from the clamped entry count, not from a separate field. Revision is
                // read in the initializer after the count, matching the writer's order.
                var m = new BackpackStateMsg { Slots = n, Revision = x.ReadVarInt(), ItemIds = new string[n], Counts = new int[n] };
                for (int i = 0; i < n; i++) { m.ItemIds[i] = x.ReadString() ?? ""; m.Counts[i] = x.ReadVarInt(); }
                return m;
            });

            Writer<BackpackActionMsg>.write = (w, m) =>
            {
                // The action travels as a single byte, so only enum values 0 to 255 survive the
                // cast.
                w.WriteByte((byte)m.Action);
                w.WriteVarInt(m.From); w.WriteVarInt(m.To); w.WriteString(m.ItemId ?? ""); w.WriteVarInt(m.Count);
                w.WriteString(m.ToItemId ?? ""); w.WriteVarInt(m.Amount);
                int n = m.Slots == null ? 0 : m.Slots.Length;
                // The batch is three parallel arrays. It is dropped as a whole when ItemIds or
                // Counts is missing or shorter than Slots, then capped at 32 entries, the same cap
                // the reader applies.
                if (m.ItemIds == null || m.Counts == null || m.ItemIds.Length < n || m.Counts.Length < n) n = 0;
                n = Mathf.Min(n, 32);
                w.WriteVarInt(n);
                for (int i = 0; i < n; i++) { w.WriteVarInt(m.Slots[i]); w.WriteString(m.ItemIds[i] ?? ""); w.WriteVarInt(m.Counts[i]); }
            };
            Reader<BackpackActionMsg>.read = r => SafeRead(r, x =>
            {
                var m = new BackpackActionMsg
                {
                    Action = (BackpackAction)x.ReadByte(), From = x.ReadVarInt(), To = x.ReadVarInt(),
                    ItemId = x.ReadString() ?? "", Count = x.ReadVarInt(), ToItemId = x.ReadString() ?? "", Amount = x.ReadVarInt(),
                };
                // Same 0..32 clamp as the writer, so a negative or oversized count cannot size the
                // three arrays.
                int n = Mathf.Clamp(x.ReadVarInt(), 0, 32);
                m.Slots = new int[n]; m.ItemIds = new string[n]; m.Counts = new int[n];
                for (int i = 0; i < n; i++) { m.Slots[i] = x.ReadVarInt(); m.ItemIds[i] = x.ReadString() ?? ""; m.Counts[i] = x.ReadVarInt(); }
                return m;
            });

            // Null texts go out as "". The client ignores a notice whose Text is empty and falls
            // back to Text when TextEn is empty.
            Writer<BackpackNoticeMsg>.write = (w, m) => { w.WriteString(m.Text ?? ""); w.WriteString(m.TextEn ?? ""); };
            Reader<BackpackNoticeMsg>.read = r => SafeRead(r, x => new BackpackNoticeMsg { Text = x.ReadString(), TextEn = x.ReadString() });
        }

        // ---------------- registro dos handlers ----------------

        /// <summary>Confere se os ids de mensagem dos nossos tipos não colidem entre si nem com os de outras mensagens (sem isso uma mensagem vira outra em silêncio).</summary>
        public static bool NetworkingEnabled
        {
            // The first read runs the full reflection check; later reads return the cached result.
            get { CheckIds(); return _idsOk; }
        }

        /// <summary>
        /// These are checked for duplicate ids among themselves and against every other
        /// NetworkMessage struct that is loaded.
        /// </summary>
        private static readonly Type[] OurMessages =
        {
            typeof(BackpackHelloMsg), typeof(BackpackHelloAckMsg), typeof(BackpackStateMsg), typeof(BackpackActionMsg), typeof(BackpackNoticeMsg),
        };

        /// <summary>Id de rede de um tipo de mensagem (campo ou propriedade estática do Mirror), ou nulo se não der para ler.</summary>
        private static ushort? MessageId(Type t)
        {
            // Reads Mirror's NetworkMessageId<T>.Id by reflection and accepts it as either a
            // static field or a static property. Any failure gives null, which makes CheckIds skip
            // the check.
            try
            {
                var helper = typeof(NetworkMessageId<>).MakeGenericType(t);
                var field = helper.GetField("Id", BindingFlags.Public | BindingFlags.Static);
                if (field != null) return (ushort)field.GetValue(null);
                var prop = helper.GetProperty("Id", BindingFlags.Public | BindingFlags.Static);
                return prop != null ? (ushort)prop.GetValue(null) : (ushort?)null;
            }
            catch { return null; }
        }

        private static void CheckIds()
        {
            if (_idsChecked) return;
            _idsChecked = true;
            try
            {
                var backpackIds = new System.Collections.Generic.Dictionary<ushort, Type>();
                foreach (var t in OurMessages)
                {
                    var id = MessageId(t);
                    // If even one id cannot be read, the whole check is abandoned and _idsOk stays
                    // true.
                    if (id == null) { Plugin.Verbose("Backpack: não deu para calcular o id de rede das mensagens; conferência pulada."); return; }
                    if (backpackIds.TryGetValue(id.Value, out var other))
                    {
                        // A duplicate id among our own types disables networking at once, without
                        // scanning other assemblies.
                        Plugin.Log.LogError("Backpack: " + t.Name + " e " + other.Name + " têm o mesmo id de rede; a mochila fica desligada.");
                        _idsOk = false;
                        return;
                    }
                    backpackIds[id.Value] = t;
                }

                // Também não pode bater com uma mensagem de outro assembly.
                var own = typeof(BackpackNet).Assembly;
                // Scans every loaded assembly except this one for value types that implement
                // NetworkMessage. It keeps going after a hit, so every collision gets logged.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm == own) continue;
                    System.Type[] candidates;
                    // When some types fail to load, ReflectionTypeLoadException.Types still holds
                    // the ones that loaded, with null entries for the rest; the null check below
                    // skips those entries.
                    try { candidates = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { candidates = e.Types; }
                    catch { continue; }
                    foreach (var t in candidates)
                    {
                        // Open generic types are skipped, since a message id cannot be computed
                        // for them.
                        if (t == null || !t.IsValueType || t.ContainsGenericParameters || !typeof(NetworkMessage).IsAssignableFrom(t)) continue;
                        var idHere = MessageId(t);
                        if (idHere == null || !backpackIds.TryGetValue(idHere.Value, out var ours)) continue;
                        Plugin.Log.LogError("Backpack: " + ours.Name + " tem o mesmo id de rede de " + t.FullName + " (" + asm.GetName().Name + "); a mochila fica desligada para não atrapalhar a outra mensagem.");
                        _idsOk = false;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Backpack: conferência dos ids de rede falhou (segue sem ela): " + e.Message); }
        }

        /// <summary>Conexões que confirmaram o mod (o host sempre conta: a conexão local dele é o próprio servidor).</summary>
        private static readonly System.Collections.Generic.HashSet<int> ModdedConnections = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// The host's local connection counts without sending a Hello; any other connection counts
        /// only after a matching Hello added its connectionId.
        /// </summary>
        public static bool HasMod(NetworkConnectionToClient conn)
            => conn != null && (conn == NetworkServer.localConnection || ModdedConnections.Contains(conn.connectionId));

        public static void SendTo<T>(NetworkConnectionToClient conn, T message) where T : struct, NetworkMessage
        {
            // Sends to a null, unready or unconfirmed connection are dropped without notice, so
            // callers need no checks of their own.
            if (conn != null && conn.isReady && HasMod(conn)) conn.Send(message);
        }

        public static void Notify(NetworkConnectionToClient conn, Notice notice)
            => SendTo(conn, new BackpackNoticeMsg { Text = notice.Pt, TextEn = notice.En });

        public static event Action<NetworkConnectionToClient, BackpackHelloMsg> OnHello;
        public static event Action<NetworkConnectionToClient, BackpackActionMsg> OnAction;
        public static event Action<BackpackStateMsg> OnState;          // no cliente
        public static event Action<Notice> OnNotice; // no cliente

        // O handshake: o Hello do jogador e a confirmação do host. Sem a confirmação, o
        // cliente não manda nada além do Hello; ao registrar os handlers do cliente, o
        // estado volta a "sem resposta".
        private static readonly System.Collections.Generic.HashSet<int> IncompatibleConnections = new System.Collections.Generic.HashSet<int>();
        private static bool _serverAcked;
        /// <summary>
        /// On the host (server active) this is always true; a pure client becomes compatible only
        /// after a matching ack.
        /// </summary>
        public static bool ServerCompatible => NetworkServer.active || _serverAcked;
        public static void ResetClientHandshake() => _serverAcked = false;

        public static void SendToServer<T>(T message) where T : struct, NetworkMessage
        {
            // Unlike SendHello, this also requires ServerCompatible, which keeps a client from
            // sending anything else to a host that has not confirmed the protocol.
            if (NetworkClient.active && NetworkClient.isConnected && ServerCompatible && NetworkingEnabled) NetworkClient.Send(message);
        }

        /// <summary>Hello é o único envio ao host liberado antes da confirmação.</summary>
        public static void SendHello(BackpackHelloMsg message)
        {
            if (NetworkClient.active && NetworkClient.isConnected && NetworkingEnabled) NetworkClient.Send(message);
        }

        private static void HandleHelloAck(BackpackHelloAckMsg msg)
        {
            // An ack with another protocol is ignored, which leaves the client unconfirmed. The
            // log line appears only on the first switch to confirmed.
            if (msg.Protocol != Protocol) return;
            if (!_serverAcked) Plugin.Log.LogInfo("Backpack: o host confirmou o protocolo " + msg.Protocol + ".");
            _serverAcked = true;
        }

        internal static void RegisterClientHandlers()
        {
            // Reset before the NetworkingEnabled check, so a new client session always starts
            // unconfirmed, even when networking is off.
            _serverAcked = false;
            if (!NetworkingEnabled) return;
            // ReplaceHandler overwrites whatever handler is already registered for the type, so
            // repeated registration is harmless. requireAuthentication false lets these messages
            // through before Mirror's authentication.
            NetworkClient.ReplaceHandler<BackpackHelloAckMsg>(HandleHelloAck, requireAuthentication: false);
            NetworkClient.ReplaceHandler<BackpackStateMsg>(m =>
            {
                if (!ServerCompatible || m.ItemIds == null) return;
                try { OnState?.Invoke(m); }
                catch (Exception e) { Plugin.Log.LogWarning("Backpack: erro ao receber a mochila: " + e.Message); }
            }, requireAuthentication: false);
            NetworkClient.ReplaceHandler<BackpackNoticeMsg>(m =>
            {
                if (!ServerCompatible || string.IsNullOrEmpty(m.Text)) return;
                // An empty English text falls back to the Portuguese one, so both fields of the
                // Notice are filled.
                var n = new Notice(m.Text, string.IsNullOrEmpty(m.TextEn) ? m.Text : m.TextEn);
                try { OnNotice?.Invoke(n); }
                catch (Exception e) { Plugin.Log.LogWarning("Backpack: erro ao mostrar aviso: " + e.Message); }
            }, requireAuthentication: false);
            // For the beacon asset id, the client builds the object locally with
            // BackpackBeacon.Create at the spawn position and rotation, and destroys it on
            // unspawn.
            NetworkClient.RegisterSpawnHandler(BeaconAssetId,
                msg => BackpackBeacon.Create(msg.position, msg.rotation), go => UnityEngine.Object.Destroy(go));
            Plugin.Verbose("Backpack: handlers do cliente registrados.");
        }

        internal static void RegisterServerHandlers()
        {
            // Cleared on every server registration, so confirmations from an earlier session do
            // not carry over, even when networking then turns out to be disabled.
            ModdedConnections.Clear(); IncompatibleConnections.Clear();
            if (!NetworkingEnabled) return;
            NetworkServer.ReplaceHandler<BackpackHelloMsg>(HandleHello, requireAuthentication: false);
            NetworkServer.ReplaceHandler<BackpackActionMsg>(HandleAction, requireAuthentication: false);
            Plugin.Verbose("Backpack: handlers do servidor registrados.");
        }

        private static void HandleHello(NetworkConnectionToClient conn, BackpackHelloMsg msg)
        {
            // A null Version, which is also what an unreadable Hello produces, is ignored without
            // marking the connection either way.
            if (conn == null || msg.Version == null) return;
            int p = ParseProtocol(msg.Version);
            if (p != Protocol)
            {
                // Versão diferente: nada sai para essa conexão.
                // O jogador continua jogando; só não tem a mochila.
                if (IncompatibleConnections.Add(conn.connectionId))
                    Plugin.Log.LogWarning($"Backpack: conexão {conn.connectionId} usa outra versão do mod (v{VersionText(msg.Version)}, " +
                        $"protocolo {p}; este host: v{Plugin.Version}, protocolo {Protocol}). A mochila não abre para esse jogador.");
                return;
            }
            // A later matching Hello from the same id lifts the incompatible mark. The ack goes
            // out through conn.Send directly, before subscribers run, so it does not depend on
            // SendTo's ready check.
            IncompatibleConnections.Remove(conn.connectionId);
            if (ModdedConnections.Add(conn.connectionId)) Plugin.Log.LogInfo($"Backpack: conexão {conn.connectionId} tem o mod (v{VersionText(msg.Version)}).");
            conn.Send(new BackpackHelloAckMsg { Protocol = Protocol });
            // Subscriber exceptions are logged here and do not reach Mirror.
            try { OnHello?.Invoke(conn, msg); }
            catch (Exception e) { Plugin.Log.LogWarning("Backpack: erro ao receber o jogador: " + e); }
        }

        private static void HandleAction(NetworkConnectionToClient conn, BackpackActionMsg msg)
        {
            // Actions with Action None, and actions from connections that did not pass the
            // handshake, are dropped before any subscriber sees them.
            if (msg.Action == BackpackAction.None || !HasMod(conn)) return;
            try { OnAction?.Invoke(conn, msg); }
            catch (Exception e) { Plugin.Log.LogWarning("Backpack: erro no pedido da mochila: " + e); }
        }

        /// <summary>Tira dos conjuntos as conexões que já saíram (o connectionId se repete depois).</summary>
        public static void PruneConnections()
        {
            // Removes ids that are no longer in NetworkServer.connections. Because ids repeat, a
            // stale entry would let a new connection with the same id pass HasMod without sending
            // a Hello.
            ModdedConnections.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
            IncompatibleConnections.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
        }
    }
}
