using System;
using Backpack.Game;
using Backpack.Net;
using Backpack.UI;
using Mirror;
using UnityEngine;

namespace Backpack.Client
{
    // Estado da mochila visto por este cliente: o publicado pelo host ou o da mochila local.
    internal class BackpackClient : MonoBehaviour
    {
        public static BackpackStateMsg State;
        public static bool HasState;
        public static int Revision;
        public static event Action Changed;

        static int _matchKey;
        static bool _helloSent;
        static float _helloSentAt;
        static float _inLevelSince = -1f;
        bool _wasConnected;

        // O HostOtherVersion só conta depois disto, para dar tempo à resposta do hello.
        const float HelloAckWindow = 5f;

        public static bool InMatch =>
            NetworkClient.active && Match.InLevel && Match.LocalPlayer != null;

        // Host com o mod: é o próprio servidor ou publicou o beacon.
        public static bool HostHasMod => NetworkServer.active || BackpackBeacon.Current != null;

        public static bool HostOtherVersion =>
            _helloSent && !BackpackNet.ServerCompatible && Time.unscaledTime - _helloSentAt > HelloAckWindow;

        // Nos primeiros 8 s da partida ainda não decide cair na mochila local.
        public static bool JustEntered => _inLevelSince < 0f || Time.unscaledTime - _inLevelSince < 8f;

        void Awake()
        {
            BackpackNet.OnState += HandleState;
            BackpackNet.OnNotice += HandleNotice;
        }

        void Update()
        {
            bool connected = NetworkClient.active && NetworkClient.isConnected;
            if (!connected)
            {
                // Leaving the connection or the level clears match state; listeners hear of it
                // only if a state had been shown.
                if (_matchKey != 0 || HasState) ResetMatch();
                // The handshake reset runs once per disconnect, on the first unconnected frame
                // after a connected one.
                if (_wasConnected) BackpackNet.ResetClientHandshake();
                _wasConnected = false;
                return;
            }
            _wasConnected = true;

            if (!Match.InLevel)
            {
                if (_matchKey != 0 || HasState) ResetMatch();
                _inLevelSince = -1f;
                return;
            }
            if (_inLevelSince < 0f) _inLevelSince = Time.unscaledTime;

            // Mochila local: não há hello a mandar.
            if (LocalBackpack.Active) { LocalBackpack.Tick(); return; }

            var beacon = BackpackBeacon.Current;
            // The beacon's instance id keys the match: a new beacon object means a new match and a
            // new hello; 0 means no beacon.
            int key = beacon != null ? beacon.GetInstanceID() : 0;
            if (key != _matchKey)
            {
                ResetMatch();
                _matchKey = key;
            }

            // Um hello por beacon, com o cliente pronto.
            if (key != 0 && !_helloSent && NetworkClient.ready)
            {
                BackpackNet.SendHello(new BackpackHelloMsg
                    { Version = BackpackNet.HelloVersion, Slots = BackpackSave.Slots });
                _helloSent = true;
                _helloSentAt = Time.unscaledTime;
                Plugin.Verbose($"Backpack: hello mandado ({BackpackSave.Slots} espaços).");
            }

            // Passado o prazo, sem beacon ou com host de outra versão, cai na mochila própria.
            if (!NetworkServer.active && !JustEntered && Match.LocalPlayer != null)
            {
                // This runs once per match: from the next frame the LocalBackpack.Active check
                // returns first.
                if (key == 0 || HostOtherVersion) LocalBackpack.Start(BackpackSave.Slots);
            }
        }

        static void ResetMatch()
        {
            var wasVisible = HasState;
            HasState = false;
            State = default;
            _helloSent = false;
            _matchKey = 0;
            // Revision moves even when nothing was visible, so readers comparing revisions still
            // see the reset.
            Revision++;
            LocalBackpack.Stop();
            // Só avisa os ouvintes se havia estado.
            if (wasVisible) RaiseChanged();
        }

        public static void Send(BackpackActionMsg msg)
        {
            if (LocalBackpack.Active) LocalBackpack.Enqueue(msg);
            else BackpackNet.SendToServer(msg);
        }

        // Estado da mochila local, sem rede.
        internal static void PublishLocal(BackpackStateMsg msg)
        {
            State = msg;
            HasState = true;
            Revision++;
            RaiseChanged();
        }

        internal static void Notify(Notice notice)
        {
            HandleNotice(notice);
        }

        static void HandleState(BackpackStateMsg msg)
        {
            // Network states are dropped unless a hello went out for the current beacon, and never
            // replace the local backpack.
            if (!Match.InLevel || _matchKey == 0 || !_helloSent || LocalBackpack.Active) return;
            State = msg;
            HasState = true;
            Revision++;
            RaiseChanged();
        }

        // Ouvinte alheio que estoura cai aqui.
        static void RaiseChanged()
        {
            try { Changed?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Backpack: erro num ouvinte de BackpackApi.LocalChanged: {e.Message}"); }
        }

        static void HandleNotice(Notice notice)
        {
            var text = notice.Text;
            if (BackpackWindow.Instance != null && BackpackWindow.Instance.IsOpen)
                BackpackWindow.Instance.ShowStatus(text);
            else
                Notices.Show(text);
        }
    }
}
