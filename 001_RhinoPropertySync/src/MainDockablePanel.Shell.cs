using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace RhinoPropertySync
{
  public partial class MainDockablePanel : Panel, IPanel
  {
    // Beforehand shell: no section list, no Insights bar. The hero column
    // (the Select Surface(s) card over its caption) sits centered in the page.
    private void RenderNoSurfaceShell()
    {
      StackLayout column = NewHeroColumn();
      column.Items.Add(HeroCard(HeroGlyph.SurfaceOutline, "Select Surface(s)", "to apply the facade to",
        PickAndLinkSurfaces));
      column.Items.Add(new Panel { Height = 16 });
      // Any hint set earlier replaces the default caption; EnterCreatingState clears it back to
      // null.
      column.Items.Add(HeroCaption(_surfaceHint ?? "Supported inputs: open surfaces, extrusions, open polysurfaces"));

      // Shell first (menu stripe and top bar), then the hero column
      // centered in the page.
      TableLayout page = new TableLayout
      {
        Spacing = new Size(0, 0),
        Padding = new Padding(0),
      };
      page.Rows.Add(new TableRow(new TableCell(BuildMenuStripe(), true)));
      page.Rows.Add(new TableRow(new TableCell(new Divider { Height = 1 }, true)));
      page.Rows.Add(new TableRow(new TableCell(BuildTopBar(false), true)));
      page.Rows.Add(new TableRow(new TableCell(new Divider { Height = 1 }, true)));
      // Only this row scales vertically, so the hero column takes all remaining height while the
      // bars above keep their natural size.
      page.Rows.Add(new TableRow(new TableCell(CenterInPage(column), true)) { ScaleHeight = true });
      Content = page;
    }

    // Stack column for the hero card + caption.
    private static StackLayout NewHeroColumn()
    {
      return new StackLayout { Orientation = Orientation.Vertical, HorizontalContentAlignment = HorizontalAlignment.Stretch, Spacing = 0, Width = HeroWidth };
    }

    // Centers the hero column in a white page.
    private static Control CenterInPage(Control column)
    {
      TableLayout wrapper = new TableLayout
      {
        Padding = new Padding(24, 32, 24, 32),
        Spacing = new Size(0, 0),
      };
      // The scaling empty rows and columns on each side center the fixed-width column both
      // horizontally and vertically.
      wrapper.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(new Panel(), false), new TableCell(new Panel(), true)) { ScaleHeight = true });
      wrapper.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(column, false), new TableCell(new Panel(), true)));
      wrapper.Rows.Add(new TableRow(new TableCell(new Panel(), true), new TableCell(new Panel(), false), new TableCell(new Panel(), true)) { ScaleHeight = true });
      return new Panel { BackgroundColor = Colors.White, Content = wrapper };
    }

    // Centered, word-wrapped caption under a hero card.
    private static Label HeroCaption(string text)
    {
      return new Label
      {
        Text = text,
        Font = new Font(FontFamilies.Sans, 10f, FontStyle.None, FontDecoration.None),
        TextColor = HeroMutedColor,
        TextAlignment = TextAlignment.Center,
        Wrap = WrapMode.Word,
        Width = HeroWidth,
      };
    }

    // Hero tile: the element glyph and the main word on a white card, the
    // subtitle beneath it in a smaller face; hover adds a light warmth.
    private static Drawable HeroCard(HeroGlyph glyph, string title, string subtitle, Action onClick)
    {
      Drawable card = new Drawable { Size = new Size(HeroWidth, HeroWidth), Cursor = Cursors.Pointer };
      bool hover = false;
      card.Paint += (s, e) =>
      {
        Graphics gfx = e.Graphics;
        gfx.AntiAlias = true;
        // The path is inset by 0.75 px so the 1.5 px hover border is not cut off at the control
        // edge.
        IGraphicsPath card_path = GraphicsPath.GetRoundRect(new RectangleF(0.75f, 0.75f, card.Width - 1.5f, card.Height - 1.5f), 16);

        gfx.FillPath(hover ? HeroCardFillHover : HeroCardFill, card_path);
        gfx.DrawPath(new Pen(hover ? HeroCopper : HeroCardBorder, hover ? 1.5f : 1f), card_path);

        float cx = card.Width / 2f;
        // The element glyph: a four-square grid or a dashed rounded square,
        // in copper.
        if (glyph == HeroGlyph.GalleryGrid)
        {
          // Four-square glyph, the top-left cell filled.
          float grid = cx - 40.5f;
          for (int row = 0; row < 2; row++)
          {
            for (int col = 0; col < 2; col++)
            {
              IGraphicsPath cell = GraphicsPath.GetRoundRect(
                new RectangleF(grid + col * 45, 68 + row * 45, 36, 36), 5);
              if (row == 0 && col == 0)
                gfx.FillPath(HeroCopper, cell);
              else
                gfx.DrawPath(new Pen(HeroCopper, 1.5f), cell);
            }
          }
        }
        else
        {
          // Surface glyph: a dashed rounded square.
          RectangleF outline = new RectangleF(cx - 37, 72, 74, 74);
          IGraphicsPath arc = GraphicsPath.GetRoundRect(outline, 6);
          gfx.DrawPath(new Pen(HeroCopper, 2f) { DashStyle = DashStyles.Dash }, arc);
        }

        Font titleFont = new Font(FontFamilies.Sans, 17f, FontStyle.Bold, FontDecoration.None);
        SizeF tsz = gfx.MeasureString(titleFont, title);
        // The title baseline sits at a fixed 181 px, below both glyphs. The subtitle is placed 6
        // px under the measured title height.
        gfx.DrawText(titleFont, HeroTitleColor, new PointF(cx - tsz.Width / 2f, 181), title);

        if (!string.IsNullOrEmpty(subtitle))
        {
          Font subFont = new Font(FontFamilies.Sans, 10f, FontStyle.None, FontDecoration.None);
          SizeF ssz = gfx.MeasureString(subFont, subtitle);
          gfx.DrawText(subFont, HeroMutedColor, new PointF(cx - ssz.Width / 2f, 181 + tsz.Height + 6), subtitle);
        }
      };
      card.MouseEnter += (s, e) => { hover = true; card.Invalidate(); };
      card.MouseLeave += (s, e) => { hover = false; card.Invalidate(); };
      card.MouseDown += (s, e) =>
      {
        // Only the primary button triggers the action; other buttons are left unhandled.
        if (e.Buttons != MouseButtons.Primary) return;
        e.Handled = true;
        onClick();
      };
      return card;
    }

    // A clickable text row, underlined on hover. A trailing folder icon marks
    // a folder / "open file location" row; otherwise an optional right-aligned
    // trailing caption.
    private static Drawable HeroRow(string text, Color textColor, float fontSize, string trailing, bool trailingIsFolderIcon, Action onClick, string tooltip = null)
    {
      Drawable row = new Drawable { Size = new Size(HeroWidth, 28), Cursor = Cursors.Pointer, ToolTip = tooltip };
      bool hover = false;
      row.Paint += (s, e) =>
      {
        Graphics gfx = e.Graphics;
        gfx.AntiAlias = true;
        Font font = new Font(FontFamilies.Sans, fontSize, FontStyle.None, hover ? FontDecoration.Underline : FontDecoration.None);
        SizeF sz = gfx.MeasureString(font, text);
        float y = (row.Height - sz.Height) / 2f;
        float left = row.Width;
        if (trailingIsFolderIcon)
        {
          // Trailing folder outline, copper on hover.
          float icon = row.Width - 18 - 3;
          float top = (row.Height - 14) / 2f;
          Pen pen = new Pen(hover ? HeroCopper : HeroMutedColor, 1.2f);
          GraphicsPath tab = new GraphicsPath();
          tab.MoveTo(icon, top + 14 - 1);
          tab.LineTo(icon, top + 1);
          tab.LineTo(icon + 6.5f, top + 1);
          tab.LineTo(icon + 8.5f, top + 3.5f);
          tab.LineTo(icon + 18 - 1, top + 3.5f);
          tab.LineTo(icon + 18 - 1, top + 6);
          gfx.DrawPath(pen, tab);
          GraphicsPath body = new GraphicsPath();
          body.MoveTo(icon, top + 14 - 1);
          body.LineTo(icon + 3, top + 6.5f);
          body.LineTo(icon + 18 + 1, top + 6.5f);
          body.LineTo(icon + 18 - 2, top + 14 - 1);
          body.CloseFigure();
          gfx.DrawPath(pen, body);
          // The text is clipped 10 px before the folder icon, which starts 21 px from the right
          // edge (18 wide plus 3 of margin).
          left = icon - 10;
        }
        else if (!string.IsNullOrEmpty(trailing))
        {
          // Right-aligned small trailing caption.
          Font trailFont = new Font(FontFamilies.Sans, 9f, FontStyle.None, FontDecoration.None);
          SizeF tsz = gfx.MeasureString(trailFont, trailing);
          gfx.DrawText(trailFont, HeroMutedColor,
            new PointF(row.Width - tsz.Width, (row.Height - tsz.Height) / 2f), trailing);
          // Leaves an 8 px gap between the clipped text and the right-aligned caption.
          left = row.Width - tsz.Width - 8;
        }
        // Clips the main text so it stops short of the trailing icon or caption; Math.Max keeps
        // the width non-negative on very narrow rows.
        gfx.SetClip(new RectangleF(0, 0, Math.Max(0, left), row.Height));
        gfx.DrawText(font, textColor, new PointF(0, y), text);
        gfx.ResetClip();
      };
      row.MouseEnter += (s, e) => { hover = true; row.Invalidate(); };
      row.MouseLeave += (s, e) => { hover = false; row.Invalidate(); };
      row.MouseDown += (s, e) =>
      {
        if (e.Buttons != MouseButtons.Primary) return;
        e.Handled = true;
        onClick();
      };
      return row;
    }

    // Relative age of a file ("now", "3h", "2d", "1w", "3mo", "1y"); empty
    // when the file cannot be read.
    private static string RelativeAge(string path)
    {
      try
      {
        // Local time is used on both sides, so the difference is consistent. Example: 30 hours
        // gives "1d"; 45 days gives "6w"; 200 days gives "6mo".
        TimeSpan span = DateTime.Now - File.GetLastWriteTime(path);
        if (span.TotalHours < 1) return "now";
        if (span.TotalDays < 1) return ((int)span.TotalHours) + "h";
        if (span.TotalDays < 7) return ((int)span.TotalDays) + "d";
        if (span.TotalDays < 60) return ((int)(span.TotalDays / 7)) + "w";
        if (span.TotalDays < 365) return ((int)(span.TotalDays / 30)) + "mo";
        return ((int)(span.TotalDays / 365)) + "y";
      }
      catch { return ""; }
    }

    // Picks the open surfaces to apply the facade to and links them to the
    // facade script under the resolved link name.
    private void PickAndLinkSurfaces()
    {
      // A pending field edit is committed before the modal pick starts, so the edit is not lost.
      CommitPendingField();
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      // Without an active document there is nothing to pick from, so the method returns silently.
      if (doc == null) return;

      System.Collections.Generic.List<Rhino.DocObjects.RhinoObject> objects = new System.Collections.Generic.List<Rhino.DocObjects.RhinoObject>();
      using (Rhino.Input.Custom.GetObject picker = new Rhino.Input.Custom.GetObject())
      {
        picker.SetCommandPrompt("Select the surfaces to apply the facade to (open surfaces, extrusions or polysurfaces)");
        picker.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.PolysrfFilter;
        picker.SubObjectSelect = false;
        picker.EnablePreSelect(true, true);
        // The filter rejects closed breps and closed extrusions, so solids cannot be picked even
        // when they match the type filter.
        picker.SetCustomGeometryFilter(
          delegate (Rhino.DocObjects.RhinoObject rhinoObject, Rhino.Geometry.GeometryBase geometry, Rhino.Geometry.ComponentIndex componentIndex)
          {
            return IsOpenFacadeGeometry(geometry);
          });
        // At least one object must be picked, and there is no upper limit.
        picker.GetMultiple(1, 0);
        // A cancelled or failed pick returns before any state changes.
        if (picker.CommandResult() != Rhino.Commands.Result.Success)
          return;
        for (int i = 0; i < picker.ObjectCount; i++)
        {
          Rhino.DocObjects.RhinoObject rhinoObject = picker.Object(i).Object();
          if (rhinoObject != null)
            objects.Add(rhinoObject);
        }
      }
      if (objects.Count == 0)
        return;

      // Accepted pick: the pane announces the work right away, before the
      // linking has done any work.
      EnterCreatingState();
      // Linking runs synchronously on this thread; the notice shown by EnterCreatingState is
      // already painted because FlushPaint pumped one message iteration before this call.
      int built = LinkObjects(doc, objects, ResolveLinkName());

      doc.Objects.UnselectAll();
      doc.Views.Redraw();
      // When nothing was linked, the creating flag is cleared here so RenderShell falls back to
      // the no-surface shell instead of leaving the in-progress notice up.
      if (built == 0)
      {
        _creatingFacade = false;
        RenderShell();
      }
    }

    // Shows the pane's in-progress notice, with the status line reading the
    // same text.
    private void EnterCreatingState()
    {
      // Re-entry guard: only the first accepted pick while awaiting a surface enters the state, so
      // the start time and status text are set once.
      if (_creatingFacade || !_awaitingSurface)
        return;
      _creatingFacade = true;
      _creatingSinceUtc = System.DateTime.UtcNow;
      _surfaceHint = null;
      SetPreviewStatus(CreatingFacadeStatus);
      RenderShell();
      // Must come after RenderShell: it paints the rebuilt shell before the long-running link
      // blocks the UI thread.
      FlushPaint();
      MarkGhDirty();
    }

    // Accepts open surfaces, open extrusions and open polysurfaces (a closed
    // extrusion is a solid box, not a facade wall).
    private static bool IsOpenFacadeGeometry(Rhino.Geometry.GeometryBase geometry)
    {
      if (geometry is Rhino.Geometry.Brep brep)
        return !brep.IsSolid;
      if (geometry is Rhino.Geometry.Extrusion extrusion)
        return !extrusion.IsSolid;
      // Any other geometry type is rejected, including open meshes.
      return geometry is Rhino.Geometry.Surface;
    }

    // Paints the just-rendered shell before the long-running work starts:
    // Invalidate queues a repaint and RunIteration processes pending messages.
    private void FlushPaint()
    {
      try
      {
        Invalidate();
        // Errors while pumping messages are ignored, so a failed repaint never stops the linking
        // work.
        Application.Instance.RunIteration();
      }
      catch { }
    }

    // Walks a Grasshopper document, following nested cluster definitions up
    // to a fixed depth; locked objects are skipped.
    private const int DocumentSearchDepth = 5;

    private static void CollectReferenceFacades(GH_Document doc, List<ReferenceFacadeComponent> into, int depth)
    {
      // Depth starts at 0 from ResolveLinkName, so documents up to five cluster levels below the
      // top are searched; deeper ones are ignored.
      if (doc == null || depth > DocumentSearchDepth)
        return;
      foreach (IGH_DocumentObject obj in doc.Objects)
      {
        if (obj is IGH_ActiveObject active && active.Locked)
          continue;
        if (obj is ReferenceFacadeComponent facade)
          into.Add(facade);
        else if (obj is GH_Cluster cluster)
        {
          // A cluster whose inner document cannot be read is skipped rather than aborting the
          // whole search.
          try { CollectReferenceFacades(cluster.Document(""), into, depth + 1); }
          catch { }
        }
      }
    }

    // The active Grasshopper document's first plain facade name filter, or the
    // stock name when none is set.
    internal static string ResolveLinkName()
    {
      // A name filter counts only if it is plain (no wildcards).
      try
      {
        GH_Document doc = Grasshopper.Instances.ActiveDocument;
        if (doc != null)
        {
          List<ReferenceFacadeComponent> facades = new List<ReferenceFacadeComponent>();
          CollectReferenceFacades(doc, facades, 0);
          foreach (ReferenceFacadeComponent facade in facades)
          {
            string name = facade.NameFilter;
            // A name containing '*' or '?' is treated as a pattern and passed over; blank names
            // are passed over too. The first name that qualifies, trimmed, wins in document order.
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOf('*') < 0 && name.IndexOf('?') < 0)
              return name.Trim();
          }
        }
      }
      catch { }
      // Reached when there is no active document, no qualifying filter, or any exception during
      // the search.
      return "GH_Facet Facade";
    }

    // True when any face of the geometry faces mostly up or down at the middle
    // of its domain.
    private static bool LooksHorizontal(Rhino.Geometry.GeometryBase geometry)
    {
      Rhino.Geometry.Brep brep = geometry as Rhino.Geometry.Brep
        ?? (geometry as Rhino.Geometry.Extrusion)?.ToBrep()
        ?? (geometry as Rhino.Geometry.Surface)?.ToBrep();
      if (brep == null)
        return false;
      foreach (Rhino.Geometry.BrepFace face in brep.Faces)
      {
        Rhino.Geometry.Vector3d normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
        // |Z| > 0.7 means the normal is within roughly 45 degrees of vertical, e.g. a tilted roof
        // with normal (0, 0.6, 0.8) counts as horizontal. Only the midpoint of each face's domain
        // is sampled.
        if (normal.IsValid && Math.Abs(normal.Z) > 0.7)
          return true;
      }
      return false;
    }

    private void RenderShell()
    {
      CommitPendingField();
      // Highlighting is stopped and the control maps cleared before rebuilding, since the old
      // controls they point to are about to be replaced.
      StopHighlight();    // shell rebuilds recreate every control
      _controlMap.Clear();
      _thicknessWatches.Clear();

      // Beforehand: nothing to describe yet.
      if (_awaitingSurface && !_creatingFacade)
      {
        RenderNoSurfaceShell();
        return;
      }

      // Fallback, non-adopted script: a generic launcher shell with its own notes.
      if (_currentSections.Count == 0)
      {
        // Reached when the script defines no sections; the launcher shell replaces the whole page.
        Control fallback = BuildLauncherShell("This script has no Facet controls (no parameters marked with \".\").");
        Content = fallback;
        return;
      }

      // Selected section (fallback to first).
      PanelSection selected = _currentSections
        .FirstOrDefault(s => s.Key == _selectedSectionKey) ?? _currentSections[0];
      _selectedSectionKey = selected.Key;

      // Adopted script: the left rail of global sections, layer sections and
      // the Bake-layers section, beside the selected section's content.
      List<PanelSection> globalSections = _currentSections.Where(s => s.IsGlobal).ToList();
      List<PanelSection> layerSections = _currentSections.Where(s => !s.IsGlobal && !s.IsBakeLayers).ToList();
      PanelSection bakeLayersSection = _currentSections.FirstOrDefault(s => s.IsBakeLayers);

      TableLayout adopted = new TableLayout
      {
        Spacing = new Size(0, 0),
      };
      adopted.Rows.Add(new TableRow(
        new TableCell(BuildLeftRail(globalSections, layerSections, bakeLayersSection), false),
        new TableCell(BuildContentPane(selected), true)));

      // Menu stripe above the top bar, then divider, the adopted layout, and
      // Insights as the footer bar under it.
      TableLayout page = new TableLayout
      {
        Spacing = new Size(0, 0),
        Padding = new Padding(0),
      };
      page.Rows.Add(new TableRow(new TableCell(BuildMenuStripe(), true)));
      page.Rows.Add(new TableRow(new TableCell(new Divider { Height = 1 }, true)));
      page.Rows.Add(new TableRow(new TableCell(BuildTopBar(true), true)));
      page.Rows.Add(new TableRow(new TableCell(new Divider { Height = 1 }, true)));
      page.Rows.Add(new TableRow(new TableCell(adopted, true)) { ScaleHeight = true });

      // Status line under Insights. Text is driven by SetPreviewStatus (the
      // global notifier).
      _previewStatusLabel = new Label
      {
        Text = "",
        TextColor = Colors.Gray,
        Font = new Font(FontFamilies.Sans, 8f, FontStyle.None, FontDecoration.None),
      };
      _previewStatusRow = new Panel
      {
        Padding = new Padding(20, 0, 20, 3),
        BackgroundColor = FacetUiStyle.InsightsBackgroundColor,
        Content = _previewStatusLabel,
        Height = 17,
      };
      page.Rows.Add(new TableRow(new TableCell(new Divider { Height = 1 }, true)));
      page.Rows.Add(new TableRow(new TableCell(BuildInsightsBar(), true)));
      page.Rows.Add(new TableRow(new TableCell(_previewStatusRow, true)));

      Content = page;
      // The label was just recreated empty; this reapplies the stored status text so a rebuild
      // does not blank the status line.
      ApplyPreviewStatus();
    }

    // Updates the one status line (empty when nothing is set) on the live
    // instance, so preview results, selection hints and failures all share it.
    internal static void SetPreviewStatus(string text)
    {
      // The text is stored statically, so a status set while no shell is built still appears on
      // the next RenderShell.
      _previewStatusText = text;
      // A failure while updating the live instance is ignored; the text stays stored for the next
      // rebuild.
      try { _statusInstance?.ApplyPreviewStatus(); }
      catch { }
    }

    private void ApplyPreviewStatus()
    {
      // Null before the adopted shell has been built; the stored text is applied later by
      // RenderShell.
      if (_previewStatusLabel == null)
        return;
      _previewStatusLabel.Text = _previewStatusText ?? "";
    }

    private void SelectSection(string key)
    {
      // Reselecting the current section does nothing, which avoids a full shell rebuild.
      if (key == _selectedSectionKey)
        return;
      _selectedSectionKey = key;
      RenderShell();
    }

    // Menu stripe above the top bar: File and Help on the left, the open
    // script's name (with "*" when modified) on the right.
    private Control BuildMenuStripe()
    {
      Drawable fileButton = FacetUiStyle.MenuBarButton("File", anchor => ShowFileMenu(anchor), CommitPendingField, null);
      Drawable helpButton = FacetUiStyle.MenuBarButton("Help", anchor => ShowHelpMenu(anchor), CommitPendingField, "Documentation and toolbar restore");
      // With no open script, an empty panel takes the right slot so the row layout stays the same.
      Control scriptButton = _currentGhDoc == null
        ? new Panel()
        : FacetUiStyle.MenuBarButton(FacetScriptManager.DisplayName(_currentGhDoc) + (FacetScriptManager.IsModified(_currentGhDoc) ? "*" : ""),
            anchor => ShowScriptMenu(anchor), CommitPendingField, "Switch between open scripts");

      TableLayout bar = new TableLayout
      {
        Padding = new Padding(8, 0, 8, 0),
        Height = 26,
        Spacing = new Size(0, 0),
      };
      bar.Rows.Add(new TableRow(
        new TableCell(fileButton, false),
        new TableCell(helpButton, false),
        new TableCell(new Panel(), true),
        new TableCell(scriptButton, false)));

      Panel stripe = new Panel { BackgroundColor = Colors.White, Content = bar };
      // Clicking anywhere on the stripe commits a pending field edit.
      stripe.MouseDown += (s, e) => CommitPendingField();
      return stripe;
    }

    private void ShowHelpMenu(Control anchor)
    {
      CommitPendingField();
      List<FacetMenuPopup.Item> items = new List<FacetMenuPopup.Item>
      {
        new FacetMenuPopup.Item { Text = "Documentation…", OnClick = OpenHelpSite },
        new FacetMenuPopup.Item { Separator = true },
        new FacetMenuPopup.Item { Text = "Restore Facet Toolbar", OnClick = () => FacetToolbar.Restore(true) },
      };
      FacetMenuPopup.Show(anchor, items);
    }

    private void OpenHelpSite()
    {
      try
      {
        Application.Instance.Open("https://docs.product.example/docs/");
      }
      catch (Exception ex)
      {
        // Failure to open the browser is reported in the command line rather than thrown.
        RhinoApp.WriteLine("Facet: could not open the documentation site - " + ex.Message);
      }
    }
  }
}
