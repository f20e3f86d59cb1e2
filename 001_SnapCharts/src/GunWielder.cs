/*
 * Fires gun mounts for an entity and turns each shot into per-bullet parameters. triggerGunFire
 * runs the mount's own fire clock. For mounts whose lifetime is above minBulletLifetime, it also
 * builds a GunFireSpec, which is sent through EntHand when this peer is authoritative.
 * useGunFireSpec passes a spec to CreateBullets, which rebuilds the bullet fan from the spec
 * fields and applies the virtual modifiers; the result goes to a BulletSpawnCallback such as
 * BulletSpawnAsBulletScripts. currentBulletCounter links both halves: each spec records where its
 * bullet ids start, and CreateBullets hands out consecutive ids from there.
 */
using System;
using System.Collections.Generic;
using Copper;
using VeldeNia.Common;
using UnityEngine;

public class GunWielder : Entity
{
    /// <summary>
    /// Mounts whose lifetime is at or below this take the short path in triggerGunFire, which fires
    /// without building or sending a GunFireSpec.
    /// </summary>
    public const float minBulletLifetime = 0.1001f;
    /// <summary>
    /// Checked in localFireBulletSingle after range modifiers: a bullet whose modified lifetime is
    /// at or below this is returned as Invalid and left out of the spawned list.
    /// </summary>
    public const float minBulletLifetimeAfterMods = 0.025f;

    /// <summary>
    /// Incremented by localFireBulletSingle for every bullet it handles, including ones it then
    /// rejects as too short-lived; only Init resets it here.
    /// </summary>
    protected int numBulletsFiredThisFrame;
    /// <summary>
    /// Next bullet id to hand out; MakeGunFireSpec stores it in the spec and then advances it by
    /// the mount's multiBullets.
    /// </summary>
    protected int currentBulletCounter;

    /// <summary>
    /// Raised by one per bullet on triggerGunFire's normal path through Pew; short-lifetime mounts
    /// do not add to it.
    /// </summary>
    protected float bulletBalance;

    #region gun mounts

    /// <summary>
    /// Indices into this list are what GunFireSpec.mountIndex and triggerGunFire refer to, so
    /// entries are nulled rather than removed until RemoveClearedGunMounts runs.
    /// </summary>
    private List<GunMountInfo> gunMounts = new List<GunMountInfo>(20);

    protected override void Init(EntityParams initParams)
    {
        base.Init(initParams);

        currentBulletCounter = 0;
        numBulletsFiredThisFrame = 0;
    }

    protected void ClearAllGunMounts()
    {
        gunMounts.Clear();
    }

    protected void EnsureGunMountCapacity(int newCapacity)
    {
        gunMounts.EnsureCapacity(newCapacity);
    }

    protected void AddGunMount(GunMountInfo newMount)
    {
        gunMounts.Add(newMount);
    }

    /// <summary>
    /// Nulls the slot instead of removing it, so later mounts keep their indices; callers must run
    /// RemoveClearedGunMounts to compact the list.
    /// </summary>
    protected void ClearGunMountAtIndex(int index)
    {
        gunMounts[index] = null;
    }

    protected void RemoveClearedGunMounts()
    {
        // After a removal the next element shifts into slot i, so i is stepped back to test it
        // again; e.g. [A, null, null, B] becomes [A, B].
        for (int i = 0; i < gunMounts.Count; i++)
            if (gunMounts[i] == null) { gunMounts.RemoveAt(i); i--; }
    }

    /// <summary>
    /// Returns the live list, not a copy, so callers that add to it (as CreateBullets does) change
    /// this wielder's mounts.
    /// </summary>
    public override IList<GunMountInfo> GetGunMounts()
    {
        return gunMounts;
    }

    /// <summary>
    /// Linear scan that returns the first mount the config matches, or null when none does.
    /// </summary>
    public GunMountInfo FindGunMount(GunMountConfig mountConfig)
    {
        var mounts = GetGunMounts();
        for (int i = 0; i < mounts.Count; ++i)
        {
            var mount = mounts[i];
            if (mount.IsConfiguredBy(mountConfig))
                return mount;
        }
        return null;
    }
    #endregion

