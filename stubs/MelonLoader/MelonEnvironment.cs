// Stand-in for MelonLoader.Utils.MelonEnvironment: only the UserData folder, which the host
// sets (tests point it at a temporary folder).
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string _userDataDirectory;

        // Until the host sets it, this is UserData under the current directory, as MelonLoader
        // keeps it beside the game.
        public static string UserDataDirectory
        {
            get { return _userDataDirectory ?? Path.Combine(Directory.GetCurrentDirectory(), "UserData"); }
            set { _userDataDirectory = value; }
        }
    }
}
