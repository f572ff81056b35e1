// Stand-in for the Unity engine's MonoBehaviour: calls a script's message methods by name, as the engine does.
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Object
    {
        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
