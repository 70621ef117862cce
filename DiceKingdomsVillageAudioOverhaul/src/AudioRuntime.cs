/*
 * Replaces the game's stock sound effects and music with audio files from the plugin folder, and
 * puts the stock audio back when settings change or the runtime shuts down. Start builds a file
 * plan on a worker task. Update then loads the queued files one request at a time and marks the
 * runtime Ready, after which each scene is scanned up to three times. A scan snapshots each
 * Sound's stock clips, volumes, pitch and loop before overwriting them, and those snapshots are
 * what every restore reads. Music components get cloned per-context Sounds through Track, and menu
 * music is chained as a shuffled playlist. Callers record a resource, building or unit context in
 * the same frame a sound plays, which lets RouteContextSound swap in a cloned effect Sound.
 */
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Interface.Particles;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DiceKingdoms.VillageAudioOverhaul;

public sealed class AudioRuntime : MonoBehaviour
{
	/// <summary>
	/// Polled in LoadNext, and its result is read only once IsCompleted is true, so the frame never
	/// blocks on it.
	/// </summary>
	private Task<Plan> planning;
	/// <summary>
	/// Stays null until the planning task succeeds, and ApplySound and RouteContextSound do nothing
	/// while it is null.
	/// </summary>
	private Plan plan;
	/// <summary>
	/// At most one file load is in flight, and the request and handler are cleared together when it
	/// completes.
	/// </summary>
	private UnityWebRequest request;
	private AudioFileHandler handler;
	/// <summary>
	/// True when the file being loaded is listed for music, which changes how its cost is charged
	/// to the budget.
	/// </summary>
	private bool loadingStream;
	/// <summary>
	/// Running total charged against the 256 MiB cap in LoadNext.
	/// </summary>
	private long decodedBytes;
	/// <summary>
	/// Il2CppInterop builds the managed wrapper through this pointer constructor.
	/// </summary>
	public AudioRuntime(IntPtr pointer) : base(pointer) { }
	public bool Ready { get; private set; }
	public int LoadedClipCount => clips.Count;
	public int ReplacementSoundCount => snapshots.Values.Count(s => s.Changed);
	/// <summary>
	/// Set on every Track call with a live stock Sound, even when the stock Sound is returned
	/// unchanged.
	/// </summary>
	public IntPtr LastStockTrackPointer { get; private set; }
	/// <summary>
	/// Set once by Shutdown. Update, ApplySound, Track and RouteContextSound then return early.
	/// </summary>
	private bool stopped;
	/// <summary>
	/// Keyed by full file path, case-insensitively, and holds only clips that decoded and passed
	/// validation.
	/// </summary>
	private readonly Dictionary<string, AudioClip> clips = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Context to loaded clips, in plan order; both tables are filled only after the load queue
	/// drains.
	/// </summary>
	private readonly Dictionary<string, AudioClip[]> music = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, AudioClip[]> sfx = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// One shuffle state per key: a music context, "menu", or "sfx:" plus an effect key.
	/// </summary>
	private readonly Dictionary<string, ShuffleBag> bags = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keyed by the instance id of the stock Sound that the snapshot describes.
	/// </summary>
	private readonly Dictionary<int, Snapshot> snapshots = new();
	private readonly Dictionary<int, Selection> selections = new();
	/// <summary>
	/// Ids of the clones made by Track; ApplySound skips them so they are never snapshotted or
	/// remapped.
	/// </summary>
	private readonly HashSet<int> ownedSounds = new();
	private readonly HashSet<int> seen = new();
	/// <summary>
	/// Every clone made by Track or EffectSound, so that Shutdown can destroy them.
	/// </summary>
	private readonly List<Sound> created = new();
	private readonly List<AudioSources> pools = new();
	/// <summary>
	/// Holds only sources this class muted itself, so sources the game muted are never unmuted
	/// here.
	/// </summary>
	private readonly Dictionary<int, AudioSource> muted = new();
	private Queue<string> pending = new();
	private HashSet<string> streamingPaths = new(StringComparer.OrdinalIgnoreCase);
	private string loading = "";
	/// <summary>
	/// Starts at int.MinValue so that the first Update treats any scene handle as a change.
	/// </summary>
	private int scene = int.MinValue;
	public string LastContext { get; private set; } = "";
	private int scans;
	/// <summary>
	/// Scan schedule: after a scene change at t=10 s, scans run at 10.5, 12.5 and 14.5 s, and then
	/// stop.
	/// </summary>
	private float nextScan;
	private MainMenu activeMenu;
	private AudioSources menuPool;
	private AudioSources.PooledSource menuSlot;
	/// <summary>
	/// The pool's ticket for the menu slot at capture time; a different current ticket means the
	/// slot was reused.
	/// </summary>
	private long menuTicket;
	private Snapshot menuSnapshot;

	/// <summary>
	/// Holds a Sound's stock values, captured once. Changed is true while the Sound holds
	/// replacement clips, and Event names the mapped event, where a "music:" prefix selects the
	/// music tables.
	/// </summary>
	private sealed class Snapshot
	{
		internal Sound Sound;
		internal AudioClip[] Clips = Array.Empty<AudioClip>();
		internal float Min, Max, MinPitch, MaxPitch;
		/// <summary>
		/// Once Ambiguous is set, ApplySound never replaces the Sound again.
		/// </summary>
		internal bool Loop, Changed, FieldAssigned, Ambiguous;
		internal string Event = "";

		/// <summary>
		/// Does nothing if the Sound is destroyed or unchanged. Event is left as it is, so a later
		/// ApplySound maps the Sound the same way.
		/// </summary>
		internal void Restore()
		{
			if (!Sound || !Changed)
			{
				return;
			}

			Sound.clips = new Il2CppReferenceArray<AudioClip>(Clips);
			Sound.minVolume = Min;
			Sound.maxVolume = Max;
			Sound.minPitch = MinPitch;
			Sound.maxPitch = MaxPitch;
			Sound.loop = Loop;
			Changed = false;
		}
	}

