// Stand-in for the BepInEx loader (namespace BepInEx), not the loader itself: the plug-in base class
// and its attribute. The loader's part, adding the plug-in to a GameObject, is done by the example.
using System;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }
}
