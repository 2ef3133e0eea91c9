// Stand-in for UnityEngine's Application: only what this plug-in calls, in plain form.
using System;

namespace UnityEngine
{
    /// <summary>Quit asks the player to end: it raises quitting once, for the host to stop its frame loop.</summary>
    public static class Application
    {
        public static event Action quitting;
        static bool quit;
        public static void Quit()
        {
            if (quit) return;
            quit = true;
            quitting?.Invoke();
        }
    }
}
