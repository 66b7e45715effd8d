/*
 * Plays background music and sound effects. BGM clips load through Addressables by address, and
 * two AudioSources take turns so a new track crossfades against the one already playing. Each clip
 * handle has a slot with a has-flag: current, retiring (fading out), loading and prefetched. A
 * handle is released when its slot is cancelled or replaced. bgmRequestId rises on every play or
 * stop, so a load that finishes after a newer request is dropped. Sound effects take clips from
 * ResourceManager and play on pooled or temporary objects, and pooled sources are listed per alias
 * so StopSFX can cut one short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TordeTec
{
	[RequireComponent(typeof(AudioSource))]
	public class SoundManager : SingletonObject<SoundManager>
	{
		/// <summary>
		/// CrossfadeBGM advances with unscaled time, so a fade still completes while the game's
		/// timeScale is zero.
		/// </summary>
		private const float BGM_CROSSFADE_SECONDS = 2f;

		/// <summary>
		/// These two hold play keys such as an alias or "STAGE_3", while currBGMAddress holds the
		/// Addressables address of the current track.
		/// </summary>
		private string prevBGM = "";
		private string currBGM = "";

		private string currBGMAddress = "";
		private AudioSource bgmSource;
		private AudioSource bgmFadeSource;
		private float bgmVolume = 1f;
		/// <summary>
		/// 0 makes bgmSource active and 1 makes bgmFadeSource active; the value flips each time a
		/// crossfade starts.
		/// </summary>
		private int activeBGMSourceIndex = 0;
		/// <summary>
		/// A handle is a struct and cannot be null, so each slot is paired with a has-flag below
		/// that records whether it holds a handle that must still be released.
		/// </summary>
		private AsyncOperationHandle<AudioClip> currentBGMHandle;
		private AsyncOperationHandle<AudioClip> retiringBGMHandle;
		private AsyncOperationHandle<AudioClip> loadingBGMHandle;
		private AsyncOperationHandle<AudioClip> prefetchedBGMHandle;
		private bool hasCurrentBGMHandle = false;
		private bool hasRetiringBGMHandle = false;
		private bool hasLoadingBGMHandle = false;
		private bool hasPrefetchedBGMHandle = false;
		private string loadingBGMAddress = "";
		private string prefetchedBGMAddress = "";
		private Coroutine loadBGMCoroutine;
		private Coroutine prefetchBGMCoroutine;
		private Coroutine crossfadeBGMCoroutine;
		/// <summary>
		/// Each coroutine captures this value when it starts and quits if the value has changed by
		/// the time its load completes.
		/// </summary>
		private int bgmRequestId = 0;

		private Dictionary<string, List<AudioSource>> sfxList = new Dictionary<string, List<AudioSource>>();
		/// <summary>
		/// Together these drop repeated UI click and popup sounds that share an address within a
		/// single frame.
		/// </summary>
		private int uiSfxFrame = -1;
		private HashSet<string> uiSfxAddressesThisFrame = new HashSet<string>(StringComparer.Ordinal);

		public void PlayBGM(string alias)
		{
			string addr = SingletonObject<DataGame>.Instance.GetSoundAddress(alias);
			if (string.IsNullOrEmpty(addr))
			{
				return;
			}

			// Cancelling first releases a prefetch of this same address instead of adopting it, so
			// the track loads again.
			CancelPrefetchedBGM();
			PlayBGMAddress(addr, alias);
		}

		public void PlayStageBGM(int stage)
		{
			string addr = SingletonObject<DataGame>.Instance.GetStageBGMAddress(stage);
			// A stage with no address falls back to stage 1's track, but the key keeps the
			// requested number; for example stage 7 plays stage 1's music as "STAGE_7".
			if (string.IsNullOrEmpty(addr))
			{
				addr = SingletonObject<DataGame>.Instance.GetStageBGMAddress(1);
				if (string.IsNullOrEmpty(addr))
				{
					return;
				}
			}

			PlayBGMAddress(addr, string.Format("STAGE_{0}", stage));
			// After stage 40 this asks for 41, which PrefetchStageBGM rejects by dropping any
			// pending prefetch.
			PrefetchStageBGM(stage + 1);
		}

		public void PrefetchStageBGM(int stage)
		{
			if (stage < 1 || 40 < stage)
			{
				CancelPrefetchedBGM();
				return;
			}

			PrefetchBGMAddress(SingletonObject<DataGame>.Instance.GetStageBGMAddress(stage));
		}

		public bool IsPlayBGM(string alias)
		{
			// Stage music is keyed "STAGE_n", so that key is needed here to match it.
			return currBGM.Equals(alias) && ActiveBGMSource.isPlaying;
		}

		public void StopBGM()
		{
			// Bumping the id makes any load still in flight end without playing.
			bgmRequestId++;
			CancelLoadingBGM();
			CancelPrefetchedBGM();
			FinishCrossfadeImmediately();
			StopAndClearBGMSource(bgmSource);
			StopAndClearBGMSource(bgmFadeSource);
			ReleaseCurrentBGMHandle();

			prevBGM = currBGM;
			currBGM = "";
			currBGMAddress = "";
		}

		public void SetBGMVolume(float volume)
		{
			bgmVolume = Mathf.Clamp01(volume);
			// During a fade CrossfadeBGM reads bgmVolume every frame, so the new level takes
			// effect as the fade goes on.
			if (crossfadeBGMCoroutine == null)
			{
				ActiveBGMSource.volume = bgmVolume;
				InactiveBGMSource.volume = 0f;
			}
		}

		public void PlaySFX(string alias)
		{
			PlaySFX(alias, SfxBus.UI);
		}

		public void PlaySFX(string alias, SfxBus bus)
		{
			if (string.IsNullOrEmpty(alias))
			{
				return;
			}

			string addr = SingletonObject<DataGame>.Instance.GetSoundAddress(alias);
			if (string.IsNullOrEmpty(addr))
			{
				return;
			}

			// Only these three UI aliases are deduplicated; a second request for the same address
			// in the same frame is ignored.
			if (bus == SfxBus.UI && (alias == "SOUND_SFX_BUTTON" || alias == "SOUND_EFFECT_POPUP" || alias == "SOUND_SFX_POPUP_OPEN"))
			{
				if (uiSfxFrame != Time.frameCount)
				{
					uiSfxFrame = Time.frameCount;
					uiSfxAddressesThisFrame.Clear();
				}

				if (!uiSfxAddressesThisFrame.Add(addr))
				{
					return;
				}
			}

			AudioClip clip = SingletonObject<ResourceManager>.Instance.GetResource<AudioClip>(addr);
			if (clip == null)
			{
				return;
			}

			GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject("SoundObject", transform, true);
			bool isPoolObject = true;
			// If the pool yields nothing, a temporary object plays the sound and is destroyed
			// after the clip's length.
			if (obj == null)
			{
				obj = new GameObject(alias, typeof(AudioSource));
				obj.transform.SetParent(transform);
				isPoolObject = false;
			}

			AudioSource source = obj.GetComponent<AudioSource>();
			source.transform.position = Vector3.zero;
			source.clip = clip;
			// Example: SFX 0.8 × bus 0.5 × alias 1.0 gives 0.4; only the bus factor is clamped.
			source.volume = SingletonObject<DataGame>.Instance.clientStoredData.SFXVolume * GetBusVolume(bus) * SingletonObject<DataGame>.Instance.GetSoundVolume(alias);
			source.PlayOneShot(source.clip);

			if (isPoolObject)
			{
				// The pooled object goes back to the pool after the clip's length and is listed so
				// StopSFX can stop it sooner.
				SingletonObject<ObjectPool>.Instance.ReleaseObject(obj, source.clip.length);
				AddSFX(alias, source);
			}
			else
			{
				Destroy(source.gameObject, source.clip.length);
			}
		}

		public void StopSFX(string alias)
		{
			if (sfxList.ContainsKey(alias))
			{
				// Entries whose objects are already inactive are pruned, then only the first
				// remaining source is stopped and returned.
				sfxList[alias].RemoveAll(o => !o.gameObject.activeSelf);
				AudioSource first = sfxList[alias].FirstOrDefault();
				if (first != null)
				{
					first.Stop();
					SingletonObject<ObjectPool>.Instance.ReleaseObject(first.gameObject);
				}
			}
		}

		protected override void PreInit()
		{
			bgmSource = GetComponent<AudioSource>();
			ConfigureBGMSource(bgmSource);

			// The second source copies routing and mixing settings so a track sounds the same on
			// either source.
			bgmFadeSource = gameObject.AddComponent<AudioSource>();
			bgmFadeSource.outputAudioMixerGroup = bgmSource.outputAudioMixerGroup;
			bgmFadeSource.priority = bgmSource.priority;
			bgmFadeSource.pitch = bgmSource.pitch;
			bgmFadeSource.panStereo = bgmSource.panStereo;
			bgmFadeSource.spatialBlend = bgmSource.spatialBlend;
			bgmFadeSource.reverbZoneMix = bgmSource.reverbZoneMix;
			ConfigureBGMSource(bgmFadeSource);

		}

		protected override void Init()
		{
			// This needs both sources, so PreInit must have run first.
			SetBGMVolume(SingletonObject<DataGame>.Instance.clientStoredData.BGMVolume);

			IsInitialized = true;
		}

		protected override void Release()
		{
			StopBGM();

			foreach (KeyValuePair<string, List<AudioSource>> pair in sfxList)
			{
				pair.Value.Clear();
			}
			sfxList.Clear();
		}

		private AudioSource ActiveBGMSource
		{
			get
			{
				return activeBGMSourceIndex == 0 ? bgmSource : bgmFadeSource;
			}
		}

		private AudioSource InactiveBGMSource
		{
			get
			{
				return activeBGMSourceIndex == 0 ? bgmFadeSource : bgmSource;
			}
		}

		private void ConfigureBGMSource(AudioSource source)
		{
			source.playOnAwake = false;
			source.loop = true;
			source.volume = 0f;
		}

		private void PlayBGMAddress(string address, string key)
		{
			if (string.IsNullOrEmpty(address))
			{
				return;
			}

			// The new id marks the earlier load as stale, and CancelLoadingBGM releases its
			// handle.
			bgmRequestId++;
			int requestId = bgmRequestId;
			CancelLoadingBGM();

			// The same address is already loaded, so nothing reloads: playback restarts if it had
			// stopped and only the key changes.
			if (currBGMAddress.Equals(address) && hasCurrentBGMHandle)
			{
				if (!ActiveBGMSource.isPlaying)
				{
					ActiveBGMSource.Play();
				}

				prevBGM = currBGM;
				currBGM = key;
				return;
			}

			// Adopting the prefetched handle moves it into the loading slot and clears the
			// prefetch flags, so CancelPrefetchedBGM will not release it.
			if (hasPrefetchedBGMHandle && prefetchedBGMAddress.Equals(address))
			{
				if (prefetchBGMCoroutine != null)
				{
					StopCoroutine(prefetchBGMCoroutine);
					prefetchBGMCoroutine = null;
				}

				loadingBGMHandle = prefetchedBGMHandle;
				hasLoadingBGMHandle = true;
				loadingBGMAddress = prefetchedBGMAddress;
				hasPrefetchedBGMHandle = false;
				prefetchedBGMAddress = "";
			}
			else
			{
				loadingBGMHandle = Addressables.LoadAssetAsync<AudioClip>(address);
				hasLoadingBGMHandle = true;
				loadingBGMAddress = address;
			}
			loadBGMCoroutine = StartCoroutine(LoadAndPlayBGM(requestId, address, key, loadingBGMHandle));
		}

		private IEnumerator LoadAndPlayBGM(int requestId, string address, string key, AsyncOperationHandle<AudioClip> handle)
		{
			yield return handle;

			// Reaching this check means StopBGM or a newer PlayBGMAddress ran in the meantime, and
			// the canceller has already released this handle.
			if (requestId != bgmRequestId || !hasLoadingBGMHandle || !loadingBGMAddress.Equals(address))
			{
				yield break;
			}

			hasLoadingBGMHandle = false;
			loadingBGMAddress = "";
			loadBGMCoroutine = null;

			// On a failed load the handle is released and whatever track is playing carries on.
			if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
			{
				Addressables.Release(handle);
				yield break;
			}

			BeginBGMPlayback(address, key, handle);
		}

		private void PrefetchBGMAddress(string address)
		{
			// Nothing is fetched if the address is already current, loading or prefetched.
			if (string.IsNullOrEmpty(address) || currBGMAddress.Equals(address) || loadingBGMAddress.Equals(address) || (hasPrefetchedBGMHandle && prefetchedBGMAddress.Equals(address)))
			{
				return;
			}

			CancelPrefetchedBGM();
			prefetchedBGMAddress = address;
			prefetchedBGMHandle = Addressables.LoadAssetAsync<AudioClip>(address);
			hasPrefetchedBGMHandle = true;
			prefetchBGMCoroutine = StartCoroutine(WaitForBGMPreload(address, prefetchedBGMHandle));
		}

		private IEnumerator WaitForBGMPreload(string address, AsyncOperationHandle<AudioClip> handle)
		{
			yield return handle;

			// The handle was adopted or cancelled, so this coroutine no longer owns it.
			if (!hasPrefetchedBGMHandle || !prefetchedBGMAddress.Equals(address))
			{
				yield break;
			}

			prefetchBGMCoroutine = null;
			// A successful load stays in the prefetched slot until PlayBGMAddress adopts it.
			if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
			{
				yield break;
			}

			hasPrefetchedBGMHandle = false;
			prefetchedBGMAddress = "";
			Addressables.Release(handle);
		}

		private void BeginBGMPlayback(string address, string key, AsyncOperationHandle<AudioClip> handle)
		{
			FinishCrossfadeImmediately();

			AudioSource incomingSource = ActiveBGMSource;
			// With no current track, or a silent active source, the clip is swapped in at full
			// volume without a fade.
			if (!hasCurrentBGMHandle || !incomingSource.isPlaying)
			{
				StopAndClearBGMSource(incomingSource);
				ReleaseCurrentBGMHandle();

				incomingSource.clip = handle.Result;
				incomingSource.volume = bgmVolume;
				incomingSource.Play();
			}
			else
			{
				// The old handle waits in the retiring slot because its clip keeps playing until
				// the fade-out ends.
				retiringBGMHandle = currentBGMHandle;
				hasRetiringBGMHandle = true;

				AudioSource outgoingSource = InactiveBGMSource;
				StopAndClearBGMSource(outgoingSource);
				outgoingSource.clip = handle.Result;
				outgoingSource.volume = 0f;
				outgoingSource.Play();
				// After the flip, incomingSource is the one fading out and outgoingSource, which
				// now holds the new clip, becomes active.
				activeBGMSourceIndex = activeBGMSourceIndex == 0 ? 1 : 0;
				crossfadeBGMCoroutine = StartCoroutine(CrossfadeBGM(incomingSource, outgoingSource));
			}

			currentBGMHandle = handle;
			hasCurrentBGMHandle = true;
			currBGMAddress = address;
			prevBGM = currBGM;
			currBGM = key;
		}

		private IEnumerator CrossfadeBGM(AudioSource from, AudioSource to)
		{
			float elapsed = 0f;
			while (elapsed < BGM_CROSSFADE_SECONDS)
			{
				elapsed += Time.unscaledDeltaTime;
				// Example: at 0.5 seconds t is 0.25, so the old track plays at 75% of bgmVolume
				// and the new one at 25%.
				float t = Mathf.Clamp01(elapsed / BGM_CROSSFADE_SECONDS);
				from.volume = bgmVolume * (1f - t);
				to.volume = bgmVolume * t;
				yield return null;
			}

			StopAndClearBGMSource(from);
			to.volume = bgmVolume;
			ReleaseRetiringBGMHandle();
			crossfadeBGMCoroutine = null;
		}

		private void FinishCrossfadeImmediately()
		{
			if (crossfadeBGMCoroutine != null)
			{
				StopCoroutine(crossfadeBGMCoroutine);
				crossfadeBGMCoroutine = null;
			}

			if (bgmSource != null && bgmFadeSource != null)
			{
				// Skipping to the end silences the fading source, sets the active one to full
				// level and releases the retiring handle.
				StopAndClearBGMSource(InactiveBGMSource);
				ActiveBGMSource.volume = bgmVolume;
			}

			ReleaseRetiringBGMHandle();
		}

		private void CancelLoadingBGM()
		{
			if (loadBGMCoroutine != null)
			{
				StopCoroutine(loadBGMCoroutine);
				loadBGMCoroutine = null;
			}

			if (hasLoadingBGMHandle)
			{
				Addressables.Release(loadingBGMHandle);
				hasLoadingBGMHandle = false;
			}

			loadingBGMAddress = "";
		}

		private void CancelPrefetchedBGM()
		{
			if (prefetchBGMCoroutine != null)
			{
				StopCoroutine(prefetchBGMCoroutine);
				prefetchBGMCoroutine = null;
			}

			if (hasPrefetchedBGMHandle)
			{
				Addressables.Release(prefetchedBGMHandle);
				hasPrefetchedBGMHandle = false;
			}

			prefetchedBGMAddress = "";
		}

		private void ReleaseCurrentBGMHandle()
		{
			if (hasCurrentBGMHandle)
			{
				Addressables.Release(currentBGMHandle);
				hasCurrentBGMHandle = false;
			}
		}

		private void ReleaseRetiringBGMHandle()
		{
			if (hasRetiringBGMHandle)
			{
				Addressables.Release(retiringBGMHandle);
				hasRetiringBGMHandle = false;
			}
		}

		private void StopAndClearBGMSource(AudioSource source)
		{
			if (source == null)
			{
				return;
			}

			source.Stop();
			source.clip = null;
			source.volume = 0f;
		}

		private float GetBusVolume(SfxBus bus)
		{
			ClientStoredData data = SingletonObject<DataGame>.Instance.clientStoredData;
			switch (bus)
			{
			// Any bus other than BATTLE uses the UI volume.
			case SfxBus.BATTLE:
				return Mathf.Clamp01(data.BattleSFXVolume);
			case SfxBus.UI:
			default:
				return Mathf.Clamp01(data.UISFXVolume);
			}
		}

		private void AddSFX(string alias, AudioSource source)
		{
			// A reused pooled source is listed only under the alias it now plays.
			foreach (List<AudioSource> list in sfxList.Values)
			{
				list.Remove(source);
			}

			if (!sfxList.ContainsKey(alias))
			{
				sfxList.Add(alias, new List<AudioSource>());
			}

			// This prunes stale entries so lists do not grow with sources already returned to the
			// pool.
			sfxList[alias].RemoveAll(o => !o.gameObject.activeSelf);
			sfxList[alias].Add(source);
		}
	}
}
