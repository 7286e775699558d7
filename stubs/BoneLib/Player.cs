// Stand-in for BoneLib.Player: where the mod finds the player's rig, avatar and controllers. The
// host points it at the scene it builds.
using Il2CppSLZ.Marrow;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }

        public static BaseController LeftController { get; set; }

        public static BaseController RightController { get; set; }

        public static Il2CppSLZ.VRMK.Avatar Avatar => RigManager != null ? RigManager.avatar : null;
    }
}
