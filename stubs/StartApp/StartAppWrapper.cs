// Stand-in for the StartApp ad plug-in (StartApp.StartAppWrapper): no ad is ever loaded or shown.
namespace StartApp
{
    public static class StartAppWrapper
    {
        public static void init()
        {
        }

        public static void loadAd()
        {
        }

        public static void showAd()
        {
        }

        /// <summary>Always false: no ad handled the back key, so the game does what it does without one.</summary>
        public static bool onBackPressed(string gameObjectName)
        {
            return false;
        }
    }
}
