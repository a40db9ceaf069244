// Stand-in for Grasshopper: canvas attributes of document objects (pivot, bounds, selection, layout, mouse responses); nothing is drawn.
using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Attributes keep where an object sits on the canvas; layout sizes a box, render draws nothing.</summary>
    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        private PointF m_pivot;
        private RectangleF m_bounds;
        private bool m_layoutExpired = true;
        private bool m_inLayout;

        protected GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes Parent { get; set; }

        public IGH_Attributes GetTopLevel
        {
            get
            {
                IGH_Attributes attributes = this;
                for (int guard = 0; attributes.Parent != null && guard < 64; guard++) attributes = attributes.Parent;
                return attributes;
            }
        }

        public virtual PointF Pivot
        {
            get => m_pivot;
            set
            {
                m_pivot = value;
                ExpireLayout();
            }
        }

        /// <summary>The object's box; an expired layout is redone before it is read.</summary>
        public virtual RectangleF Bounds
        {
            get
            {
                if (m_layoutExpired && !m_inLayout) PerformLayout();
                return m_bounds;
            }
            set
            {
                m_bounds = value;
                if (!m_inLayout) m_layoutExpired = false;
            }
        }

        public virtual bool Selected { get; set; }

        public void ExpireLayout()
        {
            m_layoutExpired = true;
        }

        public void PerformLayout()
        {
            m_inLayout = true;
            try
            {
                Layout();
            }
            finally
            {
                m_inLayout = false;
                m_layoutExpired = false;
            }
        }

        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot.X - 50f, Pivot.Y - 10f, 100f, 20f);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    /// <summary>Attributes of a standalone object (also used by the special objects that keep no layout of their own).</summary>
    public class GH_PlainObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        public GH_PlainObjectAttributes(IGH_DocumentObject owner)
            : base(owner)
        {
        }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner)
            : base(owner)
        {
        }
    }

    /// <summary>Attributes of a param that belongs to a component; Parent is the component's attributes.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_DocumentObject m_parentObject;
        private IGH_Attributes m_parent;

        internal GH_LinkedParamAttributes(IGH_Param param, IGH_DocumentObject parentObject)
            : base(param)
        {
            m_parentObject = parentObject;
        }

        public override IGH_Attributes Parent
        {
            get => m_parent ?? m_parentObject?.Attributes;
            set => m_parent = value;
        }
    }

    /// <summary>A component's box: 120 wide, 20 per row of its longest param column; its params sit along its sides.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component component)
            : base(component)
        {
        }

        /// <summary>
        /// Each param row is 20 high and the box a fixed 120 wide whatever the names are, while
        /// Grasshopper sizes a component's box and param slots from the measured widths of the name
        /// and param texts.
        /// </summary>
        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            float height = rows * 20f;
            float width = 120f;
            Bounds = new RectangleF(Pivot.X - width / 2f, Pivot.Y - height / 2f, width, height);
            for (int i = 0; i < Owner.Params.Input.Count; i++)
            {
                var attributes = Owner.Params.Input[i].Attributes;
                attributes.Bounds = new RectangleF(Pivot.X - width / 2f, Pivot.Y - height / 2f + i * 20f, 30f, 20f);
            }
            for (int i = 0; i < Owner.Params.Output.Count; i++)
            {
                var attributes = Owner.Params.Output[i].Attributes;
                attributes.Bounds = new RectangleF(Pivot.X + width / 2f - 30f, Pivot.Y - height / 2f + i * 20f, 30f, 20f);
            }
        }
    }
}
