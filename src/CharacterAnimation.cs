/*
 * Feeds an Animator's parameters from the movement state of the object it sits on, whether a
 * player (PlayerMovement with a Rigidbody) or a Chaser, once per frame in LateUpdate. BindAnimator
 * caches the controller's parameter names and types and is rerun before each use, rebuilding the
 * cache only when the Animator or its controller changes. Each write checks that cache first, so a
 * controller missing a parameter, or having it with another type, is left untouched.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives the Animator from movement state — attach to the player or a chaser.
/// If the player's Animator has no controller, "CharacterLocomotion" is loaded from
/// Resources. Parameters the controller lacks are skipped.
/// </summary>
[DisallowMultipleComponent]
public class CharacterAnimation : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

    [Min(0)]
    [SerializeField]
    private float blendTime = 0.12f;

    private PlayerMovement player;

    private Rigidbody body;

    private Chaser chaser;

    private static readonly int Speed = Animator.StringToHash("Speed");

    private static readonly int HasTorch = Animator.StringToHash("HasTorch");

    private static readonly int IsRunning = Animator.StringToHash("IsRunning");

    private static readonly int IsLunging = Animator.StringToHash("IsLunging");

    private static readonly int IsCharging = Animator.StringToHash("IsCharging");

    private static readonly int Attack = Animator.StringToHash("Attack");

    private static readonly int Phase = Animator.StringToHash("Phase");

    private static readonly int IsPreparingAttack = Animator.StringToHash("IsPreparingAttack");

    private static readonly int IsRecovering = Animator.StringToHash("IsRecovering");

    private readonly Dictionary<int, AnimatorControllerParameterType> parameters
        = new Dictionary<int, AnimatorControllerParameterType>();

    /// <summary>
    /// The Animator and controller the parameter cache was built for; a change in either triggers a
    /// rebuild.
    /// </summary>
    private Animator boundAnimator;

    private RuntimeAnimatorController boundController;

    private void Awake()
    {
        player = GetComponent<PlayerMovement>();
        body = GetComponent<Rigidbody>();
        chaser = GetComponent<Chaser>();
        BindAnimator();
    }

    private bool BindAnimator()
    {
        if (animator == null) animator = GetComponentInChildren<Animator>();
        if (animator == null) return false;
        // Only a player gets the fallback controller; other objects without one stay unbound.
        if (animator.runtimeAnimatorController == null && player != null)
            animator.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(
                "CharacterLocomotion");
        if (animator.runtimeAnimatorController == null) return false;
        if (boundAnimator == animator && boundController == animator.runtimeAnimatorController)
            return true;
        boundAnimator = animator;
        boundController = animator.runtimeAnimatorController;
        // Movement is driven by the root's Rigidbody — clip Motions don't move the model.
        animator.applyRootMotion = false;
        parameters.Clear();
        foreach (var parameter in animator.parameters)
            parameters[parameter.nameHash] = parameter.type;
        return true;
    }

    private bool Has(int id, AnimatorControllerParameterType type)
        => parameters.TryGetValue(id, out var found) && found == type;

    private void SetBool(int id, bool value)
    {
        if (Has(id, AnimatorControllerParameterType.Bool)) animator.SetBool(id, value);
    }

    private void LateUpdate()
    {
        // Rebinding every frame picks up an Animator or controller that is assigned later; frames
        // with no elapsed time are skipped, since the damped SetFloat needs a positive delta.
        if (!BindAnimator() || Time.deltaTime <= 0f) return;

        float speed = 0f;
        if (chaser != null)
        {
            // The chaser reports its own animation speed instead of its Rigidbody velocity.
            speed = chaser.AnimationSpeed;
        }
        else if (player != null && player.isActiveAndEnabled && body != null)
        {
            Vector3 v = body.linearVelocity;
            // Only horizontal speed counts, so jumping or falling does not drive the walk blend.
            speed = new Vector2(v.x, v.z).magnitude;
        }
        if (Has(Speed, AnimatorControllerParameterType.Float))
            animator.SetFloat(Speed, speed, blendTime, Time.deltaTime);

        // Looked up every frame, so a torch added or removed later is noticed.
        var torch = player != null ? GetComponent<PlayerTorch>() : null;
        SetBool(HasTorch, torch != null && torch.IsLit);
        // The player uses its running flag; anything else counts as running above 6 m/s.
        SetBool(IsRunning, player != null ? player.IsRunning && speed > 0.1f : speed > 6f);
        SetBool(IsLunging, chaser != null && chaser.IsLunging);
        // Charging is shown only while the chaser is also in animation phase 2.
        SetBool(IsCharging, chaser != null && chaser.AnimationPhase == 2 && chaser.IsCharging);
        SetBool(IsPreparingAttack, chaser != null && chaser.IsPreparingAttack);
        SetBool(IsRecovering, chaser != null && chaser.IsRecovering);
        if (Has(Phase, AnimatorControllerParameterType.Int))
            animator.SetInteger(Phase, chaser != null ? chaser.AnimationPhase : 0);
    }

    /// <summary>Fires the one-shot attack trigger.</summary>
    public void PlayAttack()
    {
        if (BindAnimator() && Has(Attack, AnimatorControllerParameterType.Trigger))
            animator.SetTrigger(Attack);
    }
}
