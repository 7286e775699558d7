// Stand-in for the third-party DynamicBone physics-bone component that avatars carry, with the
// fields and methods the mod reaches by reflection. It does not simulate springs: each frame
// (LateUpdate, called by the host) the particles take their transforms' positions and are then
// written back to the transforms, so whatever a patch changes in between shows on the bones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public class Particle
    {
        public Transform m_Transform;
        public int m_ParentIndex = -1;
        public int m_ChildCount;
        public float m_Damping, m_Elasticity, m_Stiffness, m_Inert;
        public Vector3 m_Position, m_PrevPosition, m_EndOffset, m_InitLocalPosition;
        public Quaternion m_InitLocalRotation = Quaternion.identity;
    }

    public class ParticleTree
    {
        public Transform m_Root;
        public List<Particle> m_Particles = new List<Particle>();
    }

    public Transform m_Root;
    public float m_UpdateRate = 60f;
    public float m_Damping = 0.1f, m_Elasticity = 0.1f, m_Stiffness = 0.1f, m_Inert;
    public float m_BlendWeight = 1f;
    public bool m_IsPlayerBone = true, m_EnableSmoothing = true;
    // The game's colliders list also takes plain Unity colliders, which the mod adds.
    public List<Component> m_Colliders = new List<Component>();
    public DynamicBone m_MirrorReflectionBone;
    public bool m_IsMirrorClone;
    public List<ParticleTree> m_ParticleTrees = new List<ParticleTree>();

    public void LateUpdate()
    {
        if (m_ParticleTrees.Count == 0) SetupParticles();
        UpdateParticles();
        ApplyParticlesToTransforms();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupParticles()
    {
        m_ParticleTrees.Clear();
        if (m_Root == null) return;
        var tree = new ParticleTree { m_Root = m_Root };
        AddParticle(tree, m_Root, -1);
        m_ParticleTrees.Add(tree);
        UpdateParameters();
    }

    private static void AddParticle(ParticleTree tree, Transform t, int parentIndex)
    {
        var p = new Particle
        {
            m_Transform = t,
            m_ParentIndex = parentIndex,
            m_ChildCount = t.childCount,
            m_Position = t.position,
            m_PrevPosition = t.position,
            m_InitLocalPosition = t.localPosition,
            m_InitLocalRotation = t.localRotation
        };
        tree.m_Particles.Add(p);
        int index = tree.m_Particles.Count - 1;
        for (int i = 0; i < t.childCount; i++) AddParticle(tree, t.GetChild(i), index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateParameters()
    {
        foreach (ParticleTree tree in m_ParticleTrees)
            foreach (Particle p in tree.m_Particles)
            {
                p.m_Damping = m_Damping;
                p.m_Elasticity = m_Elasticity;
                p.m_Stiffness = m_Stiffness;
                p.m_Inert = m_Inert;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateParticles()
    {
        foreach (ParticleTree tree in m_ParticleTrees)
            foreach (Particle p in tree.m_Particles)
            {
                if (p.m_Transform == null) continue;
                p.m_PrevPosition = p.m_Position;
                p.m_Position = p.m_Transform.position;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyParticlesToTransforms()
    {
        foreach (ParticleTree tree in m_ParticleTrees)
            for (int i = 1; i < tree.m_Particles.Count; i++)
            {
                Particle p = tree.m_Particles[i];
                if (p.m_Transform != null) p.m_Transform.position = p.m_Position;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetParticlesPosition()
    {
        foreach (ParticleTree tree in m_ParticleTrees)
            foreach (Particle p in tree.m_Particles)
                if (p.m_Transform != null) p.m_Position = p.m_PrevPosition = p.m_Transform.position;
    }
}

// Stand-in for the physics-bone collider component; the mod only finds it by type name and links it
// into the bones' collider lists.
public class DynamicBoneCollider : MonoBehaviour
{
}
