namespace Lornetia.Shared.Models
{
    /// <summary>
    /// The version of the launcher and the program, which ship together. A test-channel build
    /// defines TEST_CHANNEL; it then uses the test update folder and its own single-instance names.
    /// </summary>
    public static class AppVersion
    {
        public const string Current = "2.0.2";

#if TEST_CHANNEL
        public static readonly bool IsTestChannel = true;
#else
        public static readonly bool IsTestChannel = false;
#endif

        public static string ChannelSuffix
        {
            get { return IsTestChannel ? " 测试版" : ""; }
        }
    }
}