    /// <summary>
    /// Hooks for subclasses; each returns 1 here, so a plain wielder fires with unmodified mount
    /// values.
    /// </summary>
    protected virtual float GetDamageModifier(GunGroup gunGroup) { return 1; }
    protected virtual float GetElementDamageModifier(EffectType effect) { return 1; }
    protected virtual float GetElementAmountModifier(EffectType effect) { return 1; }
    protected virtual float GetBulletRangeModifier() { return 1; }
    protected virtual float getRofModifier(GunGroup gunGroup) { return 1; }
    public virtual float GetCooldownModifier(GunGroup gunGroup) { return 1; }
    public virtual float GetAmmoModifier() { return 1; }
    protected virtual float GetBulletSpeedModifier() { return 1; }

    /// <summary>
    /// mountIndex must be a valid index into gunMounts. freeFire is passed through to the mount's
    /// clock and fire calls; targetShortId and multiple only travel in the spec.
    /// </summary>
    public void triggerGunFire(int mountIndex, Vector2 wielderPosition, float wielderRotation, bool freeFire, int targetShortId = 0, int multiple = 1)
    {
        if (!CanAttack())
            return;

        var mount = gunMounts[mountIndex];

        var melee = mount.lifetime <= GunWielder.minBulletLifetime;
        var rofMod = getRofModifier(mount.group);

        // Short-lifetime mounts fire multiBullets times and return early, so for them no
        // GunFireSpec is built or sent and Pew is not called.
        if (melee)
        {
            mount.ResetFireClock(rofMod, freeFire);
            for (int i = 0; i < mount.multiBullets; i++)
                mount.FireBullet(rofMod, freeFire);
            return;
        }
        else
        {
            // cache ammo count before firing
            var startingAmmo = mount.CurrentAmmo();
            mount.ResetFireClock(rofMod, freeFire);
            for (int i = 0; i < mount.multiBullets; i++)
            {
                mount.FireBullet(rofMod, freeFire);

                Pew();
            }

            // Play a gun fire sound if we've just shot the clip's last bullet.
            if (startingAmmo > 0 && mount.CurrentAmmo() == 0 && mount.cooldown > 0.05f
                  && team == Team.playerTeam
                  && isAuthoritativeNoMirror() && mount.burst > mount.multiBullets)
            {
                // Played only when this shot emptied a clip that held ammo before it, the mount's
                // cooldown is over 0.05, burst exceeds multiBullets, and the wielder is an
                // authoritative player-team entity; a missing sample plays nothing.
                var sample = SBConfig.Instance.GetSoundsConfig().FindLastShotInClipSample(mount.SFX);
                if (sample != null)
                    Audio.PlaySoundAndForget(sample);
            }

        }

        // Built on every non-short path, so the bullet counter advances even when the spec is not
        // sent; only the authoritative peer sends it.
        var spec = MakeGunFireSpec(wielderPosition, wielderRotation, mountIndex, mount, targetShortId, multiple);
        if (isAuthoritativeNoMirror())
            gameBase.EntHand.SendGunFire(spec, team);
    }

    /// <summary>
    /// Packs the shot for the network: where the wielder stood, its normalised rotation and mount
    /// angle, a jitter seed and the first bullet id.
    /// </summary>
    protected virtual GunFireSpec MakeGunFireSpec(Vector2 wielderPosition, float wielderRotation, int mountIndex, GunMountInfo mount, int targetShortId, int multiple)
    {
        GunFireSpec rv = default(GunFireSpec);
        rv.isPlayer = team == Team.playerTeam;
        rv.time = Time.fixedTime;
        rv.ownerId = shortId;
        rv.ownerPos = wielderPosition;
        rv.ownerRotation = MathPlus.NormalizeAngle(wielderRotation);
        rv.mountIndex = (byte)mountIndex;
        rv.mountRotation = MathPlus.NormalizeAngle(mount.GetFireAngle());
        // A 7-bit seed: Random.value 0.5 gives 64, and a value of 1.0 gives 128, which the 0x7f
        // mask turns into 0.
        rv.jitterSeed = (byte)((int)(UnityEngine.Random.value * 128f) & 0x7f);
        rv.mountId = mount.mountId;
        rv.targetShortId = targetShortId;
        rv.multiple = (byte)multiple;
        // The spec carries the first id of its bullets; with counter 10 and multiBullets 3 the
        // bullets get ids 10, 11 and 12, and the next spec starts at 13.
        rv.idCounter = currentBulletCounter;
        currentBulletCounter += mount.multiBullets;
        return rv;
    }