	/// <summary>
	/// Per-Music state for Track. Selected is the clone last returned, and Sounds caches clones
	/// under "context:stockId".
	/// </summary>
	private sealed class Selection
	{
		internal Music Music;
		internal float OriginalDuration;
		internal Sound Selected;
		internal bool JingleDone, HasPlayed;
		internal string Context = "";
		internal readonly Dictionary<string, Sound> Sounds = new();
	}

	internal bool OwnsSound(Sound sound) => sound && ownedSounds.Contains(sound.GetInstanceID());
	/// <summary>
	/// Falls back to the live transitionDuration when the Music was never registered.
	/// </summary>
	internal float OriginalDuration(Music item) => selections.TryGetValue(item.GetInstanceID(), out var state) ? state.OriginalDuration : item.transitionDuration;

	private sealed record Plan(AudioMap Map, Dictionary<string, string[]> Music, Dictionary<string, string[]> Sfx);

	/// <summary>
	/// Building the plan on a thread-pool task keeps map reading and file listing off the frame.
	/// </summary>
	public void Start()
	{
		string root = System.IO.Path.Combine(Plugin.Folder, "Audio");
		planning = Task.Run(() =>
		{
			AudioMap map = AudioMap.Read(System.IO.Path.Combine(Plugin.Folder, "audio-map.json"));
			var music = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			var sfx = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
			// The ten built-in contexts always get an entry, even when the map omits them. The
			// map's own keys add more, and each context is capped at 32 files.
			foreach (string context in new[] { "menu", "lobby", "start", "harvest", "disaster", "building", "planning", "combat", "victory", "defeat" }.Concat(map.Music.Keys).Distinct())
			{
				music[context] = AudioMap.Files(root, context, map.Music).Take(32).ToArray();
			}

			// Effect events come from non-music ClipEvents values, Sfx keys and the fixed events
			// used by Scan. A context key such as "unit_die_archer" resolves in RouteContextSound
			// only if one of these sources lists it.
			string[] builtInSounds = ["ui_click", "ui_hover", "building_place", "building_rotate", "dice_move", "dice_skull", "harvest_resource", "dice_pop"];
			foreach (string context in map.ClipEvents.Values.Where(v => !v.StartsWith("music:")).Concat(map.Sfx.Keys).Concat(builtInSounds).Distinct())
			{
				sfx[context] = AudioMap.Files(root, context, map.Sfx).Take(32).ToArray();
			}

			return new Plan(map, music, sfx);
		});
	}

	/// <summary>
	/// Each frame runs the load step, the menu playlist, the settings refresh, scene-change
	/// handling and then scanning. Exceptions are logged and swallowed so that later frames still
	/// run.
	/// </summary>
	public void Update()
	{
		if (stopped)
		{
			return;
		}

		try
		{
			if (!Ready)
			{
				LoadNext();
			}

			UpdateMenuPlaylist();

			if (Plugin.Dirty)
			{
				// Cleared before the refresh, so an exception inside RefreshSettings does not
				// retry it every frame.
				Plugin.Dirty = false;
				RefreshSettings();
			}

			// A new scene handle resets the scan count, delays the first scan by half a second,
			// and prunes entries for destroyed objects.
			int handle = SceneManager.GetActiveScene().handle;
			if (handle != scene)
			{
				scene = handle;
				scans = 0;
				nextScan = Time.realtimeSinceStartup + .5f;
				Prune();
			}

			// Scans wait for Ready. The schedule keeps running during loading, so the first scan
			// after loading ends may start at once.
			if (Ready && scans < 3 && Time.realtimeSinceStartup >= nextScan)
			{
				Scan();
				scans++;
				nextScan = Time.realtimeSinceStartup + 2f;
			}
		}
		catch (Exception e)
		{
			Plugin.Instance.Error(e);
		}
	}

	/// <summary>
	/// A single call can take the plan, finish the current request, and then either start the next
	/// request or, once the queue is empty, build the final tables and set Ready.
	/// </summary>
	private void LoadNext()
	{
		if (plan == null)
		{
			if (planning == null || !planning.IsCompleted)
			{
				return;
			}

			try
			{
				plan = planning.GetAwaiter().GetResult();
			}
			catch (Exception e)
			{
				Plugin.Instance.Error(e);
				Ready = true;
				return;
			}

			// Each path is queued once across music and effects, capped at 256 in total, so a file
			// shared by both decodes only once.
			pending = new Queue<string>(plan.Music.Values.Concat(plan.Sfx.Values).SelectMany(x => x).Distinct(StringComparer.OrdinalIgnoreCase).Take(256));
			// A path listed for any music context is loaded as a stream, even if effects also use
			// it.
			streamingPaths = new HashSet<string>(plan.Music.Values.SelectMany(paths => paths), StringComparer.OrdinalIgnoreCase);
		}

		if (request != null)
		{
			if (!request.isDone)
			{
				return;
			}

			try
			{
				// A failed file turns into an exception that is logged below. That file is skipped
				// and the queue goes on.
				if (request.result != UnityWebRequest.Result.Success)
				{
					throw new System.IO.IOException(System.IO.Path.GetFileName(loading) + ": " + request.error);
				}

				AudioClip clip = handler.GetClip();
				// The null comparison catches a missing wrapper and !clip catches a destroyed
				// object. Clips with no samples, no channels, or 10 ms or less of audio are
				// rejected.
				if (clip == null || !clip || clip.samples <= 0 || clip.channels <= 0 || clip.length <= .01f)
				{
					if (clip)
					{
						UnityEngine.Object.Destroy(clip);
					}

					throw new System.IO.InvalidDataException("Invalid audio: " + System.IO.Path.GetFileName(loading));
				}

				// A streamed 10,000,000-byte file at 44.1 kHz stereo costs 10,000,000 +
				// 2×44100×2×4 = 10,705,600 bytes. A decoded 132,300-sample mono clip costs
				// 132,300×1×4 = 529,200 bytes.
				long cost = loadingStream ? new System.IO.FileInfo(loading).Length + 2L * clip.frequency * clip.channels * sizeof(float) : (long)clip.samples * clip.channels * sizeof(float);
				// The cap is 268,435,456 bytes. A clip that would exceed it is destroyed, and
				// smaller files later in the queue can still fit.
				if (decodedBytes + cost > (256L << 20))
				{
					UnityEngine.Object.Destroy(clip);
					throw new System.IO.InvalidDataException("256 MiB decoded audio budget reached: " + System.IO.Path.GetFileName(loading));
				}
				decodedBytes += cost;

				// OwnedAllocation recognises this class's clips by this name prefix.
				clip.name = "VillageAudio/" + System.IO.Path.GetFileName(loading);
				clip.hideFlags = HideFlags.HideAndDontSave;
				// The queue was deduplicated case-insensitively, which matches the dictionary's
				// comparer, so Add never meets an existing key.
				clips.Add(loading, clip);
			}
			catch (Exception e)
			{
				Plugin.Instance.Error(e);
			}
			finally
			{
				request.Dispose();
				request = null;
				handler = null;
			}
		}

		if (pending.Count > 0)
		{
			loading = pending.Dequeue();
			// Any extension other than .wav or .ogg is requested as MPEG.
			AudioType type = System.IO.Path.GetExtension(loading).ToLowerInvariant() switch
			{
				".wav" => AudioType.WAV,
				".ogg" => AudioType.OGGVORBIS,
				_ => AudioType.MPEG
			};
			loadingStream = streamingPaths.Contains(loading);
			handler = new AudioFileHandler();
			try
			{
				// new Uri needs an absolute path. If it or Initialize throws, the handler is
				// disposed and the exception reaches Update's catch, and the next file is tried on
				// the following frame.
				string url = new Uri(loading).AbsoluteUri;
				handler.Initialize(url, type, loadingStream);
				request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET, handler, null);
			}
			catch
			{
				handler.Dispose();
				handler = null;
				throw;
			}
			request.timeout = 20;
			request.SendWebRequest();
			return;
		}

