// Stands in for the Wwise Unity integration: nothing sounds. Events and RTPC values are accepted
// and dropped, PostEvent gives no playing id (0), no id is ever playing, and the ambient
// component only holds what is set on it.
using UnityEngine;

public static class AkSoundEngine
{
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        return 0;
    }

    public static void SetRTPCValue(string name, float value, GameObject gameObject = null)
    {
    }

    public static void StopAll()
    {
    }

    public static void GetPlayingIDsFromGameObject(GameObject gameObject, ref uint count, uint[] playingIds)
    {
        count = 0;
    }
}

public class AkAmbient : MonoBehaviour
{
    public AK.Wwise.Event data = new AK.Wwise.Event();
    public bool useCallbacks;
    public float transitionDuration;

    public void HandleEvent(GameObject in_gameObject)
    {
    }

    public void Stop(int transitionDuration)
    {
    }
}

public class AkEventCallbackInfo
{
    public uint eventId;
}

public class AkEventCallbackMsg
{
    public AkEventCallbackInfo info = new AkEventCallbackInfo();
}

public class AkSoundEngineController
{
    public static AkSoundEngineController Instance { get; } = new AkSoundEngineController();

    public bool terminating;
}

namespace AK.Wwise
{
    [System.Serializable]
    public class Event
    {
        public uint Id;
        public uint PlayingId;
    }
}