    /// <summary>
    /// Using a spec created by MakeGunFireSpec, fire the guns.
    /// </summary>
    public void useGunFireSpec(PeerId authority, GunFireSpec spec, bool isLocallyTriggered, BulletSpawnCallback spawnCallback)
    {
        // Forwards this wielder's mounts, team and template name to the static overload.
        GunWielder.useGunFireSpec(gameBase.EntHand, authority, spec, isLocallyTriggered, gunMounts, team, this, templateName, spawnCallback);
    }

    public delegate void BulletSpawnCallback(IList<BulletParameters> bullets, EntityHandler netMan, GunWielder wielder, bool isLocallyTriggered, Team firerTeam);
    /// <summary>
    /// Takes all context as arguments rather than from an instance. The list handed to
    /// spawnCallback is the shared static cache, so the callback must finish with it before
    /// CreateBullets runs again.
    /// </summary>
    public static void useGunFireSpec(EntityHandler netMan, PeerId authority, GunFireSpec spec, bool isLocallyTriggered, IList<GunMountInfo> gunMounts, Team firerTeam, GunWielder wielder, string templateName, BulletSpawnCallback spawnCallback)
    {
        var bullets = CreateBullets(netMan, authority, spec, isLocallyTriggered, gunMounts, firerTeam, wielder, templateName);

        spawnCallback(bullets, netMan, wielder, isLocallyTriggered, firerTeam);
    }

    /// <summary>
    /// Spawns each bullet with the negation of isLocallyTriggered; when wielder is null or
    /// destroyed, it falls back to the client bucket and GameClient.Instance. One gun sound plays
    /// per volley at the first bullet's start position, then the same list is spawned again for
    /// audit.
    /// </summary>
    public static void BulletSpawnAsBulletScripts(IList<BulletParameters> bullets, EntityHandler netMan, GunWielder wielder, bool isLocallyTriggered, Team firerTeam)
    {
        for (int a = 0; a < bullets.Count; a++)
        {
            netMan.SpawnBullet(!isLocallyTriggered, bullets[a], wielder ? wielder.bucket : EntityBucket.Client, wielder ? wielder.gameBase : GameClient.Instance);
        }

        if (bullets.Count > 0)
        {
            var firstBullet = bullets[0];
            var pos = (Vector3)firstBullet.startPosition;
            firstBullet.gmi.PlayGunSFX(wielder, pos, firerTeam, isLocallyTriggered);
        }

        GunWielder.BulletSpawnForAudit(bullets, netMan, wielder, isLocallyTriggered, firerTeam);
    }

    public static void BulletSpawnForAudit(IList<BulletParameters> bullets, EntityHandler netMan, GunWielder wielder, bool isLocallyTriggered, Team firerTeam)
    {
        for (int a = 0; a < bullets.Count; a++)
        {
            netMan.SpawnBulletForAudit(!isLocallyTriggered, bullets[a], wielder ? wielder.bucket : EntityBucket.Client, wielder ? wielder.gameBase : GameClient.Instance);
        }
    }

    /// <summary>
    /// Shared by all wielders and cleared at the start of every CreateBullets call, so the list
    /// returned from one call is overwritten by the next.
    /// </summary>
    private static List<BulletParameters> bulletParamCache = new List<BulletParameters>();

