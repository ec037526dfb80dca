/*
 * Defines the JSON shape of the culling profile settings and builds its default content. Each
 * tunable number or flag is a DescribedValue that pairs a value with a description string. These
 * values are grouped into macro, micro and shading config classes, which a
 * CullingProfileConfigEntry combines into one profile. CullingProfileConfigDocument holds the
 * schema version, the active profile name, a host selection map and the profiles keyed by name.
 * CreateDefault fills three profiles from private builders that take description texts from
 * StringTable and return fresh objects, so editing one profile never changes another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using App.Resources;

namespace Krill.Rendering;

/// <summary>
/// Serializes as an object with a "value" member and a "_description" member, so each setting
/// carries its own explanation inside the file.
/// </summary>
public sealed class DescribedValue<T>
{
    [JsonPropertyName("value")]
    public T Value { get; set; }

    [JsonPropertyName("_description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Used by deserialization; Value starts at default(T) and Description starts empty until the
    /// JSON members are read.
    /// </summary>
    public DescribedValue()
    {
    }

    public DescribedValue(T value, string description)
    {
        Value = value;
        // A null description is stored as empty, so Description is not null right after this
        // constructor.
        Description = description ?? string.Empty;
    }
}

/// <summary>
/// Members other than Description have no JsonPropertyName, so they serialize under their property
/// names unless serializer options set a naming policy. A member missing from the JSON keeps its
/// initializer value, which is zero or false here, not the values CreateMacro builds.
/// </summary>
public sealed class CullingProfileMacroConfig
{
    [JsonPropertyName("_description")]
    public string Description { get; set; } = string.Empty;
    public DescribedValue<bool> UseNavigationResultHold { get; set; } = new(false, string.Empty);
    public DescribedValue<int> NavigationResultHoldMaxFrames { get; set; } = new(0, string.Empty);
    public DescribedValue<float> NavigationResultHoldMinMotionSpeedMmPerSec { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> NavigationResultHoldMinAngularSpeedDegPerSec { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<bool> UseNavigationForceCatchUpOnStop { get; set; } = new(false, string.Empty);
    public DescribedValue<int> NavigationStopCatchUpLatchFrames { get; set; } = new(0, string.Empty);
    public DescribedValue<float> NavigationSafeBorderScale { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<int> NavigationEdgeResidencyFrames { get; set; } = new(0, string.Empty);
    public DescribedValue<float> NavigationEdgeResidencyBorderScale { get; set; } = new(0.0f, string.Empty);
}

public sealed class CullingProfileMicroConfig
{
    [JsonPropertyName("_description")]
    public string Description { get; set; } = string.Empty;
    public DescribedValue<float> TinyAlphaThreshold { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> TinyAlphaMaxRadiusPx { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> ComputeOpacityWeightExponent { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> PreSortMinSignificantAreaPx2 { get; set; } = new(0.0f, string.Empty);
}

public sealed class CullingProfileShadingConfig
{
    [JsonPropertyName("_description")]
    public string Description { get; set; } = string.Empty;
    public DescribedValue<float> VertexOpacityDiscardThreshold { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> BaseAlphaDiscardThreshold { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> MinSplatFootprintPx { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> QuadSigmaMax { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> QuadSigmaMaxLarge { get; set; } = new(0.0f, string.Empty);
    public DescribedValue<float> QuadSigmaLargeThresholdPx { get; set; } = new(0.0f, string.Empty);
    /// <summary>
    /// These three far-support members default to NaN rather than zero, so a document that omits
    /// them leaves NaN here.
    /// </summary>
    public DescribedValue<float> FarSupportBoostMultiplier { get; set; } = new(float.NaN, string.Empty);
    public DescribedValue<float> FarSupportBoostStartDistanceMm { get; set; } = new(float.NaN, string.Empty);
    public DescribedValue<float> FarSupportBoostBlendDistanceMm { get; set; } = new(float.NaN, string.Empty);
    public DescribedValue<float> LargeStraddlingSplatRejectThresholdMm { get; set; } = new(0.0f, string.Empty);
    /// <summary>
    /// Only this member defaults to a nonzero value, 2.0, which matches CreateShading's optional
    /// boundaryFadePixels argument.
    /// </summary>
    public DescribedValue<float> BoundaryFadePixels { get; set; } = new(2.0f, string.Empty);
}

/// <summary>
/// One profile: a description plus macro, micro and shading groups, each created non-null by its
/// initializer.
/// </summary>
public sealed class CullingProfileConfigEntry
{
    [JsonPropertyName("_description")]
    public string Description { get; set; } = string.Empty;
    public CullingProfileMacroConfig MacroPolicy { get; set; } = new();
    public CullingProfileMicroConfig MicroPolicy { get; set; } = new();
    public CullingProfileShadingConfig ShadingPolicy { get; set; } = new();
}

public sealed class CullingProfileConfigDocument
{
    [JsonPropertyName("_description")]
    public string Description { get; set; } = StringTable.CachedString346();
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Int and string settings at document level are not wrapped in DescribedValue, so each one
    /// gets a sibling *_description string instead.
    /// </summary>
    public string SchemaVersion_description { get; set; } = StringTable.CachedString347();
    /// <summary>
    /// Defaults to the QualityMax enum name, which is one of the keys CreateDefault adds, so a
    /// fresh default document selects an existing profile.
    /// </summary>
    public string ActiveProfile { get; set; } = CullingProfileKind.QualityMax.ToString();
    public string ActiveProfile_description { get; set; } = StringTable.CachedString348();
    public Dictionary<string, string> HostProfileSelection { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string HostProfileSelection_description { get; set; } = StringTable.CachedString349();
    /// <summary>
    /// The dictionary created here compares keys ignoring case, so "balanced" and "Balanced"
    /// address the same entry.
    /// </summary>
    public Dictionary<string, CullingProfileConfigEntry> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static CullingProfileConfigDocument CreateDefault()
    {
        // The Profiles = { [...] = ... } form calls the indexer on the dictionary already made by
        // the property initializer instead of assigning a new one. This keeps the case-insensitive
        // comparer, and a repeated key overwrites the earlier entry instead of throwing.
        return new CullingProfileConfigDocument
        {
            Profiles =
            {
                [CullingProfileKind.QualityMax.ToString()] = CreateQualityMax(),
                [CullingProfileKind.Balanced.ToString()] = CreateBalanced(),
                [CullingProfileKind.Performance.ToString()] = CreatePerformance()
            }
        };
    }

    /// <summary>
    /// Starts from the shared CreateMacro values and overrides three of them: result hold is
    /// enabled, hold max frames rises from 2 to 3, and the angular speed threshold drops from 20 to
    /// 12. The other six assignments repeat the CreateMacro values.
    /// </summary>
    private static CullingProfileConfigEntry CreateQualityMax()
    {
        var macro = CreateMacro(StringTable.CachedString316());
        macro.UseNavigationResultHold = new DescribedValue<bool>(true, StringTable.CachedString317());
        macro.NavigationResultHoldMaxFrames = new DescribedValue<int>(3, StringTable.CachedString318());
        macro.NavigationResultHoldMinMotionSpeedMmPerSec = new DescribedValue<float>(900.0f, StringTable.CachedString319());
        macro.NavigationResultHoldMinAngularSpeedDegPerSec = new DescribedValue<float>(12.0f, StringTable.CachedString320());
        macro.UseNavigationForceCatchUpOnStop = new DescribedValue<bool>(true, StringTable.CachedString321());
        macro.NavigationStopCatchUpLatchFrames = new DescribedValue<int>(4, StringTable.CachedString322());
        macro.NavigationSafeBorderScale = new DescribedValue<float>(1.08f, StringTable.CachedString323());
        macro.NavigationEdgeResidencyFrames = new DescribedValue<int>(2, StringTable.CachedString324());
        macro.NavigationEdgeResidencyBorderScale = new DescribedValue<float>(1.2f, StringTable.CachedString325());

        // Compared with Balanced, micro uses a tiny-alpha threshold of 0.15 instead of 0.015, an
        // exponent of 0.6 instead of 0.5, and a pre-sort area of 0.5 instead of 0.16. Shading
        // lowers both discard thresholds (0 and 0.001) and sets both quad sigma caps to 2.5.
        return new CullingProfileConfigEntry
        {
            Description = StringTable.CachedString326(),
            MacroPolicy = macro,
            MicroPolicy = CreateMicro(StringTable.CachedString327(), 0.15f, 1.0f, 0.6f, 0.5f),
            ShadingPolicy = CreateShading(StringTable.CachedString328(), vertexThreshold: 0.0f, baseAlphaThreshold: 0.001f, minFootprint: 1.5f, quadSigmaMax: 2.5f, quadSigmaMaxLarge: 2.5f, quadSigmaLargeThresholdPx: 12.0f, farSupportBoostMultiplier: 1.0f, farSupportBoostStartDistanceMm: 40000.0f, farSupportBoostBlendDistanceMm: 80000.0f, largeStraddlingSplatRejectThresholdMm: 0.0f, boundaryFadePixels: 2.0f)
        };
    }

    /// <summary>
    /// Uses CreateMacro unchanged, so navigation result hold stays disabled in this profile.
    /// </summary>
    private static CullingProfileConfigEntry CreateBalanced()
    {
        return new CullingProfileConfigEntry
        {
            Description = StringTable.CachedString329(),
            MacroPolicy = CreateMacro(StringTable.CachedString316()),
            MicroPolicy = CreateMicro(StringTable.CachedString327(), 0.015f, 1.0f, 0.5f, 0.16f),
            ShadingPolicy = CreateShading(StringTable.CachedString328(), vertexThreshold: 0.004f, baseAlphaThreshold: 0.015f, minFootprint: 1.5f, quadSigmaMax: 2.0f, quadSigmaMaxLarge: 3.0f, quadSigmaLargeThresholdPx: 12.0f, farSupportBoostMultiplier: 1.0f, farSupportBoostStartDistanceMm: 40000.0f, farSupportBoostBlendDistanceMm: 80000.0f, largeStraddlingSplatRejectThresholdMm: 0.0f, boundaryFadePixels: 2.0f)
        };
    }

    /// <summary>
    /// Identical to Balanced except for its description and a PreSortMinSignificantAreaPx2 of 0.2
    /// instead of 0.16.
    /// </summary>
    private static CullingProfileConfigEntry CreatePerformance()
    {
        return new CullingProfileConfigEntry
        {
            Description = StringTable.CachedString330(),
            MacroPolicy = CreateMacro(StringTable.CachedString316()),
            MicroPolicy = CreateMicro(StringTable.CachedString327(), 0.015f, 1.0f, 0.5f, 0.2f),
            ShadingPolicy = CreateShading(StringTable.CachedString328(), vertexThreshold: 0.004f, baseAlphaThreshold: 0.015f, minFootprint: 1.5f, quadSigmaMax: 2.0f, quadSigmaMaxLarge: 3.0f, quadSigmaLargeThresholdPx: 12.0f, farSupportBoostMultiplier: 1.0f, farSupportBoostStartDistanceMm: 40000.0f, farSupportBoostBlendDistanceMm: 80000.0f, largeStraddlingSplatRejectThresholdMm: 0.0f, boundaryFadePixels: 2.0f)
        };
    }

    /// <summary>
    /// Returns a new object with new DescribedValue instances on every call, so the replacements
    /// CreateQualityMax makes on its copy leave the other profiles untouched.
    /// </summary>
    private static CullingProfileMacroConfig CreateMacro(string description)
    {
        return new CullingProfileMacroConfig
        {
            Description = description,
            UseNavigationResultHold = new DescribedValue<bool>(false, StringTable.CachedString317()),
            NavigationResultHoldMaxFrames = new DescribedValue<int>(2, StringTable.CachedString318()),
            NavigationResultHoldMinMotionSpeedMmPerSec = new DescribedValue<float>(900.0f, StringTable.CachedString319()),
            NavigationResultHoldMinAngularSpeedDegPerSec = new DescribedValue<float>(20.0f, StringTable.CachedString320()),
            UseNavigationForceCatchUpOnStop = new DescribedValue<bool>(true, StringTable.CachedString321()),
            NavigationStopCatchUpLatchFrames = new DescribedValue<int>(4, StringTable.CachedString322()),
            NavigationSafeBorderScale = new DescribedValue<float>(1.08f, StringTable.CachedString323()),
            NavigationEdgeResidencyFrames = new DescribedValue<int>(2, StringTable.CachedString324()),
            NavigationEdgeResidencyBorderScale = new DescribedValue<float>(1.2f, StringTable.CachedString325())
        };
    }

    /// <summary>
    /// Arguments are positional floats in the order of the four micro properties; passing them out
    /// of order compiles and stores values under the wrong settings.
    /// </summary>
    private static CullingProfileMicroConfig CreateMicro(
        string description,
        float tinyAlphaThreshold,
        float tinyAlphaMaxRadiusPx,
        float computeOpacityWeightExponent,
        float preSortMinSignificantAreaPx2)
    {
        return new CullingProfileMicroConfig
        {
            Description = description,
            TinyAlphaThreshold = new DescribedValue<float>(tinyAlphaThreshold, StringTable.CachedString331()),
            TinyAlphaMaxRadiusPx = new DescribedValue<float>(tinyAlphaMaxRadiusPx, StringTable.CachedString332()),
            ComputeOpacityWeightExponent = new DescribedValue<float>(computeOpacityWeightExponent, StringTable.CachedString333()),
            PreSortMinSignificantAreaPx2 = new DescribedValue<float>(preSortMinSignificantAreaPx2, StringTable.CachedString334())
        };
    }

    /// <summary>
    /// Every caller passes arguments by name, so reordering these parameters would not move any
    /// values. The last two are optional and default to 0 and 2.0.
    /// </summary>
    private static CullingProfileShadingConfig CreateShading(
        string description,
        float vertexThreshold,
        float baseAlphaThreshold,
        float minFootprint,
        float quadSigmaMax,
        float quadSigmaMaxLarge,
        float quadSigmaLargeThresholdPx,
        float farSupportBoostMultiplier,
        float farSupportBoostStartDistanceMm,
        float farSupportBoostBlendDistanceMm,
        float largeStraddlingSplatRejectThresholdMm = 0.0f,
        float boundaryFadePixels = 2.0f)
    {
        // Each setting's description comes from its own StringTable entry, while the values come
        // only from the arguments.
        return new CullingProfileShadingConfig
        {
            Description = description,
            VertexOpacityDiscardThreshold = new DescribedValue<float>(vertexThreshold, StringTable.CachedString335()),
            BaseAlphaDiscardThreshold = new DescribedValue<float>(baseAlphaThreshold, StringTable.CachedString336()),
            MinSplatFootprintPx = new DescribedValue<float>(minFootprint, StringTable.CachedString337()),
            QuadSigmaMax = new DescribedValue<float>(quadSigmaMax, StringTable.CachedString338()),
            QuadSigmaMaxLarge = new DescribedValue<float>(quadSigmaMaxLarge, StringTable.CachedString339()),
            QuadSigmaLargeThresholdPx = new DescribedValue<float>(quadSigmaLargeThresholdPx, StringTable.CachedString340()),
            FarSupportBoostMultiplier = new DescribedValue<float>(farSupportBoostMultiplier, StringTable.CachedString341()),
            FarSupportBoostStartDistanceMm = new DescribedValue<float>(farSupportBoostStartDistanceMm, StringTable.CachedString342()),
            FarSupportBoostBlendDistanceMm = new DescribedValue<float>(farSupportBoostBlendDistanceMm, StringTable.CachedString343()),
            LargeStraddlingSplatRejectThresholdMm = new DescribedValue<float>(largeStraddlingSplatRejectThresholdMm, StringTable.CachedString344()),
            BoundaryFadePixels = new DescribedValue<float>(boundaryFadePixels, StringTable.CachedString345())
        };
    }
}
