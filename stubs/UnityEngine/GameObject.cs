// Stand-in for the Unity engine's GameObject and scene: the engine's frame is PlayFrame.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        static readonly List<GameObject> s_Scene = new List<GameObject>();

        readonly List<MonoBehaviour> m_Scripts = new List<MonoBehaviour>();

        /// <summary>
        /// The name is ignored here, unlike Unity, where it becomes the object's name.
        /// </summary>
        public GameObject(string name)
        {
            s_Scene.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            T script = (T)System.Activator.CreateInstance(typeof(T), true);
            m_Scripts.Add(script);
            script.SendMessage("Awake");
            return script;
        }

        /// <summary>
        /// Plays one frame: calls Update on each script of each GameObject still in the scene.
        /// </summary>
        public static void PlayFrame()
        {
            foreach (GameObject gameObject in s_Scene.ToArray())
            {
                foreach (MonoBehaviour script in gameObject.m_Scripts)
                {
                    if (script != null)
                        script.SendMessage("Update");
                }
            }
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            s_Scene.Remove(this);
            foreach (MonoBehaviour script in m_Scripts)
                Destroy(script);
        }
    }
}
