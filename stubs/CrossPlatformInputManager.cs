// Stand-in for Standard Assets' CrossPlatformInputManager: named virtual axes, made on first use;
// the host's input goes in through VirtualAxisReference(name).Update(value).
using System.Collections.Generic;

namespace UnityStandardAssets.CrossPlatformInput
{
    public static class CrossPlatformInputManager
    {
        private static readonly Dictionary<string, VirtualAxis> sAxes = new Dictionary<string, VirtualAxis>();

        public static float GetAxis(string name)
        {
            return VirtualAxisReference(name).GetValue;
        }

        /// <summary>
        /// An unknown name makes and registers a new axis here, unlike Standard Assets, whose
        /// VirtualAxisReference returns null.
        /// </summary>
        public static VirtualAxis VirtualAxisReference(string name)
        {
            if (!sAxes.ContainsKey(name))
            {
                sAxes[name] = new VirtualAxis();
            }
            return sAxes[name];
        }

        public class VirtualAxis
        {
            private float mValue;

            public float GetValue { get { return mValue; } }

            public void Update(float value)
            {
                mValue = value;
            }
        }
    }
}
