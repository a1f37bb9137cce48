/*
 * Drives one placed monument: its networked id, its activated state, its glow and its hover and
 * use behaviour. The id and a shared activated flag live on the networked object, and whether this
 * player discovered the monument comes from MonumentDiscovery. Update polls once a second and
 * switches the floor pattern, light and hum on or off. Only the first poll sets them directly;
 * later changes to on play the spreading animation. Using the monument activates it on first use,
 * renames it with alt when active under the no-map setting, and otherwise opens travel. Every
 * instance with a networked object joins Loaded on Awake and leaves it on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PortalMonuments
{
    internal class PortalMonument : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Networked keys for the monument's id string and its shared activated flag.
        /// </summary>
        public static readonly int IdKey = "pm_monumentId".GetStableHashCode();
        public static readonly int ActivatedKey = "pm_activated".GetStableHashCode();

        // instances of monuments this game session
        public static readonly HashSet<PortalMonument> Loaded = new HashSet<PortalMonument>();

        /// <summary>
        /// Localization key shown as the hover name; localized when the text is built.
        /// </summary>
        public string DisplayNameKey = "$piece_portal_monument";
        public bool AllItemsAllowed;

        private const float GlowCheckInterval = 1f;
        private const float ActivateSeconds = 3f;
        private const float SweepSoftness = 0.15f;

        private ZNetView _nview;
        private MonumentBeam _beam;
        private AudioSource _hum;
        private GameObject _pattern;
        private GameObject _light;
        private bool _glowChecked;
        private bool _glowOn;
        private float _nextGlowCheck;
        private Coroutine _animation;
        private Mesh _animMesh;
        private Mesh _sharedMesh;
        private float _lightIntensity;

        private void Awake()
        {
            MonumentCore.EnsureTextures();

            _pattern = transform.Find(MonumentCore.PatternName)?.gameObject;
            _light = transform.Find(MonumentCore.LightName)?.gameObject;
            Light glowLight = _light != null ? _light.GetComponent<Light>() : null;
            if (glowLight != null) _lightIntensity = glowLight.intensity;

            _nview = GetComponent<ZNetView>();
            // Ghosts and other copies without networked data stop here, so they are not
            // registered, tracked or converted.
            if (_nview == null || _nview.GetZDO() == null) return;

            // Only the owner writes a new id, so two clients don't each assign a different one.
            if (_nview.IsOwner()) EnsureId();
            Loaded.Add(this);
            MonumentClearance.Track(this);
            StartCoroutine(MonumentConvert.Run(this, _nview));

            // The beam is visual only and is enabled only where the game runs with a display, not
            // on a dedicated server.
            if (ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                _beam = GetComponentInChildren<MonumentBeam>(true);
                if (_beam != null) _beam.gameObject.SetActive(true);
            }

            _hum = GetComponentInChildren<AudioSource>();
            if (_hum == null) return;
            // Volume follows the setting live, but only for monuments that have a hum source.
            MonumentSettings.AmbientVolume.SettingChanged += OnVolumeChanged;
            ApplyVolume();
        }

        private void Update()
        {
            // Checks run at most once per second and only while a local player exists.
            if (Player.m_localPlayer == null || !IsReal() || Time.time < _nextGlowCheck) return;
            _nextGlowCheck = Time.time + GlowCheckInterval;

            string id = GetId();
            // A monument this player discovered also raises the shared flag, so under shared
            // activation it glows for everyone.
            if (MonumentDiscovery.IsDiscovered(id)) MarkActivated();
            bool wantGlow = IsActive(id);
            if (!_glowChecked)
            {
                _glowChecked = true;
                // The first check sets the glow directly, so a monument loaded already active
                // appears lit without replaying the animation.
                SetGlow(wantGlow);
            }
            else if (wantGlow && !_glowOn)
            {
                // The coroutine runs its first step at once and sets _glowOn then, so the next
                // poll doesn't start it again.
                _animation = StartCoroutine(ActivateAnimation());
            }
            else if (!wantGlow && _glowOn)
            {
                // Turning off skips any animation and restores the shared mesh before hiding
                // everything.
                StopAnimation();
                SetGlow(false);
            }
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            MonumentClearance.Untrack(this);
            MonumentSettings.AmbientVolume.SettingChanged -= OnVolumeChanged;
            StopAnimation();
        }

        private string GetId()
        {
            // An empty string means no id has been assigned yet.
            return _nview.GetZDO().GetString(IdKey, "");
        }

        private string EnsureId()
        {
            string id = GetId();
            if (string.IsNullOrEmpty(id))
            {
                // A new GUID formatted as 32 hex digits without dashes.
                id = Guid.NewGuid().ToString("N");
                _nview.GetZDO().Set(IdKey, id);
                // Passes the changed networked data to the registry as soon as the id is written.
                MonumentRegistry.OnLocalChange(_nview.GetZDO());
            }
            return id;
        }

        private bool IsActive(string id)
        {
            // Active when this player discovered it, or when shared activation is on and anyone
            // has activated it.
            return MonumentDiscovery.IsDiscovered(id)
                   || (MonumentSettings.SharedActivation.Value && _nview.GetZDO().GetBool(ActivatedKey, false));
        }

        private void MarkActivated()
        {
            ZDO zdo = _nview.GetZDO();
            // Returns early when the flag is already set, so repeated polls don't keep claiming
            // ownership.
            if (zdo.GetBool(ActivatedKey, false)) return;
            _nview.ClaimOwnership();
            zdo.Set(ActivatedKey, true);
            MonumentRegistry.OnLocalChange(zdo);
        }

        private bool IsReal()
        {
            return _nview != null && _nview.IsValid();
        }

        public string GetHoverText()
        {
            if (!IsReal()) return "";
            bool active = IsActive(GetId());
            string use = active ? "$piece_use" : "$portal_monument_activate";
            string name = DisplayNameKey;
            string rename = "";
            // The custom name and rename hint show only on an active monument under the no-map
            // setting.
            if (active && MonumentSettings.NoMapActive)
            {
                string text = GetText();
                if (text.Length > 0) name += " \"" + text + "\"";
                rename = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $portal_monument_rename";
            }
            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + use + rename);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(DisplayNameKey);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and other characters are ignored, and false leaves the press unhandled.
            if (hold || user != Player.m_localPlayer || !IsReal()) return false;

            // the id is only written when the player actually uses the monument
            string id = GetId();
            // Claims ownership before EnsureId writes a new id, so the write comes from the owner.
            if (string.IsNullOrEmpty(id)) _nview.ClaimOwnership();
            // From here the monument always has an id, which discovery, the activated flag and
            // travel all use.
            string monumentId = EnsureId();
            if (!IsActive(monumentId))
            {
                MonumentDiscovery.Add(monumentId, transform.position);
                MarkActivated();
                // The animation covers the glow turning on, so this tells Update not to set the
                // glow directly.
                _glowChecked = true;
                MonumentCore.ActivateSound?.Create(transform.position, Quaternion.identity);
                // Any animation still running is stopped and its mesh restored before a new one
                // begins.
                StopAnimation();
                _animation = StartCoroutine(ActivateAnimation());
            }
            else if (alt && MonumentSettings.NoMapActive)
            {
                // Asks for up to MaxLength characters; the answer arrives through SetText.
                TextInput.instance.RequestText(this, "$portal_monument_rename", MonumentNames.MaxLength);
            }
            else
            {
                MonumentTeleport.Open(monumentId, AllItemsAllowed);
            }
            return true;
        }

        public string GetText()
        {
            if (!IsReal()) return "";
            return _nview.GetZDO().GetString(MonumentNames.NameKey, "");
        }

        public void SetText(string text)
        {
            if (!IsReal()) return;
            ZDO zdo = _nview.GetZDO();
            _nview.ClaimOwnership();
            // The name is passed through MonumentNames.Clean before it is stored on the networked
            // object.
            zdo.Set(MonumentNames.NameKey, MonumentNames.Clean(text));
            MonumentRegistry.OnLocalChange(zdo);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// The monument itself glows blue only after it's been activated.
        private void SetGlow(bool on)
        {
            _glowOn = on;
            if (_pattern != null) _pattern.SetActive(on);
            if (_light != null) _light.SetActive(on);
            // The beam is wanted only while the monument is dark.
            if (_beam != null) _beam.Wanted = !on;
            if (_hum == null) return;
            if (on && !_hum.isPlaying) _hum.Play();
            else if (!on && _hum.isPlaying) _hum.Stop();
        }

        /// The blue pattern flows out from the portal over the first seconds, and the light swells along with it.
        private IEnumerator ActivateAnimation()
        {
            MeshFilter filter = _pattern != null ? _pattern.GetComponent<MeshFilter>() : null;
            Light light = _light != null ? _light.GetComponent<Light>() : null;
            if (filter == null || light == null)
            {
                SetGlow(true);
                yield break;
            }

            // The original mesh is kept and a copy is swapped in, so the vertex colours written
            // below change only this monument.
            _sharedMesh = filter.sharedMesh;
            _animMesh = Instantiate(_sharedMesh);
            filter.sharedMesh = _animMesh;
            var colors = new Color[_animMesh.vertexCount];
            for (float t = 0f; t < ActivateSeconds; t += Time.deltaTime)
            {
                // The sweep climbs from 0 to 1 over three seconds; at 1.5 s it is 0.5 and the
                // light is at half its original intensity.
                float sweep = t / ActivateSeconds;
                MonumentCore.SetSweep(colors, sweep, SweepSoftness);
                _animMesh.colors = colors;
                light.intensity = _lightIntensity * sweep;
                // Called every frame, so the hum starts on the first frame and keeps playing
                // during the animation.
                SetGlow(true);
                yield return null;
            }
            // Cleared first so StopAnimation restores the mesh and light without stopping this
            // coroutine from inside itself.
            _animation = null;
            StopAnimation();
        }

        /// Restores the shared mesh and light intensity, whether the animation ran out or was interrupted.
        private void StopAnimation()
        {
            if (_animation != null) StopCoroutine(_animation);
            _animation = null;
            // Nothing more to restore when no animated mesh copy exists.
            if (_animMesh == null) return;

            MeshFilter filter = _pattern != null ? _pattern.GetComponent<MeshFilter>() : null;
            if (filter != null) filter.sharedMesh = _sharedMesh;
            Light light = _light != null ? _light.GetComponent<Light>() : null;
            if (light != null) light.intensity = _lightIntensity;
            // The copy is destroyed once the shared mesh is back in place.
            Destroy(_animMesh);
            _animMesh = null;
        }

        private void OnVolumeChanged(object sender, EventArgs args)
        {
            ApplyVolume();
        }

        private void ApplyVolume()
        {
            if (_hum != null) _hum.volume = MonumentSettings.AmbientVolume.Value;
        }
    }
}
