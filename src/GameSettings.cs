/*
 * Keeps one lazily created instance holding the steering type. SetSteeringType stores the value
 * first and then notifies OnGameSettingsChanged subscribers, so they read the new value through
 * GetSteeringType.
 */
using System;

namespace GameCache
{
    /// <summary>
    /// The player's settings; a change raises OnGameSettingsChanged.
    /// </summary>
    public class GameSettings
    {
        public static event Action OnGameSettingsChanged;
        private static GameSettings sInstance;
        private int mSteeringType;

        public static GameSettings GetInstance()
        {
            if (sInstance == null)
            {
                sInstance = new GameSettings();
            }
            return sInstance;
        }

        public int GetSteeringType()
        {
            return mSteeringType;
        }

        public void SetSteeringType(int steeringType)
        {
            mSteeringType = steeringType;
            // Raised on every call, even when the value is unchanged, and skipped when nobody
            // subscribes.
            if (OnGameSettingsChanged != null)
            {
                OnGameSettingsChanged();
            }
        }
    }
}
