// Stand-in for the game's model parts (character model and item displays, child locator, skins, hurtboxes): only what the mod calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Holds the model-side data a mod sets up: renderer infos, a locator that maps names to
    /// transforms, skins and hurtboxes. Item displays are bare objects placed by the rule set, and
    /// the equipment and key-item setters only record an index.
    /// </summary>
    public enum EquipmentIndex { None = -1 }
    public enum KeyItemIndex { None = -1 }

    public class TemporaryOverlayInstance
    {
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct Rule
        {
            public string item, childName;
            public Vector3 localPos;
        }

        public Rule[] rules = new Rule[0];
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }

        readonly List<GameObject> _itemDisplays = new List<GameObject>();

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos, forceUpdate;
        public int invisibilityCount;
        public List<TemporaryOverlayInstance> temporaryOverlays;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];

        public EquipmentIndex currentEquipmentDisplayIndex { get; private set; } = EquipmentIndex.None;
        public KeyItemIndex currentKeyItemDisplayIndex { get; private set; } = KeyItemIndex.None;
        public IReadOnlyList<GameObject> itemDisplays => _itemDisplays;

        public void DisableAllItemDisplays()
        {
            foreach (GameObject display in _itemDisplays) Destroy(display);
            _itemDisplays.Clear();
        }

        /// <summary>
        /// Only records the index; no display object is created, unlike the game's model, which
        /// spawns the equipment's display.
        /// </summary>
        public void SetEquipmentDisplay(EquipmentIndex index)
        {
            currentEquipmentDisplayIndex = index;
        }

        public void SetKeyItemDisplay(KeyItemIndex index)
        {
            currentKeyItemDisplayIndex = index;
        }

        /// <summary>One display for each held item that the rule set names, under the locator's child of the rule's name.</summary>
        public void UpdateItemDisplay(Inventory inventory)
        {
            ChildLocator locator = GetComponent<ChildLocator>();
            if (!itemDisplayRuleSet || !locator) return;
            foreach (ItemDisplayRuleSet.Rule rule in itemDisplayRuleSet.rules)
            {
                Transform parent = locator.FindChild(rule.childName);
                if (inventory.GetItemCount(rule.item) <= 0 || !parent) continue;
                var display = new GameObject("Display_" + rule.item);
                display.transform.SetParent(parent, false);
                display.transform.localPosition = rule.localPos;
                _itemDisplays.Add(display);
            }
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
    }

    public static class SkinDefParams
    {
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public int currentSkinIndex { get; private set; } = -1;
        public event Action<int> onSkinApplied;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            onSkinApplied?.Invoke(skinIndex);
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public HurtBox[] hurtBoxes;
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup;
    }
}
