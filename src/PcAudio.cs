/*
 * Embedded Wwise soundbank bytes are read once by PcAudio.Load and registered with the sound
 * engine lazily, on the first Post after the engine reports it is initialized. PcSpeaker posts
 * "Play_Floppy_" events from a child emitter, tracks each live playing id in a map, and drops ids
 * when Wwise reports the end of the event. A single looping idle id is kept separately so it can
 * be replaced or stopped. Volume is pushed as an RTPC when posting and refreshed for every live id
 * four times a second. ModelMetrics holds model dimensions pre-multiplied by BakedScale.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Horse.Floppy;

internal static class ModelMetrics
{
    /// <summary>
    /// Every Vector3 below is multiplied by this factor, so they are already in scaled units.
    /// </summary>
    internal const float BakedScale = .37546209f;
    internal const float ModuleScale = .5f;
    internal const float TrayTravel = .76969725f;
    internal const float EmitterHeight = .90110904f;
    internal const float WaypointHeight = 1.1263863f;
    internal static readonly Vector3 SocketCenter = new Vector3(0f, 2.59f, .37f)*BakedScale;
    internal static readonly Vector3 CaseCenter = new Vector3(0f, 2.41f, 0f)*BakedScale;
    internal static readonly Vector3 CaseSize = new Vector3(2.45f, 4.82f, 2.8f)*BakedScale;
    internal static readonly Vector3 TrayCenter = new Vector3(0f, 2.51f, 1.49f)*BakedScale;
    internal static readonly Vector3 TraySize = new Vector3(1.96f, 1.74f, .15f)*BakedScale;
}

// Isolated Wwise-backed floppy playback.
internal static class PcAudio
{
    static byte[] bank;
    static uint bankId;
    static bool loaded;
    /// <summary>
    /// Shared by the bank-load and event-post failures, so only the first error of either kind is
    /// logged.
    /// </summary>
    static bool warned;

    internal static void Load()
    {
        // Only caches the bytes; registration with Wwise is deferred to EnsureLoaded because the
        // engine may not be up yet.
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Floppy.AudioBank")
                            ?? throw new InvalidDataException("Embedded Floppy soundbank missing.");
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        bank = copy.ToArray();
    }

    static bool EnsureLoaded()
    {
        if (loaded)
        {
            return true;
        }

        // Returning false here is not remembered, so a later call retries once the engine is
        // initialized or Load has run.
        if (bank == null || !AkUnitySoundEngine.IsInitialized())
        {
            return false;
        }

        // The 15 spare bytes guarantee a 16-byte-aligned start fits inside the block.
        var unaligned = Marshal.AllocHGlobal(bank.Length + 15);
        try
        {
            // Rounds up to a multiple of 16, e.g. address 0x1003 + 15 = 0x1012, masked to 0x1010.
            var aligned = new IntPtr((unaligned.ToInt64() + 15) & ~15L);
            Marshal.Copy(bank, 0, aligned, bank.Length);
            var result = AkUnitySoundEngine.LoadBankMemoryCopy(aligned, (uint) bank.Length, ref bankId);
            loaded = result == AKRESULT.AK_Success;
            if (!loaded && !warned)
            {
                warned = true;
                FloppyPlugin.Log.LogError("Wwise rejected Floppy soundbank: " + result);
            }

            return loaded;
        }
        finally
        {
            // The buffer is freed right after loading, so the engine must not keep a pointer into
            // it.
            Marshal.FreeHGlobal(unaligned);
        }
    }

    internal static uint Post(string phase, GameObject emitter, AkCallbackManager.EventCallback callback, object cookie)
    {
        if (!EnsureLoaded())
        {
            return 0;
        }

        // Requests only the end-of-event callback; the cookie is passed back to it. A return of 0
        // means the post failed.
        var id = AkUnitySoundEngine.PostEvent("Play_Floppy_" + phase, emitter, (uint) AkCallbackType.AK_EndOfEvent, callback, cookie);
        if (id == 0 && !warned)
        {
            warned = true;
            FloppyPlugin.Log.LogError("Wwise could not post Floppy event: " + phase);
        }

        if (id != 0)
        {
            SetVolume(id);
        }

        return id;
    }

    internal static void SetVolume(uint id)
    {
        if (id != 0 && FloppyPlugin.Instance != null)
        {
            // Applied per playing id, so Update can re-send it when the setting changes.
            AkUnitySoundEngine.SetRTPCValueByPlayingID("User_Volume", FloppyPlugin.Instance.Volume.Value, id);
        }
    }

    internal static void Stop(PcSpeaker speaker) => speaker.StopAll();

    internal static void Dispose()
    {
        if (loaded && AkUnitySoundEngine.IsInitialized())
        {
            // The bank is unloaded only when it was loaded and the engine is still running.
            // Clearing bank makes EnsureLoaded fail until Load runs again.
            AkUnitySoundEngine.UnloadBank(bankId, IntPtr.Zero);
        }

        loaded = false;
        bank = null;
    }
}

internal sealed class PcSpeaker : MonoBehaviour
{
    private sealed class Playback
    {
        /// <summary>
        /// Written by PlayInternal and by the end callback, so either may run first.
        /// </summary>
        internal volatile uint Id;
        internal volatile bool Ended;
    }

    readonly ConcurrentDictionary<uint, Playback> playing = new ConcurrentDictionary<uint, Playback>();
    GameObject emitter;
    uint idle;
    float nextVolumeUpdate;
    AkCallbackManager.EventCallback ended;

    void EnsureEmitter()
    {
        if (emitter != null)
        {
            return;
        }

        emitter = new GameObject("Floppy_Wwise_Emitter");
        emitter.transform.SetParent(transform, false);
        emitter.transform.localPosition = Vector3.up * ModelMetrics.EmitterHeight;
        emitter.AddComponent<AkGameObj>();
        ended = OnEventEnded;
    }

    uint PlayInternal(string phase)
    {
        EnsureEmitter();
        var playback = new Playback();
        var id = PcAudio.Post(phase, emitter, ended, playback);
        playback.Id = id;
        // If the end callback ran before Id was set, it could not remove anything, so the entry is
        // not added at all.
        if (id != 0 && !playback.Ended)
        {
            playing.TryAdd(id, playback);
        }

        return id;
    }

    internal void Play(string phase)
    {
        PlayInternal(phase);
    }
    internal void StartIdle()
    {
        StopIdle();
        idle = PlayInternal("idle");
    }

    internal void StopIdle()
    {
        Stop(idle);
        idle = 0;
    }

    void Stop(uint id)
    {
        // Ids that already ended are absent from the map and are not stopped again. The 40 is the
        // fade length passed to Wwise.
        if (id != 0 && playing.TryRemove(id, out _))
        {
            AkUnitySoundEngine.StopPlayingID(id, 40);
        }
    }

    void OnEventEnded(object cookie, AkCallbackType type, AkCallbackInfo info)
    {
        if (type != AkCallbackType.AK_EndOfEvent || !(cookie is Playback playback))
        {
            return;
        }

        playback.Ended = true;
        if (playback.Id != 0)
        {
            playing.TryRemove(playback.Id, out _);
        }
    }

    internal void StopAll()
    {
        // Stop removes entries during this loop, which ConcurrentDictionary permits.
        foreach (var id in playing.Keys)
        {
            Stop(id);
        }

        idle = 0;
    }

    void Update()
    {
        if (Time.unscaledTime < nextVolumeUpdate)
        {
            return;
        }

        // Uses unscaled time so refreshes continue while the game's time scale is zero.
        nextVolumeUpdate = Time.unscaledTime + .25f;
        foreach (var id in playing.Keys)
        {
            PcAudio.SetVolume(id);
        }
    }

    void OnDisable() => StopAll();

    void OnDestroy()
    {
        StopAll();
        if (emitter != null)
        {
            Destroy(emitter);
        }
    }
}
