/*
 * Wraps Unity's native audio-clip download handler in a class injected into IL2CPP. Initialize has
 * the engine build the native handler through resolved internal calls and keeps its handle, and
 * GetClip later reads the decoded clip back. Initialize has to run before the handler serves a
 * request or GetClip is called.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Networking;

namespace DiceKingdoms.VillageAudioOverhaul;

public sealed class AudioFileHandler : DownloadHandler {
    public AudioFileHandler(IntPtr pointer) : base(pointer) { }
    public AudioFileHandler() : base(ClassInjector.DerivedConstructorPointer<AudioFileHandler>()) =>
        ClassInjector.DerivedConstructorBody(this);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CreateCall(IntPtr self, IntPtr url, AudioType type);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr ClipCall(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StreamCall(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>
    /// Each internal call is resolved once, when the type is first initialized, and every instance
    /// reuses it.
    /// </summary>
    private static readonly CreateCall CreateAudio = IL2CPP.ResolveICall<CreateCall>("UnityEngine.Networking.DownloadHandlerAudioClip::Create");
    private static readonly ClipCall GetAudio = IL2CPP.ResolveICall<ClipCall>("UnityEngine.Networking.DownloadHandlerAudioClip::get_audioClip");
    private static readonly StreamCall SetStream = IL2CPP.ResolveICall<StreamCall>("UnityEngine.Networking.DownloadHandlerAudioClip::set_streamAudio");

    [HideFromIl2Cpp]
    internal void Initialize(string uri, AudioType type, bool streaming) {
        m_Ptr = CreateAudio(Pointer, IL2CPP.ManagedStringToIl2Cpp(uri), type);
        // A zero handle means Unity built no native handler, so the method throws rather than
        // leave an unusable object.
        if (m_Ptr == IntPtr.Zero) throw new IOException("Unity could not create its audio download handler");
        SetStream(Pointer, streaming);
    }

    [HideFromIl2Cpp]
    internal AudioClip? GetClip() {
        var clip = GetAudio(Pointer);
        // A zero pointer, with no clip available, comes back as null instead of a wrapper around
        // nothing.
        return clip == IntPtr.Zero ? null : new AudioClip(clip);
    }
}
