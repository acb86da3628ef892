/*
 * Exposes Runtime's GUI behaviour list and calls one behaviour's OnGUI hook through Runtime.Call.
 */
using System.Collections.Generic;
using Godot;

namespace UnityEngine
{
    internal static class Runtime_Gui
    {
        internal static IEnumerable<MonoBehaviour> Behaviours() { return Runtime.GuiBehaviours(); }
        internal static void CallOnGui(MonoBehaviour mb) { Runtime.Call(mb, mb._hooks.OnGUI); }
    }
}
