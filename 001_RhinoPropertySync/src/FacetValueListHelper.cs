using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace RhinoPropertySync
{
    /// <summary>
    /// Populates a Grasshopper Value List that is feeding a Facet component's string parameter,
    /// using the component's own property names as the options.
    /// </summary>
    internal static class FacetValueListHelper
    {
        /// <summary>
        /// If the given parameter is fed by one or more Value Lists, repopulate each of them
        /// with the supplied options - but only when the list is in its untouched default state
        /// (no item holds a quoted value). This makes the option list act like a real dropdown:
        /// populate once when the list is fresh, and never overwrite user edits afterwards.
        /// </summary>
        public static void PopulateIfFresh(IGH_Param parameter, IReadOnlyList<string> options)
        {
            if (parameter == null)
            {
                return;
            }

            foreach (IGH_Param source in parameter.Sources)
            {
                if (source is GH_ValueList valueList)
                {
                    PopulateListIfFresh(valueList, options);
                }
            }
        }

        /// <summary>
        /// Repopulates a value list with the given options when it is still in the untouched default
        /// state (no item holds a quoted value). Needed when a boolean is the trigger that produces a changed
        /// options list - otherwise the list only gets populated when it is first pasted, so turning
        /// the boolean on later never refreshes the dropdown.
        /// </summary>
        public static void PopulateListIfFresh(GH_ValueList valueList, IReadOnlyList<string> options)
        {
            // An empty or null option set leaves the list untouched, so it is never cleared to
            // nothing.
            if (valueList == null || options == null || options.Count == 0)
            {
                return;
            }

            if (!IsFreshDefaultList(valueList))
            {
                return;
            }

            valueList.ListItems.Clear();
            foreach (string option in options)
            {
                // The expression must be a quoted string literal for the list to output text.
                // Embedded quotes are stripped so the literal stays well formed, which means an
                // option containing quotes outputs text that differs from its name.
                valueList.ListItems.Add(new GH_ValueListItem(option, "\"" + option.Replace("\"", "") + "\""));
            }

            // This check guards against a list that ends up empty, because SelectItem(0) needs at
            // least one item.
            if (valueList.ListItems.Count > 0)
            {
                // select the first item
                valueList.SelectItem(0);
            }

            valueList.ExpireSolution(true);
        }

        private static bool IsFreshDefaultList(GH_ValueList valueList)
        {
            // "Fresh" = untouched default: none of the items hold a custom value, i.e. no expression
            // contains a quoted text. This lets refresh re-run at any point before the list is
            // populated with real options.
            foreach (GH_ValueListItem item in valueList.ListItems)
            {
                // A list counts as fresh only while no expression holds a double quote. Every item
                // written by this class is quoted, so once it has populated a list, later sweeps
                // treat that list as user-owned.
                if (item.Expression != null && item.Expression.Contains("\""))
                {
                    return false;
                }
            }
            return true;
        }

        // -------------------------------------------------------------------
        // Material feedback: many-to-one supported, priced materials only
        // -------------------------------------------------------------------

        /// <summary>A value list feeds a Material input when one of its recipients is named “Material” and lives on Facet.</summary>
        internal static bool FeedsMaterialInput(GH_ValueList valueList)
        {
            foreach (IGH_Param recipient in valueList.Recipients)
            {
                if (recipient == null)
                {
                    continue;
                }
                // Leading dots and hashes are stripped so decorated nicknames such as ".Material"
                // still match. ReapplyMaterial only trims, so it does not strip them.
                string name = (recipient.NickName ?? "").Trim().TrimStart('.', '#').Trim();
                if (!name.Equals("Material", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // 2.3.228: the Material input may live on Facet Element, Facet Transparency
                // or inside a Bake Preview cluster.
                object owner = recipient.Attributes?.GetTopLevel?.DocObject;
                if (owner is FacetElementComponent || owner is FacetTransparencyComponent)
                {
                    return true;
                }
                if (owner is Grasshopper.Kernel.Special.GH_Cluster policyCluster
                    && policyCluster.NickName != null
                    && policyCluster.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Recursive sweep so Bake Preview and nested clusters are covered with the Facet components inside them.</summary>
        internal static void SyncMaterialLists(GH_Document doc, int depth)
        {
            // The depth limit of 5 stops the recursion through nested cluster documents.
            if (doc == null || depth > 5)
            {
                return;
            }
            // The Facet check applies only at the top level. Nested cluster documents are always
            // swept once the outer document qualifies.
            if (depth == 0 && !IsFacetScript(doc))
            {
                return;
            }
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                if (obj is GH_ValueList vl)
                {
                    // Material takes priority: a list that feeds both a Material input and a
                    // Quantity component is treated only as a material list.
                    if (FeedsMaterialInput(vl))
                    {
                        SyncMaterialList(vl);
                    }
                    else if (FeedsQuantityNameInput(vl))
                    {
                        SyncQuantityNameList(vl);
                    }
                }
                else if (obj is GH_Cluster cluster)
                {
                    if (cluster.NickName != null && cluster.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                    {
                        SyncClusterColor(cluster);
                    }
                    try
                    {
                        // Each cluster's inner document is swept one level deeper.
                        SyncMaterialLists(cluster.Document(""), depth + 1);
                    }
                    catch
                    {
                        // tolerate proxies without a reachable cluster document
                    }
                }
            }
        }

        internal static bool IsFacetScript(GH_Document doc)
        {
            if (doc == null)
            {
                return false;
            }
            foreach (IGH_DocumentObject obj in doc.Objects)
            {
                if (obj is FacetElementComponent || obj is FacetQuantityComponent || obj is FacetTransparencyComponent)
                {
                    return true;
                }
                // 2.3.228: also accept the Bake Preview cluster.
                if (obj is Grasshopper.Kernel.Special.GH_Cluster gc && gc.NickName != null
                    && gc.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Applies the list's selected material to the Bake Preview clusters whose Material input it feeds.</summary>
        internal static void ReapplyMaterial(GH_ValueList valueList)
        {
            try
            {
                foreach (IGH_Param recipient in valueList.Recipients)
                {
                    string name = (recipient?.NickName ?? "").Trim();
                    if (!name.Equals("Material", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!(recipient.Attributes?.GetTopLevel?.DocObject is GH_Cluster cluster)
                        || cluster.NickName == null
                        || !cluster.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string text = valueList.ListItems.Find(i => i.Selected)?.Name?.Trim();
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Recording the material here means the next SyncClusterColor sweep sees
                        // no change and does not apply the same material a second time.
                        LastClusterMaterial[cluster.InstanceGuid] = text;
                        ApplyMaterialToCluster(cluster, text);
                    }
                }
            }
            catch
            {
            }
        }

        private static readonly Dictionary<Guid, string> LastClusterMaterial = new Dictionary<Guid, string>();

        private static void SyncClusterColor(GH_Cluster cluster)
        {
            try
            {
                string material = FacetPreview.ClusterMaterialName(cluster);
                if (string.IsNullOrEmpty(material))
                {
                    return;
                }
                // An unseen cluster leaves previous null, and that null is what marks the first
                // sight below.
                LastClusterMaterial.TryGetValue(cluster.InstanceGuid, out var previous);
                if (string.Equals(previous, material, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                LastClusterMaterial[cluster.InstanceGuid] = material;
                // The first sight of a cluster only records its material, so loading a document
                // never overwrites swatches or sliders. Colour and thickness are pushed only when
                // the material changes between sweeps.
                if (previous == null)
                {
                    return; // first sight: record only
                }
                ApplyMaterialToCluster(cluster, material);
            }
            catch
            {
            }
        }

        private static void ApplyMaterialToCluster(GH_Cluster cluster, string material)
        {
            try
            {
                // 2.3.246: one color source - FacadeRateLibrary.
                var own = FacetSettings.ApplyMaterialColor ? FacadeRateLibrary.ColorOf(material) : (System.Drawing.Color?)null;
                // When ApplyMaterialColor is off, color is null and the swatches are left alone,
                // but an assembly thickness is still pushed.
                System.Drawing.Color? color = own;
                if (color.HasValue)
                {
                    foreach (IGH_Param inner in cluster.Params.Input)
                    {
                        string innerName = (inner.NickName ?? "").Trim();
                        if (!innerName.Equals("ObjectColor", StringComparison.OrdinalIgnoreCase)
                            && !innerName.Equals("Color", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Only a colour swatch wired directly as the first source is updated. Any
                        // other source leaves that input unchanged.
                        if (inner.Sources.Count > 0 && inner.Sources[0] is GH_ColourSwatch swatch)
                        {
                            swatch.SwatchColour = color.Value;
                            swatch.ExpireSolution(true);
                        }
                    }
                }
                // Assembly materials carry their thickness: push it to the cluster's Thickness slider.
                if (material.IndexOf("Assembly", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    PushAssemblyThickness(cluster, material);
                }
            }
            catch
            {
            }
        }

        private static void PushAssemblyThickness(GH_Cluster cluster, string material)
        {
            double? thickness = FacadeRateLibrary.ThicknessOf(material);
            // A missing, zero or negative thickness pushes nothing.
            if (!thickness.HasValue || thickness.Value <= 0)
            {
                return;
            }
            // Library values are converted from metres into model units.
            Rhino.UnitSystem model = Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Meters;
            // RhinoMath.UnitScale(model, Meters) gives metres per model unit, so dividing the
            // library value in metres converts it to model units. For example, in millimetres the
            // scale is 0.001 and a 0.3 m thickness becomes 300.
            double perMetre = Rhino.RhinoMath.UnitScale(model, Rhino.UnitSystem.Meters);
            // A zero or negative scale would divide badly, so it falls back to 1, which treats the
            // model as if it were in metres.
            if (perMetre <= 0)
            {
                perMetre = 1;
            }
            double value = thickness.Value / perMetre;
            var slider = FindThicknessSlider(cluster);
            if (slider == null)
            {
                Rhino.RhinoApp.WriteLine($"Facet: no thickness slider found upstream of '{cluster.NickName}' (a slider whose name ends with 'Thickness') - set the assembly thickness ({value:0.###}) manually.");
                return;
            }
            decimal dec = (decimal)value;
            // The value is still set when it falls outside the slider's domain, and it is left to
            // the slider to clamp. The warning only tells the user to widen the range.
            if (dec < slider.Slider.Minimum || dec > slider.Slider.Maximum)
            {
                // An assembly's thickness is reference data: warn so the slider gets widened.
                Rhino.RhinoApp.WriteLine($"Facet: the Thickness slider's domain clamps the assembly thickness {value:0.###} - widen the slider's min/max.");
            }
            // An undo record is made first so the user can revert the pushed thickness.
            slider.RecordUndoEvent("Facet Assembly Thickness");
            slider.SetSliderValue(dec);
            slider.ExpireSolution(true);
        }

        /// <summary>Find a GH_NumberSlider feeding the cluster's Thickness input, following proxies.</summary>
        private static GH_NumberSlider FindThicknessSlider(GH_Cluster cluster)
        {
            // Prefer an input actually NAMED Thickness.
            foreach (IGH_Param inner in cluster.Params.Input)
            {
                string n = (inner.NickName ?? "").Trim().TrimStart('.', '#').Trim();
                if (n.Equals("Thickness", StringComparison.OrdinalIgnoreCase))
                {
                    // An input named Thickness accepts the first slider found upstream of it,
                    // whatever that slider is called.
                    var found = FindSliderUpstream(new[] { inner }, requireThicknessName: false);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            // Fallback: the nearest slider whose own name ends in Thickness.
            return FindSliderUpstream(cluster.Params.Input, requireThicknessName: true);
        }

        private static GH_NumberSlider FindSliderUpstream(IEnumerable<IGH_Param> starts, bool requireThicknessName)
        {
            var queue = new Queue<IGH_Param>();
            var seen = new HashSet<Guid>();
            foreach (var p in starts)
            {
                queue.Enqueue(p);
            }
            int guard = 0;
            // The guard caps the search at 250 dequeues, and the seen set skips params already
            // visited, so large or cyclic graphs still end.
            while (queue.Count > 0 && guard++ < 250)
            {
                IGH_Param param = queue.Dequeue();
                if (param == null || !seen.Add(param.InstanceGuid))
                {
                    continue;
                }
                foreach (IGH_Param source in param.Sources)
                {
                    if (source is GH_NumberSlider found)
                    {
                        if (!requireThicknessName)
                        {
                            return found;
                        }
                        string n = (found.NickName ?? "").Trim().TrimStart('.', '#').Trim();
                        if (n.EndsWith("Thickness", StringComparison.OrdinalIgnoreCase))
                        {
                            return found;
                        }
                        // When the name must end in Thickness, a slider that does not match is not
                        // searched past. The search moves on to the other sources.
                        continue;
                    }
                    // When a source belongs to a component, the search continues through all of
                    // that component's inputs rather than the output param itself. Any other
                    // source, such as a floating param or a proxy, is followed directly.
                    if (((source as IGH_DocumentObject)?.Attributes?.GetTopLevel?.DocObject) is GH_Component comp)
                    {
                        foreach (IGH_Param inner in comp.Params.Input)
                        {
                            queue.Enqueue(inner);
                        }
                    }
                    else
                    {
                        queue.Enqueue(source);
                    }
                }
            }
            return null;
        }

        private static void SyncMaterialList(GH_ValueList valueList)
        {
            var names = FacadeRateLibrary.MaterialNames();
            if (names == null || names.Count == 0)
            {
                return;
            }
            // Never populated (no quoted values): populate with the full list.
            if (IsFreshDefaultList(valueList))
            {
                PopulateListIfFresh(valueList, names);
                return;
            }
            string keep = null;
            foreach (GH_ValueListItem item in valueList.ListItems)
            {
                if (item.Selected)
                {
                    keep = item.Name;
                    break;
                }
            }
            var wanted = new List<string>(names);
            // A selection that is no longer among the priced names is kept as an extra last entry,
            // so the user's choice survives a library change.
            if (!string.IsNullOrEmpty(keep) && !ContainsIgnoreCase(wanted, keep))
            {
                wanted.Add(keep); // keep a custom / unpriced selection
            }
            // The names are compared in order and case-sensitively. Expiring on every sweep would
            // trigger another solution each time, even when nothing changed.
            if (HasExactNames(valueList, wanted))
            {
                return; // unchanged - avoid a needless expire
            }
            valueList.ListItems.Clear();
            int selectIndex = 0;
            for (int i = 0; i < wanted.Count; i++)
            {
                valueList.ListItems.Add(new GH_ValueListItem(wanted[i], "\"" + wanted[i].Replace("\"", "") + "\""));
                // The last case-insensitive match wins. If nothing was selected, keep is null and
                // the first item is selected.
                if (keep != null && wanted[i].Equals(keep, StringComparison.OrdinalIgnoreCase))
                {
                    selectIndex = i;
                }
            }
            valueList.SelectItem(selectIndex);
            valueList.ExpireSolution(true);
        }

        /// <summary>Value list feeding an input of a Facet Quantity component.</summary>
        private static bool FeedsQuantityNameInput(GH_ValueList valueList)
        {
            foreach (IGH_Param recipient in valueList.Recipients)
            {
                if ((recipient?.Attributes?.GetTopLevel?.DocObject) is FacetQuantityComponent)
                {
                    return true;
                }
            }
            return false;
        }

        private static void SyncQuantityNameList(GH_ValueList valueList)
        {
            if (IsFreshDefaultList(valueList))
            {
                PopulateListIfFresh(valueList, FacetQuantityComponent.QuantityNameOptions);
                return;
            }
            // 2.3.225: rename legacy area entries in place.
            bool changed = false;
            foreach (GH_ValueListItem item in valueList.ListItems)
            {
                // Names are matched with spaces removed and case ignored. For example, "reference
                // area" becomes "Facade Area". Names that already match their modern form stay
                // unchanged, so a second run does nothing.
                string canon = ModernQuantityName(item.Name);
                if (!string.Equals(canon, item.Name, StringComparison.Ordinal))
                {
                    item.Name = canon;
                    item.Expression = "\"" + canon.Replace("\"", "") + "\"";
                    changed = true;
                }
            }
            if (changed)
            {
                valueList.ExpireSolution(true);
            }
        }

        private static string ModernQuantityName(string name)
        {
            string key = (name ?? "").Replace(" ", "");
            if (key.Equals("ReferenceArea", StringComparison.OrdinalIgnoreCase) || key.Equals("FacadeArea", StringComparison.OrdinalIgnoreCase))
            {
                return "Facade Area";
            }
            return key.Equals("GlassArea", StringComparison.OrdinalIgnoreCase) ? "Glass Area" : name;
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            foreach (string item in list)
            {
                if (item.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasExactNames(GH_ValueList valueList, List<string> names)
        {
            if (valueList.ListItems.Count != names.Count)
            {
                return false;
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (!string.Equals(valueList.ListItems[i].Name, names[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
