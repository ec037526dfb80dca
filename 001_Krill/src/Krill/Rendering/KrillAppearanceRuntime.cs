using System;
using System.Runtime.CompilerServices;
using System.Text;
using Krill.Data;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Rendering;

/// <summary>
/// Static bridge that lets the command/UI layer publish a proxy → material-slot table and
/// push a live (un-committed) appearance override without threading Rhino objects through
/// every call.
///
/// Lifecycle:
///   1. The owner of the slot table publishes the (proxy, instance, slot) roster with
///      <see cref="PublishSlots"/>.
///   2. Wherever a live appearance must take effect, the caller invokes
///      <see cref="SetPreview"/> or <see cref="SetInstancePreview"/> and redraws; the
///      reader (<see cref="ApplySlotAppearances"/>) packs and uploads the table during the redraw.
///   3. <see cref="ClearPreview"/> drops the preview.
///
/// Threading: the preview and slot table are read on the GL thread; writes come from the
/// command/UI thread. Each reference is swapped with a single write; the reader copies the
/// slot table once per pack.
/// </summary>
public static class KrillAppearanceRuntime
{
    /// <summary>One proxy<->slot mapping, published by the command layer.</summary>
    public struct SlotEntry
    {
        public Guid SplatId;
        public Guid ProxyObjectId;
        public Guid IRefId;
        public int SlotIndex;
    }

    /// <summary>
    /// Starts empty so the reader never sees null; PublishSlots also maps null to an empty roster.
    /// </summary>
    private static SlotEntry[] slots = Array.Empty<SlotEntry>();
    /// <summary>
    /// Reused for every pack and cleared before each one, so records for slots no longer published
    /// read back as zeros rather than stale values.
    /// </summary>
    private static readonly float[] gradeTable = new float[KrillAppearanceSettings.MaxSlots * KrillAppearanceSettings.GradeRecordFloats];
    private static Guid previewProxyId = Guid.Empty;
    private static Guid previewIRefId = Guid.Empty;
    private static Guid editTargetIRefId = Guid.Empty;
    public static Guid EditTargetIRefId => editTargetIRefId;
    /// <summary>Select which instance the Appearance panel edits (Guid.Empty = none).
    /// Returns true only when the target changed, so callers redraw just on change.</summary>
    public static bool SetInstanceEditTarget(Guid irefId)
    {
        // Setting the same target again returns false and leaves the state untouched.
        if (editTargetIRefId == irefId) return false;
        editTargetIRefId = irefId;
        return true;
    }
    private static string? lastSignature;
    private static Krill.Data.KrillAppearanceSettings? preview;
    private static int previewVersion;

    /// <summary>Publish the proxy ↔ splat ↔ material-slot roster.</summary>
    public static void PublishSlots(SlotEntry[] slots)
        => KrillAppearanceRuntime.slots = slots ?? Array.Empty<SlotEntry>();

    /// <summary>Push a live (un-committed) appearance for one proxy. The next pre-roll
    /// uses it at that proxy's slot until <see cref="ClearPreview"/>. Caller redraws.</summary>
    public static void SetPreview(Guid proxyObjectId, Krill.Data.KrillAppearanceSettings settings)
    {
        previewProxyId = proxyObjectId;
        previewIRefId = Guid.Empty;
        preview = settings;
        previewVersion++;
    }

    /// <summary>Push a live appearance for a single instance reference. The pre-roll
    /// packs <paramref name="effective"/> at that instance (IRef) slot. Caller redraws.</summary>
    public static void SetInstancePreview(Guid irefId, Krill.Data.KrillAppearanceSettings effective)
    {
        previewIRefId = irefId;
        previewProxyId = Guid.Empty;
        preview = effective;
        previewVersion++;
    }

    /// <summary>True when a live preview targets this proxy's asset at-rest layer.</summary>
    public static bool HasPreviewFor(Guid proxyObjectId) => preview != null && previewProxyId == proxyObjectId;

    /// <summary>True when a live preview targets this instance (IRef) layer.</summary>
    public static bool HasInstancePreviewFor(Guid irefId) => preview != null && previewIRefId == irefId;

    /// <summary>Discard any live preview (the per-doc signature drives the re-stamp).</summary>
    public static void ClearPreview()
    {
        if (preview == null) return;
        preview = null;
        previewProxyId = Guid.Empty;
        previewIRefId = Guid.Empty;
        previewVersion++;
    }

