// Stand-in for UnityEngine.Rendering's shadow-casting setting.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
