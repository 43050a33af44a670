/*
 * Runs a shop-floor station where the local player swaps one upgrade module for another, with a
 * limited number of successful swaps for each visit. Setup places it on the ground at the shop's
 * first item spot, hides the shop's own shelves and upgrades, and starts PowerOn. The first
 * Interact opens the inventory picker, and Select stores the pick in pending. A second Interact
 * checks and prepares the swap and runs the Exchange coroutine. The busy, powered and pending
 * flags, together with CanInteract, decide which input is accepted at each step, and Update drives
 * the two LEDs from powered and reading.
 */
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Horse.Floppy
{
	public sealed class FloppyStation : MonoBehaviour, IInteractable, ISelectable
	{
		/// <summary>
		/// Lives as long as the component, so going back to a shop key seen before resumes its used
		/// count instead of starting again.
		/// </summary>
		readonly FloppyVisitState visits = new();
		/// <summary>
		/// Holds only the objects HideVanilla switched off, so RestoreVanilla re-enables exactly
		/// those.
		/// </summary>
		readonly List<GameObject> hiddenVanilla = new();
		FloppyVisitState.Visit visit;
		OuroStoreRoom shop;
		OuroObjective objective;
		int seed;
		Transform tray, carriage, socket;
		PcSpeaker speaker;
		Renderer powerLed, readLed;
		GameObject preview;
		FloppyShopHint shopHint;
		/// <summary>
		/// The module chosen in Select that waits for a confirming Interact; null means nothing is
		/// selected.
		/// </summary>
		UpgradeInstance pending;
		bool busy, reading, powered;

		public bool HoldToInteract => false;
		public bool IsInspectable => false;
		public bool EndInteractOnFocusLoss => false;
		public InputAction InteractBinding => PlayerInput.Controls.Player.Interact;
		public bool UsesInteractBinding => true;
		public bool EnableInteractableHighlighting => pending == null && CanInteract(Player.LocalPlayer);
		public bool DrawWithInteractableMaterial => true;
		public float Health => 1;
		public float NormalizedHealth => 1;
		public float LastSelectedTime => 0;
		public bool Exists() => this != null;
		public void EndInteract(Player player) { }
		public float HoldToInteractDuration => .65f;
		public bool ShowHighlightVisual => false;
		public bool EnableHighlighting => visit != null;
		public List<TargetMesh> Meshes => null;
		GameObject ISelectable.gameObject => gameObject;
		Transform ISelectable.transform => transform;
		string ISelectable.name => name;
		public string InteractText => "Floppy";
		internal UpgradeInstance SelectedModule => pending;
		internal bool CanConfirmExchange => pending != null && CanInteract(Player.LocalPlayer);
		/// <summary>
		/// With no visit yet this shows the full limit; after one success on a limit of 3 it reads
		/// "Attempts: 2/3".
		/// </summary>
		internal string HintText => "Attempts: " + (visit?.Remaining ?? FloppyVisitState.Limit) + "/" + FloppyVisitState.Limit;
		internal bool CanCancelSelection => pending != null && !busy;

		internal void Setup(OuroStoreRoom owner, OuroObjective source, OuroItemPositions positions, OuroRoom room, int shopSeed)
		{
			// The key joins the objective id, the shop seed, and the room id, else the positions
			// id, else "0", so the same shop always gives the same key.
			string key = source.GetEntityId() + ":" + shopSeed + ":" + (room != null ? room.GetEntityId().ToString() : positions != null ? positions.GetEntityId().ToString() : "0");
			// A repeated Setup for the same active station that is powered, busy or already spent
			// returns here, so its animation and state stay as they are.
			if (visits.CanKeep(key, gameObject.activeInHierarchy, powered, busy)) return;
			// Any earlier selection, coroutine, sound and preview is cleared before the station is
			// bound to the new shop.
			FloppyInventorySelection.Cancel(this);
			StopAllCoroutines();
			if (speaker != null) PcAudio.Stop(speaker);
			ClearPreview();
			pending = null;
			busy = reading = false;
			shop = owner;
			objective = source;
			seed = shopSeed;
			visit = visits.Enter(key);
			// The hint child is created once and reused on later visits.
			if (shopHint == null)
			{
				var hint = new GameObject("Floppy_ShopHint"); hint.transform.SetParent(transform, false);
				hint.transform.localPosition = Vector3.up * ModelMetrics.EmitterHeight;
				shopHint = hint.AddComponent<FloppyShopHint>(); shopHint.Owner = this;
			}
			// The child names must match the hierarchy built by ModelAssets.Instantiate, with
			// ModuleSocket under Tray; these lookups run once.
			if (tray == null)
			{
				tray = transform.Find("Tray"); carriage = transform.Find("RailCarriage"); socket = tray.Find("ModuleSocket");
				speaker = gameObject.AddComponent<PcSpeaker>();
				foreach (var renderer in GetComponentsInChildren<Renderer>(true))
				{
					if (renderer.name == "PowerLED_Mesh") powerLed = renderer;
					if (renderer.name == "ReadLED_Mesh") readLed = renderer;
				}
			}
			Vector3 position = default; Quaternion rotation = default;
			// The room transform is preferred, then the first item position; with neither, Setup
			// throws after the station state has already been reset.
			if (room != null) { position = room.transform.position; rotation = room.transform.rotation; }
			else if (positions != null && positions.Positions.Length > 0) positions.Positions[0].GetGlobalPositionAndRotation(positions.transform, ref position, ref rotation);
			else throw new InvalidOperationException("Shop has no item position.");
			// The ray starts 2 units above the anchor and travels 6, so ground from 2 above to 4
			// below is found; trigger colliders are ignored.
			if (Physics.Raycast(position + Vector3.up * 2, Vector3.down, out RaycastHit hit, 6, 1 | 1 << 13, QueryTriggerInteraction.Ignore))
			{
				// Forward is flattened onto the ground so the station stands upright on slopes; if
				// it is almost parallel to the normal (length under 0.01), the anchor's up is used
				// so LookRotation stays valid.
				Vector3 forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, hit.normal);
				if (forward.sqrMagnitude < 1E-4f) forward = Vector3.ProjectOnPlane(rotation * Vector3.up, hit.normal);
				rotation = Quaternion.LookRotation(forward, hit.normal);
				position = hit.point;
			}
			transform.SetPositionAndRotation(position, rotation);
			transform.localScale = Vector3.one;
			HideVanilla(owner);
			owner.gameObject.SetActive(true);
			gameObject.SetActive(true);
			// Tray and carriage start closed so PowerOn can slide them open.
			tray.localPosition = Vector3.zero; carriage.localPosition = Vector3.zero;
			// The waypoint sprite is read from the shop by reflection; a ping is added only when
			// the field holds a Sprite and a Highlighter exists. OnDestroy removes it again.
			if (typeof(OuroStoreRoom).GetField("waypointSprite", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(owner) is Sprite sprite && Highlighter.Instance != null)
				Highlighter.Instance.AddWaypointPing(owner.transform, sprite, new Color(.2f, .85f, .62f)).localPosition = owner.transform.InverseTransformPoint(position + Vector3.up * ModelMetrics.WaypointHeight);
			StartCoroutine(PowerOn());
		}

		void HideVanilla(OuroStoreRoom owner)
		{
			// Each of the two fields may hold any enumerable of GameObjects or Components; only
			// items that are active are recorded and hidden.
			foreach (var name in new[] { "shelves", "upgrades" })
				if (typeof(OuroStoreRoom).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(owner) is System.Collections.IEnumerable array)
					foreach (var value in array)
					{
						var item = value as GameObject ?? (value as Component)?.gameObject;
						if (item != null && item.activeSelf) { hiddenVanilla.Add(item); item.SetActive(false); }
					}
		}

		internal void RestoreVanilla()
		{
			foreach (var item in hiddenVanilla) if (item != null) item.SetActive(true);
			hiddenVanilla.Clear();
		}

		IEnumerator PowerOn()
		{
			busy = true;
			// A spent visit never powers on, so CanInteract stays false and the tray stays closed.
			powered = !visit.IsExhausted;
			if (powered)
			{
				Play("power_on"); yield return new WaitForSeconds(1.6f);
				speaker.StartIdle(); yield return Slide(ModelMetrics.TrayTravel);
			}
			busy = false;
		}

		public void Interact(Player player)
		{
			if (!CanInteract(player)) return;
			// Two-step flow: with no pending module, Interact opens the picker with Select as
			// callback; with one, it confirms the swap.
			if (pending != null)
			{
				// A rule rejection drops the selection, while an unaffordable cost or no available
				// output keeps it so the player can try again.
				if (!ExchangeRules.CanSubmit(pending, out string rejected)) { Notice(rejected); pending = null; ClearPreview(); return; }
				if (!PlayerData.Instance.CanAffordCost(ExchangeRules.Cost(pending))) { Notice("Not enough currency for this exchange."); return; }
				// The seed changes with each attempt; for example seed 10, Used 1 and InstanceID 5
				// give 10 + 104729 + 5 = 104744.
				var output = ExchangeRules.Prepare(pending, seed + visit.Used * 104729 + pending.InstanceID);
				if (output == null) { Notice("No other module of this rarity is available for this gear."); return; }
				StartCoroutine(Exchange(pending, output));
			}
			else FloppyInventorySelection.Open(this, Select);
		}

		bool CanInteract(Player player) => !busy && powered && visit != null && !visit.IsExhausted && player != null && player == Player.LocalPlayer && player.IsAlive && objective != null && !objective.HasEnded && !objective.ContinuingToNextLevel;

		void Select(UpgradeInstance input)
		{
			// Checked again because the picker calls back later, when the station or stage may
			// have changed.
			if (!CanInteract(Player.LocalPlayer)) return;
			if (!ExchangeRules.CanSubmit(input, out string rejected)) { Notice(rejected); return; }
			pending = input; ShowModule(input);
		}

		IEnumerator Exchange(UpgradeInstance input, UpgradeInstance output)
		{
			// Clearing pending at once turns off highlighting and cancelling while busy blocks new
			// input.
			busy = true; pending = null;
			yield return new WaitForSeconds(.3f); yield return Slide(0);
			reading = true; Play("disk_read"); yield return new WaitForSeconds(1.9f); reading = false;
			string error = "Exchange cancelled: the stage has ended.";
			if (CanFinish()) FloppyExchangeDiagnostics.LogState("before", input, output);
			// Commit runs only while CanFinish holds; when the stage has ended, the default error
			// text above is the one shown.
			if (!CanFinish() || !ExchangeRules.Commit(input, output, out error))
			{
				if (CanFinish()) FloppyExchangeDiagnostics.LogState("cancelled", input, output);
				Notice(CanFinish() ? error : "Exchange cancelled: the stage has ended.");
				ClearPreview(); yield return Slide(ModelMetrics.TrayTravel); busy = false; yield break;
			}
			FloppyExchangeDiagnostics.LogState("after", input, output);
			// Only a committed swap uses up an attempt; cancelled or failed swaps leave the count
			// unchanged.
			visit.RecordSuccess();
			ShowModule(output); Play("complete"); yield return Slide(ModelMetrics.TrayTravel);
			Notice("Received: " + output.Upgrade.GetInstanceName(output) + ".");
			yield return new WaitForSeconds(1.8f);
			ClearPreview();
			// After the last attempt the tray closes and the station powers off, so it stays inert
			// until Setup runs for a new key.
			if (visit.IsExhausted) { yield return Slide(0); speaker.StopIdle(); Play("power_off"); yield return new WaitForSeconds(1.35f); powered = false; }
			busy = false;
		}

		bool CanFinish() => objective != null && !objective.HasEnded && !objective.ContinuingToNextLevel && Player.LocalPlayer != null && Player.LocalPlayer.IsAlive;

		/// <summary>
		/// Eases the tray from its current z to distance over 0.75 s, with the carriage at half the
		/// offset; halfway through, SmoothStep gives 0.5, so a 0 to T move puts the tray at T/2 and
		/// the carriage at T/4. The last assignment snaps to the exact target.
		/// </summary>
		IEnumerator Slide(float distance)
		{
			Play("tray");
			float start = tray.localPosition.z;
			for (float time = 0; time < .75f; time += Time.deltaTime)
			{
				tray.localPosition = Vector3.forward * Mathf.Lerp(start, distance, Mathf.SmoothStep(0, 1, time / .75f));
				carriage.localPosition = tray.localPosition * .5f;
				yield return null;
			}
			tray.localPosition = Vector3.forward * distance; carriage.localPosition = tray.localPosition * .5f;
		}

		void ShowModule(UpgradeInstance module)
		{
			ClearPreview();
			var mesh = Global.Instance.UpgradeEngramMesh;
			preview = new GameObject("Floppy_ModulePreview");
			preview.transform.SetParent(socket, false);
			preview.transform.localScale = Vector3.one * ModelMetrics.ModuleScale;
			// Shifts the mesh by its scaled bounds centre so it sits centred on the socket; scale
			// is uniform, so x stands for all axes.
			preview.transform.localPosition = -mesh.bounds.center * preview.transform.localScale.x;
			preview.AddComponent<MeshFilter>().sharedMesh = mesh;
			preview.AddComponent<MeshRenderer>().sharedMaterial = Global.GetRarity(module.Upgrade.Rarity).collectableMat;
		}

		void ClearPreview() { if (preview != null) Destroy(preview); preview = null; }
		void Play(string name) => speaker.Play(name);
		/// <summary>
		/// Messages go only to the debug log.
		/// </summary>
		void Notice(string text) => FloppyPlugin.Log.LogDebug(text);
		internal void CancelSelection() { if (!CanCancelSelection) return; pending = null; ClearPreview(); }
		void Update()
		{
			if (shopHint != null && shopHint.CancelPressed) CancelSelection();
			SetLed(powerLed, powered ? new Color(.19f, .84f, .39f) : Color.black);
			// While reading, the LED steps at 15 Hz and is dark on every third step; at t = 1.0
			// the index 15 gives dark, at t = 1.07 the index 16 gives lit.
			SetLed(readLed, reading && Mathf.FloorToInt(Time.time * 15) % 3 != 0 ? new Color(1, .4f, .045f) : Color.black);
		}

		/// <summary>
		/// Writes the colour into several property names so it shows with whichever shader the LED
		/// material uses; a property block changes this renderer without altering the shared
		/// material.
		/// </summary>
		static void SetLed(Renderer renderer, Color color)
		{
			if (renderer == null) return;
			var block = new MaterialPropertyBlock();
			renderer.GetPropertyBlock(block);
			block.SetColor("_EmissionColor", color * 2);
			block.SetFloat("_Emission", color.maxColorComponent > 0 ? 2 : 0);
			block.SetFloat("_UseEmission", color.maxColorComponent > 0 ? 1 : 0);
			block.SetColor("_ShadowColor", color);
			block.SetColor("_BaseColor", color);
			block.SetColor("_Color", color);
			renderer.SetPropertyBlock(block);
		}

		/// <summary>
		/// Resets everything, powered included, so the next Setup on an inactive station rebinds it
		/// while the per-key used counts in visits carry over.
		/// </summary>
		void OnDisable()
		{
			FloppyInventorySelection.Cancel(this);
			StopAllCoroutines(); ClearPreview();
			if (tray != null) tray.localPosition = Vector3.zero;
			if (carriage != null) carriage.localPosition = Vector3.zero;
			pending = null; reading = false; busy = false; powered = false;
			if (speaker != null) PcAudio.Stop(speaker);
		}
		void OnDestroy() { if (shop != null && Highlighter.Instance != null) Highlighter.Instance.RemovePing(shop.transform); }
	}
}
