/*
 * Clones an existing carryable item into a PvP-only airlock hacking terminal and registers it once
 * the game is ready. It gives the clone an alloy price and patches fabricator setup, socket
 * acceptance and the copier lookup, so the item shows up only in PvP fabricators, stays out of
 * sockets that aren't on a shelf, and can't be copied. EnsureRegistered must succeed and set
 * Registered before the fabricator patch does anything. BuildModel reuses the template that
 * registration keeps, and Consume and Destroy remove a spent item, with the network owner doing
 * the removal. HeadIcon paints a two-shape crew icon and repaints only when its dead state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG;
using CG.Network;
using CG.Objects;
using CG.Ship.Object;
using HarmonyLib;
using Opsive.UltimateCharacterController.Motion;
using Photon.Pun;
using Photon.Realtime;
using Client.Player.Interactions;
using ResourceAssets;
using RuntimeAssets;
using Server.Core;
using UI.LoadoutTerminal;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// The PvP hacking terminal: a Data Shard clone. Plug it into the control panel beside an
    /// enemy airlock and hold fire; one minute later the whole team can open that ship's airlocks
    /// for five minutes. When the feature isn't ready, the item is simply never registered.
    /// </summary>
    internal static class HackTerminal
    {
        /// <summary>
        /// Passed to Patcher.IsReady; the GamePatch attributes below repeat the same text as
        /// literals, so the two must stay identical.
        /// </summary>
        public const string Feature = "PvP hacking terminal";
        /// <summary>
        /// The alloy price set at registration, and used in a PvP fabricator when no plan is in
        /// session; otherwise the plan's HackCost is used.
        /// </summary>
        public const int DefaultCost = 10;
        private const string Header = "AIRLOCK HACKING TERMINAL";
        private const string Body = "PvP: plug it into the control panel outside an enemy airlock (hold Fire on the panel). " +
            "After a one-minute hack, your whole team can open that ship's doors for five minutes, " +
            "except its cockpit. Their crew can pull it out while it hacks.";

        /// <summary>The permanent asset guid of our clone.</summary>
        public static readonly GUIDUnion Guid = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5b2");
        /// <summary>
        /// The model is borrowed from this guid: its prefab is cloned and its context supplies the
        /// icon.
        /// </summary>
        private static readonly GUIDUnion ModelGuid = new GUIDUnion("d2427729f742ec04d98aa89b0575e9e0");   // DataShard

        /// <summary>
        /// Inactive clone kept across scene loads; it stays null if registration stops before
        /// cloning, and BuildModel then returns an empty root.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Set before any work, so registration is tried at most once, even when the feature isn't
        /// ready or an exception is thrown.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// The last price written, where -1 means none yet, so the first SetCost call always writes
        /// the crafting rules.
        /// </summary>
        private static int _cost = -1;
        /// <summary>
        /// True after a full registration or when the container already holds the guid; the
        /// fabricator patch does nothing until then.
        /// </summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// Matches on asset guid, so every spawned copy of the clone counts; null gives false.
        /// </summary>
        public static bool Is(CarryableObject carryable)
        {
            return carryable != null && carryable.assetGuid == Guid;
        }

        /// <summary>
        /// A view id of zero or below is treated as no object without a lookup; any object that
        /// isn't the terminal also gives null.
        /// </summary>
        public static CarryableObject Find(int view)
        {
            PhotonView pv = view > 0 ? PhotonView.Find(view) : null;
            CarryableObject c = pv != null ? pv.GetComponent<CarryableObject>() : null;
            return Is(c) ? c : null;
        }

        /// <summary>
        /// The local player's payload, read only when they have a carrier; null if there is no
        /// player, no carrier, or the payload is something else.
        /// </summary>
        public static CarryableObject LocalHeld
        {
            get
            {
                CG.Game.Player.LocalPlayer p = CG.Game.Player.LocalPlayer.Instance;
                CarryableObject c = p != null && p.Carrier != null ? p.Payload : null;
                return Is(c) ? c : null;
            }
        }

        private static CloneStarObjectContainer Objects => CloneStarObjectContainer.Instance;

        // Registers the clone once, as soon as the game is ready.
        public static void EnsureRegistered()
        {
            // Returns without setting _attempted while the game isn't ready, so a later call can
            // still register.
            if (_attempted || !FleetRuntime.GameReady) return;
            _attempted = true;
            // _attempted is already true here, so a feature that isn't ready means no terminal for
            // the rest of the process.
            if (!Patcher.IsReady(Feature)) return;
            try
            {
                // A guid already in the container counts as done; cloning, pricing and unlock
                // settings are then skipped.
                if (Objects.HasItem(Guid)) { Registered = true; return; }

                CarryableDef def = ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                    .GetAssetDefById(ModelGuid, false);
                CarryableObject model = def != null ? def.Asset : null;
                if (model == null) { Log.Warn("Hacking terminal: the game's Data Shard wasn't found, so there is no hacking terminal."); return; }

                // The original is deactivated while it is copied, so the copy doesn't wake up
                // as the game's own object.
                GameObject source = model.gameObject;
                // The finally block puts the model back in its active state even if Instantiate
                // throws.
                bool wasActive = source.activeSelf;
                if (wasActive) source.SetActive(false);
                try { _template = UnityEngine.Object.Instantiate(source); }
                finally { if (wasActive) source.SetActive(true); }
                UnityEngine.Object.DontDestroyOnLoad(_template);
                _template.name = "VCF_HackTerminal";

                CarryableObject ours = _template.GetComponent<CarryableObject>();
                // Gives the clone its own guid instead of the model's.
                ours.ContainerGuid = Guid;
                // The guard keeps a second registration from being attempted; the asset lasts for
                // the current session only.
                if (!RuntimeAssetsRegister.Instance.HasAsset(Guid))
                    RuntimeAssetsRegister.Instance.RegisterAsset(Guid, _template, SessionModificationEffect.CurrentSessionOnly);

                // With no model context the item is registered with a null icon.
                IResourceAssetContextInfo modelContext = Objects.GetContext(ModelGuid);
                RuntimeAssetConverter.RegisterCarryableToContainers(Guid, Header, Body,
                    modelContext != null ? modelContext.Icon : null);
                // Applies the default of 10 alloys, with recycling off and a recycle value of
                // zero.
                SetCost(DefaultCost);
                CarryableDef dataDef = CarryableContainer.Instance.GetAssetDefById(Guid, true);
                dataDef.SetPurchaseCategory(PurchasableItemSubCategory.MiscGear);
                // Unlock criteria are set to NotAvailable and rarity to Mythic; each PvP shop's
                // item is marked unlocked later in FabricatorDataPostfix.
                UnlockItemDef unlocks = UnlockContainer.Instance.GetAssetDefById(Guid, true);
                unlocks.UnlockOptions = new CG.Client.UserData.UnlockOptions
                {
                    UnlockCriteria = CG.Client.UserData.UnlockCriteriaType.NotAvailable
                };
                unlocks.rarity = RarityType.Mythic;

                // Keep the context object from being unloaded.
                Client.Player.Interactions.ContextInfo context = Objects.GetContext(Guid) as Client.Player.Interactions.ContextInfo;
                // The as-cast yields null for another context type, and the unload flag is then
                // skipped.
                if (context != null) context.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                Registered = true;
                Log.Info("The Airlock Hacking Terminal is ready (PvP fabricators offer it).");
                // Only writes a log line; any failure inside it is swallowed.
                Describe();
            }
            catch (Exception ex) { Log.Failure("Adding the hacking terminal item", ex); }
        }

        private static void SetCost(int cost)
        {
            // Example: a plan HackCost equal to the current price writes nothing.
            if (cost == _cost) return;
            CraftableItemDef craft = CraftingDataContainer.Instance.GetAssetDefById(Guid, true);
            craft.SetCraftingRules(new CraftingRules
            {
                CraftingMethod = CraftMethod.FromResources,
                Creation = new ResourceCurrency(ResourceType.Alloys, cost),
                CanBeRecycled = false,
                Recycle = new ResourceCurrency(ResourceType.Alloys, 0),
            });
            _cost = cost;
        }

        private static void Describe()
        {
            // Logs the components of the cloned model.
            try
            {
                // The true flag includes inactive objects, which matters because the template
                // clone is inactive.
                Component[] all = _template.GetComponentsInChildren<Component>(true);
                List<string> names = new List<string>();
                foreach (Component c in all)
                    if (c != null) names.Add(c.gameObject.name + ":" + c.GetType().Name);
                Log.Verbose("Hacking terminal model: " + string.Join(", ", names.ToArray()));
            }
            catch { }
        }

        // Offers the terminal in PvP fabricators when their data is built.
        [GamePatch("PvP hacking terminal", "FabricatorData", ".ctor", PatchKind.Postfix)]
        private static void FabricatorDataPostfix(FabricatorData __instance)
        {
            // Runs for every FabricatorData constructed; outside PvP, or before registration,
            // shops are left untouched.
            if (!Registered || !FleetSession.IsPvP || __instance == null || __instance.CraftingData == null) return;
            try
            {
                FleetPlan plan = FleetSession.Current;
                // Clamped into 1..60 alloys: a HackCost of 0 becomes 1, and 100 becomes 60.
                SetCost(plan != null ? Mathf.Clamp(plan.HackCost, 1, 60) : DefaultCost);

                CraftData data = __instance.CraftingData;
                // The game's own TryAddItem is tried first; if the item still isn't in Craftables,
                // the reflection fallback adds it.
                if (!data.Craftables.ContainsKey(Guid)) data.TryAddItem(Guid);
                PurchasableItem item;
                if (!data.Craftables.TryGetValue(Guid, out item)) item = AddDirectly(data);
                if (item == null) return;
                // Unlocked in this shop only, without the shared session unlock.
                item.SharedSessionUnlocked = false;
                item.IsUnlocked = true;
                // InfoOnce keys on "hack shop", so only the first shop is logged.
                Log.InfoOnce("hack shop", "PvP fabricators offer the Airlock Hacking Terminal for " +
                    item.CraftingRules.Creation.Amount + " alloys.");
            }
            catch (Exception ex) { Log.Failure("Adding the hacking terminal to a fabricator", ex); }
        }

        // Fallback for when TryAddItem doesn't add the item to the shop.
        private static readonly MethodInfo AddPrintableMethod =
            GameMember.Method(typeof(CraftData), "AddCraftableAsPrintable");
        /// <summary>
        /// Both are looked up once when the type is initialized; if either is null, AddDirectly
        /// returns null and the shop is left as it is.
        /// </summary>
        private static readonly MethodInfo SetupCategoriesMethod =
            GameMember.Method(typeof(CraftData), "SetupCategories");

        private static PurchasableItem AddDirectly(CraftData shop)
        {
            if (AddPrintableMethod == null || SetupCategoriesMethod == null) return null;
            CraftableItemDef def = CraftingDataContainer.Instance.GetAssetDefById(Guid, false);
            if (def == null) return null;
            object[] args = { def, -1, false };
            PurchasableItem item = AddPrintableMethod.Invoke(shop, args) as PurchasableItem;
            // Categories are rebuilt and OnShopUpdated is raised after the add, so listeners see
            // the new item.
            SetupCategoriesMethod.Invoke(shop, null);
            if (shop.OnShopUpdated != null) shop.OnShopUpdated.Invoke();
            return item;
        }

        // Keeps the terminal out of every socket that isn't part of a shelf.
        [GamePatch("PvP hacking terminal", "CG.Ship.Hull.CarryablesSocket", "DoesAccept", PatchKind.Postfix)]
        private static void DoesAcceptPostfix(CG.Ship.Hull.CarryablesSocket __instance,
            CarryableObject carryable, ref bool __result)
        {
            try
            {
                // Only ever turns an accept into a reject; sockets inside a CarryablesShelf keep
                // the game's answer.
                if (__result && Is(carryable) && __instance.GetComponentInParent<CG.Ship.Hull.CarryablesShelf>() == null)
                    __result = false;
            }
            catch (Exception ex) { Log.Failure("Keeping the hacking terminal out of sockets", ex); }
        }

        // The terminal can't be copied.
        [GamePatch("PvP hacking terminal", "CG.Ship.Object.InteractiveCarryableItemCopier", "GetGuidOfCopyableCarryable",
            PatchKind.Postfix)]
        private static void CopyPostfix(CarryableObject targetCarryable, ref GUIDUnion __result)
        {
            // Returns the empty guid for the terminal, whatever the copier found.
            try { if (Is(targetCarryable)) __result = GUIDUnion.Empty(); }
            catch (Exception ex) { Log.Failure("Keeping the hacking terminal from being copied", ex); }
        }

        /// <summary>
        /// Removes the spent terminal. Only its owner does this, releasing it first if it is carried.
        /// </summary>
        public static void Consume(CarryableObject charge)
        {
            // Only the photon owner acts; other clients and objects without a view do nothing.
            if (charge == null || charge.photonView == null || !charge.photonView.IsMine) return;
            try
            {
                // When carried, Kill waits until the release completes, so the item isn't removed
                // while still held.
                if (charge.Carrier != null)
                    charge.Carrier.TryReleaseCarryable().Then(delegate { charge.Kill(); });
                else
                    charge.Kill();
            }
            catch (Exception ex) { Log.Failure("Removing the spent hacking terminal", ex); }
        }

        /// <summary>
        /// Destroys the terminal: the owner through the object factory, everyone else locally.
        /// </summary>
        public static void Destroy(CarryableObject charge)
        {
            if (charge == null || charge.photonView == null) return;
            // The owner goes through the object factory; other clients only destroy their local
            // copy.
            if (charge.photonView.IsMine)
                ObjectFactory.DestroyCloneStarObject(charge);
            else
                charge.Destroy();
        }

        // Builds a display model from the template's meshes, turned so that its thinnest side
        // faces forward and placed in front of the root.
        public static GameObject BuildModel()
        {
            GameObject root = new GameObject("VCF_HackTerminalModel");
            // With no template an empty root is still returned, so callers always get an object.
            if (_template == null) return root;
            GameObject pivot = new GameObject("Pivot");
            pivot.transform.SetParent(root.transform, false);

            // Copy each renderer's mesh and materials, placed relative to the template.
            Transform ours = _template.transform;
            List<GameObject> parts = new List<GameObject>();
            // The true flag includes renderers under inactive objects, and the template itself is
            // inactive.
            foreach (Renderer r in _template.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                // Skinned and plain meshes are both copied onto a MeshRenderer; other renderer
                // types have no mesh here and are skipped.
                if (sk != null) mesh = sk.sharedMesh;
                else if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    mesh = f != null ? f.sharedMesh : null;
                }
                if (mesh == null) continue;
                GameObject part = new GameObject(r.name);
                part.layer = r.gameObject.layer;
                part.transform.SetParent(pivot.transform, false);
                parts.Add(part);
                // Position and rotation are taken relative to the template root, so where the
                // template sits in the world drops out.
                part.transform.localPosition = ours.InverseTransformPoint(r.transform.position);
                part.transform.localRotation = Quaternion.Inverse(ours.rotation) * r.transform.rotation;
                // The part takes the renderer's world scale as its local scale.
                part.transform.localScale = r.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials;
                mr.renderingLayerMask = r.renderingLayerMask;
            }
            // Bounds of all eight corners of every part's mesh, in the pivot's space.
            Bounds bounds = new Bounds();
            bool first = true;
            foreach (GameObject part in parts)
                foreach (Vector3 corner in Corners(part.GetComponent<MeshFilter>().sharedMesh.bounds))
                {
                    // Each corner goes through the part's local scale, rotation and position, into
                    // pivot space, before the pivot is turned.
                    Vector3 p = part.transform.localPosition +
                        part.transform.localRotation * Vector3.Scale(corner, part.transform.localScale);
                    // The first point seeds the bounds, so the default zero-size Bounds at the
                    // origin isn't enclosed.
                    if (first){ bounds = new Bounds(p, Vector3.zero); first = false; }
                    else bounds.Encapsulate(p);
                }
            // Turn the thinnest dimension to forward and move the model half of it ahead of the root.
            if (!first)
            {
                Vector3 dims = bounds.size;
                // On ties x wins, then y. Example: size (0.3, 0.1, 0.2) picks up.
                Vector3 thin = dims.x <= dims.y && dims.x <= dims.z ? Vector3.right
                    : dims.y <= dims.z ? Vector3.up : Vector3.forward;
                // A dot product with a unit axis picks that dimension's size: 0.1 in the example.
                float diagonal = Vector3.Dot(dims, thin);
                Quaternion lay = Quaternion.FromToRotation(thin, Vector3.forward);
                pivot.transform.localRotation = lay;
                // Rotates the center and negates it to center the model on the root, then shifts
                // it forward by half the thin size (0.05 in the example), so its back face lies on
                // the root.
                pivot.transform.localPosition = -(lay * bounds.center) + Vector3.forward * (diagonal * 0.5f);
            }
            return root;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i pick minus or plus on x, y and z: i = 5 (binary 101) gives the
            // corner (+x, −y, +z).
            for (int i = 0; i < 8; i++)
                yield return b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        }
    }

    /// <summary>
    /// A small crew-member icon: a head over arched shoulders with a white outline,
    /// filled dark while alive and red when dead.
    /// </summary>
    internal sealed class HeadIcon : UnityEngine.UIElements.VisualElement
    {
        /// <summary>
        /// Fixed size in UI units; flexShrink 0 keeps flex layouts from squeezing it.
        /// </summary>
        public const float Width = 13f;
        public const float Height = 15f;
        private static readonly Color Alive = new Color32(20, 19, 16, 255);

        private bool _dead;

        public HeadIcon()
        {
            // Ignore lets pointer events pass through to elements underneath.
            pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            style.width = Width;
            style.height = Height;
            style.flexShrink = 0f;
            generateVisualContent += Draw;
        }

        public bool Dead
        {
            get { return _dead; }
            // Repaints only when the value actually changes.
            set { if (_dead == value) return; _dead = value; MarkDirtyRepaint(); }
        }

        private void Draw(UnityEngine.UIElements.MeshGenerationContext context)
        {
            UnityEngine.UIElements.Painter2D p = context.painter2D;
            float w = contentRect.width, h = contentRect.height;
            // Skips drawing until layout has given the element a size.
            if (w <= 0f || h <= 0f) return;
            p.fillColor = _dead ? HudShipRow.LostRed : Alive;
            p.strokeColor = Color.white;
            p.lineWidth = 1.2f;
            p.lineJoin = UnityEngine.UIElements.LineJoin.Round;
            // Shoulders.
            p.BeginPath();
            // The 0.6 inset is half the 1.2 line width, which keeps the stroke inside the rect.
            p.MoveTo(new Vector2(0.6f, h - 0.6f));
            // Control points at half height arch the shoulders; ClosePath adds a straight bottom
            // edge.
            p.BezierCurveTo(new Vector2(0.6f, h * 0.5f), new Vector2(w - 0.6f, h * 0.5f), new Vector2(w - 0.6f, h - 0.6f));
            p.ClosePath();
            p.Fill();
            p.Stroke();
            // Head.
            p.BeginPath();
            // With the 13×15 default size the head is centered at (6.5, 4.5) with radius about
            // 3.51.
            p.Arc(new Vector2(w * 0.5f, h * 0.3f), w * 0.27f, UnityEngine.UIElements.Angle.Degrees(0f), UnityEngine.UIElements.Angle.Degrees(360f));
            p.ClosePath();
            p.Fill();
            p.Stroke();
        }
    }
}
