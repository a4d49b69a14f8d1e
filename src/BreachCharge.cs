/*
 * Adds a new carryable item to the game at runtime and wires it into PvP fabricators.
 * EnsureRegistered runs once, after the game is ready. It clones the asset found under PlateGuid,
 * then registers the clone under Guid with the runtime asset register, the item containers, the
 * crafting rules, the purchase category and the unlock data. Only when that has set Registered do
 * the patches act. The fabricator patch adds the item at the session plan's cost, and the socket
 * and copier patches change results only for this item. Consume and Destroy remove a charge
 * according to Photon ownership, and BuildModel builds a render-only, reoriented copy of the
 * cloned meshes from the stored template.
 */
namespace VoidCrewFleet
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using CG;
    using CG.Client.UserData;
    using CG.Game.Player;
    using CG.Network;
    using CG.Objects;
    using CG.Ship.Hull;
    using CG.Ship.Object;
    using CG.Ship.Repair;
    using CG.Space;
    using Client.Player.Interactions;
    using Photon.Pun;
    using ResourceAssets;
    using UI;
    using UI.LoadoutTerminal;
    using UnityEngine;

    /// <summary>
    /// The PvP airlock breaching charge. Its model and behaviour are the game's own Hull Repair Plate,
    /// cloned, so it handles and attaches like the plate. Hull-breach sockets refuse it, and item
    /// copiers don't copy it.
    /// </summary>
    internal static class BreachCharge
    {
        /// <summary>
        /// The charge's identity everywhere: asset and crafting lookups, the runtime register and
        /// the shop's Craftables all use it, and Is compares a carryable's assetGuid against it.
        /// </summary>
        public static readonly GUIDUnion Guid = new GUIDUnion("f1ee7c0de5f1ee7c0de5f1ee7c0de5b1");

        /// <summary>
        /// The asset whose model and behaviour are cloned; its context also supplies the charge's
        /// icon.
        /// </summary>
        private static readonly GUIDUnion PlateGuid = new GUIDUnion("072d0f489605db34ab5f970f055ce9ee");
        /// <summary>
        /// Looked up by name through reflection and used only by AddDirectly, which gives up if
        /// either lookup came back null.
        /// </summary>
        private static readonly MethodInfo AddPrintableMethod = GameMember.Method(typeof(CraftData), "AddCraftableAsPrintable");
        private static readonly MethodInfo SetupCategoriesMethod = GameMember.Method(typeof(CraftData), "SetupCategories");

        private const string Header = "AIRLOCK BREACHING CHARGE";
        private const string Body = "PvP: carry it to the outer door of an enemy airlock and hold Fire to attach it, then hold Fire on it to arm it. The blast forces "
            + "both airlock doors open and vents the enemy ship's air. Their crew can pull it off before it blows.";

        /// <summary>
        /// Set either when the object container already holds Guid or at the end of a full
        /// registration; the fabricator patch does nothing while it is false.
        /// </summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// The inactive clone kept across scene loads; BuildModel reads its renderers. It stays
        /// null if registration finds Guid already present or fails early.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Makes registration single-shot: once set, neither a failure nor an unready patcher is
        /// ever retried.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Starts at -1, which no clamped cost (1 to 60) can equal, so the first SetCost call
        /// always writes rules.
        /// </summary>
        private static int _cost = -1;

        public const string Feature = "PvP breaching charge";
        public const int DefaultCost = 10;

        public static bool Is(CarryableObject carryable)
        {
            // False for null, so callers can pass a possibly empty payload.
            return carryable != null && carryable.assetGuid == Guid;
        }

        public static CarryableObject LocalHeld
        {
            get
            {
                LocalPlayer player = LocalPlayer.Instance;
                // Null unless the local player exists and has a carrier; then whatever it carries
                // is checked with Is.
                CarryableObject held = player != null && player.Carrier != null ? player.Payload : null;
                return Is(held) ? held : null;
            }
        }

        private static CloneStarObjectContainer Objects
        {
            get { return ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance; }
        }

        public static void EnsureRegistered()
        {
            // Returning before _attempted is set lets a call made before the game is ready be
            // tried again later.
            if (_attempted || !FleetRuntime.GameReady)
            {
                return;
            }

            _attempted = true;
            if (!Patcher.IsReady(Feature))
            {
                return;
            }

            try
            {
                // Already known to the container: mark registered without cloning, which leaves
                // _template null.
                if (Objects.HasItem(Guid))
                {
                    Registered = true;
                    return;
                }

                CarryableDef plateDef = ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                    .GetAssetDefById(PlateGuid);
                CarryableObject plateAsset = plateDef != null ? plateDef.Asset : null;
                if (plateAsset == null)
                {
                    Log.Warn("Breaching charge: the game's Hull Repair Plate wasn't found, so there is no breaching charge.");
                    return;
                }

                // The source is deactivated so the clone is created inactive. Its components then
                // stay dormant on the template.
                GameObject source = plateAsset.gameObject;
                bool wasActive = source.activeSelf;
                if (wasActive)
                {
                    source.SetActive(false);
                }

                try
                {
                    _template = UnityEngine.Object.Instantiate(source);
                }
                finally
                {
                    // The finally restores the source even if Instantiate throws, so the game's
                    // own asset is not left switched off.
                    if (wasActive)
                    {
                        source.SetActive(true);
                    }
                }

                UnityEngine.Object.DontDestroyOnLoad(_template);
                _template.name = "VCF_BreachCharge";
                // Stamps the clone with the charge's guid instead of the source's.
                _template.GetComponent<CarryableObject>().ContainerGuid = Guid;

                // Checked first so that an asset already registered under Guid is not registered a
                // second time.
                if (!RuntimeAssetsRegister.Instance.HasAsset(Guid))
                {
                    RuntimeAssetsRegister.Instance.RegisterAsset(Guid, _template, SessionModificationEffect.NoEffect);
                }

                IResourceAssetContextInfo plateContext = Objects.GetContext(PlateGuid);
                // Passes the header and body text as the item's description and reuses the
                // source's icon, or none if the source has no context.
                RuntimeAssets.RuntimeAssetConverter.RegisterCarryableToContainers(Guid, Header, Body, plateContext != null ? plateContext.Icon : null);

                // Crafting rules must exist before the shop sees the item; the session's actual
                // cost is set later by the fabricator patch.
                SetCost(DefaultCost);
                ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance
                    .GetAssetDefById(Guid, true).SetPurchaseCategory(PurchasableItemSubCategory.Gadgets);

                UnlockItemDef unlockDef = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance
                    .GetAssetDefById(Guid, true);
                // The unlock is marked persistent and the item given Epic rarity.
                unlockDef.UnlockOptions = new UnlockOptions { UnlockCriteria = UnlockCriteriaType.Persistant };
                unlockDef.rarity = RarityType.Epic;

                // Keep the charge's context from being unloaded as unused.
                if (Objects.GetContext(Guid) is ContextInfo context)
                {
                    // Only applies when the context is a ContextInfo, the type that has hideFlags
                    // to set.
                    context.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                }

                Registered = true;
                Log.Info("The Airlock Breaching Charge is ready (PvP fabricators offer it).");
                Describe();
            }
            catch (Exception error)
            {
                // Registered stays false here, and since _attempted is already true, the item is
                // absent for the rest of the run.
                Log.Failure("Adding the breaching charge item", error);
            }
        }

        /// <summary>
        /// Sets the charge's fabricator cost in alloys, by giving it fresh crafting rules.
        /// </summary>
        private static void SetCost(int cost)
        {
            // Skips rebuilding identical rules. For example, a plan cost of 12 seen by two
            // fabricators writes rules only for the first.
            if (cost == _cost)
            {
                return;
            }

            // Creation costs 'cost' RepairMaterials; recycling is disabled and would return
            // nothing.
            ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance
                .GetAssetDefById(Guid, true)
                .SetCraftingRules(new CraftingRules
                {
                    CraftingMethod = CraftMethod.Fabricator,
                    Creation = new ResourceCurrency(ResourceType.RepairMaterials, cost),
                    CanBeRecycled = false,
                    Recycle = new ResourceCurrency(ResourceType.RepairMaterials, 0),
                });
            _cost = cost;
        }

        /// <summary>Logs every component of the cloned model, with the object it sits on.</summary>
        private static void Describe()
        {
            try
            {
                // Includes inactive children, since the template itself is inactive.
                Component[] components = _template.GetComponentsInChildren<Component>(true);
                List<string> lines = new List<string>();
                foreach (Component component in components)
                {
                    if (component != null)
                    {
                        // Each entry reads "objectName:TypeName".
                        lines.Add(component.gameObject.name + ":" + component.GetType().Name);
                    }
                }

                // Exceptions are swallowed below because this is only a log line and must not undo
                // a finished registration.
                Log.Verbose("Breaching charge model: " + string.Join(", ", lines.ToArray()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the charge to a PvP fabricator at the session's cost, already unlocked.
        /// </summary>
        [GamePatch(Feature, "FabricatorData", ".ctor", PatchKind.Postfix)]
        private static void FabricatorDataPostfix(FabricatorData __instance)
        {
            // PvP only.
            if (!Registered || !FleetSession.IsPvP || __instance == null || __instance.CraftingData == null)
            {
                // Runs after every FabricatorData constructor, but leaves non-PvP sessions and
                // empty crafting data untouched.
                return;
            }

            try
            {
                FleetPlan plan = FleetSession.Current;
                // The plan's cost is clamped, so 0 becomes 1 and 80 becomes 60; with no plan the
                // default of 10 is used.
                SetCost(plan != null ? Mathf.Clamp(plan.BreachCost, 1, 60) : DefaultCost);

                CraftData shop = __instance.CraftingData;
                // The normal TryAddItem path is tried first.
                if (!shop.Craftables.ContainsKey(Guid))
                {
                    shop.TryAddItem(Guid);
                }

                PurchasableItem item;
                // If TryAddItem did not produce an entry, the reflection path is used instead.
                if (!shop.Craftables.TryGetValue(Guid, out item))
                {
                    item = AddDirectly(shop);
                }

                if (item == null)
                {
                    return;
                }

                // The item is unlocked on this shop entry directly rather than through the
                // shared-session flag.
                item.SharedSessionUnlocked = false;
                item.IsUnlocked = true;
                // Logged once per key; the amount is read back from the item's rules, so it shows
                // the cost actually applied.
                Log.InfoOnce("breach shop", "PvP fabricators offer the Airlock Breaching Charge for " + item.CraftingRules.Creation.Amount + " alloys.");
            }
            catch (Exception error)
            {
                Log.Failure("Adding the breaching charge to a fabricator", error);
            }
        }

        private static PurchasableItem AddDirectly(CraftData shop)
        {
            if (AddPrintableMethod == null || SetupCategoriesMethod == null)
            {
                return null;
            }

            // Needs the crafting definition that SetCost created; without it nothing is added.
            CraftableItemDef def = ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance.GetAssetDefById(Guid);
            if (def == null)
            {
                return null;
            }

            // These argument values are passed to AddCraftableAsPrintable unchanged.
            object[] args = { def, -1, false };
            PurchasableItem item = AddPrintableMethod.Invoke(shop, args) as PurchasableItem;
            // SetupCategories is rerun and OnShopUpdated fired so that the shop's categories and
            // listeners include the new entry.
            SetupCategoriesMethod.Invoke(shop, null);
            if (shop.OnShopUpdated != null)
            {
                shop.OnShopUpdated();
            }

            return item;
        }

        /// <summary>
        /// Hull-breach sockets would take the charge as a plate; they refuse it instead.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Hull.CarryablesSocket", "DoesAccept", PatchKind.Postfix)]
        private static void DoesAcceptPostfix(CarryablesSocket __instance, CarryableObject carryable, ref bool __result)
        {
            // Only turns an accepting result into a refusal, for a charge, at a socket that has a
            // HullBreach above it; every other socket keeps its answer.
            if (__result && Is(carryable) && __instance.GetComponentInParent<HullBreach>() != null)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Item copiers get an empty guid for the charge, so they don't copy it.
        /// </summary>
        [GamePatch(Feature, "CG.Ship.Object.InteractiveCarryableItemCopier", "GetGuidOfCopyableCarryable", PatchKind.Postfix)]
        private static void CopyPostfix(CarryableObject targetCarryable, ref GUIDUnion __result)
        {
            if (Is(targetCarryable))
            {
                // Other carryables keep the copier's own result.
                __result = GUIDUnion.Empty();
            }
        }

        /// <summary>Releases the charge from whoever carries it and removes it. Only its owner does this.</summary>
        public static void Consume(CarryableObject charge)
        {
            // A non-owner, or a charge without a photonView, does nothing.
            if (charge == null || charge.photonView == null || !charge.photonView.IsMine)
            {
                return;
            }

            if (charge.Carrier != null)
            {
                // Kill runs as a continuation once the release completes, so the charge is never
                // killed while still held.
                charge.Carrier.TryReleaseCarryable().Then(charge.Kill);
            }
            else
            {
                charge.Kill();
            }
        }

        public static void Destroy(CarryableObject charge)
        {
            if (charge == null || charge.photonView == null)
            {
                return;
            }

            // The owner destroys the object through ObjectFactory; another client only destroys
            // its local copy.
            if (charge.photonView.IsMine)
            {
                ObjectFactory.DestroyCloneStarObject(charge);
            }
            else
            {
                charge.Destroy();
            }
        }

        /// <summary>
        /// Builds a copy of the charge's meshes, turned so that the thinnest side of their bounds
        /// lies along +Z and the model starts at the origin. Works for both
        /// <see cref="MeshRenderer"/> and <see cref="SkinnedMeshRenderer"/>.
        /// </summary>
        public static GameObject BuildModel()
        {
            // The root is returned even without a template, as an empty object.
            GameObject root = new GameObject("VCF_BreachChargeModel");
            if (_template == null)
            {
                return root;
            }

            // The leaves sit under a pivot so that one rotation and offset reorient the whole
            // model.
            GameObject pivot = new GameObject("Pivot");
            pivot.transform.SetParent(root.transform, false);

            Transform src = _template.transform;
            List<GameObject> leaves = new List<GameObject>();

            foreach (Renderer renderer in _template.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                // A skinned mesh is copied as a plain static mesh without bones, drawn from its
                // shared mesh data.
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                if (mesh == null)
                {
                    continue;
                }

                GameObject leaf = new GameObject(renderer.name);
                leaf.layer = renderer.gameObject.layer;
                leaf.transform.SetParent(pivot.transform, false);
                leaves.Add(leaf);

                // Each leaf gets the renderer's pose relative to the template root. lossyScale
                // folds in every parent's scale.
                leaf.transform.localPosition = src.InverseTransformPoint(renderer.transform.position);
                leaf.transform.localRotation = Quaternion.Inverse(src.rotation) * renderer.transform.rotation;
                leaf.transform.localScale = renderer.transform.lossyScale;

                leaf.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = leaf.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.renderingLayerMask = renderer.renderingLayerMask;
            }

            // The bounds of the copied meshes in the pivot's space.
            Bounds spineless = new Bounds();
            // Marks that no corner has been seen yet, so the default bounds at the origin are
            // never encapsulated.
            bool first = true;
            foreach (GameObject leaf in leaves)
            {
                MeshFilter filter = leaf.GetComponent<MeshFilter>();
                Mesh mesh = filter != null && filter.sharedMesh != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }

                foreach (Vector3 corner in Corners(mesh.bounds))
                {
                    // Applies the leaf's scale, rotation and position to a mesh-space corner to
                    // place it in pivot space.
                    Vector3 cornerPos = leaf.transform.localPosition + leaf.transform.localRotation
                        * Vector3.Scale(corner, leaf.transform.localScale);
                    if (first)
                    {
                        spineless = new Bounds(cornerPos, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        spineless.Encapsulate(cornerPos);
                    }
                }
            }

            // Skipped when no mesh was found, leaving the pivot unrotated.
            if (!first)
            {
                Vector3 size = spineless.size;
                // The smallest size picks the axis; ties prefer x, then y. For size (0.4, 0.05,
                // 0.3) this is up, and spine is 0.05.
                Vector3 spineAxis = size.x <= size.y && size.x <= size.z ? Vector3.right
                    : size.y <= size.z ? Vector3.up : Vector3.forward;
                float spine = Vector3.Dot(size, spineAxis);

                Quaternion flattenSpine = Quaternion.FromToRotation(spineAxis, Vector3.forward);
                pivot.transform.localRotation = flattenSpine;
                // Moves the rotated centre to the origin, then forward by half the spine, so the
                // thin side spans z from 0 to 0.05 in that example.
                pivot.transform.localPosition = -(flattenSpine * spineless.center) + Vector3.forward * (spine * 0.5f);
            }

            return root;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i choose the sign for x, y and z: i = 0 gives the min corner, i =
            // 7 the max, i = 5 gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                yield return b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            }
        }

        public static Bounds ModelBounds(GameObject model)
        {
            // If no renderer is found, the result is a zero-size box at the model's position.
            Bounds bounds = new Bounds(model.transform.position, Vector3.zero);
            bool first = true;
            // Renderer bounds are world-space boxes, and inactive children are left out.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
            {
                if (first)
                {
                    bounds = renderer.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return bounds;
        }
    }
}
