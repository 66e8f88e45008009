using Mirror;
using UnityEngine;

namespace Backpack.Net
{
    /// <summary>O farol: um objeto extra, registrado como asset spawnável, criado só aqui na cena.</summary>
    internal class BackpackBeacon : MonoBehaviour
    {
        public static BackpackBeacon Current { get; private set; }

        public static GameObject Create(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("BackpackBeacon");
            // Components are added while the object is inactive, so OnEnable runs only once the
            // identity, the beacon and the position are all in place.
            go.SetActive(false); // inativo enquanto os componentes são adicionados
            go.transform.SetPositionAndRotation(position, rotation);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<BackpackBeacon>();
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Current is the most recently enabled beacon. A destroyed beacon clears it only if it is
        /// still the current one.
        /// </summary>
        private void OnEnable() => Current = this;
        private void OnDestroy() { if (Current == this) Current = null; }
    }
}
