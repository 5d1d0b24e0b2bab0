/*
 * Declares the attribute and marker types the C# compiler looks up by name for required members
 * and init-only setters, such as those on BendInfo and the records. They are needed when the
 * target framework does not provide these types.
 */
namespace System.Diagnostics.CodeAnalysis {
  [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
  internal sealed class SetsRequiredMembersAttribute : Attribute {
    public SetsRequiredMembersAttribute() {
    }
  }
}

namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
  internal sealed class RequiredMemberAttribute : Attribute {
    public RequiredMemberAttribute() {
    }
  }

  [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
  internal sealed class CompilerFeatureRequiredAttribute : Attribute {
    public const string RefStructs      = "RefStructs";
    public const string RequiredMembers = "RequiredMembers";

    public CompilerFeatureRequiredAttribute(string featureName) {
      FeatureName = featureName;
    }

    public string FeatureName { get; }
    public bool   IsOptional  { get; set; }
  }

  /// <summary>
  /// Empty marker: the compiler only needs the type to exist in order to emit init accessors.
  /// </summary>
  internal static class IsExternalInit {
  }
}
