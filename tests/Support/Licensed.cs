// Test support: begins a test behind the licence check by the test's own call. It puts the plug-in's
// LicenseManager into its licensed state through reflection on its private state, and restores the
// previous state when disposed. Nothing in the product, the stand-ins or the start does this.
using System;
using System.Reflection;

namespace Facet.Tests.Support
{
    internal sealed class Licensed : IDisposable
    {
        private static readonly Type ManagerType = typeof(Facet.FacetPlugin).Assembly.GetType("RhinoPropertySync.Licensing.LicenseManager", true);
        private static readonly FieldInfo StateField = ManagerType.GetField("_state", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly object _manager;
        private readonly object _previous;

        public Licensed()
        {
            _ = TestHost.Core; // the licence client reads its server setting once, when the host starts
            _manager = ManagerType.GetField("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            _previous = StateField.GetValue(_manager);
            StateField.SetValue(_manager, Enum.Parse(StateField.FieldType, "Licensed"));
            // A release still pending from a closed document would put the state back mid-test.
            var release = ManagerType.GetField("_releaseTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            (release.GetValue(_manager) as IDisposable)?.Dispose();
            release.SetValue(_manager, null);
        }

        public void Dispose() => StateField.SetValue(_manager, _previous);
    }
}
