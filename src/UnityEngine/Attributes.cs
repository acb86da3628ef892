/*
 * Declares Unity's load-stage enum and four attributes. Each attribute only keeps its constructor
 * argument in a field for other code to read.
 */
using System;

namespace UnityEngine
{
    // ==================== Attributes ================================================================
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4,
    }

    // Boot runs the marked static methods at their stage.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// There is no parameterless constructor, so every use of the attribute must name a stage.
        /// </summary>
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    // GameObject.AddComponent adds the named components first when they are missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Because the parameter is params, using the attribute with no types stores an empty array
        /// rather than null.
        /// </summary>
        internal readonly Type[] types;
        public RequireComponent(params Type[] types) { this.types = types; }
    }

    // Inspector labels; nothing reads them here.
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    /// <summary>
    /// Unlike Header, AllowMultiple is left at its default of false, so a field takes at most one
    /// tooltip.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }
}
