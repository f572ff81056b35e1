// Stand-in for the Unity engine's Object: a destroyed object compares equal to null, as in the engine.
namespace UnityEngine
{
    public class Object
    {
        bool m_Destroyed;

        /// <summary>
        /// Marks destroyed at once, unlike Unity's Destroy, which waits until after the current
        /// Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.MarkDestroyed();
        }

        internal virtual void MarkDestroyed()
        {
            m_Destroyed = true;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xIsNull = (object)x == null || x.m_Destroyed;
            bool yIsNull = (object)y == null || y.m_Destroyed;
            return xIsNull && yIsNull || ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
