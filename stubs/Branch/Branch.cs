// Stand-in for the Branch Xamarin SDK (BranchXamarinSDK, Branch.Forms.Plugin.Abstractions): no deep-link
// session exists here, so the last referring parameters are empty unless a test sets them.
using System.Collections.Generic;

namespace BranchXamarinSDK
{
    public class Branch
    {
        private static readonly Branch instance = new Branch();

        public static Branch GetInstance() => instance;

        /// <summary>What GetLastReferringParams returns (settable by tests).</summary>
        public static Dictionary<string, object> LastReferringParams { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> GetLastReferringParams() => LastReferringParams ?? new Dictionary<string, object>();
    }
}

namespace Branch.Forms.Plugin.Abstractions
{
    internal static class NamespaceMarker { }
}
