// Stand-in for the game's player rig types (Il2CppSLZ.Marrow, .Marrow.Warehouse, .VRMK): the rig
// manager with its physics rig, hands and controllers, the avatar and the avatar crate. The grip
// of a controller is whatever the host last set.
using System;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height = 1.8f;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class AvatarCrate : Il2CppObjectBase
    {
        public GameObject Prefab;

        // The game loads the prefab asynchronously; here it is already in memory.
        public void LoadAsset(Action<GameObject> loaded)
        {
            loaded(Prefab);
        }
    }

    public class AvatarCrateReference
    {
        public AvatarCrate Crate;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Hand : MonoBehaviour
    {
    }

    public class BaseController : MonoBehaviour
    {
        private bool _grip;

        public bool GetGripButton()
        {
            return _grip;
        }

        // The host presses or releases the grip.
        public void SetGrip(bool held)
        {
            _grip = held;
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head;
        public Hand leftHand, rightHand;
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Il2CppSLZ.Marrow.Warehouse.AvatarCrateReference AvatarCrate;
    }
}
