// Stand-in for MelonLoader's MelonMod base class and the MelonInfo and MelonGame assembly
// attributes. The host reads MelonInfo from the mod's assembly, creates SystemType and calls
// the overrides below the way MelonLoader does each frame.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
        }

        // The MelonMod subclass the host creates.
        public Type SystemType { get; }
    }

    // The game filter; null developer and name mean any game.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
        }
    }
}