		// Only paths that loaded are kept, in plan order. A context whose files all failed gets an
		// empty array, which ApplySound and Track treat as keeping stock audio.
		foreach (KeyValuePair<string, string[]> pair in plan.Music)
		{
			music[pair.Key] = pair.Value.Where(clips.ContainsKey).Select(p => clips[p]).ToArray();
		}

		foreach (KeyValuePair<string, string[]> pair in plan.Sfx)
		{
			sfx[pair.Key] = pair.Value.Where(clips.ContainsKey).Select(p => clips[p]).ToArray();
		}

		Ready = true;
		// Resets the scan count so that the scans, which are the first to apply replacements, run
		// now that the clips exist.
		scans = 0;
		Plugin.Instance.Log.LogInfo($"Audio pack ready: {clips.Count} clips, {decodedBytes / 1048576f:F1} MiB budgeted (music streams). Missing or invalid entries retain stock audio.");
	}

	/// <summary>
	/// Drops entries whose Unity objects are gone. Snapshots of destroyed Sounds are removed
	/// without a restore, because there is nothing left to write back to.
	/// </summary>
	private void Prune()
	{
		foreach (int id in snapshots.Where(p => !p.Value.Sound).Select(p => p.Key).ToArray())
		{
			snapshots.Remove(id);
		}

		foreach (int id in selections.Where(p => !p.Value.Music).Select(p => p.Key).ToArray())
		{
			DestroySelection(selections[id]);
			selections.Remove(id);
		}

		pools.RemoveAll(p => !p);
		foreach (int id in muted.Where(p => !p.Value).Select(p => p.Key).ToArray())
		{
			muted.Remove(id);
		}

		PruneContextSounds();
	}

	private void Scan()
	{
		Prune();
		// FindObjectsOfTypeAll also returns inactive objects and assets. Comparing native pointers
		// stops a pool from being added twice through different wrappers.
		foreach (AudioSources pool in Resources.FindObjectsOfTypeAll<AudioSources>())
		{
			if (pool && !pools.Any(p => p.Pointer == pool.Pointer))
			{
				pools.Add(pool);
			}
		}

		foreach (MainMenu menu in Resources.FindObjectsOfTypeAll<MainMenu>())
		{
            if (menu)
            {
				RegisterMenu(menu);
            }
        }

        foreach (Music item in Resources.FindObjectsOfTypeAll<Music>())
		{
			if (item)
			{
				RegisterMusic(item);
			}
		}

		// Field roles are set before the ApplySound pass because ApplySound derives an event from
		// clip names only while Event is still empty.
		RegisterFields<BaseButton>(("clickSound", "ui_click"), ("hoverSound", "ui_hover"));
		RegisterFields<Toggle>(("clickSound", "ui_click"));
		RegisterFields<BuildingPlacer>(("placeSound", "building_place"), ("rotateSound", "building_rotate"));
		RegisterFields<BuildingBulkPlacer>(("placeSound", "building_place"), ("rotateSound", "building_rotate"));
		RegisterFields<HarvestInterface>(("moveDiceSound", "dice_move"), ("skullDiceSound", "dice_skull"), ("harvestResourceSound", "harvest_resource"), ("dicePopSound", "dice_pop"));
		RegisterFields<ResourceStorageInterface>(("incrementSound", "harvest_resource"));
		RegisterFields<ResourceParticle>(("resourceSound", "harvest_resource"));

		foreach (Sound sound in Resources.FindObjectsOfTypeAll<Sound>())
		{
			if (sound)
			{
				ApplySound(sound);
			}
		}
	}

	/// <summary>
	/// A missing property yields null and is skipped. If two fields with different events share one
	/// Sound, for example clickSound ("ui_click") and hoverSound ("ui_hover") on one button, the
	/// second marks it Ambiguous and restores stock audio.
	/// </summary>
	[HideFromIl2Cpp]
	private void RegisterFields<T>(params (string Field, string Event)[] fields) where T : UnityEngine.Object
	{
		var properties = fields.Select(f => (typeof(T).GetProperty(f.Field), f.Event)).ToArray();
		foreach (T instance in Resources.FindObjectsOfTypeAll<T>())
		{
			foreach ((PropertyInfo property, string eventName) in properties)
			{
				if (property?.GetValue(instance) is Sound sound && sound)
				{
					Snapshot snapshot = Remember(sound);
					if (!snapshot.Ambiguous)
					{
						if (snapshot.FieldAssigned && snapshot.Event != eventName)
						{
							if (snapshot.Changed)
							{
								RebindPlaying(snapshot, snapshot.Clips, false);
								snapshot.Restore();
							}
							snapshot.Ambiguous = true;
							Plugin.Instance.Debug($"Shared Sound '{sound.name}' has different semantic roles; keeping stock audio.");
						}
						else
						{
							// The event here came from clip names, not from a field. The
							// replacement is undone so that the field's role applies on the next
							// ApplySound.
							if (snapshot.Event != eventName && snapshot.Changed)
							{
								RebindPlaying(snapshot, snapshot.Clips, false);
								snapshot.Restore();
							}
							snapshot.Event = eventName;
							snapshot.FieldAssigned = true;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// activeMenu is set even when the menu has no music, so DisableMenu can still match it.
	/// </summary>
	public void RegisterMenu(MainMenu menu)
	{
		activeMenu = menu;
		if (!menu.menuMusic)
		{
			return;
		}
		Snapshot snapshot = Remember(menu.menuMusic);
		snapshot.Event = "music:menu";
		ApplySound(menu.menuMusic);
	}

	public void DisableMenu(MainMenu menu)
	{
		// Only the active menu's playlist state is forgotten, so the playlist stops chaining
		// tracks for a menu that is gone.
		if (activeMenu == null || activeMenu.Pointer != menu.Pointer)
		{
			return;
		}

		activeMenu = null;
		menuPool = null;
		menuSlot = null;
		menuTicket = 0;
		menuSnapshot = null;
	}

	/// <summary>
	/// For menu music this picks one shuffled clip and turns looping off, so the track ends and
	/// UpdateMenuPlaylist can chain the next one.
	/// </summary>
	internal void PreparePlay(Sound sound)
	{
		ApplySound(sound);
		if (sound && snapshots.TryGetValue(sound.GetInstanceID(), out Snapshot snapshot) && snapshot.Changed && snapshot.Event == "music:menu")
		{
			AudioClip[] list = Playlist("menu");
			if (list != null && list.Length != 0)
			{
				sound.clips = new Il2CppReferenceArray<AudioClip>(new[] { list[Bag("menu").Next(list.Length)] });
				sound.loop = false;
			}
		}
	}

	/// <summary>
	/// ApplySound never scales volume below 0.0001, so a volume setting of 0 is applied here by
	/// muting. Effect clones follow the SFX volume, Track clones the music volume, and replaced
	/// Sounds follow their event prefix. A null volume never equals 0, so an unmapped sound is
	/// unmuted if this class had muted its source.
	/// </summary>
	internal void CaptureMenuSource(AudioSources pool, Sound sound, AudioSources.AllocatedSource source)
	{
		AudioSource concrete = source?.pooledSource?.audioSource;
		if (concrete != null && concrete)
		{
			float? volume =
				sound && effectSoundIds.Contains(sound.GetInstanceID()) ? Plugin.SfxVolume.Value :
				sound && ownedSounds.Contains(sound.GetInstanceID()) ? Plugin.MusicVolume.Value :
				sound && snapshots.TryGetValue(sound.GetInstanceID(), out Snapshot state) && state.Changed ? (state.Event.StartsWith("music:") ? Plugin.MusicVolume.Value : Plugin.SfxVolume.Value) :
				null;
			SetMuted(concrete, volume == 0f);
		}

		// Only replaced menu music records its slot and ticket for playlist chaining.
		if (!sound || source == null || !snapshots.TryGetValue(sound.GetInstanceID(), out Snapshot snapshot) || !snapshot.Changed || snapshot.Event != "music:menu")
		{
			return;
		}

		menuPool = pool;
		menuSlot = source.pooledSource;
		menuTicket = source.ticket;
		menuSnapshot = snapshot;
	}

	private void SetMuted(AudioSource source, bool mute)
	{
		int id = source.GetInstanceID();
		if (mute)
		{
			if (!source.mute)
			{
				source.mute = true;
				muted[id] = source;
			}
		}
		else if (muted.Remove(id))
		{
			source.mute = false;
		}
	}

	/// <summary>
	/// Runs every frame. Nothing advances while AudioListener.pause is set.
	/// </summary>
	private void UpdateMenuPlaylist()
	{
		if (!Ready || !Plugin.MusicEnabled.Value || !activeMenu || !activeMenu.isActiveAndEnabled || menuSnapshot?.Changed != true || menuSlot == null || !menuPool || AudioListener.pause)
		{
			return;
		}

		// A changed ticket means the pool handed the slot to another sound, so the menu Sound is
		// requested again from the pool.
		if (menuSlot.CurrentTicket != menuTicket)
		{
			menuPool.Play(menuSnapshot.Sound, new Il2CppSystem.Nullable<Vector3>());
			return;
		}

		AudioSource source = menuSlot.audioSource;
		// A stopped source means the current menu track ended, so the next shuffled clip starts on
		// that same source.
		if (!source || source.isPlaying)
		{
			return;
		}

		AudioClip[] list = Playlist("menu");
		if (list == null || list.Length == 0)
		{
			return;
		}

		source.clip = list[Bag("menu").Next(list.Length)];
		source.loop = false;
		source.Play();
	}

	/// <summary>
	/// Only the first registration captures transitionDuration, so later calls cannot overwrite the
	/// stock value.
	/// </summary>
	public void RegisterMusic(Music item)
	{
		int key = item.GetInstanceID();
		if (!selections.ContainsKey(key))
		{
			selections.Add(key, new Selection { Music = item, OriginalDuration = item.transitionDuration });
		}
	}

	/// <summary>
	/// Stops only audio this class started: the current source if its track is a clone, and dying
	/// sources whose clip has the VillageAudio prefix. It then restores the duration and destroys
	/// the clones.
	/// </summary>
	public void ForgetMusic(Music item)
	{
		if (selections.Remove(item.GetInstanceID(), out Selection state))
		{
			if (OwnsSound(item.currentTrack))
			{
				StopIfAlive(item.currentSource);
			}

			for (int i = 0; item.dyingSources != null && i < item.dyingSources.Count; i++)
			{
				if (OwnedAllocation(item.dyingSources[i]))
				{
					StopIfAlive(item.dyingSources[i]);
				}
			}

			item.dyingSources?.Clear();
			item.transitionDuration = state.OriginalDuration;
			DestroySelection(state);
		}
	}

	/// <summary>
	/// An existing snapshot is returned as is, so stock values are captured only before the first
	/// change and never replaced by modified values.
	/// </summary>
	[HideFromIl2Cpp]
	private Snapshot Remember(Sound sound)
	{
		int id = sound.GetInstanceID();
		if (snapshots.TryGetValue(id, out Snapshot snap))
		{
			return snap;
		}

		Snapshot snapshot = new()
		{
			Sound = sound,
			Clips = sound.clips?.ToArray() ?? Array.Empty<AudioClip>(),
			Min = sound.minVolume,
			Max = sound.maxVolume,
			MinPitch = sound.minPitch,
			MaxPitch = sound.maxPitch,
			Loop = sound.loop
		};
		snapshots.Add(id, snapshot);
		return snapshot;
	}

	/// <summary>
	/// Clones are skipped. Nothing is replaced before Ready, although debug logging of each Sound's
	/// clips happens once per Sound from the first call.
	/// </summary>
	public void ApplySound(Sound sound)
	{
		if (stopped || !sound || ownedSounds.Contains(sound.GetInstanceID()) || effectSoundIds.Contains(sound.GetInstanceID()))
		{
			return;
		}

		if (Plugin.DebugLog.Value && seen.Add(sound.GetInstanceID()))
		{
			Plugin.Instance.Debug("Sound '" + sound.name + "': " + string.Join(", ", sound.clips?.Select(c => c ? c.name : "null") ?? Enumerable.Empty<string>()));
		}

		if (!Ready || plan == null)
		{
			return;
		}

		Snapshot snap = Remember(sound);
		if (snap.Ambiguous)
		{
			return;
		}
		if (snap.Event == "")
		{
			// An event is derived only when every live clip maps to the same non-music event.
			// Clips mapping to "ui_click" and to nothing give two distinct values, so no event is
			// set.
			string[] derived = snap.Clips.Where(c => c).Select(c => plan.Map.ClipEvents.GetValueOrDefault(c.name)).Distinct().ToArray();
			if (derived.Length == 1 && derived[0] != null && !derived[0].StartsWith("music:"))
			{
				snap.Event = derived[0];
			}
		}

		bool music = snap.Event.StartsWith("music:");
		// The slice drops the six-character "music:" prefix, so "music:menu" reads the "menu"
		// playlist.
		AudioClip[] target = music ? Playlist(snap.Event[6..]) : sfx.GetValueOrDefault(snap.Event);
		// When the category is disabled or has no clips, any replacement is undone and stock audio
		// plays.
		if (!(music ? Plugin.MusicEnabled.Value : Plugin.SfxEnabled.Value) || target == null || target.Length == 0)
		{
			if (snap.Changed)
			{
				RebindPlaying(snap, snap.Clips, false);
				snap.Restore();
			}
			return;
		}

		// An already replaced Sound is left alone, which is why RefreshSettings restores first so
		// that new volumes take effect.
		if (snap.Changed)
		{
			return;
		}

		sound.clips = new Il2CppReferenceArray<AudioClip>(target);
		// With stock Min 0.8 and volume 0.5 the new minimum is 0.4. At a volume of 0 the scale
		// stays 0.0001 and muting does the silencing.
		float scale = Math.Max(.0001f, music ? Plugin.MusicVolume.Value : Plugin.SfxVolume.Value);
		sound.minVolume = snap.Min * scale;
		sound.maxVolume = snap.Max * scale;
		// Music pitch is fixed at 1. Effects keep the stock pitch range.
		if (music)
		{
			sound.minPitch = 1f;
			sound.maxPitch = 1f;
		}
		snap.Changed = true;
		RebindPlaying(snap, target, true);
		Plugin.Instance.Debug($"Mapped '{sound.name}' => {snap.Event} ({target.Length} variants)");
	}

	/// <summary>
	/// Restarts playing pool sources whose clip belongs to the old set, so the change is heard at
	/// once. Replacing moves stock clips to the new ones. Restoring moves current clips back, and
	/// for menu music the whole menu playlist counts as current.
	/// </summary>
	[HideFromIl2Cpp]
	private void RebindPlaying(Snapshot snap, AudioClip[] target, bool replacing)
	{
		// With an empty target there is nothing to switch to, for example when a Sound's stock
		// clip list was empty.
		if (target.Length == 0)
		{
			return;
		}

		AudioClip[] old = replacing ? snap.Clips : snap.Event == "music:menu" ? Playlist("menu") ?? snap.Sound.clips.ToArray() : snap.Sound.clips.ToArray();
		foreach (AudioSources pool in pools)
		{
			if (!pool || pool.pool == null)
			{
				continue;
			}

			foreach (AudioSources.PooledSource source in pool.pool)
			{
				AudioSource concrete = source?.audioSource;
				if (concrete == null || !concrete || !concrete.isPlaying || !concrete.clip || !old.Any(c => c && c.Pointer == concrete.clip.Pointer))
				{
					continue;
				}

				bool menuPlaylist = replacing && snap.Event == "music:menu";
				concrete.Stop();
				concrete.clip = target[menuPlaylist ? Bag("menu").Next(target.Length) : 0];
				concrete.loop = !menuPlaylist && snap.Loop;
				if (menuPlaylist)
				{
					menuPool = pool;
					menuSlot = source;
					menuTicket = source.CurrentTicket;
					menuSnapshot = snap;
				}
				float volume = snap.Event.StartsWith("music:") ? Plugin.MusicVolume.Value : Plugin.SfxVolume.Value;
				// Uses the minimum volume, scaled when replacing and stock when restoring. A
				// restored source is unmuted if this class had muted it.
				concrete.volume = replacing ? snap.Min * Math.Max(.0001f, volume) : snap.Min;
				SetMuted(concrete, replacing && volume == 0f);
				concrete.Play();
			}
		}
	}

	[HideFromIl2Cpp]
	private AudioClip[] Playlist(string context) => music.GetValueOrDefault(context);
	[HideFromIl2Cpp]
	private ShuffleBag Bag(string context)
	{
		if (!bags.TryGetValue(context, out ShuffleBag bag))
		{
			bags.Add(context, bag = new ShuffleBag());
		}

		return bag;
	}

	/// <summary>
	/// Comparing native pointers matches the same object across different wrapper instances.
	/// </summary>
	private static bool Same(Sound a, Sound b) => a && b && a.Pointer == b.Pointer;
	private static bool SamePhase(ITurnPhase phase, Component other) => phase != null && other && phase.Pointer == other.Pointer;

	/// <summary>
	/// Returns the Sound a Music component should play. The stock Sound is returned when the
	/// runtime is off, not ready, music is disabled, or the chosen playlist is empty.
	/// </summary>
	public Sound Track(Music item, Sound stock)
	{
		if (stock)
		{
			LastStockTrackPointer = stock.Pointer;
		}

		if (stopped || !Ready || !Plugin.MusicEnabled.Value || !stock)
		{
			return stock;
		}

		RegisterMusic(item);
		Selection state = selections[item.GetInstanceID()];
		GameState game = item.GameState;
		string context;
		if (!Plugin.Dynamic.Value)
		{
			context = "menu";
		}
		else if (Same(stock, item.winningTrack))
		{
			context = "victory";
		}
		else if (Same(stock, item.loosingTrack))
		{
			context = "defeat";
		}
		else if (!game || !game.GameStarted)
		{
			context = "lobby";
		}
		else
		{
			ITurnPhase phase = game.TurnPhase;
			if (SamePhase(phase, game.harvestPhase))
			{
				context = "harvest";
			}
			else if (SamePhase(phase, game.disastersPhase))
			{
				// The disaster phase keeps the current context if it is one of those listed, and
				// otherwise uses harvest.
				context = state.Context is "menu" or "lobby" or "harvest" or "building" or "start" ? state.Context : "harvest";
			}
			else if (SamePhase(phase, game.buildPhase))
			{
				context = "building";
			}
			else if (SamePhase(phase, game.startPhase))
			{
				context = "start";
			}
			else if (SamePhase(phase, game.combatPhase))
			{
				// In the combat phase, the combat tracks map to "combat" and any other stock track
				// maps to "planning".
				context = Same(stock, item.combatTrack) || Same(stock, item.combatDecisiveTrack) ? "combat" : "planning";
			}
			else
			{
				context = "harvest";
			}
		}

		// A new context clears the selection so that a fresh clip is picked.
		if (state.Context != context)
		{
			state.Context = context;
			state.Selected = null;
			state.JingleDone = false;
			state.HasPlayed = false;
			LastContext = context;
			Plugin.Instance.Debug("Music context: " + context);
		}

		// Start, victory and defeat play once. After the chosen clip has played and its source has
		// stopped, the harvest playlist is requested while the context stays unchanged.
		bool jingle = context == "start" || context == "victory" || context == "defeat";
		if (state.Selected && state.HasPlayed && !item.currentSource.IsActive && jingle)
		{
			state.JingleDone = true;
		}

		string requested = jingle && state.JingleDone ? "harvest" : context;
		AudioClip[] list = Playlist(requested);
		if (list == null || list.Length == 0)
		{
			return stock;
		}

		// A selection that has not played yet is returned again, so repeated calls before playback
		// do not reshuffle.
		if (state.Selected && !state.HasPlayed)
		{
			return state.Selected;
		}
		if (state.Selected && item.currentSource.IsActive && Same(item.currentTrack, state.Selected))
		{
			return state.Selected;
		}

		// One clone per requested context and stock Sound. It is reused, and each pick gives it a
		// new clip.
		string clipKey = requested + ":" + stock.GetInstanceID();
		if (!state.Sounds.TryGetValue(clipKey, out Sound selected))
		{
			selected = UnityEngine.Object.Instantiate(stock);
			selected.name = "VillageAudio/" + requested;
			selected.hideFlags = HideFlags.HideAndDontSave;
			state.Sounds.Add(clipKey, selected);
			created.Add(selected);
			ownedSounds.Add(selected.GetInstanceID());
		}

		selected.clips = new Il2CppReferenceArray<AudioClip>(new[] { list[Bag(requested).Next(list.Length)] });
		// Clone volumes are scaled from the stock Sound's current values, with the same 0.0001
		// floor.
		selected.minVolume = stock.minVolume * Math.Max(.0001f, Plugin.MusicVolume.Value);
		selected.maxVolume = stock.maxVolume * Math.Max(.0001f, Plugin.MusicVolume.Value);
		selected.minPitch = 1f;
		selected.maxPitch = 1f;
		// Looping is off so the track ends and the Music component asks for another.
		selected.loop = false;
		state.Selected = selected;
		return selected;
	}

	/// <summary>
	/// Only a track matching the current selection marks it as played, which is what unlocks
	/// reshuffling and the end of a jingle.
	/// </summary>
	internal void Played(Music item, Sound track)
	{
		if (selections.TryGetValue(item.GetInstanceID(), out Selection state) && Same(state.Selected, track))
		{
			state.HasPlayed = true;
		}
	}

	private static bool OwnedAllocation(AudioSources.AllocatedSource source)
	{
		AudioSource concrete = source?.pooledSource?.audioSource;
		if (concrete == null || !concrete)
		{
			return false;
		}

		AudioClip clip = concrete.clip;
		return clip != null && clip && clip.name.StartsWith("VillageAudio/", StringComparison.Ordinal);
	}

	/// <summary>
	/// The Stop call is made only when the underlying AudioSource still exists.
	/// </summary>
	private static void StopIfAlive(AudioSources.AllocatedSource source)
	{
		AudioSource concrete = source?.pooledSource?.audioSource;
		if (concrete != null && concrete)
		{
			source.Stop();
		}
	}

	/// <summary>
	/// Every snapshot is restored and then reapplied, so new toggles and volumes take effect.
	/// Selections are reset, and an owned current track is cleared so that UpdateTrack chooses
	/// again through Track.
	/// </summary>
	private void RefreshSettings()
	{
		if (!Ready)
		{
			return;
		}

		foreach (Snapshot snap in snapshots.Values.ToArray())
		{
			if (snap.Sound)
			{
				if (snap.Changed)
				{
					RebindPlaying(snap, snap.Clips, false);
					snap.Restore();
				}
				ApplySound(snap.Sound);
			}
		}

		foreach (Selection state in selections.Values)
		{
			if (state.Music)
			{
				state.Selected = null;
				state.HasPlayed = false;
				Sound current = state.Music.currentTrack;
				if (current && ownedSounds.Contains(current.GetInstanceID()))
				{
					state.Music.currentTrack = null;
				}
				state.Music.transitionDuration = state.OriginalDuration;
				state.Music.UpdateTrack();
			}
		}
		RefreshContextSounds();
	}

	/// <summary>
	/// Also removes the clones from ownedSounds and created, so neither keeps an id or reference to
	/// a destroyed object.
	/// </summary>
	[HideFromIl2Cpp]
	private void DestroySelection(Selection state)
	{
		foreach (Sound sound in state.Sounds.Values)
		{
			if (sound)
			{
				ownedSounds.Remove(sound.GetInstanceID());
				created.RemoveAll(c => !c || c.Pointer == sound.Pointer);
				UnityEngine.Object.Destroy(sound);
			}
		}
		state.Sounds.Clear();
	}

	/// <summary>
	/// A second call does nothing. stopped is set first, so the ApplySound and Track calls reached
	/// through UpdateTrack return stock audio while the rest is torn down. The order is: stop
	/// effect clips, end the load, restore Sounds and the sources playing them, stop clone music,
	/// then destroy clones and clips and unmute sources.
	/// </summary>
	public void Shutdown()
	{
		if (stopped)
		{
			return;
		}

		stopped = true;
		StopContextAllocations();
		request?.Abort();
		request?.Dispose();
		request = null;
		foreach (Snapshot snap in snapshots.Values)
		{
			if (snap.Sound && snap.Changed)
			{
				RebindPlaying(snap, snap.Clips, false);
				snap.Restore();
			}
		}

		foreach (Selection state in selections.Values)
		{
			if (state.Music)
			{
				bool owned = OwnsSound(state.Music.currentTrack);
				if (owned)
				{
					StopIfAlive(state.Music.currentSource);
				}
				for (int i = 0; state.Music.dyingSources != null && i < state.Music.dyingSources.Count; i++)
				{
					if (OwnedAllocation(state.Music.dyingSources[i]))
					{
						StopIfAlive(state.Music.dyingSources[i]);
					}
				}
				state.Music.dyingSources?.Clear();
				state.Music.transitionDuration = state.OriginalDuration;
				// Only a Music playing a clone is cleared and told to update, so that it restarts
				// on stock audio.
				if (owned)
				{
					state.Music.currentTrack = null;
					state.Music.UpdateTrack();
				}
			}
		}
		foreach (Sound sound in created)
		{
			if (sound)
			{
				UnityEngine.Object.Destroy(sound);
			}
		}
		foreach (AudioClip clip in clips.Values)
		{
			if (clip)
			{
				clip.UnloadAudioData();
				UnityEngine.Object.Destroy(clip);
			}
		}

		created.Clear();
		clips.Clear();
		snapshots.Clear();
		selections.Clear();
		ownedSounds.Clear();
		foreach (AudioSource instance in muted.Values)
		{
			if (instance)
			{
				instance.mute = false;
			}
		}
		muted.Clear();
		ClearContextSounds();
		Ready = false;
	}

	/// <summary>
	/// Plugin.Runtime is cleared only if it still points here, so a newer runtime stays registered.
	/// </summary>
	public void OnDestroy()
	{
		Shutdown();
		if (Il2CppSystem.Object.ReferenceEquals(Plugin.Runtime, this))
		{
			Plugin.Runtime = null;
		}
	}

	public int SuppressedResourceRepeats { get; private set; }
	/// <summary>
	/// Contexts count only in the frame they were recorded in, and each is used at most once.
	/// </summary>
	private Resource? resourceContext;
	private string buildingContext;
	private string unitContext;
	private int resourceFrame = -1, buildingFrame = -1, unitFrame = -1;
	/// <summary>
	/// Keyed "stockId:effectKey". PruneContextSounds parses the id back out of the key.
	/// </summary>
	private readonly Dictionary<string, Sound> effectSounds = new();
	private readonly HashSet<int> effectSoundIds = new();
	/// <summary>
	/// Every clip ever given to an effect clone, so that StopContextAllocations can find sources
	/// playing one.
	/// </summary>
	private readonly HashSet<IntPtr> effectClipPointers = new();
	private readonly Dictionary<string, float> resourcePlayedAt = new();
	/// <summary>
	/// The last seen health per visual, used to detect the fall to zero.
	/// </summary>
	private readonly Dictionary<int, (BuildingVisual Visual, float Health)> buildingHealth = new();
	public string LastEffectEvent { get; private set; } = "";
	public string LastEffectClip { get; private set; } = "";

	internal void RecordResource(Resource resource) { resourceContext = resource; resourceFrame = Time.frameCount; }
	internal void RecordBuilding(string type) { buildingContext = type; buildingFrame = Time.frameCount; }
	internal void RecordUnit(string type) { unitContext = type; unitFrame = Time.frameCount; }
	internal void ForgetBuildingVisual(BuildingVisual visual)
	{
		if (visual) buildingHealth.Remove(visual.GetInstanceID());
	}

	/// <summary>
	/// Returns false only to suppress a repeated resource sound. Otherwise it returns true, and it
	/// may swap sound for an effect clone. Only Sounds that already have a snapshot are routed.
	/// </summary>
	internal bool RouteContextSound(ref Sound sound)
	{
		if (stopped || !Ready || !Plugin.SfxEnabled.Value || plan == null || !sound || effectSoundIds.Contains(sound.GetInstanceID())
			|| !snapshots.TryGetValue(sound.GetInstanceID(), out Snapshot snapshot)) return true;
		string key = null;
		if (snapshot.Event == "harvest_resource" && resourceContext.HasValue && resourceFrame == Time.frameCount)
		{
			key = plan.Map.ResourceEvents.GetValueOrDefault(resourceContext.Value.ToString());
			resourceContext = null;
			if (key != null && sfx.TryGetValue(key, out AudioClip[] clips) && clips.Length > 0)
			{
				// Repeats use unscaled time: after a play at 12.00 s, one at 12.20 s is dropped
				// and one at 12.40 s plays. A dropped play does not move the timestamp.
				if (resourcePlayedAt.TryGetValue(key, out float previous) && Time.unscaledTime - previous < .35f) { SuppressedResourceRepeats++; return false; }
				resourcePlayedAt[key] = Time.unscaledTime;
			}
		}
		else if (snapshot.Event == "building_place" && buildingContext != null && buildingFrame == Time.frameCount)
		{
			key = plan.Map.BuildingEvents.GetValueOrDefault(buildingContext);
			buildingContext = null;
		}
		else if (snapshot.Event == "unit_die" && unitContext != null && unitFrame == Time.frameCount)
		{
			key = unitContext == "ARCHER" ? "unit_die_archer" : unitContext is "SORCERER" or "WARLOCK" ? "unit_die_wizard" : "unit_die";
			unitContext = null;
		}
		// With no key, or a key with no loaded clips, the stock Sound plays unchanged.
		if (key == null) return true;
		Sound effect = EffectSound(sound, key);
		if (effect) sound = effect;
		return true;
	}

	/// <summary>
	/// Volume comes from the stock snapshot rather than the live Sound, so an already scaled stock
	/// volume is not scaled twice. Remember also ensures the snapshot PruneContextSounds checks
	/// exists.
	/// </summary>
	[HideFromIl2Cpp]
	private Sound EffectSound(Sound stock, string key)
	{
		if (!sfx.TryGetValue(key, out AudioClip[] clips) || clips.Length == 0) return null;
		foreach (AudioClip clip in clips) effectClipPointers.Add(clip.Pointer);
		Snapshot snapshot = Remember(stock);
		string name = stock.GetInstanceID() + ":" + key;
		if (!effectSounds.TryGetValue(name, out Sound selected))
		{
			selected = UnityEngine.Object.Instantiate(stock);
			selected.name = "VillageAudio/SFX/" + key;
			selected.hideFlags = HideFlags.HideAndDontSave;
			effectSounds.Add(name, selected);
			effectSoundIds.Add(selected.GetInstanceID());
			created.Add(selected);
		}
		selected.clips = new Il2CppReferenceArray<AudioClip>(new[] { clips[Bag("sfx:" + key).Next(clips.Length)] });
		selected.minPitch = 1f; selected.maxPitch = 1f; selected.loop = false;
		selected.minVolume = snapshot.Min * Math.Max(.0001f, Plugin.SfxVolume.Value);
		selected.maxVolume = snapshot.Max * Math.Max(.0001f, Plugin.SfxVolume.Value);
		LastEffectEvent = key;
		LastEffectClip = selected.clips[0].name;
		return selected;
	}

	/// <summary>
	/// Triggers only on a change from above zero to zero or below between two observations. For
	/// example, 20 then 0 plays the effect, while a first observation of 0, or 0 then 0, does not.
	/// Objects outside a valid scene are ignored.
	/// </summary>
	internal void ObserveBuildingHealth(BuildingVisual visual, float health)
	{
		if (stopped || !Ready || !visual || !visual.gameObject.scene.IsValid()) return;
		int id = visual.GetInstanceID();
		bool destroyed = buildingHealth.TryGetValue(id, out var previous) && previous.Health > 0f && health <= 0f;
		buildingHealth[id] = (visual, health);
		if (!destroyed || !Plugin.SfxEnabled.Value || !visual.isActiveAndEnabled || !visual.audioSources || !visual.hitSound) return;
		Sound effect = EffectSound(visual.hitSound, "building_destroyed");
		if (effect) visual.audioSources.Play(effect, new Il2CppSystem.Nullable<Vector3>(visual.transform.position));
	}

	private void PruneContextSounds()
	{
		foreach (int id in buildingHealth.Where(p => !p.Value.Visual).Select(p => p.Key).ToArray()) buildingHealth.Remove(id);
		// An effect clone is destroyed once the snapshot of its stock Sound has been pruned.
		foreach (string key in effectSounds.Keys.Where(k => !snapshots.ContainsKey(int.Parse(k.Split(':')[0]))).ToArray())
		{
			Sound sound = effectSounds[key]; effectSounds.Remove(key);
			if (sound) { effectSoundIds.Remove(sound.GetInstanceID()); created.RemoveAll(c => !c || c.Pointer == sound.Pointer); UnityEngine.Object.Destroy(sound); }
		}
	}
	/// <summary>
	/// Acts only when effects are disabled. It stops effect clips that are playing and clears the
	/// repeat timestamps.
	/// </summary>
	private void RefreshContextSounds()
	{
		if (Plugin.SfxEnabled.Value) return;
		StopContextAllocations();
		resourcePlayedAt.Clear();
	}
	/// <summary>
	/// Any pool source whose clip was ever given to an effect clone is stopped, which can include
	/// sources playing the same clip through a replaced stock Sound.
	/// </summary>
	private void StopContextAllocations()
	{
		foreach (AudioSources pool in pools)
			if (pool && pool.pool != null)
				foreach (AudioSources.PooledSource source in pool.pool)
				{
					AudioSource concrete = source?.audioSource;
					if (concrete && concrete.clip && effectClipPointers.Contains(concrete.clip.Pointer)) concrete.Stop();
				}
	}
	/// <summary>
	/// Only forgets state; Shutdown has already destroyed the clones through created.
	/// </summary>
	private void ClearContextSounds()
	{
		effectSounds.Clear(); effectSoundIds.Clear(); effectClipPointers.Clear();
		resourcePlayedAt.Clear(); buildingHealth.Clear();
	}
}
