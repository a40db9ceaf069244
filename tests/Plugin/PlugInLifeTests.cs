using System;
using Facet.Tests.Support;
using Rhino;
using Rhino.UI;
using Xunit;

namespace Facet.Tests.Plugin
{
    public class PlugInLifeTests
    {
        [Fact]
        public void Load_RegistersBothPanels_TheyOpenByTheirIds()
        {
            _ = TestHost.Core;
            foreach (var type in new[] { typeof(RhinoPropertySync.MainDockablePanel), typeof(RhinoPropertySync.Solar.SolarPanel) })
            {
                Panels.OpenPanel(type.GUID);
                Assert.True(Panels.IsPanelVisible(type.GUID), type.Name);
            }
            Assert.True(RhinoApp.RunScript("FacetRestoreToolbar", false));
        }
    }
}
