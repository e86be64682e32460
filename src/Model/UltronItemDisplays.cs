using RoR2;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace UltronSurvivor.Model
{
    /// <summary>
    /// Item displays by reusing Commando's ItemDisplayRuleSet and parenting each anchor
    /// onto a matching Ultron bone instead of Commando's named anchors.
    ///
    /// CaptureFromCommando records every ChildLocator anchor's rotation and scale relative
    /// to the Commando model root. Attach then creates one anchor per Commando name under the
    /// Ultron bone that best matches it (Gun*/MuzzleLeft -> hand_l/r, Chest -> spine_04,
    /// Head -> head, …), falling back to spine_04, scaled by the Ultron/Commando head-height ratio.
    /// </summary>
    public static class UltronItemDisplays
    {
        /// <summary>
        /// Shared with Commando rather than copied; its rules find anchors by name, which is why
        /// Attach registers anchors under Commando's anchor names.
        /// </summary>
        public static ItemDisplayRuleSet RuleSet { get; private set; }

        /// <summary>
        /// Commando head height in world units, measured at capture. Attach skips all work while
        /// this is under 0.01, i.e. before a successful capture.
        /// </summary>
        static float _commandoHeight;
        /// <summary>
        /// Keeps the scale ratio from being logged on every rig rebuild.
        /// </summary>
        static bool _loggedRatio;

        // Root-relative frames for every Commando anchor (name -> rot/scale).
        static readonly Dictionary<string, BoneFrame> _commandoFrames =
            new Dictionary<string, BoneFrame>();

        // Which Ultron bone each Commando anchor maps to.
        static readonly Dictionary<string, string> BoneMap =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "Base", "root" }, { "Root", "root" }, { "Pelvis", "pelvis" },
                { "Stomach", "spine_02" }, { "Chest", "spine_04" }, { "Neck", "neck_01" },
                { "Head", "head" },
                { "ShoulderL", "clavicle_l" }, { "ShoulderR", "clavicle_r" },
                { "UpperArmL", "upperarm_l" }, { "UpperArmR", "upperarm_r" },
                { "LowerArmL", "lowerarm_l" }, { "LowerArmR", "lowerarm_r" },
                { "HandL", "hand_l" }, { "HandR", "hand_r" },
                { "GunL", "hand_l" }, { "GunR", "hand_r" },
                { "MuzzleLeft", "hand_l" }, { "MuzzleRight", "hand_r" },
                { "ThighL", "thigh_l" }, { "ThighR", "thigh_r" },
                { "CalfL", "calf_l" }, { "CalfR", "calf_r" },
                { "FootL", "foot_l" }, { "FootR", "foot_r" },
                { "ToeL", "ball_l" }, { "ToeR", "ball_r" },
            };

        // --------------------------------------------------------------------
        // Capture root-relative frames from Commando
        // --------------------------------------------------------------------
        public static void CaptureFromCommando(GameObject commandoBody)
        {
            var modelLoc = commandoBody ? commandoBody.GetComponent<ModelLocator>() : null;
            var cmdModel = modelLoc ? modelLoc.modelTransform : null;
            var cmdCharacterModel = cmdModel ? cmdModel.GetComponent<CharacterModel>() : null;
            var cmdLocator = cmdModel ? cmdModel.GetComponent<ChildLocator>() : null;

            if (cmdCharacterModel == null || cmdLocator == null || cmdCharacterModel.itemDisplayRuleSet == null)
            {
                UltronPlugin.Log.LogWarning("Commando item display rules not found; Ultron will not show items.");
                return;
            }

            // The rule set is assigned even if no frames get recorded below; Attach also requires
            // at least one frame.
            RuleSet = cmdCharacterModel.itemDisplayRuleSet;

            // Rotations are stored relative to the model root so Attach can re-base them on
            // Ultron's root rotation.
            var invRootRot = Quaternion.Inverse(cmdModel.rotation);
            // Only the x component is read, so uniform scale is assumed; the floor keeps the
            // division below finite.
            var rootWorldScale = Mathf.Max(0.000001f, cmdModel.lossyScale.x);

            foreach (var np in cmdLocator.transformPairs)
            {
                if (!np.transform || string.IsNullOrEmpty(np.name)) continue;
                // A repeated anchor name overwrites the earlier entry.
                _commandoFrames[np.name] = new BoneFrame
                {
                    Rotation = invRootRot * np.transform.rotation,
                    Scale = np.transform.lossyScale.x / rootWorldScale,
                };
            }

            // Measure Commando's head height (root -> Head) for the scale ratio.
            var head = cmdLocator.FindChild("Head");
            // Local y times root scale gives world units, e.g. local 1.2 at root scale 1.5 gives
            // 1.8. Without a Head anchor, 1.6 is used.
            _commandoHeight = head
                ? cmdModel.InverseTransformPoint(head.position).y * rootWorldScale
                : 1.6f;

            UltronPlugin.Log.LogInfo($"Item displays: {_commandoFrames.Count} Commando anchors, " +
                                     $"Commando head height {_commandoHeight:0.00}");
        }

        // --------------------------------------------------------------------
        // Runtime: per-bone displays + child locator (consumed in rig build)
        // --------------------------------------------------------------------
        public static void Attach(Transform modelRoot, UltronRigInstance rig,
            List<ChildLocator.NameTransformPair> pairs)
        {
            // Nothing is added until CaptureFromCommando has succeeded, so the locator keeps only
            // its base anchors.
            if (RuleSet == null || rig == null || _commandoFrames.Count == 0 || _commandoHeight < 0.01f) return;

            // Reset bone 0 to identity.
            if (rig.Bones.Length > 0 && rig.Bones[0])
            {
                rig.Bones[0].localPosition = Vector3.zero;
                rig.Bones[0].localRotation = Quaternion.identity;
                rig.Bones[0].localScale = Vector3.one;
            }

            // Without a head bone there is no ratio, so no item anchors are created.
            if (!rig.BoneByName.TryGetValue("head", out var uHeadForScale)) return;

            // Scale relative to Commando's head height, trimmed by a build factor.
            const float BuildFactor = 0.75f;
            var uHeadLocalY = modelRoot.InverseTransformPoint(uHeadForScale.position).y * Mathf.Max(0.000001f, modelRoot.lossyScale.x);
            // Example: Ultron head at 3.0, Commando at 1.8, gives 3.0 / 1.8 * 0.75 = 1.25.
            var scaleRatio = uHeadLocalY / _commandoHeight * BuildFactor;
            if (!_loggedRatio)
            {
                _loggedRatio = true;
                UltronPlugin.Log.LogInfo($"Item displays: Ultron/Commando scale {scaleRatio:0.00} (build factor {BuildFactor})");
            }

            // Used for names missing from BoneMap or whose bone is absent; if spine_04 is also
            // absent, those anchors are skipped.
            rig.BoneByName.TryGetValue("spine_04", out var fallbackBone);

            foreach (var kv in _commandoFrames)
            {
                Transform bone = null;
                if (BoneMap.TryGetValue(kv.Key, out var bonename))
                    rig.BoneByName.TryGetValue(bonename, out bone);
                if (!bone) bone = fallbackBone;
                if (!bone) continue;

                var anchor = new GameObject("IDRS_" + kv.Key).transform;
                anchor.SetParent(bone, false);
                // Set after parenting, in world space, so the anchor keeps Commando's
                // root-relative orientation whatever the bone's own rotation is.
                anchor.rotation = modelRoot.rotation * kv.Value.Rotation;
                var parentScale = Mathf.Max(0.000001f, bone.lossyScale.x);
                // Dividing by the bone's world scale makes the anchor's world scale equal Commando
                // scale * ratio * root scale. Example: 1 * 1.25 * 1.5 / 0.5 = 3.75 local.
                anchor.localScale = Vector3.one * (kv.Value.Scale * scaleRatio * Mathf.Max(0.000001f, modelRoot.lossyScale.x) / parentScale);

                // Replaces same-named entries (Base, Chest, Head, MuzzleLeft, MuzzleRight) so the
                // bone-derived anchor wins.
                pairs.RemoveAll(p => p.name == kv.Key);
                pairs.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = anchor });
            }
        }

        /// <summary>
        /// Refresh displays on the current Ultron model from the body's inventory, re-applying
        /// the current equipment and key item displays, without destroying the model.
        /// </summary>
        public static void Refresh(CharacterModel model, CharacterBody body)
        {
            var inv = body ? body.inventory : null;
            if (model == null || model.itemDisplayRuleSet == null || inv == null) return;
            // Remembered before the reset so they can be restored after the item pass.
            var eq = model.currentEquipmentDisplayIndex;
            var key = model.currentKeyItemDisplayIndex;
            model.DisableAllItemDisplays();
            // Cleared to None and set back afterwards, so each display goes through a change of
            // index rather than being set to the value it already holds.
            if (eq != EquipmentIndex.None) model.SetEquipmentDisplay(EquipmentIndex.None);
            if (key != KeyItemIndex.None) model.SetKeyItemDisplay(KeyItemIndex.None);
            model.UpdateItemDisplay(inv);
            if (eq != EquipmentIndex.None) model.SetEquipmentDisplay(eq);
            if (key != KeyItemIndex.None) model.SetKeyItemDisplay(key);
        }

        struct BoneFrame
        {
            public Quaternion Rotation;
            public float Scale;
        }
    }
}