    /// <summary>The pre-roll reader. Packs the effective table (false-color mode in the
    /// header, one 32-float record per slot 1..95) and uploads it to the handle with a
    /// length of <c>(maxOccupied + 1) * 32</c>, only when the document signature changed.
    /// The signature is remembered once the upload succeeds.</summary>
    internal static void ApplySlotAppearances(RhinoDoc doc, Clipping.AppearanceGrades handle)
    {
        if (handle == null) return;
        // The roster reference is read once, so both loops below see the same array even if
        // PublishSlots swaps it mid-pack.
        KrillAppearanceRuntime.SlotEntry[] entries = slots;
        int falseColorMode = Krill.Data.KrillAppearanceState.FalseColorMode;
        StringBuilder builder = new StringBuilder(32 + entries.Length * 48);
        // The handle's identity is part of the signature, so a new handle forces a re-upload even
        // when the document is unchanged.
        builder.Append(RuntimeHelpers.GetHashCode(handle));
        // previewVersion changes on every set or clear, so re-pushing the same settings object
        // still changes the signature.
        builder.Append('#').Append(falseColorMode).Append('#').Append(previewVersion).Append('\n');
        for (int i = 0; i < entries.Length; i++)
        {
            Rhino.DocObjects.RhinoObject? proxyObject = doc?.Objects.FindId(entries[i].ProxyObjectId);
            builder.Append(entries[i].SlotIndex).Append(':')
                .Append(Krill.Data.KrillAppearanceSettings.ReadRawSignature(proxyObject));
            if (entries[i].IRefId != Guid.Empty)
            {
                Rhino.DocObjects.RhinoObject? irefObject = doc?.Objects.FindId(entries[i].IRefId);
                builder.Append('>').Append(Krill.Data.KrillAppearanceSettings.ReadRawSignature(irefObject));
            }
            builder.Append('\n');
        }
        string signature = builder.ToString();
        // lastSignature starts null, so the first call always packs and uploads.
        if (string.Equals(signature, lastSignature, StringComparison.Ordinal)) return;
        Array.Clear(gradeTable, 0, gradeTable.Length);
        // Record 0 is the header holding the false-color mode; no slot record is ever written
        // there.
        gradeTable[0] = falseColorMode;
        int maxSlot = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            int slot = entries[i].SlotIndex;
            // Slot 0 and slots at or past MaxSlots are skipped, so they can neither overwrite the
            // header nor run past the table.
            if (slot <= 0 || slot >= KrillAppearanceSettings.MaxSlots) continue;
            bool isInstance = entries[i].IRefId != Guid.Empty;
            Krill.Data.KrillAppearanceSettings effective;
            // The preview is read once so every check for this entry uses the same value.
            Krill.Data.KrillAppearanceSettings? live = preview;
            // Only a proxy preview qualifies, because SetPreview clears previewIRefId. Instance
            // entries of a previewed proxy use the live settings as their asset layer in the else
            // branch, merged under the IRef's own settings.
            bool previewsProxy = live != null && previewIRefId == Guid.Empty && entries[i].ProxyObjectId == previewProxyId;
            if (live != null
                && !isInstance
                && previewsProxy)
            { effective = live; }
            else if (live != null
                && isInstance
                && entries[i].IRefId == previewIRefId)
            { effective = live; }
            else
            {
                Krill.Data.KrillAppearanceSettings assetSettings = ((!previewsProxy
                    || live == null) ? Krill.Data.KrillAppearanceSettings.Read(doc?.Objects.FindId(entries[i].ProxyObjectId))
                    : live);
                if (isInstance) { effective = Krill.Data.KrillAppearanceSettings.MergeEffective(Krill.Data.KrillAppearanceSettings.Read(doc?.Objects.FindId(entries[i].IRefId)), assetSettings); }
                else { effective = assetSettings; }
            }
            effective.WriteGradeRecord(gradeTable, slot * KrillAppearanceSettings.GradeRecordFloats);
            if (slot > maxSlot) maxSlot = slot;
        }
        // Length covers the header plus records up to the highest written slot. With 32-float
        // records, a highest slot of 3 gives (3 + 1) * 32 = 128 floats. With no valid slot, only
        // the header is uploaded.
        int length = (maxSlot + 1) * KrillAppearanceSettings.GradeRecordFloats;
        // The signature is kept only when SetGrades returns 0, so a failed upload is retried on
        // the next redraw.
        if (handle.SetGrades(gradeTable, length) == 0) lastSignature = signature;
    }
}
