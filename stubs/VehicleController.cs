// Stand-in for Edy's Vehicle Physics' EVP.VehicleController, as the game networks it: it keeps the
// four synced inputs with the setters UNet's weaver generates and reports the speed from the
// rigidbody. It moves nothing: vehicle physics is not rebuilt.
using UnityEngine;
using UnityEngine.Networking;

namespace EVP
{
    public class VehicleController : NetworkBehaviour
    {
        public float maxSpeedForward = 20f;

        [SyncVar] public float steerInput;
        [SyncVar] public float handbrakeInput;
        [SyncVar] public float brakeInput;
        [SyncVar] public float throttleInput;

        public float NetworksteerInput { get { return steerInput; } set { steerInput = value; } }
        public float NetworkhandbrakeInput { get { return handbrakeInput; } set { handbrakeInput = value; } }
        public float NetworkbrakeInput { get { return brakeInput; } set { brakeInput = value; } }
        public float NetworkthrottleInput { get { return throttleInput; } set { throttleInput = value; } }

        public Rigidbody cachedRigidbody { get; private set; }

        /// <summary>Signed speed along the vehicle's forward, in m/s.</summary>
        public float speed { get { return Vector3.Dot(cachedRigidbody.velocity, transform.forward); } }

        private void Awake()
        {
            cachedRigidbody = GetComponent<Rigidbody>();
        }
    }
}
