// Stand-in for the game's CharacterAnimEvent: drives a character's animator each step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    Animator m_animator;
    Character m_character;

    void Start()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Here Update calls it with the frame time; the game calls CustomFixedUpdate once per physics
    /// step.
    /// </summary>
    void Update()
    {
        CustomFixedUpdate(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null || m_animator == null) return;
        m_animator.speed = m_character.IsDead() ? 0f : 1f;
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null && humanoid.m_currentAttack != null) m_animator.speed *= humanoid.m_currentAttack.m_animationSpeed;
    }
}
