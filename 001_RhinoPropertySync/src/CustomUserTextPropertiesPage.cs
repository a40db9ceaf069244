using Rhino.DocObjects;
using Rhino.UI;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RhinoPropertySync
{
    /// <summary>
    /// Object Properties page shown for objects named <see cref="LinkedObjectName"/>.
    /// It hosts the custom properties panel for the selected linked objects.
    /// </summary>
    public class CustomUserTextPropertiesPage : ObjectPropertiesPage
    {
        /// <summary>
        /// Object name used to identify objects that should display the custom Properties page.
        /// </summary>
        public const string LinkedObjectName = "GH_Facet Facade";

        /// <summary>
        /// One panel instance is created per page and reused for every selection update.
        /// </summary>
        private readonly CustomPropertiesPanelControl _panelControl;

        /// <summary>
        /// Initializes a new instance of the CustomUserTextPropertiesPage class.
        /// </summary>
        public CustomUserTextPropertiesPage()
        {
            _panelControl = new CustomPropertiesPanelControl();
        }

        /// <summary>Tab title: "Facet Facade".</summary>
        public override string EnglishPageTitle => "Facet Facade";

        /// <summary>Panel content.</summary>
        public override object PageControl => _panelControl;

        /// <summary>Page position in the Properties panel.</summary>
        public override int Index => -1;

        /// <summary>Icon for the page from the embedded icon resource; falls back to the default icon.</summary>
        public override Icon PageIcon(Size sizeInPixels)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Facet.Facet_Icon  32x32.ico"))
                {
                    return stream != null ? new Icon(stream, sizeInPixels) : base.PageIcon(sizeInPixels);
                }
            }
            catch { return base.PageIcon(sizeInPixels); }
        }

        /// <param name="e">Context including the selected objects.</param>
        /// <returns>True if any selected object is linked.</returns>
        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
        {
            RhinoObject[] selectedObjects = e?.Objects;
            if (selectedObjects == null || selectedObjects.Length == 0) return false;
            // The page is shown when at least one selected object carries the exact name; the
            // comparison is case-sensitive.
            return selectedObjects.Any(o => o.Attributes.Name == LinkedObjectName);
        }

        /// <param name="e">Page event args.</param>
        /// <summary>Update the panel to the linked objects in the selection.</summary>
        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            // Filter to linked objects only.
            RhinoObject[] objArr = SelectedObjects?.Where(o => o.Attributes.Name == LinkedObjectName).ToArray() ?? Array.Empty<RhinoObject>();

            _panelControl.UpdateUiFromObjects(objArr);
            base.UpdatePage(e);
        }
    }
}