    protected static IList<BulletParameters> CreateBullets(EntityHandler netMan, PeerId authority, GunFireSpec spec, bool isLocallyTriggered, IList<GunMountInfo> gunMounts, Team firerTeam, GunWielder wielder, string templateName)
    {
        bulletParamCache.Clear();

        // With no handler or no peer, the empty cache is returned and nothing spawns.
        if (netMan == null || netMan.Peer == null)
            return bulletParamCache;

        // Non-player specs resolve the mount by index, so an index past the end of the list yields
        // no bullets.
        if (!spec.isPlayer && (spec.mountIndex >= gunMounts.Count || spec.mountIndex < 0))
            return bulletParamCache;

        GunMountInfo mount = null;
        // Player specs resolve the mount by mountId rather than index. A mount missing here is
        // built from config in the Main group and appended to gunMounts; an unknown id logs an
        // error and yields no bullets.
        if (spec.isPlayer)
        {
            for (int i = 0; i < gunMounts.Count; i++)
            {
                if (gunMounts[i].mountId == spec.mountId)
                {
                    mount = gunMounts[i];
                    break;
                }
            }

            if (mount == null)
            {
                var cfg = SBConfig.Instance.LookupGunMount(spec.mountId);
                if (cfg != null)
                {
                    mount = GunMountInfo.Get(wielder, cfg, SBConfig.Instance, GunGroup.Main);
                    gunMounts.Add(mount);
                }
            }

            if (mount == null)
            {
                Jot.Error("No mount for firing spec", spec, wielder);
                return bulletParamCache;
            }
        }
        else
        {
            mount = gunMounts[spec.mountIndex];
        }

        // Transform built from the position and rotation stored in the spec, used to place the
        // mount offset and the multi-bullet offsets in world space.
        Matrix4x4 wielderMat = Matrix4x4.TRS(spec.ownerPos, Utils.QuaternionFromRotation(spec.ownerRotation), Vector3.one);

        // start position
        Vector3 position = wielderMat.MultiplyPoint(mount.offset);

        // Centres the fan on the mount angle: with mountRotation 0, multiSpread 10 and three
        // bullets, this starts at -10, and the loop adds 10 each step to give -10, 0 and 10, each
        // plus ownerRotation.
        float angleRad = spec.mountRotation - mount.multiSpread * 0.5f * (mount.multiBullets - 1) + spec.ownerRotation;

        // Seeded only from spec fields, so every peer processing the same spec gets the same seed
        // inputs.
        var rng = Rng.Create(spec.ownerId, spec.jitterSeed, spec.jitterSeed, spec.mountIndex);

        var counter = spec.idCounter;

        // paranoid guard against duplicates
        if (netMan.LookupBullet(new BulletId(spec.ownerId, counter)) != null)
        {
            // Only the volley's first id is checked; if a bullet with that id already exists, the
            // log is written and the whole volley is dropped.
            netMan.LogNetwork("FIXME: detected a duplicate that Lidgren let through", new BulletId(spec.ownerId, counter), netMan.LookupBullet(new BulletId(spec.ownerId, counter)));
            return bulletParamCache;
        }

        var multiWorldOffset = wielderMat.MultiplyVector(mount.multiOffset.XYZ());
        // Offsets are centred like the angles: with three bullets the first sits at minus one
        // multiOffset, then zero, then plus one.
        var totalMultiOffset = -multiWorldOffset * (mount.multiBullets - 1) / 2;
        float multiLifetime = mount.multiLifetime;
        float multiSpeed = mount.multiSpeed;

        float lifetime = mount.lifetime;
        float speed = mount.speed;
        float turn = mount.turn;
        // This peer is authoritative for the bullets only when the given authority is its own peer
        // id.
        bool authoritative = authority == netMan.Peer.Id;

        // Fields shared by every bullet of the volley; locally triggered shots take the current
        // server game time as spawn time, others use the time stored in the spec.
        var bulletParams = new BulletParameters
        {
            gmi = mount,
            ownerId = spec.ownerId,
            targetShortId = spec.targetShortId,
            spawnTime = isLocallyTriggered ? netMan.GetServerGameTime() : spec.time,
            team = firerTeam,
            isAuthoritative = authoritative,
            showHitFX = mount.showHitFX
        };

        for (int i = 0; i < mount.multiBullets; i++)
        {
            bulletParams.id = new BulletId(spec.ownerId, counter);
            var bullet = localFireBulletSingle(bulletParams, position + totalMultiOffset,
                                                              angleRad, turn, speed, spec.multiple, ref rng,
                                                              lifetime, wielder);
            // Rejected bullets are skipped, but the counter and the per-bullet steps below still
            // advance, so each id stays tied to its position in the fan.
            if (bullet.IsValid)
            {
                bulletParamCache.Add(bullet);
            }

            angleRad += mount.multiSpread;
            totalMultiOffset += multiWorldOffset;
            // Each later bullet gets multiLifetime more lifetime and multiSpeed more speed than
            // the one before it.
            lifetime += multiLifetime;
            speed += multiSpeed;

            counter++;
        }

        return bulletParamCache;
    }

