namespace UnityEngine
{
    public static class Screen
    {
        public static int  width => IxnoDor.Boot.ScreenSize.X;
        public static int height => IxnoDor.Boot.ScreenSize.Y;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Does nothing; width and height always come from IxnoDor.Boot.ScreenSize.
        /// </summary>
        public static void SetResolution(int w, int h, bool full) { }
    }
}
