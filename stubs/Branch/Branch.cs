// Stand-in for the Branch Xamarin SDK (BranchXamarinSDK, Branch.Forms.Plugin.Abstractions): no deep-link
// service exists here. The session that BranchAndroid.Init starts completes at once with the parameters of the
// link that opened the app (Branch.OpenedWithLink, which the device sets), or with none.
using System.Collections.Generic;

namespace BranchXamarinSDK
{
    public interface IBranchSessionInterface
    {
        void InitSessionComplete(Dictionary<string, object> data);

        void SessionRequestError(BranchError error);
    }

    public class BranchError
    {
    }

    public class Branch
    {
        private static readonly Branch instance = new Branch();

        private Dictionary<string, object> lastReferringParams = new Dictionary<string, object>();

        public static Branch GetInstance() => instance;

        /// <summary>The parameters of the link that opens the app at its next start (null: opened without a link).</summary>
        public static Dictionary<string, object> OpenedWithLink { get; set; }

        public Dictionary<string, object> GetLastReferringParams() => lastReferringParams;

        internal void InitSession(IBranchSessionInterface callback)
        {
            lastReferringParams = OpenedWithLink ?? new Dictionary<string, object>();
            OpenedWithLink = null;
            callback.InitSessionComplete(lastReferringParams);
        }
    }

    public static class BranchAndroid
    {
        public static void Init(object activity, string branchKey, IBranchSessionInterface callback)
        {
            Branch.GetInstance().InitSession(callback);
        }
    }
}

namespace Branch.Forms.Plugin.Abstractions
{
    internal static class NamespaceMarker { }
}
