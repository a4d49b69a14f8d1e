/*
 * Creates and manages a new carryable item for PvP airlock hacks. EnsureRegistered copies the
 * game's Data Shard into an inactive, scene-persistent template and registers it under its own
 * guid as a printable carryable with a cost and an unlock. FabricatorDataPostfix puts it in each
 * fabricator of a PvP room at the host's price; the socket and copier postfixes keep it off
 * non-shelf sockets and out of the copier. Consume and Destroy remove it according to network
 * ownership, and BuildModel builds a collider-free visual copy, so it needs the template
 * EnsureRegistered made.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CG.Game.Player;
using CG.Objects;
using CG.Ship.Hull;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;

namespace VoidCrewFleet
{
    // The PvP hack: a fabricator item that a player plugs into the control panel outside an
    // enemy airlock.
    internal static class HackTerminal
    {
        public const string Feature = "PvP hacking terminal";

        /// <summary>
        /// Guid is the new item's identity; ModelGuid is the game item it is copied from and whose
        /// icon it borrows.
        /// </summary>
        public static readonly GUIDUnion Guid = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5b2");
        private static readonly GUIDUnion ModelGuid = new GUIDUnion("d2427729f742ec04d98aa89b0575e9e0");
        /// <summary>
        /// Price in alloys when no match plan sets one.
        /// </summary>
        public const int DefaultCost = 10;

        private const string Header = "AIRLOCK HACKING TERMINAL";
        private const string Body =
            "PvP: plug it into the control panel outside an enemy airlock (hold Fire on the panel). " +
            "After a one-minute hack, your whole team can open that ship's doors for five " +
            "minutes, except its cockpit. Their crew can pull it out while it hacks.";

        private static readonly MethodInfo AddPrintableMethod =
            GameMember.Method(typeof(CraftData), "AddCraftableAsPrintable");
        private static readonly MethodInfo SetupCategoriesMethod =
            GameMember.Method(typeof(CraftData), "SetupCategories");

        /// <summary>
        /// The inactive copy; _attempted limits EnsureRegistered to one try per run, and Registered
        /// tells the patches whether the item exists.
        /// </summary>
        private static GameObject _template;
        private static bool _attempted;
        public static bool Registered { get; private set; }

        public static bool Is(CarryableObject carryable)
        {
            return carryable != null && carryable.assetGuid == Guid;
        }

        /// <summary>
        /// The local player's payload, but only when it is a hacking terminal; null when nothing or
        /// something else is carried.
        /// </summary>
        public static CarryableObject LocalHeld
        {
            get
            {
                LocalPlayer me = LocalPlayer.Instance;
                CarryableObject held = me != null && me.Carrier != null ? me.Payload : null;
                return Is(held) ? held : null;
            }
        }

        private static CloneStarObjectContainer Objects
        {
            get { return ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance; }
        }

        // a copy of the game's Data Shard, kept across scenes, registered as a new carryable
        // that the fabricator can print.
        public static void EnsureRegistered()
        {
            // While the game isn't ready it returns without spending the single attempt, so a
            // later call can still register; once ready, the attempt is spent even if the
            // feature's patches aren't ready or registration fails.
            if (_attempted || !FleetRuntime.GameReady) return;
            _attempted = true;
            if (!Patcher.IsReady(Feature)) return;

            try
            {
                // An item already in the container under Guid counts as registered, with nothing
                // built.
                if (Objects.HasItem(Guid)) { Registered = true; return; }

                CarryableDef source = ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                    .GetAssetDefById(ModelGuid, false);
                CarryableObject template = source != null ? source.Asset : null;
                if (template == null)
                {
                    Log.Warn("Hacking terminal: the game's Data Shard wasn't found, so there is no hacking terminal.");
                    return;
                }

                GameObject src = template.gameObject;
                // The source is switched off during the copy so the clone starts inactive and its
                // components don't wake as a live item; finally restores the source even if
                // Instantiate throws. The template itself is never activated here.
                bool wasActive = src.activeSelf;
                if (wasActive) src.SetActive(false);
                try { _template = UnityEngine.Object.Instantiate(src); }
                finally { if (wasActive) src.SetActive(true); }

                UnityEngine.Object.DontDestroyOnLoad(_template);
                _template.name = "VCF_HackTerminal";
                _template.GetComponent<CarryableObject>().ContainerGuid = Guid;

                // Skipped when the runtime register already has the guid, so it is never
                // registered twice.
                if (!RuntimeAssetsRegister.Instance.HasAsset(Guid))
                    RuntimeAssetsRegister.Instance.RegisterAsset(Guid, _template,
                        default(SessionModificationEffect), null);

                ResourceAssets.IResourceAssetContextInfo ctx =
                    ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance.GetContext(ModelGuid);
                RuntimeAssets.RuntimeAssetConverter.RegisterCarryableToContainers(Guid,
                    Header,
                    Body,
                    ctx != null ? ctx.Icon : null);

                // Cost, purchase category, unlock state and rarity go on the defs found under the
                // new guid; UnlockCriteria Unlocked means no progress is needed to get it.
                SetCost(DefaultCost);
                ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                    .GetAssetDefById(Guid).SetPurchaseCategory(PurchasableItemSubCategory.CarryableObject);
                UnlockItemDef unlock = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>
                    .Instance.GetAssetDefById(Guid);
                unlock.UnlockOptions = new CG.Client.UserData.UnlockOptions
                    { UnlockCriteria = CG.Client.UserData.UnlockCriteriaType.Unlocked };
                unlock.rarity = CG.Ship.Object.RarityType.Common;

                // The same unload protection as the galaxy map's infos, added to whatever flags
                // the context already has.
                ContextInfo info = Objects.GetContext(Guid) as ContextInfo;
                if (info != null) info.hideFlags |= HideFlags.DontUnloadUnusedAsset;

                Registered = true;
                Log.Info("The Airlock Hacking Terminal is ready (PvP fabricators offer it).");
                Describe();
            }
            catch (Exception e) { Log.Failure("Adding the hacking terminal item", e); }
        }

        /// <summary>
        /// Last applied cost; -1 makes the first SetCost always apply, and an equal cost returns
        /// early so the crafting rules are rewritten only on change. Recycling is off with a zero
        /// refund.
        /// </summary>
        private static int _cost = -1;
        private static void SetCost(int cost)
        {
            if (cost == _cost) return;
            ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance
                .GetAssetDefById(Guid).SetCraftingRules(new CraftingRules
                {
                    CraftingMethod = CraftMethod.Fabrication,
                    Creation = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, cost),
                    CanBeRecycled = false,
                    Recycle = new ResourceCurrency(CG.Ship.Object.ResourceType.Alloys, 0),
                });
            _cost = cost;
        }

        /// <summary>
        /// Logs every component on the template and its inactive children as object:Type pairs; any
        /// failure is swallowed, since this only writes to the log.
        /// </summary>
        private static void Describe()
        {
            // the model's child list, for the record.
            try
            {
                UnityEngine.Component[] all = _template.GetComponentsInChildren<UnityEngine.Component>(true);
                List<string> names = new List<string>();
                foreach (UnityEngine.Component c in all)
                    if (c != null) names.Add(c.gameObject.name + ":" + c.GetType().Name);
                Log.Verbose("Hacking terminal model: " + string.Join(", ", names.ToArray()));
            }
            catch { }
        }

        // THE FABRICATOR: in a PvP room, this postfix puts the terminal in every fabricator's
        // crafting data. The host's match row sets the price.
        [GamePatch(Feature, "FabricatorData", ".ctor", PatchKind.Postfix)]
        private static void FabricatorDataPostfix(FabricatorData __instance)
        {
            // Runs after every FabricatorData constructor and returns at once unless the item is
            // registered and the session is PvP. The plan's cost is clamped to 1..60: HackCost 0
            // gives 1, 75 gives 60, and no plan gives DefaultCost 10.
            if (!Registered || !FleetSession.IsPvP || __instance == null || __instance.CraftingData == null) return;
            try
            {
                FleetPlan plan = FleetSession.Current;
                SetCost(plan != null ? Mathf.Clamp(plan.HackCost, 1, 60) : DefaultCost);
                CraftData shop = __instance.CraftingData;
                // TryAddItem comes first; if Craftables still lacks the guid, AddDirectly takes
                // the shop's own add path, and a null result there leaves the shop without the
                // item.
                if (!shop.Craftables.ContainsKey(Guid)) shop.TryAddItem(Guid);
                global::UI.LoadoutTerminal.PurchasableItem item;
                if (!shop.Craftables.TryGetValue(Guid, out item)) item = AddDirectly(shop);
                if (item == null) return;
                // Unlocked in this shop itself, not through the shared session unlock.
                item.SharedSessionUnlocked = false;
                item.IsUnlocked = true;
                Log.InfoOnce("hack shop", "PvP fabricators offer the Airlock Hacking Terminal for "
                    + item.CraftingRules.Creation.Amount + " alloys.");
            }
            catch (Exception e) { Log.Failure("Adding the hacking terminal to a fabricator", e); }
        }

        // the shop's own add path, called directly when TryAddItem added nothing.
        private static global::UI.LoadoutTerminal.PurchasableItem AddDirectly(CraftData shop)
        {
            // Returns null when either reflected method or the crafting def is missing. After
            // adding, categories are rebuilt and OnShopUpdated is raised so listeners see the new
            // entry.
            if (AddPrintableMethod == null || SetupCategoriesMethod == null) return null;
            CraftableItemDef def = ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance
                .GetAssetDefById(Guid, false);
            if (def == null) return null;
            object[] args = new object[] { def, -1, false };
            global::UI.LoadoutTerminal.PurchasableItem added = AddPrintableMethod.Invoke(shop, args) as global::UI.LoadoutTerminal.PurchasableItem;
            SetupCategoriesMethod.Invoke(shop, null);
            if (shop.OnShopUpdated != null) shop.OnShopUpdated();
            return added;
        }

        // THE SOCKETS: outside a carryables shelf, no socket accepts the hacking terminal.
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "DoesAccept", PatchKind.Postfix)]
        private static void DoesAcceptPostfix(CarryablesSocket __instance, CarryableObject carryable, ref bool __result)
        {
            // Only narrows the game's answer: refusals stay refusals, other items are untouched,
            // and the terminal is refused by any socket with no CarryablesShelf on itself or a
            // parent.
            if (!__result || !Is(carryable)) return;
            if (__instance.GetComponentInParent<CarryablesShelf>() == null) __result = false;
        }

        // the item copier makes no copies of the hacking terminal.
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableItemCopier", "GetGuidOfCopyableCarryable", PatchKind.Postfix)]
        private static void CopyPostfix(CarryableObject targetCarryable, ref GUIDUnion __result)
        {
            if (!Is(targetCarryable)) return;
            __result = GUIDUnion.Empty();
        }

        // using the terminal up: a carried one is let go of first, then killed.
        public static void Consume(CarryableObject charge)
        {
            // Only the networked owner acts. A carried terminal is released first and killed in
            // the continuation once the release completes, so it is not killed while still held.
            if (charge == null || charge.photonView == null || !charge.photonView.IsMine) return;
            if (charge.Carrier != null) charge.Carrier.TryReleaseCarryable().Then(charge.Kill);
            else charge.Kill();
        }

        // the owner destroys it through the object factory; anyone else destroys their copy.
        public static void Destroy(CarryableObject charge)
        {
            if (charge == null || charge.photonView == null) return;
            if (charge.photonView.IsMine) CG.Network.ObjectFactory.DestroyCloneStarObject(charge);
            else charge.Destroy();
        }

        // THE MODEL: mesh copies of the template's renderers, with no colliders, turned so
        // their thinnest side faces forward.
        public static GameObject BuildModel()
        {
            GameObject root = new GameObject("VCF_HackTerminalModel");
            // Without a template the empty root is returned as it is.
            if (_template == null) return root;
            GameObject pivot = new GameObject("Pivot");
            pivot.transform.SetParent(root.transform, false);

            Transform src = _template.transform;
            List<GameObject> copies = new List<GameObject>();
            // Renderers on inactive children are included. Skinned meshes become static
            // MeshRenderers using their shared mesh; other renderer kinds and renderers without a
            // mesh are skipped.
            foreach (Renderer renderer in _template.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null) mesh = skinned.sharedMesh;
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                if (mesh == null) continue;

                GameObject copy = new GameObject(renderer.name);
                copy.layer = renderer.gameObject.layer;
                copy.transform.SetParent(pivot.transform, false);
                copies.Add(copy);
                // Each copy is re-expressed in the template root's space: position and rotation
                // relative to the root, scale taken as the renderer's world scale; materials are
                // shared, not duplicated.
                copy.transform.localPosition = src.InverseTransformPoint(renderer.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(src.rotation) * renderer.transform.rotation;
                copy.transform.localScale = renderer.transform.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copyRenderer = copy.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer.sharedMaterials;
                copyRenderer.renderingLayerMask = renderer.renderingLayerMask;
            }

            // Bounds are gathered in pivot space from the eight corners of each mesh's bounds,
            // applying scale, rotation and position in the same order as the copy's transform. If
            // no mesh was copied, first stays true and the pivot is left untouched.
            Bounds bounds = default(Bounds);
            bool first = true;
            foreach (GameObject copy in copies)
                foreach (Vector3 corner in Corners(copy.GetComponent<MeshFilter>().sharedMesh.bounds))
                {
                    Vector3 p = copy.transform.localPosition + copy.transform.localRotation * Vector3.Scale(corner, copy.transform.localScale);
                    if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                    else bounds.Encapsulate(p);
                }
            if (!first)
            {
                Vector3 size = bounds.size;
                // The chosen axis is the smallest extent, ties going to x, then y. Example: size
                // (0.2, 0.5, 0.3) picks right with depth 0.2; the pivot turns x onto forward,
                // moves the bounds centre to the origin, then forward by 0.1, so the thinnest side
                // spans z 0 to 0.2 in front of the root.
                Vector3 longAxis = size.x <= size.y && size.x <= size.z ? Vector3.right
                    : size.y <= size.z ? Vector3.up : Vector3.forward;
                float depth = Vector3.Dot(size, longAxis);
                Quaternion lay = Quaternion.FromToRotation(longAxis, Vector3.forward);
                pivot.transform.localRotation = lay;
                pivot.transform.localPosition = -(lay * bounds.center) + Vector3.forward * (depth * 0.5f);
            }
            return root;
        }

        private static System.Collections.Generic.IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z. Example: i = 5 (binary 101) gives
            // center + (extents.x, -extents.y, extents.z).
            for (int i = 0; i < 8; i++)
                yield return b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }

        public static Bounds ModelBounds(GameObject model)
        {
            // A world-space union of the bounds of renderers on active objects; with none it is a
            // zero-size box at the model's position.
            Renderer[] all = model.GetComponentsInChildren<Renderer>();
            Bounds bounds = new Bounds(model.transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer r in all)
            {
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }
    }
}
