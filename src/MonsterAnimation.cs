/*
 * Drives the monster's Animator from a PlayableGraph built in Configure. The graph feeds six clip
 * playables, one per state, into a mixer. Update stays idle until Configure has succeeded with an
 * Animator and settings. Each frame it maps the Chaser's flags to a state index and restarts that
 * clip when the state changes. It then eases every mixer weight toward the chosen input.
 * OnDestroy, or a repeat Configure, destroys the graph.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

[Serializable]
public class MonsterAnimationSettings
{
    /// <summary>
    /// Any clip may be left empty; Configure fills empty slots from the others.
    /// </summary>
    public AnimationClip idle;
    public AnimationClip run;
    [Tooltip("Blue monster: running around the player.")]
    public AnimationClip circle;
    [Tooltip("Blue monster: standing in front before the attack.")]
    public AnimationClip prepareAttack;
    public AnimationClip attack;
    public AnimationClip recover;
    /// <summary>
    /// Zero switches states instantly; larger values slow the mixer blend.
    /// </summary>
    [Min(0f)] public float transitionTime = 0.15f;
    [Min(0.01f)] public float playbackSpeed = 1f;
}

/// <summary>
/// Plays the monster's AnimationClips through Unity's Playables API.
/// The clip to play is chosen from the chaser's state and blended over the transition time.
/// </summary>
[DefaultExecutionOrder(100)]
public class MonsterAnimation : MonoBehaviour
{
    // Indexes: 0 Idle, 1 Run, 2 Circle, 3 Prepare, 4 Attack, 5 Recover.
    private readonly AnimationClipPlayable[] players = new AnimationClipPlayable[6];
    private readonly AnimationClip[] clips = new AnimationClip[6];
    /// <summary>
    /// Marks slots whose clip is a substitute with no better choice; they play at speed 0, so they
    /// hold the first frame of that clip.
    /// </summary>
    private readonly bool[] holdPose = new bool[6];
    private MonsterAnimationSettings settings;
    private Chaser chaser;
    private PlayableGraph graph;
    private AnimationMixerPlayable mixer;
    /// <summary>
    /// -1 means no state has been picked yet, so the first pick snaps instead of blending.
    /// </summary>
    private int current = -1;

    public void Configure(Chaser owner, MonsterAnimationSettings animations)
    {
        Animator animator = GetComponentInChildren<Animator>();
        // On failure nothing is built and Update keeps returning early.
        if (animator == null || animations == null) return;

        settings = animations;
        chaser = owner;
        clips[0] = settings.idle;
        clips[1] = settings.run;
        clips[2] = settings.circle;
        clips[3] = settings.prepareAttack;
        clips[4] = settings.attack;
        clips[5] = settings.recover;
        holdPose[0] = settings.idle == null;
        // Prepare and recover fall back to idle first, so they are frozen only when idle is
        // missing too.
        holdPose[3] = settings.prepareAttack == null && settings.idle == null;
        holdPose[5] = settings.recover == null && settings.idle == null;
        // First assigned clip in index order, used for slots still empty after the preferred
        // substitutions.
        AnimationClip fallback = Array.Find(clips, clip => clip != null);
        if (fallback == null) return;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] == null)
                clips[i] = i == 2 || i == 4 ? settings.run : settings.idle;
        for (int i = 0; i < clips.Length; i++) if (clips[i] == null) clips[i] = fallback;  // else null-ref

        // Configuring again replaces the previous graph rather than keeping two alive.
        if (graph.IsValid()) graph.Destroy();

        // root motion would drift the body relative
        // to patrol/attack targets.
        animator.applyRootMotion = false;
        // The graph keeps animating even when the renderer is off screen.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        graph = PlayableGraph.Create(name + " animations");
        // Graph time follows scaled game time, so pausing via timeScale freezes the animation.
        graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        mixer = AnimationMixerPlayable.Create(graph, clips.Length);
        for (int i = 0; i < clips.Length; i++)
        {
            players[i] = AnimationClipPlayable.Create(graph, clips[i]);
            players[i].SetApplyFootIK(false);
            graph.Connect(players[i], 0, mixer, i);
        }
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "Monster", animator);
        output.SetSourcePlayable(mixer);
        CharacterAnimation playerAnimation = GetComponent<CharacterAnimation>();
        if (playerAnimation != null) playerAnimation.enabled = false;
        current = -1;
        graph.Play();
    }

    private void Update()
    {
        if (!graph.IsValid() || chaser == null) return;
        // Later checks override earlier ones, giving priority attack > prepare > recover > circle
        // > run/idle; e.g. preparing while recovering picks 3.
        int wanted = chaser.AnimationSpeed > 0.1f ? 1 : 0;
        if (chaser.AnimationPhase == 1) wanted = 2;
        if (chaser.IsRecovering) wanted = 5;
        if (chaser.IsPreparingAttack) wanted = 3;  // overrides circle and recover
        if (chaser.AnimationPhase == 2 && chaser.IsCharging) wanted = 4;

        if (wanted != current)
        {
            // A newly chosen state always starts from its first frame, while the old clip keeps
            // playing as it fades.
            players[wanted].SetTime(0.0);
            // The first pick gets full weight at once instead of fading in from all-zero weights.
            if (current < 0) mixer.SetInputWeight(wanted, 1f);
            current = wanted;
        }

        // With 0.15 s and dt 1/60, blend ≈ 0.105 per frame, reaching about 63% of a transition in
        // 0.15 s.
        float blend = settings.transitionTime <= 0f ? 1f :
            1f - Mathf.Exp(-Time.deltaTime / settings.transitionTime);
        for (int i = 0; i < clips.Length; i++)
        {
            players[i].SetSpeed(holdPose[i] ? 0d : settings.playbackSpeed);
            // Only idle, run and circle are wrapped, e.g. 2.3 s on a 1.0 s clip becomes 0.3 s;
            // zero-length clips skip the modulo.
            if (i <= 2 && clips[i].length > 0f && players[i].GetTime() >= clips[i].length)
                players[i].SetTime(players[i].GetTime() % clips[i].length);
            // Every weight moves the same fraction toward targets that sum to 1, so once the first
            // pick sets the sum to 1 it stays 1.
            mixer.SetInputWeight(i, Mathf.Lerp(mixer.GetInputWeight(i), i == current ? 1f : 0f, blend));
        }
    }

    private void OnDestroy()
    {
        if (graph.IsValid()) graph.Destroy();
    }
}
