// Stand-in for the HIMSA.Noah.CommonUtil library, which cannot be had: only the members the
// tool calls.
namespace HIMSA.Noah.CommonUtil
{
    using System.Globalization;
    using System.Threading;

    public static class Text
    {
        /// <summary>
        /// Sets the UI culture of this thread to the culture with the given LCID.
        /// </summary>
        public static void SetLanguage(int lcid)
        {
            CultureInfo.CurrentUICulture = new CultureInfo(lcid);
        }
    }

    public static class Common
    {
        /// <summary>
        /// The reason for a network test.
        /// </summary>
        public enum NetPerfReason { }

        /// <summary>
        /// Opens or creates a named mutex under Global\, so it holds across processes and sessions.
        /// </summary>
        public static Mutex MutexSessionIndepend(bool initiallyOwned, string name, ref bool createdNew)
        {
            return new Mutex(initiallyOwned, @"Global\" + name, out createdNew);
        }
    }
}
