// Stand-in for the game's attacks, damage types, effects and ray helper: damage reaches live bodies of other teams; no effects are drawn.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType { Generic = 0, Stun1s = 1 << 5, IgniteOnHit = 1 << 7 }
    public enum DamageTypeExtended { Generic = 0 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 10 };

        public int intVal;
        public LayerMask mask => 1 << intVal;
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        /// <summary>Every live body of another team whose core is within the radius takes the damage (twice on a crit).</summary>
        public void Fire()
        {
            foreach (TeamComponent member in Live.Bodies())
            {
                CharacterBody body = member.body;
                if (member.teamIndex == teamIndex || (body.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf)) continue;
                if ((body.corePosition - position).sqrMagnitude > radius * radius) continue;
                // Falloff and force are ignored, so every body in the radius takes full damage;
                // the game scales the damage by falloffModel.
                Live.Hit(body, baseDamage, crit, attacker, inflictor, body.corePosition, damageType, procCoefficient);
            }
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public string muzzleName;
        public float minSpread, maxSpread, damage, force, maxDistance, radius, procCoefficient;
        public uint bulletCount;
        public bool smartCollision, isCrit;
        public LayerMask stopperMask, hitMask;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;

        /// <summary>The nearest body of another team whose hurtbox the ray passes within the radius of takes the damage.</summary>
        public void Fire()
        {
            TeamComponent ownTeam = owner ? owner.GetComponent<TeamComponent>() : null;
            // Spread, bulletCount and stopperMask are ignored, so this is one straight ray that
            // walls do not stop; the game fires bulletCount spread bullets.
            var ray = new Ray(origin, aimVector);
            CharacterBody best = null;
            float bestDistance = float.MaxValue;
            foreach (TeamComponent member in Live.Bodies())
            {
                if (ownTeam && member.teamIndex == ownTeam.teamIndex) continue;
                foreach (CapsuleCollider capsule in Live.Capsules(member.gameObject))
                {
                    float d = capsule.Intersect(ray, maxDistance, radius);
                    if (d >= 0f && d < bestDistance)
                    {
                        bestDistance = d;
                        best = member.body;
                    }
                }
            }
            if (best) Live.Hit(best, damage, isCrit, owner, weapon, ray.GetPoint(bestDistance), damageType, procCoefficient);
        }
    }

    /// <summary>The stand-in's lookups of live bodies and their hurtboxes.</summary>
    static class Live
    {
        internal static System.Collections.Generic.List<TeamComponent> Bodies()
        {
            var list = new System.Collections.Generic.List<TeamComponent>();
            foreach (Component c in Engine.Live())
                if (c is TeamComponent t && t.body && t.body.healthComponent && t.body.healthComponent.alive) list.Add(t);
            return list;
        }

        internal static System.Collections.Generic.List<CapsuleCollider> Capsules(GameObject root)
        {
            var list = new System.Collections.Generic.List<CapsuleCollider>();
            foreach (Component c in Engine.Live())
                if (c is CapsuleCollider capsule && c.GetComponent<HurtBox>() is HurtBox box && box && box.healthComponent && box.healthComponent.gameObject == root)
                    list.Add(capsule);
            return list;
        }

        internal static void Hit(CharacterBody body, float damage, bool crit, GameObject attacker, GameObject inflictor, Vector3 at, DamageTypeCombo type, float proc)
        {
            body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = crit ? damage * 2f : damage,
                crit = crit,
                attacker = attacker,
                inflictor = inflictor,
                position = at,
                damageType = type,
                procCoefficient = proc
            });
        }
    }

    public static class EffectManager
    {
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
        }

        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
        }
    }

    public static class Util
    {
        /// <summary>The engine's ray test, skipping the caster's own colliders.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Physics.Raycast(ray, out hitInfo, maxDistance, layerMask, bodyObject);
        }

        public static bool CheckRoll(float percentChance)
        {
            return percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;
        }
    }
}