    /// <summary>
    /// Builds one bullet: adds random spread, moves the start point out along the firing direction
    /// by the mount's flashOffset, and applies the wielder's damage, range, element and speed
    /// modifiers when a wielder is given.
    /// </summary>
    private static BulletParameters localFireBulletSingle(BulletParameters bulletParams, Vector3 mountPosition,
                                                          float mountRotation, float turn, float speed, int multiple, ref Rng rng,
                                                          float lifetime, GunWielder wielder)
    {
        // Jitter is the mount's spread times the difference of two rng draws; every bullet uses
        // two draws, so the bullet order in CreateBullets decides each bullet's jitter.
        float angleRad = mountRotation + bulletParams.gmi.spread * (rng.GetNextFloat() - rng.GetNextFloat());
        if (wielder != null)
            wielder.numBulletsFiredThisFrame++;

        // Rotating up about Vector3.back turns the angle into a direction; e.g. angle 0 with
        // flashOffset 0.5 starts the bullet 0.5 units above the mount point.
        Vector3 firePosition = mountPosition + Quaternion.AngleAxis(angleRad, Vector3.back) * Vector3.up * bulletParams.gmi.flashOffset;


        float finalDamage = bulletParams.gmi.damage;

        float damageModifier = 1f;
        float elementAmountModifier = 1f;
        float elementDamageModifier = 1f;

        if (wielder != null)
        {
            damageModifier = wielder.GetDamageModifier(bulletParams.gmi.group);
            finalDamage = finalDamage * damageModifier;

            // The range modifier scales lifetime, so range changes through how long the bullet
            // lives.
            lifetime = lifetime * wielder.GetBulletRangeModifier();

            var effect = bulletParams.gmi.effect;
            // Element modifiers are read only for bullets that carry an effect; otherwise they
            // stay 1.
            if (effect != EffectType.None)
            {
                elementAmountModifier = wielder.GetElementAmountModifier(effect);
                elementDamageModifier = wielder.GetElementDamageModifier(effect);
            }

            speed = speed * wielder.GetBulletSpeedModifier();
        }

        // E.g. lifetime 0.2 with a range modifier of 0.1 gives 0.02, which is at or below 0.025,
        // so the bullet is dropped.
        if (lifetime <= GunWielder.minBulletLifetimeAfterMods)
        {
            return BulletParameters.Invalid;
        }

        bulletParams.damage = finalDamage;
        bulletParams.damageModifier = damageModifier;
        bulletParams.elementAmountModifier = elementAmountModifier;
        bulletParams.elementDamageModifier = elementDamageModifier;
        bulletParams.lifetime = lifetime;
        bulletParams.startPosition = firePosition;
        // turn is added after the jitter, so it offsets the final heading of every bullet equally.
        bulletParams.rotation = angleRad + turn;
        bulletParams.speed = speed;
        bulletParams.multiple = multiple;
        return bulletParams;
    }

    /// <summary>
    /// Fires only when attacks are allowed and the mount's CanFire agrees, using the wielder's
    /// current position and rotation; returns whether a shot was triggered.
    /// </summary>
    protected bool basicFireDelegate(int mountIndex, bool freeFire)
    {
        if (!CanAttack())
            return false;

        var mount = gunMounts[mountIndex];
        if (!mount.CanFire(freeFire))
            return false;

        triggerGunFire(mountIndex, transform.position.XY(), currentRotation, freeFire);
        return true;
    }

    /// <summary>
    /// Allows every attack by default; subclasses override it to block firing in triggerGunFire and
    /// basicFireDelegate.
    /// </summary>
    protected virtual bool CanAttack(bool isGun = true) { return true; }

    protected void Pew()
    {
        bulletBalance += 1;
    }

    /// <summary>
    /// Shuts down each mount still in the list, skipping slots nulled by ClearGunMountAtIndex.
    /// </summary>
    protected override void OnDespawned()
    {
        base.OnDespawned();
        var mounts = GetGunMounts();
        for (int i = 0; i < mounts.Count; i++)
        {
            var mount = mounts[i];
            if (mount != null)
                mount.ShutDown();
        }
    }
}
