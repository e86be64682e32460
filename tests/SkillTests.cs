// Tests of jobs 7 to 10 (the four skills) pressed through the body's skill slots, and the rules they rest on.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UltronSurvivor.States;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UltronSurvivor.Tests
{
    [Collection("Host")]
    public class SkillTests
    {
        readonly Host _host;

        public SkillTests(Host host)
        {
            _host = host;
            // The random seed is fixed before every test so any random roll in the skills repeats
            // from run to run.
            UnityEngine.Random.InitState(7);
        }

        /// <summary>
        /// Spawns Ultron at the origin and a Monster-team Commando straight ahead on +Z at the
        /// given distance, then lets 0.1 s pass so both have run their first frames.
        /// </summary>
        GameObject SpawnWithEnemy(out GameObject enemy, float distance = 10f)
        {
            GameObject body = _host.SpawnUltron();
            enemy = Host.SpawnCommando(TeamIndex.Monster, new Vector3(0f, 0f, distance));
            Host.Run(0.1f);
            return body;
        }

        static void Aim(GameObject body, GameObject target)
        {
            InputBankTest input = body.GetComponent<InputBankTest>();
            // Aims along the normalised line from the body's aim origin to the target's core
            // position.
            input.aimDirection = (target.GetComponent<CharacterBody>().corePosition - input.aimOrigin).normalized;
        }

        static EntityState WeaponState(GameObject body)
        {
            // The skills run on the state machine named "Weapon"; Idle there means no skill is
            // active.
            return EntityStateMachine.FindByCustomName(body, "Weapon").state;
        }

        /// <summary>Runs frames, aiming at the target each frame, and returns each drop of its health.</summary>
        static List<float> Hits(GameObject body, GameObject target, float seconds)
        {
            var hits = new List<float>();
            HealthComponent health = target.GetComponent<HealthComponent>();
            // Any fall in the target's health during a frame counts as a hit, whatever dealt it.
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                float before = health.health;
                Aim(body, target);
                Time.RunFrame(1f / 60f);
                if (health.health < before) hits.Add(before - health.health);
            }
            return hits;
        }

        [Fact]
        public void Primary_TicksFourTimesThenBurstsWithIgnite()
        {
            GameObject body = SpawnWithEnemy(out GameObject enemy);
            Aim(body, enemy);
            // ExecuteIfReady returns true when the skill starts.
            Assert.True(body.GetComponent<SkillLocator>().primary.ExecuteIfReady());
            List<float> hits = Hits(body, enemy, 0.05f);
            Assert.True(GameObject.Find("UltronEncephaloRayVFX"));
            Assert.Equal("102831_Attack02_Loop", Host.ModelCtrl(body).Driver.CurrentClipName);
            hits.AddRange(Hits(body, enemy, 0.6f));
            // After the next 0.6 s the loop clip has given way to the end clip.
            Assert.Equal("102831_Attack02_End", Host.ModelCtrl(body).Driver.CurrentClipName);
            hits.AddRange(Hits(body, enemy, 0.45f));
            // Four ticks of 11.7 and one burst of 54.6, that is 0.9 and 4.2 times the 13 damage
            // the other skill asserts use; each drop is rounded to one decimal.
            Assert.Equal(new[] { 11.7f, 11.7f, 11.7f, 11.7f, 54.6f }, hits.ConvertAll(h => (float)System.Math.Round(h, 1)));
            Assert.Equal(DamageType.IgniteOnHit, enemy.GetComponent<HealthComponent>().lastDamage.damageType.damageType);
            Assert.IsType<Idle>(WeaponState(body));
            // Back in Idle about 1.1 s after the press, with the ray effect gone.
            Assert.False(GameObject.Find("UltronEncephaloRayVFX"));
        }

        [Fact]
        public void Secondary_StunsEnemiesNearbyAndGuardsAlliesWithBarrier()
        {
            GameObject body = SpawnWithEnemy(out GameObject enemy);
            GameObject ally = Host.SpawnCommando(TeamIndex.Player, new Vector3(20f, 0f, 0f));
            Host.Run(0.1f);
            Assert.True(body.GetComponent<SkillLocator>().secondary.ExecuteIfReady());
            Host.Run(0.05f);
            Assert.True(GameObject.Find("UltronFirewallPulseRing"));
            DamageInfo hit = enemy.GetComponent<HealthComponent>().lastDamage;
            // The pulse hits for 3.8 × 13 = 49.4 and stuns for one second.
            Assert.Equal(13f * 3.8f, hit.damage, 3);
            Assert.Equal(DamageType.Stun1s, hit.damageType.damageType);
            // The barrier is a quarter of each one's maximum health: 40 for Ultron's 160, 150 for
            // the ally Commando's 600.
            Assert.Equal(160f * 0.25f, body.GetComponent<HealthComponent>().barrier, 3);
            Assert.Equal(600f * 0.25f, ally.GetComponent<HealthComponent>().barrier, 3);
            // Armor rises from 20 to 80; the ring is gone one second later and the armor back to
            // 20 after three more.
            Assert.Equal(20f + 60f, body.GetComponent<CharacterBody>().armor);
            Assert.True(ally.GetComponent<CharacterBody>().HasBuff(UltronSkills.GuardBuff));
            Host.Run(1f);
            Assert.False(GameObject.Find("UltronFirewallPulseRing"));
            Host.Run(3f);
            Assert.Equal(20f, body.GetComponent<CharacterBody>().armor);
        }

        [Fact]
        public void Firewall_HitsWithin15AndShieldsWithin21()
        {
            // Enemies at 14 and 18, allies at 20.5 and 22: only the first of each pair is inside
            // the 15 hit radius or the 21 shield radius.
            GameObject body = SpawnWithEnemy(out GameObject far, 18f);
            GameObject near = Host.SpawnCommando(TeamIndex.Monster, new Vector3(-14f, 0f, 0f));
            GameObject ally = Host.SpawnCommando(TeamIndex.Player, new Vector3(0f, 0f, -20.5f));
            GameObject farAlly = Host.SpawnCommando(TeamIndex.Player, new Vector3(22f, 0f, 0f));
            Host.Run(0.1f);
            body.GetComponent<SkillLocator>().secondary.ExecuteIfReady();
            Host.Run(0.05f);
            Assert.NotNull(near.GetComponent<HealthComponent>().lastDamage);
            Assert.Null(far.GetComponent<HealthComponent>().lastDamage);
            Assert.True(ally.GetComponent<HealthComponent>().barrier > 0f);
            Assert.Equal(0f, farAlly.GetComponent<HealthComponent>().barrier);
        }

        [Fact]
        public void Utility_DashesAlongTheMoveInputThenFliesWithTheBuff()
        {
            GameObject body = _host.SpawnUltron();
            CharacterBody stats = body.GetComponent<CharacterBody>();
            CharacterMotor motor = body.GetComponent<CharacterMotor>();
            InputBankTest input = body.GetComponent<InputBankTest>();
            input.moveVector = new Vector3(1f, 0f, 0f);
            Host.Run(0.1f);
            Assert.True(body.GetComponent<SkillLocator>().utility.ExecuteIfReady());
            Time.RunFrame(0.02f);
            // The dash follows the move input with 0.28 of lift, normalised, at 2.8 times the 7.4
            // move speed, about 20.72.
            Vector3 dash = new Vector3(1f, 0.28f, 0f).normalized * (7.4f * 2.8f);
            Assert.True((motor.velocity - dash).magnitude < 1e-3f);
            // The flight buff raises move speed to 7.4 × 1.45 = 10.73 and armor by 60.
            Assert.Equal(7.4f * 1.45f, stats.moveSpeed, 3);
            Assert.Equal(20f + 60f, stats.armor);
            Host.Run(0.4f);
            // By 0.42 s after the press the dash is over and the body is back in its main state.
            Assert.IsType<GenericCharacterMain>(EntityStateMachine.FindByCustomName(body, "Body").state);
            input.moveVector = Vector3.zero;
            input.jump.down = true;
            Host.Run(1f);
            // Holding jump while flying climbs faster than 5 per second and plays the flying loop.
            Assert.True(motor.velocity.y > 5f);
            Assert.Equal("102861_Flying_F_Loop", Host.ModelCtrl(body).Driver.CurrentClipName);
            Host.Run(3.2f);
            // About 4.62 s after the press the buff is gone, move speed is back to 7.4 and the
            // flying loop has stopped.
            Assert.False(stats.HasBuff(UltronSkills.FlightBuff));
            Assert.Equal(7.4f, stats.moveSpeed, 3);
            Assert.NotEqual("102861_Flying_F_Loop", Host.ModelCtrl(body).Driver.CurrentClipName);
        }

        [Fact]
        public void Special_FiresTenIgnitingSalvosFromTwoDronesAndShieldsTheCaster()
        {
            GameObject body = SpawnWithEnemy(out GameObject enemy);
            HealthComponent health = body.GetComponent<HealthComponent>();
            Aim(body, enemy);
            Assert.True(body.GetComponent<SkillLocator>().special.ExecuteIfReady());
            Time.RunFrame(0.02f);
            // After one 0.02 s frame the cast has given 35% of 160 = 56 barrier and the first
            // salvo 4% = 6.4 more.
            Assert.Equal(160f * 0.35f + 160f * 0.04f, health.barrier, 3);
            Assert.True(GameObject.Find("UltronLegionFlanker_0") && GameObject.Find("UltronLegionFlanker_1"));
            // The secondary can't start while the special runs.
            Assert.False(body.GetComponent<SkillLocator>().secondary.ExecuteIfReady());
            List<float> hits = Hits(body, enemy, 3.3f);
            // Ten salvos land, the first during the opening frame, so Hits sees nine of 31.2 each
            // while the enemy loses all ten, 600 - 312 = 288, and the barrier ends at 56 + 64 =
            // 120.
            Assert.Equal(9, hits.Count);
            Assert.All(hits, h => Assert.Equal(13f * 2.4f, h, 3));
            Assert.Equal(600f - 10 * 13f * 2.4f, enemy.GetComponent<HealthComponent>().health, 2);
            Assert.Equal(DamageType.IgniteOnHit, enemy.GetComponent<HealthComponent>().lastDamage.damageType.damageType);
            Assert.Equal(160f * 0.35f + 10 * 160f * 0.04f, health.barrier, 3);
            Assert.IsType<Idle>(WeaponState(body));
            Assert.False(GameObject.Find("UltronLegionFlanker_0") || GameObject.Find("UltronLegionFlanker_1"));
        }

        [Fact]
        public void Interrupts_PrimaryYieldsToASkillPress_RageToNothing()
        {
            GameObject body = SpawnWithEnemy(out GameObject enemy);
            SkillLocator skills = body.GetComponent<SkillLocator>();
            skills.primary.ExecuteIfReady();
            Host.Run(0.05f);
            // While the primary runs, pressing it again is refused, but the secondary takes over
            // the Weapon machine.
            Assert.False(skills.primary.ExecuteIfReady());
            Assert.True(skills.secondary.ExecuteIfReady());
            Host.Run(0.05f);
            Assert.IsType<CastImperativeFirewall>(WeaponState(body));
            Host.Run(1f);
            skills.special.ExecuteIfReady();
            Host.Run(0.05f);
            // While the special runs, neither the primary nor the special can start, and the
            // special's state keeps the machine.
            Assert.False(skills.primary.ExecuteIfReady());
            Assert.False(skills.special.ExecuteIfReady());
            Assert.IsType<RageOfUltronState>(WeaponState(body));
        }

        [Fact]
        public void ClientCase_DealsDamageButGrantsNoBarrierOrHeal()
        {
            GameObject body = SpawnWithEnemy(out GameObject enemy);
            HealthComponent health = body.GetComponent<HealthComponent>();
            health.TakeDamage(new DamageInfo { damage = 20f });
            // With the server flag off the skills run as on a client; finally turns it back on so
            // later tests run as the server again.
            NetworkServer.active = false;
            try
            {
                body.GetComponent<SkillLocator>().secondary.ExecuteIfReady();
                Host.Run(1f);
                body.GetComponent<SkillLocator>().special.ExecuteIfReady();
                Host.Run(0.5f);
            }
            finally
            {
                NetworkServer.active = true;
            }
            // The enemy still takes damage, but Ultron keeps 140 of 160 health, with no barrier,
            // heal or Guard buff.
            Assert.True(enemy.GetComponent<HealthComponent>().health < 600f);
            Assert.Equal(0f, health.barrier);
            Assert.Equal(140f, health.health);
            Assert.False(body.GetComponent<CharacterBody>().HasBuff(UltronSkills.GuardBuff));
        }

        [Fact]
        public void Flight_AShorterActivationNeverCutsALongerOne_AndTheBuffSetsStats()
        {
            GameObject body = _host.SpawnUltron();
            UltronController controller = body.GetComponent<UltronController>();
            CharacterBody stats = body.GetComponent<CharacterBody>();
            controller.ActivateFlight(4.5f);
            // A 1 s activation after a 4.5 s one leaves the timer at 4.5.
            controller.ActivateFlight(1f);
            Assert.Equal(4.5f, controller.FlightTimer);
            Assert.Equal(7.4f * 1.45f, stats.moveSpeed, 3);
            stats.AddTimedBuff(UltronSkills.GuardBuff, 4f);
            // Flight alone gives 80 armor, as in the utility test, so the Guard buff adds another
            // 60: 20 + 60 + 60 = 140.
            Assert.Equal(20f + 120f, stats.armor);
            Host.Run(2f);
            // Two seconds on, the timer still has about 2.5 s left and both buffs hold.
            Assert.True(controller.FlightTimer > 2f);
            Assert.True(stats.HasBuff(UltronSkills.FlightBuff));
            Assert.Equal(20f + 120f, stats.armor);
        }
    }
}
