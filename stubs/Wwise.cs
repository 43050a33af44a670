// Stand-in for the Wwise Unity integration (AkUnitySoundEngine and its types). No sound device:
// it checks banks, keeps what plays with its RTPC values, and lets the host end an event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_InvalidFile = 7 }

[Flags]
public enum AkCallbackType : uint { AK_EndOfEvent = 1 }

public class AkCallbackInfo { }

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public sealed class AkGameObj : MonoBehaviour { }

public static class AkUnitySoundEngine
{
    public sealed class Playing
    {
        public string Event;
        public GameObject GameObject;
        public uint Id;
        public bool Stopped, Ended;
        public readonly Dictionary<string, float> Rtpc = new();
        internal uint Flags;
        internal AkCallbackManager.EventCallback Callback;
        internal object Cookie;
    }

    static bool initialized;
    static uint nextId;
    static readonly Dictionary<uint, byte[]> banks = new();
    /// <summary>Every event posted since the sound engine started, in order.</summary>
    public static readonly List<Playing> Posted = new();

    public static void Init() { Term(); initialized = true; }
    public static void Term() { initialized = false; banks.Clear(); Posted.Clear(); }
    public static bool IsInitialized() => initialized;

    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, ref uint out_bankID)
    {
        if (!initialized) return AKRESULT.AK_Fail;
        var bytes = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, bytes, 0, bytes.Length);
        if (bytes.Length < 8 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "BKHD") return AKRESULT.AK_InvalidFile;
        out_bankID = ++nextId; banks[out_bankID] = bytes;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr) => banks.Remove(in_bankID) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
    {
        // Any loaded bank is enough here: the event name is never looked up, so in this stub an
        // unknown name still gets a nonzero ID, while Wwise returns 0 for an event it cannot find.
        if (!initialized || banks.Count == 0 || in_gameObjectID == null || in_gameObjectID.GetComponent<AkGameObj>() == null) return 0;
        var playing = new Playing { Event = in_pszEventName, GameObject = in_gameObjectID, Id = ++nextId, Flags = in_uFlags, Callback = in_pfnCallback, Cookie = in_pCookie };
        Posted.Add(playing);
        return playing.Id;
    }

    public static AKRESULT SetRTPCValueByPlayingID(string in_pszRtpcName, float in_value, uint in_playingID)
    {
        var playing = Find(in_playingID);
        if (playing == null) return AKRESULT.AK_Fail;
        playing.Rtpc[in_pszRtpcName] = in_value;
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// The transition duration is ignored and the event is marked stopped at once, unlike Wwise,
    /// which fades it out over that many milliseconds.
    /// </summary>
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        var playing = Posted.FirstOrDefault(p => p.Id == in_playingID);
        if (playing != null) playing.Stopped = true;
    }

    /// <summary>The host ends a playing event as if its sound had finished.</summary>
    public static void End(uint playingId)
    {
        var playing = Find(playingId);
        if (playing == null) return;
        playing.Ended = true;
        if ((playing.Flags & (uint)AkCallbackType.AK_EndOfEvent) != 0) playing.Callback?.Invoke(playing.Cookie, AkCallbackType.AK_EndOfEvent, new AkCallbackInfo());
    }

    static Playing Find(uint id) => Posted.FirstOrDefault(p => p.Id == id && !p.Stopped && !p.Ended);
}
