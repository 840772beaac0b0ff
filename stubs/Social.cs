// Stand-in for the games sign-in service behind UnityEngine.Social: there is no account here. The
// local user signs in, and each report prints one line with its id and value and answers true.
using System;

namespace UnityEngine
{
    public static class Social
    {
        public static LocalUser localUser { get; } = new LocalUser();

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            Console.WriteLine($"achievement {achievementID}: {progress}");
            callback(true);
        }

        public static void ReportScore(long score, string board, Action<bool> callback)
        {
            Console.WriteLine($"leaderboard {board}: {score}");
            callback(true);
        }
    }

    public class LocalUser
    {
        public bool authenticated { get; private set; }

        public void Authenticate(Action<bool> callback)
        {
            authenticated = true;
            callback(authenticated);
        }
    }
}
