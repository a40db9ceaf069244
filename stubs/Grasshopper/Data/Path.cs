// Stand-in for Grasshopper: data tree paths ({0;1;2}), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_indices;

        public GH_Path()
        {
            m_indices = new int[0];
        }

        public GH_Path(int index)
        {
            m_indices = new[] { index };
        }

        public GH_Path(params int[] args)
        {
            m_indices = args == null ? new int[0] : (int[])args.Clone();
        }

        public GH_Path(GH_Path other)
        {
            m_indices = other == null ? new int[0] : (int[])other.m_indices.Clone();
        }

        public int[] Indices => m_indices;
        public int Length => m_indices.Length;
        public bool Valid => m_indices.Length > 0 && m_indices.All(i => i >= 0);

        public int this[int index] => m_indices[index];

        public GH_Path AppendElement(int element)
        {
            var list = new List<int>(m_indices) { element };
            return new GH_Path(list.ToArray());
        }

        public GH_Path CullElement()
        {
            if (m_indices.Length == 0) return new GH_Path();
            return new GH_Path(m_indices.Take(m_indices.Length - 1).ToArray());
        }

        public GH_Path Increment(int index)
        {
            return Increment(index, 1);
        }

        public GH_Path Increment(int index, int offset)
        {
            var copy = (int[])m_indices.Clone();
            copy[index] += offset;
            return new GH_Path(copy);
        }

        public override string ToString()
        {
            return ToString(true);
        }

        public string ToString(bool includeBrackets)
        {
            string body = string.Join(";", m_indices);
            return includeBrackets ? "{" + body + "}" : body;
        }

        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            if (text == null) return false;
            string body = text.Trim().TrimStart('{').TrimEnd('}').Trim();
            if (body.Length == 0)
            {
                path = new GH_Path();
                return true;
            }
            var parts = body.Split(';');
            var indices = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), out indices[i])) return false;
            path = new GH_Path(indices);
            return true;
        }

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            int n = Math.Min(Length, other.Length);
            for (int i = 0; i < n; i++)
            {
                int c = m_indices[i].CompareTo(other.m_indices[i]);
                if (c != 0) return c;
            }
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return m_indices.SequenceEqual(other.m_indices);
        }

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (int i in m_indices) hash = hash * 31 + i;
                return hash;
            }
        }

        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
        public static bool operator <(GH_Path a, GH_Path b) => a.CompareTo(b) < 0;
        public static bool operator >(GH_Path a, GH_Path b) => a.CompareTo(b) > 0;
    }
}
