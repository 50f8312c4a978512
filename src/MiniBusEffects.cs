/*
 * Builds lights, particle emitters and 3D audio sources as child objects under the given body
 * transform, then drives them from per-frame and one-shot calls. The constructor sizes and places
 * every mount from the box collider's size. UpdateBody is the per-frame entry point. It smooths
 * the signed speed, then uses that speed and a wrapping bounce phase to tilt and bob the body,
 * spring the bendable parts, open and light the repair windows, set wheel dust rates and fade the
 * driving loop. The other public methods toggle smoke, aim the headlight, update glare and fire
 * single sounds.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TalbeNo;

/// <summary>
/// Client-only effects for the mini bus: headlight, window smoke, repair
/// flames, bending parts, wheel dust and sounds.
/// </summary>
internal sealed class MiniBusEffects
{
    /// <summary>
    /// Volume the driving loop reaches at a smoothed speed of 2.2 or more.
    /// </summary>
    private const float DriveVolumeMax = 0.4f;
    /// <summary>
    /// Replaces the 15 metre default that CreateAudio gives the driving loop.
    /// </summary>
    private const float DriveMaxDistance = 14f;
    /// <summary>
    /// Volume change per second, so a fade from 0 to the 0.4 ceiling takes about 0.29 s.
    /// </summary>
    private const float DriveFadeSpeed = 1.375f;
    /// <summary>
    /// Impact volume used unless PlayImpact is told the engine is destroyed, in which case it uses
    /// 1.
    /// </summary>
    private const float ImpactVolumeMultiplier = 0.55f;
    /// <summary>
    /// A visual part that springs toward an Euler offset laid on top of its rest pose. A part that
    /// did not resolve becomes a no-op.
    /// </summary>
    private readonly struct BendPart
    {
        private readonly Transform _part;
        private readonly Quaternion _rest;
        private readonly Quaternion _chassisAxes;
        private readonly SpringQuaternion _spring;

        public BendPart(Transform part, Transform body, float speed, float damping)
        {
            _part = part;
            _rest = part != null ? part.localRotation : Quaternion.identity;
            // Captures the body's rotation as seen from the part's parent at construction time.
            // Move uses it to turn pitch, yaw and roll given in body axes into the parent's local
            // frame. A non-null part needs a parent here.
            _chassisAxes = part != null ? Quaternion.Inverse(part.parent.rotation) * body.rotation : Quaternion.identity;
            _spring = new SpringQuaternion
            {
                speed = speed,
                damping = damping
            };
        }

        public void Move(float pitch, float yaw, float roll, float dt)
        {
            if (_part == null)
                return;
            // Eases toward the target offset in degrees, using the speed and damping given to the
            // constructor.
            var localDelta = SemiFunc.SpringQuaternionGet(_spring, Quaternion.Euler(pitch, yaw, roll), dt);
            // Conjugating by _chassisAxes applies the offset about the body's axes, and
            // multiplying by _rest keeps the modelled pose underneath.
            _part.localRotation = _chassisAxes * localDelta * Quaternion.Inverse(_chassisAxes) * _rest;
        }
    }

    /// <summary>
    /// One hinged window panel plus its flame, sparks and point light, all placed at the window's
    /// exit point in body space.
    /// </summary>
    private sealed class RepairWindow
    {
        public readonly Transform Panel;
        public readonly ParticleSystem Flame;
        private readonly ParticleSystem _sparks;
        private readonly Light _light;
        private readonly Quaternion _closedRotation;
        public readonly Vector3 Exit;

        public RepairWindow(
            Transform body,
            Transform panel,
            Vector3 size,
            float side,
            Material smokeMaterial)
        {
            Panel = panel;
            // The closed pose must be measured first, because ClosedWindowRotation resets the
            // panel to identity. The panel is then put closed before WindowExit reads its world
            // bounds, so the exit point is taken in the closed pose.
            _closedRotation = ClosedWindowRotation(body, panel);
            if (Panel != null)
                Panel.localRotation = _closedRotation;
            Exit = WindowExit(body, Panel, size, side);
            var suffix = side < 0f ? " left" : " right";
            Flame = CreatePuffs(
                body,
                "Window repair flame" + suffix,
                Exit,
                new(side * 0.8f, 0.75f, 0f),
                smokeMaterial,
                new(1f, 0.96f, 0.54f, 1f),
                new(1f, 0.22f, 0.015f, 0f),
                new(0.18f, 0.36f),
                new(0.65f, 1.55f),
                new(0.15f, 0.3f),
                58f,
                36);
            // Sparks come out of the same point as the flame, but they are faster and smaller and
            // they lean more upward.
            _sparks = CreatePuffs(
                body,
                "Window repair sparks" + suffix,
                Exit,
                new(side * 0.65f, 1f, 0f),
                smokeMaterial,
                new(1f, 0.92f, 0.43f, 1f),
                new(1f, 0.36f, 0.02f, 0f),
                new(0.28f, 0.5f),
                new(1.3f, 2.1f),
                new(0.020f, 0.046f),
                34f,
                24);
            // Lives on the flame object so it sits at the exit point, and stays off until Update
            // turns the flame on.
            _light = Flame.gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new(1f, 0.46f, 0.12f);
            _light.range = 2.1f;
            _light.enabled = false;
        }

        public void Update(float opening, bool flame, float brightness, float rattle)
        {
            if (Panel != null)
            {
                // An opening of 0 gives the measured closed pose and 1 gives the identity (open)
                // pose.
                var rotation = Quaternion.Slerp(_closedRotation, Quaternion.identity, opening);
                // The rattle is in degrees about local X and is scaled down as the panel opens.
                // For example, rattle 1.4 at opening 0.5 gives 0.7 degrees, and a fully open panel
                // does not rattle.
                Panel.localRotation = rotation *
                    Quaternion.AngleAxis(rattle * (1f - opening), Vector3.right);
            }
            SetEmitting(Flame, flame);
            SetEmitting(_sparks, flame);
            _light.enabled = flame;
            // Intensity is written only while burning, so it flickers with the brightness passed
            // in each frame.
            if (flame)
                _light.intensity = brightness;
        }
    }
    private readonly Light _headlight;
    private readonly ParticleSystem _smoke;
    private readonly RepairWindow[] _repairWindows;
    private readonly ParticleSystem[] _wheelDust;
    private readonly AudioSource _engine;
    private readonly AudioSource _driveLoop;
    private readonly AudioSource _coupler;
    private readonly AudioSource _brakes;
    private readonly AudioSource _reverseBeep;
    /// <summary>
    /// Shared by every instance and generated only once, when a template lacks a reverse beep clip.
    /// </summary>
    private static AudioClip _fallbackReverseBeep;
    private readonly Sound _heavyImpact;
    private readonly Sound _mediumImpact;
    private readonly BendPart _frontShell;
    private readonly BendPart _middleShell;
    private readonly BendPart _rearShell;
    private readonly BendPart _frontPanel;
    private readonly BendPart _middleAntenna;
    private readonly BendPart _rearAntenna;
    private readonly BendPart _dish;
    private readonly Transform _body;
    /// <summary>
    /// The body tilts about this point rather than its origin, 18 % of the collider height up.
    /// </summary>
    private readonly Vector3 _suspensionPivot;
    private float _windowOpen;
    private float _driveSpeed;
    /// <summary>
    /// Kept within 0 to 4π. That is a common period of sin(phase), cos(phase/2) and sin(1.5·phase),
    /// so wrapping causes no jump in any of them.
    /// </summary>
    private float _bouncePhase;
    private float _bodyYaw;
    private float _bodyRoll;
    private float _bodyPitch;
    private float _yawVelocity;
    private float _rollVelocity;
    private float _pitchVelocity;
    /// <summary>
    /// Headlight yaw in degrees, which trails the steering input.
    /// </summary>
    private float _bend;
    /// <summary>
    /// Direction seen on the previous UpdateBody, used to detect a gear change so the dust emitters
    /// can be re-aimed.
    /// </summary>
    private bool _reversing;
    private bool _smoking;
    private bool _blinding;
    public Vector3 SightOrigin => _headlight.transform.position;

    /// <summary>
    /// Every mount is placed at fractions of the collider size in body space. The template needs at
    /// least two repair window paths, because the smoke mount reads the second window's exit.
    /// </summary>
    public MiniBusEffects(
        Transform body,
        Transform visual,
        BoxCollider box,
        MiniBusTemplate template,
        System.Collections.Generic.List<Vector3> wheelContacts)
    {
        var size = box.size;
        _body = body;
        _suspensionPivot = Vector3.up * (size.y * 0.18f);
        var headlight = Mount(
            body,
            "Headlight",
            new(0f, size.y * 0.34f, size.z * 0.51f));
        _headlight = headlight.gameObject.AddComponent<Light>();
        _headlight.type = LightType.Spot;
        _headlight.color = new(1f, 0.87f, 0.63f);
        _headlight.range = 14f;
        _headlight.spotAngle = 47f;
        _headlight.innerSpotAngle = 32f;
        // The light starts disabled and only SetHeadlights turns it on.
        _headlight.shadows = LightShadows.Soft;
        _headlight.enabled = false;

        // Each part gets its own spring speed and damping. The shells use higher values, and the
        // antennas and dish use lower ones.
        _frontShell = new BendPart(
            MiniBusMonster.Resolve(visual, template.FrontShellPath),
            body,
            14f,
            0.76f);
        _middleShell = new BendPart(
            MiniBusMonster.Resolve(visual, template.MiddleShellPath),
            body,
            12f,
            0.77f);
        _rearShell = new BendPart(
            MiniBusMonster.Resolve(visual, template.RearShellPath),
            body,
            9f,
            0.71f);
        _frontPanel = new BendPart(
            MiniBusMonster.Resolve(visual, template.FrontPanelPath),
            body,
            13f,
            0.56f);
        _middleAntenna = new BendPart(
            MiniBusMonster.Resolve(visual, template.MiddleAntennaPath),
            body,
            8f,
            0.4f);
        _rearAntenna = new BendPart(
            MiniBusMonster.Resolve(visual, template.RearAntennaPath),
            body,
            7f,
            0.37f);
        _dish = new BendPart(
            MiniBusMonster.Resolve(visual, template.DishPath),
            body,
            6f,
            0.57f);
        _repairWindows = new RepairWindow[template.RepairWindowPaths.Length];
        for (var index = 0; index < _repairWindows.Length; index++)
        {
            var panel = MiniBusMonster.Resolve(visual, template.RepairWindowPaths[index]);
            // The side (−1 left, +1 right) comes from where the panel sits along the body's X
            // axis. If the panel did not resolve, the first window counts as left and the rest as
            // right.
            var side = panel != null
                ? Mathf.Sign(body.InverseTransformPoint(panel.position).x)
                : index == 0 ? -1f : 1f;
            _repairWindows[index] = new RepairWindow(
                body,
                panel,
                size,
                side,
                template.SmokeMaterial);
        }

        var smoke = Mount(
            body,
            "Window smoke",
            _repairWindows[1].Exit + Vector3.up * 0.045f);
        // The object is deactivated before the ParticleSystem is added, so the system cannot wake
        // with default settings (including play-on-awake) before it is configured. It is
        // reactivated after setup.
        smoke.gameObject.SetActive(false);
        _smoke = smoke.gameObject.AddComponent<ParticleSystem>();
        {
            var main = _smoke.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new(0.7f, 1.5f);
            main.startSpeed = new(0.4f, 0.9f);
            main.startSize = new(0.2f, 0.36f);
            // Each particle starts at a random spin between 0 and 2π radians.
            main.startRotation = new(0f, Mathf.PI * 2f);
            main.startColor = new(
                new Color(0.56f, 0.54f, 0.5f, 0.68f),
                new Color(0.77f, 0.75f, 0.71f, 0.82f));
            main.maxParticles = 45;
            var emission = _smoke.emission;
            emission.rateOverTime = 17f;
            var shape = _smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 24f;
            shape.radius = 0.045f;
            // The cone emits along local Z, so this looks Z straight up and the smoke rises from
            // the window.
            smoke.localRotation = Quaternion.LookRotation(Vector3.up);
            var noise = _smoke.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.7f;
            var color = _smoke.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 12 % of a particle's life, then fades to zero by the
            // end.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;
            var sizeOverLifetime = _smoke.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Particles grow linearly from 0.4 to 1.55 times their start size.
            sizeOverLifetime.size = new(
                1f,
                AnimationCurve.Linear(
                    0f,
                    0.4f,
                    1f,
                    1.55f));
        }
        if (template.SmokeMaterial != null)
            _smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                template.SmokeMaterial;
        smoke.gameObject.SetActive(true);

        // One emitter per wheel contact, aimed backward and tilted outward on that wheel's side.
        // Its rate of 0 is replaced by UpdateBody every frame.
        _wheelDust = new ParticleSystem[wheelContacts.Count];
        for (var index = 0; index < _wheelDust.Length; index++)
        {
            var contact = wheelContacts[index];
            _wheelDust[index] = CreatePuffs(
                body,
                "Wheel dust " + (index + 1),
                contact,
                new(Mathf.Sign(contact.x) * 0.22f, 0.37f, -1f),
                template.SmokeMaterial,
                new(0.69f, 0.62f, 0.51f, 0.43f),
                new(0.51f, 0.45f, 0.36f, 0f),
                new(0.24f, 0.48f),
                new(
                    0.4f,
                    1.1f),
                new(0.13f, 0.24f),
                0f,
                19);
        }

        _engine = CreateAudio(
            Mount(body, "Engine", new(0f, size.y * 0.38f, size.z * 0.27f)),
            template.EngineRev,
            0.75f);
        // Shares the engine's mount point and starts silent. UpdateBody fades it in and out with
        // speed.
        _driveLoop = CreateAudio(
            Mount(
                body,
                "Driving loop",
                _engine.transform.localPosition),
            template.EngineDrive,
            0f);
        _driveLoop.outputAudioMixerGroup = template.EngineMixer;
        _driveLoop.loop = true;
        _driveLoop.dopplerLevel = 0.35f;
        _driveLoop.maxDistance = DriveMaxDistance;
        _coupler = CreateAudio(
            Mount(body, "Coupler", new(0f, size.y * 0.30f, -size.z * 0.5f)),
            template.CouplerClick,
            0.65f);
        _brakes = CreateAudio(
            Mount(
                body,
                "Brakes",
                _engine.transform.localPosition),
            template.Brakes,
            0.65f);

        // Sits at the rear coupler mount and falls back to a generated tone when the template
        // supplies no clip.
        _reverseBeep = CreateAudio(
            Mount(
                body,
                "Reverse beep",
                _coupler.transform.localPosition),
            template.ReverseBeep != null ? template.ReverseBeep : ReverseBeepClip(),
            0.4f);
        // The brakes, reverse beep and driving loop route to the engine mixer group. The engine
        // and coupler sources keep their default output.
        _brakes.outputAudioMixerGroup = template.EngineMixer;
        _reverseBeep.outputAudioMixerGroup = template.EngineMixer;
        _heavyImpact = template.HeavyImpact;
        _mediumImpact = template.MediumImpact;
    }

    /// <summary>
    /// Returns the point, in body space, where window effects spawn.
    /// </summary>
    private static Vector3 WindowExit(Transform body, Transform window, Vector3 size, float side)
    {
        if (window != null)
        {
            // Use the whole window, not a single renderer.
            var renderers = window.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                // Renderer bounds are world-space boxes, so merging all of them gives the whole
                // window's extent before the centre is converted to body space.
                var bounds = renderers[0].bounds;
                for (var index = 1; index < renderers.Length; index++)
                    bounds.Encapsulate(renderers[index].bounds);
                // Nudges the point 3.5 cm outward on the window's side and 4 cm up.
                return body.InverseTransformPoint(bounds.center) +
                    new Vector3(side * 0.035f, 0.04f, 0f);
            }
        }
        // Without a panel or renderers, the point is estimated from the collider size: near the
        // side wall (48 % of the width), 58 % of the height up, slightly behind centre.
        return new(side * size.x * 0.48f, size.y * 0.58f, -size.z * 0.04f);
    }

    /// <summary>
    /// Finds the rotation about the hinge's local X that swings the panel's mesh centre to hang
    /// along the body's downward direction. That pose counts as closed.
    /// </summary>
    private static Quaternion ClosedWindowRotation(Transform body, Transform panel)
    {
        if (panel == null)
            return Quaternion.identity;
        // Leaves the panel at identity as a side effect, so the caller must apply the returned
        // rotation afterwards.
        panel.localRotation = Quaternion.identity;
        // Measure the mesh centre at rest, then rotate it about the hinge axis
        // until it points down along the body.
        var filter = panel.GetComponentInChildren<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
            return Quaternion.AngleAxis(110f, Vector3.right);
        var worldCenter = filter.transform.TransformPoint(filter.sharedMesh.bounds.center);
        var parent = panel.parent;
        // Both vectors are flattened onto the plane square to the hinge axis, so the signed angle
        // between them is a pure hinge rotation. For example, a centre straight above the hinge
        // and a body-down of −Y give 180 degrees.
        var radial = Vector3.ProjectOnPlane(
            parent.InverseTransformVector(worldCenter - panel.position),
            Vector3.right);
        var closedDown = Vector3.ProjectOnPlane(
            parent.InverseTransformVector(-body.up),
            Vector3.right);
        return Quaternion.AngleAxis(
            Vector3.SignedAngle(radial, closedDown, Vector3.right),
            Vector3.right);
    }

    /// <summary>
    /// Creates a cone emitter on a new mount under the body, configured while the object is
    /// inactive, and returns it already active but not playing.
    /// </summary>
    private static ParticleSystem CreatePuffs(
        Transform body,
        string name,
        Vector3 position,
        Vector3 direction,
        Material material,
        Color start,
        Color end,
        ParticleSystem.MinMaxCurve lifetime,
        ParticleSystem.MinMaxCurve speed,
        ParticleSystem.MinMaxCurve size,
        float rate,
        int capacity)
    {
        var mount = Mount(body, name, position);
        // The cone fires along local Z, so this aims the emitter along the requested direction in
        // body space.
        mount.localRotation = Quaternion.LookRotation(direction);
        mount.gameObject.SetActive(false);
        var particles = mount.gameObject.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = lifetime;
        main.startSpeed = speed;
        main.startSize = size;
        main.startRotation = new(0f, Mathf.PI * 2f);
        main.maxParticles = capacity;
        var emission = particles.emission;
        emission.rateOverTime = rate;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 27f;
        shape.radius = 0.08f;
        var color = particles.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // The colour reaches the end colour at 85 % of a particle's life. Alpha rises from 0 to
        // the start alpha by 16 %, then moves to the end alpha. The flame and dust end colours
        // have zero alpha, so those particles fade out.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(start, 0f),
                new GradientColorKey(end, 0.85f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(start.a, 0.16f),
                new GradientAlphaKey(end.a, 1f)
            });
        color.color = gradient;
        var sizeOverLifetime = particles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Particles grow from 0.55 to 1.65 times their start size.
        sizeOverLifetime.size = new(
            1f,
            AnimationCurve.Linear(
                0f,
                0.55f,
                1f,
                1.65f));
        if (material != null)
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        mount.gameObject.SetActive(true);
        return particles;
    }

    private static Transform Mount(Transform parent, string name, Vector3 position)
    {
        var mount = new GameObject(name);
        // Passing false keeps local values, so the position given is in the parent's local space.
        mount.transform.SetParent(parent, false);
        mount.transform.localPosition = position;
        return mount.transform;
    }

    /// <summary>
    /// Makes a fully 3D source with linear fall-off from 1.5 to 15 metres that does not play until
    /// asked.
    /// </summary>
    private static AudioSource CreateAudio(Transform mount, AudioClip clip, float volume)
    {
        var source = mount.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = 15f;
        source.volume = volume;
        source.clip = clip;
        return source;
    }

    /// <summary>
    /// Any strength of 0 or less turns the light off and clears glare.
    /// </summary>
    public void SetHeadlights(float strength)
    {
        _headlight.enabled = strength > 0f;
        // Photosensitivity mode lowers the scale. For example, strength 0.5 gives intensity 1.75
        // instead of 5.
        _headlight.intensity = strength * (SemiFunc.Photosensitivity() ? 3.5f : 10f);
        if (!_headlight.enabled)
            StopHeadlightGlare();
    }

    /// <summary>
    /// UpdateBody overwrites the headlight's local rotation every frame, so an aim only holds if it
    /// is applied after UpdateBody.
    /// </summary>
    public void AimHeadlight(Vector3 point)
    {
        var direction = point - SightOrigin;
        // Skips points within about 3 cm of the light, where the look direction is too short to be
        // meaningful.
        if (direction.sqrMagnitude > 0.001f)
            _headlight.transform.rotation = Quaternion.LookRotation(direction);
    }

    public void UpdateHeadlightGlare(bool lineOfSight)
    {
        // The previous glare state goes in and the result is stored, so the state carries over
        // from call to call.
        _blinding = SemiFunc.BlindingLightBloomEffect(
            _blinding,
            _headlight.transform,
            _headlight.gameObject,
            _headlight.range,
            lineOfSight);
    }

    public void StopHeadlightGlare() => _blinding = false;

    internal bool IsBlinding => _blinding;
    internal bool IsSmoke => _smoking;

    /// <summary>
    /// True when the point is within range and inside the spot cone's half-angle. For the 47 degree
    /// cone, the dot product must be at least cos 23.5 degrees, about 0.917. A point exactly at the
    /// light normalizes to zero and fails the test.
    /// </summary>
    public bool IsInBeam(Vector3 point, float range)
    {
        var offset = point - SightOrigin;
        return offset.sqrMagnitude <= range * range && Vector3.Dot(
            _headlight.transform.forward,
            offset.normalized) >= Mathf.Cos(_headlight.spotAngle * 0.5f * Mathf.Deg2Rad);
    }

    /// <summary>
    /// The per-frame driver. It must run every frame, because its smoothing, springs and fades all
    /// step by Time.deltaTime.
    /// </summary>
    public void UpdateBody(
        float signedSpeed,
        float steer,
        float maxRoll,
        bool driving,
        bool spinning,
        float repairRemaining)
    {
        var dt = Time.deltaTime;
        var previousSpeed = _driveSpeed;
        // Exponential smoothing with a rate of 13. At 60 fps each frame covers about 19.5 % of the
        // remaining gap.
        _driveSpeed = Mathf.Lerp(_driveSpeed, signedSpeed, 1f - Mathf.Exp(-13f * dt));
        var speed = Mathf.Abs(_driveSpeed);
        // Scales speed-driven motion from 0 at rest to full at a speed of 1.6 or more.
        var motion = Mathf.Clamp01(speed / 1.6f);
        // Acceleration comes from the smoothed speed. The 1 ms floor avoids division by zero when
        // time is paused, and the ±8 clamp caps the nose pitch at 3.84 degrees.
        var acceleration = Mathf.Clamp((_driveSpeed - previousSpeed) / Mathf.Max(0.001f, dt), -8f, 8f);
        _bouncePhase = Mathf.Repeat(_bouncePhase + speed * dt * 7f, Mathf.PI * 4f);
        var bounce = Mathf.Sin(_bouncePhase) * 0.023f * motion;
        _bodyYaw = Mathf.SmoothDampAngle(_bodyYaw, -steer * 0.43f, ref _yawVelocity, 0.16f);
        _bodyRoll = Mathf.SmoothDampAngle(
            _bodyRoll,
            -steer * maxRoll / 22f * motion,
            ref _rollVelocity,
            0.20f);
        _bodyPitch = Mathf.SmoothDampAngle(
            _bodyPitch,
            -acceleration * 0.48f,
            ref _pitchVelocity,
            0.18f);
        var bodyRotation = Quaternion.Euler(
            _bodyPitch + Mathf.Cos(_bouncePhase * 0.5f) * 0.85f * motion,
            _bodyYaw,
            _bodyRoll);
        // Subtracting the rotated pivot from the pivot makes the body turn about _suspensionPivot
        // instead of its origin. The bounce then adds up to 2.3 cm of vertical bob at full motion.
        _body.SetLocalPositionAndRotation(
            _suspensionPivot - bodyRotation * _suspensionPivot + Vector3.up * bounce,
            bodyRotation);

        // Steering bends the parts at 48 % strength when standing still and at full strength at
        // full motion.
        var bendStrength = steer * Mathf.Lerp(0.48f, 1f, motion);
        var shake = Mathf.Cos(_bouncePhase * 0.5f) * motion;
        _frontShell.Move(_bodyPitch * 0.4f + shake, bendStrength * 0.34f, -bendStrength * 0.07f, dt);
        _middleShell.Move(_bodyPitch * 0.1f, bendStrength * 0.06f, -bendStrength * 0.04f, dt);
        _rearShell.Move(-_bodyPitch * 0.26f - shake * 0.7f, -bendStrength * 0.26f, bendStrength * 0.07f, dt);
        // Engine idle wobble. It applies only while driving, is strongest at low motion and is
        // gone at full motion.
        var frontChatter = driving ? Mathf.Sin(Time.time * 2.6f) * (1f - motion) : 0f;
        _frontPanel.Move(0f, steer * 0.76f, 0f, dt);
        _middleAntenna.Move(
            -_bodyPitch * 0.83f + shake * 1.8f + frontChatter * 0.45f,
            -steer * 0.4f,
            bendStrength * 0.15f,
            dt);
        _rearAntenna.Move(
            -_bodyPitch * 1.12f + Mathf.Sin(_bouncePhase - 0.8f) * motion * 3f - frontChatter * 0.6f,
            -steer * 0.55f,
            bendStrength * 0.24f,
            dt);
        _dish.Move(_bodyPitch * 0.46f - shake * 0.85f, -steer * 0.23f, bendStrength * 0.12f, dt);
        // The headlight yaws up to 0.95 degrees per unit of steer, following at a rate of 9.
        _bend = Mathf.Lerp(_bend, steer * 0.95f, 1f - Mathf.Exp(-9f * dt));
        _headlight.transform.localRotation = Quaternion.Euler(0f, _bend, 0f);
        // The window opens fully while repairRemaining is 0.30 or more and partly below that (for
        // example, 0.15 gives 0.5). It moves 3.4 units per second and snaps shut once
        // repairRemaining reaches zero.
        var openTarget = Mathf.Clamp01(repairRemaining / 0.30f);
        _windowOpen = repairRemaining > 0f
            ? Mathf.MoveTowards(_windowOpen, openTarget, dt * 3.4f)
            : 0f;
        // The flames only burn once the panel is more than 18 % open.
        var impactFlame = _windowOpen > 0.18f;
        var windowAlight = impactFlame
            ? SemiFunc.Photosensitivity()
                ? 0.65f
                : 1.05f + Mathf.Sin(Time.time * 15f) * 0.18f
            : 0f;

        for (var index = 0; index < _repairWindows.Length; index++)
            _repairWindows[index].Update(
                _windowOpen,
                impactFlame,
                windowAlight,
                Mathf.Sin(_bouncePhase * 1.5f + index * 1.4f) * motion * 1.4f);

        var reversing = _driveSpeed < 0f;
        // Dust is off at speeds of 0.2 or below and fixed at 38 while spinning. Otherwise it rises
        // from 3 to 10 per second, capped at speed 5 (for example, speed 2.5 gives 6.5).
        var dust = speed > 0.2f
            ? spinning ? 38f : Mathf.Lerp(3f, 10f, speed / 5f)
            : 0f;
        foreach (var particles in _wheelDust)
        {
            if (reversing != _reversing)
            {
                var mount = particles.transform;
                // Swapping gear flips the direction the dust travels.
                mount.localRotation = Quaternion.LookRotation(new(
                    Mathf.Sign(mount.localPosition.x) * 0.22f,
                    0.37f,
                    reversing ? 1f : -1f));
            }
            var emission = particles.emission;
            emission.rateOverTime = dust;
            SetEmitting(particles, dust > 0f);
        }
        // Updated only after the loop, so every emitter compares against the same previous
        // direction.
        _reversing = reversing;

        // Volume is 0 up to speed 0.2 and reaches the 0.4 ceiling at 2.2. Pitch rises from 0.75 to
        // 1.16 by speed 5.
        var driveAmount = Mathf.InverseLerp(0.2f, 2.2f, speed);
        var target = Mathf.Lerp(0f, DriveVolumeMax, driveAmount);
        _driveLoop.volume = Mathf.MoveTowards(_driveLoop.volume, target, dt * DriveFadeSpeed);
        _driveLoop.pitch = Mathf.Lerp(0.75f, 1.16f, Mathf.Clamp01(speed / 5f));
        // Starts the loop only if a clip exists and stops it once the fade reaches silence.
        if (_driveLoop.volume > 0f && !_driveLoop.isPlaying && _driveLoop.clip != null)
            _driveLoop.Play();
        else if (_driveLoop.volume <= 0f && _driveLoop.isPlaying)
            _driveLoop.Stop();
    }

    /// <summary>
    /// Checking isEmitting lets callers pass the same state every frame without restarting the
    /// system. Stopping only halts emission, so live particles finish their lifetime.
    /// </summary>
    private static void SetEmitting(ParticleSystem particles, bool active)
    {
        if (active && !particles.isEmitting)
            particles.Play();
        else if (!active && particles.isEmitting)
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    public void SetSmoke(bool active)
    {
        // Repeated calls with the same state do nothing, so an active system is not restarted.
        if (_smoking == active)
            return;
        _smoking = active;
        if (active)
            _smoke.Play();
        else
            _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    public void RevEngine()
    {
        if (_engine.clip != null)
            _engine.Play();
    }

    public void StopEngine() => _engine.Stop();
    /// <summary>
    /// This does not reset the volume. The next UpdateBody with a nonzero volume will start the
    /// loop again.
    /// </summary>
    public void StopDriveLoop()
    {
        _driveLoop.Stop();
    }

    /// <summary>
    /// Builds a sixth-of-a-second mono tone (3675 samples at 22050 Hz) and caches it for all
    /// instances.
    /// </summary>
    private static AudioClip ReverseBeepClip()
    {
        if (_fallbackReverseBeep != null)
            return _fallbackReverseBeep;
        const int sampleRate = 22050;
        var data = new float[sampleRate / 6];
        for (var sample = 0; sample < data.Length; sample++)
        {
            // A linear ramp over the first and last 180 samples, about 8 ms each, so the tone
            // starts and ends without clicks.
            var envelope = Mathf.Clamp01(
                Mathf.Min(sample, data.Length - sample - 1) / 180f);
            data[sample] = Mathf.Sin(2f * Mathf.PI * 1050f * sample / sampleRate) *
                envelope;
        }
        _fallbackReverseBeep = AudioClip.Create(
            "TalbeNo reverse beep",
            data.Length,
            1,
            sampleRate,
            false);
        _fallbackReverseBeep.SetData(data, 0);
        return _fallbackReverseBeep;
    }

    /// <summary>
    /// Needs no clip check, because the source gets either the template clip or the generated tone.
    /// </summary>
    public void PlayReverseBeep() => _reverseBeep.Play();

    public void PlayBrakes()
    {
        if (_brakes.clip != null)
            _brakes.Play();
    }

    public void PlayCoupler()
    {
        if (_coupler.clip != null)
            _coupler.Play();
    }

    /// <summary>
    /// Picks the heavy or medium sound set and does nothing if that set is missing or empty.
    /// </summary>
    public void PlayImpact(Vector3 contact, bool heavy, bool engineDestroyed = false)
    {
        var impact = heavy ? _heavyImpact : _mediumImpact;
        if (impact?.Sounds?.Length > 0)
            impact.Play(
                contact,
                engineDestroyed ? 1f : ImpactVolumeMultiplier,
                1f,
                1f,
                1f);
    }
}
