// Stand-in for Grasshopper: groups of canvas objects (member ids, colour, border, bounds around the members).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel.Special
{
    public enum GH_GroupBorder
    {
        Invisible = 0,
        Rectangle = 1,
        Box = 2,
        Blob = 3
    }

    public class GH_Group : GH_DocumentObject
    {
        private readonly List<Guid> m_ids = new List<Guid>();

        public GH_Group()
            : base(new GH_InstanceDescription("Group", "", "A group of Grasshopper objects", "Params", "Util"))
        {
        }

        public override Guid ComponentGuid => new Guid("b7e1a6d2-3c1f-4e0a-9d1c-51a0c2f00010");

        public List<Guid> ObjectIDs => m_ids;

        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public GH_GroupBorder Border { get; set; } = GH_GroupBorder.Blob;

        public void AddObject(Guid id)
        {
            if (id == Guid.Empty || id == InstanceGuid || m_ids.Contains(id)) return;
            m_ids.Add(id);
            Attributes?.ExpireLayout();
        }

        // The members found in the group's document, in the order they were added.
        public List<IGH_DocumentObject> Objects()
        {
            var found = new List<IGH_DocumentObject>();
            GH_Document doc = OnPingDocument();
            if (doc == null) return found;
            foreach (Guid id in m_ids)
            {
                IGH_DocumentObject obj = doc.FindObject(id, true);
                if (obj != null) found.Add(obj);
            }
            return found;
        }

        public override void CreateAttributes()
        {
            m_attributes = new GH_GroupAttributes(this);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("Colour", Colour);
            writer.SetInt32("Border", (int)Border);
            writer.SetInt32("ID_Count", m_ids.Count);
            for (int i = 0; i < m_ids.Count; i++) writer.SetGuid("ID", i, m_ids[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Color colour = Colour;
            if (reader.TryGetDrawingColor("Colour", ref colour)) Colour = colour;
            int border = (int)Border, count = 0;
            if (reader.TryGetInt32("Border", ref border)) Border = (GH_GroupBorder)border;
            m_ids.Clear();
            if (reader.TryGetInt32("ID_Count", ref count))
            {
                for (int i = 0; i < count; i++)
                {
                    if (reader.ItemExists("ID", i)) m_ids.Add(reader.GetGuid("ID", i));
                }
            }
            return true;
        }
    }

    // A group's box surrounds its members' boxes; an empty group has no size.
    public class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        private const float Margin = 6f;

        [ThreadStatic]
        private static HashSet<GH_Group> s_measuring;

        public GH_GroupAttributes(GH_Group owner)
            : base(owner)
        {
        }

        // Worked out from the members each time it is read, so it follows them as they move.
        public override RectangleF Bounds
        {
            get
            {
                RectangleF box = RectangleF.Empty;
                s_measuring = s_measuring ?? new HashSet<GH_Group>();
                if (!s_measuring.Add(Owner)) return box;
                try
                {
                    foreach (IGH_DocumentObject member in Owner.Objects())
                    {
                        if (member.Attributes == null) continue;
                        RectangleF b = member.Attributes.Bounds;
                        if (b.IsEmpty) continue;
                        box = box.IsEmpty ? b : RectangleF.Union(box, b);
                    }
                }
                finally
                {
                    s_measuring.Remove(Owner);
                }
                if (!box.IsEmpty) box.Inflate(Margin, Margin);
                return box;
            }
            set
            {
            }
        }
    }
}
