/*
 * Keeps one lazily created instance that holds the assistant-active flag, which EnableAi and
 * DisableAi set through SetAi. PlayerLoaded passes the player on to the static OnPlayerLoaded
 * event.
 */
using System;

/// <summary>
/// Game-wide events, and whether an assistant is working.
/// </summary>
public class EventsManager
{
    public static event Action<Player> OnPlayerLoaded;
    private static EventsManager sInstance;
    private bool mIsAiActive;

    public static EventsManager GetInstance()
    {
        if (sInstance == null)
        {
            sInstance = new EventsManager();
        }
        return sInstance;
    }

    public bool IsAiActive
    {
        get { return mIsAiActive; }
    }

    public void PlayerLoaded(Player player)
    {
        // Without the check, raising the event with no subscribers would throw.
        if (OnPlayerLoaded != null)
        {
            OnPlayerLoaded(player);
        }
    }

    public void SetAi(bool aiActive)
    {
        mIsAiActive = aiActive;
    }

    public void EnableAi()
    {
        SetAi(true);
    }

    public void DisableAi()
    {
        SetAi(false);
    }
}
